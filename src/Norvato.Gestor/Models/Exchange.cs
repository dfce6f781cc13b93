/*
 * Defines string codes for receipt layouts, receipt document types, exchange statuses and
 * settlement types. It also defines the Exchange entity, which holds returned and replacement
 * totals and the settlement. The entity links to the original sale, the cash session and an
 * optional payment method.
 */
namespace Norvato.Gestor.Models;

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

public static class ExchangeSettlementTypes
{
    public const string None = "NONE";
    public const string Charge = "CHARGE";
    public const string Refund = "REFUND";
}

/// <summary>
/// An exchange against a completed sale: items come back, replacements go out, and the
/// difference is settled as a charge or a refund (or nothing when it balances).
/// </summary>
public sealed class Exchange
{
    public Guid Id { get; set; }
    public string ExchangeNumber { get; set; } = string.Empty;
    public Guid OriginalSaleId { get; set; }
    public Guid CashSessionId { get; set; }
    public Guid? UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string Status { get; set; } = ExchangeStatuses.Completed;
    public decimal ReturnedAmount { get; set; }
    public decimal ReplacementAmount { get; set; }
    public decimal DifferenceAmount { get; set; }
    /// <summary>
    /// A new instance starts with settlement None, SettlementAmount zero and no payment method,
    /// which is the balanced case.
    /// </summary>
    public string SettlementType { get; set; } = ExchangeSettlementTypes.None;
    public decimal SettlementAmount { get; set; }
    public Guid? PosPaymentMethodId { get; set; }
    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// Both timestamps default to the UTC time of construction, so CompletedAtUtc equals the
    /// creation time unless it is set.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime CompletedAtUtc { get; set; } = DateTime.UtcNow;

    public Sale OriginalSale { get; set; } = null!;
    public CashSession CashSession { get; set; } = null!;
    public PosPaymentMethod? PosPaymentMethod { get; set; }
    /// <summary>
    /// Both item collections start as empty lists, so items can be added to a new instance without
    /// a null check.
    /// </summary>
    public ICollection<ExchangeReturnItem> ReturnItems { get; set; } = new List<ExchangeReturnItem>();
    public ICollection<ExchangeReplacementItem> ReplacementItems { get; set; } = new List<ExchangeReplacementItem>();
}
