using Norvato.Gestor.Constants;

namespace Norvato.Gestor.Services;

/// <summary>
/// Appends unexpected errors to crash.log in the data folder. It never throws: a failure to
/// write the log is swallowed so it can't hide the error being reported.
/// </summary>
public static class CrashLog
{
    public const string FileName = "crash.log";

    public static void Write(Exception exception)
    {
        try
        {
            var path = Path.Combine(Data.DatabasePathProvider.GetDatabaseDirectory(), FileName);
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {AppConstants.ProductName} {AppConstants.CurrentVersion}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
            // Nothing left to report to.
        }
    }
}
