/*
 * Metadata for one backup: schema and app versions, kind, reason, the user and machine that made
 * it, and the database file's name, size and SHA-256 hash. CreatedAtLocal is computed for display
 * and left out of JSON serialization.
 */
using System.Text.Json.Serialization;

namespace Norvato.Gestor.Models;

public sealed class BackupManifest
{
    public int SchemaVersion { get; set; }
    public string AppVersion { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public string Kind { get; set; } = BackupKinds.Unknown;
    public string Reason { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    public long DatabaseSizeBytes { get; set; }
    public string DatabaseFileName { get; set; } = BackupKinds.DatabaseFileName;
    public string DatabaseSha256 { get; set; } = string.Empty;

    [JsonIgnore]
    public DateTime CreatedAtLocal => CreatedAtUtc.ToLocalTime();
}
