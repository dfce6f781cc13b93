namespace Norvato.Gestor.Models;

/// <summary>
/// One stock change; Quantity is the signed delta between PreviousQuantity and NewQuantity.
/// </summary>
public sealed class StockMovement
{
    public long Id { get; set; }
    public Guid ProductId { get; set; }
    public Guid? ProductVariantId { get; set; }
    public string MovementType { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public int PreviousQuantity { get; set; }
    public int NewQuantity { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string? Reference { get; set; }
    public Guid? UserId { get; set; }
    /// <summary>The exchange that caused the movement; no foreign key.</summary>
    public Guid? ExchangeId { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    public Product Product { get; set; } = null!;
    public ProductVariant? ProductVariant { get; set; }
}
