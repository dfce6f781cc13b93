namespace Norvato.Gestor.Models;

public static class FinancialEntryTypes
{
    public const string Payable = "PAYABLE";
    public const string Receivable = "RECEIVABLE";
}

/// <summary>
/// Partial sits between Open and Settled for entries that are paid in part.
/// </summary>
public static class FinancialEntryStatuses
{
    public const string Open = "OPEN";
    public const string Partial = "PARTIAL";
    public const string Settled = "SETTLED";
    public const string Cancelled = "CANCELLED";
}

/// <summary>
/// Manual entries are typed in by hand; the others come from purchases or sales.
/// </summary>
public static class FinancialOrigins
{
    public const string Manual = "MANUAL";
    public const string Purchase = "PURCHASE";
    public const string Sale = "SALE";
}

public static class FinancialPartyTypes
{
    public const string None = "NONE";
    public const string Customer = "CUSTOMER";
    public const string Supplier = "SUPPLIER";
}

public static class FinancialCategoryTypes
{
    public const string Expense = "EXPENSE";
    public const string Revenue = "REVENUE";
}

/// <summary>
/// Filter values add All and Overdue, which are not stored statuses, to the entry statuses.
/// </summary>
public static class FinancialStatusFilters
{
    public const string All = "ALL";
    public const string Open = "OPEN";
    public const string Partial = "PARTIAL";
    public const string Overdue = "OVERDUE";
    public const string Settled = "SETTLED";
    public const string Cancelled = "CANCELLED";
}
