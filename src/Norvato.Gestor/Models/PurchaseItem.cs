/*
 * Records one purchase line: how many units of one product variant were bought, at what unit cost,
 * with its discount and line total.
 */
namespace Norvato.Gestor.Models;

public sealed class PurchaseItem
{
    public Guid Id { get; set; }
    public Guid PurchaseId { get; set; }
    public Guid ProductVariantId { get; set; }
    public int Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal Discount { get; set; }
    public decimal Total { get; set; }

    public Purchase Purchase { get; set; } = null!;
    public ProductVariant ProductVariant { get; set; } = null!;
}
