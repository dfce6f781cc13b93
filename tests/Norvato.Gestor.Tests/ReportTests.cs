/*
 * Exercises every report kind of the report service, plus its customer and supplier sheets, over
 * one shared seed. SeedAsync writes a small shop in a single save and clears the tracker. It then
 * hands back a report service built over the same context with a settings service. The tests query
 * through ReportQuery, mostly over the last seven days. They check row counts, chosen columns by
 * index, and totals formatted by the service's own FormatMoney. They also check how cancelled
 * records, statuses, search text, culture and the local time zone are handled.
 */
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.Tests;

public sealed class ReportTests
{
    private sealed record Seeded(ReportService Service, Guid AnaId, Guid SupplierId);

    /// <summary>
    /// A small shop: three variants (two sold today, one last sold 40 days ago), sales today, 40 days ago and a
    /// cancelled one, stock movements, a purchase, finance entries and a closed cash session.
    /// </summary>
    private static async Task<Seeded> SeedAsync(TestEnvironment env)
    {
        var now = DateTime.UtcNow;
        var userId = env.Session.UserId;
        // The shirt has a minimum stock of 5, so its M variant at 3 is the one low-stock row; the
        // cap has no minimum set.
        var shirt = new Product { Id = Guid.NewGuid(), InternalCode = "CAM01", Name = "Camiseta", CostPrice = 10m, SalePrice = 30m, MinimumStock = 5 };
        var cap = new Product { Id = Guid.NewGuid(), InternalCode = "BON01", Name = "Boné", CostPrice = 5m, SalePrice = 20m };
        var shirtM = new ProductVariant { Id = Guid.NewGuid(), Product = shirt, VariantKey = "M", VariantCode = "CAM01-M", StockQuantity = 3 };
        var shirtG = new ProductVariant { Id = Guid.NewGuid(), Product = shirt, VariantKey = "G", VariantCode = "CAM01-G", StockQuantity = 20 };
        var capU = new ProductVariant { Id = Guid.NewGuid(), Product = cap, VariantKey = "U", VariantCode = "BON01-U", StockQuantity = 5 };
        var ana = new Customer { Id = Guid.NewGuid(), Name = "ANA", Document = "11144477735", Address = "Rua A, 1" };
        // Bruno is inactive and has no sales; he feeds the status filters of the customer list.
        var bruno = new Customer { Id = Guid.NewGuid(), Name = "BRUNO", IsActive = false };
        var supplier = new Supplier { Id = Guid.NewGuid(), LegalName = "FORNECEDOR LTDA", TradeName = "FORN A" };
        // The session is already closed, with 180 expected against 170 counted, and it holds the
        // two cash movements that the CASH_MOVEMENTS report counts.
        var session = new CashSession { Id = Guid.NewGuid(), TerminalCode = "PDV01", Status = "CLOSED", OpenedByUserId = userId, OpenedAtUtc = now.AddHours(-2), ClosedAtUtc = now };
        session.ClosingCounts.Add(new CashClosingCount { Id = Guid.NewGuid(), ExpectedAmount = 180m, CountedAmount = 170m, DifferenceAmount = -10m });
        session.Movements.Add(new CashMovement { MovementType = "OPENING", Amount = 100m, Reason = "Abertura", CreatedAtUtc = now.AddHours(-2) });
        session.Movements.Add(new CashMovement { MovementType = "WITHDRAWAL", Amount = -20m, Reason = "Sangria", CreatedAtUtc = now.AddHours(-1) });
        // The CASH method comes from the environment's own seed.
        var cash = env.Context.PosPaymentMethods.Single(item => item.Code == "CASH");

        // Builds a sale for Ana in the closed session. Its total is the sum of its line totals,
        // paid in full in cash with 10 tendered over.
        Sale NewSale(string number, string status, DateTime completedAt, params (ProductVariant Variant, int Quantity, decimal Total)[] lines)
        {
            var sale = new Sale { Id = Guid.NewGuid(), SaleNumber = number, Status = status, TerminalCode = "PDV01", CashSession = session, Customer = ana, SellerName = "admin", Total = lines.Sum(line => line.Total), CompletedAtUtc = completedAt };
            foreach (var line in lines)
                sale.Items.Add(new SaleItem { Id = Guid.NewGuid(), ProductId = line.Variant.Product.Id, ProductVariantId = line.Variant.Id, ProductName = line.Variant.Product.Name, VariantCode = line.Variant.VariantCode, Quantity = line.Quantity, Total = line.Total });
            sale.Payments.Add(new SalePayment { Id = Guid.NewGuid(), PosPaymentMethodId = cash.Id, PaymentCode = "CASH", PaymentName = cash.Name, Amount = sale.Total, TenderedAmount = sale.Total + 10m });
            return sale;
        }

        env.Context.AddRange(shirt, cap, shirtM, shirtG, capU, ana, bruno, supplier, session);
        // Ana's three sales: 0001 today for 80, 0002 forty days back for 30, and 0003 today but
        // cancelled, which the counts below leave out.
        env.Context.Sales.AddRange(
            NewSale("0001", "COMPLETED", now.AddMinutes(-30), (shirtM, 2, 60m), (capU, 1, 20m)),
            NewSale("0002", "COMPLETED", now.AddDays(-40), (shirtG, 1, 30m)),
            NewSale("0003", "CANCELLED", now.AddMinutes(-10), (shirtG, 1, 30m)));
        env.Context.StockMovements.AddRange(
            new StockMovement { ProductId = shirt.Id, ProductVariantId = shirtG.Id, MovementType = "ENTRY", Quantity = 10, PreviousQuantity = 10, NewQuantity = 20, Reason = "Compra" },
            new StockMovement { ProductId = shirt.Id, ProductVariantId = shirtM.Id, MovementType = "INVENTORY", Quantity = -1, PreviousQuantity = 4, NewQuantity = 3, Reason = "Contagem" });
        var purchase = new Purchase { Id = Guid.NewGuid(), Supplier = supplier, PurchaseDateUtc = now, DocumentNumber = "NF-10", PaymentMethod = "PIX", Total = 100m };
        purchase.Items.Add(new PurchaseItem { Id = Guid.NewGuid(), ProductVariantId = shirtG.Id, Quantity = 10, UnitCost = 10m, Total = 100m });
        env.Context.Purchases.Add(purchase);
        var category = new FinancialCategory { Id = Guid.NewGuid(), Name = "Geral", NormalizedName = "GERAL-TESTE", Type = "EXPENSE" };
        var today = DateTime.Today.ToUniversalTime();
        // A payable of 100 with 40 paid, a receivable of 50 due yesterday, and a cancelled payable
        // of 999 that must not reach any total or row.
        env.Context.FinancialEntries.AddRange(
            new FinancialEntry { Id = Guid.NewGuid(), EntryType = "PAYABLE", Category = category, Supplier = supplier, PartyType = "SUPPLIER", Description = "Aluguel", Amount = 100m, PaidAmount = 40m, Status = "PARTIAL", IssueDateUtc = today, DueDateUtc = today },
            new FinancialEntry { Id = Guid.NewGuid(), EntryType = "RECEIVABLE", Category = category, Customer = ana, PartyType = "CUSTOMER", Description = "Crediário", Amount = 50m, IssueDateUtc = today, DueDateUtc = today.AddDays(-1) },
            new FinancialEntry { Id = Guid.NewGuid(), EntryType = "PAYABLE", Category = category, Description = "Cancelada", Amount = 999m, Status = "CANCELLED", IssueDateUtc = today, DueDateUtc = today });
        await env.Context.SaveChangesAsync();
        env.Context.ChangeTracker.Clear();
        // Ids were set up front, so Ana and the supplier can still be named after the tracker is
        // cleared.
        return new Seeded(new ReportService(env.Context, new SettingsService(env.Context, env.Audit)), ana.Id, supplier.Id);
    }

    /// <summary>
    /// Seven local days up to today: wide enough for sale 0001 but not for 0002, forty days back.
    /// </summary>
    private static ReportQuery LastWeek(string kind) => new() { Kind = kind, FromDate = DateTime.Today.AddDays(-7), ToDate = DateTime.Today };

    [Fact]
    public async Task EveryReportKindReturnsItsColumnsAndRows()
    {
        await using var env = await TestEnvironment.StartAsync();
        var seeded = await SeedAsync(env);
        // Row counts over the last week. For example: one period row, since 0002 is too old and
        // 0003 is cancelled; three stock rows for the three variants; two financial rows once the
        // cancelled entry is dropped. With the query's default statuses both customers are
        // counted.
        var expectedRows = new Dictionary<string, int>
        {
            ["SALES_BY_PERIOD"] = 1, ["SALES_BY_SELLER"] = 1, ["PRODUCTS_SOLD"] = 2, ["TOP_PRODUCTS"] = 2,
            ["IDLE_PRODUCTS"] = 1, ["CURRENT_STOCK"] = 3, ["LOW_STOCK"] = 1, ["STOCK_MOVEMENTS"] = 2,
            ["INVENTORY"] = 1, ["PURCHASES"] = 1, ["CUSTOMERS"] = 2, ["SUPPLIERS"] = 1, ["FINANCIAL"] = 2,
            ["PAYABLES"] = 1, ["RECEIVABLES"] = 1, ["CASH_SESSIONS"] = 1, ["CASH_MOVEMENTS"] = 2, ["PAYMENT_METHODS"] = 1
        };
        // Keeps this table and the report catalogue in step: a new report kind fails here until it
        // is given a count.
        Assert.Equal(expectedRows.Keys.Order(), ReportOptions.All.Select(option => option.Code).Order());

        foreach (var option in ReportOptions.All)
        {
            var query = LastWeek(option.Code);
            // Set for every kind; with 30 idle days only the G shirt, last sold 40 days ago,
            // counts as idle.
            query.IdleDays = 30;
            var result = await seeded.Service.GenerateAsync(query);
            Assert.True(result.Succeeded, option.Code);
            var data = result.Data!;
            Assert.NotEmpty(data.Columns);
            Assert.Equal(data.Columns.Count, data.Alignments.Count);
            // Uses a bare boolean so that a failure names the report kind and the count it got.
            Assert.True(expectedRows[option.Code] == data.Rows.Count, $"{option.Code}: {data.Rows.Count} rows");
            Assert.All(data.Rows, row => Assert.Equal(data.Columns.Count, row.Length));
            Assert.NotEmpty(data.Totals);
        }

        // An unknown kind gives a failed result with a message, not an exception.
        var unknown = await seeded.Service.GenerateAsync(new ReportQuery { Kind = "NOPE" });
        Assert.False(unknown.Succeeded);
        Assert.Equal("Relatório não reconhecido.", unknown.Message);
    }

    [Fact]
    public async Task FiltersTheScreenSetsAreRead()
    {
        await using var env = await TestEnvironment.StartAsync();
        var service = (await SeedAsync(env)).Service;

        var top = LastWeek("TOP_PRODUCTS");
        // The shirt sold 2 units for 60 against the cap's 1 for 20, so only the shirt stays when
        // the list is cut to one. The cut is also echoed in the filter lines.
        top.TopCount = 1;
        var topData = (await service.GenerateAsync(top)).Data!;
        Assert.Equal("Camiseta", Assert.Single(topData.Rows)[0]);
        Assert.Contains("Quantidade exibida: 1", topData.Filters);

        var movements = LastWeek("STOCK_MOVEMENTS");
        movements.MovementType = "ENTRY";
        // Only the ENTRY movement of the G shirt passes; column 3 shows its type as display text.
        Assert.Equal("Entrada", Assert.Single((await service.GenerateAsync(movements)).Data!.Rows)[3]);

        // 30 idle days list the G shirt, last sold 40 days ago; 50 days reach back to that sale.
        var idle = new ReportQuery { Kind = "IDLE_PRODUCTS", IdleDays = 30 };
        // The cancelled G shirt sale from ten minutes ago does not count as a sale, or this
        // variant would not be idle.
        Assert.Equal("CAM01-G", Assert.Single((await service.GenerateAsync(idle)).Data!.Rows)[2]);
        idle.IdleDays = 50;
        Assert.Empty((await service.GenerateAsync(idle)).Data!.Rows);
    }

    [Fact]
    public async Task MoneyIsRankedByValueUnderThePtBrCulture()
    {
        await using var env = await TestEnvironment.StartAsync();
        var service = (await SeedAsync(env)).Service;
        // The row is loaded and tracked again after the seed cleared the tracker, so this save
        // updates the cap's line.
        env.Context.SaleItems.Single(item => item.VariantCode == "BON01-U").Total = 20.95m;
        await env.Context.SaveChangesAsync();
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // CurrentCulture is swapped for the call and restored in finally, so that later code keeps
        // its culture.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("pt-BR");
        try
        {
            // Read as pt-BR text, "20.95" would rank above "60.0".
            Assert.Equal("Camiseta", (await service.GenerateAsync(LastWeek("PRODUCTS_SOLD"))).Data!.Rows[0][0]);
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task PeriodLeavesOutWhatIsOutsideItInLocalDays()
    {
        await using var env = await TestEnvironment.StartAsync();
        var service = (await SeedAsync(env)).Service;

        // Days −41 to −39 bracket sale 0002 at −40; the row's first column is the sale number.
        var old = new ReportQuery { Kind = "SALES_BY_PERIOD", FromDate = DateTime.Today.AddDays(-41), ToDate = DateTime.Today.AddDays(-39) };
        Assert.Equal("0002", Assert.Single((await service.GenerateAsync(old)).Data!.Rows)[0]);

        // A sale at 22:00 in São Paulo is stored on the next UTC day; it belongs to its local day.
        var previousTz = Environment.GetEnvironmentVariable("TZ");
        // Where TZ sets the local zone, this switches it; ClearCachedData drops the cached zone so
        // TimeZoneInfo.Local reads the new value.
        Environment.SetEnvironmentVariable("TZ", "America/Sao_Paulo");
        TimeZoneInfo.ClearCachedData();
        try
        {
            // Computed after the switch, so Today is the São Paulo date.
            var day = DateTime.Today.AddDays(-10);
            var sale = env.Context.Sales.Single(item => item.SaleNumber == "0002");
            // 22:00 local at UTC−3 becomes 01:00 UTC on day + 1, which a filter on UTC days would
            // place on the wrong day.
            sale.CompletedAtUtc = day.AddHours(22).ToUniversalTime();
            await env.Context.SaveChangesAsync();
            var rows = (await service.GenerateAsync(new ReportQuery { Kind = "SALES_BY_PERIOD", FromDate = day, ToDate = day })).Data!.Rows;
            Assert.Equal("0002", Assert.Single(rows)[0]);
            var next = (await service.GenerateAsync(new ReportQuery { Kind = "SALES_BY_PERIOD", FromDate = day.AddDays(1), ToDate = day.AddDays(1) })).Data!.Rows;
            Assert.Empty(next);
        }
        finally
        {
            // Restores the previous TZ, even when null, and clears the cache again so later code
            // reads the original zone.
            Environment.SetEnvironmentVariable("TZ", previousTz);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public async Task FinanceAndCashTotalsAreTheirOwn()
    {
        await using var env = await TestEnvironment.StartAsync();
        var service = (await SeedAsync(env)).Service;

        var finance = (await service.GenerateAsync(LastWeek("FINANCIAL"))).Data!;
        // 60 is the 100 payable less its 40 paid; the cancelled payable of 999 adds nothing.
        Assert.Equal(service.FormatMoney(60m), finance.Totals.Single(item => item.Label == "A pagar").Value);
        Assert.Equal(service.FormatMoney(50m), finance.Totals.Single(item => item.Label == "A receber").Value);
        // Due today is not overdue; due yesterday is.
        Assert.Equal(["Parcial", "Vencida"], finance.Rows.Select(row => row[7]).Order());

        var cash = (await service.GenerateAsync(LastWeek("CASH_SESSIONS"))).Data!;
        var row = Assert.Single(cash.Rows);
        // Column 7 carries the 180 expected by the closing count, and column 4 shows CLOSED as
        // Fechado.
        Assert.Equal(service.FormatMoney(180m), row[7]);
        Assert.Equal(service.FormatMoney(110m), row[10]);
        Assert.Equal("Fechado", row[4]);
    }

    [Fact]
    public async Task CustomerAndSupplierListsFollowTheStatus()
    {
        await using var env = await TestEnvironment.StartAsync();
        var service = (await SeedAsync(env)).Service;

        // Sets the same status for customers and suppliers, so one helper serves both kinds; it
        // returns the first column of each row.
        async Task<string[]> Names(string kind, string status, string search = "") =>
            (await service.GenerateAsync(new ReportQuery { Kind = kind, CustomerStatus = status, SupplierStatus = status, Search = search })).Data!.Rows.Select(row => row[0]).ToArray();
        Assert.Equal(["ANA"], await Names("CUSTOMERS", "ACTIVE"));
        Assert.Equal(["BRUNO"], await Names("CUSTOMERS", "INACTIVE"));
        Assert.Equal(["ANA", "BRUNO"], await Names("CUSTOMERS", "ALL"));
        // The supplier row shows the trade name, FORN A, not the legal name.
        Assert.Equal(["FORN A"], await Names("SUPPLIERS", "ACTIVE"));
        Assert.Empty(await Names("SUPPLIERS", "INACTIVE"));
        // Names are stored upper-cased; a lower-case search finds them, as the lists do.
        Assert.Equal(["ANA"], await Names("CUSTOMERS", "ALL", "ana"));
        // "ltda" appears only in the legal name FORNECEDOR LTDA, yet the row still shows the trade
        // name.
        Assert.Equal(["FORN A"], await Names("SUPPLIERS", "ALL", "ltda"));
    }

    [Fact]
    public async Task SheetsShowOnePartyAndRefuseAnUnknownId()
    {
        await using var env = await TestEnvironment.StartAsync();
        var seeded = await SeedAsync(env);

        var customer = await seeded.Service.CustomerSheetAsync(seeded.AnaId);
        Assert.True(customer.Succeeded);
        Assert.Contains(customer.Data!.Rows, row => row[0] == "Nome" && row[1] == "ANA");
        Assert.Equal(["Campo", "Valor"], customer.Data.Columns);
        // Ana has three sales, but the count is 2 and the value is 110 = 80 + 30, so the cancelled
        // 0003 is left out.
        Assert.Equal(("Compras", "2"), customer.Data.Totals[0]);
        Assert.Equal(seeded.Service.FormatMoney(110m), customer.Data.Totals[1].Value);

        var supplier = await seeded.Service.SupplierSheetAsync(seeded.SupplierId);
        Assert.Contains(supplier.Data!.Rows, row => row[0] == "Razão social" && row[1] == "FORNECEDOR LTDA");
        // The supplier's total is its one purchase of 100.
        Assert.Equal(seeded.Service.FormatMoney(100m), supplier.Data.Totals[1].Value);

        var missing = await seeded.Service.CustomerSheetAsync(Guid.NewGuid());
        Assert.False(missing.Succeeded);
        // An unknown id gives no data at all, only the failure and its message.
        Assert.Null(missing.Data);
        Assert.Equal("Cliente não encontrado.", missing.Message);
        Assert.False((await seeded.Service.SupplierSheetAsync(Guid.NewGuid())).Succeeded);
    }
}
