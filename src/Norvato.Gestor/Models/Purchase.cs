namespace Norvato.Gestor.Models;

/// <summary>
/// A purchase from a supplier. PaymentMethod is free text ("Dinheiro", "PIX", ...), not a
/// point-of-sale payment method.
/// </summary>
public sealed class Purchase
{
    public Guid Id { get; set; }
    public Guid SupplierId { get; set; }
    public DateTime PurchaseDateUtc { get; set; }
    public string DocumentNumber { get; set; } = string.Empty;
    public string PaymentMethod { get; set; } = string.Empty;
    public decimal Discount { get; set; }
    public decimal Total { get; set; }
    public string Notes { get; set; } = string.Empty;
    public Guid? CreatedByUserId { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    public Supplier Supplier { get; set; } = null!;
    public ICollection<PurchaseItem> Items { get; set; } = new List<PurchaseItem>();
}
