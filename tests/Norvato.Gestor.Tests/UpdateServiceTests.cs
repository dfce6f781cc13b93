/*
 * Runs UpdateService against a local update server, an HTTP host serving files from a temporary
 * folder on a port chosen at start, so checking, downloading and scheduling an update go over real
 * HTTP. Each test builds a Server, which starts a TestEnvironment with the seeded administrator
 * signed in, starts the host and saves its address as the update server URL. The test then
 * publishes a manifest and package into the served folder and calls the service. Disposing the
 * Server stops the host, closes the database and removes both temporary folders.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;
using Norvato.Stubs;

namespace Norvato.Gestor.Tests;

/// <summary>UpdateService against the stand-in update server on a free loopback port.</summary>
public sealed class UpdateServiceTests
{
    /// <summary>
    /// Holds everything one test needs; Env and Service stay null until StartAsync fills them, so
    /// build it only through StartAsync.
    /// </summary>
    private sealed class Server : IAsyncDisposable
    {
        public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "norvato-tests", Guid.NewGuid().ToString("N"))).FullName;
        public TestEnvironment Env = null!;
        public UpdateService Service = null!;
        private StubHost host = null!;

        public static async Task<Server> StartAsync()
        {
            var server = new Server { Env = await TestEnvironment.StartAsync() };
            // Port 0 leaves the port choice to the host, and BaseUrl reports the address it
            // actually listens on.
            server.host = UpdateServer.Start(server.Folder, 0);
            // The service gets its own BackupService on the same context and audit, because
            // scheduling an update writes a safety backup.
            server.Service = new UpdateService(server.Env.Context, server.Env.Audit, new BackupService(server.Env.Context, server.Env.Audit));
            // Saving the URL goes through the permission check, which passes here because
            // StartAsync signed in the administrator.
            await server.Service.SaveSettingsAsync(new UpdateSettings { ServerUrl = server.host.BaseUrl });
            return server;
        }

        /// <summary>Publishes a package and the manifest naming it; sha256 null takes the package's own.</summary>
        public void Publish(string version, string? sha256 = null)
        {
            var package = UpdaterTests.MakePackage(("Norvato.Gestor.exe", "v" + version), ("lib.dll", version));
            File.WriteAllBytes(Path.Combine(Folder, "pacote.zip"), package);
            // Convert.ToHexString gives upper-case hex; a caller's value such as "00" is written
            // unchanged to force a checksum mismatch.
            sha256 ??= Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(package));
            File.WriteAllText(Path.Combine(Folder, UpdateService.ManifestFileName),
                $$"""{"version":"{{version}}","releaseNotes":"Novidades","packageUrl":"pacote.zip","sha256":"{{sha256}}","sizeBytes":{{package.Length}}}""");
        }

        public async ValueTask DisposeAsync()
        {
            // Stopping the host first means no request can still be reading the folder when it is
            // deleted.
            host.Dispose();
            await Env.DisposeAsync();
            Directory.Delete(Folder, recursive: true);
        }
    }

    [Fact]
    public async Task ANewerVersionIsFoundAndAnEqualOneIsNot()
    {
        await using var server = await Server.StartAsync();
        server.Publish("1.1.0");
        var found = await server.Service.CheckDetailedAsync();
        Assert.True(found.Succeeded, found.FailureMessage);
        Assert.Equal(("1.1.0", "Novidades"), (found.Availability?.LatestVersion, found.Availability?.ReleaseNotes));

        // Publishing the running version itself must count as a successful check with no
        // availability, not as a failure.
        server.Publish(server.Service.CurrentVersion);
        var same = await server.Service.CheckDetailedAsync();
        Assert.True(same.Succeeded, same.FailureMessage);
        Assert.Null(same.Availability);
    }

    [Fact]
    public async Task DownloadAndScheduleWritesTheRequestAndPackageForTheUpdater()
    {
        await using var server = await Server.StartAsync();
        server.Publish("1.1.0");
        var availability = (await server.Service.CheckDetailedAsync()).Availability!;
        var reports = new List<UpdateProgress>();

        // Progress<T> would post reports to a synchronization context or the thread pool, so some
        // might arrive after the assertions; this reporter adds each one to the list at once.
        var result = await server.Service.DownloadAndScheduleAsync(availability, new SynchronousProgress(reports.Add));

        Assert.True(result.Succeeded, result.Message);
        Assert.True(server.Service.HasPendingUpdate);
        Assert.Contains(reports, report => report.Percent == 100);
        var request = UpdateInstaller.ReadPendingRequest(server.Env.DataDirectory)!;
        // "admin" comes from the session TestEnvironment signed in, and the previous version is
        // the one the service reports as running.
        Assert.Equal(("1.1.0", server.Service.CurrentVersion, "admin"), (request.TargetVersion, request.PreviousVersion, request.RequestedByUserName));
        Assert.True(File.Exists(Path.Combine(server.Env.DataDirectory, "backups", request.SafetyBackupFileName)));
    }

    [Fact]
    public async Task AWrongChecksumAMissingManifestAndAMalformedOneGiveFailedResults()
    {
        await using var server = await Server.StartAsync();
        // Nothing has been published yet, so the manifest request gets the server's 404 and the
        // message must carry it.
        var missing = await server.Service.CheckDetailedAsync();
        Assert.False(missing.Succeeded);
        Assert.Contains("404", missing.FailureMessage);

        server.Publish("1.1.0", sha256: "00");
        var wrong = await server.Service.DownloadAndScheduleAsync((await server.Service.CheckDetailedAsync()).Availability!, null);
        Assert.False(wrong.Succeeded);
        Assert.Contains("integridade", wrong.Message);
        Assert.False(server.Service.HasPendingUpdate);
        // After a failed checksum, no package may be left in the folder the updater reads.
        Assert.Empty(Directory.GetFiles(UpdateInstaller.PackageFolder(server.Env.DataDirectory)));

        // A truncated JSON object must give a failed check rather than an exception.
        File.WriteAllText(Path.Combine(server.Folder, UpdateService.ManifestFileName), "{\"version\": ");
        var malformed = await server.Service.CheckDetailedAsync();
        Assert.False(malformed.Succeeded);
        Assert.Contains("inválido", malformed.FailureMessage);
    }

    [Fact]
    public async Task SavingSettingsWithoutUpdatesManageIsRefused()
    {
        await using var server = await Server.StartAsync();
        // Removes the permission from every role that holds it, so the signed-in administrator
        // loses it too.
        server.Env.Context.RolePermissions.RemoveRange(await server.Env.Context.RolePermissions.Where(item => item.Permission.Code == "updates.manage").ToListAsync());
        await server.Env.Context.SaveChangesAsync();

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => server.Service.SaveSettingsAsync(new UpdateSettings { ServerUrl = "http://127.0.0.1:1/" }));
        // The refused URL is never stored; port 1 is never contacted.
        Assert.NotEqual("http://127.0.0.1:1/", (await server.Service.GetSettingsAsync()).ServerUrl);
    }

    private sealed class SynchronousProgress(Action<UpdateProgress> report) : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) => report(value);
    }
}
