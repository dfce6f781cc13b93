using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Constants;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

/// <summary>
/// Online update: reads the manifest (latest.json) at the configured server address, downloads and
/// checks the package, makes the safety backup and writes the request that Norvato.Updater applies
/// once the program has closed. Its settings are kept in AppSettings, as BackupService keeps its own.
/// </summary>
public sealed class UpdateService
{
    public const string ManifestFileName = "latest.json";

    /// <summary>
    /// Every key starts with "update.", because ReadSettingsAsync loads only that prefix. A key
    /// without it would never be read back.
    /// </summary>
    private const string ServerUrlKey = "update.server_url";
    private const string CheckOnStartupKey = "update.check_on_startup";
    private const string CheckIntervalKey = "update.check_interval_hours";
    private const string LastCheckKey = "update.last_check_utc";
    /// <summary>
    /// Applies to every request through httpClient. A timeout arrives as TaskCanceledException,
    /// which both network methods tell apart from the caller's own cancellation.
    /// </summary>
    private const int RequestTimeoutSeconds = 30;

    /// <summary>
    /// Case-insensitive, so "version" and "Version" in latest.json bind to the same property.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly AppDbContext context;
    private readonly AuditService auditService;
    private readonly BackupService backupService;
    private readonly HttpClient httpClient;

    public UpdateService(AppDbContext context, AuditService auditService, BackupService backupService)
    {
        this.context = context;
        this.auditService = auditService;
        this.backupService = backupService;
        // One client for each service instance, shared by the manifest check and the package
        // download.
        httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(RequestTimeoutSeconds) };
    }

    public string CurrentVersion => AppConstants.CurrentVersion;

    /// <summary>The data folder beside the database, where the Updater reads the request.</summary>
    public string DataDirectory => Path.GetDirectoryName(DatabasePathProvider.GetDatabasePath(context))!;

    /// <summary>A request is written and its package is still in the updates folder.</summary>
    public bool HasPendingUpdate => UpdateInstaller.ReadPendingRequest(DataDirectory) is { } request
        && File.Exists(Path.Combine(UpdateInstaller.PackageFolder(DataDirectory), request.PackageFileName));

    /// <summary>What the Updater left behind: its failure, else the last update applied; empty when none.</summary>
    public string LastUpdateText => UpdateInstaller.ReadFailureReceipt(DataDirectory) is { } failed
        ? $"A atualização para a versão {failed.TargetVersion} falhou em {failed.FailedAtUtc.ToLocalTime():dd/MM/yyyy HH:mm:ss}: {failed.Message}"
        : UpdateInstaller.ReadAppliedReceipt(DataDirectory) is { } applied
            ? $"Atualizado da versão {applied.PreviousVersion} para a {applied.NewVersion} em {applied.AppliedAtLocalText} por {applied.RequestedByUserName}."
            : string.Empty;

    /// <summary>
    /// Missing values fall back to defaults. Checking on start stays on unless the stored text is
    /// "false" in any case. An unparsable or non-positive interval becomes the default.
    /// </summary>
    public async Task<UpdateSettings> GetSettingsAsync(CancellationToken cancellationToken = default)
    {
        var values = await ReadSettingsAsync(cancellationToken).ConfigureAwait(false);
        return new UpdateSettings
        {
            ServerUrl = UpdateInstaller.NormalizeServerUrl(values.GetValueOrDefault(ServerUrlKey)),
            CheckOnStartup = !string.Equals(values.GetValueOrDefault(CheckOnStartupKey), "false", StringComparison.OrdinalIgnoreCase),
            CheckIntervalHours = ClampInterval(int.TryParse(values.GetValueOrDefault(CheckIntervalKey), NumberStyles.Integer, CultureInfo.InvariantCulture, out var hours) ? hours : 0)
        };
    }

    public async Task<UpdateSettings> SaveSettingsAsync(UpdateSettings settings, CancellationToken cancellationToken = default)
    {
        // The permission is checked before anything is touched. Unlike DownloadAndScheduleAsync,
        // this throws instead of returning a result.
        if (!await ServiceAuthorization.HasPermissionAsync(context, auditService.CurrentUserId, "updates.manage", cancellationToken).ConfigureAwait(false))
        {
            throw new UnauthorizedAccessException("Você não tem permissão para alterar as configurações de atualização.");
        }

        var serverUrl = UpdateInstaller.NormalizeServerUrl(settings.ServerUrl);
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            throw new ArgumentException("Informe um endereço http:// ou https:// válido para o servidor de atualizações.");
        }

        await SetSettingAsync(ServerUrlKey, serverUrl, cancellationToken).ConfigureAwait(false);
        await SetSettingAsync(CheckOnStartupKey, settings.CheckOnStartup ? "true" : "false", cancellationToken).ConfigureAwait(false);
        await SetSettingAsync(CheckIntervalKey, ClampInterval(settings.CheckIntervalHours).ToString(CultureInfo.InvariantCulture), cancellationToken).ConfigureAwait(false);
        // SetSettingAsync only stages changes. Nothing is stored until this save, and the audit
        // entry is written only after it succeeds.
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await auditService.RecordAsync(auditService.CurrentUserId, auditService.CurrentUserName,
            "UPDATE_SETTINGS_UPDATED", "AppSetting", ServerUrlKey, $"Servidor: {serverUrl}", cancellationToken).ConfigureAwait(false);
        // Read back so the caller sees the normalized address and the clamped interval, not what
        // it sent.
        return await GetSettingsAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>True when checking on start is on and the interval has passed since the last check.</summary>
    public async Task<bool> ShouldCheckAsync(CancellationToken cancellationToken = default)
    {
        var settings = await GetSettingsAsync(cancellationToken).ConfigureAwait(false);
        if (!settings.CheckOnStartup)
        {
            return false;
        }

        // Read a second time because UpdateSettings does not carry the last-check time.
        var values = await ReadSettingsAsync(cancellationToken).ConfigureAwait(false);
        // A missing or unreadable last check counts as due. With a 24-hour interval, a check 23
        // hours ago gives false and one 25 hours ago gives true.
        return !DateTime.TryParse(values.GetValueOrDefault(LastCheckKey), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var lastCheck)
            || DateTime.UtcNow - lastCheck >= TimeSpan.FromHours(settings.CheckIntervalHours);
    }

    public async Task RegisterCheckAsync(CancellationToken cancellationToken = default)
    {
        // Round-trip "O" format in UTC, which ShouldCheckAsync parses back with RoundtripKind.
        await SetSettingAsync(LastCheckKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture), cancellationToken).ConfigureAwait(false);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Availability is null when the server offers no newer version. Network, server and manifest
    /// faults come back as a failed result with the reason.
    /// </summary>
    public async Task<UpdateCheckResult> CheckDetailedAsync(CancellationToken cancellationToken = default)
    {
        var settings = await GetSettingsAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var response = await httpClient.GetAsync(UpdateInstaller.CombineServerUrl(settings.ServerUrl, ManifestFileName), cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return new UpdateCheckResult(false, $"o servidor respondeu {(int)response.StatusCode} ao pedir {ManifestFileName}.", null);
            }

            var manifest = JsonSerializer.Deserialize<UpdateManifest>(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), JsonOptions);
            // The version must parse and a package URL must exist. Release notes and Sha256 are
            // optional and become empty strings below.
            if (manifest is null || !UpdateInstaller.TryParse(manifest.Version, out _) || string.IsNullOrWhiteSpace(manifest.PackageUrl))
            {
                return new UpdateCheckResult(false, "o manifesto do servidor não informa a versão e o pacote.", null);
            }

            // Equal or older versions succeed with null availability, meaning there is nothing to
            // offer.
            if (!UpdateInstaller.IsNewerVersion(CurrentVersion, manifest.Version))
            {
                return new UpdateCheckResult(true, string.Empty, null);
            }

            return new UpdateCheckResult(true, string.Empty, new UpdateAvailability
            {
                LatestVersion = manifest.Version.Trim(),
                ReleaseNotes = manifest.ReleaseNotes ?? string.Empty,
                PackageUrl = manifest.PackageUrl,
                Sha256 = manifest.Sha256 ?? string.Empty,
                SizeBytes = manifest.SizeBytes
            });
        }
        catch (JsonException)
        {
            return new UpdateCheckResult(false, "o manifesto do servidor é inválido.", null);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new UpdateCheckResult(false, "o servidor de atualizações não respondeu a tempo.", null);
        }
        catch (HttpRequestException exception)
        {
            return new UpdateCheckResult(false, exception.Message, null);
        }
    }

    /// <summary>
    /// Downloads the package into UpdateInstaller.PackageFolder, checks it, makes the safety backup
    /// and writes the request the Updater reads. A package that fails is deleted.
    /// </summary>
    public async Task<UpdateOperationResult> DownloadAndScheduleAsync(UpdateAvailability availability, IProgress<UpdateProgress>? progress, CancellationToken cancellationToken = default)
    {
        if (!await ServiceAuthorization.HasPermissionAsync(context, auditService.CurrentUserId, "updates.manage", cancellationToken).ConfigureAwait(false))
        {
            // Returned as a failed result, so the screen can show it without catching.
            return new UpdateOperationResult(false, "Você não tem permissão para instalar atualizações.");
        }

        var settings = await GetSettingsAsync(cancellationToken).ConfigureAwait(false);
        // A bare file name, as the Updater requires; the version was checked by TryParse.
        var packageFileName = $"Norvato.Gestor-{availability.LatestVersion}.zip";
        var packagePath = Path.Combine(UpdateInstaller.PackageFolder(DataDirectory), packageFileName);
        try
        {
            // File.Create below needs the folder to exist.
            Directory.CreateDirectory(UpdateInstaller.PackageFolder(DataDirectory));
            // ResponseHeadersRead streams the body straight to disk instead of buffering the whole
            // package in memory.
            using (var response = await httpClient.GetAsync(UpdateInstaller.CombineServerUrl(settings.ServerUrl, availability.PackageUrl), HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // The Content-Length header is preferred and the manifest size is the fallback.
                // When both are 0, the percentage stays 0 for the whole download.
                var total = response.Content.Headers.ContentLength ?? availability.SizeBytes;
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using var target = File.Create(packagePath);
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    received += read;
                    // 40 MB received of 80 MB gives 50. Math.Min caps the value at 100 if more
                    // arrives than was announced.
                    var percent = total > 0 ? (int)Math.Min(100, received * 100 / total) : 0;
                    progress?.Report(new UpdateProgress(percent, $"Baixando a versão {availability.LatestVersion}… {percent}%"));
                }
            }

            // The using block above has closed the file by now, so the finished package can be
            // opened for validation.
            progress?.Report(new UpdateProgress(100, "Validando o pacote…"));
            if (!UpdateInstaller.ValidatePackage(packagePath, availability.Sha256, out var error))
            {
                // A package that fails validation is removed before any backup is made.
                UpdateInstaller.TryDelete(packagePath);
                return new UpdateOperationResult(false, error);
            }

            progress?.Report(new UpdateProgress(100, "Criando o backup de segurança…"));
            // The backup comes after validation, so a bad package never costs a backup. If it
            // fails, the package is removed and no request is written.
            var backup = await backupService.CreateRequiredBackupAsync($"Antes da atualização para a versão {availability.LatestVersion}", cancellationToken).ConfigureAwait(false);
            if (!backup.Succeeded)
            {
                UpdateInstaller.TryDelete(packagePath);
                return new UpdateOperationResult(false, "Não foi possível criar o backup de segurança: " + backup.Message);
            }

            // Written last, only once the package is valid and the backup exists, so
            // HasPendingUpdate never sees a request without its checked package.
            UpdateInstaller.WritePendingRequest(DataDirectory, new UpdateInstallerRequest
            {
                PackageFileName = packageFileName,
                TargetVersion = availability.LatestVersion,
                PreviousVersion = CurrentVersion,
                Hash = availability.Sha256,
                SafetyBackupFileName = backup.Backup?.FileName ?? string.Empty,
                RequestedByUserId = auditService.CurrentUserId?.ToString() ?? string.Empty,
                RequestedByUserName = auditService.CurrentUserName
            });
            await auditService.RecordAsync(auditService.CurrentUserId, auditService.CurrentUserName,
                "UPDATE_SCHEDULED", "Update", availability.LatestVersion, $"De {CurrentVersion} para {availability.LatestVersion}; pacote {packageFileName}", cancellationToken).ConfigureAwait(false);
            return new UpdateOperationResult(true, $"A versão {availability.LatestVersion} foi baixada e validada. O aplicativo vai fechar para instalar a atualização.");
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException
                                              || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            UpdateInstaller.TryDelete(packagePath);
            var reason = exception is TaskCanceledException ? "o servidor de atualizações não respondeu a tempo" : exception.Message;
            return new UpdateOperationResult(false, $"A atualização falhou: {reason}. O banco de dados foi preservado.");
        }
    }

    /// <summary>
    /// Only "update." keys are loaded, and null values read as empty strings.
    /// </summary>
    private Task<Dictionary<string, string>> ReadSettingsAsync(CancellationToken cancellationToken) =>
        context.AppSettings.AsNoTracking()
            .Where(item => item.Key.StartsWith("update."))
            .ToDictionaryAsync(item => item.Key, item => item.Value ?? string.Empty, cancellationToken);

    /// <summary>
    /// Zero or negative means unset and takes the default. Any other value is held between the
    /// minimum and maximum.
    /// </summary>
    private static int ClampInterval(int hours) =>
        hours <= 0 ? UpdateDefaults.CheckIntervalHours : Math.Clamp(hours, UpdateDefaults.MinimumCheckIntervalHours, UpdateDefaults.MaximumCheckIntervalHours);

    /// <summary>
    /// This only stages the change, so the caller must call SaveChangesAsync. UpdatedAtUtc is set
    /// only when an existing row changes.
    /// </summary>
    private async Task SetSettingAsync(string key, string value, CancellationToken cancellationToken)
    {
        var setting = await context.AppSettings.SingleOrDefaultAsync(item => item.Key == key, cancellationToken).ConfigureAwait(false);
        if (setting is null)
        {
            context.AppSettings.Add(new AppSetting { Key = key, Value = value });
            return;
        }

        setting.Value = value;
        setting.UpdatedAtUtc = DateTime.UtcNow;
    }

    /// <summary>The server's latest.json; names are matched ignoring case.</summary>
    private sealed class UpdateManifest
    {
        public string Version { get; set; } = string.Empty;
        public string? ReleaseNotes { get; set; }
        public string PackageUrl { get; set; } = string.Empty;
        public string? Sha256 { get; set; }
        /// <summary>
        /// 0 when the manifest omits it. It is used only as a fallback total for download progress.
        /// </summary>
        public long SizeBytes { get; set; }
    }
}

/// <summary>
/// When Succeeded is false, FailureMessage holds the reason. When it is true and Availability is
/// null, the installed version is current.
/// </summary>
public sealed record UpdateCheckResult(bool Succeeded, string FailureMessage, UpdateAvailability? Availability);

public sealed record UpdateProgress(int Percent, string Message);

public sealed record UpdateOperationResult(bool Succeeded, string Message);
