/*
 * A catalog brand with its display name, a normalized copy of the name, an active flag and UTC
 * creation and update stamps.
 */
namespace Norvato.Gestor.Models;

public sealed class Brand
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string NormalizedName { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}
