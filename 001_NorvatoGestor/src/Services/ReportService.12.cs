using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed partial class ReportService
{
	public async Task<ReportData> GetSuppliersReportAsync(ReportQuery query, CancellationToken cancellationToken = default)
	{
		var subtitle = CreatePeriodLabel(query);
		var filters = new List<string>();
		if (!string.IsNullOrWhiteSpace(query.Search))
		{
			filters.Add("Busca: \"" + query.Search.Trim() + "\"");
		}

		// The search matches trade name, legal name, document and phone, and only suppliers are
		// filtered, not their purchases.
		var suppliers = _databaseService.Suppliers
			.AsNoTracking()
			.AsQueryable();
		if (!string.IsNullOrWhiteSpace(query.Search))
		{
			string term = query.Search.Trim();
			suppliers = suppliers.Where((Supplier item) =>
				item.TradeName.Contains(term)
				|| item.LegalName.Contains(term)
				|| item.Document.Contains(term)
				|| item.Phone.Contains(term));
		}

		var rows = await suppliers
			.OrderByDescending((Supplier item) => item.TradeName)
			.Select((Supplier item) => new
			{
				item.TradeName,
				item.LegalName,
				item.Document,
				item.Phone,
				item.IsActive,
				PurchaseCount = item.Purchases.Count(),
				PurchaseTotal = item.Purchases.Sum((Purchase purchase) => (decimal?)purchase.Total) ?? 0m
			})
			.ToArrayAsync(cancellationToken)
			.ConfigureAwait(false);

		var rowValues = rows
			.Select((item) => new[]
			{
				item.TradeName == string.Empty ? item.LegalName : item.TradeName,
				item.LegalName,
				item.Document,
				item.Phone,
				item.IsActive ? "Ativo" : "Inativo",
				item.PurchaseCount.ToString(Culture),
				FormatMoney(item.PurchaseTotal)
			})
			.ToArray();

		return Build(
			"Fornecedores",
			subtitle,
			filters,
			["Fornecedor", "Razão social", "Documento", "Telefone", "Situação", "Compras", "Total comprado"],
			[ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Center, ReportColumnAlignment.Center, ReportColumnAlignment.Right],
			rowValues,
			[
				("Fornecedores", rows.Length.ToString(Culture)),
				("Ativos", rows.Count((item) => item.IsActive).ToString(Culture)),
				("Total comprado", FormatMoney(rows.Sum((item) => item.PurchaseTotal)))
			]);
	}

	public async Task<ReportData> GetTopProductsReportAsync(ReportQuery query, CancellationToken cancellationToken = default)
	{
		var subtitle = CreatePeriodLabel(query);
		var filters = new List<string>();
		if (!string.IsNullOrWhiteSpace(query.Search))
		{
			filters.Add("Busca: \"" + query.Search.Trim() + "\"");
		}
		filters.Add($"Quantidade exibida: {Math.Clamp(query.TopCount <= 0 ? 20 : query.TopCount, 1, 500)}");

		// Zero or negative means the default of 20; any count is then held to 1..500, so 0 gives
		// 20, 900 gives 500 and 3 stays 3. The filter label above repeats the same rule and must
		// change with it.
		var top = Math.Clamp(query.TopCount <= 0 ? 20 : query.TopCount, 1, 500);
		// Only sales from CompletedSales are counted. Items are grouped by product name and
		// variant code, so the same product sold under two names shows as two rows. Ties on
		// quantity are broken by the higher total.
		var rows = await CompletedSales(query)
			.SelectMany((Sale item) => item.Items)
			.GroupBy((SaleItem item) => new
			{
				item.ProductName,
				item.VariantCode
			})
			.Select((group) => new
			{
				group.Key.ProductName,
				group.Key.VariantCode,
				Quantity = group.Sum((item) => item.Quantity),
				Total = group.Sum((item) => item.Total)
			})
			.OrderByDescending((item) => item.Quantity)
			.ThenByDescending((item) => item.Total)
			.Take(top)
			.ToArrayAsync(cancellationToken)
			.ConfigureAwait(false);

		var rowValues = rows
			.Select((item) => new[]
			{
				item.ProductName,
				item.VariantCode,
				item.Quantity.ToString(Culture),
				FormatMoney(item.Total),
				FormatMoney(item.Quantity == 0 ? 0m : item.Total / item.Quantity)
			})
			.ToArray();

		return Build(
			"Produtos mais vendidos",
			subtitle,
			filters,
			["Produto", "Variação", "Quantidade", "Total vendido", "Ticket médio"],
			[ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Center, ReportColumnAlignment.Right, ReportColumnAlignment.Right],
			rowValues,
			[
				("Produtos", rowValues.Length.ToString(Culture)),
				("Itens", rows.Sum((item) => item.Quantity).ToString(Culture)),
				("Total", FormatMoney(rows.Sum((item) => item.Total)))
			]);
	}
}
