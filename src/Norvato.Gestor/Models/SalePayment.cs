namespace Norvato.Gestor.Models;

/// <summary>
/// One payment of a sale; the method's code and name are copied at payment time.
/// </summary>
public sealed class SalePayment
{
    public Guid Id { get; set; }
    public Guid SaleId { get; set; }
    public Guid? PosPaymentMethodId { get; set; }
    public string PaymentCode { get; set; } = string.Empty;
    public string PaymentName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public decimal TenderedAmount { get; set; }
    public string? Reference { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    public Sale Sale { get; set; } = null!;
    public PosPaymentMethod? PosPaymentMethod { get; set; }
}
