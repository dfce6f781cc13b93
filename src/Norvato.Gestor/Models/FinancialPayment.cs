namespace Norvato.Gestor.Models;

/// <summary>
/// A payment against a financial entry; a reversed payment stays, marked IsReversed.
/// </summary>
public sealed class FinancialPayment
{
    public Guid Id { get; set; }
    public Guid EntryId { get; set; }
    public DateTime PaymentDateUtc { get; set; }
    public decimal Amount { get; set; }
    public Guid? PosPaymentMethodId { get; set; }
    public string Notes { get; set; } = string.Empty;
    public bool IsReversed { get; set; }
    public DateTime? ReversedAtUtc { get; set; }
    /// <summary>No foreign key.</summary>
    public Guid? ReversedByUserId { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    public FinancialEntry Entry { get; set; } = null!;
    public PosPaymentMethod? PosPaymentMethod { get; set; }
    public User? CreatedByUser { get; set; }
}
