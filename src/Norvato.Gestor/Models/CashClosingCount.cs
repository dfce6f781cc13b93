namespace Norvato.Gestor.Models;

/// <summary>
/// The amount counted for one payment method when a cash session closes.
/// </summary>
public sealed class CashClosingCount
{
    public Guid Id { get; set; }
    public Guid CashSessionId { get; set; }
    public Guid? PosPaymentMethodId { get; set; }
    public decimal ExpectedAmount { get; set; }
    public decimal CountedAmount { get; set; }
    public decimal DifferenceAmount { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    public CashSession CashSession { get; set; } = null!;
    public PosPaymentMethod? PosPaymentMethod { get; set; }
}
