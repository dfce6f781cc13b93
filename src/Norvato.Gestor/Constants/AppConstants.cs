/*
 * Holds the application's fixed names, file names, terminal code and updater name as constants,
 * plus a version read at run time.
 */
namespace Norvato.Gestor.Constants;

public static class AppConstants
{
    public const string ProductName = "Norvato | Gestor";
    public const string ProductSubtitle = "Sistema de Gestão Comercial";
    public const string CompanyName = "Briretix Informática";
    public const string CompanyWebsite = "briretix.example";
    public const string DatabaseFileName = "loja.db";
    public const string InitialVersion = "1.0.0";
    public const string DefaultTerminalCode = "PDV-01";
    public const string UpdaterFileName = "Norvato.Updater.exe";
    public static string CurrentVersion => typeof(AppConstants).Assembly.GetName().Version?.ToString(3) ?? InitialVersion;
}
