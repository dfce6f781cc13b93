/*
 * Defines the status codes for cash sessions, the codes for kinds of cash movement, and the
 * CashMovement entity. That entity records one signed amount in a session with optional links to a
 * payment method, a sale payment and an exchange.
 */
namespace Norvato.Gestor.Models;

public static class CashSessionStatuses
{
    public const string Open = "OPEN";
    public const string Closed = "CLOSED";
}

public static class CashMovementTypes
{
    public const string Opening = "OPENING";
    public const string Sale = "SALE";
    public const string Withdrawal = "WITHDRAWAL";
    public const string Supply = "SUPPLY";
    public const string ExchangeCharge = "EXCHANGE_CHARGE";
    public const string ExchangeRefund = "EXCHANGE_REFUND";
}

/// <summary>
/// One entry in a cash session; Amount is signed (withdrawals are negative).
/// </summary>
public sealed class CashMovement
{
    public long Id { get; set; }
    public Guid CashSessionId { get; set; }
    public string MovementType { get; set; } = string.Empty;
    public Guid? PosPaymentMethodId { get; set; }
    public decimal Amount { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string? Reference { get; set; }
    public Guid? SalePaymentId { get; set; }
    /// <summary>The exchange that caused the movement; no foreign key.</summary>
    public Guid? ExchangeId { get; set; }
    public Guid? UserId { get; set; }
    /// <summary>
    /// Defaults to the UTC time at which the object is constructed.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Initialised with null! only to satisfy nullable checks, so on a new instance it really is
    /// null until assigned; CashSessionId is the value that is always present.
    /// </summary>
    public CashSession CashSession { get; set; } = null!;
    public PosPaymentMethod? PosPaymentMethod { get; set; }
    public SalePayment? SalePayment { get; set; }
}
