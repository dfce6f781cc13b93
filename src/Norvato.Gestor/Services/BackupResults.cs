using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

/// <summary>
/// Backup is the file created (or the newest automatic one when none was due); DeletedCount is how
/// many old backups retention removed.
/// </summary>
public sealed record BackupOperationResult(bool Succeeded, string Message, BackupFile? Backup, int DeletedCount);

public sealed record BackupValidationResult(
    bool IsValid,
    string Message,
    BackupFile? Backup,
    int SchemaVersion,
    string AppVersion,
    DateTime CreatedAtLocal,
    string IntegrityCheck,
    long DatabaseSizeBytes);

/// <summary>
/// RestartRequired is true once a restore is scheduled for the next start.
/// </summary>
public sealed record RestoreResult(
    bool Succeeded,
    string Message,
    bool RestartRequired,
    string SafetyBackupFileName,
    string RestoredFileName);
