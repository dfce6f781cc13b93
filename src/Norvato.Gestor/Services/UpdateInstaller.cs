/*
 * Manages the file-based handoff for installing an application update. Three JSON files in a data
 * directory hold the state: a pending request, an applied receipt and a failure receipt. Update
 * packages are zip files kept in that directory's updates subfolder. Apply checks the request,
 * validates the package, extracts it to a throwaway temp folder, maps every extracted file into
 * the install folder, and overwrites files only after the whole mapping succeeds. Version and URL
 * helpers decide whether an update is newer and where it is fetched from. The class keeps no state
 * of its own beyond the shared serializer options.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public static class UpdateInstaller
{
    public const string PendingUpdateFileName = "update-pending.json";
    public const string AppliedUpdateFileName = "update-applied.json";
    public const string FailureUpdateFileName = "update-failed.json";

    /// <summary>
    /// Indented output keeps the state files readable by hand, and case-insensitive matching lets a
    /// file whose property names differ only in case still deserialize.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public static string PackageFolder(string dataDirectory)
        => Path.Combine(dataDirectory, "updates");

    public static string PendingUpdatePath(string dataDirectory)
        => Path.Combine(dataDirectory, PendingUpdateFileName);

    public static string AppliedUpdatePath(string dataDirectory)
        => Path.Combine(dataDirectory, AppliedUpdateFileName);

    public static string FailureUpdatePath(string dataDirectory)
        => Path.Combine(dataDirectory, FailureUpdateFileName);

    /// <summary>
    /// Returns false when either string fails TryParse, so a malformed version never counts as an
    /// update. For example, current "1.2" against latest "v1.10.0" compares 1.2.0 with 1.10.0 and
    /// returns true.
    /// </summary>
    public static bool IsNewerVersion(string currentVersion, string latestVersion)
    {
        if (!TryParse(currentVersion, out var current) || !TryParse(latestVersion, out var latest))
        {
            return false;
        }

        return latest > current;
    }

    public static bool TryParse(string? value, out Version version)
    {
        version = new Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Trim();
        // Only one leading 'v' or 'V' is removed, so "v2.0" parses but "vv2.0" does not.
        if (normalized.StartsWith('v') || normalized.StartsWith('V'))
        {
            normalized = normalized[1..];
        }

        // RemoveEmptyEntries makes "1..2" read as 1.2.0. An input of only dots gives no parts and
        // parses as 0.0.0.
        var parts = normalized.Split('.', StringSplitOptions.RemoveEmptyEntries);
        var numbers = new List<int>(3);
        foreach (var part in parts)
        {
            // The five-character limit keeps each part at or below 99999, well inside the int
            // range.
            if (part.Length > 5 || !int.TryParse(part, out var number))
            {
                return false;
            }

            numbers.Add(number);
        }

        // Missing components are padded with zeros, so "3" becomes 3.0.0 and can be compared with
        // a full three-part version.
        while (numbers.Count < 3)
        {
            numbers.Add(0);
        }

        version = new Version(numbers[0], numbers[1], numbers[2]);
        return true;
    }

    /// <summary>
    /// A blank value falls back to UpdateDefaults.ServerUrl. The result always ends in '/', so
    /// CombineServerUrl can append a relative path directly.
    /// </summary>
    public static string NormalizeServerUrl(string? value)
    {
        var normalized = string.IsNullOrWhiteSpace(value)
            ? UpdateDefaults.ServerUrl
            : value.Trim();
        return normalized.EndsWith('/') ? normalized : normalized + "/";
    }

    public static string CombineServerUrl(string? serverUrl, string? relative)
    {
        var baseUrl = NormalizeServerUrl(serverUrl);
        if (string.IsNullOrWhiteSpace(relative))
        {
            return baseUrl;
        }

        if (Uri.TryCreate(relative, UriKind.Absolute, out var absolute))
        {
            return absolute.ToString();
        }

        // Trimming the leading slashes keeps the base path instead of doubling the separator.
        return baseUrl + relative.TrimStart('/');
    }

    /// <summary>
    /// Both slash styles are treated as separators before checking the segments. An empty path, a
    /// rooted path, a "." or ".." segment, or a segment with a character that is invalid in a file
    /// name is rejected.
    /// </summary>
    public static bool IsSafeRelativePath(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
        {
            return false;
        }

        var parts = relativePath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return false;
        }

        foreach (var part in parts)
        {
            if (part == "." || part == "..")
            {
                return false;
            }

            // This also rejects a drive-style segment such as "C:" on Windows, where ':' is an
            // invalid file-name character.
            if (part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the absolute destination path, or null when the relative path is unsafe or resolves
    /// outside the root.
    /// </summary>
    public static string? ResolveInsideDirectory(string rootDirectory, string relativePath)
    {
        if (!IsSafeRelativePath(relativePath))
        {
            return null;
        }

        // The trailing separator makes the prefix check exact, so a root "C:\app" does not accept
        // "C:\app2\x".
        var rootFull = Path.GetFullPath(rootDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var combined = Path.GetFullPath(Path.Combine(rootFull, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!combined.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return combined;
    }

    /// <summary>
    /// Returns null when the file is missing, unreadable or not valid JSON, so callers treat a
    /// damaged request as no request.
    /// </summary>
    public static UpdateInstallerRequest? ReadPendingRequest(string dataDirectory)
    {
        var path = PendingUpdatePath(dataDirectory);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<UpdateInstallerRequest>(File.ReadAllText(path), JsonOptions);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The directory is created first so the first write on a fresh install succeeds. Any existing
    /// request is overwritten.
    /// </summary>
    public static void WritePendingRequest(string dataDirectory, UpdateInstallerRequest request)
    {
        Directory.CreateDirectory(dataDirectory);
        var path = PendingUpdatePath(dataDirectory);
        File.WriteAllText(path, JsonSerializer.Serialize(request, JsonOptions));
    }

    public static void DeletePendingRequest(string dataDirectory)
    {
        TryDelete(PendingUpdatePath(dataDirectory));
    }

    public static UpdateAppliedReceipt? ReadAppliedReceipt(string dataDirectory)
    {
        var path = AppliedUpdatePath(dataDirectory);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<UpdateAppliedReceipt>(File.ReadAllText(path), JsonOptions);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static void WriteAppliedReceipt(string dataDirectory, UpdateAppliedReceipt receipt)
    {
        Directory.CreateDirectory(dataDirectory);
        var path = AppliedUpdatePath(dataDirectory);
        File.WriteAllText(path, JsonSerializer.Serialize(receipt, JsonOptions));
    }

    public static void DeleteAppliedReceipt(string dataDirectory)
    {
        TryDelete(AppliedUpdatePath(dataDirectory));
    }

    /// <summary>
    /// IO and permission errors are swallowed, so this can be called from an error path without
    /// raising a second exception. A null target version is stored as an empty string.
    /// </summary>
    public static void WriteFailureReceipt(string dataDirectory, string message, string? targetVersion)
    {
        try
        {
            Directory.CreateDirectory(dataDirectory);
            var receipt = new UpdateFailureReceipt { Message = message, TargetVersion = targetVersion ?? string.Empty };
            File.WriteAllText(FailureUpdatePath(dataDirectory), JsonSerializer.Serialize(receipt, JsonOptions));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    public static UpdateFailureReceipt? ReadFailureReceipt(string dataDirectory)
    {
        var path = FailureUpdatePath(dataDirectory);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<UpdateFailureReceipt>(File.ReadAllText(path), JsonOptions);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static void DeleteFailureReceipt(string dataDirectory)
    {
        TryDelete(FailureUpdatePath(dataDirectory));
    }

    /// <summary>
    /// The checks run in a fixed order: file exists, optional hash, archive opens, not empty, main
    /// executable present, every entry path safe. The first failure sets a user-facing message in
    /// error and returns false.
    /// </summary>
    public static bool ValidatePackage(string packagePath, string? expectedHash, out string error)
    {
        error = string.Empty;
        if (!File.Exists(packagePath))
        {
            error = "O pacote de atualização não foi encontrado.";
            return false;
        }

        // A blank expected hash skips the integrity check entirely.
        if (!string.IsNullOrWhiteSpace(expectedHash))
        {
            string actualHash;
            try
            {
                actualHash = ComputeSha256(packagePath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                error = "Não foi possível ler o pacote de atualização: " + exception.Message;
                return false;
            }

            // ComputeSha256 returns uppercase hex, and the ignore-case comparison lets an expected
            // hash written in lowercase still match.
            if (!actualHash.Equals(expectedHash.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                error = "A verificação de integridade do pacote falhou. O arquivo não foi instalado.";
                return false;
            }
        }

        try
        {
            using var archive = ZipFile.OpenRead(packagePath);
            // Entries with an empty Name are directory entries, whose full name ends in a slash.
            // Only file entries are counted and checked.
            var entries = archive.Entries.Where(static entry => !string.IsNullOrEmpty(entry.Name)).ToList();
            if (entries.Count == 0)
            {
                error = "O pacote de atualização está vazio.";
                return false;
            }

            // Apply copies paths as they stand in the package, so the program must be at its root.
            var containsApplication = entries.Any(static entry =>
                entry.FullName.Equals("Norvato.Gestor.exe", StringComparison.OrdinalIgnoreCase));
            if (!containsApplication)
            {
                error = "O pacote de atualização não contém Norvato.Gestor.exe na pasta principal.";
                return false;
            }

            foreach (var entry in entries)
            {
                if (!IsSafeRelativePath(entry.FullName))
                {
                    error = "O pacote de atualização contém um caminho inválido: " + entry.FullName + ".";
                    return false;
                }
            }

            return true;
        }
        catch (InvalidDataException)
        {
            error = "O pacote de atualização está corrompido.";
            return false;
        }
        catch (IOException exception)
        {
            error = "Não foi possível abrir o pacote de atualização: " + exception.Message;
            return false;
        }
        catch (UnauthorizedAccessException exception)
        {
            error = "Não foi possível abrir o pacote de atualização: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// The request must have passed validation before any file in installDirectory is touched. The
    /// result also reports how many files were replaced and how many were preserved.
    /// </summary>
    public static UpdateInstallerResult Apply(
        string dataDirectory,
        string installDirectory,
        UpdateInstallerRequest request,
        string skipFileName = "",
        Action<string>? progress = null)
    {
        // The package name must be a bare file name with no directory part, so it cannot point
        // outside the updates folder.
        if (string.IsNullOrWhiteSpace(request.PackageFileName) || !Path.GetFileName(request.PackageFileName).Equals(request.PackageFileName, StringComparison.Ordinal))
        {
            return new UpdateInstallerResult(false, "A solicitação de atualização era inválida e foi descartada.");
        }

        if (string.IsNullOrWhiteSpace(installDirectory) || !Directory.Exists(installDirectory))
        {
            return new UpdateInstallerResult(false, "A pasta de instalação do aplicativo não foi encontrada.");
        }

        var packagePath = Path.Combine(PackageFolder(dataDirectory), request.PackageFileName);
        progress?.Invoke("Validando o pacote de atualização…");
        // Apply validates the package itself, so a stale or tampered pending request is caught
        // even if the caller checked earlier.
        if (!ValidatePackage(packagePath, request.Hash, out var validationError))
        {
            return new UpdateInstallerResult(false, validationError, request.TargetVersion);
        }

        // A unique folder per run avoids clashing with leftovers from an earlier run. The finally
        // block removes it on every exit path.
        var stagingDirectory = Path.Combine(Path.GetTempPath(), "norvato-instalar-" + System.Guid.NewGuid().ToString("N"));
        var filesReplaced = 0;
        var preserved = 0;
        var mutationStarted = false;

        try
        {
            progress?.Invoke("Extraindo o pacote de atualização…");
            Directory.CreateDirectory(stagingDirectory);
            ZipFile.ExtractToDirectory(packagePath, stagingDirectory);

            var candidates = Directory.GetFiles(stagingDirectory, "*", SearchOption.AllDirectories);
            if (candidates.Length == 0)
            {
                return new UpdateInstallerResult(false, "O pacote de atualização não contém arquivos.", request.TargetVersion);
            }

            // All destinations are resolved before anything is copied, so one invalid path aborts
            // the update with the install folder still untouched.
            var operations = new List<(string Source, string Destination)>();
            foreach (var candidate in candidates)
            {
                var rel = Path.GetRelativePath(stagingDirectory, candidate);
                var destination = ResolveInsideDirectory(installDirectory, rel);
                if (destination is null)
                {
                    return new UpdateInstallerResult(false, "O pacote de atualização contém um caminho inválido: " + rel + ".", request.TargetVersion);
                }

                // Files flagged by IsPreservedFile are counted but never copied, so those existing
                // files in the install folder are kept.
                if (UpdateKinds.IsPreservedFile(Path.GetFileName(candidate)))
                {
                    preserved++;
                    continue;
                }

                // skipFileName is matched by file name alone, ignoring case, in any subfolder of
                // the package.
                if (!string.IsNullOrWhiteSpace(skipFileName) && Path.GetFileName(candidate).Equals(skipFileName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                operations.Add((candidate, destination));
            }

            if (operations.Count == 0)
            {
                return new UpdateInstallerResult(false, "O pacote de atualização não substitui nenhum arquivo do aplicativo.", request.TargetVersion);
            }

            // This flag marks the point after which a failure may leave the install partly
            // overwritten. The IO catch block reads it to add a warning.
            mutationStarted = true;
            foreach (var (source, destination) in operations)
            {
                progress?.Invoke("Instalando " + Path.GetFileName(destination) + "…");
                // Creating the parent folder lets the package add subfolders that the current
                // install lacks.
                var parent = Path.GetDirectoryName(destination);
                if (!string.IsNullOrEmpty(parent))
                {
                    Directory.CreateDirectory(parent);
                }
                File.Copy(source, destination, overwrite: true);
                filesReplaced++;
            }

            // This rechecks the main executable on disk after copying, because copying can report
            // success while that file is still missing.
            if (!File.Exists(Path.Combine(installDirectory, "Norvato.Gestor.exe")))
            {
                return new UpdateInstallerResult(false, "A instalação ficou incompleta porque Norvato.Gestor.exe não foi encontrado.", request.TargetVersion, filesReplaced, preserved);
            }

            return new UpdateInstallerResult(true, $"A versão {request.TargetVersion} foi instalada com sucesso. {filesReplaced} arquivo(s) substituído(s) e o banco de dados foi preservado.", request.TargetVersion, filesReplaced, preserved);
        }
        catch (UnauthorizedAccessException exception)
        {
            return new UpdateInstallerResult(false, "Windows não permitiu substituir os arquivos do aplicativo: " + exception.Message + ". Reinstale o Norvato | Gestor como administrador para permitir atualizações automáticas. O banco de dados foi preservado.", request.TargetVersion, filesReplaced, preserved);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or NotSupportedException)
        {
            // The warning about an incomplete install is added only when at least one file was
            // actually overwritten. A failure during extraction, or before the first copy
            // finished, leaves the install as it was.
            var suffix = mutationStarted && filesReplaced > 0
                ? " A instalação foi interrompida e o aplicativo pode estar incompleto; reinstale a versão anterior usando o instalador."
                : string.Empty;
            return new UpdateInstallerResult(false, $"Não foi possível instalar a atualização: {exception.Message}.{suffix} O banco de dados foi preservado.", request.TargetVersion, filesReplaced, preserved);
        }
        finally
        {
            TryDeleteDirectory(stagingDirectory);
        }
    }

    /// <summary>
    /// The stream is hashed without loading the whole file into memory. The result is 64 uppercase
    /// hex characters.
    /// </summary>
    public static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        var bytes = System.Security.Cryptography.SHA256.HashData(stream);
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// IO and permission errors are ignored, so cleanup of a locked or already-removed file never
    /// throws.
    /// </summary>
    public static void TryDelete(string? path)
    {
        try
        {
            if (path is not null && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// This is recursive, and errors are ignored, so a temp folder that cannot be removed does not
    /// change the result Apply returns.
    /// </summary>
    public static void TryDeleteDirectory(string? path)
    {
        try
        {
            if (path is not null && Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
