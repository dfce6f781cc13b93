namespace Norvato.Gestor.Models;

/// <summary>
/// A sold line; the product texts are copied at sale time so the line survives product changes.
/// </summary>
public sealed class SaleItem
{
    public Guid Id { get; set; }
    public Guid SaleId { get; set; }
    public Guid? ProductId { get; set; }
    public Guid? ProductVariantId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string VariantCode { get; set; } = string.Empty;
    public string SizeName { get; set; } = string.Empty;
    public string ColorName { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Discount { get; set; }
    public decimal Total { get; set; }

    public Sale Sale { get; set; } = null!;
    public Product? Product { get; set; }
    public ProductVariant? ProductVariant { get; set; }
}
