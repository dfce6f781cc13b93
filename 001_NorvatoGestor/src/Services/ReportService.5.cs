using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.ApplicationServices;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed partial class ReportService
{
    private const string SaleStatus = "COMPLETED";

    public async Task<ReportData> GetStockReportDataAsync(
        ReportQuery query,
        string subtitle,
        List<string> filters,
        CancellationToken cancellationToken = default)
    {
        // Variant price wins when set; a null variant SalePrice falls back to the product's price,
        // so stock sale value is never computed from a missing price.
        var rows = await BuildStockQuery(query.Search)
            .OrderBy(item => item.Product.Name)
            .ThenBy(item => item.VariantCode)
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
                item.SalePrice != null ? item.SalePrice.Value : item.Product.SalePrice))
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        // Row values are stock times unit price, e.g. 4 units at cost 12.50 give 50.00; the footer
        // totals add these same products.
        var lines = rows.Select(item => new[]
        {
            item.ProductName,
            item.InternalCode,
            item.VariantCode,
            VariantText(item.SizeName, item.ColorName),
            item.Barcode ?? string.Empty,
            item.StockQuantity.ToString(Culture),
            item.MinimumStock.ToString(Culture),
            FormatMoney(item.CostPrice * item.StockQuantity),
            FormatMoney(item.SalePrice * item.StockQuantity)
        }).ToArray();

        // Headers and alignments must stay in the same order and count as each line's cells, nine
        // here.
        return Build(
            "Estoque atual",
            subtitle,
            filters,
            new[]
            {
                "Produto", "Código interno", "Variação", "Tam./Cor", "Código de barras", "Saldo",
                "Mínimo", "Valor de custo", "Valor de venda"
            },
            new[]
            {
                ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Left,
                ReportColumnAlignment.Center, ReportColumnAlignment.Left, ReportColumnAlignment.Center,
                ReportColumnAlignment.Center, ReportColumnAlignment.Right, ReportColumnAlignment.Right
            },
            lines,
            ("Variações", rows.Length.ToString(Culture)),
            ("Unidades", rows.Sum(item => item.StockQuantity).ToString(Culture)),
            ("Valor de custo", FormatMoney(rows.Sum(item => item.CostPrice * item.StockQuantity))),
            ("Valor de venda", FormatMoney(rows.Sum(item => item.SalePrice * item.StockQuantity))));
    }

    public async Task<ReportData> GetCustomerReportDataAsync(
        ReportQuery query,
        string subtitle,
        List<string> filters,
        CancellationToken cancellationToken = default)
    {
        var customersQuery = _context.Customers.AsNoTracking().AsQueryable();
        // A null, empty or whitespace search applies no filter, so every customer is listed.
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            // The search term is trimmed once and matched by substring against name, document,
            // phone and email; any one match keeps the customer.
            var term = query.Search.Trim();
            customersQuery = customersQuery.Where(item =>
                item.Name.Contains(term) ||
                item.Document.Contains(term) ||
                item.Phone.Contains(term) ||
                item.Email.Contains(term));
        }

        // Customers are listed by name in descending order, unlike the stock report, which sorts
        // ascending.
        var rows = await customersQuery
            .OrderByDescending(item => item.Name)
            .Select(item => new
            {
                item.Name,
                item.Document,
                item.Phone,
                item.Email,
                item.IsActive,
                SaleCount = _context.Sales.Count(sale => sale.CustomerId == item.Id && sale.Status == SaleStatus),
                SaleTotal = _context.Sales
                    .Where(sale => sale.CustomerId == item.Id && sale.Status == SaleStatus)
                    .Sum(sale => (decimal?)sale.Total) ?? 0m
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        var lines = rows.Select(item => new[]
        {
            item.Name,
            item.Document,
            item.Phone,
            item.Email,
            item.IsActive ? "Ativo" : "Inativo",
            item.SaleCount.ToString(Culture),
            FormatMoney(item.SaleTotal)
        }).ToArray();

        return Build(
            "Clientes",
            subtitle,
            filters,
            new[] { "Cliente", "Documento", "Telefone", "E-mail", "Situação", "Compras", "Total gasto" },
            new[]
            {
                ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Left,
                ReportColumnAlignment.Left, ReportColumnAlignment.Center, ReportColumnAlignment.Center,
                ReportColumnAlignment.Right
            },
            lines,
            ("Clientes", rows.Length.ToString(Culture)),
            ("Ativos", rows.Count(item => item.IsActive).ToString(Culture)),
            ("Total gasto", FormatMoney(rows.Sum(item => item.SaleTotal))));
    }

    public async Task<ReportData> GetCashEntryReportDataAsync(
        ReportQuery query,
        string? entryType,
        string subtitle,
        List<string> filters,
        CancellationToken cancellationToken = default)
    {
        var entriesQuery = CashEntriesQuery(query);
        // A null or blank entryType keeps both payable and receivable entries, and the title then
        // reads "Contas a pagar e receber"; otherwise the type text itself becomes the title.
        if (!string.IsNullOrWhiteSpace(entryType))
        {
            entriesQuery = entriesQuery.Where(item => item.EntryType == entryType);
        }

        // Ordering by type and then entry date groups payables and receivables together, each in
        // chronological order.
        var entries = await entriesQuery
            .OrderBy(item => item.EntryType)
            .ThenBy(item => item.EntryDate)
            .Select(item => new
            {
                item.EntryType,
                item.Description,
                item.Origin,
                item.Category,
                item.PaymentMethod,
                item.EntryDate,
                item.DueDate,
                item.Amount,
                item.PaidAmount,
                item.Status,
                item.Reference
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        // The balance column shows the open amount from CalculateRemaining on Amount and
        // PaidAmount, not the original amount.
        var lines = entries.Select(item => new[]
        {
            item.EntryType,
            item.Description,
            item.Origin,
            item.Category,
            item.PaymentMethod,
            item.EntryDate.ToString("dd/MM/yyyy"),
            item.DueDate.ToString("dd/MM/yyyy"),
            FormatMoney(CalculateRemaining(item.Amount, item.PaidAmount)),
            item.Status,
            item.Reference
        }).ToArray();

        return Build(
            string.IsNullOrWhiteSpace(entryType) ? "Contas a pagar e receber" : entryType,
            subtitle,
            filters,
            new[]
            {
                "Tipo", "Descrição", "Origem", "Categoria", "Pagamento", "Lançamento",
                "Vencimento", "Saldo", "Status", "Referência"
            },
            new[]
            {
                ReportColumnAlignment.Center, ReportColumnAlignment.Left, ReportColumnAlignment.Left,
                ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Center,
                ReportColumnAlignment.Center, ReportColumnAlignment.Right, ReportColumnAlignment.Center,
                ReportColumnAlignment.Left
            },
            lines,
            ("Lançamentos", entries.Length.ToString(Culture)),
            ("Recebimentos", FormatMoney(entries.Where(item => item.EntryType == EntryType.Receivable)
                .Sum(item => CalculateRemaining(item.Amount, item.PaidAmount)))),
            ("Pagamentos", FormatMoney(entries.Where(item => item.EntryType == EntryType.Payable)
                .Sum(item => CalculateRemaining(item.Amount, item.PaidAmount)))));
    }
}
