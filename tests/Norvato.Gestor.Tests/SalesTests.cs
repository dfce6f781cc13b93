/*
 * Covers the point-of-sale flow: cash sessions, sales, suspended sales, exchanges, receipts and
 * payment methods. Each test builds a Shop, which seeds one product with a blue and a red variant
 * and wires the services over one shared context. By default it also opens a cash session of 100
 * on one terminal. Drafts and payments are built through Shop's helpers. Results are checked by
 * reading stock, sales, movements and expected cash back without tracking, so the assertions see
 * what was saved rather than objects held in memory.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.Tests;

public sealed class SalesTests
{
    /// <summary>
    /// One terminal code for every session and sale; it also appears inside the sale and exchange
    /// numbers.
    /// </summary>
    private const string Terminal = "PDV-01";

    /// <summary>The services as the program builds them, a product with two variants and an open cash.</summary>
    private sealed class Shop
    {
        public required TestEnvironment Env { get; init; }
        public required SaleService Sales { get; init; }
        public required CashService Cash { get; init; }
        public required ExchangeService Exchanges { get; init; }
        public required ReceiptService Receipts { get; init; }
        public required Product Product { get; init; }
        public required ProductVariant Blue { get; init; }
        public required ProductVariant Red { get; init; }
        /// <summary>
        /// Set once the cash opens and replaced when a test reopens it; Draft reads it each time it
        /// is called.
        /// </summary>
        public Guid SessionId { get; set; }

        public static async Task<Shop> StartAsync(TestEnvironment env, bool openCash = true)
        {
            // Product stock 8 is the sum of the variants' 5 and 3. Blue has no price of its own
            // and sells at the product's 50; red sells at 30.
            var product = new Product { Id = Guid.NewGuid(), InternalCode = "CAM-1", Name = "Camiseta", Unit = "UN", SalePrice = 50m, StockQuantity = 8 };
            var blue = new ProductVariant { Id = Guid.NewGuid(), ProductId = product.Id, VariantKey = "AZUL", VariantCode = "CAM-1-AZ", StockQuantity = 5 };
            var red = new ProductVariant { Id = Guid.NewGuid(), ProductId = product.Id, VariantKey = "VERM", VariantCode = "CAM-1-VM", SalePrice = 30m, StockQuantity = 3 };
            env.Context.AddRange(product, blue, red);
            await env.Context.SaveChangesAsync();
            // Cleared so the services load these rows themselves; the instances kept on the Shop
            // serve only for Ids, codes and prices.
            env.Context.ChangeTracker.Clear();
            var shop = new Shop
            {
                Env = env,
                Sales = new SaleService(env.Context, env.Audit),
                Cash = new CashService(env.Context, env.Audit),
                Exchanges = new ExchangeService(env.Context, env.Audit),
                Receipts = new ReceiptService(env.Context),
                Product = product,
                Blue = blue,
                Red = red
            };
            if (openCash)
            {
                // An opening float of 100 with empty notes; every expected-cash figure below
                // starts from it.
                var opened = await shop.Cash.OpenSessionAsync(Terminal, 100m, string.Empty);
                Assert.True(opened.Succeeded, opened.Message);
                shop.SessionId = opened.SessionId!.Value;
            }
            return shop;
        }

        /// <summary>
        /// Each line takes the variant's own price, else the product's: blue 50, red 30.
        /// </summary>
        public SaleDraft Draft(params (ProductVariant Variant, int Quantity)[] lines) => new()
        {
            CashSessionId = SessionId,
            TerminalCode = Terminal,
            Items = lines.Select(line => new SaleDraftItem
            {
                ProductId = Product.Id,
                VariantId = line.Variant.Id,
                ProductCode = Product.InternalCode,
                ProductName = Product.Name,
                VariantCode = line.Variant.VariantCode,
                Quantity = line.Quantity,
                UnitPrice = line.Variant.SalePrice ?? Product.SalePrice
            }).ToList()
        };

        public async Task<SalePaymentDraft> PayAsync(string code, decimal amount, decimal tendered = 0m)
        {
            var method = await Env.Context.PosPaymentMethods.AsNoTracking().SingleAsync(item => item.Code == code);
            // A tendered of 0 stands for "exactly the amount", so no payment can be built with a
            // tendered of zero.
            return new SalePaymentDraft { PaymentMethodId = method.Id, Amount = amount, TenderedAmount = tendered == 0m ? amount : tendered };
        }

        public Task<int> StockAsync(ProductVariant variant)
            => Env.Context.ProductVariants.AsNoTracking().Where(item => item.Id == variant.Id).Select(item => item.StockQuantity).SingleAsync();

        /// <summary>
        /// The expected amount for the CASH method in the current session, or 0 when the result has
        /// no entry for it.
        /// </summary>
        public async Task<decimal> ExpectedCashAsync()
        {
            var cash = await Env.Context.PosPaymentMethods.AsNoTracking().SingleAsync(item => item.Code == "CASH");
            return (await Cash.GetExpectedAmountsAsync(SessionId)).GetValueOrDefault(cash.Id);
        }
    }

    [Fact]
    public async Task CashOpensTakesAWithdrawalAndClosesWithTheCountedDifference()
    {
        await using var env = await TestEnvironment.StartAsync();
        var shop = await Shop.StartAsync(env);
        // Only the CASH method's id is used here; the amount of 1 is never paid.
        var cash = await shop.PayAsync("CASH", 1m);

        var withdrawal = await shop.Cash.AddMovementAsync(new CashMovementRequest
        {
            CashSessionId = shop.SessionId, PosPaymentMethodId = cash.PaymentMethodId, MovementType = "WITHDRAWAL", Amount = 30m, Reason = "Sangria"
        });
        Assert.True(withdrawal.Succeeded, withdrawal.Message);
        // The 30 withdrawal is given as positive but stored as −30, leaving 100 − 30 = 70
        // expected.
        Assert.Equal(70m, await shop.ExpectedCashAsync());
        Assert.Equal(-30m, (await shop.Cash.GetMovementsAsync(shop.SessionId)).Single(item => item.MovementType == "WITHDRAWAL").Amount);
        // A second session on the same terminal is refused while one is open.
        Assert.False((await shop.Cash.OpenSessionAsync(Terminal, 0m, string.Empty)).Succeeded);

        var closed = await shop.Cash.CloseSessionAsync(shop.SessionId, [new CashClosingInput { PaymentMethodId = cash.PaymentMethodId, CountedAmount = 68m }]);

        Assert.True(closed.Succeeded, closed.Message);
        // Counted 68 against 70 expected gives −2.
        Assert.Equal(-2m, closed.DifferenceAmount);
        var session = await shop.Cash.GetSessionAsync(shop.SessionId);
        Assert.Equal("CLOSED", session!.Status);
        var count = session.ClosingCounts.Single(item => item.PosPaymentMethodId == cash.PaymentMethodId);
        Assert.Equal((70m, 68m, -2m), (count.ExpectedAmount, count.CountedAmount, count.DifferenceAmount));
        // Every other method still gets a closing count, with 0 expected.
        Assert.All(session.ClosingCounts.Where(item => item.PosPaymentMethodId != cash.PaymentMethodId), item => Assert.Equal(0m, item.ExpectedAmount));
        Assert.Null(await shop.Cash.GetCurrentSessionAsync(Terminal));

        // Cancelled by the caller once saved: rolled back, and nothing stays pending in the shared context.
        using var cancel = new CancellationTokenSource();
        // Fires after each save on the shared context, so the token is cancelled right after the
        // service's first save and before the call returns.
        env.Context.SavedChanges += (_, _) => cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => shop.Cash.OpenSessionAsync(Terminal, 10m, string.Empty, cancel.Token));
        // The failed open must leave no tracked entries, since a later SaveChanges on the same
        // context would write them.
        Assert.Empty(env.Context.ChangeTracker.Entries());
        Assert.Null(await shop.Cash.GetCurrentSessionAsync(Terminal));
    }

    [Fact]
    public async Task SaleWithCashAndCardLowersStockAndWritesPaymentsAndCash()
    {
        await using var env = await TestEnvironment.StartAsync();
        var shop = await Shop.StartAsync(env);
        var draft = shop.Draft((shop.Blue, 2), (shop.Red, 1));
        draft.Discount = 10m;

        // Blue 2 × 50 + red 30 = 130, less 10 → 120. Cash 90 with 100 tendered plus debit 30
        // covers it, and the change is 100 − 90 = 10.
        var result = await shop.Sales.CompleteAsync(draft, [await shop.PayAsync("CASH", 90m, 100m), await shop.PayAsync("DEBIT", 30m)]);

        Assert.True(result.Succeeded, result.Message);
        Assert.Equal(10m, result.ChangeAmount);
        var sale = await env.Context.Sales.AsNoTracking().Include(item => item.Payments).SingleAsync(item => item.Id == result.SaleId);
        // Sale numbers are the terminal code plus a six-digit counter that the cash session
        // advances.
        Assert.Equal(("COMPLETED", "PDV-01-000001", 130m, 120m, 10m), (sale.Status, sale.SaleNumber, sale.Subtotal, sale.Total, sale.ChangeAmount));
        // Ordered and reversed only to get a fixed order: DEBIT, then CASH.
        Assert.Equal(["DEBIT:30:30", "CASH:90:100"], sale.Payments.Select(item => $"{item.PaymentCode}:{item.Amount:0}:{item.TenderedAmount:0}").Order().Reverse());
        Assert.Equal((3, 2), (await shop.StockAsync(shop.Blue), await shop.StockAsync(shop.Red)));
        // The product count drops by all 3 units, 8 → 5, along with the variants: 5 → 3 and 3 → 2.
        Assert.Equal(5, (await env.Context.Products.AsNoTracking().SingleAsync()).StockQuantity);
        Assert.Equal(2, await env.Context.StockMovements.CountAsync(item => item.MovementType == "EXIT" && item.Reference == "PDV-01-000001"));
        var saleMovements = await env.Context.CashMovements.AsNoTracking().Where(item => item.MovementType == "SALE").ToListAsync();
        // SALE movements cover the payments, the debit included, summing to 120, and each one
        // points at its payment.
        Assert.Equal(120m, saleMovements.Sum(item => item.Amount));
        Assert.All(saleMovements, item => Assert.NotNull(item.SalePaymentId));
        // Cash expects 100 + 90, the cash share of the sale, not the 100 tendered.
        Assert.Equal(190m, await shop.ExpectedCashAsync());
        Assert.Equal(2, (await env.Context.CashSessions.AsNoTracking().SingleAsync()).NextSaleNumber);
        Assert.True(await env.Context.AuditLogs.AnyAsync(item => item.Action == "SALE_COMPLETED"));

        var second = await shop.Sales.CompleteAsync(shop.Draft((shop.Red, 1)), [await shop.PayAsync("PIX", 30m)]);
        Assert.Equal("PDV-01-000002", (await env.Context.Sales.AsNoTracking().SingleAsync(item => item.Id == second.SaleId)).SaleNumber);
    }

    [Fact]
    public async Task SuspendedSaleResumedAndCompletedStaysOneSale()
    {
        await using var env = await TestEnvironment.StartAsync();
        var shop = await Shop.StartAsync(env);
        // Suspending saves the sale without touching stock.
        var suspended = await shop.Sales.SuspendAsync(shop.Draft((shop.Blue, 1), (shop.Red, 1)));
        Assert.True(suspended.Succeeded, suspended.Message);
        Assert.Equal(5, await shop.StockAsync(shop.Blue));
        Assert.Single(await shop.Sales.GetAsync(null, "SUSPENDED"));

        var draft = await shop.Sales.GetDraftAsync(suspended.SaleId!.Value);
        Assert.NotNull(draft);
        draft.Items.RemoveAll(item => item.VariantId == shop.Red.Id);
        draft.Items[0].Quantity = 3;
        // Re-suspending the edited draft updates the same sale: the red line is gone and blue is
        // now 3.
        var resuspended = await shop.Sales.SuspendAsync(draft);
        Assert.Equal(suspended.SaleId, resuspended.SaleId);

        // The sale is resumed in the next cash session, as the PDV does after a close.
        var cash = await shop.PayAsync("CASH", 1m);
        await shop.Cash.CloseSessionAsync(shop.SessionId, [new CashClosingInput { PaymentMethodId = cash.PaymentMethodId, CountedAmount = 100m }]);
        // A new session with a float of 0; the draft is then reloaded and pointed at it.
        shop.SessionId = (await shop.Cash.OpenSessionAsync(Terminal, 0m, string.Empty)).SessionId!.Value;
        draft = await shop.Sales.GetDraftAsync(suspended.SaleId.Value);
        draft!.CashSessionId = shop.SessionId;
        // 3 × 50 = 150, paid exactly in cash.
        var completed = await shop.Sales.CompleteAsync(draft, [await shop.PayAsync("CASH", 150m)]);

        Assert.True(completed.Succeeded, completed.Message);
        Assert.Equal(suspended.SaleId, completed.SaleId);
        var sale = await env.Context.Sales.AsNoTracking().Include(item => item.Items).SingleAsync();
        Assert.Equal(("COMPLETED", 150m, shop.SessionId), (sale.Status, sale.Total, sale.CashSessionId));
        Assert.Equal(3, sale.Items.Single().Quantity);
        // Stock moves only on completion: blue 5 − 3 = 2, red untouched at 3.
        Assert.Equal((2, 3), (await shop.StockAsync(shop.Blue), await shop.StockAsync(shop.Red)));
        // A completed sale no longer yields a draft.
        Assert.Null(await shop.Sales.GetDraftAsync(sale.Id));
    }

    [Fact]
    public async Task CompletingIsRefusedForShortPaymentsBeyondStockOrWithoutAnOpenCash()
    {
        await using var env = await TestEnvironment.StartAsync();
        var shop = await Shop.StartAsync(env);

        // Four refusals: 100 due but 60 paid; 4 red against 3 in stock; 20 tendered for 30 in
        // cash; and a sale after the cash has closed.
        var shortPaid = await shop.Sales.CompleteAsync(shop.Draft((shop.Blue, 2)), [await shop.PayAsync("CASH", 60m)]);
        var beyondStock = await shop.Sales.CompleteAsync(shop.Draft((shop.Red, 4)), [await shop.PayAsync("CASH", 120m)]);
        var cashShort = await shop.Sales.CompleteAsync(shop.Draft((shop.Red, 1)), [await shop.PayAsync("CASH", 30m, 20m)]);
        var cash = await shop.PayAsync("CASH", 1m);
        await shop.Cash.CloseSessionAsync(shop.SessionId, [new CashClosingInput { PaymentMethodId = cash.PaymentMethodId, CountedAmount = 100m }]);
        var closedCash = await shop.Sales.CompleteAsync(shop.Draft((shop.Blue, 1)), [await shop.PayAsync("CASH", 50m)]);

        Assert.Equal([false, false, false, false], new[] { shortPaid, beyondStock, cashShort, closedCash }.Select(item => item.Succeeded));
        Assert.Contains("Estoque insuficiente", beyondStock.Message);
        Assert.Equal("O caixa não está aberto.", closedCash.Message);
        // No refused attempt leaves a sale, a stock change or a SALE cash movement.
        Assert.False(await env.Context.Sales.AnyAsync());
        Assert.Equal((5, 3), (await shop.StockAsync(shop.Blue), await shop.StockAsync(shop.Red)));
        Assert.False(await env.Context.CashMovements.AnyAsync(item => item.MovementType == "SALE"));
    }

    [Fact]
    public async Task SuspendedSaleIsCancelledOnceAndCanNoLongerBeCompleted()
    {
        await using var env = await TestEnvironment.StartAsync();
        var shop = await Shop.StartAsync(env);
        var suspended = await shop.Sales.SuspendAsync(shop.Draft((shop.Blue, 1)));
        // The draft is fetched before cancelling, so the test can try completing it afterwards.
        var draft = await shop.Sales.GetDraftAsync(suspended.SaleId!.Value);

        var cancelled = await shop.Sales.CancelAsync(suspended.SaleId.Value);

        Assert.True(cancelled.Succeeded, cancelled.Message);
        Assert.Equal("CANCELLED", (await env.Context.Sales.AsNoTracking().SingleAsync()).Status);
        // Cancelling twice fails, as does completing the old draft; stock never moved.
        Assert.False((await shop.Sales.CancelAsync(suspended.SaleId.Value)).Succeeded);
        Assert.False((await shop.Sales.CompleteAsync(draft!, [await shop.PayAsync("CASH", 50m)])).Succeeded);
        Assert.Equal(5, await shop.StockAsync(shop.Blue));
    }

    [Fact]
    public async Task ExchangesChargeOrRefundTheDifferenceAndMoveStockAndCash()
    {
        await using var env = await TestEnvironment.StartAsync();
        var shop = await Shop.StartAsync(env);
        // 10,00 off the sale: a returned shirt is worth 45,00, its share of what was paid.
        var saleDraft = shop.Draft((shop.Blue, 2));
        saleDraft.Discount = 10m;
        var sale = await shop.Sales.CompleteAsync(saleDraft, [await shop.PayAsync("CASH", 90m)]);
        var line = (await shop.Exchanges.GetSaleAsync(sale.SaleId!.Value))!.Items.Single();
        var pix = await shop.PayAsync("PIX", 1m);
        // Builds an exchange that returns blue from the one sale line and, when asked, takes red
        // as the replacement; the given method settles the difference.
        ExchangeDraft Draft(int returned, int replaced, Guid? method) => new()
        {
            SaleId = sale.SaleId.Value, CashSessionId = shop.SessionId, PosPaymentMethodId = method,
            Returns = [new ExchangeReturnDraft { SaleItemId = line.SaleItemId, Quantity = returned }],
            Replacements = replaced == 0 ? [] : [new ExchangeReplacementDraft { ProductVariantId = shop.Red.Id, Quantity = replaced }]
        };

        // Return 1 (45) for 2 red (60): the customer pays 15, in cash.
        var charge = await shop.Exchanges.CreateAsync(Draft(1, 2, (await shop.PayAsync("CASH", 1m)).PaymentMethodId));
        Assert.True(charge.Succeeded, charge.Message);
        // Returning the second shirt with no replacement and no payment method is refused.
        Assert.False((await shop.Exchanges.CreateAsync(Draft(1, 0, null))).Succeeded);
        // Return 1 (45) for 1 red (30): 15 is refunded through PIX.
        var refund = await shop.Exchanges.CreateAsync(Draft(1, 1, pix.PaymentMethodId));
        Assert.True(refund.Succeeded, refund.Message);
        // By now both shirts have been returned, and a further return is refused.
        Assert.False((await shop.Exchanges.CreateAsync(Draft(1, 0, pix.PaymentMethodId))).Succeeded);

        var exchanges = await env.Context.Exchanges.AsNoTracking().OrderBy(item => item.ExchangeNumber).ToListAsync();
        // Exchange numbers carry a TRC- prefix before the terminal code and their own counter.
        Assert.Equal(["TRC-PDV-01-000001:CHARGE:15", "TRC-PDV-01-000002:REFUND:15"], exchanges.Select(item => $"{item.ExchangeNumber}:{item.SettlementType}:{item.SettlementAmount:0}"));
        // Blue 5 − 2 + 1 + 1 = 5; red 3 − 2 − 1 = 0; the product's count follows the same sums to
        // 5.
        Assert.Equal((5, 0), (await shop.StockAsync(shop.Blue), await shop.StockAsync(shop.Red)));
        Assert.Equal(5, (await env.Context.Products.AsNoTracking().SingleAsync()).StockQuantity);
        // Cash: 100 float + 90 sale + 15 charged = 205; PIX stands at −15 from the refund.
        Assert.Equal(205m, await shop.ExpectedCashAsync());
        Assert.Equal(-15m, (await shop.Cash.GetExpectedAmountsAsync(shop.SessionId))[pix.PaymentMethodId]);
        Assert.Equal(2, (await shop.Exchanges.GetSaleAsync(sale.SaleId.Value))!.Items.Single().ReturnedQuantity);
        // One return movement and one replacement movement per exchange.
        Assert.Equal(4, await env.Context.StockMovements.CountAsync(item => item.ExchangeId != null));
    }

    [Fact]
    public async Task ReceiptsAreBuiltOnceForASaleAndForAnExchange()
    {
        await using var env = await TestEnvironment.StartAsync();
        var shop = await Shop.StartAsync(env);
        // 50 due, 70 tendered, so 20 change.
        var sale = await shop.Sales.CompleteAsync(shop.Draft((shop.Blue, 1)), [await shop.PayAsync("CASH", 50m, 70m)]);
        var line = (await shop.Exchanges.GetSaleAsync(sale.SaleId!.Value))!.Items.Single();
        // Returns the 50 shirt for a 30 red, so 20 goes back to the customer.
        var exchange = await shop.Exchanges.CreateAsync(new ExchangeDraft
        {
            SaleId = sale.SaleId.Value, CashSessionId = shop.SessionId, PosPaymentMethodId = (await shop.PayAsync("CASH", 1m)).PaymentMethodId,
            Returns = [new ExchangeReturnDraft { SaleItemId = line.SaleItemId, Quantity = 1 }],
            Replacements = [new ExchangeReplacementDraft { ProductVariantId = shop.Red.Id, Quantity = 1 }]
        });

        var receipt = await shop.Receipts.GetSaleAsync(sale.SaleId.Value);
        var company = await env.Context.CompanySettings.SingleAsync();
        // Renaming the company after the first receipt shows whether a later read rebuilds the
        // receipt.
        company.TradeName = "Outro nome";
        await env.Context.SaveChangesAsync();
        var again = await shop.Receipts.GetSaleAsync(sale.SaleId.Value);
        var exchangeReceipt = await shop.Receipts.GetExchangeAsync(exchange.ExchangeId!.Value);

        Assert.NotNull(receipt);
        Assert.Equal(("PDV-01-000001", 50m, 20m, "Venda", "Troco"), (receipt.DocumentNumber, receipt.Total, receipt.ChangeAmount, receipt.Items.Single().KindText, receipt.DifferenceLabel));
        Assert.Equal((50m, 70m), (receipt.Payments.Single().Amount, receipt.Payments.Single().TenderedAmount));
        // The second read keeps the old trade name: the receipt is stored when first built and
        // read back afterwards.
        Assert.Equal(receipt.TradeName, again!.TradeName);
        Assert.NotEqual("Outro nome", again.TradeName);
        Assert.NotNull(exchangeReceipt);
        Assert.True(exchangeReceipt.IsExchange);
        Assert.Equal(["RETURN", "REPLACEMENT"], exchangeReceipt.Items.Select(item => item.Kind));
        // Subtotal 50, total 30 and change −20 match the returned 50, the 30 replacement and the
        // 20 refunded.
        Assert.Equal((50m, 30m, -20m), (exchangeReceipt.Subtotal, exchangeReceipt.Total, exchangeReceipt.ChangeAmount));
        Assert.Equal("Reembolso da diferença", exchangeReceipt.Payments.Single().Name);
        // One snapshot per document; reading the sale receipt again adds none.
        Assert.Equal(2, await env.Context.ReceiptSnapshots.CountAsync());
    }

    [Fact]
    public async Task PaymentMethodsAreSavedWithUniqueCodesAndListedWhenActive()
    {
        await using var env = await TestEnvironment.StartAsync();
        var methods = new PosPaymentMethodService(env.Context, env.Audit);

        // The code " vale " is saved as VALE, so the next save with VALE is a duplicate.
        var created = await methods.SaveAsync(null, " vale ", "Vale-presente", false, true);
        Assert.True(created.Succeeded, created.Message);
        Assert.False((await methods.SaveAsync(null, "VALE", "Outro", false, true)).Succeeded);
        Assert.Contains(await methods.GetAsync(), item => item.Code == "VALE");

        // Saving with the last flag false hides the method from the default list but keeps it,
        // renamed, under includeInactive.
        var edited = await methods.SaveAsync(created.Method!.Id, "VALE", "Vale", false, false);

        Assert.True(edited.Succeeded, edited.Message);
        Assert.DoesNotContain(await methods.GetAsync(), item => item.Code == "VALE");
        Assert.Equal("Vale", (await methods.GetAsync(includeInactive: true)).Single(item => item.Code == "VALE").Name);
    }
}
