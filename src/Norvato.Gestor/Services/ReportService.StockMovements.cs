/*
 * Builds the stock-movement report by narrowing stock movements with an optional date range,
 * movement type and search term, then reading the matching rows newest first and passing them to
 * Build as text cells with summary totals. The caller's filters list is appended to here and then
 * passed on to Build, so it collects this report's type filter alongside whatever the caller
 * already put in it.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed partial class ReportService
{
    private async Task<ReportData> StockMovementsAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        var movements = _context.StockMovements.AsNoTracking().Include(item => item.Product).Include(item => item.ProductVariant).AsQueryable();
        if (query.FromDate.HasValue)
        {
            // The start bound is the start of that local calendar date, as UTC.
            movements = movements.Where(item => item.CreatedAtUtc >= StartUtc(query.FromDate.Value));
        }

        if (query.ToDate.HasValue)
        {
            // The end bound is exclusive: a movement stamped exactly at EndUtc of ToDate is left
            // out.
            movements = movements.Where(item => item.CreatedAtUtc < EndUtc(query.ToDate.Value));
        }

        if (!string.IsNullOrWhiteSpace(query.MovementType))
        {
            var type = query.MovementType.Trim();
            // The match is exact on the trimmed value, and only this filter is added to the
            // filters list; the search term below is not.
            movements = movements.Where(item => item.MovementType == type);
            filters.Add("Movimentação: " + MovementTypeText(type));
        }

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var term = query.Search.Trim();
            // The variant and reference are nullable, so each is checked for null before Contains
            // is applied to it.
            movements = movements.Where(item => item.Product.Name.Contains(term) || (item.ProductVariant != null && item.ProductVariant.VariantCode.Contains(term)) || item.Reason.Contains(term) || (item.Reference != null && item.Reference.Contains(term)));
        }

        // The rows are materialized once so the totals below are computed in memory. A missing
        // variant or reference becomes an empty string, so no cell is null.
        var rows = await movements.OrderByDescending(item => item.CreatedAtUtc).Select(item => new { item.CreatedAtUtc, ProductName = item.Product.Name, VariantCode = item.ProductVariant == null ? string.Empty : item.ProductVariant.VariantCode, item.MovementType, item.Quantity, item.PreviousQuantity, item.NewQuantity, item.Reason, Reference = item.Reference ?? string.Empty }).ToArrayAsync(cancellationToken).ConfigureAwait(false);
        // Entradas sums only positive quantities and Saídas only negative ones, so Saídas stays
        // negative. For example, quantities 5, -3 and -2 give Movimentações 3, Entradas 5 and
        // Saídas -5. Dates are converted from UTC to local time.
        return Build(
            "Movimentação de estoque",
            subtitle,
            filters,
            ["Data", "Produto", "Variação", "Tipo", "Quantidade", "Anterior", "Nova", "Motivo", "Referência"],
            [ReportColumnAlignment.Center, ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Center, ReportColumnAlignment.Center, ReportColumnAlignment.Center, ReportColumnAlignment.Center, ReportColumnAlignment.Left, ReportColumnAlignment.Left],
            rows.Select(item => new[] { item.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"), item.ProductName, item.VariantCode, MovementTypeText(item.MovementType), item.Quantity.ToString(Culture), item.PreviousQuantity.ToString(Culture), item.NewQuantity.ToString(Culture), item.Reason, item.Reference }).ToArray(),
            ("Movimentações", rows.Length.ToString(Culture)),
            ("Entradas", rows.Where(item => item.Quantity > 0).Sum(item => item.Quantity).ToString(Culture)),
            ("Saídas", rows.Where(item => item.Quantity < 0).Sum(item => item.Quantity).ToString(Culture)));
    }
}
