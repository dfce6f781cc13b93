/*
 * Builds the cash-movement report by filtering movements in the database on an optional date range
 * and search term, then loading them newest first as flat rows. Each row becomes seven text cells,
 * which are passed to Build with headers, alignments and four summary totals. StartUtc, EndUtc,
 * CashMovementText, FormatMoney and Culture are shared members of ReportService.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed partial class ReportService
{
    private async Task<ReportData> CashMovementsAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        var movementsQuery = _context.CashMovements
            .AsNoTracking()
            .Include(item => item.CashSession)
            .Include(item => item.PosPaymentMethod)
            .AsQueryable();

        // The lower date bound is inclusive (>=), while the upper bound below is exclusive (<).
        if (query.FromDate.HasValue)
            movementsQuery = movementsQuery.Where(item => item.CreatedAtUtc >= StartUtc(query.FromDate.Value));

        if (query.ToDate.HasValue)
            movementsQuery = movementsQuery.Where(item => item.CreatedAtUtc < EndUtc(query.ToDate.Value));

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var term = query.Search.Trim();
            // The search term matches any of reason, reference or terminal code; a null reference
            // is skipped instead of being matched.
            movementsQuery = movementsQuery.Where(item =>
                item.Reason.Contains(term) ||
                (item.Reference != null && item.Reference.Contains(term)) ||
                item.CashSession.TerminalCode.Contains(term));
        }

        // The projection turns a missing payment method or reference into an empty string, so no
        // cell is null.
        var rows = await movementsQuery
            .OrderByDescending(item => item.CreatedAtUtc)
            .Select(item => new
            {
                item.CreatedAtUtc,
                item.CashSession.TerminalCode,
                item.MovementType,
                PaymentName = item.PosPaymentMethod == null ? string.Empty : item.PosPaymentMethod.Name,
                item.Amount,
                item.Reason,
                Reference = item.Reference ?? string.Empty
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        // The cell order must match the header and alignment arrays passed to Build.
        var dataRows = rows.Select(item => new[]
        {
            item.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm", Culture),
            item.TerminalCode,
            CashMovementText(item.MovementType),
            item.PaymentName,
            FormatMoney(item.Amount),
            item.Reason,
            item.Reference
        }).ToArray();

        // Totals are summed in memory from the loaded rows. For amounts 100, -30 and 0, Entradas
        // is 100, Saídas stays negative at -30, and Saldo is 70. The zero amount counts as a
        // movement but appears in neither Entradas nor Saídas.
        return Build(
            "Movimentações de caixa",
            subtitle,
            filters,
            ["Data", "Terminal", "Tipo", "Forma de pagamento", "Valor", "Motivo", "Referência"],
            [ReportColumnAlignment.Center, ReportColumnAlignment.Left, ReportColumnAlignment.Center, ReportColumnAlignment.Left, ReportColumnAlignment.Right, ReportColumnAlignment.Left, ReportColumnAlignment.Left],
            dataRows,
            ("Movimentações", rows.Length.ToString(Culture)),
            ("Entradas", FormatMoney(rows.Where(item => item.Amount > 0).Sum(item => item.Amount))),
            ("Saídas", FormatMoney(rows.Where(item => item.Amount < 0).Sum(item => item.Amount))),
            ("Saldo", FormatMoney(rows.Sum(item => item.Amount))));
    }
}
