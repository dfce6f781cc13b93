/*
 * Tests the product side: catalog entries with uniqueness and change notification, and products
 * with size-by-colour variants that keep stock and barcodes across saves. It also covers image
 * import and removal, stock movements, the low and out-of-stock filters, and barcode labels.
 * CreateProductAsync builds the shared fixture through ProductService from the seeded sizes and
 * colours. Stock, initial movements and barcodes therefore come from an ordinary save.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.Tests;

public sealed class ProductsTests
{
    /// <summary>
    /// Barcode given only to the black size 38 variant of TEN1, and used to find that variant
    /// again.
    /// </summary>
    private const string Ean = "7891234567895";

    [Fact]
    public async Task CatalogCreatesRefusesDuplicatesAndToggles()
    {
        await using var env = await TestEnvironment.StartAsync();
        var catalog = new CatalogService(env.Context, env.Audit);
        // CatalogChangeNotifier is static, so the handler is removed in finally to stop it
        // counting events raised in other tests.
        var raised = 0;
        EventHandler handler = (_, _) => raised++;
        CatalogChangeNotifier.Changed += handler;
        try
        {
            // The first brand save succeeds; the same name padded and lower-cased then clashes
            // with it.
            var created = await catalog.SaveAsync(CatalogKind.Brand, null, "Norvato", "", null, 0, true);
            Assert.True(created.Succeeded, created.Message);
            Assert.Equal("Já existe uma marca com esse nome.", (await catalog.SaveAsync(CatalogKind.Brand, null, " norvato ", "", null, 0, true)).Message);
            // The seeded "Calçados" clashes with the same name typed again.
            Assert.False((await catalog.SaveAsync(CatalogKind.Category, null, "calçados", "", null, 0, true)).Succeeded);
            // A colour code of this form is refused.
            Assert.False((await catalog.SaveAsync(CatalogKind.Color, null, "Verde", "", "#12345", 0, true)).Succeeded);

            // GetAsync without the flag returns inactive entries too; with includeInactive false
            // the toggled brand disappears.
            var brand = Assert.Single(await catalog.GetAsync(CatalogKind.Brand));
            var toggled = await catalog.SetActiveAsync(CatalogKind.Brand, brand.Id, false);
            Assert.True(toggled.Succeeded, toggled.Message);
            Assert.Empty(await catalog.GetAsync(CatalogKind.Brand, includeInactive: false));
            Assert.False(Assert.Single(await catalog.GetAsync(CatalogKind.Brand)).IsActive);
            // Two events: the brand creation and the toggle; the refused saves raise none.
            Assert.Equal(2, raised);
        }
        finally
        {
            CatalogChangeNotifier.Changed -= handler;
        }
    }

    [Fact]
    public async Task ProductWithTwoSizesByTwoColoursSavesAndSavesAgainKeepingStockAndBarcodes()
    {
        await using var env = await TestEnvironment.StartAsync();
        var products = new ProductService(env.Context, env.Audit);
        var (productId, sizes, colors) = await CreateProductAsync(env);

        // The initial draft has 4 variants and stock 10, from the two size-36 variants at 5 each,
        // with one initial-balance movement for each of those two.
        var created = await products.GetDraftAsync(productId);
        Assert.Equal(4, created!.Variants.Count);
        Assert.Equal(10, created.StockQuantity);
        Assert.Equal(2, await env.Context.StockMovements.CountAsync(item => item.Reason == "Saldo inicial"));

        // Edited as the editor sends it: same variants, stored stock, plus a new size 40 in black.
        created.Name = "Tênis Corrida";
        created.Variants.Add(new ProductVariantDraft { SizeId = sizes["40"], ColorId = colors["Preto"], VariantCode = "TEN1-40-Preto" });
        // Saving the edited draft, then the reloaded one unchanged, must neither duplicate
        // variants nor alter stock or barcodes.
        var edited = await products.SaveAsync(created);
        Assert.True(edited.Succeeded, edited.Message);
        var again = await products.SaveAsync((await products.GetDraftAsync(productId))!);
        Assert.True(again.Succeeded, again.Message);

        // There are five variants now, with stock still totalling 10; the black 36 is still at 5
        // and the black 38 still carries the EAN.
        var saved = (await products.GetDraftAsync(productId))!;
        Assert.Equal("Tênis Corrida", saved.Name);
        Assert.Equal(5, saved.Variants.Count);
        Assert.Equal(10, saved.Variants.Sum(item => item.StockQuantity));
        Assert.Equal(5, saved.Variants.Single(item => item.SizeId == sizes["36"] && item.ColorId == colors["Preto"]).StockQuantity);
        Assert.Equal(Ean, saved.Variants.Single(item => item.SizeId == sizes["38"] && item.ColorId == colors["Preto"]).Barcode);

        // A duplicate internal code gives its own message, and leaves the context usable.
        var clash = await products.SaveAsync(new ProductDraft { InternalCode = "ten1", Name = "Outro", Unit = "UN" });
        Assert.Equal("Já existe produto com esse código.", clash.Message);
        // Adding a second black 36 to the loaded draft is refused with its own message.
        var duplicatePair = (await products.GetDraftAsync(productId))!;
        duplicatePair.Variants.Add(new ProductVariantDraft { SizeId = sizes["36"], ColorId = colors["Preto"] });
        Assert.Equal("Esta combinação de cor e tamanho já foi informada.", (await products.SaveAsync(duplicatePair)).Message);
        // A later save through another service on the same context succeeds, and the variant count
        // stays 5, so the refused saves left nothing pending.
        Assert.True((await new CatalogService(env.Context, env.Audit).SaveAsync(CatalogKind.Brand, null, "Marca", "", null, 0, true)).Succeeded);
        Assert.Equal(5, await env.Context.ProductVariants.CountAsync(item => item.ProductId == productId));
    }

    [Fact]
    public async Task ImageIsImportedAndRemovedOnSave()
    {
        await using var env = await TestEnvironment.StartAsync();
        var products = new ProductService(env.Context, env.Audit);
        // The source image is written into the environment's data folder.
        var source = Path.Combine(env.DataDirectory, "foto.png");
        await File.WriteAllBytesAsync(source, [137, 80, 78, 71]);
        // The same path with a .gif extension, never written, is refused.
        Assert.False(products.ImportImage(Path.ChangeExtension(source, ".gif")).Succeeded);

        // Importing gives a stored file name, and GetImagePath resolves it to an existing file.
        var image = products.ImportImage(source);
        Assert.True(image.Succeeded, image.Message);
        var path = products.GetImagePath(image.FileName)!;
        Assert.True(File.Exists(path));
        var draft = new ProductDraft { InternalCode = "IMG1", Name = "Com foto", Unit = "UN", ImageFileName = image.FileName };
        Assert.True((await products.SaveAsync(draft)).Succeeded);
        var id = (await products.GetAsync("IMG1")).Single().Id;
        Assert.Equal(image.FileName, (await products.GetSheetAsync(id))!.ImageFileName);

        // The product keeps that file name; saving it again with the name cleared deletes the
        // stored file.
        var loaded = (await products.GetDraftAsync(id))!;
        loaded.ImageFileName = null;
        Assert.True((await products.SaveAsync(loaded)).Succeeded);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task StockEntryIsRecordedAndAnExitBelowZeroIsRefused()
    {
        await using var env = await TestEnvironment.StartAsync();
        var (productId, _, _) = await CreateProductAsync(env);
        var stock = new StockService(env.Context, env.Audit);
        // The white 38 starts at zero, so the entry of 3 becomes its whole stock.
        var item = (await stock.GetItemsAsync("TEN1-38-Branco")).Single();

        var entry = await stock.ApplyMovementAsync(new StockMovementRequest { VariantId = item.VariantId, MovementType = "ENTRY", Quantity = 3, Reason = "Compra" });
        Assert.True(entry.Succeeded, entry.Message);
        // An exit of 4 from 3 is refused and changes nothing.
        var exit = await stock.ApplyMovementAsync(new StockMovementRequest { VariantId = item.VariantId, MovementType = "EXIT", Quantity = 4, Reason = "Venda" });
        Assert.Equal("A saída não pode deixar o estoque negativo.", exit.Message);

        // The product total goes from 10 to 13, and only the entry appears in the history, from 0
        // to 3.
        Assert.Equal(3, (await stock.GetItemsAsync("TEN1-38-Branco")).Single().Quantity);
        Assert.Equal(13, (await env.Context.Products.SingleAsync(product => product.Id == productId)).StockQuantity);
        var history = Assert.Single(await stock.GetMovementsAsync(item.VariantId));
        Assert.Equal((3, 0, 3), (history.Quantity, history.PreviousQuantity, history.NewQuantity));
    }

    [Fact]
    public async Task LowAndOutOfStockFiltersFollowTheMinimum()
    {
        await using var env = await TestEnvironment.StartAsync();
        // With minimum 5 every variant is low: the size-36 ones at 5 equal the minimum and the
        // size-38 ones at 0 are below it. Those two at 0 are also the out-of-stock ones.
        await CreateProductAsync(env, minimumStock: 5);
        var stock = new StockService(env.Context, env.Audit);

        Assert.Equal(4, (await stock.GetItemsAsync()).Count);
        Assert.Equal(4, (await stock.GetItemsAsync(null, onlyLowStock: true)).Count);
        Assert.All(await stock.GetItemsAsync(null, onlyOutOfStock: true), item => Assert.Equal(0, item.Quantity));
        Assert.Equal(2, (await stock.GetItemsAsync(null, onlyOutOfStock: true)).Count);

        // A second product with minimum 4 adds only its two empty size-38 variants, since 5 is
        // above 4: 4 + 2 = 6.
        await CreateProductAsync(env, minimumStock: 4, code: "TEN2");
        Assert.Equal(6, (await stock.GetItemsAsync(null, onlyLowStock: true)).Count);
    }

    [Fact]
    public async Task LabelsCarryTheVariantBarcode()
    {
        await using var env = await TestEnvironment.StartAsync();
        await CreateProductAsync(env);
        var labels = new LabelService(env.Context);
        // The label source lists the variants matching TEN1, and the one with the EAN is picked by
        // its barcode.
        var source = await labels.GetSourceAsync("TEN1");
        var withEan = source.Single(item => item.Barcode == Ean);

        // Quantity 3 gives three labels, each encoding the EAN.
        var result = await labels.GenerateAsync(new LabelRequest { VariantId = withEan.VariantId, Quantity = 3, ShowPrice = true });
        Assert.True(result.Succeeded, result.Message);
        Assert.Equal(3, result.Labels.Count);
        Assert.All(result.Labels, label => Assert.Equal(Ean, label.BarcodeText));

        // Without an EAN the variant code is encoded.
        var byCode = await labels.GenerateAsync(new LabelRequest { VariantId = source.Single(item => item.VariantCode == "TEN1-36-Branco").VariantId, Quantity = 1 });
        Assert.Equal("TEN1-36-Branco", byCode.Labels[0].BarcodeText);
    }

    /// <summary>
    /// Sizes 36 and 38 by black and white, as the products screen builds them: size 36 typed with
    /// 5 units (copied to each colour), 38 with none; the black 38 carries an EAN.
    /// </summary>
    private static async Task<(Guid Id, Dictionary<string, Guid> Sizes, Dictionary<string, Guid> Colors)> CreateProductAsync(
        TestEnvironment env, int minimumStock = 0, string code = "TEN1")
    {
        var catalog = new CatalogService(env.Context, env.Audit);
        // Seeded sizes and colours keyed by name; the fixture and the edit test rely on 36, 38,
        // 40, Preto and Branco existing.
        var sizes = (await catalog.GetAsync(CatalogKind.Size)).ToDictionary(item => item.Name, item => item.Id);
        var colors = (await catalog.GetAsync(CatalogKind.Color)).ToDictionary(item => item.Name, item => item.Id);
        var draft = new ProductDraft { InternalCode = code, Name = "Tênis " + code, Unit = "PAR", SalePrice = 199.9m, MinimumStock = minimumStock, StockQuantity = 10 };
        // Each size by each colour gives four variants, and their stock sums to the product's 10.
        foreach (var size in new[] { "36", "38" })
        {
            foreach (var color in new[] { "Preto", "Branco" })
            {
                draft.Variants.Add(new ProductVariantDraft
                {
                    SizeId = sizes[size],
                    ColorId = colors[color],
                    VariantCode = $"{code}-{size}-{color}",
                    Barcode = code == "TEN1" && size == "38" && color == "Preto" ? Ean : null,
                    SalePrice = 199.9m,
                    StockQuantity = size == "36" ? 5 : 0
                });
            }
        }

        var result = await new ProductService(env.Context, env.Audit).SaveAsync(draft);
        Assert.True(result.Succeeded, result.Message);
        // The product is read back by its internal code to return its Id.
        return ((await env.Context.Products.SingleAsync(item => item.InternalCode == code)).Id, sizes, colors);
    }
}
