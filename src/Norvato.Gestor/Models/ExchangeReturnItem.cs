namespace Norvato.Gestor.Models;

/// <summary>
/// A sold line brought back in an exchange; the product texts are copied from the sale item.
/// </summary>
public sealed class ExchangeReturnItem
{
    public Guid Id { get; set; }
    public Guid ExchangeId { get; set; }
    public Guid SaleItemId { get; set; }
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
    public decimal Total { get; set; }

    public Exchange Exchange { get; set; } = null!;
    public SaleItem SaleItem { get; set; } = null!;
}
