/*
 * Builds one of eleven tabular reports from the database and returns it as a ReportData with
 * column headers, rows of preformatted strings, summary lines and filter captions. BuildAsync
 * opens a single AppDbContext, maps the query's type to a ReportTypes value and hands that context
 * to the matching private builder. Each builder follows the same path: a no-tracking EF Core query
 * filtered by the query's date range and optional ids, an in-memory projection of each row to a
 * string array, then totals computed over the fetched rows. Dates and numbers are formatted
 * through the partial class's shared helpers (StartUtc, EndUtc, FormatMoney, Culture, FilterList,
 * Company).
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Helpers;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed partial class ReportService
{
    /// <summary>
    /// Entry point for every report. The optional filters are used only by the cash-movements
    /// report; every other builder passes null to FilterList, so caller-supplied filter captions
    /// appear only on that report.
    /// </summary>
    public async Task<ReportData> BuildAsync(
        ReportQuery query,
        string subtitle,
        IReadOnlyCollection<string>? filters = null,
        CancellationToken cancellationToken = default)
    {
        // The context is disposed when BuildAsync returns. Each builder is awaited inside the
        // switch, so every query finishes while the context is still open.
        await using var db = new AppDbContext();
        // An unrecognised type falls to the switch's discard arm and throws
        // InvalidOperationException naming the original query.Type.
        var report = query.Type.ToReportType();

        // Only the cash-movements builder takes the extra filters argument. ToList copies the
        // read-only collection into the List<string> that builder expects, and a null collection
        // stays null.
        return report switch
        {
            ReportTypes.DailySales => await DailySalesAsync(db, query, subtitle, cancellationToken),
            ReportTypes.ProductStock => await ProductStockAsync(db, query, subtitle, cancellationToken),
            ReportTypes.LowStock => await LowStockAsync(db, query, subtitle, cancellationToken),
            ReportTypes.StockMovements => await StockMovementsAsync(db, query, subtitle, cancellationToken),
            ReportTypes.TopSellingProducts => await TopSellingProductsAsync(db, query, subtitle, cancellationToken),
            ReportTypes.Purchases => await PurchasesAsync(db, query, subtitle, cancellationToken),
            ReportTypes.InventoryValuation => await InventoryValuationAsync(db, query, subtitle, cancellationToken),
            ReportTypes.Accounts => await AccountsAsync(db, query, subtitle, cancellationToken),
            ReportTypes.CashSessions => await CashSessionsAsync(db, query, subtitle, cancellationToken),
            ReportTypes.CashMovements => await CashMovementsAsync(db, query, subtitle, filters?.ToList(), cancellationToken),
            ReportTypes.PaymentsByMethod => await PaymentsByMethodAsync(db, query, subtitle, cancellationToken),
            _ => throw new InvalidOperationException($"Tipo de relatório não suportado: {query.Type}.")
        };
    }

    /// <summary>
    /// Lists the sales created in the date range, one row per sale, with totals for revenue,
    /// discount and units sold.
    /// </summary>
    private async Task<ReportData> DailySalesAsync(
        AppDbContext db,
        ReportQuery query,
        string subtitle,
        CancellationToken cancellationToken)
    {
        // Both bounds are compared inclusively below, so a sale stamped exactly at the end value
        // is included.
        var start = StartUtc(query.From);
        var end = EndUtc(query.To);

        // The projection runs in the database. ItemCount sums the quantities of the sale's items
        // rather than counting item lines. A sale with no customer, or with a customer whose name
        // is empty, is labelled "Consumidor final".
        var rows = await db.Sales
            .AsNoTracking()
            .Where(x => x.CreatedAtUtc >= start && x.CreatedAtUtc <= end)
            .Select(x => new
            {
                x.CreatedAtUtc,
                x.Number,
                CustomerName = x.Customer != null && x.Customer.Name != "" ? x.Customer.Name : "Consumidor final",
                x.TerminalCode,
                x.PaymentNames,
                ItemCount = x.Items.Sum(i => i.Quantity),
                x.Discount,
                x.Total
            })
            .ToListAsync(cancellationToken);

        // The UTC creation time is converted to the machine's local time before formatting, so the
        // shown hour depends on the local time zone.
        var records = rows.Select(x => new[]
        {
            x.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
            x.Number,
            x.CustomerName,
            x.TerminalCode,
            x.PaymentNames,
            x.ItemCount.ToString(Culture),
            FormatMoney(x.Discount),
            FormatMoney(x.Total)
        }).ToList();

        // These totals cover every fetched sale. For example, two sales with totals 47.50 and
        // 12.00 give a "Total faturado" of 59.50.
        var totalItems = rows.Sum(x => x.ItemCount);
        var totalDiscount = rows.Sum(x => x.Discount);
        var total = rows.Sum(x => x.Total);

        return new ReportData
        {
            ReportTypeKey = ReportTypes.DailySales,
            Title = "Relatório de vendas por período",
            Subtitle = subtitle,
            CompanyName = Company,
            GeneratedAt = DateTime.Now,
            Filters = FilterList(null, $"Período: {query.From:dd/MM/yyyy} a {query.To:dd/MM/yyyy}"),
            ColumnHeadersValue = ["Data", "Venda", "Cliente", "Terminal", "Pagamentos", "Itens", "Desconto", "Total"],
            RecordsValue = records,
            TotalRecordsText = $"Total de registos: {records.Count}",
            SummaryValue =
            [
                $"Total faturado: {FormatMoney(total)}",
                $"Desconto aplicado: {FormatMoney(totalDiscount)}",
                $"Itens vendidos: {totalItems:N0}"
            ],
            TotalLinesValue = [$"{FormatMoney(total)} · Ordenado por data"]
        };
    }

    /// <summary>
    /// Lists active variants of active products, optionally narrowed to one product id and to a
    /// category id, with stock and its value at cost and sale price.
    /// </summary>
    private async Task<ReportData> ProductStockAsync(
        AppDbContext db,
        ReportQuery query,
        string subtitle,
        CancellationToken cancellationToken)
    {
        // The query's ProductId and Category each filter only when they are non-null. The size and
        // colour fall back to the product's primary size and colour when the variant has none.
        var rows = await db.ProductVariants
            .AsNoTracking()
            .Include(x => x.Product)
            .Where(x => x.IsActive && x.Product != null && x.Product.IsActive)
            .Where(x => query.ProductId == null || x.ProductId == query.ProductId)
            .Where(x => query.Category == null || x.Product!.CategoryId == query.Category)
            .Select(x => new StockRow(
                x.Product!.Name,
                x.Product!.InternalCode,
                x.Code,
                x.Size != null ? x.Size.Name : x.Product!.PrimarySize!.Name,
                x.Color != null ? x.Color.Name : x.Product!.PrimaryColor!.Name,
                x.Barcodes.Where(z => z.IsPrimary).Select(z => z.Barcode).FirstOrDefault() ?? "",
                x.StockQuantity,
                x.MinimumStock,
                x.CostPrice,
                x.SalePrice))
            .ToListAsync(cancellationToken);

        // The value columns multiply the unit price by the stock on hand. For example, 12 units at
        // a cost price of 3.50 show a cost total of 42.00.
        var records = rows.Select(x => new[]
        {
            x.ProductName,
            x.InternalCode,
            x.VariantCode,
            VariantText(x.SizeName, x.ColorName),
            x.StockQuantity.ToString(Culture),
            FormatMoney(x.CostPrice * x.StockQuantity),
            FormatMoney(x.SalePrice * x.StockQuantity)
        }).ToList();

        // Summed over all fetched variants. A variant with negative stock lowers this total.
        var totalStock = rows.Sum(x => x.StockQuantity);

        return new ReportData
        {
            ReportTypeKey = ReportTypes.ProductStock,
            Title = "Relatório de stock de produtos",
            Subtitle = subtitle,
            CompanyName = Company,
            GeneratedAt = DateTime.Now,
            Filters = FilterList(null),
            ColumnHeadersValue = ["Produto", "Código interno", "Variante", "Tamanho/Cor", "Stock", "Custo total", "Venda total"],
            RecordsValue = records,
            TotalRecordsText = $"Total de registos: {records.Count}",
            SummaryValue =
            [
                $"Stock total: {totalStock:N0} unidades",
                $"Valor em custo: {FormatMoney(rows.Sum(x => x.CostPrice * x.StockQuantity))}"
            ],
            TotalLinesValue = [$"{totalStock:N0} unidades · Ordenado por produto"]
        };
    }

    /// <summary>
    /// Lists active variants whose stock is at or below their minimum, with the cost of bringing
    /// each one back up to that minimum.
    /// </summary>
    private async Task<ReportData> LowStockAsync(
        AppDbContext db,
        ReportQuery query,
        string subtitle,
        CancellationToken cancellationToken)
    {
        // The comparison uses <=, so a variant whose stock exactly equals its minimum is reported
        // as low. Unlike the stock report, this query applies no product or category filter from
        // the query.
        var rows = await db.ProductVariants
            .AsNoTracking()
            .Include(x => x.Product)
            .Where(x => x.IsActive && x.Product != null && x.Product.IsActive && x.StockQuantity <= x.MinimumStock)
            .Select(x => new StockRow(
                x.Product!.Name,
                x.Product!.InternalCode,
                x.Code,
                x.Size != null ? x.Size.Name : x.Product!.PrimarySize!.Name,
                x.Color != null ? x.Color.Name : x.Product!.PrimaryColor!.Name,
                x.Barcodes.Where(z => z.IsPrimary).Select(z => z.Barcode).FirstOrDefault() ?? "",
                x.StockQuantity,
                x.MinimumStock,
                x.CostPrice,
                x.SalePrice))
            .ToListAsync(cancellationToken);

        // The replenishment cost is the cost price times the shortfall, clamped at zero. For
        // example, stock 2, minimum 5 and cost 4.00 give 3 units, so 12.00; stock -1 with minimum
        // 5 gives 6 units.
        var records = rows.Select(x => new[]
        {
            x.ProductName,
            x.InternalCode,
            x.VariantCode,
            x.StockQuantity.ToString(Culture),
            x.MinimumStock.ToString(Culture),
            FormatMoney(x.CostPrice * Math.Max(0, x.MinimumStock - x.StockQuantity))
        }).ToList();

        return new ReportData
        {
            ReportTypeKey = ReportTypes.LowStock,
            Title = "Relatório de produtos em baixo stock",
            Subtitle = subtitle,
            CompanyName = Company,
            GeneratedAt = DateTime.Now,
            Filters = FilterList(null),
            ColumnHeadersValue = ["Produto", "Código interno", "Variante", "Stock atual", "Stock mínimo", "Custo reposição"],
            RecordsValue = records,
            TotalRecordsText = $"Total de registos: {records.Count}",
            SummaryValue =
            [
                $"Itens críticos: {records.Count:N0}",
                $"Stock total disponível: {rows.Sum(x => x.StockQuantity)} unidades",
                $"Custo de reposição: {FormatMoney(rows.Sum(x => x.CostPrice * Math.Max(0, x.MinimumStock - x.StockQuantity)))}"
            ],
            TotalLinesValue = [$"{records.Count:N0} itens · Ordenado por produto"]
        };
    }

    /// <summary>
    /// Lists stock movements in the date range, optionally for one product, with the sums of
    /// incoming and outgoing quantities.
    /// </summary>
    private async Task<ReportData> StockMovementsAsync(
        AppDbContext db,
        ReportQuery query,
        string subtitle,
        CancellationToken cancellationToken)
    {
        var start = StartUtc(query.From);
        var end = EndUtc(query.To);

        // The product filter reaches through the movement's variant to its ProductId. Movements
        // whose variant is missing therefore fall outside any non-null product filter.
        var rows = await db.StockMovements
            .AsNoTracking()
            .Where(x => x.CreatedAtUtc >= start && x.CreatedAtUtc <= end)
            .Where(x => query.ProductId == null || x.ProductVariant!.ProductId == query.ProductId)
            .Select(x => new
            {
                x.CreatedAtUtc,
                ProductName = x.ProductVariant!.Product!.Name,
                VariantCode = x.ProductVariant!.Code,
                x.MovementType,
                x.Quantity,
                x.PreviousQuantity,
                x.NewQuantity,
                x.Reason,
                x.Reference
            })
            .ToListAsync(cancellationToken);

        var records = rows.Select(x => new[]
        {
            x.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
            x.ProductName,
            x.VariantCode,
            MovementTypeText(x.MovementType),
            x.Quantity.ToString(Culture),
            x.PreviousQuantity.ToString(Culture),
            x.NewQuantity.ToString(Culture),
            x.Reason,
            x.Reference
        }).ToList();

        // Positive quantities count as entries and negative ones as exits, so saidas is zero or
        // negative. A movement with quantity 0 counts in neither sum.
        var entradas = rows.Where(x => x.Quantity > 0).Sum(x => x.Quantity);
        var saidas = rows.Where(x => x.Quantity < 0).Sum(x => x.Quantity);

        // The summary adds a literal "+" before entradas. The total line instead uses the custom
        // format "+#;-#;0", which prints 15 as "+15" but 0 as plain "0".
        return new ReportData
        {
            ReportTypeKey = ReportTypes.StockMovements,
            Title = "Relatório de movimentações de stock",
            Subtitle = subtitle,
            CompanyName = Company,
            GeneratedAt = DateTime.Now,
            Filters = FilterList(null, $"Período: {query.From:dd/MM/yyyy} a {query.To:dd/MM/yyyy}"),
            ColumnHeadersValue = ["Data", "Produto", "Variante", "Tipo", "Quantidade", "Antes", "Depois", "Motivo", "Referência"],
            RecordsValue = records,
            TotalRecordsText = $"Total de registos: {records.Count}",
            SummaryValue =
            [
                $"Entradas: +{entradas} unidades",
                $"Saídas: {saidas} unidades"
            ],
            TotalLinesValue = [$"Entradas: {entradas:+#;-#;0} · Saídas: {saidas}"]
        };
    }

    /// <summary>
    /// Ranks products by units sold in the date range and keeps the top twenty.
    /// </summary>
    private async Task<ReportData> TopSellingProductsAsync(
        AppDbContext db,
        ReportQuery query,
        string subtitle,
        CancellationToken cancellationToken)
    {
        var start = StartUtc(query.From);
        var end = EndUtc(query.To);

        // Grouping is done by product name in the database. All variants of a product merge into
        // one row, and so do different products that share a name. A null name (an item without a
        // variant or product) becomes "Produto removido".
        var rows = await db.SaleItems
            .AsNoTracking()
            .Where(x => x.Sale!.CreatedAtUtc >= start && x.Sale.CreatedAtUtc <= end)
            .GroupBy(x => x.ProductVariant!.Product!.Name)
            .Select(x => new
            {
                Product = x.Key ?? "Produto removido",
                SaleCount = x.Select(i => i.SaleId).Distinct().Count(),
                Quantity = x.Sum(i => i.Quantity),
                Total = x.Sum(i => i.TotalPrice)
            })
            .OrderByDescending(x => x.Quantity)
            .Take(20)
            .ToListAsync(cancellationToken);

        // SaleCount counts distinct sale ids in the group, so a sale holding two variants of the
        // same product counts once.
        var records = rows.Select(x => new[]
        {
            x.Product,
            x.SaleCount.ToString(Culture),
            x.Quantity.ToString(Culture),
            FormatMoney(x.Total)
        }).ToList();

        // These totals cover only the twenty rows kept by Take, not every sale in the period.
        var totalQuantity = rows.Sum(x => x.Quantity);
        var totalSold = rows.Sum(x => x.Total);

        return new ReportData
        {
            ReportTypeKey = ReportTypes.TopSellingProducts,
            Title = "Relatório de produtos mais vendidos",
            Subtitle = subtitle,
            CompanyName = Company,
            GeneratedAt = DateTime.Now,
            Filters = FilterList(null, $"Período: {query.From:dd/MM/yyyy} a {query.To:dd/MM/yyyy}"),
            ColumnHeadersValue = ["Produto", "Vendas", "Quantidade", "Total"],
            RecordsValue = records,
            TotalRecordsText = $"Total de registos: {records.Count}",
            SummaryValue =
            [
                $"Unidades vendidas: {totalQuantity:N0}",
                $"Total vendido: {FormatMoney(totalSold)}"
            ],
            TotalLinesValue = [$"{totalQuantity:N0} unidades · Ordenado por quantidade"]
        };
    }

    /// <summary>
    /// Lists purchases dated in the range, using the purchase date rather than a creation
    /// timestamp, with totals for amount, discount and units.
    /// </summary>
    private async Task<ReportData> PurchasesAsync(
        AppDbContext db,
        ReportQuery query,
        string subtitle,
        CancellationToken cancellationToken)
    {
        var start = StartUtc(query.From);
        var end = EndUtc(query.To);

        // A purchase without a supplier or without a payment method shows "-" in that column. The
        // supplier column uses the supplier's TradeName.
        var rows = await db.Purchases
            .AsNoTracking()
            .Where(x => x.PurchaseDateUtc >= start && x.PurchaseDateUtc <= end)
            .Select(x => new
            {
                x.PurchaseDateUtc,
                x.DocumentNumber,
                SupplierName = x.Supplier != null ? x.Supplier.TradeName : "-",
                PaymentMethod = x.PaymentMethod == null ? "-" : x.PaymentMethod.Name,
                ItemCount = x.Items.Sum(i => i.Quantity),
                x.Discount,
                x.Total
            })
            .ToListAsync(cancellationToken);

        // The purchase date is formatted without a time, unlike the sales and movement reports.
        var records = rows.Select(x => new[]
        {
            x.PurchaseDateUtc.ToLocalTime().ToString("dd/MM/yyyy"),
            x.DocumentNumber,
            x.SupplierName,
            x.PaymentMethod,
            x.ItemCount.ToString(Culture),
            FormatMoney(x.Discount),
            FormatMoney(x.Total)
        }).ToList();

        var totalItems = rows.Sum(x => x.ItemCount);
        var totalDiscount = rows.Sum(x => x.Discount);
        var totalPurchases = rows.Sum(x => x.Total);

        return new ReportData
        {
            ReportTypeKey = ReportTypes.Purchases,
            Title = "Relatório de compras por fornecedor",
            Subtitle = subtitle,
            CompanyName = Company,
            GeneratedAt = DateTime.Now,
            Filters = FilterList(null, $"Período: {query.From:dd/MM/yyyy} a {query.To:dd/MM/yyyy}"),
            ColumnHeadersValue = ["Data", "Documento", "Fornecedor", "Pagamento", "Itens", "Desconto", "Total"],
            RecordsValue = records,
            TotalRecordsText = $"Total de registos: {records.Count}",
            SummaryValue =
            [
                $"Total das compras: {FormatMoney(totalPurchases)}",
                $"Desconto obtido: {FormatMoney(totalDiscount)}",
                $"Quantidade de unidades: {totalItems:N0}"
            ],
            TotalLinesValue = [$"{FormatMoney(totalPurchases)} · Ordenado por fornecedor"]
        };
    }

    /// <summary>
    /// Values the stock of active variants of active products, with the same filters and the same
    /// row shape as the product stock report.
    /// </summary>
    private async Task<ReportData> InventoryValuationAsync(
        AppDbContext db,
        ReportQuery query,
        string subtitle,
        CancellationToken cancellationToken)
    {
        var rows = await db.ProductVariants
            .AsNoTracking()
            .Include(x => x.Product)
            .Where(x => x.IsActive && x.Product != null && x.Product.IsActive)
            .Where(x => query.ProductId == null || x.ProductId == query.ProductId)
            .Where(x => query.Category == null || x.Product!.CategoryId == query.Category)
            .Select(x => new StockRow(
                x.Product!.Name,
                x.Product!.InternalCode,
                x.Code,
                x.Size != null ? x.Size.Name : x.Product!.PrimarySize!.Name,
                x.Color != null ? x.Color.Name : x.Product!.PrimaryColor!.Name,
                x.Barcodes.Where(z => z.IsPrimary).Select(z => z.Barcode).FirstOrDefault() ?? "",
                x.StockQuantity,
                x.MinimumStock,
                x.CostPrice,
                x.SalePrice))
            .ToListAsync(cancellationToken);

        // All three totals multiply each variant's stock by its unit price before summing. For
        // example, 10 units at cost 2.00 and sale 5.00 add 20.00 and 50.00.
        var totalStock = rows.Sum(x => x.StockQuantity);
        var totalCost = rows.Sum(x => x.CostPrice * x.StockQuantity);
        var totalSale = rows.Sum(x => x.SalePrice * x.StockQuantity);

        // The records are built inline here, so the record count is taken from rows, which has the
        // same length.
        return new ReportData
        {
            ReportTypeKey = ReportTypes.InventoryValuation,
            Title = "Relatório de valorização de stock",
            Subtitle = subtitle,
            CompanyName = Company,
            GeneratedAt = DateTime.Now,
            Filters = FilterList(null),
            ColumnHeadersValue = ["Produto", "Código interno", "Variante", "Stock", "Custo unit.", "Valor em custo", "Valor em venda"],
            RecordsValue = rows.Select(x => new[]
            {
                x.ProductName,
                x.InternalCode,
                x.VariantCode,
                x.StockQuantity.ToString(Culture),
                FormatMoney(x.CostPrice),
                FormatMoney(x.CostPrice * x.StockQuantity),
                FormatMoney(x.SalePrice * x.StockQuantity)
            }).ToList(),
            TotalRecordsText = $"Total de registos: {rows.Count}",
            SummaryValue =
            [
                $"Stock total: {totalStock:N0} unidades",
                $"Valor total em custo: {FormatMoney(totalCost)}",
                $"Valor potencial em venda: {FormatMoney(totalSale)}"
            ],
            TotalLinesValue = [$"{FormatMoney(totalCost)} · Ordenado por produto"]
        };
    }

    /// <summary>
    /// Lists payable and receivable financial entries created in the date range, with their balance
    /// and resolved status, and the outstanding totals on each side.
    /// </summary>
    private async Task<ReportData> AccountsAsync(
        AppDbContext db,
        ReportQuery query,
        string subtitle,
        CancellationToken cancellationToken)
    {
        var start = StartUtc(query.From);
        var end = EndUtc(query.To);
        // A missing entry type becomes "ALL", which disables the type filter. Otherwise the text
        // is trimmed and upper-cased, and only entries whose stored EntryType equals that exact
        // text match.
        var entryType = query.EntryType?.Trim().ToUpperInvariant() ?? "ALL";
        // Today's UTC date is the reference passed to the status resolver for every row, so all
        // rows in one report share the same "today".
        var today = DateTime.UtcNow.Date;

        // The category filter compares the category's Name with query.Category. Entries without a
        // category read as "Sem classificação" in the output.
        var rows = await db.FinancialEntries
            .AsNoTracking()
            .Where(x => x.EntryType == FinancialEntryTypes.Payable || x.EntryType == FinancialEntryTypes.Receivable)
            .Where(x => x.CreatedAtUtc >= start && x.CreatedAtUtc <= end)
            .Where(x => entryType == "ALL" || x.EntryType == entryType)
            .Where(x => query.Category == null || x.Category!.Name == query.Category)
            .Select(x => new
            {
                x.Description,
                x.EntryType,
                x.Status,
                x.Amount,
                x.PaidAmount,
                CustomerName = x.Customer != null ? x.Customer.Name : "",
                SupplierName = x.Supplier != null ? x.Supplier.Name : "",
                SupplierLegalName = x.Supplier != null ? x.Supplier.LegalName : "",
                CategoryName = x.Category != null ? x.Category.Name : "Sem classificação",
                x.DueDateUtc
            })
            .ToListAsync(cancellationToken);

        var records = rows.Select(x =>
        {
            // The balance never goes negative: an amount of 100 with 120 paid shows a balance of
            // 0, not -20.
            var balance = Math.Max(0m, x.Amount - x.PaidAmount);
            // The displayed state comes from FinancialStatusResolver, which receives the stored
            // status together with the amounts, the due date and today. It is not the raw Status
            // value.
            var state = FinancialStatusResolver.Resolve(x.Status, x.Amount, x.PaidAmount, x.DueDateUtc, today);
            // The counterparty is the customer name if it is non-empty, otherwise the supplier
            // name, and otherwise the supplier's legal name. This can still be an empty string.
            var party = x.CustomerName.Length > 0 ? x.CustomerName : x.SupplierName.Length > 0 ? x.SupplierName : x.SupplierLegalName;

            return new[]
            {
                x.Description,
                party,
                x.CategoryName,
                x.DueDateUtc.ToLocalTime().ToString("dd/MM/yyyy"),
                FormatMoney(x.Amount),
                FormatMoney(x.PaidAmount),
                FormatMoney(balance),
                FinancialText.StatusText(state)
            };
        }).ToList();

        // The first Where keeps only entries with an open balance. Because the query kept only
        // payable or receivable entries, "not receivable" here means payable, and the clamp in Sum
        // never changes a value.
        var totalPayable = rows
            .Where(x => x.Amount - x.PaidAmount > 0m && x.EntryType != FinancialEntryTypes.Receivable)
            .Sum(x => Math.Max(0m, x.Amount - x.PaidAmount));
        var totalReceivable = rows
            .Where(x => x.Amount - x.PaidAmount > 0m && x.EntryType != FinancialEntryTypes.Payable)
            .Sum(x => Math.Max(0m, x.Amount - x.PaidAmount));
        // The amount and paid totals are plain sums. totalBalance clamps each row first, so it can
        // differ from totalAmount minus totalPaid when some entries are overpaid.
        var totalAmount = rows.Sum(x => x.Amount);
        var totalPaid = rows.Sum(x => x.PaidAmount);
        var totalBalance = rows.Sum(x => Math.Max(0m, x.Amount - x.PaidAmount));

        return new ReportData
        {
            ReportTypeKey = ReportTypes.Accounts,
            Title = "Relatório de contas a pagar/receber",
            Subtitle = subtitle,
            CompanyName = Company,
            GeneratedAt = DateTime.Now,
            Filters = FilterList(null, $"Lançamento: {FilterLabel(entryType)}", $"Período: {query.From:dd/MM/yyyy} a {query.To:dd/MM/yyyy}"),
            ColumnHeadersValue = ["Descrição", "Cliente/fornecedor", "Classificação", "Vencimento", "Valor", "Pago", "Saldo", "Estado"],
            RecordsValue = records,
            TotalRecordsText = $"Total de registos: {records.Count}",
            SummaryValue =
            [
                $"Total a pagar: {FormatMoney(totalPayable)}",
                $"Total a receber: {FormatMoney(totalReceivable)}"
            ],
            TotalLinesValue = [$"Total: {FormatMoney(totalAmount)} · Pago: {FormatMoney(totalPaid)} · Saldo: {FormatMoney(totalBalance)}"]
        };
    }

    /// <summary>
    /// Summarises the cash sessions opened in the date range, optionally for one terminal, with
    /// movement totals, the difference between counted and expected cash, and sales per session.
    /// </summary>
    private async Task<ReportData> CashSessionsAsync(
        AppDbContext db,
        ReportQuery query,
        string subtitle,
        CancellationToken cancellationToken)
    {
        var start = StartUtc(query.From);
        var end = EndUtc(query.To);

        // Sessions are loaded as full entities with their terminal and ordered by opening time.
        // That order carries through to the records.
        var sessions = await db.CashSessions
            .AsNoTracking()
            .Include(x => x.CashTerminal)
            .Where(x => x.OpenedAtUtc >= start && x.OpenedAtUtc <= end)
            .Where(x => query.CashTerminalId == null || x.CashTerminalId == query.CashTerminalId)
            .OrderBy(x => x.OpenedAtUtc)
            .ToListAsync(cancellationToken);

        // The ids of the fetched sessions drive the next two queries, where Contains becomes an IN
        // filter. Movements and sales are matched only to the sessions already selected, whatever
        // their own dates.
        var sessionIds = sessions.Select(x => x.Id).ToArray();
        var movements = await db.CashMovements
            .AsNoTracking()
            .Where(x => sessionIds.Contains(x.CashSessionId))
            .Select(x => new { x.CashSessionId, x.Amount })
            .ToListAsync(cancellationToken);

        // Sales with no cash session are excluded before the nullable id is unwrapped with Value.
        var sales = await db.Sales
            .AsNoTracking()
            .Where(x => x.CashSessionId != null && sessionIds.Contains(x.CashSessionId.Value))
            .Select(x => new { x.CashSessionId, x.Total })
            .ToListAsync(cancellationToken);

        // The matching is done in memory: for each session, the lists of movements and sales are
        // scanned for that session's id.
        var rows = sessions.Select(x =>
        {
            var sessionMovements = movements.Where(m => m.CashSessionId == x.Id).ToList();
            var inflows = sessionMovements.Where(m => m.Amount > 0m).Sum(m => m.Amount);
            var outflows = sessionMovements.Where(m => m.Amount < 0m).Sum(m => m.Amount);
            // The outflows are already negative, so adding them subtracts. For example, opening
            // 50, inflows 200 and outflows -30 give an expected 220.
            var expected = x.OpeningAmount + inflows + outflows;
            // A session with no closed amount counts as 0. The difference is computed only for
            // closed sessions: counting 215 against an expected 220 gives -5, while an open
            // session shows 0.
            var counted = x.ClosedAmount ?? 0m;

            return new
            {
                x.Id,
                TerminalCode = x.CashTerminal?.Description ?? "",
                x.OpenedAtUtc,
                x.ClosedAtUtc,
                x.Status,
                Inflows = inflows,
                Outflows = outflows,
                CountedTotal = counted,
                DifferenceTotal = x.Status == CashStatusValues.Closed ? counted - expected : 0m,
                SalesTotal = sales.Where(v => v.CashSessionId == x.Id).Sum(v => v.Total)
            };
        }).ToList();

        // The session column shows only the first eight characters of the id's string form.
        var records = rows.Select(x => new[]
        {
            x.Id.ToString()[..8],
            x.TerminalCode,
            x.OpenedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
            x.ClosedAtUtc?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "Aberto",
            x.Status == CashStatusValues.Open ? "Aberto" : "Fechado",
            FormatMoney(x.Inflows),
            FormatMoney(x.Outflows),
            FormatMoney(x.Inflows + x.Outflows),
            x.Status == CashStatusValues.Closed ? FormatMoney(x.CountedTotal) : "-",
            FormatMoney(x.DifferenceTotal),
            FormatMoney(x.SalesTotal)
        }).ToList();

        var totalInflow = rows.Sum(x => x.Inflows);
        var totalOutflow = rows.Sum(x => x.Outflows);
        var totalDifference = rows.Sum(x => x.DifferenceTotal);
        var totalSales = rows.Sum(x => x.SalesTotal);

        return new ReportData
        {
            ReportTypeKey = ReportTypes.CashSessions,
            Title = "Relatório de fechos de caixa",
            Subtitle = subtitle,
            CompanyName = Company,
            GeneratedAt = DateTime.Now,
            Filters = FilterList(null, $"Período: {query.From:dd/MM/yyyy} a {query.To:dd/MM/yyyy}"),
            ColumnHeadersValue = ["Sessão", "Terminal", "Abertura", "Fecho", "Estado", "Entradas", "Saídas", "Entradas-Saídas", "Contado", "Diferença", "Vendas"],
            RecordsValue = records,
            TotalRecordsText = $"Total de registos: {records.Count}",
            SummaryValue =
            [
                $"Entradas: {FormatMoney(totalInflow)}",
                $"Saídas: {FormatMoney(totalOutflow)}",
                $"Diferenças: {FormatMoney(totalDifference)}",
                $"Vendas: {FormatMoney(totalSales)}"
            ],
            TotalLinesValue = [$"Diferença: {FormatMoney(totalDifference)}"]
        };
    }

    /// <summary>
    /// Lists cash movements created in the date range, with optional terminal, payment-method and
    /// movement-type filters, and their inflow, outflow and balance totals.
    /// </summary>
    private async Task<ReportData> CashMovementsAsync(
        AppDbContext db,
        ReportQuery query,
        string subtitle,
        List<string>? filters,
        CancellationToken cancellationToken)
    {
        var start = StartUtc(query.From);
        var end = EndUtc(query.To);

        // The terminal filter goes through the movement's session. A movement without a session or
        // terminal shows an empty terminal, and one without a payment method shows an empty
        // payment name.
        var rows = await db.CashMovements
            .AsNoTracking()
            .Where(x => x.CreatedAtUtc >= start && x.CreatedAtUtc <= end)
            .Where(x => query.CashTerminalId == null || x.CashSession!.CashTerminalId == query.CashTerminalId)
            .Where(x => query.PaymentMethodId == null || x.PaymentMethodId == query.PaymentMethodId)
            .Where(x => query.CashMovementType == null || x.MovementType == query.CashMovementType)
            .Select(x => new
            {
                x.CreatedAtUtc,
                TerminalCode = x.CashSession != null && x.CashSession.CashTerminal != null ? x.CashSession.CashTerminal.Description : "",
                x.MovementType,
                PaymentName = x.PaymentMethod != null ? x.PaymentMethod.Name : "",
                x.Amount,
                x.Reason,
                x.Reference
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        // ConfigureAwait(false) above lets the rest of this method continue on any thread. The
        // code from here on only builds strings and the result object.
        var records = rows.Select(x => new[]
        {
            x.CreatedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),
            x.TerminalCode,
            CashMovementText(x.MovementType),
            x.PaymentName,
            FormatMoney(x.Amount),
            x.Reason,
            x.Reference
        }).ToList();

        // The balance equals inflows plus outflows, since zero-amount rows add nothing. For
        // example, 300 in and -120 out give a balance of 180.
        var inflows = rows.Where(x => x.Amount > 0m).Sum(x => x.Amount);
        var outflows = rows.Where(x => x.Amount < 0m).Sum(x => x.Amount);
        var balance = rows.Sum(x => x.Amount);

        // Only this report merges caller-supplied filter captions with the period caption in
        // FilterList.
        return new ReportData
        {
            ReportTypeKey = ReportTypes.CashMovements,
            Title = "Relatório de movimentos de caixa",
            Subtitle = subtitle,
            CompanyName = Company,
            GeneratedAt = DateTime.Now,
            Filters = FilterList(filters, $"Período: {query.From:dd/MM/yyyy} a {query.To:dd/MM/yyyy}"),
            ColumnHeadersValue = ["Data", "Terminal", "Tipo", "Pagamento", "Valor", "Motivo", "Referência"],
            RecordsValue = records,
            TotalRecordsText = $"Total de registos: {records.Count}",
            SummaryValue =
            [
                $"Entradas: {FormatMoney(inflows)}",
                $"Saídas: {FormatMoney(outflows)}",
                $"Saldo: {FormatMoney(balance)}"
            ],
            TotalLinesValue = [$"Entradas: {FormatMoney(inflows)} · Saídas: {FormatMoney(outflows)}"]
        };
    }

    /// <summary>
    /// Groups sale payments in the date range by payment method name, with optional method and
    /// terminal filters, showing the amount applied, the amount tendered and the change.
    /// </summary>
    private async Task<ReportData> PaymentsByMethodAsync(
        AppDbContext db,
        ReportQuery query,
        string subtitle,
        CancellationToken cancellationToken)
    {
        var start = StartUtc(query.From);
        var end = EndUtc(query.To);

        // The terminal filter follows the payment's sale to its cash session. The grouping key is
        // the method name, with a null name shown as an empty string, and the groups are ordered
        // by amount, highest first.
        var rows = await db.SalePayments
            .AsNoTracking()
            .Where(x => x.CreatedAtUtc >= start && x.CreatedAtUtc <= end)
            .Where(x => query.PaymentMethodId == null || x.PaymentMethodId == query.PaymentMethodId)
            .Where(x => query.CashTerminalId == null || x.Sale!.CashSession!.CashTerminalId == query.CashTerminalId)
            .GroupBy(x => x.PaymentMethod!.Name)
            .Select(x => new
            {
                PaymentName = x.Key ?? "",
                Count = x.Count(),
                Amount = x.Sum(p => p.Amount),
                Tendered = x.Sum(p => p.TenderedAmount)
            })
            .OrderByDescending(x => x.Amount)
            .ToListAsync(cancellationToken);

        // Change is the tendered amount minus the applied amount. For example, 18.40 applied and
        // 20.00 tendered show 1.60.
        var records = rows.Select(x => new[]
        {
            x.PaymentName,
            x.Count.ToString(Culture),
            FormatMoney(x.Amount),
            FormatMoney(x.Tendered),
            FormatMoney(x.Tendered - x.Amount)
        }).ToList();

        // All three totals are sums over the method groups, so totalCount is the number of
        // payments matched by the query.
        var totalCount = rows.Sum(x => x.Count);
        var totalAmount = rows.Sum(x => x.Amount);
        var totalChange = rows.Sum(x => x.Tendered - x.Amount);

        return new ReportData
        {
            ReportTypeKey = ReportTypes.PaymentsByMethod,
            Title = "Relatório de pagamentos por método",
            Subtitle = subtitle,
            CompanyName = Company,
            GeneratedAt = DateTime.Now,
            Filters = FilterList(null, $"Período: {query.From:dd/MM/yyyy} a {query.To:dd/MM/yyyy}"),
            ColumnHeadersValue = ["Método", "Quantidade", "Valor", "Recebido", "Troco"],
            RecordsValue = records,
            TotalRecordsText = $"Total de registos: {records.Count}",
            SummaryValue =
            [
                $"Pagamentos: {totalCount:N0}",
                $"Total aplicado: {FormatMoney(totalAmount)}",
                $"Troco gerado: {FormatMoney(totalChange)}"
            ],
            TotalLinesValue = [$"{FormatMoney(totalAmount)} · Ordenado por método"]
        };
    }
}
