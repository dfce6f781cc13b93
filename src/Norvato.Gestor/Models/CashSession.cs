/*
 * A register session that links the user who opened it and the user who closed it, its closing
 * counts, its cash movements and its sales.
 */
namespace Norvato.Gestor.Models;

/// <summary>
/// A cash register session on one terminal; a terminal has at most one session with Status "OPEN".
/// </summary>
public sealed class CashSession
{
    public Guid Id { get; set; }
    public string TerminalCode { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public Guid OpenedByUserId { get; set; }
    public DateTime OpenedAtUtc { get; set; }
    /// <summary>
    /// ClosedByUserId and ClosedAtUtc are nullable, so a session can exist with no closer and no
    /// closing time.
    /// </summary>
    public Guid? ClosedByUserId { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    /// <summary>
    /// A new session object starts numbering its sales at 1.
    /// </summary>
    public int NextSaleNumber { get; set; } = 1;
    public string Notes { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    public User OpenedBy { get; set; } = null!;
    public User? ClosedBy { get; set; }
    public ICollection<CashClosingCount> ClosingCounts { get; set; } = new List<CashClosingCount>();
    public ICollection<CashMovement> Movements { get; set; } = new List<CashMovement>();
    public ICollection<Sale> Sales { get; set; } = new List<Sale>();
}
