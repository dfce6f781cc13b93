/*
 * Carries a point-of-sale sale while it is being built. PosProductItem is a variant as offered,
 * with its effective price. SaleDraft is the cart with its SaleDraftItem lines, and
 * SalePaymentDraft is one payment to record. SaleListItem and SaleDetails carry stored sales back
 * for listing and viewing. Only SaleDraftItem notifies bound views, and only when Quantity is set.
 */
using System.ComponentModel;

namespace Norvato.Gestor.Models;

/// <summary>
/// A variant offered at the PDV or as an exchange replacement, with its effective price.
/// </summary>
public sealed class PosProductItem
{
    public Guid ProductId { get; set; }
    public Guid VariantId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string VariantCode { get; set; } = string.Empty;
    public string SizeName { get; set; } = string.Empty;
    public string ColorName { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    public decimal Price { get; set; }
    public int StockQuantity { get; set; }
}

/// <summary>
/// A sale being built at the PDV; Id is set when it resumes a suspended sale.
/// </summary>
public sealed class SaleDraft
{
    public Guid? Id { get; set; }
    public Guid? CustomerId { get; set; }
    public Guid CashSessionId { get; set; }
    public string TerminalCode { get; set; } = string.Empty;
    public decimal Discount { get; set; }
    public string Notes { get; set; } = string.Empty;
    public List<SaleDraftItem> Items { get; set; } = [];
}

/// <summary>
/// A cart line; Quantity changes when the same variant is added again, so the row notifies.
/// </summary>
public sealed class SaleDraftItem : INotifyPropertyChanged
{
    /// <summary>
    /// Backing field for Quantity; assigning it directly skips the change events.
    /// </summary>
    private int quantity;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid ProductId { get; set; }
    public Guid VariantId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string VariantCode { get; set; } = string.Empty;
    public string SizeName { get; set; } = string.Empty;
    public string ColorName { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Discount { get; set; }

    public int Quantity
    {
        get => quantity;
        set
        {
            quantity = value;
            // Total depends on Quantity, so a change event is raised for it too. The events fire
            // on every set, even when the value is unchanged, and UnitPrice and Discount have
            // plain setters that raise none.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Quantity)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Total)));
        }
    }

    /// <summary>
    /// Discount is an amount for the whole line, not per unit. The result is rounded to two places
    /// with halves going away from zero: 3 × 19.99 − 0.005 = 59.965 gives 59.97.
    /// </summary>
    public decimal Total => Math.Round((Quantity * UnitPrice) - Discount, 2, MidpointRounding.AwayFromZero);
}

public sealed class SalePaymentDraft
{
    public Guid PaymentMethodId { get; set; }
    public decimal Amount { get; set; }
    public decimal TenderedAmount { get; set; }
    public string? Reference { get; set; }
}

public sealed class SaleListItem
{
    public Guid Id { get; set; }
    public string SaleNumber { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string SellerName { get; set; } = string.Empty;
    public string DateText { get; set; } = string.Empty;
    public decimal Total { get; set; }
    public int ItemCount { get; set; }
    public string PaymentText { get; set; } = string.Empty;
}

public sealed class SaleDetails
{
    /// <summary>
    /// null! lets the property be non-nullable without an initial value, so it must be set before
    /// it is read.
    /// </summary>
    public Sale Sale { get; set; } = null!;
    public IReadOnlyList<SaleItem> Items { get; set; } = [];
    public IReadOnlyList<SalePayment> Payments { get; set; } = [];
}
