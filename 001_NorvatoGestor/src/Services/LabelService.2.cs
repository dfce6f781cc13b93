using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed class LabelService
{
    private readonly AppDbContext _context;

    public LabelService(AppDbContext context)
    {
        _context = context;
    }

    public async Task<IReadOnlyList<StockItem>> GetSourceAsync(string? search, CancellationToken cancellationToken = default)
    {
        var query = _context.ProductVariants
            .AsNoTracking()
            .Include(item => item.Product)
            .Include(item => item.Size)
            .Include(item => item.Color)
            .Where(item => item.IsActive && item.Product.IsActive);

        // A null or whitespace-only search returns every active variant. Otherwise the trimmed
        // term is matched against the product name, the codes and the barcode.
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            query = query.Where(item =>
                item.Product.Name.Contains(term) ||
                item.Product.InternalCode.Contains(term) ||
                item.VariantCode.Contains(term) ||
                (item.Barcode != null && item.Barcode.Contains(term)));
        }

        // A variant without its own sale price takes the product's price, the same fallback used
        // for labels; a missing size or color becomes an empty string.
        var rows = await query
            .OrderBy(item => item.Product.Name)
            .Select(item => new StockItem
            {
                ProductId = item.ProductId,
                VariantId = item.Id,
                ProductName = item.Product.Name,
                InternalCode = item.Product.InternalCode,
                VariantCode = item.VariantCode,
                Barcode = item.Barcode,
                SizeName = item.Size == null ? string.Empty : item.Size.Name,
                ColorName = item.Color == null ? string.Empty : item.Color.Name,
                Quantity = item.StockQuantity,
                MinimumStock = item.Product.MinimumStock,
                SalePrice = item.SalePrice ?? item.Product.SalePrice,
                CostPrice = item.Product.CostPrice
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        return rows;
    }

    public async Task<LabelOperationResult> GenerateAsync(LabelRequest request, CancellationToken cancellationToken = default)
    {
        if (request.VariantId == Guid.Empty)
        {
            return new LabelOperationResult(false, "Selecione um produto para gerar etiquetas.", Array.Empty<LabelItem>());
        }

        // Both bounds are inclusive. Failures return a message and an empty label array instead of
        // throwing.
        if (request.Quantity is < 1 or > 500)
        {
            return new LabelOperationResult(false, "A quantidade deve estar entre 1 e 500.", Array.Empty<LabelItem>());
        }

        var variant = await _context.ProductVariants
            .AsNoTracking()
            .Include(item => item.Product)
            .Include(item => item.Size)
            .Include(item => item.Color)
            .SingleOrDefaultAsync(item => item.Id == request.VariantId && item.IsActive && item.Product.IsActive, cancellationToken)
            .ConfigureAwait(false);

        if (variant is null)
        {
            return new LabelOperationResult(false, "Produto ou variação não encontrada.", Array.Empty<LabelItem>());
        }

        // Variants without a barcode print their variant code instead, so the encoded bars always
        // match the printed BarcodeText.
        var barcodeText = string.IsNullOrWhiteSpace(variant.Barcode) ? variant.VariantCode : variant.Barcode;
        BarcodeData barcode;
        // The encoder rejects unusable text with ArgumentException, and its message is shown as
        // the failure reason.
        try
        {
            barcode = BarcodeService.Encode(barcodeText);
        }
        catch (ArgumentException exception)
        {
            return new LabelOperationResult(false, exception.Message, Array.Empty<LabelItem>());
        }

        // Every label is identical: the index from Enumerable.Range is discarded and the barcode
        // is encoded once for the whole batch.
        LabelItem MakeLabel(int ignored) => new()
        {
            ProductId = variant.ProductId,
            VariantId = variant.Id,
            ProductName = variant.Product.Name,
            InternalCode = variant.Product.InternalCode,
            SizeName = variant.Size?.Name ?? string.Empty,
            ColorName = variant.Color?.Name ?? string.Empty,
            BarcodeText = barcodeText,
            SalePrice = variant.SalePrice ?? variant.Product.SalePrice,
            ShowPrice = request.ShowPrice,
            Barcode = barcode
        };

        var labels = Enumerable.Range(0, request.Quantity).Select(MakeLabel).ToArray();
        return new LabelOperationResult(
            true,
            $"{labels.Length} etiqueta(s) gerada(s).",
            labels);
    }
}
