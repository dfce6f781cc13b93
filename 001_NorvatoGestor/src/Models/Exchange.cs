namespace Norvato.Gestor.Models;

/// <summary>
/// Receipts print either on a thermal roll or on an A4 page.
/// </summary>
public static class ReceiptLayoutKinds
{
    public const string Thermal = "THERMAL";
    public const string A4 = "A4";
}

public static class ReceiptDocumentTypes
{
    public const string Sale = "SALE";
    public const string Exchange = "EXCHANGE";
}

public static class ExchangeStatuses
{
    public const string Completed = "COMPLETED";
    public const string Cancelled = "CANCELLED";
}

/// <summary>
/// None means the exchange balanced out, Charge means the customer pays more and Refund means money
/// goes back.
/// </summary>
public static class ExchangeSettlementTypes
{
    public const string None = "NONE";
    public const string Charge = "CHARGE";
    public const string Refund = "REFUND";
}
