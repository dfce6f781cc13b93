/*
 * One replacement line of an exchange, linking the exchange and the product variant, with the
 * product's code, name, variant, size, colour and barcode stored beside its quantity, unit price
 * and total.
 */
namespace Norvato.Gestor.Models;

/// <summary>
/// A product taken in place of the returned ones in an exchange.
/// </summary>
public sealed class ExchangeReplacementItem
{
    public Guid Id { get; set; }
    public Guid ExchangeId { get; set; }
    public Guid ProductId { get; set; }
    public Guid ProductVariantId { get; set; }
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
    public ProductVariant ProductVariant { get; set; } = null!;
}
