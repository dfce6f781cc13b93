/*
 * Describes the report catalogue: string codes for each report and filter kind, and column
 * alignments. ReportData is the finished result a report produces. ReportQuery carries the filter
 * values. ReportOptions lists the reports in order, pairing each code with a Portuguese label, the
 * filter input it uses and whether it takes a date period.
 */
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Models;

public static class ReportKinds
{
    /// <summary>
    /// Each of these 18 codes appears exactly once in ReportOptions.All, though Inventory is listed
    /// there after StockMovements rather than last.
    /// </summary>
    public const string SalesByPeriod = "SALES_BY_PERIOD";
    public const string SalesBySeller = "SALES_BY_SELLER";
    public const string ProductsSold = "PRODUCTS_SOLD";
    public const string TopProducts = "TOP_PRODUCTS";
    public const string IdleProducts = "IDLE_PRODUCTS";
    public const string CurrentStock = "CURRENT_STOCK";
    public const string LowStock = "LOW_STOCK";
    public const string StockMovements = "STOCK_MOVEMENTS";
    public const string Purchases = "PURCHASES";
    public const string Customers = "CUSTOMERS";
    public const string Suppliers = "SUPPLIERS";
    public const string Financial = "FINANCIAL";
    public const string Payables = "PAYABLES";
    public const string Receivables = "RECEIVABLES";
    public const string CashSessions = "CASH_SESSIONS";
    public const string CashMovements = "CASH_MOVEMENTS";
    public const string PaymentMethods = "PAYMENT_METHODS";
    public const string Inventory = "INVENTORY";
}

public static class ReportFilterKinds
{
    /// <summary>
    /// Every ReportOption names one of these six kinds to choose its filter input, and
    /// ReportOptions.All uses all six.
    /// </summary>
    public const string Period = "PERIOD";
    public const string Text = "TEXT";
    public const string None = "NONE";
    public const string Top = "TOP";
    public const string IdleDays = "IDLE_DAYS";
    public const string MovementType = "MOVEMENT_TYPE";
}

public enum ReportColumnAlignment
{
    Left,
    Center,
    Right
}

/// <summary>
/// A generated report as the report window shows and prints it: Subtitle is the company name.
/// </summary>
public sealed class ReportData
{
    /// <summary>
    /// The properties are init-only and default to empty, so a ReportData is fixed once its object
    /// initializer finishes and an unfilled one has no columns, rows or totals.
    /// </summary>
    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public string Filters { get; init; } = string.Empty;
    public string Warning { get; init; } = string.Empty;
    public IReadOnlyList<string> Columns { get; init; } = [];
    public IReadOnlyList<ReportColumnAlignment> Alignments { get; init; } = [];
    public IReadOnlyList<string[]> Rows { get; init; } = [];
    /// <summary>
    /// Each total is a (Label, Value) pair of strings, so any figure must already be formatted as
    /// text.
    /// </summary>
    public IReadOnlyList<(string Label, string Value)> Totals { get; init; } = [];
}

/// <summary>
/// What the report screen and the customer/supplier screens ask for. The statuses are ALL, ACTIVE
/// or INACTIVE; empty means all.
/// </summary>
public sealed class ReportQuery
{
    public string Kind { get; set; } = string.Empty;
    /// <summary>
    /// Both dates are nullable and are null when the query leaves them unset.
    /// </summary>
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public string Search { get; set; } = string.Empty;
    public int TopCount { get; set; }
    public int IdleDays { get; set; }
    public string MovementType { get; set; } = string.Empty;
    public string CustomerStatus { get; set; } = string.Empty;
    public string SupplierStatus { get; set; } = string.Empty;
}

/// <summary>
/// As a record it compares by all four values; overriding ToString makes a list or combo box that
/// shows the record without a template display Label.
/// </summary>
public sealed record ReportOption(string Code, string Label, string FilterKind, bool AcceptsPeriod)
{
    public override string ToString() => Label;
}

/// <summary>
/// The reports the screen offers, in its list order.
/// </summary>
public static class ReportOptions
{
    /// <summary>
    /// Built once as a collection expression whose order is the list order; only IdleProducts,
    /// CurrentStock, LowStock and Suppliers have AcceptsPeriod false.
    /// </summary>
    public static IReadOnlyList<ReportOption> All { get; } =
    [
        new(ReportKinds.SalesByPeriod, "Vendas por período", ReportFilterKinds.Text, true),
        new(ReportKinds.SalesBySeller, "Vendas por vendedor", ReportFilterKinds.Text, true),
        new(ReportKinds.ProductsSold, "Produtos vendidos", ReportFilterKinds.Text, true),
        new(ReportKinds.TopProducts, "Produtos mais vendidos", ReportFilterKinds.Top, true),
        new(ReportKinds.IdleProducts, "Produtos sem venda", ReportFilterKinds.IdleDays, false),
        new(ReportKinds.CurrentStock, "Estoque atual", ReportFilterKinds.Text, false),
        new(ReportKinds.LowStock, "Estoque abaixo do mínimo", ReportFilterKinds.None, false),
        new(ReportKinds.StockMovements, "Movimentações de estoque", ReportFilterKinds.MovementType, true),
        new(ReportKinds.Inventory, "Inventário", ReportFilterKinds.Text, true),
        new(ReportKinds.Purchases, "Compras", ReportFilterKinds.Text, true),
        new(ReportKinds.Customers, "Clientes", ReportFilterKinds.Text, true),
        new(ReportKinds.Suppliers, "Fornecedores", ReportFilterKinds.Text, false),
        new(ReportKinds.Financial, "Financeiro", ReportFilterKinds.Text, true),
        new(ReportKinds.Payables, "Contas a pagar", ReportFilterKinds.Text, true),
        new(ReportKinds.Receivables, "Contas a receber", ReportFilterKinds.Text, true),
        new(ReportKinds.CashSessions, "Fechamentos de caixa", ReportFilterKinds.Period, true),
        new(ReportKinds.CashMovements, "Movimentações de caixa", ReportFilterKinds.Text, true),
        new(ReportKinds.PaymentMethods, "Formas de pagamento", ReportFilterKinds.Period, true)
    ];
}
