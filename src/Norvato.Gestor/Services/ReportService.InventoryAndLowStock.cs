/*
 * Builds two reports for the partial ReportService: inventory counts, read from stock movements of
 * type "INVENTORY", and low stock, read from BuildStockQuery filtered to rows at or below the
 * product minimum. Each method queries without tracking and projects to a flat shape inside the
 * query. It then formats every row as a string array using Culture and FormatMoney, and passes
 * titles, headers, alignments, rows and summary pairs to Build. Each header array, alignment array
 * and row must keep the same length and column order.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed partial class ReportService
{
    private async Task<ReportData> InventoryAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        var source = _context.StockMovements.AsNoTracking()
            .Include(item => item.Product)
            .Include(item => item.ProductVariant)
            .Where(item => item.MovementType == "INVENTORY");
        if (query.FromDate.HasValue)
        {
            // Both bounds use the date part only, so a FromDate carrying a time still starts at
            // local midnight of that day.
            source = source.Where(item => item.CreatedAtUtc >= StartUtc(query.FromDate.Value));
        }
        if (query.ToDate.HasValue)
        {
            // The upper bound is exclusive, so EndUtc gives the first instant past the included
            // range.
            source = source.Where(item => item.CreatedAtUtc < EndUtc(query.ToDate.Value));
        }
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var term = query.Search.Trim();
            // The term is trimmed first, so " camisa " matches like "camisa"; a hit in either the
            // product name or the reason keeps the movement.
            source = source.Where(item => item.Product.Name.Contains(term) || item.Reason.Contains(term));
        }
        // Newest counts come first. VariantCode becomes empty when no variant is linked, so
        // movements without a variant still produce a row.
        var items = await source
            .OrderByDescending(item => item.CreatedAtUtc)
            .Select(item => new
            {
                item.CreatedAtUtc,
                ProductName = item.Product.Name,
                VariantCode = item.ProductVariant == null ? string.Empty : item.ProductVariant.VariantCode,
                item.Quantity,
                item.PreviousQuantity,
                item.NewQuantity,
                item.Reason,
                item.Notes
            })
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        // Timestamps are stored in UTC and converted to the server's local time only for display.
        var rows = items.Select(item => new[]
        {
            item.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
            item.ProductName,
            item.VariantCode,
            item.PreviousQuantity.ToString(Culture),
            item.Quantity.ToString(Culture),
            item.NewQuantity.ToString(Culture),
            item.Reason,
            item.Notes ?? string.Empty
        }).ToArray();
        // Diferença sums the signed Quantity of every count, so adjustments offset each other: +3
        // and −5 give −2.
        return Build("Inventário", subtitle, filters,
            ["Data", "Produto", "Variação", "Anterior", "Contagem", "Nova", "Motivo", "Observação"],
            [ReportColumnAlignment.Center, ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Center, ReportColumnAlignment.Center, ReportColumnAlignment.Center, ReportColumnAlignment.Left, ReportColumnAlignment.Left],
            rows,
            ("Contagens", items.Length.ToString(Culture)),
            ("Diferença", items.Sum(item => item.Quantity).ToString(Culture)));
    }

    /// <summary>
    /// Takes no query, and passes an empty string to BuildStockQuery, so no search or date filter
    /// narrows the list.
    /// </summary>
    private async Task<ReportData> LowStockAsync(string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        // Sorting by quantity ascending puts the most depleted rows, including negative balances,
        // first, with ties broken by product name.
        var rawItems = await BuildStockQuery(string.Empty)
            .Where(item => item.StockQuantity <= item.Product.MinimumStock)
            .OrderBy(item => item.StockQuantity).ThenBy(item => item.Product.Name)
            .Select(item => new StockRow(
                item.Product.Name,
                item.Product.InternalCode,
                item.VariantCode,
                item.Size == null ? string.Empty : item.Size.Name,
                item.Color == null ? string.Empty : item.Color.Name,
                item.Barcode,
                item.StockQuantity,
                item.Product.MinimumStock,
                item.Product.CostPrice,
                item.SalePrice ?? item.Product.SalePrice))
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        // Falta is MinimumStock − StockQuantity. For example, minimum 10 and stock 4 give a
        // shortage of 6, and at cost 12.50 a replacement cost of 75.00; stock −2 gives a shortage
        // of 12. Math.Max keeps the cost from going below zero.
        var items = rawItems
            .Select(item => new[]
            {
                item.ProductName,
                item.InternalCode,
                item.VariantCode,
                VariantText(item.SizeName, item.ColorName),
                item.StockQuantity.ToString(Culture),
                item.MinimumStock.ToString(Culture),
                (item.MinimumStock - item.StockQuantity).ToString(Culture),
                FormatMoney(item.CostPrice * Math.Max(0, item.MinimumStock - item.StockQuantity))
            }).ToArray();
        // Unidades totals current stock, not the shortage. The replacement-cost total sums the
        // unformatted per-row amounts and formats the result once.
        return Build("Estoque baixo", subtitle, filters,
            ["Produto", "Código interno", "Variação", "Tam./Cor", "Saldo", "Mínimo", "Falta", "Custo da reposição"],
            [ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Center, ReportColumnAlignment.Center, ReportColumnAlignment.Center, ReportColumnAlignment.Center, ReportColumnAlignment.Right],
            items,
            ("Itens", rawItems.Length.ToString(Culture)),
            ("Unidades", rawItems.Sum(item => item.StockQuantity).ToString(Culture)),
            ("Custo da reposição", FormatMoney(rawItems.Sum(item => item.CostPrice * Math.Max(0, item.MinimumStock - item.StockQuantity)))));
    }
}
