/*
 * Holds a product's catalog data (code, names, unit, prices, minimum stock, image and active flag)
 * and links it to an optional brand, an optional category and its variants.
 */
namespace Norvato.Gestor.Models;

/// <summary>
/// A product; its stock lives on the variants and StockQuantity holds their sum.
/// </summary>
public sealed class Product
{
    public Guid Id { get; set; }
    public string InternalCode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public Guid? BrandId { get; set; }
    public Guid? CategoryId { get; set; }
    public string Unit { get; set; } = string.Empty;
    public decimal CostPrice { get; set; }
    public decimal SalePrice { get; set; }
    /// <summary>
    /// Kept per product, not per variant; StockItem.MinimumStock carries it, and there a quantity
    /// at or below it counts as low.
    /// </summary>
    public int MinimumStock { get; set; }
    public int StockQuantity { get; set; }
    public bool IsActive { get; set; } = true;
    public string Observations { get; set; } = string.Empty;
    /// <summary>
    /// A file name only; ProductSheetDocument carries the full image path separately.
    /// </summary>
    public string? ImageFileName { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    public Brand? Brand { get; set; }
    public ProductCategory? Category { get; set; }
    public ICollection<ProductVariant> Variants { get; set; } = new List<ProductVariant>();
}
