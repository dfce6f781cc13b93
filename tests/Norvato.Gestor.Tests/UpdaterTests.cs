/*
 * Runs the built updater as a separate dotnet process against temporary data and install folders
 * and checks what it leaves on disk. Each test starts from an install folder holding version-one
 * files, a database file and the updater's own file. ApplyAsync places a package in the data
 * folder's package folder and writes the pending request beside it. It then runs the updater with
 * the install folder and the program to start afterwards. MakePackage is shared with
 * UpdateServiceTests to build the packages that server publishes.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.Tests;

/// <summary>Runs the built Norvato.Updater as the Gestor starts it, on packages made here.</summary>
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance; xUnit builds a new instance for each test, so tests never
    /// share files.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "norvato-tests", Guid.NewGuid().ToString("N"));
    private string Data => Path.Combine(root, "data");
    private string Install => Path.Combine(root, "install");

    public UpdaterTests()
    {
        Directory.CreateDirectory(Data);
        Directory.CreateDirectory(Install);
        File.WriteAllText(Path.Combine(Install, "Norvato.Gestor.exe"), "v1");
        File.WriteAllText(Path.Combine(Install, "lib.dll"), "v1");
        // The database and updater files seed the check that an update leaves both untouched even
        // when the package carries its own copies.
        File.WriteAllText(Path.Combine(Install, "loja.db"), "dados");
        File.WriteAllText(Path.Combine(Install, "Norvato.Updater.dll"), "updater");
    }

    public void Dispose()
    {
        // Cleanup failures are ignored so they cannot fail a finished test.
        try { Directory.Delete(root, recursive: true); } catch (IOException) { }
    }

    /// <summary>A zip of name → content; a content starting with "#!" is made executable.</summary>
    internal static byte[] MakePackage(params (string Name, string Content)[] files)
    {
        using var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, content) in files)
            {
                var entry = archive.CreateEntry(name);
                if (content.StartsWith("#!", StringComparison.Ordinal))
                {
                    // Puts the Unix mode "100755" (regular file, rwxr-xr-x) in the high 16 bits of
                    // the external attributes, where zip extraction on Unix reads file
                    // permissions.
                    entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                }

                using var writer = new StreamWriter(entry.Open());
                writer.Write(content);
            }
        }

        return stream.ToArray();
    }

    internal static async Task<int> RunUpdaterAsync(params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The updater is run from the test output folder, where the build copies
        // Norvato.Updater.dll.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Norvato.Updater.dll"));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        await process.WaitForExitAsync();
        return process.ExitCode;
    }

    private Task<int> ApplyAsync(byte[] package, string? hash = null)
    {
        var packagePath = Path.Combine(Directory.CreateDirectory(UpdateInstaller.PackageFolder(Data)).FullName, "gestor-2.0.0.zip");
        File.WriteAllBytes(packagePath, package);
        UpdateInstaller.WritePendingRequest(Data, new UpdateInstallerRequest
        {
            PackageFileName = "gestor-2.0.0.zip",
            TargetVersion = "2.0.0",
            PreviousVersion = "1.0.0",
            Hash = hash ?? UpdateInstaller.ComputeSha256(packagePath),
            RequestedByUserName = "admin"
        });
        return RunUpdaterAsync("--data", Data, "--install", Install, "--launch", Path.Combine(Install, "Norvato.Gestor.exe"), "--wait", "999999");
    }

    private string Installed(string name) => File.ReadAllText(Path.Combine(Install, name));

    [Fact]
    public async Task AppliesThePackageKeepsDataAndUpdaterFilesWritesTheReceiptAndStartsTheProgram()
    {
        // The new program is a shell script that creates this file, so its existence proves the
        // updater started the program.
        var launched = Path.Combine(Install, "launched");
        var exitCode = await ApplyAsync(MakePackage(
            ("Norvato.Gestor.exe", "#!/bin/sh\ntouch '" + launched + "'\n"),
            ("lib.dll", "v2"),
            ("sub/extra.txt", "novo"),
            ("loja.db", "vazio"),
            ("Norvato.Updater.dll", "outro")));

        Assert.Equal(0, exitCode);
        Assert.StartsWith("#!", Installed("Norvato.Gestor.exe"));
        Assert.Equal("v2", Installed("lib.dll"));
        Assert.Equal("novo", Installed(Path.Combine("sub", "extra.txt")));
        // The package's loja.db and updater file were not applied; the install keeps "dados" and
        // "updater".
        Assert.Equal("dados", Installed("loja.db"));
        Assert.Equal("updater", Installed("Norvato.Updater.dll"));
        var receipt = UpdateInstaller.ReadAppliedReceipt(Data);
        Assert.Equal(("1.0.0", "2.0.0", "admin"), (receipt?.PreviousVersion, receipt?.NewVersion, receipt?.RequestedByUserName));
        Assert.Null(UpdateInstaller.ReadPendingRequest(Data));
        if (!OperatingSystem.IsWindows())
        {
            // Polls up to 50 times at 100 ms, about five seconds, because the started program runs
            // on its own after the updater exits; the test checks this only outside Windows, where
            // the script can run.
            for (var wait = 0; wait < 50 && !File.Exists(launched); wait++) await Task.Delay(100);
            Assert.True(File.Exists(launched));
        }
    }

    [Theory]
    [InlineData("00", "integridade")]
    [InlineData(null, "Norvato.Gestor.exe")]
    public async Task AFailedApplyLeavesTheOldFilesWritesTheFailureAndKeepsTheRequest(string? hash, string reason)
    {
        // Without a hash given, the package holds the program only in a sub-folder.
        var exitCode = await ApplyAsync(MakePackage(("Gestor-2.0.0/Norvato.Gestor.exe", "v2"), ("lib.dll", "v2")), hash);

        // Exit code 1 marks a failed apply; the request stays pending and no applied receipt is
        // written.
        Assert.Equal(1, exitCode);
        Assert.Equal("v1", Installed("Norvato.Gestor.exe"));
        Assert.Equal("v1", Installed("lib.dll"));
        Assert.Contains(reason, UpdateInstaller.ReadFailureReceipt(Data)?.Message);
        Assert.NotNull(UpdateInstaller.ReadPendingRequest(Data));
        Assert.Null(UpdateInstaller.ReadAppliedReceipt(Data));
    }

    [Fact]
    public async Task MissingArgumentsAndNoPendingRequestGiveTheirExitCodes()
    {
        // With only --data the updater exits with 2, and with --install added but no request
        // pending it exits with 3.
        Assert.Equal(2, await RunUpdaterAsync("--data", Data));
        Assert.Equal(3, await RunUpdaterAsync("--data", Data, "--install", Install));
    }
}
