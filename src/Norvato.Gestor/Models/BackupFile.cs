namespace Norvato.Gestor.Models;

/// <summary>
/// One backup zip in the backup folder, as listed and validated by BackupService.
/// </summary>
public sealed class BackupFile
{
    public string FileName { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTime CreatedAtLocal { get; set; }
    public string Kind { get; set; } = BackupKinds.Unknown;
    public string AppVersion { get; set; } = string.Empty;
    public int SchemaVersion { get; set; }
    public bool HasManifest { get; set; }

    public string CreatedAtText => CreatedAtLocal.ToString("dd/MM/yyyy HH:mm:ss");

    public string KindText => BackupKinds.Describe(Kind);

    /// <summary>Binary units with two decimals, as the backup screen shows its total.</summary>
    public string SizeText => SizeBytes switch
    {
        >= 1024L * 1024L * 1024L => $"{SizeBytes / 1024.0 / 1024.0 / 1024.0:0.00} GB",
        >= 1024L * 1024L => $"{SizeBytes / 1024.0 / 1024.0:0.00} MB",
        >= 1024L => $"{SizeBytes / 1024.0:0.00} KB",
        _ => $"{SizeBytes} bytes"
    };
}
