/*
 * Data carriers for exchanges: choosing a sale, showing its lines with what was already returned,
 * listing past exchanges, and the draft of returns and replacements that the user submits.
 */
namespace Norvato.Gestor.Models;

public sealed class ExchangeSaleListItem
{
    public Guid Id { get; set; }
    public string SaleNumber { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string DateText { get; set; } = string.Empty;
    public decimal Total { get; set; }
    public int ItemCount { get; set; }
}

public sealed class ExchangeSaleDetails
{
    public Guid SaleId { get; set; }
    public string SaleNumber { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public DateTime CompletedAtUtc { get; set; }
    public decimal Total { get; set; }
    public IReadOnlyList<ExchangeSaleItemOption> Items { get; set; } = [];
}

/// <summary>A sold line with the quantity already returned in completed exchanges.</summary>
public sealed class ExchangeSaleItemOption
{
    public Guid SaleItemId { get; set; }
    /// <summary>
    /// Both ids are nullable, so a sold line can still be offered when it no longer links to a
    /// product.
    /// </summary>
    public Guid? ProductId { get; set; }
    public Guid? ProductVariantId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string VariantCode { get; set; } = string.Empty;
    public string SizeName { get; set; } = string.Empty;
    public string ColorName { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    public int Quantity { get; set; }
    /// <summary>
    /// The quantity still open for return is Quantity minus ReturnedQuantity: 3 sold with 1
    /// returned leaves 2.
    /// </summary>
    public int ReturnedQuantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Discount { get; set; }
    public decimal Total { get; set; }
}

public sealed class ExchangeListItem
{
    public Guid Id { get; set; }
    public string ExchangeNumber { get; set; } = string.Empty;
    public string SaleNumber { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string DateText { get; set; } = string.Empty;
    public decimal ReturnedAmount { get; set; }
    public decimal ReplacementAmount { get; set; }
    public decimal DifferenceAmount { get; set; }
}

/// <summary>
/// A draft is tied to one sale and one cash session; its payment method is optional.
/// </summary>
public sealed class ExchangeDraft
{
    public Guid SaleId { get; set; }
    public Guid CashSessionId { get; set; }
    public Guid? PosPaymentMethodId { get; set; }
    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// Both lists start empty and are filled as the user picks lines.
    /// </summary>
    public List<ExchangeReturnDraft> Returns { get; set; } = [];
    public List<ExchangeReplacementDraft> Replacements { get; set; } = [];
}

public sealed class ExchangeReturnDraft
{
    /// <summary>
    /// A return names the sold line, while a replacement names a product variant, so the
    /// replacement need not come from the original sale.
    /// </summary>
    public Guid SaleItemId { get; set; }
    public int Quantity { get; set; }
}

public sealed class ExchangeReplacementDraft
{
    public Guid ProductVariantId { get; set; }
    public int Quantity { get; set; }
}
