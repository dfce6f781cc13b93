using Norvato.Gestor.Constants;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.Models;

/// <summary>
/// Files an update package must never overwrite: the database and its side files, the update
/// request and receipts, and the Updater's own files (it is running while the package is applied).
/// </summary>
public static class UpdateKinds
{
    private static readonly string[] DataFileNames =
    [
        UpdateInstaller.PendingUpdateFileName,
        UpdateInstaller.AppliedUpdateFileName,
        UpdateInstaller.FailureUpdateFileName
    ];

    public static bool IsPreservedFile(string fileName) =>
        fileName.StartsWith(AppConstants.DatabaseFileName, StringComparison.OrdinalIgnoreCase)
        || fileName.StartsWith(Path.GetFileNameWithoutExtension(AppConstants.UpdaterFileName) + ".", StringComparison.OrdinalIgnoreCase)
        || DataFileNames.Contains(fileName, StringComparer.OrdinalIgnoreCase);
}
