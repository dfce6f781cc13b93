/*
 * Defines string codes for financial entry types, statuses, origins, party types, category types
 * and list filters. It also defines the FinancialEntry entity for one payable or receivable with
 * its optional customer or supplier, its category and its payments.
 */
namespace Norvato.Gestor.Models;

public static class FinancialEntryTypes
{
    public const string Payable = "PAYABLE";
    public const string Receivable = "RECEIVABLE";
}

public static class FinancialEntryStatuses
{
    public const string Open = "OPEN";
    public const string Partial = "PARTIAL";
    public const string Settled = "SETTLED";
    public const string Cancelled = "CANCELLED";
}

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
/// This set adds ALL and OVERDUE, which are not among FinancialEntryStatuses, so a filter value
/// cannot always be stored as an entry Status.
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

/// <summary>
/// A payable or receivable. PaidAmount is the sum of the payments that are not reversed; entries
/// made from a purchase or a sale point back to it through SourcePurchaseId or SourceSaleId.
/// </summary>
public sealed class FinancialEntry
{
    public Guid Id { get; set; }
    public string EntryType { get; set; } = string.Empty;
    /// <summary>
    /// A new entry has party None with both CustomerId and SupplierId null.
    /// </summary>
    public string PartyType { get; set; } = FinancialPartyTypes.None;
    public Guid? CustomerId { get; set; }
    public Guid? SupplierId { get; set; }
    public Guid CategoryId { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    /// <summary>
    /// Starts at zero; the unpaid part is Amount minus PaidAmount, e.g. Amount 100 with PaidAmount
    /// 40 leaves 60.
    /// </summary>
    public decimal PaidAmount { get; set; }
    public DateTime IssueDateUtc { get; set; }
    public DateTime DueDateUtc { get; set; }
    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// New entries default to Manual origin with both source ids null and status Open.
    /// </summary>
    public string Origin { get; set; } = FinancialOrigins.Manual;
    public Guid? SourcePurchaseId { get; set; }
    public Guid? SourceSaleId { get; set; }
    public string Status { get; set; } = FinancialEntryStatuses.Open;
    public Guid? CreatedByUserId { get; set; }
    /// <summary>
    /// Both timestamps default to the UTC time of construction; nothing in this class updates
    /// UpdatedAtUtc later.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    public Customer? Customer { get; set; }
    public Supplier? Supplier { get; set; }
    /// <summary>
    /// Initialised with null! only to satisfy nullable checks, so it is null on a new instance
    /// until assigned; CategoryId always has a value.
    /// </summary>
    public FinancialCategory Category { get; set; } = null!;
    public ICollection<FinancialPayment> Payments { get; set; } = new List<FinancialPayment>();
}
