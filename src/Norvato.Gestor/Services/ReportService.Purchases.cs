/*
 * Builds the purchases report by filtering purchases in the database, projecting them to flat
 * rows, and formatting those rows as text cells for the shared Build helper. Filtering, ordering
 * and the per-purchase quantity sum run in the query. Formatting and the summary totals are
 * computed in memory over the fetched rows.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed partial class ReportService
{
    /// <summary>
    /// The subtitle and filter descriptions come ready-made from the caller and are passed through
    /// unchanged to Build; only the dates and search term in the query drive filtering.
    /// </summary>
    private async Task<ReportData> PurchasesAsync(
        ReportQuery query,
        string subtitle,
        List<string> filters,
        CancellationToken cancellationToken)
    {
        var purchasesQuery = _context.Purchases
            .AsNoTracking()
            .Include(item => item.Supplier)
            .AsQueryable();

        // Each date bound is optional and applied on its own; the lower bound is inclusive and the
        // upper bound is exclusive.
        if (query.FromDate is not null)
            purchasesQuery = purchasesQuery.Where(item =>
                item.PurchaseDateUtc >= StartUtc(query.FromDate.Value));

        if (query.ToDate is not null)
            purchasesQuery = purchasesQuery.Where(item =>
                item.PurchaseDateUtc < EndUtc(query.ToDate.Value));

        // A blank or whitespace-only search is ignored; otherwise the trimmed term may match the
        // document number or either supplier name.
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var term = query.Search.Trim();
            purchasesQuery = purchasesQuery.Where(item =>
                item.DocumentNumber.Contains(term) ||
                item.Supplier.TradeName.Contains(term) ||
                item.Supplier.LegalName.Contains(term));
        }

        // Rows are newest first. ItemCount adds up quantities rather than counting lines, so lines
        // of 3 and 5 units give 8. A supplier whose trade name is empty is shown by its legal
        // name.
        var rows = await purchasesQuery
            .OrderByDescending(item => item.PurchaseDateUtc)
            .Select(item => new
            {
                item.PurchaseDateUtc,
                item.DocumentNumber,
                SupplierName = item.Supplier.TradeName == string.Empty
                    ? item.Supplier.LegalName
                    : item.Supplier.TradeName,
                item.PaymentMethod,
                ItemCount = item.Items.Sum(purchaseItem => purchaseItem.Quantity),
                item.Discount,
                item.Total
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        var values = rows.Select(item => new[]
        {
            item.PurchaseDateUtc.ToLocalTime().ToString("dd/MM/yyyy"),
            item.DocumentNumber,
            item.SupplierName,
            item.PaymentMethod,
            item.ItemCount.ToString(Culture),
            FormatMoney(item.Discount),
            FormatMoney(item.Total)
        }).ToArray();

        // The summary figures are summed from the same fetched rows, so they match the listed
        // table.
        return Build(
            "Compras",
            subtitle: subtitle,
            filters: filters,
            headers: ["Data", "Documento", "Fornecedor", "Pagamento", "Itens", "Desconto", "Total"],
            alignments: [
                ReportColumnAlignment.Center,
                ReportColumnAlignment.Left,
                ReportColumnAlignment.Left,
                ReportColumnAlignment.Left,
                ReportColumnAlignment.Center,
                ReportColumnAlignment.Right,
                ReportColumnAlignment.Right
            ],
            values: values,
            summary:
            [
                ("Compras", rows.Length.ToString(Culture)),
                ("Itens", rows.Sum(item => item.ItemCount).ToString(Culture)),
                ("Descontos", FormatMoney(rows.Sum(item => item.Discount))),
                ("Total", FormatMoney(rows.Sum(item => item.Total)))
            ]);
    }
}
