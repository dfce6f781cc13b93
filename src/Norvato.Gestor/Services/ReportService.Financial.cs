/*
 * Produces the financial report rows and totals. Non-cancelled entries are filtered in the
 * database by entry type, due-date range and a search term, then projected to plain fields and
 * read in due-date order. Each entry becomes an eight-cell text row with a clamped balance and a
 * status label, where an overdue check takes priority. Build receives the column headers,
 * alignments, rows and six summary pairs; the cell order must match the header order.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed partial class ReportService
{
    /// <summary>
    /// A null entryType reports both payables and receivables under the generic label. The subtitle
    /// and filters are passed straight through to Build.
    /// </summary>
    private async Task<ReportData> FinancialAsync(ReportQuery query, string? entryType, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        // Any other value, including null, falls back to the generic "Financeiro" title.
        var typeLabel = entryType switch
        {
            "PAYABLE" => "Contas a pagar",
            "RECEIVABLE" => "Contas a receber",
            _ => "Financeiro"
        };
        // Cancelled entries are no longer owed and stay out of the rows and totals.
        var entriesQuery = _context.FinancialEntries
            .AsNoTracking()
            .Include(item => item.Category)
            .Include(item => item.Customer)
            .Include(item => item.Supplier)
            .Where(item => item.Status != FinancialEntryStatuses.Cancelled);

        // With no type given, both entry types stay in the query.
        if (entryType is not null)
            entriesQuery = entriesQuery.Where(item => item.EntryType == entryType);
        if (query.FromDate is not null)
        {
            // The lower bound is inclusive (>=) on the due date.
            var from = StartUtc(query.FromDate.Value);
            entriesQuery = entriesQuery.Where(item => item.DueDateUtc >= from);
        }
        if (query.ToDate is not null)
        {
            // The upper bound is compared with <, so entries due exactly at that instant are left
            // out.
            var to = EndUtc(query.ToDate.Value);
            entriesQuery = entriesQuery.Where(item => item.DueDateUtc < to);
        }
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            // A search made only of whitespace adds no filter. Otherwise the trimmed term may
            // match the description, the reference, or any linked category, customer or supplier
            // name.
            var term = query.Search.Trim();
            entriesQuery = entriesQuery.Where(item =>
                item.Description.Contains(term) ||
                item.Reference.Contains(term) ||
                item.Category != null && item.Category.Name.Contains(term) ||
                item.Customer != null && item.Customer.Name.Contains(term) ||
                item.Supplier != null && (item.Supplier.TradeName.Contains(term) || item.Supplier.LegalName.Contains(term)));
        }

        // Read once so every row is judged against the same local day.
        var today = DateTime.Today;
        // Missing relations are projected as empty strings, so the row code needs no null checks
        // on names.
        var entries = await entriesQuery
            .OrderBy(item => item.DueDateUtc)
            .Select(item => new
            {
                item.Description,
                CategoryName = item.Category == null ? string.Empty : item.Category.Name,
                CustomerName = item.Customer == null ? string.Empty : item.Customer.Name,
                SupplierName = item.Supplier == null ? string.Empty : item.Supplier.TradeName,
                SupplierLegalName = item.Supplier == null ? string.Empty : item.Supplier.LegalName,
                item.DueDateUtc,
                item.IssueDateUtc,
                item.Amount,
                item.PaidAmount,
                item.Status,
                item.EntryType,
                item.Origin
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        var rows = entries.Select(item =>
        {
            // The balance is clamped at zero. For example, Amount 100 and PaidAmount 120 give 0,
            // not -20.
            var balance = Math.Max(0, item.Amount - item.PaidAmount);
            var dueDateValue = item.DueDateUtc.ToLocalTime().ToString("dd/MM/yyyy");
            // Compares local dates only, so an entry due today is not overdue, and one with no
            // balance left never is.
            var overdue = item.DueDateUtc.ToLocalTime().Date < today && balance > 0;

            // The party cell tries the customer name first, then the supplier trade name, then the
            // legal name, and shows "Sem parte" when all are blank.
            return new[]
            {
                string.IsNullOrWhiteSpace(item.Description) ? "Sem descrição" : item.Description,
                !string.IsNullOrWhiteSpace(item.CustomerName) ? item.CustomerName : !string.IsNullOrWhiteSpace(item.SupplierName) ? item.SupplierName : !string.IsNullOrWhiteSpace(item.SupplierLegalName) ? item.SupplierLegalName : "Sem parte",
                string.IsNullOrWhiteSpace(item.CategoryName) ? "Sem categoria" : item.CategoryName,
                dueDateValue,
                FormatMoney(item.Amount),
                FormatMoney(item.PaidAmount),
                FormatMoney(balance),
                overdue ? "Vencida" : item.Status switch
                {
                    FinancialEntryStatuses.Partial => "Parcial",
                    FinancialEntryStatuses.Settled => "Quitada",
                    _ => "Em aberto"
                }
            };
        }).ToArray();

        // These totals skip settled entries, whatever balance they still show.
        var totalPayable = entries.Where(item => item.EntryType == FinancialEntryTypes.Payable && item.Status != FinancialEntryStatuses.Settled).Sum(item => Math.Max(0, item.Amount - item.PaidAmount));
        // This follows the same rule as the payable total, applied to receivables.
        var totalReceivable = entries.Where(item => item.EntryType == FinancialEntryTypes.Receivable && item.Status != FinancialEntryStatuses.Settled).Sum(item => Math.Max(0, item.Amount - item.PaidAmount));
        // Unlike the two typed totals, the summary "Saldo" also counts settled entries' clamped
        // balances. An entry with Amount 50 and PaidAmount 30 marked Settled adds 20 to "Saldo"
        // but 0 to "A pagar".
        return Build(typeLabel, subtitle, filters,
            new[] { "Descrição", "Parte", "Categoria", "Vencimento", "Valor", "Baixa", "Saldo", "Situação" },
            new[] { ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Center, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Center },
            rows,
            ("Lançamentos", entries.Length.ToString(Culture)),
            ("Total", FormatMoney(entries.Sum(item => item.Amount))),
            ("Baixa", FormatMoney(entries.Sum(item => item.PaidAmount))),
            ("Saldo", FormatMoney(entries.Sum(item => Math.Max(0, item.Amount - item.PaidAmount)))),
            ("A pagar", FormatMoney(totalPayable)),
            ("A receber", FormatMoney(totalReceivable)));
    }
}
