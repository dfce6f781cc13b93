namespace Norvato.Gestor.Models;

/// <summary>
/// The update settings kept in AppSettings; the interval stays between the UpdateDefaults limits.
/// </summary>
public sealed class UpdateSettings
{
    public string ServerUrl { get; set; } = UpdateDefaults.ServerUrl;
    public bool CheckOnStartup { get; set; } = true;
    public int CheckIntervalHours { get; set; } = UpdateDefaults.CheckIntervalHours;
}

/// <summary>
/// A newer version offered by the server's manifest. PackageUrl is relative to the server address
/// or absolute; an empty Sha256 skips the package check, as UpdateInstaller.ValidatePackage does.
/// </summary>
public sealed class UpdateAvailability
{
    public string LatestVersion { get; init; } = string.Empty;
    public string ReleaseNotes { get; init; } = string.Empty;
    public string PackageUrl { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public long SizeBytes { get; init; }

    public string SizeText => SizeBytes switch
    {
        >= 1024L * 1024L => $"{SizeBytes / 1024.0 / 1024.0:0.00} MB",
        >= 1024L => $"{SizeBytes / 1024.0:0.00} KB",
        _ => $"{SizeBytes} bytes"
    };
}

/// <summary>What the start-up prompt shows when a newer version is found.</summary>
public sealed record UpdateAvailableInfo(string CurrentVersion, string LatestVersion, string ReleaseNotes, string SizeText);
