namespace Norvato.Gestor.Models;

/// <summary>
/// These strings are the values stored for a cash session's status.
/// </summary>
public static class CashSessionStatuses
{
    public const string Open = "OPEN";
    public const string Closed = "CLOSED";
}

/// <summary>
/// Each cash movement records one of these type strings; exchanges split into charges and refunds.
/// </summary>
public static class CashMovementTypes
{
    public const string Opening = "OPENING";
    public const string Sale = "SALE";
    public const string Withdrawal = "WITHDRAWAL";
    public const string Supply = "SUPPLY";
    public const string ExchangeCharge = "EXCHANGE_CHARGE";
    public const string ExchangeRefund = "EXCHANGE_REFUND";
}
