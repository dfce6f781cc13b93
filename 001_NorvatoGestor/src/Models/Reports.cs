using Norvato.Gestor.Models;

namespace Norvato.Gestor.Models;

/// <summary>
/// Each constant picks one report; the strings are identifiers, not display text.
/// </summary>
public static class ReportKinds
{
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

/// <summary>
/// Tells the report screen which filter input to show: a date period, free text, none, a top-N
/// count, idle days or a movement type.
/// </summary>
public static class ReportFilterKinds
{
    public const string Period = "PERIOD";
    public const string Text = "TEXT";
    public const string None = "NONE";
    public const string Top = "TOP";
    public const string IdleDays = "IDLE_DAYS";
    public const string MovementType = "MOVEMENT_TYPE";
}

/// <summary>
/// Horizontal alignment of a report column's values.
/// </summary>
public enum ReportColumnAlignment
{
    Left,
    Center,
    Right
}
