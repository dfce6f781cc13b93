/*
 * Constants for the backup kind codes and for the fixed file and folder names used inside a
 * backup, plus user-configurable backup settings with defaults. Describe turns a kind code into a
 * Portuguese label and falls back to the unknown label for any code it does not recognise.
 */
namespace Norvato.Gestor.Models;

public static class BackupKinds
{
    public const string Manual = "MANUAL";
    public const string Automatic = "AUTOMATIC";
    public const string PreRestore = "PRE_RESTORE";
    public const string Unknown = "UNKNOWN";

    public const string AllFileNamePrefix = "backup_";
    public const string ManifestFileName = "manifest.json";
    public const string DatabaseFileName = "loja.db";
    public const string ImagesFolderPrefix = "imagens/produtos/";

    public static string Describe(string kind)
    {
        // Matching is exact and case-sensitive, so "manual" in lower case maps to "Desconhecido".
        return kind switch
        {
            Manual => "Manual",
            Automatic => "Automático",
            PreRestore => "Segurança antes da restauração",
            _ => "Desconhecido"
        };
    }
}

public sealed class BackupSettings
{
    public string FolderPath { get; set; } = string.Empty;
    public int RetentionCount { get; set; } = 10;
    public bool AutomaticEnabled { get; set; } = true;
    public int AutomaticIntervalHours { get; set; } = 24;
}
