/*
 * Applies a pending update in a separate process: it reads the request saved in the data folder,
 * waits for the calling process to exit, and applies the update to the install folder. It then
 * records a success or failure receipt, and on success relaunches the application.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Norvato.Gestor.Services;

namespace Norvato.Updater;

/// <summary>
/// Ponto de entrada do Norvato.Updater.
///
/// Invocado pelo Norvato.Gestor.exe ao confirmar instalação do update.
/// Executa o helper de aplicação (checksums, backup, extração, rollback)
/// e, em caso de sucesso, reinicia o Gestor na versão nova.
///
/// Uso interno:
///   Norvato.Updater.exe --data &lt;pasta&gt; --install &lt;pasta&gt; --launch &lt;exe&gt; --wait &lt;pid&gt;
/// </summary>
internal static class Program
{
    /// <summary>
    /// Exit codes are 0 for an applied update, 1 for a failed apply, 2 for missing --data or
    /// --install, and 3 when no pending request exists.
    /// </summary>
    private static int Main(string[] args)
    {
        string? dataPath = GetArgument(args, "--data");
        string? installPath = GetArgument(args, "--install");
        string? launchPath = GetArgument(args, "--launch");
        string? waitPid = GetArgument(args, "--wait");

        if (string.IsNullOrWhiteSpace(dataPath) || string.IsNullOrWhiteSpace(installPath))
        {
            // Sem os paths essenciais, não há o que fazer.
            return 2;
        }

        // A null request ends the run with code 3 before any waiting or file changes.
        UpdateInstallerRequest? request = UpdateInstaller.ReadPendingRequest(dataPath);
        if (request is null)
        {
            return 3;
        }

        // Waiting comes before Apply so files are replaced only after the caller has exited or the
        // wait has given up.
        WaitForApplication(waitPid);

        UpdateInstallerResult result = UpdateInstaller.Apply(dataPath, installPath, request);

        if (result.Succeeded)
        {
            UpdateInstaller.WriteAppliedReceipt(dataPath, new UpdateAppliedReceipt
            {
                PreviousVersion = request.PreviousVersion,
                NewVersion = request.TargetVersion,
                SafetyBackupFileName = request.SafetyBackupFileName,
                RequestedByUserName = request.RequestedByUserName,
                RequestedByUserId = request.RequestedByUserId
            });
            // The request and any earlier failure receipt are removed only on success, so after a
            // failure the request is still present.
            UpdateInstaller.DeletePendingRequest(dataPath);
            UpdateInstaller.DeleteFailureReceipt(dataPath);
        }
        else
        {
            UpdateInstaller.WriteFailureReceipt(dataPath, result.Message, request.TargetVersion);
        }

        if (result.Succeeded)
        {
            StartApplication(launchPath);
            return 0;
        }

        return 1;
    }

    private static void WaitForApplication(string? processId)
    {
        // A missing or non-numeric pid skips waiting entirely.
        if (string.IsNullOrWhiteSpace(processId)
            || !int.TryParse(processId, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parentProcessId))
        {
            return;
        }

        // Aguarda o processo chamador encerrar antes de substituir os arquivos.
        for (int attempt = 0; attempt < 150; attempt++)
        {
            // Each attempt waits up to 1000 ms, giving about 150 seconds in all; after that Apply
            // runs even if the process is still alive.
            try
            {
                using Process parent = Process.GetProcessById(parentProcessId);
                if (parent.WaitForExit(1000))
                {
                    return;
                }
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException when no process has that id, which is
                // treated as already exited.
                return;
            }
            catch (InvalidOperationException)
            {
                return;
            }
        }
    }

    private static void StartApplication(string? launchPath)
    {
        if (string.IsNullOrWhiteSpace(launchPath) || !File.Exists(launchPath))
        {
            return;
        }

        try
        {
            // The working directory is the executable's own folder.
            Process.Start(new ProcessStartInfo
            {
                FileName = launchPath,
                WorkingDirectory = Path.GetDirectoryName(launchPath) ?? string.Empty,
                UseShellExecute = true
            });
        }
        catch (Exception ex) when (ex is Win32Exception
                                    or IOException
                                    or InvalidOperationException)
        {
            // Falha ao relançar o app — o usuário abrirá manualmente.
        }
    }

    private static string? GetArgument(string[] args, string name)
    {
        // The loop stops before the last element, so a trailing name with no value yields null.
        // The first case-insensitive match wins: ["--wait","42"] gives "42", and ["--wait"] gives
        // null.
        for (int index = 0; index < args.Length - 1; index++)
        {
            if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase))
            {
                return args[index + 1];
            }
        }

        return null;
    }
}
