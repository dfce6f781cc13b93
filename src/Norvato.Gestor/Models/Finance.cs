/*
 * Data carriers for payables and receivables: list and detail views of entries, their payments and
 * the financial categories, plus the drafts and requests that forms send to create entries, record
 * payments and edit categories.
 */
namespace Norvato.Gestor.Models;

/// <summary>
/// One row of the payables or receivables list; RemainingAmount never goes below zero, and a cancelled entry has none.
/// </summary>
public sealed class FinancialEntryListItem
{
    public Guid Id { get; init; }
    public string EntryType { get; init; } = string.Empty;
    public string PartyType { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string CategoryName { get; init; } = string.Empty;
    public string PartyName { get; init; } = string.Empty;
    public string Reference { get; init; } = string.Empty;
    public string Origin { get; init; } = string.Empty;
    public decimal Amount { get; init; }
    public decimal PaidAmount { get; init; }
    /// <summary>
    /// Amount 100 with PaidAmount 40 gives 60; with PaidAmount 120 it gives 0, not -20; a cancelled
    /// entry gives 0 whatever was paid.
    /// </summary>
    public decimal RemainingAmount => IsCancelled ? 0 : Math.Max(0, Amount - PaidAmount);
    /// <summary>
    /// Each date comes both as a UTC value and as text; the text is set by the row's builder and is
    /// not derived here.
    /// </summary>
    public DateTime DueDateUtc { get; init; }
    public DateTime IssueDateUtc { get; init; }
    public string DueDateText { get; init; } = string.Empty;
    public string IssueDateText { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string StatusText { get; init; } = string.Empty;
    /// <summary>
    /// The status flags are set by the row's builder; RemainingAmount is the only value this type
    /// computes.
    /// </summary>
    public bool IsOverdue { get; init; }
    public bool IsSettled { get; init; }
    public bool IsCancelled { get; init; }
}

/// <summary>
/// The details carry no remaining balance, so callers work it out from Amount and PaidAmount
/// themselves.
/// </summary>
public sealed class FinancialEntryDetails
{
    public Guid Id { get; init; }
    public string EntryType { get; init; } = string.Empty;
    public string PartyType { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public Guid CategoryId { get; init; }
    public string CategoryName { get; init; } = string.Empty;
    /// <summary>
    /// Both party ids are nullable and sit beside PartyType, so an entry can name a customer, a
    /// supplier or no party.
    /// </summary>
    public Guid? CustomerId { get; init; }
    public Guid? SupplierId { get; init; }
    public string PartyName { get; init; } = string.Empty;
    public string Reference { get; init; } = string.Empty;
    public string Notes { get; init; } = string.Empty;
    public string Origin { get; init; } = string.Empty;
    public decimal Amount { get; init; }
    public decimal PaidAmount { get; init; }
    public DateTime IssueDateUtc { get; init; }
    public DateTime DueDateUtc { get; init; }
    public string IssueDateText { get; init; } = string.Empty;
    public string DueDateText { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string StatusText { get; init; } = string.Empty;
    public bool IsCancelled { get; init; }
    public bool IsSettled { get; init; }
    public IReadOnlyList<FinancialPaymentListItem> Payments { get; init; } = [];
}

public sealed class FinancialPaymentListItem
{
    public Guid Id { get; init; }
    public Guid EntryId { get; init; }
    public string EntryDescription { get; init; } = string.Empty;
    public string EntryType { get; init; } = string.Empty;
    public decimal EntryAmount { get; init; }
    public DateTime PaymentDateUtc { get; init; }
    public string PaymentDateText { get; init; } = string.Empty;
    public decimal Amount { get; init; }
    public string PaymentMethodName { get; init; } = string.Empty;
    public string Notes { get; init; } = string.Empty;
    public string UserName { get; init; } = string.Empty;
    /// <summary>
    /// A reversed payment can still be carried as a row, marked by IsReversed.
    /// </summary>
    public bool IsReversed { get; init; }
}

public sealed class FinancialCategoryListItem
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public bool IsActive { get; init; }
    public int EntryCount { get; init; }
}

/// <summary>
/// What the entry form sends to create or edit an entry.
/// </summary>
public sealed class FinancialEntryDraft
{
    /// <summary>
    /// A new draft is a payable with no party; CategoryId is Guid.Empty and both dates are
    /// DateTime.MinValue until they are set.
    /// </summary>
    public string EntryType { get; init; } = FinancialEntryTypes.Payable;
    public string PartyType { get; init; } = FinancialPartyTypes.None;
    public Guid? CustomerId { get; init; }
    public Guid? SupplierId { get; init; }
    public Guid CategoryId { get; init; }
    public string Description { get; init; } = string.Empty;
    public string Reference { get; init; } = string.Empty;
    public decimal Amount { get; init; }
    public DateTime IssueDateUtc { get; init; }
    public DateTime DueDateUtc { get; init; }
    public string Notes { get; init; } = string.Empty;
}

public sealed class FinancialPaymentRequest
{
    /// <summary>
    /// The payment method is optional, so a payment can be recorded without one.
    /// </summary>
    public decimal Amount { get; init; }
    public DateTime PaymentDateUtc { get; init; }
    public Guid? PosPaymentMethodId { get; init; }
    public string Notes { get; init; } = string.Empty;
}

public sealed class FinancialCategoryDraft
{
    public Guid? Id { get; init; }
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// A new category draft has no Id, is an expense and is active.
    /// </summary>
    public string Type { get; init; } = FinancialCategoryTypes.Expense;
    public string Description { get; init; } = string.Empty;
    public bool IsActive { get; init; } = true;
}
