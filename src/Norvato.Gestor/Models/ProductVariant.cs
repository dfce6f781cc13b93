namespace Norvato.Gestor.Models;

/// <summary>
/// One size/color combination of a product. VariantKey identifies the combination and is unique
/// per product; a null SalePrice means the product's price applies.
/// </summary>
public sealed class ProductVariant
{
    public Guid Id { get; set; }
    public Guid ProductId { get; set; }
    public Guid? SizeId { get; set; }
    public Guid? ColorId { get; set; }
    public string VariantKey { get; set; } = string.Empty;
    public string VariantCode { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    public decimal? SalePrice { get; set; }
    public int StockQuantity { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    public Product Product { get; set; } = null!;
    public Size? Size { get; set; }
    public Color? Color { get; set; }
}
