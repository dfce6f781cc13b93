using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Norvato.Gestor.Services;

/// <summary>
/// Data sent to the updater to request installing a package; RequestedAtUtc defaults to creation
/// time.
/// </summary>
public sealed class UpdateInstallerRequest
{
    public string PackageFileName { get; set; } = string.Empty;

    public string TargetVersion { get; set; } = string.Empty;

    public string PreviousVersion { get; set; } = string.Empty;

    public string Hash { get; set; } = string.Empty;

    public string SafetyBackupFileName { get; set; } = string.Empty;

    public string RequestedByUserId { get; set; } = string.Empty;

    public string RequestedByUserName { get; set; } = string.Empty;

    public DateTime RequestedAtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Record of a finished update, including the safety backup that allows going back.
/// </summary>
public sealed class UpdateAppliedReceipt
{
    public string PreviousVersion { get; set; } = string.Empty;

    public string NewVersion { get; set; } = string.Empty;

    public string SafetyBackupFileName { get; set; } = string.Empty;

    public string RequestedByUserName { get; set; } = string.Empty;

    public string RequestedByUserId { get; set; } = string.Empty;

    public DateTime AppliedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Converted with the machine's local time zone at read time, e.g. 14:30 UTC shows as 11:30 at
    /// UTC-3.
    /// </summary>
    public string AppliedAtLocalText => AppliedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");
}

/// <summary>
/// Record of a failed update; FailedAtUtc defaults to when the object is created.
/// </summary>
public sealed class UpdateFailureReceipt
{
    public string Message { get; set; } = string.Empty;

    public string TargetVersion { get; set; } = string.Empty;

    public DateTime FailedAtUtc { get; set; } = DateTime.UtcNow;
}
