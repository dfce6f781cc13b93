/*
 * Exercises the financial service on payable entries: partial and full payment, reversal back to
 * open, cancellation, list filters by status, text, party and due range, category rules and
 * updates. It also checks that the dashboard figures agree with those lists. Helpers create a
 * category, a supplier written straight to the context, and a payable whose issue date sits 30
 * days before its due date. ListAsync fixes the entry type to PAYABLE and puts the arguments in
 * the order GetEntriesAsync takes. Tests start a signed-in environment.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.Tests;

public sealed class FinanceTests
{
    /// <summary>
    /// Local midnight of today expressed in UTC; due dates are day offsets from it, so today,
    /// yesterday and so on refer to the local calendar day.
    /// </summary>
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
        // PartyType follows whether a supplier is given, and the issue date is 30 days before the
        // due date, so it precedes it for any input.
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

    /// <summary>
    /// Keeps the entry type at PAYABLE and reorders the named filters into GetEntriesAsync's order:
    /// status, search, from, to, party. The empty strings and null dates are what the calls below
    /// pass to mean no filter.
    /// </summary>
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

        // Paying 40 of 100 leaves the entry partial with 60 remaining, and the list shows the
        // supplier's trade name as the party.
        var first = await finance.PayAsync(id, new FinancialPaymentRequest { Amount = 40m, PaymentDateUtc = DateTime.UtcNow });
        Assert.True(first.Succeeded, first.Message);
        var partial = Assert.Single(await ListAsync(finance, "PARTIAL"));
        Assert.Equal(("Parcial", 60m, "Malharia Sul"), (partial.StatusText, partial.RemainingAmount, partial.PartyName));

        // 70 exceeds the 60 still owed and is refused; exactly 60 settles the entry at zero
        // remaining.
        Assert.False((await finance.PayAsync(id, new FinancialPaymentRequest { Amount = 70m, PaymentDateUtc = DateTime.UtcNow })).Succeeded);
        Assert.True((await finance.PayAsync(id, new FinancialPaymentRequest { Amount = 60m, PaymentDateUtc = DateTime.UtcNow })).Succeeded);
        var settled = Assert.Single(await ListAsync(finance, "SETTLED"));
        Assert.Equal(("SETTLED", "Quitada", 0m), (settled.Status, settled.StatusText, settled.RemainingAmount));

        // An entry with payments cannot be cancelled; the message points to reversing them first.
        var cancel = await finance.CancelAsync(id, "engano");
        Assert.False(cancel.Succeeded);
        Assert.Contains("Estorne", cancel.Message);

        var details = await finance.GetEntryAsync(id);
        Assert.Equal(2, details!.Payments.Count);
        // Each payment is reversed on its own, and reversing one that is already reversed fails.
        // Once both are reversed the entry returns to OPEN with nothing paid, while the payment
        // rows remain with IsReversed set.
        foreach (var payment in details.Payments)
        {
            Assert.True((await finance.ReverseAsync(payment.Id)).Succeeded);
        }

        Assert.False((await finance.ReverseAsync(details.Payments[0].Id)).Succeeded);
        var reopened = await finance.GetEntryAsync(id);
        Assert.Equal(("OPEN", "Em aberto", 0m), (reopened!.Status, reopened.StatusText, reopened.PaidAmount));
        Assert.All(reopened.Payments, payment => Assert.True(payment.IsReversed));
        // With the last argument true both reversed payments are listed; with false none are,
        // since no live payment remains.
        Assert.Equal(2, (await finance.GetPaymentsAsync("PAYABLE", "", null, null, true)).Count);
        Assert.Empty(await finance.GetPaymentsAsync("PAYABLE", "", null, null, false));

        // Cancellation now succeeds, appends the reason to the entry notes, and moves the entry
        // from OPEN to CANCELLED with zero remaining.
        Assert.True((await finance.CancelAsync(id, "engano")).Succeeded);
        var cancelled = Assert.Single(await ListAsync(finance, "CANCELLED"));
        Assert.EndsWith("Cancelamento: engano", (await env.Context.FinancialEntries.SingleAsync()).Notes);
        Assert.Equal(("Cancelada", 0m), (cancelled.StatusText, cancelled.RemainingAmount));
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
        // Three payables: rent due today with no party, plus one due yesterday and one due in 40
        // days, both with the supplier.
        await PayableAsync(finance, rent, null, "Aluguel da loja", 2000m, Today);
        await PayableAsync(finance, goods, supplier.Id, "Nota 7", 500m, Today.AddDays(-1));
        await PayableAsync(finance, goods, supplier.Id, "Nota 8", 300m, Today.AddDays(40));

        // OPEN lists the entry due today and the later one in due-date order, and the one due
        // today is not overdue. The entry due yesterday moves to OVERDUE instead.
        var open = await ListAsync(finance, "OPEN");
        Assert.Equal(["Aluguel da loja", "Nota 8"], open.Select(item => item.Description));
        Assert.False(open[0].IsOverdue);
        var overdue = Assert.Single(await ListAsync(finance, "OVERDUE"));
        Assert.Equal(("Nota 7", true, "Vencida"), (overdue.Description, overdue.IsOverdue, overdue.StatusText));

        // The search text matches the category name, here of both goods entries; the party filter
        // matches part of the supplier name.
        Assert.Equal(2, (await ListAsync(finance, "ALL", search: "Mercadorias")).Count);
        Assert.Equal(2, (await ListAsync(finance, "ALL", party: "Norte")).Count);
        // From yesterday to tomorrow catches the entries due yesterday and today in due-date
        // order, leaving out the one 40 days ahead.
        var ranged = await ListAsync(finance, "ALL", from: Today.AddDays(-1), to: Today.AddDays(1));
        Assert.Equal(["Nota 7", "Aluguel da loja"], ranged.Select(item => item.Description));
        // Only payables exist, so the receivable side is empty.
        Assert.Empty(await finance.GetEntriesAsync("RECEIVABLE", "ALL", "", null, null, ""));
    }

    [Fact]
    public async Task EntryRulesCategoriesAndUpdate()
    {
        await using var env = await TestEnvironment.StartAsync();
        var finance = new FinancialService(env.Context, env.Audit);
        var expense = await CategoryAsync(finance, "Energia", "EXPENSE");
        var revenue = await CategoryAsync(finance, "Serviços", "REVENUE");

        // Category names clash regardless of case, while saving under an existing Id renames the
        // category.
        Assert.False((await finance.SaveCategoryAsync(new FinancialCategoryDraft { Name = "energia", Type = "EXPENSE" })).Succeeded);
        var renamed = await finance.SaveCategoryAsync(new FinancialCategoryDraft { Id = expense, Name = "Energia elétrica", Type = "EXPENSE", IsActive = true });
        Assert.True(renamed.Succeeded, renamed.Message);

        // A receivable must use a revenue category; giving it the expense one returns this
        // message.
        var wrongSide = await finance.CreateAsync(new FinancialEntryDraft { EntryType = "RECEIVABLE", CategoryId = expense, Description = "X", Amount = 10m, IssueDateUtc = Today, DueDateUtc = Today });
        Assert.Equal("A categoria selecionada não é de receita.", wrongSide.Message);
        var revenueId = (await finance.CreateAsync(new FinancialEntryDraft { EntryType = "RECEIVABLE", CategoryId = revenue, Description = "Ajuste", Amount = 80m, IssueDateUtc = Today, DueDateUtc = Today.AddDays(5) })).EntryId!.Value;
        var expenseId = await PayableAsync(finance, expense, null, "Conta de luz", 150m, Today.AddDays(3));
        // The customer is only added here. The SaveChangesAsync inside SupplierAsync saves it
        // along with the supplier, so each lookup returns one row.
        env.Context.Customers.Add(new Customer { Name = "ANA" });
        await SupplierAsync(env, "Luz Sul");
        Assert.Equal((1, 1), ((await finance.GetCustomersAsync()).Count, (await finance.GetSuppliersAsync()).Count));

        // Changing the type of this category, which already carries an entry, is refused.
        var changeType = await finance.SaveCategoryAsync(new FinancialCategoryDraft { Id = expense, Name = "Energia elétrica", Type = "REVENUE", IsActive = true });
        Assert.False(changeType.Succeeded);
        // Categories come back ordered by name, each counting its one entry.
        var categories = await finance.GetCategoriesAsync(null, true);
        Assert.Equal(["Energia elétrica", "Serviços"], categories.Select(item => item.Name));
        Assert.All(categories, item => Assert.Equal(1, item.EntryCount));

        // The update replaces the payable's amount, description and due date and leaves the
        // receivable untouched.
        var update = await finance.UpdateAsync(expenseId, new FinancialEntryDraft { EntryType = "PAYABLE", CategoryId = expense, Description = "Conta de luz março", Amount = 175m, IssueDateUtc = Today, DueDateUtc = Today.AddDays(4) });
        Assert.True(update.Succeeded, update.Message);
        Assert.Equal(175m, (await finance.GetEntryAsync(expenseId))!.Amount);
        Assert.Equal("Ajuste", (await finance.GetEntryAsync(revenueId))!.Description);

        // With the audit actor cleared, payment is refused and the entry list and both party
        // lookups return nothing.
        env.Audit.SetActor(null, null);
        Assert.False((await finance.PayAsync(expenseId, new FinancialPaymentRequest { Amount = 1m, PaymentDateUtc = Today })).Succeeded);
        Assert.Empty(await ListAsync(finance, "ALL"));
        Assert.Equal((0, 0), ((await finance.GetCustomersAsync()).Count, (await finance.GetSuppliersAsync()).Count));
    }

    [Fact]
    public async Task DashboardCountsOverdueAndDueSoonAsTheListDoes()
    {
        await using var env = await TestEnvironment.StartAsync();
        var finance = new FinancialService(env.Context, env.Audit);
        var category = await CategoryAsync(finance, "Contas", "EXPENSE");
        // Six payables: one overdue, one due today, one due in 3 days and then paid 100 of 300,
        // one due in 20 days, one paid in full and one cancelled.
        await PayableAsync(finance, category, null, "Vencida ontem", 100m, Today.AddDays(-1));
        await PayableAsync(finance, category, null, "Vence hoje", 200m, Today);
        var partial = await PayableAsync(finance, category, null, "Vence em 3 dias", 300m, Today.AddDays(3));
        await PayableAsync(finance, category, null, "Vence em 20 dias", 400m, Today.AddDays(20));
        var settled = await PayableAsync(finance, category, null, "Paga", 50m, Today.AddDays(-2));
        var cancelled = await PayableAsync(finance, category, null, "Cancelada", 60m, Today.AddDays(-2));
        await finance.PayAsync(partial, new FinancialPaymentRequest { Amount = 100m, PaymentDateUtc = Today });
        await finance.PayAsync(settled, new FinancialPaymentRequest { Amount = 50m, PaymentDateUtc = Today });
        await finance.CancelAsync(cancelled, "");

        // The overdue figure is the entry due yesterday at 100. Upcoming covers today's 200 and
        // the 3-day entry's remaining 200, 400 in all. The 20-day, settled and cancelled entries
        // count in neither.
        var snapshot = await new DashboardService(env.Context).GetAsync(7, 5);

        Assert.Equal((1, 100m), (snapshot.OverdueCount, snapshot.OverdueAmount));
        Assert.Equal((2, 400m), (snapshot.UpcomingDueCount, snapshot.UpcomingDueAmount));
        // The upcoming list also carries the overdue entry first, with DaysToDue -1, then the rest
        // by due date with remaining rather than original amounts.
        Assert.Equal(
            [("Vencida ontem", -1, true, 100m), ("Vence hoje", 0, false, 200m), ("Vence em 3 dias", 3, false, 200m)],
            snapshot.UpcomingDue.Select(item => (item.Description, item.DaysToDue, item.IsOverdue, item.RemainingAmount)));
        // The dashboard's overdue count must match the OVERDUE list filter.
        Assert.Equal(snapshot.OverdueCount, (await ListAsync(finance, "OVERDUE")).Count);
    }

    [Fact]
    public async Task DashboardShowsSalesStockAndTopProductsOfSalesMadeThroughSaleService()
    {
        await using var env = await TestEnvironment.StartAsync();
        // Cost 10 and price 50. The blue variant has no price of its own so sells at 50, and the
        // red one sells at 30; stock is 5 blue and 3 red, 8 in all.
        var product = new Product { Id = Guid.NewGuid(), InternalCode = "CAM", Name = "Camiseta", Unit = "UN", CostPrice = 10m, SalePrice = 50m, MinimumStock = 2, StockQuantity = 8 };
        var blue = new ProductVariant { Id = Guid.NewGuid(), ProductId = product.Id, VariantKey = "AZ", VariantCode = "CAM-AZ", StockQuantity = 5 };
        var red = new ProductVariant { Id = Guid.NewGuid(), ProductId = product.Id, VariantKey = "VM", VariantCode = "CAM-VM", SalePrice = 30m, StockQuantity = 3 };
        env.Context.AddRange(product, blue, red);
        await env.Context.SaveChangesAsync();
        // Clearing the tracker makes the services below load these rows from the database instead
        // of reusing these instances.
        env.Context.ChangeTracker.Clear();
        // Opening a cash session with 100 gives the session both sales are recorded against.
        var session = (await new CashService(env.Context, env.Audit).OpenSessionAsync("PDV-01", 100m, string.Empty)).SessionId!.Value;
        var methods = await env.Context.PosPaymentMethods.AsNoTracking().ToDictionaryAsync(item => item.Code, item => item.Id);
        var sales = new SaleService(env.Context, env.Audit);
        // Sells the given lines at each variant's price, or 50 where it has none, and pays the
        // exact total in one payment of the given method code.
        async Task SellAsync(string method, decimal discount, params (ProductVariant Variant, int Quantity)[] lines)
        {
            var draft = new SaleDraft
            {
                CashSessionId = session,
                TerminalCode = "PDV-01",
                Discount = discount,
                Items = lines.Select(line => new SaleDraftItem
                {
                    ProductId = product.Id, VariantId = line.Variant.Id, ProductCode = "CAM", ProductName = "Camiseta",
                    VariantCode = line.Variant.VariantCode, Quantity = line.Quantity, UnitPrice = line.Variant.SalePrice ?? 50m
                }).ToList()
            };
            // Total is line sum minus discount: the first sale is 2 × 50 + 1 × 30 − 10 = 120, the
            // second 1 × 30 = 30.
            var total = draft.Items.Sum(item => item.Quantity * item.UnitPrice) - discount;
            var sold = await sales.CompleteAsync(draft, [new SalePaymentDraft { PaymentMethodId = methods[method], Amount = total, TenderedAmount = total }]);
            Assert.True(sold.Succeeded, sold.Message);
        }

        await SellAsync("CASH", 10m, (blue, 2), (red, 1));
        await SellAsync("DEBIT", 0m, (red, 1));
        var snapshot = await new DashboardService(env.Context).GetAsync(7, 5);

        // Today comes to 120 + 30 = 150 over 2 sales, average 75, with 2 + 1 + 1 = 4 items; the
        // month figures match.
        Assert.Equal((150m, 2, 75m, 4), (snapshot.TodaySales, snapshot.TodaySaleCount, snapshot.TodayAverageTicket, snapshot.TodayItemsSold));
        Assert.Equal((150m, 2, 4), (snapshot.MonthSales, snapshot.MonthSaleCount, snapshot.MonthItemsSold));
        // Stock left is blue 5 − 2 = 3 and red 3 − 2 = 1, 4 units in all. Cost value is 4 × 10 =
        // 40 and sale value 3 × 50 + 1 × 30 = 180.
        Assert.Equal((2, 4, 40m, 180m), (snapshot.ActiveProductCount, snapshot.TotalStockUnits, snapshot.StockCostValue, snapshot.StockSaleValue));
        // Against minimum 2, only red at 1 is low, and nothing is at zero.
        Assert.Equal((1, 0), (snapshot.LowStockCount, snapshot.OutOfStockCount));
        Assert.Equal(("CAM-VM", 1), (snapshot.LowStockItems.Single().VariantDisplay, snapshot.LowStockItems.Single().Quantity));
        // Both variants sold 2 units.
        Assert.Equal([("CAM-AZ", 2), ("CAM-VM", 2)], snapshot.TopProducts.Select(item => (item.VariantDisplay, item.QuantitySold)));
        // One session is open, holding 250: the 100 opening plus 120 and 30 from the two sales,
        // the debit one included.
        Assert.Equal((1, 250m), (snapshot.OpenCashSessions, snapshot.OpenCashAmount));
    }
}
