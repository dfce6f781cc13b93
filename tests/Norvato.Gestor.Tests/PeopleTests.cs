/*
 * Tests customer and supplier registration and the registry lookups. Registration covers saving,
 * editing, searching, deactivating and deleting, the CPF or CNPJ document rules, and refusing to
 * delete someone with linked records. The CNPJ and CEP lookup services run against a local
 * registry stub, and the phone and state normalizers are checked on their own. Linked financial
 * entries and purchases are written straight to the context to set up the delete refusals.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;
using Norvato.Stubs;

namespace Norvato.Gestor.Tests;

public sealed class PeopleTests
{
    [Fact]
    public async Task CustomerIsCreatedEditedFoundInLowerCaseAndDeactivated()
    {
        await using var env = await TestEnvironment.StartAsync();
        var customers = new CustomerService(env.Context, env.Audit);

        // The state is typed lower case with spaces and comes back as SP. The searches below match
        // lower-case input against the upper-case, accented name and city.
        var created = await customers.SaveAsync(new CustomerDraft { Name = "MARIA JOÃO DA SILVA", Document = "529.982.247-25", Street = "RUA A", Number = "10", City = "SÃO PAULO", State = " sp " });
        Assert.True(created.Succeeded, created.Message);

        var row = Assert.Single(await customers.GetAsync("joão"));
        Assert.Equal("SP", row.State);
        Assert.Single(await customers.GetAsync("são paulo"));
        Assert.Empty(await customers.GetAsync("pedro"));

        // Editing by Id accepts the same document without punctuation and stores it as digits
        // only. With no street, the address is built from city and state.
        var edited = await customers.SaveAsync(new CustomerDraft { Id = row.Id, Name = "MARIA JOÃO", Document = "52998224725", Phone = "(11) 3333-4444", City = "CAMPINAS", State = "SP" });
        Assert.True(edited.Succeeded, edited.Message);
        var entity = await customers.GetEntityAsync(row.Id);
        Assert.Equal(("MARIA JOÃO", "52998224725", "(11) 3333-4444"), (entity!.Name, entity.NormalizedDocument, entity.Phone));
        Assert.Equal("CAMPINAS / SP", entity.Address);

        // A deactivated customer drops out of the default listing and shows only when inactive
        // ones are included.
        Assert.True((await customers.SetActiveAsync(row.Id, false)).Succeeded);
        Assert.Empty(await customers.GetAsync(null));
        Assert.False(Assert.Single(await customers.GetAsync("maria", includeInactive: true)).IsActive);
    }

    [Fact]
    public async Task CustomerSaveRefusesDuplicateAndInvalidDocuments()
    {
        await using var env = await TestEnvironment.StartAsync();
        var customers = new CustomerService(env.Context, env.Audit);
        Assert.True((await customers.SaveAsync(new CustomerDraft { Name = "EMPRESA A", Document = "11.222.333/0001-81" })).Succeeded);

        // Documents are compared after normalization, so the same CNPJ typed without punctuation
        // counts as a duplicate.
        var duplicate = await customers.SaveAsync(new CustomerDraft { Name = "EMPRESA B", Document = "11222333000181" });
        Assert.Equal((false, "Já existe um cliente com esse documento."), (duplicate.Succeeded, duplicate.Message));
        // Refused cases: the valid CPF and CNPJ above, each with the last digit changed, a
        // too-short number, and one containing a letter.
        foreach (var invalid in new[] { "529.982.247-24", "11.222.333/0001-80", "12345", "529.982.247-2A" })
        {
            var refused = await customers.SaveAsync(new CustomerDraft { Name = "EMPRESA C", Document = invalid });
            Assert.False(refused.Succeeded, invalid);
            Assert.Contains("CPF ou CNPJ válido", refused.Message);
        }

        // Customers without a document do not clash with each other, so all three rows exist.
        Assert.True((await customers.SaveAsync(new CustomerDraft { Name = "SEM DOCUMENTO" })).Succeeded);
        Assert.True((await customers.SaveAsync(new CustomerDraft { Name = "OUTRO SEM DOCUMENTO" })).Succeeded);
        Assert.Equal(3, await env.Context.Customers.CountAsync());
    }

    [Fact]
    public async Task CustomerWithAFinancialEntryIsNotDeleted()
    {
        await using var env = await TestEnvironment.StartAsync();
        var customers = new CustomerService(env.Context, env.Audit);
        await customers.SaveAsync(new CustomerDraft { Name = "COM CONTA" });
        await customers.SaveAsync(new CustomerDraft { Name = "SEM CONTA" });
        var listed = await customers.GetAsync(null);
        var withEntry = listed.Single(item => item.Name == "COM CONTA").Id;
        // Written straight to the context with a new revenue category, to tie this customer to a
        // financial record.
        env.Context.FinancialEntries.Add(new FinancialEntry
        {
            EntryType = FinancialEntryTypes.Receivable, PartyType = FinancialPartyTypes.Customer, CustomerId = withEntry,
            Category = new FinancialCategory { Name = "Vendas", NormalizedName = "VENDAS", Type = FinancialCategoryTypes.Revenue },
            Description = "Venda a prazo", Amount = 50m, IssueDateUtc = DateTime.UtcNow, DueDateUtc = DateTime.UtcNow
        });
        await env.Context.SaveChangesAsync();

        // Delete is refused for the customer with the entry and allowed for the other, leaving
        // only the first.
        var refused = await customers.DeleteAsync(withEntry);
        Assert.False(refused.Succeeded);
        Assert.Contains("lançamentos financeiros", refused.Message);
        Assert.True((await customers.DeleteAsync(listed.Single(item => item.Name == "SEM CONTA").Id)).Succeeded);
        Assert.Equal(withEntry, Assert.Single(await customers.GetAsync(null)).Id);
    }

    [Fact]
    public async Task SupplierIsSavedListedWithoutArgumentsAndNotDeletedWithAPurchase()
    {
        await using var env = await TestEnvironment.StartAsync();
        var suppliers = new SupplierService(env.Context, env.Audit);
        Assert.True((await suppliers.SaveAsync(new SupplierDraft { LegalName = "TECIDOS EXEMPLO LTDA", Document = "11.444.777/0001-61", City = "RECIFE", State = "PE" })).Succeeded);
        Assert.True((await suppliers.SaveAsync(new SupplierDraft { LegalName = "AVIAMENTOS LTDA", TradeName = "AVIAMENTOS" })).Succeeded);
        // Supplier documents are unique after normalization, like customers'.
        var duplicate = await suppliers.SaveAsync(new SupplierDraft { LegalName = "OUTRA", Document = "11444777000161" });
        Assert.Equal("Já existe um fornecedor com esse documento.", duplicate.Message);

        // Without arguments every supplier is listed, ordered by trade name. A supplier with no
        // trade name shows its legal name in that column.
        var all = await suppliers.GetAsync();
        Assert.Equal(["AVIAMENTOS", "TECIDOS EXEMPLO LTDA"], all.Select(item => item.TradeName));
        var fabric = Assert.Single(await suppliers.GetAsync("tecidos"));
        // A purchase written straight to the context blocks deleting its supplier. The other
        // supplier, first in the sorted list, is deleted.
        env.Context.Purchases.Add(new Purchase { SupplierId = fabric.Id, PurchaseDateUtc = DateTime.UtcNow, Total = 100m });
        await env.Context.SaveChangesAsync();

        var refused = await suppliers.DeleteAsync(fabric.Id);
        Assert.False(refused.Succeeded);
        Assert.Contains("compras registradas", refused.Message);
        Assert.True((await suppliers.DeleteAsync(all[0].Id)).Succeeded);
        Assert.Equal(fabric.Id, Assert.Single(await suppliers.GetAsync()).Id);
    }

    [Fact]
    public async Task LookupsFillFromTheRegistryAndSayNotFound()
    {
        // Serves the registry data files from a local stub, and both lookup services are pointed
        // at its base URL.
        using var registry = RegistryServer.Start(RegistryData(), 0);
        using var cnpj = new CnpjLookupService(baseUrl: registry.BaseUrl + "api/cnpj/v1");
        using var cep = new CepLookupService(baseUrl: registry.BaseUrl + "ws");

        // Formatted and unformatted CNPJ are both accepted, and the result carries the source name
        // and the activity start as day/month/year text.
        var company = await cnpj.LookupAsync("11.222.333/0001-81");
        Assert.True(company.Succeeded, company.Message);
        Assert.Equal(("COMERCIO DE TECIDOS EXEMPLO LTDA", "TECIDOS EXEMPLO", "SAO PAULO", "SP", "BrasilAPI", false),
            (company.LegalName, company.TradeName, company.City, company.State, company.Source, company.IsInactive));
        Assert.Equal("15/03/2010", company.ActivityStartText);
        // A company the stub reports as closed is flagged inactive, and the message names that
        // status.
        var closed = await cnpj.LookupAsync("11444777000161");
        Assert.True(closed.IsInactive);
        Assert.Contains("BAIXADA", closed.Message);
        // A number the stub does not know returns the standard not-found message.
        Assert.Equal(CnpjLookupResult.NotFound().Message, (await cnpj.LookupAsync("00.000.000/0001-91")).Message);

        // The CEP lookup fills street, neighbourhood, city and state; an unknown CEP fails with
        // the standard not-found message.
        var address = await cep.LookupAsync("01001-000");
        Assert.True(address.Succeeded, address.Message);
        Assert.Equal(("Praça da Sé", "Sé", "São Paulo", "SP", "ViaCEP"), (address.Street, address.Neighborhood, address.City, address.State, address.Source));
        var unknown = await cep.LookupAsync("99999-999");
        Assert.Equal((false, CepLookupResult.NotFound().Message), (unknown.Succeeded, unknown.Message));
    }

    /// <summary>
    /// The +55 country code is dropped. Eleven digits then format as area code plus 5-4, ten as
    /// area code plus 4-4, and eight digits without an area code as 4-4.
    /// </summary>
    [Theory]
    [InlineData("11987654321", "(11) 98765-4321")]
    [InlineData("+55 (11) 98765-4321", "(11) 98765-4321")]
    [InlineData("+55 11 3333-4444", "(11) 3333-4444")]
    [InlineData("33334444", "3333-4444")]
    public void PhoneIsFormattedAsTyped(string typed, string expected) => Assert.Equal(expected, TextNormalizer.FormatPhone(typed));

    [Fact]
    public void StateIsTakenFromCodeOrName()
    {
        // States resolve from the two-letter code in any case or spacing, and from the full name
        // even without accents; unknown or empty input gives null.
        Assert.Equal(["SP", "SP", "DF", null, null], new[] { " sp", "sao paulo", "Distrito Federal", "XX", "" }.Select(BrazilianStates.Normalize));
    }

    private static string RegistryData()
    {
        // Climbs from the test output folder to the first ancestor that holds stubs/data/registry.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs", "data", "registry")))
        {
            directory = directory.Parent!;
        }

        return Path.Combine(directory.FullName, "stubs", "data", "registry");
    }
}
