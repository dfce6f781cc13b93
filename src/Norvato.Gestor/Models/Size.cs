/*
 * Holds a product size with a NormalizedName beside Name and an integer SortOrder; a new size
 * starts active.
 */
namespace Norvato.Gestor.Models;

public sealed class Size
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string NormalizedName { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}
