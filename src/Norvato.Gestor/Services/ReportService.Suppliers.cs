/*
 * Builds the supplier report by filtering suppliers on status and optional search text in the
 * database. It then projects each supplier's purchase count and total, formats them as text rows,
 * and passes them to Build with headers, alignments and three summary figures.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed partial class ReportService
{
	private async Task<ReportData> SuppliersAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
	{
		// "ACTIVE" keeps only active suppliers, "INACTIVE" keeps only inactive ones, and any other
		// value keeps all suppliers.
		var suppliers = _context.Suppliers
			.AsNoTracking()
			.Where(item => query.SupplierStatus != "ACTIVE" || item.IsActive)
			.Where(item => query.SupplierStatus != "INACTIVE" || !item.IsActive);
		if (!string.IsNullOrWhiteSpace(query.Search))
		{
			string term = query.Search.Trim();
			// Names are stored upper-cased, so they are matched against the upper-cased term.
			string upperTerm = TextNormalizer.ToUpperName(term);
			// Document and phone are matched against the trimmed term as typed, not the
			// upper-cased one.
			suppliers = suppliers.Where(item =>
				item.TradeName.Contains(upperTerm)
				|| item.LegalName.Contains(upperTerm)
				|| item.Document.Contains(term)
				|| item.Phone.Contains(term));
		}

		// Count and sum run inside the query, and the nullable cast makes a supplier with no
		// purchases total 0.
		var rows = await suppliers
			.OrderBy(item => item.TradeName)
			.Select(item => new
			{
				item.TradeName,
				item.LegalName,
				item.Document,
				item.Phone,
				item.IsActive,
				PurchaseCount = item.Purchases.Count(),
				PurchaseTotal = item.Purchases.Sum(purchase => (decimal?)purchase.Total) ?? 0m
			})
			.ToArrayAsync(cancellationToken)
			.ConfigureAwait(false);

		// An empty trade name is shown as the legal name.
		var rowValues = rows
			.Select(item => new[]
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

		// Summary figures come from the filtered rows, so they match the listed suppliers.
		return Build(
			"Fornecedores",
			subtitle,
			filters,
			["Fornecedor", "Razão social", "Documento", "Telefone", "Situação", "Compras", "Total comprado"],
			[ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Center, ReportColumnAlignment.Center, ReportColumnAlignment.Right],
			rowValues,
			[
				("Fornecedores", rows.Length.ToString(Culture)),
				("Ativos", rows.Count(item => item.IsActive).ToString(Culture)),
				("Total comprado", FormatMoney(rows.Sum(item => item.PurchaseTotal)))
			]);
	}
}
