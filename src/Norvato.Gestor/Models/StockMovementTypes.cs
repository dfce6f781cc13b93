/*
 * String codes for stock movement kinds, with separate in and out codes for exchanges.
 */
namespace Norvato.Gestor.Models;

public static class StockMovementTypes
{
    public const string Entry = "ENTRY";
    public const string Exit = "EXIT";
    public const string Adjustment = "ADJUSTMENT";
    public const string Inventory = "INVENTORY";
    public const string ExchangeIn = "EXCHANGE_IN";
    public const string ExchangeOut = "EXCHANGE_OUT";
}
