/*
 * Creates, lists, validates, deletes and prunes zip backups of the SQLite database and its product
 * images, and restores them in two phases. Every operation finds the backup folder through
 * GetSettingsAsync, which reads AppSettings rows through the shared AppDbContext; that context is
 * also used for audit records and is released before the database file is replaced. RestoreAsync
 * only validates the chosen file, takes a PRE_RESTORE safety backup and writes a JSON request
 * beside the database. ApplyPendingRestoreIfNeededAsync must then run at startup, before the
 * database is used: it validates the backup again, copies the extracted database over the live
 * file and checks the result against the manifest hash. If that check fails, it rolls back from
 * the safety backup.
 */
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Constants;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

/// <summary>
/// Cria, lista, restaura e aplica a política de retenção dos backups do
/// Norvato | Gestor.
///
/// Um backup é um arquivo .zip contendo, além do manifesto com a versão do
/// esquema, uma cópia consistente do banco produzida por VACUUM INTO e as
/// imagens dos produtos.
///
/// A restauração NUNCA substitui o banco enquanto ele está em uso. Ela cria um
/// backup de segurança do estado atual, valida o arquivo escolhido e agenda a
/// troca para a próxima inicialização.
/// </summary>
public sealed class BackupService
{
    /// <summary>
    /// Shared EF context, used for settings rows, the database path, permission checks and, during
    /// a restore, for checkpointing and closing the live connection.
    /// </summary>
    private readonly AppDbContext context;
    /// <summary>
    /// Supplies the current user for permission checks and manifests, and records every audited
    /// backup event.
    /// </summary>
    private readonly AuditService auditService;

    /// <summary>
    /// Keys of the AppSettings rows that hold backup configuration; values are stored as
    /// invariant-culture text.
    /// </summary>
    private const string FolderKey = "backup.folder";
    private const string RetentionKey = "backup.retention_count";
    private const string AutomaticEnabledKey = "backup.automatic_enabled";
    private const string AutomaticIntervalKey = "backup.automatic_interval_hours";
    /// <summary>
    /// Bounds applied by Clamp: retention is 1 to 500 automatic backups, and the automatic interval
    /// is 1 to 720 hours.
    /// </summary>
    private const int MinimumRetention = 1;
    private const int MaximumRetention = 500;
    private const int MinimumInterval = 1;
    private const int MaximumInterval = 720;
    /// <summary>
    /// Number of copy attempts in TrySwapDatabaseAsync before a restore is deferred to the next
    /// start.
    /// </summary>
    private const int SwapAttempts = 5;
    /// <summary>
    /// Name of the restore request file, kept in the same directory as the database file, not in
    /// the backup folder.
    /// </summary>
    private const string PendingRestoreFileName = "loja.db.restore-pending";

    public BackupService(AppDbContext context, AuditService auditService)
    {
        this.context = context;
        this.auditService = auditService;
    }

    /// <summary>
    /// Used whenever the configured folder is blank: a "backups" subfolder next to the database
    /// file.
    /// </summary>
    public string DefaultFolder =>
        Path.Combine(Path.GetDirectoryName(DatabasePathProvider.GetDatabasePath(context))!, "backups");

    /// <summary>
    /// Its existence alone is what makes ApplyPendingRestoreIfNeededAsync act at startup.
    /// </summary>
    public string PendingRestorePath =>
        Path.Combine(Path.GetDirectoryName(DatabasePathProvider.GetDatabasePath(context))!,
            PendingRestoreFileName);

    /// <summary>
    /// Reads the four backup keys in one query and fills in defaults for any that are missing,
    /// empty or out of range.
    /// </summary>
    public async Task<BackupSettings> GetSettingsAsync(
        CancellationToken cancellationToken = default)
    {
        // AsNoTracking, so later calls see freshly saved values rather than cached entities;
        // duplicate keys would make ToDictionaryAsync throw.
        Dictionary<string, string> values = await context.AppSettings
            .AsNoTracking()
            .Where(item => item.Key == FolderKey || item.Key == RetentionKey ||
                           item.Key == AutomaticEnabledKey || item.Key == AutomaticIntervalKey)
            .ToDictionaryAsync(item => item.Key, item => item.Value ?? string.Empty,
                cancellationToken)
            .ConfigureAwait(false);

        // ParseInt turns missing or non-numeric text into 0, and Clamp then substitutes the
        // fallback. For example, retention "0" or absent becomes 10, "900" becomes 500 and "-3"
        // becomes 10; interval "abc" becomes 24. Automatic backup stays enabled unless the stored
        // value is "false" in any letter case, so "no" still means enabled.
        return new BackupSettings
        {
            FolderPath = values.TryGetValue(FolderKey, out string? folder) &&
                         !string.IsNullOrWhiteSpace(folder)
                ? folder
                : DefaultFolder,
            RetentionCount = Clamp(ParseInt(values.GetValueOrDefault(RetentionKey)!), 10,
                MinimumRetention, MaximumRetention),
            AutomaticEnabled = !values.TryGetValue(AutomaticEnabledKey, out string? enabled) ||
                               !string.Equals(enabled, "false", StringComparison.OrdinalIgnoreCase),
            AutomaticIntervalHours = Clamp(
                ParseInt(values.GetValueOrDefault(AutomaticIntervalKey)!), 24, MinimumInterval,
                MaximumInterval)
        };
    }

    /// <summary>
    /// Unlike the other guarded operations, a missing permission here throws instead of returning a
    /// result object.
    /// </summary>
    public async Task<BackupSettings> SaveSettingsAsync(
        BackupSettings settings,
        CancellationToken cancellationToken = default)
    {
        if (!await ServiceAuthorization
                .HasPermissionAsync(context, auditService.CurrentUserId, "backup.manage",
                    cancellationToken)
                .ConfigureAwait(false))
        {
            throw new UnauthorizedAccessException(
                "Você não tem permissão para alterar as configurações de backup.");
        }

        // A blank path falls back to DefaultFolder; otherwise the trimmed path is made absolute,
        // so relative input is resolved against the process's current directory.
        string folder = string.IsNullOrWhiteSpace(settings.FolderPath)
            ? DefaultFolder
            : Path.GetFullPath(settings.FolderPath.Trim());

        // Creating the folder up front proves it is usable. Any failure becomes an
        // ArgumentException carrying the original message, and nothing has been saved at that
        // point.
        try
        {
            Directory.CreateDirectory(folder);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or NotSupportedException or ArgumentException)
        {
            throw new ArgumentException(
                $"Não foi possível usar a pasta de backup informada: {exception.Message}");
        }

        // SetSettingAsync only stages inserts or updates on the context; none of the four values
        // is written until SaveChangesAsync below.
        await SetSettingAsync(FolderKey, folder, cancellationToken).ConfigureAwait(false);
        await SetSettingAsync(RetentionKey,
                Clamp(settings.RetentionCount, 10, MinimumRetention, MaximumRetention)
                    .ToString(CultureInfo.InvariantCulture), cancellationToken)
            .ConfigureAwait(false);
        await SetSettingAsync(AutomaticEnabledKey,
                settings.AutomaticEnabled ? "true" : "false", cancellationToken)
            .ConfigureAwait(false);
        await SetSettingAsync(AutomaticIntervalKey,
                Clamp(settings.AutomaticIntervalHours, 24, MinimumInterval, MaximumInterval)
                    .ToString(CultureInfo.InvariantCulture), cancellationToken)
            .ConfigureAwait(false);

        // Saves the four staged settings in one SaveChangesAsync call.
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await auditService.RecordAsync(auditService.CurrentUserId, auditService.CurrentUserName,
                "BACKUP_SETTINGS_UPDATED", "AppSetting", FolderKey, $"Pasta: {folder}",
                cancellationToken)
            .ConfigureAwait(false);
        // Retention runs after the save, so it reads the new count; lowering it from 10 to 3 with
        // 10 automatic backups deletes the 7 oldest immediately.
        await ApplyRetentionAsync(cancellationToken).ConfigureAwait(false);
        // Returns the values as re-read from the database, so the caller sees the clamped numbers
        // rather than what it submitted.
        return await GetSettingsAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only .zip files directly in the folder are listed; a missing folder yields an empty list
    /// rather than an error.
    /// </summary>
    public async Task<IReadOnlyList<BackupFile>> ListAsync(
        CancellationToken cancellationToken = default)
    {
        BackupSettings settings = await GetSettingsAsync(cancellationToken).ConfigureAwait(false);
        // Missing folder: returns an empty list instead of throwing.
        if (!Directory.Exists(settings.FolderPath)) return Array.Empty<BackupFile>();

        var files = new List<BackupFile>();
        foreach (string path in Directory.EnumerateFiles(settings.FolderPath, "*.zip",
                     SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var info = new FileInfo(path);
            // A zip without a readable manifest is still listed, dated by its last write time and
            // with kind "UNKNOWN". Because its kind is never "AUTOMATIC", retention never deletes
            // it.
            BackupManifest? manifest = ReadManifest(path);
            files.Add(new BackupFile
            {
                FileName = info.Name,
                FullPath = info.FullName,
                SizeBytes = info.Length,
                CreatedAtLocal = manifest?.CreatedAtLocal ?? info.LastWriteTime,
                Kind = manifest?.Kind ?? "UNKNOWN",
                AppVersion = manifest?.AppVersion ?? string.Empty,
                SchemaVersion = manifest?.SchemaVersion ?? 0,
                HasManifest = manifest is not null
            });
        }

        // Newest first; equal timestamps are ordered by file name descending, case-insensitively,
        // so a "-2" suffix comes before the base name.
        return files
            .OrderByDescending(item => item.CreatedAtLocal)
            .ThenByDescending(item => item.FileName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The only creation entry point that checks permission; it reports refusal as a failed result
    /// rather than throwing.
    /// </summary>
    public async Task<BackupOperationResult> CreateManualBackupAsync(
        CancellationToken cancellationToken = default)
    {
        if (!await ServiceAuthorization.HasPermissionAsync(context,
                    auditService.CurrentUserId, "backup.manage", cancellationToken)
                .ConfigureAwait(false))
        {
            return new BackupOperationResult(false, "Você não tem permissão para criar backups.",
                null, 0);
        }

        // Manual backups are excluded from retention, which only prunes "AUTOMATIC" ones.
        return await CreateBackupAsync("MANUAL", "Backup manual", cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Does no permission check; it depends only on the enabled flag and the age of the newest
    /// automatic backup.
    /// </summary>
    public async Task<BackupOperationResult> CreateAutomaticBackupIfDueAsync(
        string reason,
        CancellationToken cancellationToken = default)
    {
        BackupSettings settings = await GetSettingsAsync(cancellationToken).ConfigureAwait(false);
        if (!settings.AutomaticEnabled)
        {
            return new BackupOperationResult(false,
                "O backup automático está desativado nas configurações.", null, 0);
        }

        // Lists the folder, including reading each zip's manifest, to find the most recent
        // automatic backup.
        BackupFile? newest = (await ListAsync(cancellationToken).ConfigureAwait(false))
            .Where(item => item.Kind == "AUTOMATIC")
            .OrderByDescending(item => item.CreatedAtLocal)
            .FirstOrDefault();
        // Compared in local time. For example, with a 24-hour interval, an automatic backup made
        // 23 hours ago causes a skip; at 24 hours or more a new one is created.
        if (newest is not null &&
            DateTime.Now - newest.CreatedAtLocal < TimeSpan.FromHours(settings.AutomaticIntervalHours))
        {
            return new BackupOperationResult(false,
                $"Já existe um backup automático de {newest.CreatedAtText}.", newest, 0);
        }

        // The caller's reason text is stored in the manifest and in the audit entry.
        return await CreateBackupAsync("AUTOMATIC", reason, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Cria um backup automático imediatamente, sem verificar o intervalo
    /// configurado nem a permissão do usuário.
    /// </summary>
    public Task<BackupOperationResult> CreateRequiredBackupAsync(
        string reason,
        CancellationToken cancellationToken = default)
        => CreateBackupAsync("AUTOMATIC", reason, cancellationToken);

    /// <summary>
    /// Checks that the zip has a manifest and a "loja.db" entry, and that SQLite's integrity check
    /// on the extracted database returns "ok". The schema version reported comes from the extracted
    /// database itself, not from the manifest.
    /// </summary>
    public async Task<BackupValidationResult> ValidateAsync(
        BackupFile? file,
        CancellationToken cancellationToken = default)
    {
        if (file is null || !File.Exists(file.FullPath))
        {
            return new BackupValidationResult(false, "O arquivo de backup não foi encontrado.",
                null, 0, "", default, "", 0);
        }

        // A GUID in the temporary name keeps concurrent validations from colliding; the finally
        // block always removes the file.
        string temporaryDatabase = Path.Combine(Path.GetTempPath(),
            $"norvato-validate-{Guid.NewGuid():N}.db");
        try
        {
            // ReadManifest returns null both for a missing manifest entry and for a zip it cannot
            // open, so both cases are refused here.
            BackupManifest? manifest = ReadManifest(file.FullPath);
            if (manifest is null)
            {
                return new BackupValidationResult(false,
                    "O arquivo não possui manifesto de backup e não pode ser restaurado.",
                    null, 0, "", default, "", 0);
            }

            // The archive is disposed before inspection, so the zip file is no longer held open
            // while SQLite reads the extracted copy.
            using (ZipArchive archive = ZipFile.OpenRead(file.FullPath))
            {
                ZipArchiveEntry? entry = archive.GetEntry("loja.db");
                if (entry is null)
                {
                    return new BackupValidationResult(false,
                        "O arquivo de backup não contém o banco de dados.", null, 0, "", default,
                        "", 0);
                }
                entry.ExtractToFile(temporaryDatabase, overwrite: true);
            }

            // Opens the extracted copy read-only; a file that is not SQLite surfaces as a
            // SqliteException, handled below.
            DatabaseInspection inspection = InspectDatabase(temporaryDatabase, cancellationToken);
            // integrity_check returns the single row "ok" for a healthy database; otherwise its
            // first message is shown to the user.
            if (!inspection.IntegrityCheck.Equals("ok", StringComparison.OrdinalIgnoreCase))
            {
                return new BackupValidationResult(false,
                    $"O banco do backup está inconsistente: {inspection.IntegrityCheck}.",
                    file, inspection.SchemaVersion, manifest.AppVersion, manifest.CreatedAtLocal,
                    inspection.IntegrityCheck, 0);
            }

            // Only the success result carries the size of the extracted database; every failure
            // result reports 0.
            return new BackupValidationResult(true,
                $"Backup válido, criado em {manifest.CreatedAtLocal:dd/MM/yyyy HH:mm:ss}.",
                file, inspection.SchemaVersion, manifest.AppVersion, manifest.CreatedAtLocal,
                inspection.IntegrityCheck, inspection.SizeBytes);
        }
        catch (InvalidDataException)
        {
            // Raised by the zip reader when the file is not a valid archive.
            return new BackupValidationResult(false,
                "O arquivo selecionado não é um backup válido do Norvato | Gestor.",
                null, 0, "", default, "", 0);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or SqliteException)
        {
            return new BackupValidationResult(false,
                $"Não foi possível validar o backup: {exception.Message}",
                null, 0, "", default, "", 0);
        }
        finally
        {
            // Runs on every return path, including the early refusals inside the try block.
            TryDelete(temporaryDatabase);
        }
    }

    /// <summary>
    /// Deletes any existing file whatever its kind, after a permission check; the audit entry is
    /// written only when the delete succeeds.
    /// </summary>
    public async Task<BackupOperationResult> DeleteAsync(
        BackupFile? file,
        CancellationToken cancellationToken = default)
    {
        if (!await ServiceAuthorization.HasPermissionAsync(context,
                    auditService.CurrentUserId, "backup.manage", cancellationToken)
                .ConfigureAwait(false))
        {
            return new BackupOperationResult(false, "Você não tem permissão para excluir backups.",
                null, 0);
        }

        if (file is null || !File.Exists(file.FullPath))
        {
            return new BackupOperationResult(false, "O arquivo de backup não foi encontrado.",
                null, 0);
        }

        try
        {
            // An IOException or UnauthorizedAccessException here, such as a locked file, becomes a
            // failed result rather than an exception.
            File.Delete(file.FullPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new BackupOperationResult(false,
                $"Não foi possível excluir o backup: {exception.Message}", null, 0);
        }

        // SizeText comes from the caller's BackupFile, so it reflects the size when the file was
        // listed.
        await auditService.RecordAsync(auditService.CurrentUserId, auditService.CurrentUserName,
                "BACKUP_DELETED", "Backup", file.FileName,
                $"Tamanho: {file.SizeText}", cancellationToken)
            .ConfigureAwait(false);
        return new BackupOperationResult(true, $"Backup {file.FileName} excluído.", null, 0);
    }

    /// <summary>
    /// Exclui os backups automáticos mais antigos além do limite configurado.
    /// Backups manuais, de segurança e pré-restauração são preservados.
    /// </summary>
    public async Task<int> ApplyRetentionAsync(
        CancellationToken cancellationToken = default)
    {
        BackupSettings settings = await GetSettingsAsync(cancellationToken).ConfigureAwait(false);
        // Kinds other than "AUTOMATIC", and files without a manifest, never enter this list, so
        // they are never pruned.
        List<BackupFile> automatic = (await ListAsync(cancellationToken).ConfigureAwait(false))
            .Where(item => item.Kind == "AUTOMATIC")
            .OrderByDescending(item => item.CreatedAtLocal)
            .ToList();

        // For example, with a retention of 3 and 5 automatic backups, the two oldest are deleted;
        // with 3 or fewer, nothing happens.
        if (automatic.Count <= settings.RetentionCount) return 0;

        int deleted = 0;
        // Skipping the newest RetentionCount entries leaves only the surplus, oldest last.
        foreach (BackupFile old in automatic.Skip(settings.RetentionCount))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                File.Delete(old.FullPath);
                deleted++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A file that cannot be deleted is audited and skipped, and the loop goes on with
                // the rest; it does not count toward the return value.
                await auditService.RecordAsync(auditService.CurrentUserId,
                        auditService.CurrentUserName, "BACKUP_RETENTION_FAILED", "Backup",
                        old.FileName, exception.Message, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        // One summary audit entry, written only when at least one file was actually removed.
        if (deleted > 0)
        {
            await auditService.RecordAsync(auditService.CurrentUserId, auditService.CurrentUserName,
                    "BACKUP_RETENTION_APPLIED", "Backup", null,
                    $"{deleted} backup(s) antigo(s) excluído(s), mantendo {settings.RetentionCount}.",
                    cancellationToken)
                .ConfigureAwait(false);
        }

        return deleted;
    }

    /// <summary>
    /// Agenda a restauração de um arquivo validado. Antes de qualquer alteração,
    /// gera um backup de segurança com o estado atual. O banco atual não é
    /// substituído enquanto o aplicativo está aberto: o arquivo escolhido é
    /// aplicado na próxima inicialização, antes que qualquer processo abra o
    /// banco. Caso nada possa ser aplicado, o aplicativo segue usando o banco atual.
    /// </summary>
    public async Task<RestoreResult> RestoreAsync(
        BackupFile? file,
        CancellationToken cancellationToken = default)
    {
        // Restore uses its own permission, "backup.restore", separate from "backup.manage".
        if (!await ServiceAuthorization.HasPermissionAsync(context,
                    auditService.CurrentUserId, "backup.restore", cancellationToken)
                .ConfigureAwait(false))
        {
            return new RestoreResult(false, "Você não tem permissão para restaurar backups.",
                false, "", "");
        }

        // A null or missing file is refused here too, which is why later code may treat file as
        // non-null.
        BackupValidationResult validation = await ValidateAsync(file, cancellationToken)
            .ConfigureAwait(false);
        if (!validation.IsValid)
        {
            return new RestoreResult(false, validation.Message, false, "", "");
        }

        // Backups whose schema version exceeds this app's are refused here, before the safety
        // backup, so a refused restore leaves no new file behind.
        if (validation.SchemaVersion > SchemaMigrator.CurrentVersion)
        {
            return new RestoreResult(false,
                $"Este backup foi criado por uma versão mais nova do aplicativo " +
                $"(esquema {validation.SchemaVersion}). Atualize o Norvato | Gestor antes de " +
                $"restaurá-lo. O banco atual não foi alterado.",
                false, "", "");
        }

        // The safety backup is "PRE_RESTORE", so retention never deletes it. Its file name is what
        // a rollback at startup will look for.
        BackupOperationResult safety = await CreateBackupAsync("PRE_RESTORE",
                "Backup de segurança antes da restauração", cancellationToken)
            .ConfigureAwait(false);
        // If the safety backup fails, nothing is scheduled, so a restore never runs without a
        // recovery copy.
        if (!safety.Succeeded || safety.Backup is null)
        {
            return new RestoreResult(false,
                $"O banco atual não foi alterado porque o backup de segurança falhou: " +
                $"{safety.Message}",
                false, "", "");
        }

        // Only file names are stored. At startup they are resolved against whatever backup folder
        // is configured at that moment.
        var request = new PendingRestoreRequest
        {
            BackupFileName = file!.FileName,
            SafetyBackupFileName = safety.Backup.FileName,
            RequestedByUserId = auditService.CurrentUserId?.ToString() ?? string.Empty,
            RequestedByUserName = auditService.CurrentUserName ?? string.Empty,
            RequestedAtUtc = DateTime.UtcNow
        };

        // Writing this request file is the entire scheduling step; the live database is untouched
        // until the next start.
        try
        {
            // The database directory normally exists; creating it just makes the write independent
            // of that.
            Directory.CreateDirectory(Path.GetDirectoryName(PendingRestorePath)!);
            await File.WriteAllTextAsync(PendingRestorePath,
                    JsonSerializer.Serialize(request, ManifestOptions), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new RestoreResult(false,
                $"Não foi possível agendar a restauração: {exception.Message}. O banco atual " +
                $"não foi alterado e o backup de segurança {safety.Backup.FileName} foi mantido.",
                false, safety.Backup.FileName, "");
        }

        // The third value reports that a restart is needed before the restore takes effect.
        return new RestoreResult(true,
            $"A restauração do backup {file.FileName} será aplicada ao iniciar o aplicativo. O " +
            $"banco de segurança {safety.Backup.FileName} foi criado.",
            true, safety.Backup.FileName, file.FileName);
    }

    /// <summary>
    /// Aplica uma restauração agendada. Deve ser chamado no início da inicialização,
    /// antes que o banco seja aberto por qualquer outro componente. Retorna a
    /// mensagem a exibir ao usuário, ou <c>null</c> quando não há nada pendente.
    ///
    /// A troca do arquivo é feita copiando o banco extraído sobre o arquivo atual.
    /// Se o banco continuar em uso, a troca é adiada e a solicitação é preservada
    /// para a próxima abertura. Se algo der errado após a troca, o banco anterior
    /// é recolocado a partir do backup de segurança.
    /// </summary>
    public async Task<string?> ApplyPendingRestoreIfNeededAsync(
        CancellationToken cancellationToken = default)
    {
        // No request file means nothing is pending, and null tells the caller there is no message
        // to show.
        if (!File.Exists(PendingRestorePath)) return null;

        PendingRestoreRequest? request = null;
        try
        {
            string json = await File.ReadAllTextAsync(PendingRestorePath, cancellationToken)
                .ConfigureAwait(false);
            // Deserialized with default options. Because the writer used no naming policy, the
            // property names match.
            request = JsonSerializer.Deserialize<PendingRestoreRequest>(json);
        }
        catch (Exception exception) when (exception is IOException or JsonException
                                              or UnauthorizedAccessException)
        {
            request = null;
        }

        // The name must be a bare file name: anything with directory parts, such as "..\x.zip",
        // fails the GetFileName comparison. This keeps the lookup inside the backup folder. An
        // unreadable or invalid request is deleted so it is not retried.
        if (request is null || string.IsNullOrWhiteSpace(request.BackupFileName) ||
            !Path.GetFileName(request.BackupFileName).Equals(request.BackupFileName,
                StringComparison.Ordinal))
        {
            TryDelete(PendingRestorePath);
            return "A restauração agendada foi descartada porque a solicitação era inválida. " +
                   "O banco atual foi mantido.";
        }

        // Assigned in the try block; the catch returns, so settings is always set after this
        // point.
        BackupSettings settings;
        try
        {
            settings = await GetSettingsAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is SqliteException or IOException
                                              or InvalidOperationException)
        {
            // O banco atual não pôde ser lido; a solicitação é preservada para
            // tentar novamente na próxima abertura, sem qualquer alteração.
            return $"A restauração de {request.BackupFileName} foi adiada porque o banco não " +
                   $"pôde ser lido ({exception.Message}). Ela será aplicada automaticamente na " +
                   $"próxima abertura.";
        }

        // The backup is found in the current configured folder. If the folder setting changed
        // since scheduling, validation fails and the request is dropped.
        string backupPath = Path.Combine(settings.FolderPath, request.BackupFileName);
        // Re-validates at startup because the file may have changed or vanished since RestoreAsync
        // checked it.
        BackupValidationResult validation = await ValidateAsync(
                new BackupFile { FileName = request.BackupFileName, FullPath = backupPath },
                cancellationToken)
            .ConfigureAwait(false);
        // A schema newer than this build is refused again, covering a downgrade that happened
        // between scheduling and restart.
        if (!validation.IsValid || validation.SchemaVersion > SchemaMigrator.CurrentVersion)
        {
            TryDelete(PendingRestorePath);
            return $"A restauração agendada foi cancelada porque o backup " +
                   $"{request.BackupFileName} não pôde ser validado. O banco atual foi mantido.";
        }

        // Unique temporary names for the database and the image staging folder; both are removed
        // in the finally block whatever the outcome.
        string databasePath = DatabasePathProvider.GetDatabasePath(context);
        string temporaryDatabase = Path.Combine(Path.GetTempPath(),
            $"norvato-restore-{Guid.NewGuid():N}.db");
        string stagedImages = Path.Combine(Path.GetTempPath(),
            $"norvato-restore-img-{Guid.NewGuid():N}");
        // Distinguishes failures before the copy, where the live file is untouched and the request
        // is kept, from failures after it, where a rollback is needed.
        bool swapStarted = false;
        try
        {
            // The manifest is read only for its SHA-256; a null manifest simply skips the hash
            // check later.
            BackupManifest? manifest = ReadManifest(backupPath);
            using (ZipArchive archive = ZipFile.OpenRead(backupPath))
            {
                ZipArchiveEntry? entry = archive.GetEntry("loja.db");
                if (entry is null)
                {
                    TryDelete(PendingRestorePath);
                    return $"A restauração agendada foi cancelada porque o backup " +
                           $"{request.BackupFileName} não contém o banco de dados. O banco atual " +
                           $"foi mantido.";
                }
                // Extracting again rather than reusing ValidateAsync's copy, which that method
                // already deleted.
                entry.ExtractToFile(temporaryDatabase, overwrite: true);
                // Images are only staged here; the current images are not touched until the new
                // database has been installed and verified.
                TryStageRestoredImages(archive, stagedImages);
            }

            // Checks this extracted copy too, in case the zip changed after ValidateAsync read it.
            DatabaseInspection extracted = InspectDatabase(temporaryDatabase, cancellationToken);
            if (!extracted.IntegrityCheck.Equals("ok", StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(PendingRestorePath);
                return $"A restauração agendada foi cancelada porque o backup " +
                       $"{request.BackupFileName} está inconsistente. O banco atual foi mantido.";
            }

            // Checkpoints the WAL into the main file and drops pooled connections so the copy
            // below is less likely to hit a lock.
            await TryReleaseDatabaseAsync(databasePath, cancellationToken).ConfigureAwait(false);

            // Returns the last IOException instead of throwing, so a locked file defers the
            // restore rather than failing it.
            Exception? swapError = await TrySwapDatabaseAsync(temporaryDatabase, databasePath,
                    cancellationToken)
                .ConfigureAwait(false);
            // The request file is kept, so the next start tries again; the safety backup named in
            // it is reused then.
            if (swapError is not null)
            {
                return $"A restauração de {request.BackupFileName} foi adiada porque o banco " +
                       $"ainda está em uso ({swapError.Message}). Ela será aplicada " +
                       $"automaticamente na próxima abertura. Backup de segurança: " +
                       $"{request.SafetyBackupFileName}.";
            }

            // From here on the live file may have been overwritten, so any failure must try a
            // rollback.
            swapStarted = true;

            // Confirmação final: o banco instalado é íntegro e corresponde ao
            // backup validado. Do contrário, há recuperação automática.
            DatabaseInspection installed = InspectDatabase(databasePath, cancellationToken);
            // The SHA-256 was computed in CreateBackupAsync over the exact file stored as
            // "loja.db". A mismatch after copying therefore means the installed bytes differ from
            // the backup. Without a manifest hash, only integrity is checked.
            if (!installed.IntegrityCheck.Equals("ok", StringComparison.OrdinalIgnoreCase) ||
                (manifest is not null &&
                 !string.IsNullOrWhiteSpace(manifest.DatabaseSha256) &&
                 !ComputeSha256(databasePath).Equals(manifest.DatabaseSha256,
                     StringComparison.OrdinalIgnoreCase)))
            {
                // The request is removed whether or not the rollback worked, so a failed restore
                // is not attempted again on the next start.
                bool recovered = await TryRollbackAsync(settings.FolderPath,
                        request.SafetyBackupFileName, databasePath, cancellationToken)
                    .ConfigureAwait(false);
                TryDelete(PendingRestorePath);
                return recovered
                    ? $"A restauração de {request.BackupFileName} não pôde ser concluída e o " +
                      $"banco atual foi recuperado automaticamente. Backup de segurança: " +
                      $"{request.SafetyBackupFileName}."
                    : $"A restauração de {request.BackupFileName} não pôde ser concluída. " +
                      $"Restaure manualmente o backup de segurança {request.SafetyBackupFileName}.";
            }

            // Removed before images and audit, so any later problem cannot cause the database swap
            // to be repeated.
            TryDelete(PendingRestorePath);
            // Returns the number of images copied, 0 when the backup had none, or -1 on failure;
            // with 0 the existing images are still cleared.
            int restoredImages = TryApplyRestoredImages(stagedImages,
                Path.GetDirectoryName(databasePath) ?? string.Empty);
            try
            {
                // The ID was stored as text; an empty or malformed value audits the restore with a
                // null user ID.
                Guid? requestedByUserId = Guid.TryParse(request.RequestedByUserId,
                    out Guid parsedUserId)
                    ? parsedUserId
                    : null;
                // Entities tracked before the swap belong to the old database; clearing the
                // tracker prevents them from being saved into the restored one.
                context.ChangeTracker.Clear();
                await auditService.RecordAsync(requestedByUserId, request.RequestedByUserName,
                        "BACKUP_RESTORED", "Backup", request.BackupFileName,
                        $"Backup de segurança: {request.SafetyBackupFileName}." +
                        (restoredImages > 0 ? $" Imagens restauradas: {restoredImages}." : string.Empty),
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is SqliteException or IOException
                                                  or InvalidOperationException)
            {
                // O banco já foi restaurado com sucesso; a falha ao registrar a
                // auditoria não deve fazer a restauração parecer ter falhado.
            }
            // Only -1 produces the failure wording; 0 is reported as "0 images restored".
            string imageMessage = restoredImages >= 0
                ? $" Imagens dos produtos restauradas: {restoredImages}."
                : " As imagens dos produtos não puderam ser restauradas.";
            return $"O backup {request.BackupFileName} foi restaurado com sucesso. Backup de " +
                   $"segurança: {request.SafetyBackupFileName}.{imageMessage}";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or SqliteException or InvalidDataException)
        {
            // The request file is not deleted on this path, so every start retries until it
            // succeeds or validation rejects the backup.
            if (!swapStarted)
            {
                return $"A restauração de {request.BackupFileName} não foi aplicada: " +
                       $"{exception.Message}. O banco atual foi mantido e a tentativa será " +
                       $"repetida na próxima abertura. Backup de segurança: " +
                       $"{request.SafetyBackupFileName}.";
            }

            // Reached after the copy, for example when the installed file cannot be read or
            // hashed; the rollback copies the safety database back over it.
            bool rolledBack = await TryRollbackAsync(settings.FolderPath,
                    request.SafetyBackupFileName, databasePath, cancellationToken)
                .ConfigureAwait(false);
            TryDelete(PendingRestorePath);
            return rolledBack
                ? $"A restauração de {request.BackupFileName} falhou ({exception.Message}) e o " +
                  $"banco atual foi recuperado automaticamente. Backup de segurança: " +
                  $"{request.SafetyBackupFileName}."
                : $"A restauração de {request.BackupFileName} não pôde ser concluída. " +
                  $"Restaure manualmente o backup de segurança {request.SafetyBackupFileName}.";
        }
        finally
        {
            // Cleanup runs on every return path, including the deferred and rolled-back ones.
            TryDelete(temporaryDatabase);
            TryDeleteDirectory(stagedImages);
        }
    }

    /// <summary>
    /// Lists files in the images folder next to the database. Names rejected by
    /// ProductImages.IsSafeFileName are left out, and any listing error yields no images rather
    /// than failing the backup.
    /// </summary>
    private static IEnumerable<string> EnumerateProductImages(string databasePath)
    {
        string directory = ProductImages.GetImagesDirectory(Path.GetDirectoryName(databasePath) ?? string.Empty);
        if (!Directory.Exists(directory)) return Array.Empty<string>();
        try
        {
            // ToArray forces enumeration inside the try, so listing errors are caught here instead
            // of surfacing later in the caller's loop.
            return Directory.EnumerateFiles(directory)
                .Where(file => ProductImages.IsSafeFileName(Path.GetFileName(file)))
                .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Despite its name, extraction errors are not caught here; they propagate to
    /// ApplyPendingRestoreIfNeededAsync's handler, before any swap.
    /// </summary>
    private static void TryStageRestoredImages(ZipArchive archive, string stagingDirectory)
    {
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // An empty Name marks a directory entry; only files under the "imagens/produtos/"
            // prefix, which CreateBackupAsync writes, are considered.
            if (entry.Name.Length == 0 ||
                !entry.FullName.StartsWith("imagens/produtos/", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Keeping only the last path segment flattens the entry, and IsSafeFileName then
            // filters it, so nothing can be written outside the staging folder.
            string fileName = Path.GetFileName(entry.FullName);
            if (!ProductImages.IsSafeFileName(fileName)) continue;
            // The staging folder is created only when at least one image qualifies;
            // TryApplyRestoredImages reads its absence as zero images.
            Directory.CreateDirectory(stagingDirectory);
            entry.ExtractToFile(Path.Combine(stagingDirectory, fileName), overwrite: true);
        }
    }

    /// <summary>
    /// Replaces the whole image set rather than merging: every file in the images folder is removed
    /// first, then the staged files are copied in.
    /// </summary>
    private static int TryApplyRestoredImages(string stagingDirectory, string dataDirectory)
    {
        try
        {
            string imagesDirectory = ProductImages.GetImagesDirectory(dataDirectory);
            Directory.CreateDirectory(imagesDirectory);
            // Deletion ignores file names and individual failures; a file that cannot be deleted
            // stays and may be overwritten by a staged file with the same name.
            foreach (string existing in Directory.EnumerateFiles(imagesDirectory))
            {
                TryDelete(existing);
            }

            // With nothing staged, the folder is left empty and 0 is returned, matching a backup
            // that had no images.
            if (!Directory.Exists(stagingDirectory)) return 0;
            int copied = 0;
            foreach (string file in Directory.EnumerateFiles(stagingDirectory))
            {
                File.Copy(file, Path.Combine(imagesDirectory, Path.GetFileName(file)), overwrite: true);
                copied++;
            }

            return copied;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or NotSupportedException
                                              or ArgumentException)
        {
            // -1 tells the caller that images failed while the database restore itself succeeded.
            return -1;
        }
    }

    /// <summary>
    /// Substitui o arquivo do banco copiando o banco extraído sobre ele.
    /// Tentativas curtas toleram bloqueios transitórios; se o banco realmente
    /// estiver em uso, a falha é devolvida para que a troca seja adiada para a
    /// próxima inicialização.
    /// </summary>
    private async Task<Exception?> TrySwapDatabaseAsync(
        string temporaryDatabase,
        string databasePath,
        CancellationToken cancellationToken)
    {
        // Holds only the most recent failure; returned after the loop if every attempt failed.
        IOException? lastError = null;
        // Up to five attempts, with four 250 ms pauses between them. A cancelled token makes
        // Task.Delay throw instead of retrying.
        for (int attempt = 0; attempt < SwapAttempts; attempt++)
        {
            // The caller released the database just before the first attempt, so the first try
            // copies immediately.
            if (attempt > 0)
            {
                await Task.Delay(SwapRetryDelay, cancellationToken).ConfigureAwait(false);
                await TryReleaseDatabaseAsync(databasePath, cancellationToken)
                    .ConfigureAwait(false);
            }

            try
            {
                // Arquivos auxiliares do WAL pertencem ao banco antigo e não
                // devem ser aplicados sobre o banco restaurado.
                foreach (string suffix in new[] { "-wal", "-shm" })
                {
                    TryDelete(databasePath + suffix);
                }

                // Only IOException is retried; UnauthorizedAccessException escapes to the caller's
                // handler while swapStarted is still false.
                File.Copy(temporaryDatabase, databasePath, overwrite: true);
                return null;
            }
            catch (IOException exception)
            {
                lastError = exception;
            }
        }

        // Non-null only when all five attempts failed.
        return lastError;
    }

    /// <summary>
    /// Reduz o risco de bloqueio antes de substituir o banco: libera conexões
    /// em pool e consolida o WAL para que nenhum dado dependa do arquivo -wal
    /// durante a troca.
    /// </summary>
    private async Task TryReleaseDatabaseAsync(
        string databasePath,
        CancellationToken cancellationToken)
    {
        try
        {
            // TRUNCATE writes the WAL into the main file and empties it, so deleting "-wal"
            // afterwards loses no committed data. A failure here is ignored and the swap still
            // proceeds.
            await context.Database.ExecuteSqlRawAsync("PRAGMA wal_checkpoint(TRUNCATE);",
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is SqliteException or InvalidOperationException)
        {
        }

        try
        {
            // Closes the context's connection; an InvalidOperationException here is ignored.
            await context.Database.CloseConnectionAsync().ConfigureAwait(false);
        }
        catch (InvalidOperationException)
        {
        }

        // Closing alone returns the connection to the pool; ClearPool is needed so SQLite releases
        // its handle on the file.
        if (context.Database.GetDbConnection() is SqliteConnection connection)
        {
            SqliteConnection.ClearPool(connection);
        }
    }

    /// <summary>
    /// Shared by manual, automatic, required and pre-restore backups. It checks no permission;
    /// CreateManualBackupAsync is the caller that does.
    /// </summary>
    private async Task<BackupOperationResult> CreateBackupAsync(
        string kind,
        string reason,
        CancellationToken cancellationToken)
    {
        // A missing database file is reported as a failed result rather than producing an empty
        // backup.
        string databasePath = DatabasePathProvider.GetDatabasePath(context);
        if (!File.Exists(databasePath))
        {
            return new BackupOperationResult(false, "O banco de dados ainda não foi criado.",
                null, 0);
        }

        // Settings supply the target folder; retention at the end reads them again.
        BackupSettings settings = await GetSettingsAsync(cancellationToken).ConfigureAwait(false);
        string temporaryDatabase = Path.Combine(Path.GetTempPath(),
            $"norvato-backup-{Guid.NewGuid():N}.db");
        // Set while the zip is being written, so one left unfinished by a failure is removed.
        string? unfinishedBackup = null;
        try
        {
            // Creates the backup folder first; a failure here, as with the rest of this block, is
            // reported as a failed result.
            Directory.CreateDirectory(settings.FolderPath);
            // VACUUM INTO writes a consistent, compacted copy even while the app has the database
            // open, so the live file is never zipped directly.
            VacuumInto(databasePath, temporaryDatabase);

            DatabaseInspection inspection = InspectDatabase(temporaryDatabase, cancellationToken);
            // The schema version, size and hash all describe the vacuumed copy, which is exactly
            // what goes into the zip as "loja.db".
            var manifest = new BackupManifest
            {
                AppVersion = AppConstants.CurrentVersion,
                SchemaVersion = inspection.SchemaVersion,
                CreatedAtUtc = DateTime.UtcNow,
                Kind = kind,
                Reason = reason,
                UserName = auditService.CurrentUserName,
                MachineName = Environment.MachineName,
                DatabaseSizeBytes = inspection.SizeBytes,
                DatabaseSha256 = ComputeSha256(temporaryDatabase)
            };

            // From this point a failure leaves a partial zip; recording its path lets the finally
            // block delete it.
            string backupPath = BuildAvailablePath(settings.FolderPath);
            unfinishedBackup = backupPath;
            // ZipArchiveMode.Create fails if the path exists; BuildAvailablePath has just picked a
            // free name.
            using (ZipArchive archive = ZipFile.Open(backupPath, ZipArchiveMode.Create))
            {
                // The database entry goes first; ValidateAsync, the restore and the rollback all
                // look it up by the name "loja.db".
                archive.CreateEntryFromFile(temporaryDatabase, "loja.db",
                    CompressionLevel.Optimal);
                // As imagens dos produtos acompanham o backup, para que uma
                // restauração em outro computador preserve também as fotos.
                foreach (string image in EnumerateProductImages(databasePath))
                {
                    archive.CreateEntryFromFile(image,
                        "imagens/produtos/" + Path.GetFileName(image),
                        CompressionLevel.Optimal);
                }
                // The manifest is written last and its stream is disposed before the archive is
                // closed, which finalizes the zip.
                ZipArchiveEntry manifestEntry = archive.CreateEntry("manifest.json",
                    CompressionLevel.Optimal);
                await using Stream stream = manifestEntry.Open();
                await JsonSerializer.SerializeAsync(stream, manifest, ManifestOptions,
                    cancellationToken).ConfigureAwait(false);
            }
            // Clearing this after the archive is closed means that a later failure in auditing or
            // retention keeps the finished zip.
            unfinishedBackup = null;

            var file = new BackupFile
            {
                FileName = Path.GetFileName(backupPath),
                FullPath = backupPath,
                SizeBytes = new FileInfo(backupPath).Length,
                CreatedAtLocal = manifest.CreatedAtLocal,
                Kind = kind,
                AppVersion = manifest.AppVersion,
                SchemaVersion = manifest.SchemaVersion,
                HasManifest = true
            };

            // The size is read after the archive has been disposed, so it is the final compressed
            // size.
            await auditService.RecordAsync(auditService.CurrentUserId, auditService.CurrentUserName,
                    "BACKUP_CREATED", "Backup", file.FileName,
                    $"{BackupKinds.Describe(kind)} • {reason} • {file.SizeText}", cancellationToken)
                .ConfigureAwait(false);

            // Every successful creation prunes old automatic backups, including a manual or
            // pre-restore one, which is itself never pruned.
            int deleted = await ApplyRetentionAsync(cancellationToken).ConfigureAwait(false);
            string cleanup = deleted > 0 ? $" Backups antigos excluídos: {deleted}." : string.Empty;
            return new BackupOperationResult(true,
                $"Backup criado: {file.FileName} ({file.SizeText}).{cleanup}", file, deleted);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or SqliteException or NotSupportedException)
        {
            // Only these four exception types become a failed result; any other exception
            // propagates.
            return new BackupOperationResult(false,
                $"Não foi possível criar o backup: {exception.Message}", null, 0);
        }
        finally
        {
            // The temporary copy is always removed, and the zip only when it was left unfinished.
            TryDelete(temporaryDatabase);
            if (unfinishedBackup is not null) TryDelete(unfinishedBackup);
        }
    }

    /// <summary>
    /// Restores the database from the PRE_RESTORE zip and returns true only if the copy ends with a
    /// passing integrity check.
    /// </summary>
    private async Task<bool> TryRollbackAsync(
        string folder,
        string safetyFileName,
        string databasePath,
        CancellationToken cancellationToken)
    {
        // Older or damaged requests may lack a safety name; without it there is nothing to roll
        // back to.
        if (string.IsNullOrWhiteSpace(safetyFileName)) return false;

        // GetFileName strips any directory part, so only files inside the backup folder can be
        // used.
        string safetyPath = Path.Combine(folder, Path.GetFileName(safetyFileName));
        if (!File.Exists(safetyPath)) return false;

        string temporaryDatabase = Path.Combine(Path.GetTempPath(),
            $"norvato-rollback-{Guid.NewGuid():N}.db");
        try
        {
            using (ZipArchive archive = ZipFile.OpenRead(safetyPath))
            {
                ZipArchiveEntry? entry = archive.GetEntry("loja.db");
                if (entry is null) return false;
                entry.ExtractToFile(temporaryDatabase, overwrite: true);
            }

            // The safety copy is checked before it overwrites the live file, so a damaged safety
            // backup never replaces the current database.
            if (!InspectDatabase(temporaryDatabase, cancellationToken).IntegrityCheck
                    .Equals("ok", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Unlike the swap, this copy does not delete "-wal" or "-shm" files and is not
            // retried.
            File.Copy(temporaryDatabase, databasePath, overwrite: true);
            return InspectDatabase(databasePath, cancellationToken).IntegrityCheck
                .Equals("ok", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or InvalidDataException or SqliteException)
        {
            return false;
        }
        finally
        {
            TryDelete(temporaryDatabase);
        }
    }

    /// <summary>
    /// Opens its own unpooled connection, separate from the EF context, so it is fully closed when
    /// the method returns.
    /// </summary>
    private static void VacuumInto(string sourcePath, string targetPath)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = sourcePath,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false
        };

        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        // The target is passed as a parameter, so the path needs no quoting. The target must not
        // already exist, which the GUID-based name ensures.
        command.CommandText = "VACUUM INTO $target;";
        SqliteParameter parameter = command.CreateParameter();
        parameter.ParameterName = "$target";
        parameter.Value = targetPath;
        command.Parameters.Add(parameter);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the integrity result, the schema version and the file size. It opens the file
    /// read-only and unpooled, so no handle stays open after it returns.
    /// </summary>
    private static DatabaseInspection InspectDatabase(
        string databasePath,
        CancellationToken cancellationToken)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };

        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();

        string integrity;
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA integrity_check;";
            // ExecuteScalar returns only the first row, which is "ok" for a healthy file or the
            // first problem found otherwise. A null result becomes "desconhecida", which never
            // counts as "ok".
            integrity = Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ??
                        "desconhecida";
        }

        int schemaVersion = 0;
        using (SqliteCommand command = connection.CreateCommand())
        {
            // Checks whether the table exists first, so a database without the migrations table
            // yields version 0 instead of an SQL error.
            command.CommandText =
                "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND " +
                "name = 'SchemaMigrations';";
            int tableCount = Convert.ToInt32(command.ExecuteScalar(),
                CultureInfo.InvariantCulture);
            if (tableCount > 0)
            {
                // IFNULL turns an empty migrations table into 0 as well.
                command.CommandText = "SELECT IFNULL(MAX(Version), 0) FROM " +
                                      "SchemaMigrations;";
                schemaVersion = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        // The size comes from the file on disk, not from SQLite.
        return new DatabaseInspection(integrity, schemaVersion, new FileInfo(databasePath).Length);
    }

    /// <summary>
    /// Returns null for a missing manifest entry, an unreadable zip or invalid JSON. Callers treat
    /// null as "no manifest".
    /// </summary>
    private static BackupManifest? ReadManifest(string backupPath)
    {
        try
        {
            using ZipArchive archive = ZipFile.OpenRead(backupPath);
            ZipArchiveEntry? entry = archive.GetEntry("manifest.json");
            if (entry is null) return null;
            using Stream stream = entry.Open();
            return JsonSerializer.Deserialize<BackupManifest>(stream);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException
                                              or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Name from local time to the second. If the base name exists, "-2", "-3" and so on are tried;
    /// for example, with base.zip and base-2.zip present, it returns base-3.zip.
    /// </summary>
    private static string BuildAvailablePath(string folder)
    {
        string baseName = $"backup_{DateTime.Now:yyyy-MM-dd_HHmmss}";
        string path = Path.Combine(folder, baseName + ".zip");
        int suffix = 2;
        while (File.Exists(path))
        {
            path = Path.Combine(folder, $"{baseName}-{suffix}.zip");
            suffix++;
        }

        return path;
    }

    /// <summary>
    /// Convert.ToHexString gives upper-case hex, which is why the hash is compared
    /// case-insensitively elsewhere.
    /// </summary>
    private static string ComputeSha256(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Best-effort delete: a missing file is skipped, and I/O or permission errors are ignored.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Deletes the directory and its contents, ignoring I/O and permission errors.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Null, empty or non-numeric text returns 0, which Clamp then treats as "use the fallback".
    /// </summary>
    private static int ParseInt(string value)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
            ? parsed
            : 0;
    }

    /// <summary>
    /// Zero or negative values count as unset and take the fallback before clamping; for example,
    /// Clamp(0, 24, 1, 720) gives 24 and Clamp(1000, 24, 1, 720) gives 720.
    /// </summary>
    private static int Clamp(int value, int fallback, int minimum, int maximum)
    {
        if (value <= 0) value = fallback;
        return Math.Clamp(value, minimum, maximum);
    }

    /// <summary>
    /// Uses a tracked query so that changes are picked up by the caller's SaveChangesAsync;
    /// SingleOrDefaultAsync throws if the key appears twice.
    /// </summary>
    private async Task SetSettingAsync(
        string key,
        string value,
        CancellationToken cancellationToken)
    {
        AppSetting? setting = await context.AppSettings
            .SingleOrDefaultAsync(item => item.Key == key, cancellationToken)
            .ConfigureAwait(false);
        // A new row gets only its key and value here; UpdatedAtUtc is set only when an existing
        // row changes.
        if (setting is null)
        {
            context.AppSettings.Add(new AppSetting { Key = key, Value = value });
            return;
        }

        // Changing a tracked entity marks it modified; nothing is written until SaveChangesAsync.
        setting.Value = value;
        setting.UpdatedAtUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Pause between swap attempts.
    /// </summary>
    private static readonly TimeSpan SwapRetryDelay = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Indented output is used both for manifest.json and for the pending restore request file.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestOptions =
        new() { WriteIndented = true };

    /// <summary>
    /// Result of InspectDatabase; callers compare IntegrityCheck with "ok" case-insensitively.
    /// </summary>
    private sealed record DatabaseInspection(string IntegrityCheck, int SchemaVersion, long SizeBytes);

    /// <summary>
    /// Content of the pending restore file, written by RestoreAsync and read at startup by
    /// ApplyPendingRestoreIfNeededAsync.
    /// </summary>
    private sealed class PendingRestoreRequest
    {
        /// <summary>
        /// Bare file name, resolved against the configured backup folder when the restore is
        /// applied.
        /// </summary>
        public string BackupFileName { get; set; } = string.Empty;

        public string SafetyBackupFileName { get; set; } = string.Empty;

        /// <summary>
        /// Stored as text, and parsed back into a Guid only for the audit entry after a successful
        /// restore.
        /// </summary>
        public string RequestedByUserId { get; set; } = string.Empty;

        public string RequestedByUserName { get; set; } = string.Empty;

        public DateTime RequestedAtUtc { get; set; } = DateTime.UtcNow;
    }
}
