namespace Norvato.Gestor.Models;

/// <summary>
/// A category of payables ("EXPENSE") or receivables ("REVENUE"); the name is unique per type.
/// </summary>
public sealed class FinancialCategory
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string NormalizedName { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    public ICollection<FinancialEntry> Entries { get; set; } = new List<FinancialEntry>();
}
