/*
 * Checks database start-up against a fresh data folder. The schema reaches the current migration
 * version, and the first administrator can sign in with every catalogued permission but must
 * change the PIN. Repeated wrong PINs lock the account, and a second initialization over existing
 * data adds no rows. Each test builds its own TestEnvironment, which is disposed by await using.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.Tests;

public sealed class DatabaseStartTests
{
    [Fact]
    public async Task FreshFolderGivesCurrentSchemaAndTheAdministratorMustChangeThePin()
    {
        await using var environment = await TestEnvironment.StartAsync(signIn: false);

        // SqlQueryRaw composed with SingleAsync reads a scalar from a column named Value, hence
        // the alias; MAX picks the newest applied migration.
        var version = await environment.Context.Database.SqlQueryRaw<int>("SELECT MAX(Version) AS Value FROM SchemaMigrations").SingleAsync();
        Assert.Equal(SchemaMigrator.CurrentVersion, version);
        Assert.True(File.Exists(Path.Combine(environment.DataDirectory, "loja.db")));

        var session = await environment.SignInAsync(DatabaseInitializer.FirstAdministratorUsername, DatabaseInitializer.FirstAdministratorPin);
        Assert.True(session.MustChangePassword);
        Assert.All(Models.PermissionCatalog.All, definition => Assert.True(session.HasPermission(definition.Code)));
        Assert.True(await environment.Context.PosPaymentMethods.AnyAsync(item => item.Code == "CASH" && item.IsActive));
    }

    [Fact]
    public async Task FifthWrongPinLocksTheAccount()
    {
        await using var environment = await TestEnvironment.StartAsync(signIn: false);
        var authentication = new AuthenticationService(environment.Context, environment.Audit);

        // Each of the first four wrong attempts gets the generic invalid-credentials message, with
        // no hint that a lock is coming.
        for (var attempt = 1; attempt <= 4; attempt++)
        {
            var failed = await authentication.AuthenticateAsync("admin", "000000");
            Assert.Equal(AuthenticationFailureReason.InvalidCredentials, failed.FailureReason);
            Assert.Equal("Usuário ou senha inválidos.", failed.Message);
        }

        // The fifth wrong attempt is the one that locks; after it even the correct PIN fails with
        // reason Locked.
        var locking = await authentication.AuthenticateAsync("admin", "000000");
        Assert.Contains("bloqueado", locking.Message);
        var locked = await authentication.AuthenticateAsync("admin", DatabaseInitializer.FirstAdministratorPin);
        Assert.False(locked.Succeeded);
        Assert.Equal(AuthenticationFailureReason.Locked, locked.FailureReason);
    }

    [Fact]
    public async Task SecondStartKeepsTheDataAndAddsNothing()
    {
        await using var environment = await TestEnvironment.StartAsync();
        var changed = await new AuthenticationService(environment.Context, environment.Audit)
            .ChangePasswordAsync(environment.Session.UserId, "123456", "654321", "654321");
        Assert.True(changed.Succeeded, changed.Message);
        // Counts are taken after the password change, so the second start is compared against the
        // final state.
        var counts = await CountRowsAsync(environment.Context);

        // A separate context runs the initializer a second time, as a new launch of the program
        // would over the same data.
        await using (var secondStart = new AppDbContext())
        {
            await DatabaseInitializer.InitializeAsync(secondStart);
        }

        // Clearing tracked entities makes the sign-in below read the user row as stored, rather
        // than the instance this context already holds.
        environment.Context.ChangeTracker.Clear();
        Assert.Equal(counts, await CountRowsAsync(environment.Context));
        await environment.SignInAsync("admin", "654321");
        Assert.False(environment.Session.MustChangePassword);
    }

    /// <summary>
    /// Users, permissions, role grants, payment methods and sizes are the rows seeded at start, so
    /// seeding any of them again would change this tuple.
    /// </summary>
    private static async Task<(int, int, int, int, int)> CountRowsAsync(AppDbContext context) =>
        (await context.Users.CountAsync(), await context.Permissions.CountAsync(), await context.RolePermissions.CountAsync(),
            await context.PosPaymentMethods.CountAsync(), await context.Sizes.CountAsync());
}
