/*
 * Builds tabular reports (sales, products sold, orders per cashier, cash-fund movements and till
 * closings) from database queries. GenerateAsync normalizes the query, derives the subtitle and
 * filter list once, and passes them to one report method chosen by type. Each report method runs
 * one database query that projects or aggregates rows, materializes them, sorts them in memory,
 * formats each row as strings, and hands headers, column alignments, rows and footer totals to
 * Build. The sales, product and cashier reports start from CompletedSales(query); the shift and
 * till reports filter closed CashClosings by the query's date range.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed partial class ReportService
{
    /// <summary>
    /// Entry point for every report type. Unknown enum values throw ArgumentOutOfRangeException
    /// instead of returning an empty report.
    /// </summary>
    public async Task<ReportData> GenerateAsync(ReportType type, ReportQuery query, CancellationToken cancellationToken = default)
    {
        // Normalization happens before BuildSubtitle and BuildFilters, so the printed subtitle and
        // filters describe the same query that feeds the data.
        query = query.Normalized();
        var subtitle = BuildSubtitle(query);
        var filters = BuildFilters(query);

        return type switch
        {
            ReportType.Sales => await SalesReportAsync(query, subtitle, filters, cancellationToken),
            ReportType.Products => await ProductsReportAsync(query, subtitle, filters, cancellationToken),
            ReportType.Cashier => await CashierReportAsync(query, subtitle, filters, cancellationToken),
            ReportType.Shift => await ShiftReportAsync(query, subtitle, filters, cancellationToken),
            ReportType.Tills => await TillsReportAsync(query, subtitle, filters, cancellationToken),
            ReportType.PaymentMethods => await PaymentMethodsReportAsync(query, subtitle, filters, cancellationToken),
            _ => throw new ArgumentOutOfRangeException(nameof(type)),
        };
    }

    /// <summary>
    /// One row per sale, with a footer giving the sale count, the summed Lines and the summed
    /// Total.
    /// </summary>
    private async Task<ReportData> SalesReportAsync(ReportQuery query, string? subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        // Only the seven displayed fields are fetched. The ordering by completion time, then by
        // Number, runs in memory after ToArrayAsync, not in the database.
        var rows = (await CompletedSales(query)
            .AsNoTracking()
            .Select(item => new
            {
                item.CompletedAtUtc,
                item.Number,
                item.SaleAttendantName,
                item.PosIdentifier,
                item.PaymentName,
                item.Total,
                item.Lines,
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false))
            .OrderBy(item => item.CompletedAtUtc)
            .ThenBy(item => item.Number)
            .ToArray();
        // Null PosIdentifier or PaymentName is shown as "-" so every cell holds text.
        var data = rows.Select(item => new[]
        {
            FormatDateTime(item.CompletedAtUtc),
            item.Number,
            item.SaleAttendantName,
            item.PosIdentifier ?? "-",
            item.PaymentName ?? "-",
            item.Lines.ToString(Culture),
            FormatMoney(item.Total),
        }).ToArray();

        var report = Build("Relatório de Vendas", subtitle, filters,
            new[] { "Data", "Comanda", "Atendente", "PDV", "Pagamento", "Itens", "Total" },
            new[] { ReportColumnAlignment.Left, ReportColumnAlignment.Center, ReportColumnAlignment.Left, ReportColumnAlignment.Center, ReportColumnAlignment.Left, ReportColumnAlignment.Center, ReportColumnAlignment.Right },
            data,
            ("Vendas", rows.Length.ToString(Culture)),
            ("Itens", rows.Sum(item => item.Lines).ToString(Culture)),
            ("Total", FormatMoney(rows.Sum(item => item.Total))));

        return report;
    }

    /// <summary>
    /// Sale items are grouped by product name plus variant code, so each variant of a product gets
    /// its own row.
    /// </summary>
    private async Task<ReportData> ProductsReportAsync(ReportQuery query, string? subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        // Composed onto the CompletedSales query without materializing, so the grouping and sums
        // below run in the database.
        var items = CompletedSales(query).SelectMany(item => item.Items);
        var rows = (await items
            .GroupBy(item => new { item.ProductName, item.VariantCode })
            .Select(group => new
            {
                group.Key.ProductName,
                group.Key.VariantCode,
                Quantity = group.Sum(item => item.Quantity),
                Lines = group.Count(),
                Total = group.Sum(item => item.Total),
                Discount = group.Sum(item => item.Discount),
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false))
            .OrderByDescending(item => item.Quantity)
            .ToArray();
        var data = rows.Select(item => new[]
        {
            item.ProductName,
            item.VariantCode,
            item.Quantity.ToString(Culture),
            item.Lines.ToString(Culture),
            FormatMoney(item.Discount),
            FormatMoney(item.Total),
        }).ToArray();

        // The "Itens" footer sums Quantity, not Lines. In the example above it adds 4, not 2.
        var report = Build("Produtos vendidos", subtitle, filters,
            new[] { "Produto", "Variação", "Quantidade", "Vendas", "Descontos", "Total" },
            new[] { ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Center, ReportColumnAlignment.Center, ReportColumnAlignment.Right, ReportColumnAlignment.Right },
            data,
            ("Produtos", rows.Length.ToString(Culture)),
            ("Itens", rows.Sum(item => item.Quantity).ToString(Culture)),
            ("Total", FormatMoney(rows.Sum(item => item.Total))));

        return report;
    }

    /// <summary>
    /// Groups completed sales by the attendant name and ClosedBy pair. The same attendant closed by
    /// two different people therefore yields two rows.
    /// </summary>
    private async Task<ReportData> CashierReportAsync(ReportQuery query, string? subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        // Grouping and sums run in the database. The ordering runs in memory because it uses
        // StringComparer.CurrentCultureIgnoreCase: highest Total first, then attendant name, then
        // ClosedBy, compared without case.
        var rows = (await CompletedSales(query)
            .AsNoTracking()
            .GroupBy(item => new { item.SaleAttendantName, item.ClosedBy })
            .Select(group => new
            {
                SaleAttendant = group.Key.SaleAttendantName,
                ClosedBy = group.Key.ClosedBy,
                Comandas = group.Count(),
                Total = group.Sum(item => item.Total),
                ItemVendas = group.Sum(item => item.Lines),
                Discount = group.Sum(item => item.DiscountTotal),
                Surcharge = group.Sum(item => item.SurchargeTotal),
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false))
            .OrderByDescending(item => item.Total)
            .ThenBy(item => item.SaleAttendant, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.ClosedBy, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        var data = rows.Select(item => new[]
        {
            item.SaleAttendant,
            item.ClosedBy,
            item.Comandas.ToString(Culture),
            item.ItemVendas.ToString(Culture),
            FormatMoney(item.Discount),
            FormatMoney(item.Surcharge),
            FormatMoney(item.Total),
        }).ToArray();

        // The "Caixas" footer counts attendant/closer rows, and "Comandas" sums the per-row sale
        // counts.
        var report = Build("Pedidos por caixa", subtitle, filters,
            new[] { "Caixa", "Fechado por", "Comandas", "Itens", "Descontos", "Serviço", "Total" },
            new[] { ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Center, ReportColumnAlignment.Center, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Right },
            data,
            ("Caixas", rows.Length.ToString(Culture)),
            ("Comandas", rows.Sum(item => item.Comandas).ToString(Culture)),
            ("Total", FormatMoney(rows.Sum(item => item.Total))));

        return report;
    }

    /// <summary>
    /// Lists closed cash closings, newest closing first, with their cash-fund ("Step"),
    /// contribution and withdrawal operation totals.
    /// </summary>
    private async Task<ReportData> ShiftReportAsync(ReportQuery query, string? subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        // FromDate is inclusive from midnight of its day. ToDate covers its whole day, because the
        // bound is the next midnight, exclusive. A ToDate at 15:00 on some day still admits
        // closings up to 23:59 that day.
        var rows = (await db.CashClosings
            .AsNoTracking()
            .Where(item => item.IsClosed
                && (!query.FromDate.HasValue || item.ClosedAtUtc >= query.FromDate.Value.Date)
                && (!query.ToDate.HasValue || item.ClosedAtUtc < query.ToDate.Value.Date.AddDays(1)))
            .Select(item => new
            {
                item.ClosedAtUtc,
                item.OpenedAtUtc,
                OpenedBy = item.OpenedBy.Name,
                ClosedBy = item.ClosedBy != null ? item.ClosedBy.Name : item.OpenedBy.Name,
                Step = db.CashOperations
                    .Where(operation => operation.CashClosingId == item.Id && operation.Kind == "Step")
                    .Sum(operation => (decimal?)operation.Amount) ?? 0,
                Contributions = db.CashOperations
                    .Where(operation => operation.CashClosingId == item.Id && operation.Kind == "Contribution")
                    .Sum(operation => (decimal?)operation.Amount) ?? 0,
                Withdrawals = db.CashOperations
                    .Where(operation => operation.CashClosingId == item.Id && operation.Kind == "Withdrawal")
                    .Sum(operation => (decimal?)operation.Amount) ?? 0,
                Observation = item.Remarks,
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false))
            .OrderByDescending(item => item.ClosedAtUtc)
            .ToArray();
        // Blank or whitespace-only remarks are shown as "-".
        var data = rows.Select(item => new[]
        {
            FormatDateTime(item.ClosedAtUtc),
            FormatDateTime(item.OpenedAtUtc),
            item.OpenedBy,
            item.ClosedBy,
            FormatMoney(item.Step),
            FormatMoney(item.Contributions),
            FormatMoney(item.Withdrawals),
            string.IsNullOrWhiteSpace(item.Observation) ? "-" : item.Observation,
        }).ToArray();

        var report = Build("Gestão de fundos", subtitle, filters,
            new[] { "Fechamento", "Abertura", "Operador abertura", "Operador fechamento", "Fundo de caixa", "Aportes", "Retiradas", "Observações" },
            new[] { ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Left },
            data,
            ("Fechamentos", rows.Length.ToString(Culture)),
            ("Fundo de caixa", FormatMoney(rows.Sum(item => item.Step))),
            ("Aportes", FormatMoney(rows.Sum(item => item.Contributions))),
            ("Retiradas", FormatMoney(rows.Sum(item => item.Withdrawals))));

        return report;
    }

    /// <summary>
    /// One row per closed till in the same date window as the shift report. Sales totals come from
    /// COMPLETED sales linked to the closing, and the cash figures come from their cash-kind
    /// payments.
    /// </summary>
    private async Task<ReportData> TillsReportAsync(ReportQuery query, string? subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        var rows = (await db.CashClosings
            .AsNoTracking()
            .Where(item => item.IsClosed
                && (!query.FromDate.HasValue || item.ClosedAtUtc >= query.FromDate.Value.Date)
                && (!query.ToDate.HasValue || item.ClosedAtUtc < query.ToDate.Value.Date.AddDays(1)))
            .Select(item => new
            {
                item.Id,
                item.ClosedAtUtc,
                item.OpenedAtUtc,
                CashierName = item.OpenedBy.Name,
                Device = item.OpenedFromDevice != null ? item.OpenedFromDevice.Name : "-",
                Step = item.OpeningStepAmount,
                TotalSales = db.Sales
                    .Where(sale => sale.CashClosing.Id == item.Id && sale.Status == "COMPLETED")
                    .Sum(sale => (decimal?)sale.Total) ?? 0,
                Cash = db.SalePayments
                    .Where(payment => payment.Sale.CashClosing.Id == item.Id
                        && payment.Sale.Status == "COMPLETED"
                        && payment.PosPaymentMethod.Kind == "Cash")
                    .Sum(payment => (decimal?)payment.Amount) ?? 0,
                Other = (db.Sales
                    .Where(sale => sale.CashClosing.Id == item.Id && sale.Status == "COMPLETED")
                    .Sum(sale => (decimal?)sale.Total) ?? 0)
                    - (db.SalePayments
                        .Where(payment => payment.Sale.CashClosing.Id == item.Id
                            && payment.Sale.Status == "COMPLETED"
                            && payment.PosPaymentMethod.Kind == "Cash")
                        .Sum(payment => (decimal?)payment.Amount) ?? 0),
                Tendered = db.SalePayments
                    .Where(payment => payment.Sale.CashClosing.Id == item.Id
                        && payment.Sale.Status == "COMPLETED"
                        && payment.PosPaymentMethod.Kind == "Cash")
                    .Sum(payment => (decimal?)payment.TenderedAmount) ?? 0,
                Contributions = db.CashOperations
                    .Where(operation => operation.CashClosingId == item.Id && operation.Kind == "Contribution")
                    .Sum(operation => (decimal?)operation.Amount) ?? 0,
                Withdrawals = db.CashOperations
                    .Where(operation => operation.CashClosingId == item.Id && operation.Kind == "Withdrawal")
                    .Sum(operation => (decimal?)operation.Amount) ?? 0,
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false))
            .OrderByDescending(item => item.ClosedAtUtc)
            .ToArray();
        // The "Troco" column is derived as Tendered minus Cash. With 100 tendered against a cash
        // Amount of 50, the change shown is 50 and "Recebido" shows 100.
        var data = rows.Select(item => new[]
        {
            FormatDateTime(item.OpenedAtUtc),
            FormatDateTime(item.ClosedAtUtc),
            item.CashierName,
            item.Device,
            FormatMoney(item.Step),
            FormatMoney(item.TotalSales),
            FormatMoney(item.Cash),
            FormatMoney(item.Other),
            FormatMoney(item.Tendered - item.Cash),
            FormatMoney(item.Tendered),
            FormatMoney(item.Contributions),
            FormatMoney(item.Withdrawals),
        }).ToArray();

        // The footer totals cover the till count, the cash funds, the sales and the amounts
        // tendered. Change, contributions and withdrawals have no footer total.
        var report = Build("Fechamento de caixas", subtitle, filters,
            new[] { "Abertura", "Fechamento", "Caixa", "PDV", "Fundo", "Total vendido", "Espécie", "Outros", "Troco", "Recebido", "Aportes", "Retiradas" },
            new[] { ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Right },
            data,
            ("Caixas", rows.Length.ToString(Culture)),
            ("Fundos", FormatMoney(rows.Sum(item => item.Step))),
            ("Vendas", FormatMoney(rows.Sum(item => item.TotalSales))),
            ("Recebido", FormatMoney(rows.Sum(item => item.Tendered))));

        return report;
    }
}
