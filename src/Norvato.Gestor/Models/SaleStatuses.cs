/*
 * String codes for the three states of a sale.
 */
namespace Norvato.Gestor.Models;

public static class SaleStatuses
{
    public const string Suspended = "SUSPENDED";
    public const string Completed = "COMPLETED";
    public const string Cancelled = "CANCELLED";
}
