/*
 * Checks the purchase service end to end against a test environment: each test seeds one supplier
 * and a product with two variants, builds a draft through the helpers, runs CreateAsync and then
 * reads the database back without tracking. A successful purchase must raise variant and product
 * stock, write one entry movement per line and show in the listing with its net total. It creates
 * a payable only when the draft asks for one. Refused drafts must leave no purchase or movement
 * behind.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.Tests;

public sealed class PurchaseTests
{
    private sealed record Setup(Guid SupplierId, ProductVariant Small, ProductVariant Large);

    /// <summary>
    /// The product's stock of 5 matches the P variant's 5, and G has no stock set, which later
    /// reads back as 0. The tracker is cleared so the service loads its own copies instead of these
    /// instances; the returned variants serve only for their Ids, filled in once saved.
    /// </summary>
    private static async Task<Setup> SetupAsync(TestEnvironment env)
    {
        var supplier = new Supplier { LegalName = "Têxtil Paraná Ltda", TradeName = "Têxtil Paraná" };
        var product = new Product { InternalCode = "CAM1", Name = "Camiseta", Unit = "UN", CostPrice = 12.5m, SalePrice = 39.9m, StockQuantity = 5 };
        var small = new ProductVariant { VariantKey = "P", VariantCode = "CAM1-P", StockQuantity = 5 };
        var large = new ProductVariant { VariantKey = "G", VariantCode = "CAM1-G" };
        product.Variants.Add(small);
        product.Variants.Add(large);
        env.Context.AddRange(supplier, product);
        await env.Context.SaveChangesAsync();
        env.Context.ChangeTracker.Clear();
        return new Setup(supplier.Id, small, large);
    }

    /// <summary>
    /// Every draft carries a header discount of 5 on top of any line discounts, and a document
    /// number that the stock movements later quote as their reference.
    /// </summary>
    private static PurchaseDraft Draft(Setup setup, params PurchaseDraftItem[] items) => new()
    {
        SupplierId = setup.SupplierId,
        PurchaseDateUtc = DateTime.Today.ToUniversalTime(),
        DocumentNumber = "NF 1001",
        PaymentMethod = "Boleto",
        Discount = 5m,
        Items = [.. items]
    };

    private static PurchaseDraftItem Item(ProductVariant variant, int quantity, decimal cost, decimal discount = 0m) =>
        new() { VariantId = variant.Id, Quantity = quantity, UnitCost = cost, Discount = discount };

    [Fact]
    public async Task PurchaseOfTwoVariantsRaisesStockWritesMovementsAndIsListed()
    {
        await using var env = await TestEnvironment.StartAsync();
        var setup = await SetupAsync(env);
        var purchases = new PurchaseService(env.Context, env.Audit);

        // Small: 10 × 12.5 − 2 = 123; Large: 4 × 13 = 52. Stock goes 5 → 15 and 0 → 4, and the
        // product's own count goes 5 → 19 by the 14 units.
        var result = await purchases.CreateAsync(Draft(setup, Item(setup.Small, 10, 12.5m, 2m), Item(setup.Large, 4, 13m)));

        Assert.True(result.Succeeded, result.Message);
        var variants = await env.Context.ProductVariants.AsNoTracking().Include(item => item.Product).ToDictionaryAsync(item => item.Id);
        Assert.Equal((15, 4, 19), (variants[setup.Small.Id].StockQuantity, variants[setup.Large.Id].StockQuantity, variants[setup.Small.Id].Product.StockQuantity));
        var movements = await env.Context.StockMovements.AsNoTracking().OrderBy(item => item.Id).ToListAsync();
        Assert.Equal(
            [(setup.Small.Id, "ENTRY", 10, 5, 15, "NF 1001"), (setup.Large.Id, "ENTRY", 4, 0, 4, "NF 1001")],
            movements.Select(item => (item.ProductVariantId!.Value, item.MovementType, item.Quantity, item.PreviousQuantity, item.NewQuantity, item.Reference)));
        var listed = Assert.Single(await purchases.GetAsync());
        // ItemCount is the 14 units, not the 2 lines; the total is 123 + 52 = 175 less the header
        // 5, i.e. 170.
        Assert.Equal(("Têxtil Paraná", "NF 1001", 14, 10 * 12.5m - 2m + 4 * 13m - 5m), (listed.SupplierName, listed.DocumentNumber, listed.ItemCount, listed.Total));
        // GeneratePayable was not set, so no financial entry may appear.
        Assert.Empty(await env.Context.FinancialEntries.ToListAsync());
        Assert.True(await env.Context.AuditLogs.AnyAsync(item => item.Action == "PURCHASE_CREATED"));
    }

    [Fact]
    public async Task PurchaseWithPayableCreatesTheEntryForItsTotalOrRollsBack()
    {
        await using var env = await TestEnvironment.StartAsync();
        var setup = await SetupAsync(env);
        var purchases = new PurchaseService(env.Context, env.Audit);
        var due = DateTime.Today.AddDays(30).ToUniversalTime();
        // Copies the draft with the payable flag and due date set; PaymentMethod is not carried
        // over.
        PurchaseDraft WithPayable(PurchaseDraft draft) => new()
        {
            SupplierId = draft.SupplierId, PurchaseDateUtc = draft.PurchaseDateUtc, DocumentNumber = draft.DocumentNumber,
            Discount = draft.Discount, Items = draft.Items, GeneratePayable = true, PayableDueDateUtc = due
        };

        // No expense category exists yet: the payable fails and nothing of the purchase stays.
        var refused = await purchases.CreateAsync(WithPayable(Draft(setup, Item(setup.Large, 2, 20m))));
        Assert.False(refused.Succeeded);
        Assert.Empty(await purchases.GetAsync());
        // Read untracked: the refused payable must have undone the stock raise too, leaving G at
        // 0.
        Assert.Equal(0, (await env.Context.ProductVariants.AsNoTracking().SingleAsync(item => item.Id == setup.Large.Id)).StockQuantity);

        await new FinancialService(env.Context, env.Audit).SaveCategoryAsync(new FinancialCategoryDraft { Name = "Mercadorias", Type = "EXPENSE" });
        // Same draft once an expense category exists: 2 × 20 = 40 less the 5 header discount gives
        // the 35 expected on the payable.
        var result = await purchases.CreateAsync(WithPayable(Draft(setup, Item(setup.Large, 2, 20m))));

        Assert.True(result.Succeeded, result.Message);
        var entry = await env.Context.FinancialEntries.AsNoTracking().SingleAsync();
        Assert.Equal(("PAYABLE", "PURCHASE", setup.SupplierId, 35m, due), (entry.EntryType, entry.Origin, entry.SupplierId!.Value, entry.Amount, entry.DueDateUtc));
        // The payable points back at the purchase just created.
        Assert.Equal(result.PurchaseId, entry.SourcePurchaseId);
    }

    [Fact]
    public async Task PurchaseIsRefusedWithoutPermissionItemsOrWithANegativeCost()
    {
        await using var env = await TestEnvironment.StartAsync();
        var setup = await SetupAsync(env);
        var purchases = new PurchaseService(env.Context, env.Audit);

        // Each of these drafts is refused with its own validation message while an actor is still
        // set.
        Assert.Equal("Adicione ao menos um item à compra.", (await purchases.CreateAsync(Draft(setup))).Message);
        Assert.Equal("Custos e descontos não podem ser negativos.", (await purchases.CreateAsync(Draft(setup, Item(setup.Small, 1, -3m)))).Message);
        Assert.Equal("Informe quantidades maiores que zero.", (await purchases.CreateAsync(Draft(setup, Item(setup.Small, 0, 3m)))).Message);
        // Clearing the actor makes even a valid draft fail on permission.
        env.Audit.SetActor(null, null);
        Assert.Equal("Você não tem permissão para registrar compras.", (await purchases.CreateAsync(Draft(setup, Item(setup.Small, 1, 3m)))).Message);
        // None of the four refused calls may have written a purchase or a stock movement.
        Assert.Empty(await env.Context.Purchases.ToListAsync());
        Assert.Empty(await env.Context.StockMovements.ToListAsync());
    }
}
