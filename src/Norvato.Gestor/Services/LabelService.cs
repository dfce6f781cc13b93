/*
 * Lists active product variants as stock rows for label selection, and builds a batch of identical
 * labels for one chosen variant. GetSourceAsync and GenerateAsync each run their own no-tracking
 * query against the shared context, and both treat a variant as usable only when the variant and
 * its product are active. GenerateAsync checks the request, loads the variant, picks and encodes
 * its barcode text once, then copies the same data into every label. Failures never throw for bad
 * input; they come back as a result with a user message and an empty list.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

/// <summary>
/// On failure Labels is an empty list and Message holds the reason; on success Message reports how
/// many labels were built.
/// </summary>
public sealed record LabelOperationResult(
    bool Succeeded,
    string Message,
    IReadOnlyList<LabelItem> Labels);

public sealed class LabelService
{
    private readonly AppDbContext context;

    public LabelService(AppDbContext context)
    {
        this.context = context;
    }

    public async Task<IReadOnlyList<StockItem>> GetSourceAsync(
        string? search,
        CancellationToken cancellationToken = default)
    {
        // Both the variant and its parent product must be active, so an active variant of an
        // inactive product never appears.
        IQueryable<ProductVariant> query = context.ProductVariants
            .AsNoTracking()
            .Include(item => item.Product)
            .Include(item => item.Size)
            .Include(item => item.Color)
            .Where(item => item.IsActive && item.Product.IsActive);

        // A null, empty or whitespace search returns every active variant. Otherwise the term is
        // trimmed first, so "  ab " matches like "ab", and a hit on name, internal code, variant
        // code or barcode is enough.
        if (!string.IsNullOrWhiteSpace(search))
        {
            string term = search.Trim();
            query = query.Where(item =>
                item.Product.Name.Contains(term) ||
                item.Product.InternalCode.Contains(term) ||
                item.VariantCode.Contains(term) ||
                (item.Barcode != null && item.Barcode.Contains(term)));
        }

        // Rows are ordered by product name only. A missing size or color becomes an empty string,
        // and a null variant price falls back to the product price.
        return await query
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
    }

    public async Task<LabelOperationResult> GenerateAsync(
        LabelRequest request,
        CancellationToken cancellationToken = default)
    {
        // An empty Guid means no product was selected, so this returns before any database query.
        if (request.VariantId == Guid.Empty)
        {
            return new(false, "Selecione um produto para gerar etiquetas.", []);
        }

        // Accepts 1 to 500 inclusive; for example 0 or 501 are rejected before the variant is
        // loaded.
        if (request.Quantity is < 1 or > 500)
        {
            return new(false, "A quantidade deve estar entre 1 e 500.", []);
        }

        // An inactive variant, or an active one whose product is inactive, yields null here and is
        // reported as not found.
        ProductVariant? variant = await context.ProductVariants
            .AsNoTracking()
            .Include(item => item.Product)
            .Include(item => item.Size)
            .Include(item => item.Color)
            .SingleOrDefaultAsync(
                item => item.Id == request.VariantId &&
                    item.IsActive &&
                    item.Product.IsActive,
                cancellationToken)
            .ConfigureAwait(false);

        if (variant is null)
        {
            return new(false, "Produto ou variação não encontrada.", []);
        }

        // A null or whitespace barcode falls back to the variant code, so every variant still gets
        // a printable code.
        string barcodeText = string.IsNullOrWhiteSpace(variant.Barcode)
            ? variant.VariantCode
            : variant.Barcode;
        BarcodeData barcode;
        try
        {
            // The encoder's ArgumentException becomes a failed result carrying its message; any
            // other exception propagates to the caller.
            barcode = BarcodeService.Encode(barcodeText);
        }
        catch (ArgumentException exception)
        {
            return new(false, exception.Message, []);
        }

        // Encoding happens once, outside the loop, and that one result is assigned to every copy.
        // For example, Quantity 3 yields three identical labels and the message "3 etiqueta(s)
        // gerada(s).".
        var labels = Enumerable.Range(0, request.Quantity)
            .Select(_ => new LabelItem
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
            })
            .ToArray();

        return new(true, $"{labels.Length} etiqueta(s) gerada(s).", labels);
    }
}
