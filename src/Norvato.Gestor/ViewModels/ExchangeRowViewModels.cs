using Norvato.Gestor.Models;

namespace Norvato.Gestor.ViewModels;

/// <summary>
/// A sold line on the exchange screen. ReturnQuantity is kept between 0 and what is still
/// returnable, and is valued at the line's share of what was paid, as ExchangeService does.
/// </summary>
public sealed class ExchangeReturnRowViewModel(ExchangeSaleItemOption item) : ObservableObject
{
    private int returnQuantity;

    public event Action? StateChanged;

    public Guid SaleItemId => item.SaleItemId;
    public string ProductText => $"{item.ProductName} {item.VariantCode} {item.SizeName} {item.ColorName}".Trim();
    public int Quantity => item.Quantity;
    public int ReturnedQuantity => item.ReturnedQuantity;
    public int AvailableQuantity => Math.Max(0, item.Quantity - item.ReturnedQuantity);
    public decimal UnitPrice => item.Quantity == 0 ? 0m : Math.Round(item.Total / item.Quantity, 2, MidpointRounding.AwayFromZero);
    public decimal ReturnTotal => item.Quantity == 0 ? 0m : Math.Round(item.Total * ReturnQuantity / item.Quantity, 2, MidpointRounding.AwayFromZero);

    public int ReturnQuantity
    {
        get => returnQuantity;
        set
        {
            if (SetProperty(ref returnQuantity, Math.Clamp(value, 0, AvailableQuantity)))
            {
                OnPropertyChanged(nameof(ReturnTotal));
                StateChanged?.Invoke();
            }
        }
    }
}

/// <summary>
/// A product taken in exchange, at its current sale price.
/// </summary>
public sealed class ExchangeReplacementRowViewModel(PosProductItem product, int quantity) : ObservableObject
{
    private int quantity = quantity;

    public event Action? StateChanged;

    public Guid VariantId => product.VariantId;
    public string ProductText => $"{product.ProductName} {product.VariantCode} {product.SizeName} {product.ColorName}".Trim();
    public decimal UnitPrice => product.Price;
    public decimal Total => Math.Round(product.Price * Quantity, 2, MidpointRounding.AwayFromZero);

    public int Quantity
    {
        get => quantity;
        set
        {
            if (SetProperty(ref quantity, value))
            {
                OnPropertyChanged(nameof(Total));
                StateChanged?.Invoke();
            }
        }
    }
}
