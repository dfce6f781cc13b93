using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Constants;

namespace Norvato.Gestor.Data;

/// <summary>
/// Where the program keeps its data: the folder named by NORVATO_GESTOR_DATA when it is set
/// (a portable or test data root), otherwise a per-user folder apart from the install folder.
/// </summary>
public static class DatabasePathProvider
{
    public const string DataDirectoryVariableName = "NORVATO_GESTOR_DATA";

    public static string GetDatabaseDirectory()
    {
        var configured = Environment.GetEnvironmentVariable(DataDirectoryVariableName);
        var directory = string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norvato", "Gestor")
            : Path.GetFullPath(configured);
        Directory.CreateDirectory(directory);
        return directory;
    }

    public static string GetDatabasePath() => Path.Combine(GetDatabaseDirectory(), AppConstants.DatabaseFileName);

    /// <summary>
    /// The full path of the file the context is connected to; the default path for an in-memory
    /// or unnamed data source, so callers can always take its folder.
    /// </summary>
    public static string GetDatabasePath(AppDbContext context)
    {
        var dataSource = context.Database.GetDbConnection().DataSource;
        return string.IsNullOrWhiteSpace(dataSource) || string.Equals(dataSource, ":memory:", StringComparison.OrdinalIgnoreCase)
            ? GetDatabasePath()
            : Path.GetFullPath(dataSource);
    }
}
