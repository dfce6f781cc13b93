/*
 * Data carriers for cash operations: a request to move money into or out of a session, one counted
 * amount per payment method at closing, and a row of a session's movement list.
 */
namespace Norvato.Gestor.Models;

/// <summary>A withdrawal (WITHDRAWAL) or supply (SUPPLY); Amount is given positive.</summary>
public sealed class CashMovementRequest
{
    public Guid CashSessionId { get; set; }
    public Guid PosPaymentMethodId { get; set; }
    public string MovementType { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string? Reference { get; set; }
}

public sealed class CashClosingInput
{
    public Guid PaymentMethodId { get; set; }
    public decimal CountedAmount { get; set; }
}

public sealed class CashMovementListItem
{
    public long Id { get; set; }
    public string MovementType { get; set; } = string.Empty;
    public string PaymentName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string Reason { get; set; } = string.Empty;
    /// <summary>
    /// Reference is never null in a list row, while the request's Reference may be null.
    /// </summary>
    public string Reference { get; set; } = string.Empty;
    public string DateText { get; set; } = string.Empty;
}
