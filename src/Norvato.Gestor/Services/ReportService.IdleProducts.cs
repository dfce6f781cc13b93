/*
 * Builds the idle products report, listing active variants of active products that have had no
 * completed sale within a chosen number of days. The method fixes that window and adds it to the
 * caller's filters list, so the report shows it. It then queries the variants, using a subquery of
 * recently sold variant ids to leave those out. Each row is projected, formatted as text and
 * totalled, and everything goes to Build with headers and alignments.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed partial class ReportService
{
    private async Task<ReportData> IdleProductsAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        // A missing or non-positive IdleDays falls back to 90, and other values are kept within 1
        // to 3650, so 5000 becomes 3650.
        var idleDays = Math.Clamp(query.IdleDays <= 0 ? 90 : query.IdleDays, 1, 3650);
        filters.Add($"Dias sem saída: {idleDays}");
        // The cutoff is taken in UTC because it is compared with CompletedAtUtc.
        var soldAfter = DateTime.UtcNow.AddDays(-idleDays);

        // A variant counts as sold recently only through a completed sale at or after the cutoff,
        // so sales in other statuses never keep a variant off the report. Lines without a variant
        // are left out, because a NULL in the NOT IN list would hide every variant.
        var soldRecently = _context.SaleItems.AsNoTracking()
            .Where(item => item.ProductVariantId != null && item.Sale.Status == "COMPLETED" && item.Sale.CompletedAtUtc >= soldAfter)
            .Select(item => item.ProductVariantId)
            .Distinct();

        // Ordering by product name and then variant code keeps the row order stable between runs.
        var source = _context.ProductVariants.AsNoTracking()
            .Where(item => item.IsActive && item.Product.IsActive && !soldRecently.Contains(item.Id))
            .OrderBy(item => item.Product.Name)
            .ThenBy(item => item.VariantCode);

        // A variant without its own sale price takes the product's price, and a missing size or
        // color becomes an empty string.
        var rows = await source.Select(item => new
        {
            ProductName = item.Product.Name,
            item.Product.InternalCode,
            item.VariantCode,
            SizeName = item.Size == null ? string.Empty : item.Size.Name,
            ColorName = item.Color == null ? string.Empty : item.Color.Name,
            item.StockQuantity,
            item.Product.MinimumStock,
            item.Product.CostPrice,
            SalePrice = item.SalePrice ?? item.Product.SalePrice
        }).ToArrayAsync(cancellationToken).ConfigureAwait(false);

        var formattedRows = rows.Select(item => new[]
        {
            item.ProductName,
            item.InternalCode,
            item.VariantCode,
            VariantText(item.SizeName, item.ColorName),
            item.StockQuantity.ToString("N0", Culture),
            FormatMoney(item.CostPrice),
            FormatMoney(item.SalePrice)
        }).ToArray();

        // Cost value is the product cost times each variant's stock, so a cost of 10 with 3 units
        // adds 30.
        var summary = new (string, string)[]
        {
            ("Produtos", rows.Length.ToString(Culture)),
            ("Unidades", rows.Sum(item => item.StockQuantity).ToString(Culture)),
            ("Valor de custo", FormatMoney(rows.Sum(item => item.CostPrice * item.StockQuantity)))
        };

        // The seven headers and seven alignments line up by position with the seven cells of each
        // formatted row.
        return Build(
            "Produtos parados",
            subtitle,
            filters,
            ["Produto", "Código interno", "Variação", "Tam./Cor", "Saldo", "Valor de custo", "Valor de venda"],
            [
                ReportColumnAlignment.Left,
                ReportColumnAlignment.Left,
                ReportColumnAlignment.Left,
                ReportColumnAlignment.Center,
                ReportColumnAlignment.Center,
                ReportColumnAlignment.Right,
                ReportColumnAlignment.Right
            ],
            formattedRows,
            summary);
    }
}
