/*
 * Shapes purchases for the purchase screen. PurchaseListItem is a flat row with the supplier name
 * and date already turned into text. PurchaseDraft and its PurchaseDraftItem lines carry a new
 * purchase before it is saved.
 */
namespace Norvato.Gestor.Models;

public sealed class PurchaseListItem
{
    public Guid Id { get; init; }
    public string SupplierName { get; init; } = string.Empty;
    public string DocumentNumber { get; init; } = string.Empty;
    public string DateText { get; init; } = string.Empty;
    public string PaymentMethod { get; init; } = string.Empty;
    public decimal Total { get; init; }
    public int ItemCount { get; init; }
}

/// <summary>
/// A purchase as the purchase screen sends it; the payable fields count only with GeneratePayable.
/// </summary>
public sealed class PurchaseDraft
{
    public Guid SupplierId { get; init; }
    public DateTime PurchaseDateUtc { get; init; }
    public string DocumentNumber { get; init; } = string.Empty;
    public string PaymentMethod { get; init; } = string.Empty;
    public decimal Discount { get; init; }
    public string Notes { get; init; } = string.Empty;
    public bool GeneratePayable { get; init; }
    public DateTime? PayableDueDateUtc { get; init; }
    public Guid? PayableCategoryId { get; init; }
    public List<PurchaseDraftItem> Items { get; init; } = [];
}

public sealed class PurchaseDraftItem
{
    public Guid VariantId { get; init; }
    /// <summary>
    /// ProductName and VariantCode are display copies kept next to VariantId; PurchaseItem stores
    /// only the variant id.
    /// </summary>
    public string ProductName { get; init; } = string.Empty;
    public string VariantCode { get; init; } = string.Empty;
    public int Quantity { get; init; }
    public decimal UnitCost { get; init; }
    /// <summary>
    /// The draft line has no total of its own, unlike PurchaseItem, which stores Total.
    /// </summary>
    public decimal Discount { get; init; }
}
