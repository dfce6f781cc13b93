using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.Tests;

public sealed class FinanceTests
{
    private static readonly DateTime Today = DateTime.Today.ToUniversalTime();

    private static async Task<Guid> CategoryAsync(FinancialService finance, string name, string type)
    {
        var saved = await finance.SaveCategoryAsync(new FinancialCategoryDraft { Name = name, Type = type });
        Assert.True(saved.Succeeded, saved.Message);
        return saved.EntryId!.Value;
    }

    private static async Task<Supplier> SupplierAsync(TestEnvironment env, string tradeName)
    {
        var supplier = new Supplier { LegalName = tradeName + " Ltda", TradeName = tradeName };
        env.Context.Suppliers.Add(supplier);
        await env.Context.SaveChangesAsync();
        return supplier;
    }

    private static async Task<Guid> PayableAsync(FinancialService finance, Guid categoryId, Guid? supplierId, string description, decimal amount, DateTime dueUtc)
    {
        var created = await finance.CreateAsync(new FinancialEntryDraft
        {
            EntryType = "PAYABLE",
            PartyType = supplierId is null ? "NONE" : "SUPPLIER",
            SupplierId = supplierId,
            CategoryId = categoryId,
            Description = description,
            Amount = amount,
            IssueDateUtc = dueUtc.AddDays(-30),
            DueDateUtc = dueUtc
        });
        Assert.True(created.Succeeded, created.Message);
        return created.EntryId!.Value;
    }

    private static Task<IReadOnlyList<FinancialEntryListItem>> ListAsync(FinancialService finance, string status, string search = "", string party = "", DateTime? from = null, DateTime? to = null) =>
        finance.GetEntriesAsync("PAYABLE", status, search, from, to, party);

    [Fact]
    public async Task PayableIsPaidInTwoPartsThenReversedBackToOpen()
    {
        await using var env = await TestEnvironment.StartAsync();
        var finance = new FinancialService(env.Context, env.Audit);
        var category = await CategoryAsync(finance, "Fornecedores", "EXPENSE");
        var supplier = await SupplierAsync(env, "Malharia Sul");
        var id = await PayableAsync(finance, category, supplier.Id, "Nota 120", 100m, Today.AddDays(10));

        var first = await finance.PayAsync(id, new FinancialPaymentRequest { Amount = 40m, PaymentDateUtc = DateTime.UtcNow });
        Assert.True(first.Succeeded, first.Message);
        var partial = Assert.Single(await ListAsync(finance, "PARTIAL"));
        Assert.Equal(("Parcial", 60m, "Malharia Sul"), (partial.StatusText, partial.RemainingAmount, partial.PartyName));

        Assert.False((await finance.PayAsync(id, new FinancialPaymentRequest { Amount = 70m, PaymentDateUtc = DateTime.UtcNow })).Succeeded);
        Assert.True((await finance.PayAsync(id, new FinancialPaymentRequest { Amount = 60m, PaymentDateUtc = DateTime.UtcNow })).Succeeded);
        var settled = Assert.Single(await ListAsync(finance, "SETTLED"));
        Assert.Equal(("SETTLED", "Quitada", 0m), (settled.Status, settled.StatusText, settled.RemainingAmount));

        var cancel = await finance.CancelAsync(id, "engano");
        Assert.False(cancel.Succeeded);
        Assert.Contains("Estorne", cancel.Message);

        var details = await finance.GetEntryAsync(id);
        Assert.Equal(2, details!.Payments.Count);
        foreach (var payment in details.Payments)
        {
            Assert.True((await finance.ReverseAsync(payment.Id)).Succeeded);
        }

        Assert.False((await finance.ReverseAsync(details.Payments[0].Id)).Succeeded);
        var reopened = await finance.GetEntryAsync(id);
        Assert.Equal(("OPEN", "Em aberto", 0m), (reopened!.Status, reopened.StatusText, reopened.PaidAmount));
        Assert.All(reopened.Payments, payment => Assert.True(payment.IsReversed));
        Assert.Equal(2, (await finance.GetPaymentsAsync("PAYABLE", "", null, null, true)).Count);
        Assert.Empty(await finance.GetPaymentsAsync("PAYABLE", "", null, null, false));

        Assert.True((await finance.CancelAsync(id, "engano")).Succeeded);
        var cancelled = Assert.Single(await ListAsync(finance, "CANCELLED"));
        Assert.EndsWith("Cancelamento: engano", (await env.Context.FinancialEntries.SingleAsync()).Notes);
        Assert.Equal("Cancelada", cancelled.StatusText);
        Assert.Empty(await ListAsync(finance, "OPEN"));
    }

    [Fact]
    public async Task ListFiltersByStatusTextPartyAndDueRangeAndTodayIsNotOverdue()
    {
        await using var env = await TestEnvironment.StartAsync();
        var finance = new FinancialService(env.Context, env.Audit);
        var rent = await CategoryAsync(finance, "Aluguel", "EXPENSE");
        var goods = await CategoryAsync(finance, "Mercadorias", "EXPENSE");
        var supplier = await SupplierAsync(env, "Calçados Norte");
        await PayableAsync(finance, rent, null, "Aluguel da loja", 2000m, Today);
        await PayableAsync(finance, goods, supplier.Id, "Nota 7", 500m, Today.AddDays(-1));
        await PayableAsync(finance, goods, supplier.Id, "Nota 8", 300m, Today.AddDays(40));

        var open = await ListAsync(finance, "OPEN");
        Assert.Equal(["Aluguel da loja", "Nota 8"], open.Select(item => item.Description));
        Assert.False(open[0].IsOverdue);
        var overdue = Assert.Single(await ListAsync(finance, "OVERDUE"));
        Assert.Equal(("Nota 7", true, "Vencida"), (overdue.Description, overdue.IsOverdue, overdue.StatusText));

        Assert.Equal(2, (await ListAsync(finance, "ALL", search: "Mercadorias")).Count);
        Assert.Equal(2, (await ListAsync(finance, "ALL", party: "Norte")).Count);
        var ranged = await ListAsync(finance, "ALL", from: Today.AddDays(-1), to: Today.AddDays(1));
        Assert.Equal(["Nota 7", "Aluguel da loja"], ranged.Select(item => item.Description));
        Assert.Empty(await finance.GetEntriesAsync("RECEIVABLE", "ALL", "", null, null, ""));
    }

    [Fact]
    public async Task EntryRulesCategoriesAndUpdate()
    {
        await using var env = await TestEnvironment.StartAsync();
        var finance = new FinancialService(env.Context, env.Audit);
        var expense = await CategoryAsync(finance, "Energia", "EXPENSE");
        var revenue = await CategoryAsync(finance, "Serviços", "REVENUE");

        Assert.False((await finance.SaveCategoryAsync(new FinancialCategoryDraft { Name = "energia", Type = "EXPENSE" })).Succeeded);
        var renamed = await finance.SaveCategoryAsync(new FinancialCategoryDraft { Id = expense, Name = "Energia elétrica", Type = "EXPENSE", IsActive = true });
        Assert.True(renamed.Succeeded, renamed.Message);

        var wrongSide = await finance.CreateAsync(new FinancialEntryDraft { EntryType = "RECEIVABLE", CategoryId = expense, Description = "X", Amount = 10m, IssueDateUtc = Today, DueDateUtc = Today });
        Assert.Equal("A categoria selecionada não é de receita.", wrongSide.Message);
        var revenueId = (await finance.CreateAsync(new FinancialEntryDraft { EntryType = "RECEIVABLE", CategoryId = revenue, Description = "Ajuste", Amount = 80m, IssueDateUtc = Today, DueDateUtc = Today.AddDays(5) })).EntryId!.Value;
        var expenseId = await PayableAsync(finance, expense, null, "Conta de luz", 150m, Today.AddDays(3));

        var changeType = await finance.SaveCategoryAsync(new FinancialCategoryDraft { Id = expense, Name = "Energia elétrica", Type = "REVENUE", IsActive = true });
        Assert.False(changeType.Succeeded);
        var categories = await finance.GetCategoriesAsync(null, true);
        Assert.Equal(["Energia elétrica", "Serviços"], categories.Select(item => item.Name));
        Assert.All(categories, item => Assert.Equal(1, item.EntryCount));

        var update = await finance.UpdateAsync(expenseId, new FinancialEntryDraft { EntryType = "PAYABLE", CategoryId = expense, Description = "Conta de luz março", Amount = 175m, IssueDateUtc = Today, DueDateUtc = Today.AddDays(4) });
        Assert.True(update.Succeeded, update.Message);
        Assert.Equal(175m, (await finance.GetEntryAsync(expenseId))!.Amount);
        Assert.Equal("Ajuste", (await finance.GetEntryAsync(revenueId))!.Description);

        env.Audit.SetActor(null, null);
        Assert.False((await finance.PayAsync(expenseId, new FinancialPaymentRequest { Amount = 1m, PaymentDateUtc = Today })).Succeeded);
        Assert.Empty(await ListAsync(finance, "ALL"));
    }

    [Fact]
    public async Task DashboardCountsOverdueAndDueSoonAsTheListDoes()
    {
        await using var env = await TestEnvironment.StartAsync();
        var finance = new FinancialService(env.Context, env.Audit);
        var category = await CategoryAsync(finance, "Contas", "EXPENSE");
        await PayableAsync(finance, category, null, "Vencida ontem", 100m, Today.AddDays(-1));
        await PayableAsync(finance, category, null, "Vence hoje", 200m, Today);
        var partial = await PayableAsync(finance, category, null, "Vence em 3 dias", 300m, Today.AddDays(3));
        await PayableAsync(finance, category, null, "Vence em 20 dias", 400m, Today.AddDays(20));
        var settled = await PayableAsync(finance, category, null, "Paga", 50m, Today.AddDays(-2));
        var cancelled = await PayableAsync(finance, category, null, "Cancelada", 60m, Today.AddDays(-2));
        await finance.PayAsync(partial, new FinancialPaymentRequest { Amount = 100m, PaymentDateUtc = Today });
        await finance.PayAsync(settled, new FinancialPaymentRequest { Amount = 50m, PaymentDateUtc = Today });
        await finance.CancelAsync(cancelled, "");

        var snapshot = await new DashboardService(env.Context).GetAsync(7, 5);

        Assert.Equal((1, 100m), (snapshot.OverdueCount, snapshot.OverdueAmount));
        Assert.Equal((2, 400m), (snapshot.UpcomingDueCount, snapshot.UpcomingDueAmount));
        Assert.Equal(
            [("Vencida ontem", -1, true, 100m), ("Vence hoje", 0, false, 200m), ("Vence em 3 dias", 3, false, 200m)],
            snapshot.UpcomingDue.Select(item => (item.Description, item.DaysToDue, item.IsOverdue, item.RemainingAmount)));
        Assert.Equal(snapshot.OverdueCount, (await ListAsync(finance, "OVERDUE")).Count);
    }
}
