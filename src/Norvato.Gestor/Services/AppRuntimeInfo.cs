namespace Norvato.Gestor.Services;

/// <summary>
/// Identifies the runtime environment, chiefly to signal that the system in use
/// is a test installation.
///
/// Running in test mode is triggered by ANY of:
///   - environment variable <see cref="TestModeVariableName"/> = 1/true/sim/yes
///   - environment variable NORVATO_GESTOR_DATA set (portable/alternate data root)
///   - a Debug (non-Release) build
///
/// Otherwise the application runs in PRODUCTION mode and shows no banner.
/// </summary>
public static class AppRuntimeInfo
{
    public const string TestModeVariableName = "NORVATO_GESTOR_TEST_MODE";

    private static readonly Lazy<bool> IsTestModeLazy = new(DetectTestMode);

    public static bool IsTestMode => IsTestModeLazy.Value;

    public static string EnvironmentLabel => IsTestMode ? "SISTEMA DE TESTES" : "SISTEMA DE PRODUÇÃO";

    public static string BannerMessage => IsTestMode
        ? $"ATENÇÃO: {EnvironmentLabel} — não use para dados reais. Os dados deste ambiente são descartáveis."
        : string.Empty;

    public static string DataDirectory
    {
        get
        {
            try { return Data.DatabasePathProvider.GetDatabaseDirectory(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                return string.Empty;
            }
        }
    }

    private static bool DetectTestMode()
    {
        if (IsTruthy(Environment.GetEnvironmentVariable(TestModeVariableName))) return true;
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("NORVATO_GESTOR_DATA"))) return true;
        return IsDebugBuild();
    }

    private static bool IsTruthy(string? value) =>
        value is not null
        && (value.Equals("1", StringComparison.Ordinal)
            || value.Equals("true", StringComparison.OrdinalIgnoreCase)
            || value.Equals("sim", StringComparison.OrdinalIgnoreCase)
            || value.Equals("yes", StringComparison.OrdinalIgnoreCase));

    private static bool IsDebugBuild()
    {
#if DEBUG
        return true;
#else
        return false;
#endif
    }

    public static string BuildConfiguration =>
#if DEBUG
        "Debug";
#else
        "Release";
#endif
}
