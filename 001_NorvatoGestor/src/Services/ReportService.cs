using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed class ReportService
{
    private static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    private readonly AppDbContext _context;
    private readonly SettingsService _settingsService;

    public ReportService(AppDbContext context, SettingsService settingsService)
    {
        _context = context;
        _settingsService = settingsService;
    }

    public async Task<ReportResult> GenerateAsync(ReportQuery query, CancellationToken cancellationToken = default)
    {
        // The subtitle is loaded first because every report builder needs it, even when the report
        // kind turns out to be unknown.
        var subtitle = await GetSubtitleAsync(cancellationToken).ConfigureAwait(false);
        var periodText = BuildPeriodText(query);
        var filters = new List<string>();
        if (periodText.Length > 0)
        {
            filters.Add(periodText);
        }

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            filters.Add("Busca: " + query.Search.Trim());
        }

        // The query.Kind keys must match the values the caller sends exactly. An unknown key gives
        // null and ends in a failure result, not an exception.
        var data = query.Kind switch
        {
            "SALES_BY_PERIOD" => await SalesByPeriodAsync(query, subtitle, filters, cancellationToken).ConfigureAwait(false),
            "SALES_BY_SELLER" => await SalesBySellerAsync(query, subtitle, filters, cancellationToken).ConfigureAwait(false),
            "PRODUCTS_SOLD" => await ProductsSoldAsync(query, subtitle, filters, cancellationToken).ConfigureAwait(false),
            "TOP_PRODUCTS" => await TopProductsAsync(query, subtitle, filters, cancellationToken).ConfigureAwait(false),
            "IDLE_PRODUCTS" => await IdleProductsAsync(query, subtitle, filters, cancellationToken).ConfigureAwait(false),
            "CURRENT_STOCK" => await CurrentStockAsync(query, subtitle, filters, cancellationToken).ConfigureAwait(false),
            "LOW_STOCK" => await LowStockAsync(subtitle, filters, cancellationToken).ConfigureAwait(false),
            "STOCK_MOVEMENTS" => await StockMovementsAsync(query, subtitle, filters, cancellationToken).ConfigureAwait(false),
            "INVENTORY" => await InventoryAsync(query, subtitle, filters, cancellationToken).ConfigureAwait(false),
            "PURCHASES" => await PurchasesAsync(query, subtitle, filters, cancellationToken).ConfigureAwait(false),
            "CUSTOMERS" => await CustomersAsync(query, subtitle, filters, cancellationToken).ConfigureAwait(false),
            "SUPPLIERS" => await SuppliersAsync(query, subtitle, filters, cancellationToken).ConfigureAwait(false),
            "FINANCIAL" => await FinancialAsync(query, null, subtitle, filters, cancellationToken).ConfigureAwait(false),
            "PAYABLES" => await FinancialAsync(query, "PAYABLE", subtitle, filters, cancellationToken).ConfigureAwait(false),
            "RECEIVABLES" => await FinancialAsync(query, "RECEIVABLE", subtitle, filters, cancellationToken).ConfigureAwait(false),
            "CASH_SESSIONS" => await CashSessionsAsync(query, subtitle, filters, cancellationToken).ConfigureAwait(false),
            "CASH_MOVEMENTS" => await CashMovementsAsync(query, subtitle, filters, cancellationToken).ConfigureAwait(false),
            "PAYMENT_METHODS" => await PaymentMethodsAsync(query, subtitle, filters, cancellationToken).ConfigureAwait(false),
            _ => null
        };

        if (data is null)
        {
            return new ReportResult(false, "Relatório não reconhecido.", null, null);
        }

        // The row list is returned both inside the report data and on its own.
        return new ReportResult(true, $"{data.Rows.Count} registro(s) encontrado(s).", data, data.Rows);
    }

    public IReadOnlyList<string> GetStockMovementTypeOptions()
    {
        return new[]
        {
            "Todas as movimentações",
            "ENTRY",
            "EXIT",
            "ADJUSTMENT",
            "INVENTORY",
            "EXCHANGE_IN",
            "EXCHANGE_OUT"
        };
    }

    public string FormatMoney(decimal value)
    {
        return value.ToString("C2", Culture);
    }

    private async Task<string> GetSubtitleAsync(CancellationToken cancellationToken)
    {
        var settings = await _settingsService.GetCompanySettingsAsync(cancellationToken).ConfigureAwait(false);
        // Prefers the trade name, then the legal name, and finally a fixed app name when both are
        // blank.
        if (!string.IsNullOrWhiteSpace(settings.TradeName))
        {
            return settings.TradeName;
        }

        return string.IsNullOrWhiteSpace(settings.LegalName) ? "Norvato | Gestor" : settings.LegalName;
    }

    private static ReportData Build(
        string title,
        string subtitle,
        List<string> filters,
        string[] columns,
        ReportColumnAlignment[] alignments,
        IReadOnlyList<string[]> rows,
        params (string Label, string Value)[] totals)
    {
        return new ReportData
        {
            Title = title,
            Subtitle = subtitle,
            Filters = filters.Count == 0 ? "Sem filtros" : string.Join(" • ", filters),
            Warning = "NÃO É DOCUMENTO FISCAL",
            Columns = columns,
            Alignments = alignments,
            Rows = rows,
            Totals = totals
        };
    }

    private static string BuildPeriodText(ReportQuery query)
    {
        if (query.FromDate.HasValue && query.ToDate.HasValue)
        {
            return $"Período: {query.FromDate:dd/MM/yyyy} até {query.ToDate:dd/MM/yyyy}";
        }

        if (query.FromDate.HasValue)
        {
            return $"Período: a partir de {query.FromDate:dd/MM/yyyy}";
        }

        return query.ToDate.HasValue ? $"Período: até {query.ToDate:dd/MM/yyyy}" : string.Empty;
    }

    /// <summary>
    /// Base query shared by most sales reports: only COMPLETED sales, filtered by the period and by
    /// sale number, seller, customer, or product name or code.
    /// </summary>
    private IQueryable<Sale> CompletedSales(ReportQuery query)
    {
        var result = _context.Sales
            .AsNoTracking()
            .Where(item => item.Status == "COMPLETED");

        if (query.FromDate.HasValue)
        {
            var from = query.FromDate.Value.Date;
            // Only the date part is used. The bounds are local dates compared against UTC
            // timestamps, so sales near midnight can land on the neighbouring day.
            result = result.Where(item => item.CompletedAtUtc >= from);
        }

        if (query.ToDate.HasValue)
        {
            // The to date becomes the start of the next day and is compared with <, so every sale
            // completed on that day is included. Example: ToDate 10/05 14:30 becomes 11/05 00:00.
            var to = query.ToDate.Value.Date.AddDays(1);
            result = result.Where(item => item.CompletedAtUtc < to);
        }

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var term = query.Search.Trim();
            // A sale matches when any one of its items matches, but every item of that sale is
            // still counted in the per-item reports built on this query.
            result = result.Where(item =>
                (item.SaleNumber != null && item.SaleNumber.Contains(term)) ||
                item.SellerName.Contains(term) ||
                (item.Customer != null && item.Customer.Name.Contains(term)) ||
                item.Items.Any(saleItem => saleItem.ProductName.Contains(term) || saleItem.VariantCode.Contains(term)));
        }

        return result;
    }

    private async Task<ReportData> SalesByPeriodAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        var sales = await CompletedSales(query)
            .OrderBy(item => item.CompletedAtUtc)
            .Select(item => new
            {
                item.SaleNumber,
                item.CompletedAtUtc,
                CustomerName = item.Customer == null ? string.Empty : item.Customer.Name,
                item.SellerName,
                item.Discount,
                item.Total,
                ItemCount = item.Items.Sum(saleItem => saleItem.Quantity)
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var rows = sales.Select(item => new[]
        {
            item.SaleNumber ?? string.Empty,
            item.CompletedAtUtc?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? string.Empty,
            string.IsNullOrWhiteSpace(item.CustomerName) ? "Consumidor" : item.CustomerName,
            item.SellerName,
            item.ItemCount.ToString(Culture),
            FormatMoney(item.Discount),
            FormatMoney(item.Total)
        }).ToList();
        // The Vendas total counts distinct sale numbers, while the row list holds one line per
        // sale.
        var total = sales.Sum(item => item.Total);
        return Build("Relatório de vendas realizadas por período", subtitle, filters, new[] { "Venda", "Data", "Cliente", "Vendedor", "Itens", "Desconto", "Total" }, new[] { ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.End, ReportColumnAlignment.End, ReportColumnAlignment.End }, rows, ("Vendas", sales.Select(item => item.SaleNumber).Distinct().Count().ToString(Culture)), ("Itens vendidos", sales.Sum(item => item.ItemCount).ToString(Culture)), ("Total vendido", FormatMoney(total)));
    }

    private async Task<ReportData> SalesBySellerAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        var rows = await CompletedSales(query)
            .GroupBy(item => item.SellerName)
            .Select(group => new
            {
                SellerName = group.Key,
                SaleCount = group.Select(item => item.SaleNumber).Distinct().Count(),
                Items = group.Sum(item => item.Items.Sum(saleItem => (int?)saleItem.Quantity)) ?? 0,
                Discount = group.Sum(item => (decimal?)item.Discount) ?? 0m,
                Total = group.Sum(item => (decimal?)item.Total) ?? 0m
            })
            .OrderByDescending(item => item.Total)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var result = rows.Select(item => new[]
        {
            string.IsNullOrWhiteSpace(item.SellerName) ? "Não informado" : item.SellerName,
            item.SaleCount.ToString(Culture),
            item.Items.ToString(Culture),
            FormatMoney(item.Discount),
            FormatMoney(item.Total),
            FormatMoney(item.SaleCount == 0 ? 0 : item.Total / item.SaleCount)
        }).ToList();
        return Build("Relatório de vendas por vendedor", subtitle, filters, new[] { "Vendedor", "Vendas", "Itens", "Desconto", "Total", "Ticket médio" }, new[] { ReportColumnAlignment.Start, ReportColumnAlignment.End, ReportColumnAlignment.End, ReportColumnAlignment.End, ReportColumnAlignment.End, ReportColumnAlignment.End }, result, ("Vendas", rows.Sum(item => item.SaleCount).ToString(Culture)), ("Total", FormatMoney(rows.Sum(item => item.Total))));
    }

    private async Task<ReportData> ProductsSoldAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        var rows = await CompletedSales(query)
            .SelectMany(item => item.Items)
            .GroupBy(item => new { item.ProductName, item.VariantCode })
            .Select(group => new
            {
                group.Key.ProductName,
                group.Key.VariantCode,
                Quantity = group.Sum(item => (int?)item.Quantity) ?? 0,
                Lines = group.Count(),
                Discount = group.Sum(item => (decimal?)item.Discount) ?? 0m,
                Total = group.Sum(item => (decimal?)item.Total) ?? 0m
            })
            .OrderByDescending(item => item.Total)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var result = rows.Select(item => new[]
        {
            item.ProductName,
            item.VariantCode,
            item.Quantity.ToString(Culture),
            item.Lines.ToString(Culture),
            FormatMoney(item.Discount),
            FormatMoney(item.Total)
        }).ToList();
        return Build("Relatório de produtos vendidos", subtitle, filters, new[] { "Produto", "Código", "Quantidade", "Cupons", "Descontos", "Total" }, new[] { ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.End, ReportColumnAlignment.End, ReportColumnAlignment.End, ReportColumnAlignment.End }, result, ("Itens vendidos", rows.Sum(item => item.Quantity).ToString(Culture)), ("Total", FormatMoney(rows.Sum(item => item.Total))));
    }

    private async Task<ReportData> TopProductsAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        var rows = await CompletedSales(query)
            .SelectMany(item => item.Items)
            .GroupBy(item => new { item.ProductName, item.VariantCode })
            .Select(group => new
            {
                group.Key.ProductName,
                group.Key.VariantCode,
                Quantity = group.Sum(item => (int?)item.Quantity) ?? 0,
                Total = group.Sum(item => (decimal?)item.Total) ?? 0m
            })
            .OrderByDescending(item => item.Quantity)
            .ThenByDescending(item => item.Total)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var result = rows.Select(item => new[]
        {
            item.ProductName,
            item.VariantCode,
            item.Quantity.ToString(Culture),
            FormatMoney(item.Total),
            FormatMoney(item.Quantity == 0 ? 0 : item.Total / item.Quantity)
        }).ToList();
        return Build("Relatório de produtos mais vendidos", subtitle, filters, new[] { "Produto", "Código", "Quantidade", "Total", "Preço médio" }, new[] { ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.End, ReportColumnAlignment.End, ReportColumnAlignment.End }, result, ("Produtos", rows.Count.ToString(Culture)), ("Itens vendidos", rows.Sum(item => item.Quantity).ToString(Culture)), ("Total", FormatMoney(rows.Sum(item => item.Total))));
    }

    private async Task<ReportData> IdleProductsAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        // Defaults to the 30 days before today when no period is given, and ends just before
        // midnight at the end of the to date. Example: today 15/03 gives from 13/02 and to 16/03
        // 00:00, so sales on 15/03 count.
        var from = query.FromDate?.Date ?? DateTime.Today.AddDays(-30);
        var to = (query.ToDate?.Date ?? DateTime.Today).AddDays(1);
        // CompletedSales already applies the same period when FromDate or ToDate is set, so the
        // extra Where only narrows the search when the default 30 days is used. The search text
        // also filters this query, so a variant only counts as sold when its sale matches the
        // search.
        var soldVariants = await CompletedSales(query)
            .Where(sale => sale.CompletedAtUtc >= from && sale.CompletedAtUtc < to)
            .SelectMany(sale => sale.Items)
            .Where(item => item.ProductVariantId != null)
            .Select(item => item.ProductVariantId!)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Variants with no ProductVariantId are dropped above, so sales lines without a variant
        // never hide a product from the idle list.
        var soldSet = new HashSet<string>(soldVariants);
        // Every product and all its variants are loaded into memory. The active flag and the
        // search are checked in C#, and there the search ignores case, unlike the database
        // searches in the other reports.
        var products = await _context.Products
            .AsNoTracking()
            .Include(item => item.Variants)
            .OrderBy(item => item.Name)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var result = new List<string[]>();
        foreach (var product in products)
        {
            // Inactive variants are left out, but the product's own IsActive is never checked
            // here, unlike the stock reports.
            var variants = product.Variants
                .Where(item => item.IsActive)
                .Where(item => string.IsNullOrWhiteSpace(query.Search) || product.Name.Contains(query.Search.Trim(), StringComparison.OrdinalIgnoreCase) || item.VariantCode.Contains(query.Search.Trim(), StringComparison.OrdinalIgnoreCase))
                .Where(item => !soldSet.Contains(item.Id))
                .ToList();
            foreach (var variant in variants)
            {
                result.Add(new[] { product.Name, variant.VariantCode, VariantText(variant.SizeName, variant.ColorName), variant.StockQuantity.ToString(Culture), FormatMoney(variant.SalePrice) });
            }
        }

        // The period total shows to minus one day, because to was moved to the start of the next
        // day for the exclusive bound.
        return Build("Relatório de itens sem venda", subtitle, filters, new[] { "Produto", "Código", "Variação", "Estoque", "Preço" }, new[] { ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.End, ReportColumnAlignment.End }, result, ("Itens", result.Count.ToString(Culture)), ("Período", query.FromDate.HasValue || query.ToDate.HasValue ? from.ToString("dd/MM/yyyy") + " até " + to.AddDays(-1).ToString("dd/MM/yyyy") : "Últimos 30 dias"));
    }

    private IQueryable<ProductVariant> BuildStockQuery(string? search)
    {
        var result = _context.ProductVariants.AsNoTracking().Where(item => item.IsActive && item.Product.IsActive);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            result = result.Where(item => item.Product.Name.Contains(term) || item.Product.InternalCode.Contains(term) || item.VariantCode.Contains(term) || (item.Barcode != null && item.Barcode.Contains(term)));
        }

        return result;
    }

    private static string VariantText(string? size, string? color)
    {
        if (string.IsNullOrWhiteSpace(size) && string.IsNullOrWhiteSpace(color))
        {
            return "-";
        }

        // Trimming the slash handles a missing side. Example: size M with no color gives "M", and
        // no size with color Azul gives "Azul".
        return (size + "/" + color).Trim('/');
    }

    private async Task<ReportData> CurrentStockAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        var rows = await BuildStockQuery(query.Search)
            .OrderBy(item => item.Product.Name)
            .ThenBy(item => item.VariantCode)
            .Select(item => new StockRow(item.Product.Name, item.Product.InternalCode, item.VariantCode, item.SizeName, item.ColorName, item.Barcode, item.StockQuantity, item.MinimumStock, item.CostPrice, item.SalePrice))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var result = rows.Select(item => new[]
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
        }).ToList();
        return Build("Relatório de estoque atual", subtitle, filters, new[] { "Produto", "Código", "Variação", "Tamanho/Cor", "Código de barras", "Estoque", "Mínimo", "Custo total", "Valor total" }, new[] { ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.End, ReportColumnAlignment.End, ReportColumnAlignment.End, ReportColumnAlignment.End }, result, ("Itens", rows.Count.ToString(Culture)), ("Quantidade", rows.Sum(item => item.StockQuantity).ToString(Culture)), ("Custo estimado", FormatMoney(rows.Sum(item => item.CostPrice * item.StockQuantity))), ("Venda estimada", FormatMoney(rows.Sum(item => item.SalePrice * item.StockQuantity))));
    }

    private async Task<ReportData> LowStockAsync(string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        var rows = await _context.ProductVariants
            .AsNoTracking()
            .Where(item => item.IsActive && item.Product.IsActive && item.StockQuantity < item.MinimumStock)
            .OrderBy(item => item.StockQuantity)
            .ThenBy(item => item.Product.Name)
            .Select(item => new StockRow(item.Product.Name, item.Product.InternalCode, item.VariantCode, item.SizeName, item.ColorName, item.Barcode, item.StockQuantity, item.MinimumStock, item.CostPrice, item.SalePrice))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var result = rows.Select(item => new[]
        {
            item.ProductName,
            item.InternalCode,
            item.VariantCode,
            VariantText(item.SizeName, item.ColorName),
            item.StockQuantity.ToString(Culture),
            item.MinimumStock.ToString(Culture),
            (item.MinimumStock - item.StockQuantity).ToString(Culture),
            FormatMoney(item.CostPrice * Math.Max(0, item.MinimumStock - item.StockQuantity))
        }).ToList();
        return Build("Relatório de itens abaixo do estoque mínimo", subtitle, filters, new[] { "Produto", "Código", "Variação", "Tamanho/Cor", "Estoque", "Mínimo", "Diferença", "Custo de reposição" }, new[] { ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.End, ReportColumnAlignment.End, ReportColumnAlignment.End, ReportColumnAlignment.End }, result, ("Itens", rows.Count.ToString(Culture)), ("Custo de reposição", FormatMoney(rows.Sum(item => item.CostPrice * Math.Max(0, item.MinimumStock - item.StockQuantity)))));
    }

    private async Task<ReportData> StockMovementsAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        var result = _context.StockMovements.AsNoTracking();
        // The first option in GetStockMovementTypeOptions means no type filter, so that exact text
        // must match the entry at the top of that list.
        if (!string.IsNullOrWhiteSpace(query.ReportType) && query.ReportType != "Todas as movimentações")
        {
            result = result.Where(item => item.MovementType == query.ReportType);
        }

        if (query.FromDate.HasValue)
        {
            var from = query.FromDate.Value.Date;
            result = result.Where(item => item.CreatedAtUtc >= from);
        }

        if (query.ToDate.HasValue)
        {
            var to = query.ToDate.Value.Date.AddDays(1);
            result = result.Where(item => item.CreatedAtUtc < to);
        }

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var term = query.Search.Trim();
            result = result.Where(item => item.ProductNameSnapshot.Contains(term) || item.ProductCodeSnapshot.Contains(term) || item.VariantCodeSnapshot.Contains(term) || item.UserName.Contains(term) || (item.DocumentReference != null && item.DocumentReference.Contains(term)));
        }

        var rows = await result
            .OrderByDescending(item => item.CreatedAtUtc)
            .Select(item => new { item.CreatedAtUtc, item.ProductNameSnapshot, item.ProductCodeSnapshot, item.VariantCodeSnapshot, item.MovementType, item.Quantity, item.StockBefore, item.StockAfter, item.UnitCost, item.DocumentReference, item.UserName })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var result2 = rows.Select(item => new[]
        {
            item.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
            item.ProductNameSnapshot,
            item.ProductCodeSnapshot,
            item.VariantCodeSnapshot,
            MovementTypeText(item.MovementType),
            item.Quantity.ToString(Culture),
            item.StockBefore.ToString(Culture),
            item.StockAfter.ToString(Culture),
            FormatMoney(item.UnitCost),
            item.DocumentReference ?? string.Empty,
            item.UserName
        }).ToList();
        // Entries and exits sum the raw Quantity of the rows that RawMovement classifies as each
        // kind, and rows of other types count in neither.
        return Build("Relatório de movimentações de estoque", subtitle, filters, new[] { "Data", "Produto", "Código", "Variação", "Tipo", "Qtd.", "Antes", "Depois", "Custo", "Documento", "Usuário" }, new[] { ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.End, ReportColumnAlignment.End, ReportColumnAlignment.End, ReportColumnAlignment.End, ReportColumnAlignment.Start, ReportColumnAlignment.Start }, result2, ("Movimentações", rows.Count.ToString(Culture)), ("Entradas", rows.Where(item => RawMovement.IsEntry(item.MovementType)).Sum(item => item.Quantity).ToString(Culture)), ("Saídas", rows.Where(item => RawMovement.IsExit(item.MovementType)).Sum(item => item.Quantity).ToString(Culture)));
    }

    private async Task<ReportData> InventoryAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        var result = _context.StockMovements.AsNoTracking().Where(item => item.MovementType == StockMovementKind.Inventory);
        if (query.FromDate.HasValue)
        {
            var from = query.FromDate.Value.Date;
            result = result.Where(item => item.CreatedAtUtc >= from);
        }

        if (query.ToDate.HasValue)
        {
            var to = query.ToDate.Value.Date.AddDays(1);
            result = result.Where(item => item.CreatedAtUtc < to);
        }

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var term = query.Search.Trim();
            result = result.Where(item => item.ProductNameSnapshot.Contains(term) || item.ProductCodeSnapshot.Contains(term) || item.VariantCodeSnapshot.Contains(term) || item.UserName.Contains(term) || (item.Reason != null && item.Reason.Contains(term)));
        }

        var rows = await result
            .OrderByDescending(item => item.CreatedAtUtc)
            .Select(item => new { item.CreatedAtUtc, item.ProductNameSnapshot, item.ProductCodeSnapshot, item.VariantCodeSnapshot, item.MovementType, item.Quantity, item.StockBefore, item.StockAfter, item.UnitCost, item.Reason, item.UserName })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var result2 = rows.Select(item => new[]
        {
            item.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
            item.ProductNameSnapshot,
            item.ProductCodeSnapshot,
            item.VariantCodeSnapshot,
            item.StockAfter.ToString(Culture),
            item.StockBefore.ToString(Culture),
            (item.StockAfter - item.StockBefore).ToString(Culture),
            item.Reason ?? string.Empty,
            item.UserName
        }).ToList();
        return Build("Relatório de inventário", subtitle, filters, new[] { "Data", "Produto", "Código", "Variação", "Contado", "Anterior", "Diferença", "Motivo", "Usuário" }, new[] { ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.End, ReportColumnAlignment.End, ReportColumnAlignment.End, ReportColumnAlignment.Start, ReportColumnAlignment.Start }, result2, ("Registros", rows.Count.ToString(Culture)), ("Alterações positivas", rows.Count(item => item.StockAfter > item.StockBefore).ToString(Culture)), ("Alterações negativas", rows.Count(item => item.StockAfter < item.StockBefore).ToString(Culture)));
    }

    private async Task<ReportData> PurchasesAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        var result = _context.Purchases.AsNoTracking().Where(item => item.Status != PurchaseStatus.Cancelled);
        if (query.FromDate.HasValue)
        {
            var from = query.FromDate.Value.Date;
            // A purchase that has been received is dated by its receipt, and otherwise by when it
            // was created. The same date is used for filtering, sorting and display.
            result = result.Where(item => (item.ReceivedAtUtc ?? item.CreatedAtUtc) >= from);
        }

        if (query.ToDate.HasValue)
        {
            var to = query.ToDate.Value.Date.AddDays(1);
            result = result.Where(item => (item.ReceivedAtUtc ?? item.CreatedAtUtc) < to);
        }

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var term = query.Search.Trim();
            result = result.Where(item => item.Number.Contains(term) || item.Supplier!.Name.Contains(term) || (item.DocumentReference != null && item.DocumentReference.Contains(term)) || item.Items.Any(purchaseItem => purchaseItem.ProductName.Contains(term) || purchaseItem.VariantCode.Contains(term)));
        }

        var rows = await result
            .OrderByDescending(item => item.ReceivedAtUtc ?? item.CreatedAtUtc)
            .Select(item => new { item.Number, Date = item.ReceivedAtUtc ?? item.CreatedAtUtc, Supplier = item.Supplier!.Name, item.DocumentReference, Items = item.Items.Sum(purchaseItem => (int?)purchaseItem.Quantity) ?? 0, item.Total })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var result2 = rows.Select(item => new[]
        {
            item.Number,
            item.Date.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
            item.Supplier,
            item.DocumentReference ?? string.Empty,
            item.Items.ToString(Culture),
            FormatMoney(item.Total)
        }).ToList();
        return Build("Relatório de compras", subtitle, filters, new[] { "Compra", "Data", "Fornecedor", "Documento", "Itens", "Total" }, new[] { ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.End, ReportColumnAlignment.End }, result2, ("Compras", rows.Count.ToString(Culture)), ("Total", FormatMoney(rows.Sum(item => item.Total))));
    }

    private async Task<ReportData> CustomersAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        // Sales are matched to customers through the same period and search as the sales reports,
        // so the sales search text also narrows the totals, separately from the customer list
        // filter.
        var salesInfo = await CompletedSales(query)
            .Where(sale => sale.CustomerId != null)
            .GroupBy(sale => new { sale.CustomerId, sale.Customer!.Name })
            .Select(group => new
            {
                group.Key.CustomerId,
                SaleCount = group.Select(sale => sale.SaleNumber).Distinct().Count(),
                Total = group.Sum(sale => (decimal?)sale.Total) ?? 0m
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // ToDictionary throws on a repeated key. The grouping includes the customer name along
        // with the id, so each id must map to a single name.
        var info = salesInfo.ToDictionary(item => item.CustomerId!, item => item);
        var result = await _context.Customers
            .AsNoTracking()
            .Where(item => string.IsNullOrWhiteSpace(query.Search) || item.Name.Contains(query.Search.Trim()) || (item.Document != null && item.Document.Contains(query.Search.Trim())) || (item.Email != null && item.Email.Contains(query.Search.Trim())))
            .OrderBy(item => item.Name)
            .Select(item => new { CustomerId = item.Id, item.Name, item.Document, item.Phone, item.Email, item.IsActive, SaleCount = 0, SaleTotal = 0m })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var rows = result.Select(item =>
        {
            // When the lookup fails, sales stays null and the ?? operators below give zero.
            info.TryGetValue(item.CustomerId, out var sales);
            return new
            {
                item.Name,
                Document = item.Document ?? string.Empty,
                Phone = item.Phone ?? string.Empty,
                Email = item.Email ?? string.Empty,
                item.IsActive,
                SaleCount = sales?.SaleCount ?? 0,
                SaleTotal = sales?.Total ?? 0m
            };
        }).ToList();

        return Build("Relatório de clientes", subtitle, filters, new[] { "Cliente", "Documento", "Telefone", "E-mail", "Status", "Vendas", "Total" }, new[] { ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.End, ReportColumnAlignment.End }, rows.Select(item => new[]
        {
            item.Name,
            item.Document,
            item.Phone,
            item.Email,
            item.IsActive ? "Ativo" : "Inativo",
            item.SaleCount.ToString(Culture),
            FormatMoney(item.SaleTotal)
        }).ToList(), ("Clientes", rows.Count.ToString(Culture)), ("Total comprado", FormatMoney(rows.Sum(item => item.SaleTotal))));
    }

    private async Task<ReportData> SuppliersAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        var purchaseInfo = await _context.Purchases
            .AsNoTracking()
            .Where(purchase => purchase.Status != PurchaseStatus.Cancelled)
            .Where(purchase => purchase.SupplierId != null)
            .GroupBy(purchase => new { purchase.SupplierId, purchase.Supplier!.Name })
            .Select(group => new
            {
                group.Key.SupplierId,
                PurchaseCount = group.Count(),
                Total = group.Sum(purchase => (decimal?)purchase.Total) ?? 0m
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Counts and totals include every purchase that is not cancelled, whatever the period,
        // because no date filter is applied to this query.
        var info = purchaseInfo.ToDictionary(item => item.SupplierId!, item => item);
        var suppliers = await _context.Suppliers
            .AsNoTracking()
            .Where(item => string.IsNullOrWhiteSpace(query.Search) || item.Name.Contains(query.Search.Trim()) || (item.TradeName != null && item.TradeName.Contains(query.Search.Trim())) || (item.Document != null && item.Document.Contains(query.Search.Trim())))
            .OrderBy(item => item.Name)
            .Select(item => new { SupplierId = item.Id, item.Name, item.TradeName, item.Document, item.Phone, item.IsActive, PurchaseCount = 0, PurchaseTotal = 0m })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var rows = suppliers.Select(item =>
        {
            info.TryGetValue(item.SupplierId, out var purchases);
            return new
            {
                LegalName = item.Name,
                TradeName = item.TradeName ?? string.Empty,
                Document = item.Document ?? string.Empty,
                Phone = item.Phone ?? string.Empty,
                item.IsActive,
                PurchaseCount = purchases?.PurchaseCount ?? 0,
                PurchaseTotal = purchases?.Total ?? 0m
            };
        }).ToList();

        return Build("Relatório de fornecedores", subtitle, filters, new[] { "Fornecedor", "Razão social", "Documento", "Telefone", "Status", "Compras", "Total" }, new[] { ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.End, ReportColumnAlignment.End }, rows.Select(item => new[]
        {
            item.TradeName == string.Empty ? item.LegalName : item.TradeName,
            item.LegalName,
            item.Document,
            item.Phone,
            item.IsActive ? "Ativo" : "Inativo",
            item.PurchaseCount.ToString(Culture),
            FormatMoney(item.PurchaseTotal)
        }).ToList(), ("Fornecedores", rows.Count.ToString(Culture)), ("Total em compras", FormatMoney(rows.Sum(item => item.PurchaseTotal))));
    }

    private async Task<ReportData> FinancialAsync(ReportQuery query, string? entryType, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        var result = _context.FinancialEntries.AsNoTracking().Where(item => item.Status != FinancialEntryStatus.Cancelled);
        if (!string.IsNullOrWhiteSpace(entryType))
        {
            result = result.Where(item => item.EntryType == entryType);
        }

        // Paid and Overdue can both be set. Together they exclude each other, and the report comes
        // out empty.
        if (query.Paid)
        {
            result = result.Where(item => item.Status == FinancialEntryStatus.Paid);
        }

        if (query.Overdue)
        {
            var today = DateTime.Today;
            // One tick after midnight today lets entries due exactly at today 00:00 count as
            // overdue, while entries due later today do not.
            var overdueLimit = today.AddTicks(1);
            result = result.Where(item => item.Status != FinancialEntryStatus.Paid && item.DueDateUtc < overdueLimit);
        }

        if (query.FromDate.HasValue)
        {
            var from = query.FromDate.Value.Date;
            result = result.Where(item => item.DueDateUtc >= from);
        }

        if (query.ToDate.HasValue)
        {
            var to = query.ToDate.Value.Date.AddDays(1);
            result = result.Where(item => item.DueDateUtc < to);
        }

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var term = query.Search.Trim();
            result = result.Where(item => item.Description.Contains(term) || (item.Customer != null && item.Customer.Name.Contains(term)) || (item.Supplier != null && item.Supplier.Name.Contains(term)) || (item.Sale != null && item.Sale.SaleNumber != null && item.Sale.SaleNumber.Contains(term)));
        }

        var rows = await result
            .OrderBy(item => item.DueDateUtc)
            .Select(item => new { item.Description, Person = item.Customer != null ? item.Customer.Name : item.Supplier != null ? item.Supplier.Name : string.Empty, item.DueDateUtc, item.OriginalAmount, AmountPaid = item.AmountPaid < item.OriginalAmount ? item.AmountPaid : item.OriginalAmount, Balance = item.OriginalAmount - item.AmountPaid, item.Status })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var result2 = rows.Select(item => new[]
        {
            item.Description,
            item.Person,
            item.DueDateUtc.ToLocalTime().ToString("dd/MM/yyyy"),
            FormatMoney(item.OriginalAmount),
            FormatMoney(item.AmountPaid),
            FormatMoney(item.Balance),
            FinancialEntryStatus.ToDisplayText(item.Status)
        }).ToList();
        return Build("Relatório financeiro", subtitle, filters, new[] { "Descrição", "Cliente/Fornecedor", "Vencimento", "Valor", "Pago", "Saldo", "Status" }, new[] { ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.End, ReportColumnAlignment.End, ReportColumnAlignment.End, ReportColumnAlignment.Start }, result2, ("Lançamentos", rows.Count.ToString(Culture)), ("Valor", FormatMoney(rows.Sum(item => item.OriginalAmount))), ("Saldo", FormatMoney(rows.Sum(item => item.Balance))));
    }

    private async Task<ReportData> CashSessionsAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        var result = _context.CashSessions.AsNoTracking();
        if (query.FromDate.HasValue)
        {
            var from = query.FromDate.Value.Date;
            result = result.Where(item => item.OpenedAtUtc >= from);
        }

        if (query.ToDate.HasValue)
        {
            var to = query.ToDate.Value.Date.AddDays(1);
            result = result.Where(item => item.OpenedAtUtc < to);
        }

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var term = query.Search.Trim();
            result = result.Where(item => item.OpenedByName.Contains(term) || (item.ClosedByName != null && item.ClosedByName.Contains(term)));
        }

        var rows = await result
            .OrderByDescending(item => item.OpenedAtUtc)
            .Select(item => new { item.OpenedAtUtc, item.ClosedAtUtc, item.OpenedByName, item.OpeningAmount, item.TotalSales, item.ClosingAmount, Status = item.ClosedAtUtc == null ? "Aberto" : "Fechado" })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var result2 = rows.Select(item => new[]
        {
            item.OpenedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
            item.ClosedAtUtc?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? string.Empty,
            item.OpenedByName,
            FormatMoney(item.OpeningAmount),
            FormatMoney(item.TotalSales),
            FormatMoney(item.ClosingAmount),
            item.Status
        }).ToList();
        return Build("Relatório de fechamentos de caixa", subtitle, filters, new[] { "Abertura", "Fechamento", "Operador", "Abertura", "Vendas", "Fechamento", "Status" }, new[] { ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.End, ReportColumnAlignment.End, ReportColumnAlignment.End, ReportColumnAlignment.Start }, result2, ("Sessões", rows.Count.ToString(Culture)), ("Vendas", FormatMoney(rows.Sum(item => item.TotalSales))));
    }

    private async Task<ReportData> CashMovementsAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        var result = _context.CashMovements.AsNoTracking();
        if (query.FromDate.HasValue)
        {
            var from = query.FromDate.Value.Date;
            result = result.Where(item => item.CreatedAtUtc >= from);
        }

        if (query.ToDate.HasValue)
        {
            var to = query.ToDate.Value.Date.AddDays(1);
            result = result.Where(item => item.CreatedAtUtc < to);
        }

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var term = query.Search.Trim();
            result = result.Where(item => item.UserName.Contains(term) || (item.Reason != null && item.Reason.Contains(term)) || (item.SaleNumberSnapshot != null && item.SaleNumberSnapshot.Contains(term)));
        }

        var rows = await result
            .OrderByDescending(item => item.CreatedAtUtc)
            .Select(item => new { item.CreatedAtUtc, item.MovementType, item.Amount, item.PaymentMethodCode, item.Reason, item.UserName })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var result2 = rows.Select(item => new[]
        {
            item.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
            CashMovementText(item.MovementType),
            RawCashMovement.IsInbound(item.MovementType) ? FormatMoney(item.Amount) : string.Empty,
            RawCashMovement.IsOutbound(item.MovementType) ? FormatMoney(item.Amount) : string.Empty,
            item.PaymentMethodCode ?? string.Empty,
            item.Reason ?? string.Empty,
            item.UserName
        }).ToList();
        return Build("Relatório de movimentações de caixa", subtitle, filters, new[] { "Data", "Tipo", "Entrada", "Saída", "Pagamento", "Motivo", "Usuário" }, new[] { ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.End, ReportColumnAlignment.End, ReportColumnAlignment.Start, ReportColumnAlignment.Start, ReportColumnAlignment.Start }, result2, ("Movimentações", rows.Count.ToString(Culture)), ("Entradas", FormatMoney(rows.Where(item => RawCashMovement.IsInbound(item.MovementType)).Sum(item => item.Amount))), ("Saídas", FormatMoney(rows.Where(item => RawCashMovement.IsOutbound(item.MovementType)).Sum(item => item.Amount))));
    }

    private async Task<ReportData> PaymentMethodsAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        var salesQuery = CompletedSales(query);
        var rows = await _context.SalePayments
            .AsNoTracking()
            .Where(payment => salesQuery.Any(sale => sale.Id == payment.SaleId))
            .GroupBy(payment => payment.PaymentMethodName)
            .Select(group => new
            {
                Method = group.Key,
                Count = group.Count(),
                Total = group.Sum(item => item.Amount - item.ChangeAmount)
            })
            .OrderByDescending(item => item.Total)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // The share uses the sum of the sale totals, so the percentages add up to 100% only when
        // the net payments equal those totals.
        var totalSales = await salesQuery.SumAsync(item => (decimal?)item.Total, cancellationToken).ConfigureAwait(false) ?? 0m;
        var result = rows.Select(item => new[]
        {
            item.Method,
            item.Count.ToString(Culture),
            FormatMoney(item.Total),
            totalSales == 0 ? "0,00%" : (item.Total / totalSales).ToString("P2", Culture)
        }).ToList();
        return Build("Relatório de formas de pagamento", subtitle, filters, new[] { "Forma", "Ocorrências", "Total", "Participação" }, new[] { ReportColumnAlignment.Start, ReportColumnAlignment.End, ReportColumnAlignment.End, ReportColumnAlignment.End }, result, ("Formas", rows.Count.ToString(Culture)), ("Total", FormatMoney(totalSales)));
    }

    /// <summary>
    /// Unknown types are shown as their raw code, so new codes still appear.
    /// </summary>
    private static string MovementTypeText(string type)
    {
        return type switch
        {
            "ENTRY" => "Entrada",
            "EXIT" => "Saída",
            "ADJUSTMENT" => "Ajuste",
            "INVENTORY" => "Inventário",
            "EXCHANGE_IN" => "Entrada por troca",
            "EXCHANGE_OUT" => "Saída por troca",
            _ => type
        };
    }

    private static string CashMovementText(string type)
    {
        return type switch
        {
            "OPENING" => "Abertura",
            "SALE" => "Venda",
            "WITHDRAWAL" => "Sangria",
            "SUPPLY" => "Suprimento",
            "EXCHANGE_CHARGE" => "Cobrança de troca",
            "EXCHANGE_REFUND" => "Reembolso de troca",
            _ => type
        };
    }

    /// <summary>
    /// Shared row shape for the current stock and low stock reports, projected directly inside the
    /// query.
    /// </summary>
    private sealed record StockRow(
        string ProductName,
        string InternalCode,
        string VariantCode,
        string? SizeName,
        string? ColorName,
        string? Barcode,
        int StockQuantity,
        int MinimumStock,
        decimal CostPrice,
        decimal SalePrice);
}
