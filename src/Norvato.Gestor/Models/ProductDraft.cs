/*
 * Carries product data between the screens and the code that reads or saves it. ProductListItem is
 * a flat list row, ProductDraft with its ProductVariantDraft lines is the editable form, and
 * ProductSheet with ProductSheetDocument feeds the read-only sheet window. List and sheet types
 * use init-only properties and are filled once, while the drafts have setters so the editor can
 * change them. Brand and category appear as names in the list and sheet rows but as nullable ids
 * in the draft.
 */
namespace Norvato.Gestor.Models;

/// <summary>A product row in the products list.</summary>
public sealed class ProductListItem
{
    public Guid Id { get; init; }
    public string InternalCode { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string BrandName { get; init; } = string.Empty;
    public string CategoryName { get; init; } = string.Empty;
    public decimal SalePrice { get; init; }
    public int StockQuantity { get; init; }
    public int VariantCount { get; init; }
    public bool IsActive { get; init; }
}

/// <summary>A product as the editor loads and sends it; a null Id means a new product.</summary>
public sealed class ProductDraft
{
    public Guid? Id { get; set; }
    public string InternalCode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public Guid? BrandId { get; set; }
    public Guid? CategoryId { get; set; }
    /// <summary>
    /// A new draft starts with unit "UN", whereas Product.Unit starts empty.
    /// </summary>
    public string Unit { get; set; } = "UN";
    public decimal CostPrice { get; set; }
    public decimal SalePrice { get; set; }
    public int MinimumStock { get; set; }
    public int StockQuantity { get; set; }
    public bool IsActive { get; set; } = true;
    public string Observations { get; set; } = string.Empty;
    public string? ImageFileName { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, so lines can be added to a new draft without a
    /// null check.
    /// </summary>
    public List<ProductVariantDraft> Variants { get; set; } = [];
}

public sealed class ProductVariantDraft
{
    public Guid? Id { get; set; }
    public Guid? SizeId { get; set; }
    public Guid? ColorId { get; set; }
    public string VariantCode { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    /// <summary>
    /// Nullable like ProductVariant.SalePrice, where null means the product's price applies.
    /// </summary>
    public decimal? SalePrice { get; set; }
    public int StockQuantity { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>The product sheet ("ficha"): the product and one stock row per variant.</summary>
public sealed class ProductSheet
{
    public Guid Id { get; init; }
    public string InternalCode { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string BrandName { get; init; } = string.Empty;
    public string CategoryName { get; init; } = string.Empty;
    public string Unit { get; init; } = string.Empty;
    public decimal CostPrice { get; init; }
    public decimal SalePrice { get; init; }
    public int MinimumStock { get; init; }
    public int StockQuantity { get; init; }
    public bool IsActive { get; init; }
    public string Observations { get; init; } = string.Empty;
    public string? ImageFileName { get; init; }
    /// <summary>
    /// The dates arrive as ready-made text rather than DateTime values, so the sheet shows them as
    /// given.
    /// </summary>
    public string CreatedAtText { get; init; } = string.Empty;
    public string UpdatedAtText { get; init; } = string.Empty;
    /// <summary>
    /// Variant rows reuse StockItem, which also gives each row its low-stock and out-of-stock
    /// flags.
    /// </summary>
    public List<StockItem> Variants { get; init; } = [];
}

/// <summary>What the sheet window shows: the sheet and the full path of its image, if any.</summary>
public sealed class ProductSheetDocument
{
    public required ProductSheet Sheet { get; init; }
    public string? ImagePath { get; init; }
}
