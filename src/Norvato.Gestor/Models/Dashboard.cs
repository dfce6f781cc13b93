/*
 * Result types for the overview screen: one snapshot of sales, stock, cash and due-date figures,
 * plus row types for upcoming dues, low-stock variants and best-selling products.
 */
namespace Norvato.Gestor.Models;

/// <summary>
/// The store's figures at one moment, as the overview screen shows them.
/// </summary>
public sealed class DashboardSnapshot
{
    public decimal TodaySales { get; init; }
    public decimal MonthSales { get; init; }
    public int TodaySaleCount { get; init; }
    public int MonthSaleCount { get; init; }
    /// <summary>
    /// Whoever builds the snapshot sets the average tickets; nothing here derives them from the
    /// sale totals and counts.
    /// </summary>
    public decimal TodayAverageTicket { get; init; }
    public decimal MonthAverageTicket { get; init; }
    public int TodayItemsSold { get; init; }
    public int MonthItemsSold { get; init; }
    public int LowStockCount { get; init; }
    public int OutOfStockCount { get; init; }
    public int ActiveProductCount { get; init; }
    /// <summary>
    /// Stock is counted in whole units, and its worth is given twice, at cost and at sale price.
    /// </summary>
    public int TotalStockUnits { get; init; }
    public decimal StockCostValue { get; init; }
    public decimal StockSaleValue { get; init; }
    public int OpenCashSessions { get; init; }
    public decimal OpenCashAmount { get; init; }
    public int UpcomingDueCount { get; init; }
    public decimal UpcomingDueAmount { get; init; }
    public int OverdueCount { get; init; }
    public decimal OverdueAmount { get; init; }
    /// <summary>
    /// The three lists default to empty, so the screen can bind to them even when the builder
    /// leaves them unset.
    /// </summary>
    public IReadOnlyList<DashboardDueItem> UpcomingDue { get; init; } = [];
    public IReadOnlyList<DashboardLowStockItem> LowStockItems { get; init; } = [];
    public IReadOnlyList<DashboardTopProductItem> TopProducts { get; init; } = [];
}

public sealed class DashboardDueItem
{
    public string Description { get; init; } = string.Empty;
    public string PartyName { get; init; } = string.Empty;
    public string DueDateText { get; init; } = string.Empty;
    public string TypeText { get; init; } = string.Empty;
    public int DaysToDue { get; init; }
    public decimal RemainingAmount { get; init; }
    public bool IsOverdue { get; init; }
}

public sealed class DashboardLowStockItem
{
    public string ProductName { get; init; } = string.Empty;
    public string VariantDisplay { get; init; } = string.Empty;
    public int Quantity { get; init; }
    public int MinimumStock { get; init; }
}

/// <summary>
/// Unlike the other dashboard types, this one has public setters, so its figures can be filled in
/// or added up after it is created.
/// </summary>
public sealed class DashboardTopProductItem
{
    public string ProductName { get; set; } = string.Empty;
    public string VariantDisplay { get; set; } = string.Empty;
    public int QuantitySold { get; set; }
    public decimal TotalSold { get; set; }
}
