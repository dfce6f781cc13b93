/*
 * Records a sale at the point of sale with its status, terminal, cash session, seller and optional
 * customer, its money totals, and its items, payments and exchanges.
 */
namespace Norvato.Gestor.Models;

/// <summary>
/// A sale at the point of sale. SaleNumber is given on completion (e.g. "T1-000042") and is
/// unique when set.
/// </summary>
public sealed class Sale
{
    public Guid Id { get; set; }
    public string? SaleNumber { get; set; }
    public string Status { get; set; } = string.Empty;
    public string TerminalCode { get; set; } = string.Empty;
    public Guid? CustomerId { get; set; }
    public Guid CashSessionId { get; set; }
    /// <summary>
    /// SellerName is stored as text next to the optional SellerUserId, so the name stays readable
    /// even when no user is linked.
    /// </summary>
    public Guid? SellerUserId { get; set; }
    public string SellerName { get; set; } = string.Empty;
    public decimal Subtotal { get; set; }
    public decimal Discount { get; set; }
    public decimal Total { get; set; }
    /// <summary>
    /// On the receipt this value is shown under the label "Troco" for a sale.
    /// </summary>
    public decimal ChangeAmount { get; set; }
    public string Notes { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? SuspendedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public DateTime? CancelledAtUtc { get; set; }

    public Customer? Customer { get; set; }
    public CashSession CashSession { get; set; } = null!;
    public User? Seller { get; set; }
    public ICollection<SaleItem> Items { get; set; } = new List<SaleItem>();
    public ICollection<SalePayment> Payments { get; set; } = new List<SalePayment>();
    public ICollection<Exchange> Exchanges { get; set; } = new List<Exchange>();
}
