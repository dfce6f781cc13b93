/*
 * Tests BackupService on a fresh TestEnvironment for each test. It covers creating, listing and
 * validating backup zips, scheduling a restore and applying it at a repeated start-up, refusing
 * unusable archives, retention of automatic backups, the due check for automatic backups, and the
 * permission guard. The helpers change an archive in place: they extract one entry to a temp file,
 * edit it and add it back. This lets tests plant a wrong hash, an earlier timestamp or a newer
 * schema version. StartAgainAsync repeats the start-up order on a new context.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.Tests;

public sealed class BackupTests
{
    [Fact]
    public async Task ManualBackupHoldsDatabaseImagesAndManifestAndIsListedAndValid()
    {
        await using var env = await TestEnvironment.StartAsync();
        await AddBrandAsync(env, "Marca A");
        WriteImage(env, "a.png");
        var backups = new BackupService(env.Context, env.Audit);

        var result = await backups.CreateManualBackupAsync();

        Assert.True(result.Succeeded, result.Message);
        using (var archive = ZipFile.OpenRead(result.Backup!.FullPath))
        {
            // A backup holds the product images under imagens/produtos, the database as loja.db,
            // and the manifest. Order makes the check independent of the order of entries in the
            // zip.
            Assert.Equal(["imagens/produtos/a.png", "loja.db", "manifest.json"], archive.Entries.Select(entry => entry.FullName).Order());
        }

        var listed = Assert.Single(await backups.ListAsync());
        // A manual backup is listed with its manifest and the current schema version.
        Assert.Equal((result.Backup.FileName, BackupKinds.Manual, true, SchemaMigrator.CurrentVersion),
            (listed.FileName, listed.Kind, listed.HasManifest, listed.SchemaVersion));
        var validation = await backups.ValidateAsync(listed);
        Assert.True(validation.IsValid, validation.Message);
        Assert.Equal("ok", validation.IntegrityCheck);
    }

    [Fact]
    public async Task ScheduledRestoreIsAppliedAtTheNextStart()
    {
        await using var env = await TestEnvironment.StartAsync();
        await AddBrandAsync(env, "Marca A");
        WriteImage(env, "a.png");
        var backups = new BackupService(env.Context, env.Audit);
        var backup = (await backups.CreateManualBackupAsync()).Backup!;
        // Changes made after the backup are a second brand, the first image deleted and another
        // image written. The restore must undo all three.
        await AddBrandAsync(env, "Marca B");
        File.Delete(ImagePath(env, "a.png"));
        WriteImage(env, "b.png");

        // Restore only schedules the swap. It writes the pending-restore file, lists a PreRestore
        // safety backup and asks for a restart.
        var restore = await backups.RestoreAsync(backup);

        Assert.True(restore.Succeeded && restore.RestartRequired, restore.Message);
        Assert.True(File.Exists(backups.PendingRestorePath));
        Assert.Contains(await backups.ListAsync(), item => item.FileName == restore.SafetyBackupFileName && item.Kind == BackupKinds.PreRestore);

        var message = await StartAgainAsync();

        Assert.Contains("restaurado com sucesso", message);
        Assert.False(File.Exists(backups.PendingRestorePath));
        env.Context.ChangeTracker.Clear();
        Assert.Equal(["Marca A"], await env.Context.Brands.Select(item => item.Name).ToListAsync());
        // Images are replaced as a set, so b.png, written after the backup, is gone.
        Assert.Equal(["a.png"], Directory.GetFiles(ProductImages.GetImagesDirectory(env.DataDirectory)).Select(Path.GetFileName));
        Assert.True(await env.Context.AuditLogs.AnyAsync(item => item.Action == "BACKUP_RESTORED" && item.EntityId == backup.FileName));
        // Applying the restore removed the pending file, so a second start has nothing to do and
        // returns null.
        Assert.Null(await StartAgainAsync());
    }

    [Fact]
    public async Task RestoreThatFailsItsCheckAfterTheSwapIsRolledBack()
    {
        await using var env = await TestEnvironment.StartAsync();
        var backups = new BackupService(env.Context, env.Audit);
        var backup = (await backups.CreateManualBackupAsync()).Backup!;
        // Restore still accepts this archive. The wrong hash shows only when the next start checks
        // the swapped database, and the data then goes back to holding Marca B.
        EditManifest(backup.FullPath, manifest => manifest.DatabaseSha256 = "00");
        await AddBrandAsync(env, "Marca B");
        Assert.True((await backups.RestoreAsync(backup)).Succeeded);

        var message = await StartAgainAsync();

        Assert.Contains("recuperado automaticamente", message);
        Assert.False(File.Exists(backups.PendingRestorePath));
        env.Context.ChangeTracker.Clear();
        Assert.Equal(["Marca B"], await env.Context.Brands.Select(item => item.Name).ToListAsync());
    }

    [Fact]
    public async Task ForeignInvalidOrNewerBackupsAreRefusedWithoutASafetyBackup()
    {
        await using var env = await TestEnvironment.StartAsync();
        var backups = new BackupService(env.Context, env.Audit);
        var folder = (await backups.GetSettingsAsync()).FolderPath;
        Directory.CreateDirectory(folder);
        // There are three refusals: a .zip that is plain text, a zip whose manifest is an empty
        // object and which holds no database, and a real backup edited to claim a newer schema.
        var notZip = Path.Combine(folder, "texto.zip");
        File.WriteAllText(notZip, "isto não é um zip");
        var foreign = Path.Combine(folder, "outro.zip");
        using (var archive = ZipFile.Open(foreign, ZipArchiveMode.Create))
        using (var manifest = archive.CreateEntry("manifest.json").Open())
        {
            manifest.Write("{}"u8);
        }

        var newer = (await backups.CreateManualBackupAsync()).Backup!;
        EditEntry(newer.FullPath, "loja.db", path =>
        {
            using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            // A migration row one above CurrentVersion makes the backup look as if a newer program
            // wrote it.
            command.CommandText = "INSERT INTO SchemaMigrations (Version, AppliedAtUtc) VALUES ($version, '');";
            command.Parameters.AddWithValue("$version", SchemaMigrator.CurrentVersion + 1);
            command.ExecuteNonQuery();
        });
        var listed = await backups.ListAsync();

        var notZipResult = await backups.ValidateAsync(listed.Single(item => item.FullPath == notZip));
        Assert.False(notZipResult.IsValid);
        Assert.Contains("não possui manifesto", notZipResult.Message);
        var foreignResult = await backups.RestoreAsync(listed.Single(item => item.FullPath == foreign));
        Assert.False(foreignResult.Succeeded);
        Assert.Contains("não contém o banco", foreignResult.Message);
        var newerResult = await backups.RestoreAsync(listed.Single(item => item.FullPath == newer.FullPath));
        Assert.False(newerResult.Succeeded);
        Assert.Contains("versão mais nova", newerResult.Message);
        // All three archives are still listed, so no safety backup and no pending restore was made
        // for any of them.
        Assert.Equal(3, (await backups.ListAsync()).Count);
        Assert.False(File.Exists(backups.PendingRestorePath));
    }

    [Fact]
    public async Task RetentionDeletesTheOldestAutomaticBackupsBeyondTheCount()
    {
        await using var env = await TestEnvironment.StartAsync();
        var backups = new BackupService(env.Context, env.Audit);
        // At most two automatic backups are kept; the manual backup made next is not among those
        // counted.
        await backups.SaveSettingsAsync(new BackupSettings { RetentionCount = 2 });
        var manual = (await backups.CreateManualBackupAsync()).Backup!;
        // This is the first automatic backup, so it is the one retention removes when the third
        // arrives.
        var oldest = (await backups.CreateRequiredBackupAsync("teste")).Backup!;
        await backups.CreateRequiredBackupAsync("teste");

        var third = await backups.CreateRequiredBackupAsync("teste");

        Assert.True(third.Succeeded, third.Message);
        // Three automatic backups with a limit of two gives 3 − 2 = 1 deleted, the oldest, while
        // the manual backup stays.
        Assert.Equal(1, third.DeletedCount);
        var remaining = await backups.ListAsync();
        Assert.Equal(2, remaining.Count(item => item.Kind == BackupKinds.Automatic));
        Assert.DoesNotContain(remaining, item => item.FileName == oldest.FileName);
        Assert.Contains(remaining, item => item.FileName == manual.FileName);
    }

    [Fact]
    public async Task AutomaticBackupIsCreatedOnlyWhenDueAndEnabled()
    {
        await using var env = await TestEnvironment.StartAsync();
        var backups = new BackupService(env.Context, env.Audit);

        var first = await backups.CreateAutomaticBackupIfDueAsync("Backup automático ao iniciar");
        // Right after the first backup nothing is due. The result fails but still points at the
        // latest backup.
        var notDue = await backups.CreateAutomaticBackupIfDueAsync("Backup automático ao iniciar");
        // Moving the manifest's CreatedAtUtc back 25 hours makes the next call create a backup.
        EditManifest(first.Backup!.FullPath, manifest => manifest.CreatedAtUtc = DateTime.UtcNow.AddHours(-25));
        var due = await backups.CreateAutomaticBackupIfDueAsync("Backup automático ao iniciar");
        await backups.SaveSettingsAsync(new BackupSettings { AutomaticEnabled = false });
        // With automatic backups disabled, the call fails and returns no backup at all.
        var disabled = await backups.CreateAutomaticBackupIfDueAsync("Backup automático ao iniciar");

        Assert.True(first.Succeeded, first.Message);
        Assert.False(notDue.Succeeded);
        Assert.Equal(first.Backup.FileName, notDue.Backup?.FileName);
        Assert.True(due.Succeeded, due.Message);
        Assert.False(disabled.Succeeded);
        Assert.Null(disabled.Backup);
        // Two backups remain, the first and the one made when due; the refused calls created none.
        Assert.Equal(2, (await backups.ListAsync()).Count);
    }

    [Fact]
    public async Task DeletingAndRestoringAreRefusedWithoutThePermission()
    {
        await using var env = await TestEnvironment.StartAsync();
        var backups = new BackupService(env.Context, env.Audit);
        var backup = (await backups.CreateManualBackupAsync()).Backup!;
        var clerk = new User { Username = "caixa", NormalizedUsername = "CAIXA", DisplayName = "Caixa" };
        env.Context.Users.Add(clerk);
        await env.Context.SaveChangesAsync();
        // Makes the new clerk the acting user, who the test expects to lack the backup
        // permissions.
        env.Audit.SetActor(clerk.Id, clerk.Username);

        var deleted = await backups.DeleteAsync(backup);
        var restored = await backups.RestoreAsync(backup);

        Assert.False(deleted.Succeeded);
        Assert.Contains("permissão", deleted.Message);
        Assert.False(restored.Succeeded);
        Assert.Contains("permissão", restored.Message);
        Assert.True(File.Exists(backup.FullPath));
        // With the original session user acting again, the same delete goes through.
        env.Audit.SetActor(env.Session.UserId, env.Session.Username);
        Assert.True((await backups.DeleteAsync(backup)).Succeeded);
        Assert.False(File.Exists(backup.FullPath));
    }

    /// <summary>The program's next start: the pending restore first, then the database start.</summary>
    private static async Task<string?> StartAgainAsync()
    {
        // A new context, as a freshly started program would open.
        await using var start = new AppDbContext();
        // The pending restore runs before DatabaseInitializer, so the swap happens before
        // initialization touches the database.
        var message = await new BackupService(start, new AuditService(start)).ApplyPendingRestoreIfNeededAsync();
        await DatabaseInitializer.InitializeAsync(start);
        return message;
    }

    private static async Task AddBrandAsync(TestEnvironment env, string name)
    {
        env.Context.Brands.Add(new Brand { Name = name, NormalizedName = name.ToUpperInvariant() });
        await env.Context.SaveChangesAsync();
    }

    private static string ImagePath(TestEnvironment env, string fileName) =>
        Path.Combine(ProductImages.GetImagesDirectory(env.DataDirectory), fileName);

    private static void WriteImage(TestEnvironment env, string fileName)
    {
        Directory.CreateDirectory(ProductImages.GetImagesDirectory(env.DataDirectory));
        File.WriteAllBytes(ImagePath(env, fileName), [1, 2, 3]);
    }

    private static void EditManifest(string zipPath, Action<BackupManifest> edit) =>
        EditEntry(zipPath, "manifest.json", path =>
        {
            var manifest = JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(path))!;
            edit(manifest);
            File.WriteAllText(path, JsonSerializer.Serialize(manifest));
        });

    private static void EditEntry(string zipPath, string entryName, Action<string> edit)
    {
        // A unique temp file name for the extracted entry.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Update);
        var entry = archive.GetEntry(entryName)!;
        entry.ExtractToFile(path);
        // Deleting before adding back leaves a single entry of that name.
        entry.Delete();
        edit(path);
        archive.CreateEntryFromFile(path, entryName);
        File.Delete(path);
    }
}
