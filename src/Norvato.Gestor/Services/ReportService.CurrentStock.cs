/*
 * Builds the "Estoque atual" report by querying stock variants that match the search text, ordered
 * by product name and then variant code. The rows are loaded once and formatted into nine text
 * cells each. They are then handed to Build with matching headers, column alignments and four
 * summary totals.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed partial class ReportService
{
    /// <summary>
    /// The subtitle and filter descriptions are passed through to Build unchanged.
    /// </summary>
    private async Task<ReportData> CurrentStockAsync(
        ReportQuery query,
        string subtitle,
        List<string> filters,
        CancellationToken cancellationToken)
    {
        // A variant's own sale price wins over the product's when set, and a missing size or color
        // becomes an empty name. The result is materialized into an array because it is enumerated
        // again for the totals.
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

        // Both money columns are stock value, unit price times quantity, so a cost of 12.50 with 4
        // units shows 50.00.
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

        // The nine headers, nine alignments and nine cells per line must stay in the same order.
        // The totals count variants, sum units and sum both values over every row.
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
}
