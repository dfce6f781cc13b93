/*
 * Builds the cash-by-session report. It reads sessions, optionally filtered by opening date, and
 * has the database compute per-session sums of sales, cash movements and closing counts. It then
 * formats each session as a row and passes rows, column alignments and grand totals to Build.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed partial class ReportService
{
    /// <summary>
    /// Returns one row per session, newest opening first, with summary totals taken over the same
    /// rows.
    /// </summary>
    private async Task<ReportData> CashSessionsAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        // The query is read-only, so change tracking is turned off.
        var sessions = _context.CashSessions.AsNoTracking().AsQueryable();
        // The lower bound is inclusive, starting at the beginning of FromDate.
        if (query.FromDate is not null) sessions = sessions.Where(item => item.OpenedAtUtc >= StartUtc(query.FromDate.Value));
        // The upper bound is exclusive at the start of the day after ToDate, so sessions opened at
        // any time on ToDate are included. Both bounds are local calendar days turned into UTC.
        if (query.ToDate is not null) sessions = sessions.Where(item => item.OpenedAtUtc < EndUtc(query.ToDate.Value));
        // Each sum is cast to decimal? and coalesced to 0m, so a session with no matching children
        // gets zero. Only COMPLETED sales count. Movements are split by sign, so Outflows stays
        // negative: amounts +50, -20 and +30 give Inflows 80 and Outflows -20.
        var rows = await sessions
            .OrderByDescending(item => item.OpenedAtUtc)
            .Select(item => new
            {
                item.Id,
                item.TerminalCode,
                item.OpenedAtUtc,
                item.ClosedAtUtc,
                item.Status,
                SalesTotal = item.Sales.Where(sale => sale.Status == "COMPLETED").Sum(sale => (decimal?)sale.Total) ?? 0m,
                Inflows = item.Movements.Where(movement => movement.Amount > 0).Sum(movement => (decimal?)movement.Amount) ?? 0m,
                Outflows = item.Movements.Where(movement => movement.Amount < 0).Sum(movement => (decimal?)movement.Amount) ?? 0m,
                ExpectedTotal = item.ClosingCounts.Sum(count => (decimal?)count.ExpectedAmount) ?? 0m,
                CountedTotal = item.ClosingCounts.Sum(count => (decimal?)count.CountedAmount) ?? 0m,
                DifferenceTotal = item.ClosingCounts.Sum(count => (decimal?)count.DifferenceAmount) ?? 0m
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        // The session column shows the first eight characters of the Id's string form. Any status
        // other than "OPEN" shows as closed, and a missing close time shows "-".
        return Build("Caixa por sessão", subtitle, filters, new[] { "Sessão", "Terminal", "Abertura", "Fechamento", "Situação", "Entradas", "Saídas", "Esperado", "Contado", "Diferença", "Vendas" }, new[] { ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Center, ReportColumnAlignment.Center, ReportColumnAlignment.Center, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Right }, rows.Select(item => new[] { item.Id.ToString()[..8], item.TerminalCode, item.OpenedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm", Culture), item.ClosedAtUtc?.ToLocalTime().ToString("dd/MM/yyyy HH:mm", Culture) ?? "-", item.Status == "OPEN" ? "Aberto" : "Fechado", FormatMoney(item.Inflows), FormatMoney(item.Outflows), FormatMoney(item.ExpectedTotal), FormatMoney(item.CountedTotal), FormatMoney(item.DifferenceTotal), FormatMoney(item.SalesTotal) }).ToArray(), ("Sessões", rows.Length.ToString(Culture)), ("Entradas", FormatMoney(rows.Sum(item => item.Inflows))), ("Saídas", FormatMoney(rows.Sum(item => item.Outflows))), ("Diferenças", FormatMoney(rows.Sum(item => item.DifferenceTotal))), ("Vendas", FormatMoney(rows.Sum(item => item.SalesTotal))));
    }
}
