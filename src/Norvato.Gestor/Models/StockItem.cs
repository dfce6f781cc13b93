/*
 * Shapes stock data for the screens. StockItem is one variant's quantity with its prices and
 * minimum, and derives low-stock and out-of-stock flags from them. StockMovementListItem is one
 * logged movement as a display row, and StockMovementRequest carries a movement to apply.
 */
namespace Norvato.Gestor.Models;

/// <summary>
/// One variant with its stock. Low stock follows the dashboard's rule: at or below the product's
/// minimum.
/// </summary>
public sealed class StockItem
{
    public Guid ProductId { get; init; }
    public Guid VariantId { get; init; }
    public string ProductName { get; init; } = string.Empty;
    public string InternalCode { get; init; } = string.Empty;
    public string VariantCode { get; init; } = string.Empty;
    public string SizeName { get; init; } = string.Empty;
    public string ColorName { get; init; } = string.Empty;
    public string? Barcode { get; init; }
    public int Quantity { get; init; }
    public int MinimumStock { get; init; }
    public decimal SalePrice { get; init; }
    public decimal CostPrice { get; init; }
    /// <summary>
    /// Both comparisons include equality. With MinimumStock 5, a quantity of 5 is low. With
    /// MinimumStock 0, a quantity of 0 is both low and out of stock, and a negative quantity also
    /// counts as out.
    /// </summary>
    public bool IsLowStock => Quantity <= MinimumStock;
    public bool IsOutOfStock => Quantity <= 0;
}

public sealed class StockMovementListItem
{
    public long Id { get; init; }
    public string ProductName { get; init; } = string.Empty;
    public string VariantText { get; init; } = string.Empty;
    public string MovementType { get; init; } = string.Empty;
    public int Quantity { get; init; }
    public int PreviousQuantity { get; init; }
    public int NewQuantity { get; init; }
    public string Reason { get; init; } = string.Empty;
    public string DateText { get; init; } = string.Empty;
}

/// <summary>A movement to apply; MovementType is one of StockMovementTypes.</summary>
public sealed class StockMovementRequest
{
    public Guid VariantId { get; init; }
    /// <summary>
    /// A request with no type given defaults to an entry.
    /// </summary>
    public string MovementType { get; init; } = StockMovementTypes.Entry;
    public int Quantity { get; init; }
    public string Reason { get; init; } = string.Empty;
    public string? Reference { get; init; }
    public string? Notes { get; init; }
}
