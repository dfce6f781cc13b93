/*
 * Turns a ReportQuery into printable tabular report data read through Entity Framework Core
 * without change tracking. GenerateAsync loads the company subtitle, writes the period and search
 * into a shared filters list, then sends the query by its Kind key to one builder; builders may
 * append their own filter lines before they call Build. Each builder filters and projects rows in
 * the database, formats them in memory with the pt-BR culture, and hands headers, alignments, rows
 * and footer totals to Build. Dates are picked as local calendar days and turned into UTC bounds
 * by StartUtc and EndUtc, since stored timestamps are UTC. Customer and supplier sheets take a
 * separate path through SheetAsync.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed partial class ReportService
{
    /// <summary>
    /// Every count and money value in the reports is formatted with this culture, so separators
    /// follow Brazilian use, e.g. 1234.5 as money reads R$ 1.234,50.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
    private readonly AppDbContext _context;
    private readonly SettingsService _settingsService;

    /// <summary>
    /// Only stores the dependencies; no query runs until a report method is called, and every
    /// builder shares this one context.
    /// </summary>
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
        // Empty when neither date is set, so a report with no period gets no period entry.
        var periodText = BuildPeriodText(query);
        // The order of entries here is the order on the report: period first, then search, then
        // any line a builder adds, such as the idle days or the top count.
        var filters = new List<string>();
        if (periodText.Length > 0)
        {
            filters.Add(periodText);
        }

        // The trimmed text shown here is the same trimmed term the builders search with, so the
        // label matches the filter applied.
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
            // Data and rows are both null on this path, so callers must check the success flag
            // before reading them.
            return new ReportResult(false, "Relatório não reconhecido.", null, null);
        }

        // The row list is returned both inside the report data and on its own.
        return new ReportResult(true, $"{data.Rows.Count} registro(s) encontrado(s).", data, data.Rows);
    }

    /// <summary>
    /// One customer's sheet (field and value rows) with the count and total of completed sales.
    /// </summary>
    public async Task<ReportResult> CustomerSheetAsync(Guid customerId, CancellationToken cancellationToken = default)
    {
        // Read without tracking, since the sheet only displays the record.
        var item = await _context.Customers.AsNoTracking().FirstOrDefaultAsync(customer => customer.Id == customerId, cancellationToken).ConfigureAwait(false);
        if (item is null)
        {
            // Returns before any sales query runs, using the two-argument result with no data.
            return new ReportResult(false, "Cliente não encontrado.");
        }

        // Only completed sales count, and reading the totals as one list lets the count and the
        // sum come from the same rows; a customer with no such sales shows 0 and zero money.
        var totals = await _context.Sales.AsNoTracking()
            .Where(sale => sale.CustomerId == customerId && sale.Status == "COMPLETED")
            .Select(sale => sale.Total)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // The customer name is the sheet's heading line, and the registration date is shown in
        // local time as day, month and year.
        return await SheetAsync("Ficha do cliente", item.Name,
            [("Nome", item.Name), ("Nome fantasia", item.TradeName), ("Documento", item.Document), ("Inscrição estadual", item.StateRegistration), ("Telefone", item.Phone), ("WhatsApp", item.WhatsApp), ("E-mail", item.Email), ("Endereço", item.Address), ("Observações", item.Observations), ("Situação", item.IsActive ? "Ativo" : "Inativo"), ("Cadastrado em", item.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy", Culture))],
            [("Compras", totals.Count.ToString(Culture)), ("Total comprado", FormatMoney(totals.Sum()))], cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// One supplier's sheet (field and value rows) with the count and total of its purchases.
    /// </summary>
    public async Task<ReportResult> SupplierSheetAsync(Guid supplierId, CancellationToken cancellationToken = default)
    {
        var item = await _context.Suppliers.AsNoTracking().FirstOrDefaultAsync(supplier => supplier.Id == supplierId, cancellationToken).ConfigureAwait(false);
        if (item is null)
        {
            // Returns before the purchase totals are queried.
            return new ReportResult(false, "Fornecedor não encontrado.");
        }

        // Unlike the customer sheet, no status filter is applied here, so every purchase linked to
        // the supplier is counted and summed.
        var totals = await _context.Purchases.AsNoTracking()
            .Where(purchase => purchase.SupplierId == supplierId)
            .Select(purchase => purchase.Total)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // The heading uses the trade name unless it is blank or whitespace, in which case the
        // legal name is shown.
        return await SheetAsync("Ficha do fornecedor", string.IsNullOrWhiteSpace(item.TradeName) ? item.LegalName : item.TradeName,
            [("Razão social", item.LegalName), ("Nome fantasia", item.TradeName), ("Documento", item.Document), ("Inscrição estadual", item.StateRegistration), ("Telefone", item.Phone), ("WhatsApp", item.WhatsApp), ("E-mail", item.Email), ("Endereço", item.Address), ("Observações", item.Observations), ("Situação", item.IsActive ? "Ativo" : "Inativo"), ("Cadastrado em", item.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy", Culture))],
            [("Compras", totals.Count.ToString(Culture)), ("Total comprado", FormatMoney(totals.Sum()))], cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The name is passed as the only filter entry, so the filter line shows that name instead of
    /// the no-filter text.
    /// </summary>
    private async Task<ReportResult> SheetAsync(string title, string name, (string Label, string Value)[] fields, (string Label, string Value)[] summary, CancellationToken cancellationToken)
    {
        var subtitle = await GetSubtitleAsync(cancellationToken).ConfigureAwait(false);
        // Each field pair becomes one two-column row, and the summary pairs become the footer
        // totals.
        var data = Build(title, subtitle, [name], ["Campo", "Valor"], [ReportColumnAlignment.Left, ReportColumnAlignment.Left], fields.Select(field => new[] { field.Label, field.Value }).ToList(), summary);
        return new ReportResult(true, "Ficha gerada.", data, data.Rows);
    }

    /// <summary>
    /// After the first display label, the entries are the raw movement codes, the same ones
    /// MovementTypeText translates for the report rows.
    /// </summary>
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

    /// <summary>
    /// Always two decimals with the pt-BR currency symbol, e.g. 40 becomes R$ 40,00.
    /// </summary>
    public string FormatMoney(decimal value)
    {
        return value.ToString("C2", Culture);
    }

    /// <summary>
    /// Called once per report or sheet, so the company settings are read again on each generation.
    /// </summary>
    private async Task<string> GetSubtitleAsync(CancellationToken cancellationToken)
    {
        // Settings are read through SettingsService rather than the context, so the subtitle
        // follows whatever that service returns.
        var settings = await _settingsService.GetCompanySettingsAsync(cancellationToken).ConfigureAwait(false);
        // Prefers the trade name, then the legal name, and finally a fixed app name when both are
        // blank.
        if (!string.IsNullOrWhiteSpace(settings.TradeName))
        {
            return settings.TradeName;
        }

        return string.IsNullOrWhiteSpace(settings.LegalName) ? "Norvato | Gestor" : settings.LegalName;
    }

    /// <summary>
    /// Headers, alignments and each row are passed through unchanged, so every builder must keep
    /// them the same length and in the same column order. The params summary lets builders list
    /// total pairs inline or pass an array. Filters are joined with a bullet separator, e.g. a
    /// period and a search become one line with both, and the fixed warning is set on every report.
    /// </summary>
    private static ReportData Build(
        string title,
        string subtitle,
        List<string> filters,
        string[] headers,
        ReportColumnAlignment[] alignments,
        IReadOnlyList<string[]> values,
        params (string Label, string Value)[] summary)
    {
        return new ReportData
        {
            Title = title,
            Subtitle = subtitle,
            Filters = filters.Count == 0 ? "Sem filtros" : string.Join(" • ", filters),
            Warning = "NÃO É DOCUMENTO FISCAL",
            Columns = headers,
            Alignments = alignments,
            Rows = values,
            Totals = summary
        };
    }

    /// <summary>
    /// Builds one of three phrasings depending on which bounds are set, and returns an empty string
    /// when neither is, which GenerateAsync uses to skip the entry.
    /// </summary>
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
        // Every report built on this query ignores sales in any other status, whatever the other
        // filters say.
        var result = _context.Sales
            .AsNoTracking()
            .Where(item => item.Status == "COMPLETED");

        if (query.FromDate.HasValue)
        {
            // The bound is computed once into a local, so the query compares against a fixed value
            // rather than calling the helper inside the expression.
            var from = StartUtc(query.FromDate.Value);
            result = result.Where(item => item.CompletedAtUtc >= from);
        }

        if (query.ToDate.HasValue)
        {
            // The to date becomes the start of the next day and is compared with <, so every sale
            // completed on that day is included. Example: ToDate 10/05 14:30 becomes 11/05 00:00.
            var to = EndUtc(query.ToDate.Value);
            // Strict less-than against the next midnight keeps the last day whole without needing
            // a 23:59:59 bound.
            result = result.Where(item => item.CompletedAtUtc < to);
        }

        // Blank or whitespace search means no search filter at all, matching the check in
        // GenerateAsync.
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

        // Still an unexecuted query; callers add their own ordering, grouping or projection before
        // it runs.
        return result;
    }

    /// <summary>
    /// The period is picked in local calendar days while the columns hold UTC: the start of the
    /// first day and the start of the day after the last one, as UTC instants.
    /// </summary>
    private static DateTime StartUtc(DateTime date) => date.Date.ToUniversalTime();

    /// <summary>
    /// Both helpers depend on ToUniversalTime treating a date of Local or Unspecified kind as local
    /// time; a date already of Utc kind keeps its value, so its midnight would be UTC midnight
    /// rather than local.
    /// </summary>
    private static DateTime EndUtc(DateTime date) => date.Date.AddDays(1).ToUniversalTime();

    /// <summary>
    /// Sales are listed oldest first, the reverse of the stock movement and purchase reports.
    /// </summary>
    private async Task<ReportData> SalesByPeriodAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        // Item count is the sum of line quantities per sale, so a sale with two lines of 3 and 2
        // units shows 5.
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
        // A missing completion time gives an empty date cell instead of failing, and a sale with
        // no customer name shows as Consumidor.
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
        // Itens vendidos sums the per-sale quantities, and Total vendido sums the same totals
        // shown in the rows.
        return Build("Relatório de vendas realizadas por período", subtitle, filters, new[] { "Venda", "Data", "Cliente", "Vendedor", "Itens", "Desconto", "Total" }, new[] { ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Right }, rows, ("Vendas", sales.Select(item => item.SaleNumber).Distinct().Count().ToString(Culture)), ("Itens vendidos", sales.Sum(item => item.ItemCount).ToString(Culture)), ("Total vendido", FormatMoney(total)));
    }

    /// <summary>
    /// Groups by the seller name text stored on each sale, so sales with the same name are merged
    /// into one row even if the person behind them differs.
    /// </summary>
    private async Task<ReportData> SalesBySellerAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        // The sums are cast to nullable and defaulted to zero so a group whose sales have no item
        // lines gives 0 instead of a null result from the database.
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

        // A blank seller name shows as Não informado, and the average ticket is total over sale
        // count, e.g. 300 over 4 sales gives 75; a zero count gives 0 instead of a division by
        // zero.
        var result = rows.Select(item => new[]
        {
            string.IsNullOrWhiteSpace(item.SellerName) ? "Não informado" : item.SellerName,
            item.SaleCount.ToString(Culture),
            item.Items.ToString(Culture),
            FormatMoney(item.Discount),
            FormatMoney(item.Total),
            FormatMoney(item.SaleCount == 0 ? 0 : item.Total / item.SaleCount)
        }).ToList();
        // The footer sale count adds the per-seller distinct counts, so a sale number appearing
        // under two seller names counts once in each.
        return Build("Relatório de vendas por vendedor", subtitle, filters, new[] { "Vendedor", "Vendas", "Itens", "Desconto", "Total", "Ticket médio" }, new[] { ReportColumnAlignment.Left, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Right }, result, ("Vendas", rows.Sum(item => item.SaleCount).ToString(Culture)), ("Total", FormatMoney(rows.Sum(item => item.Total))));
    }

    /// <summary>
    /// Item lines from all matching sales are grouped by product name and variant code as stored on
    /// the line, so a product whose name changed between sales appears as two rows.
    /// </summary>
    private async Task<ReportData> ProductsSoldAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        // Lines counts item lines, not sales, so one sale with two lines of the same variant adds
        // 2 to that row.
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

        // Rows are already ordered by total, highest first, so this only formats them.
        var result = rows.Select(item => new[]
        {
            item.ProductName,
            item.VariantCode,
            item.Quantity.ToString(Culture),
            item.Lines.ToString(Culture),
            FormatMoney(item.Discount),
            FormatMoney(item.Total)
        }).ToList();
        // Footer totals cover every grouped row, matching the table.
        return Build("Relatório de produtos vendidos", subtitle, filters, new[] { "Produto", "Código", "Quantidade", "Cupons", "Descontos", "Total" }, new[] { ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Right }, result, ("Itens vendidos", rows.Sum(item => item.Quantity).ToString(Culture)), ("Total", FormatMoney(rows.Sum(item => item.Total))));
    }

    private async Task<ReportData> TopProductsAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        // Zero or negative means the default of 20; any count is then held to 1..500.
        var top = Math.Clamp(query.TopCount <= 0 ? 20 : query.TopCount, 1, 500);
        // The filter line shows the count after clamping, so a request for 1000 is reported as
        // 500.
        filters.Add($"Quantidade exibida: {top}");
        // Ranking is by quantity, with total breaking ties, and Take runs in the query after the
        // ordering so only the top rows are read.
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
            .Take(top)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Average price is total over quantity, e.g. 150 over 3 units gives 50; zero quantity
        // gives 0.
        var result = rows.Select(item => new[]
        {
            item.ProductName,
            item.VariantCode,
            item.Quantity.ToString(Culture),
            FormatMoney(item.Total),
            FormatMoney(item.Quantity == 0 ? 0 : item.Total / item.Quantity)
        }).ToList();
        // The footer covers only the rows kept by the top limit, not all sales in the period.
        return Build("Relatório de produtos mais vendidos", subtitle, filters, new[] { "Produto", "Código", "Quantidade", "Total", "Preço médio" }, new[] { ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Right }, result, ("Produtos", rows.Count.ToString(Culture)), ("Itens vendidos", rows.Sum(item => item.Quantity).ToString(Culture)), ("Total", FormatMoney(rows.Sum(item => item.Total))));
    }

    /// <summary>
    /// Only active variants of active products are kept, and a non-blank search matches the product
    /// name, internal code, variant code or barcode, with a null barcode skipped.
    /// </summary>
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
        // Both parts blank, null or whitespace give a single dash so the cell is never empty.
        if (string.IsNullOrWhiteSpace(size) && string.IsNullOrWhiteSpace(color))
        {
            return "-";
        }

        // Trimming the slash handles a missing side. Example: size M with no color gives "M", and
        // no size with color Azul gives "Azul".
        return (size + "/" + color).Trim('/');
    }

    /// <summary>
    /// Two queries are joined in memory: sales totals per customer, then the customer list, so a
    /// customer with no matching sales still appears with zeros.
    /// </summary>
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
        var info = salesInfo.ToDictionary(item => item.CustomerId!.Value, item => item);
        // The status filter keeps only active customers for ACTIVE, only inactive ones for
        // INACTIVE, and everyone for any other value including null. The zero SaleCount and
        // SaleTotal in the projection are placeholders; the real figures come from the lookup
        // below.
        var result = await _context.Customers
            .AsNoTracking()
            .Where(item => string.IsNullOrWhiteSpace(query.Search) || item.Name.Contains(TextNormalizer.ToUpperName(query.Search.Trim())) || (item.Document != null && item.Document.Contains(query.Search.Trim())) || (item.Email != null && item.Email.Contains(query.Search.Trim())))
            .Where(item => query.CustomerStatus != "ACTIVE" || item.IsActive)
            .Where(item => query.CustomerStatus != "INACTIVE" || !item.IsActive)
            .OrderBy(item => item.Name)
            .Select(item => new { CustomerId = item.Id, item.Name, item.Document, item.Phone, item.Email, item.IsActive, SaleCount = 0, SaleTotal = 0m })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Rows keep the alphabetical order of the customer query, and null contact fields become
        // empty strings.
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

        // The footer total adds each listed customer's total, so sales of customers filtered out
        // of the list are not included.
        return Build("Relatório de clientes", subtitle, filters, new[] { "Cliente", "Documento", "Telefone", "E-mail", "Status", "Vendas", "Total" }, new[] { ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Right, ReportColumnAlignment.Right }, rows.Select(item => new[]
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

    /// <summary>
    /// The search text is not applied here; only the period and the completed status narrow the
    /// payments.
    /// </summary>
    private async Task<ReportData> PaymentMethodsAsync(ReportQuery query, string subtitle, List<string> filters, CancellationToken cancellationToken)
    {
        // Payments are grouped by their own PaymentName, not by the linked method, so two methods
        // sharing a name merge into one row. Only payments of completed sales whose CompletedAtUtc
        // lies in the range count, and the upper bound is exclusive at the local midnight after ToDate.
        var rows = (await _context.SalePayments
            .AsNoTracking()
            .Include(item => item.PosPaymentMethod)
            .Where(item => item.Sale.Status == "COMPLETED")
            .Where(item => !query.FromDate.HasValue || item.Sale.CompletedAtUtc >= StartUtc(query.FromDate.Value))
            .Where(item => !query.ToDate.HasValue || item.Sale.CompletedAtUtc < EndUtc(query.ToDate.Value))
            .GroupBy(item => item.PaymentName)
            .Select(group => new
            {
                PaymentName = group.Key,
                Count = group.Count(),
                Amount = group.Sum(item => item.Amount),
                Tendered = group.Sum(item => item.TenderedAmount),
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false))
            .OrderByDescending(item => item.Amount)
            .ToArray();
        // The Troco column is Tendered minus Amount per payment name. It is zero where the
        // tendered figure equals the amount, and the footer sums the same difference across all
        // rows.
        var data = rows.Select(item => new[]
        {
            item.PaymentName,
            item.Count.ToString(Culture),
            FormatMoney(item.Amount),
            FormatMoney(item.Tendered),
            FormatMoney(item.Tendered - item.Amount),
        }).ToArray();

        // Troco in the footer is the sum of each row's difference, e.g. rows with 10 and 5 of
        // change give 15.
        var report = Build("Formas de pagamento", subtitle, filters,
            new[] { "Forma de pagamento", "Pagamentos", "Recebido", "Entregue", "Troco" },
            new[] { ReportColumnAlignment.Left, ReportColumnAlignment.Center, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Right },
            data,
            ("Formas utilizadas", rows.Length.ToString(Culture)),
            ("Pagamentos", rows.Sum(item => item.Count).ToString(Culture)),
            ("Recebido", FormatMoney(rows.Sum(item => item.Amount))),
            ("Troco", FormatMoney(rows.Sum(item => item.Tendered - item.Amount))));

        return report;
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
        // Unknown cash movement codes are shown as their raw code, as with stock movement types.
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
