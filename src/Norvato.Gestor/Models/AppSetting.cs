/*
 * Stored application setting: a key, an optional value and the UTC time of its last update.
 */
namespace Norvato.Gestor.Models;

public sealed class AppSetting
{
    public string Key { get; set; } = string.Empty;
    public string? Value { get; set; }
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}
