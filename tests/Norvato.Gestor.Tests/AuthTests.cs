/*
 * Tests the user, authentication, permission and settings services against a fresh TestEnvironment
 * for each test, starting from the environment's own Session user. Users and roles are created
 * through UserService or directly through the context (AddRoleAsync). The tests then call
 * env.SignInAsync and expect later service calls to act as that user. Together they fix the PIN
 * rules, the forced PIN change, the last-administrator guard, the PIN reset after failed attempts,
 * the role permission matrix, the refusals for a user without rights, and CNPJ validation.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.Tests;

public sealed class AuthTests
{
    [Fact]
    public async Task CreatedUserSignsInMustChangeThePinThenUsesTheNewOne()
    {
        await using var env = await TestEnvironment.StartAsync();
        var users = new UserService(env.Context, env.Audit);
        // The fresh environment holds exactly one role, the administrator's. Single both finds
        // that role and checks that no other role exists.
        var roleId = (await users.GetRolesAsync()).Single().Id;

        // A five-digit PIN is refused, while the next call with six digits succeeds.
        Assert.False((await users.CreateAsync("maria", "Maria", "12345", roleId)).Succeeded);
        var created = await users.CreateAsync("maria", "Maria Souza", "111111", roleId);
        Assert.True(created.Succeeded, created.Message);
        // Usernames are compared without surrounding spaces or case, so " MARIA " collides with
        // "maria".
        Assert.False((await users.CreateAsync(" MARIA ", "Outra", "222222", roleId)).Succeeded);
        var row = (await users.GetUsersAsync()).Single(item => item.Username == "maria");
        // A user created by someone else must change the PIN at the first sign-in.
        Assert.True(row.MustChangePassword);
        Assert.Equal("Administrador", row.RoleName);

        var session = await env.SignInAsync("maria", "111111");
        Assert.True(session.MustChangePassword);
        var authentication = new AuthenticationService(env.Context, env.Audit);
        // The change is refused first for a wrong current PIN, then for a confirmation that
        // differs from the new PIN. Only the third call, with both right, succeeds.
        Assert.False((await authentication.ChangePasswordAsync(session.UserId, "999999", "333333", "333333")).Succeeded);
        Assert.False((await authentication.ChangePasswordAsync(session.UserId, "111111", "333333", "333334")).Succeeded);
        Assert.True((await authentication.ChangePasswordAsync(session.UserId, "111111", "333333", "333333")).Succeeded);
        // Logging out is expected to leave a LOGOUT audit row for that user.
        await authentication.RecordLogoutAsync(session);
        Assert.True(await env.Context.AuditLogs.AnyAsync(item => item.Action == "LOGOUT" && item.UserId == session.UserId));

        // After the change the old PIN no longer authenticates, and the new PIN signs in without a
        // forced change.
        Assert.False((await authentication.AuthenticateAsync("maria", "111111")).Succeeded);
        Assert.False((await env.SignInAsync("maria", "333333")).MustChangePassword);
    }

    [Fact]
    public async Task LastActiveAdministratorCannotBeDeactivatedOrDemoted()
    {
        await using var env = await TestEnvironment.StartAsync();
        var users = new UserService(env.Context, env.Audit);
        var adminRoleId = (await users.GetRolesAsync()).Single().Id;
        var sellerRoleId = await AddRoleAsync(env, "Vendedor");

        // The session user is the only active administrator, so deactivating it is refused with a
        // message naming the last administrator.
        var refused = await users.UpdateAsync(env.Session.UserId, "Administrador", adminRoleId, isActive: false);
        Assert.False(refused.Succeeded);
        Assert.Contains("último administrador", refused.Message);
        // Moving that user to another role is refused as well, because it would also leave no
        // active administrator.
        Assert.False((await users.UpdateAsync(env.Session.UserId, "Administrador", sellerRoleId, isActive: true)).Succeeded);

        Assert.True((await users.CreateAsync("segundo", "Segundo Admin", "222222", adminRoleId)).Succeeded);
        var second = (await users.GetUsersAsync()).Single(item => item.Username == "segundo");
        // With a second administrator present, deactivating that one succeeds because the first
        // stays active.
        Assert.True((await users.UpdateAsync(second.Id, "Segundo", adminRoleId, isActive: false)).Succeeded);
        // Editing an administrator who is already inactive removes no active one.
        var deactivated = await users.UpdateAsync(second.Id, "Segundo", sellerRoleId, isActive: false);
        Assert.True(deactivated.Succeeded, deactivated.Message);
        var row = (await users.GetUsersAsync()).Single(item => item.Id == second.Id);
        Assert.Equal(("Segundo", "Vendedor", false), (row.DisplayName, row.RoleName, row.IsActive));
        // The PIN is correct here, so the Inactive reason shows that deactivation alone blocks the
        // sign-in.
        var blocked = await new AuthenticationService(env.Context, env.Audit).AuthenticateAsync("segundo", "222222");
        Assert.Equal(AuthenticationFailureReason.Inactive, blocked.FailureReason);
    }

    [Fact]
    public async Task ResetPinUnlocksTheUserAndForcesAChange()
    {
        await using var env = await TestEnvironment.StartAsync();
        var users = new UserService(env.Context, env.Audit);
        Assert.True((await users.CreateAsync("joao", "João", "111111", await AddRoleAsync(env, "Vendedor"))).Succeeded);
        var joao = (await users.GetUsersAsync()).Single(item => item.Username == "joao");
        var authentication = new AuthenticationService(env.Context, env.Audit);
        // Five failed attempts with a wrong PIN come before the reset. The later sign-in shows
        // that the reset lets the user in again after them.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            await authentication.AuthenticateAsync("joao", "000000");
        }

        // A PIN containing letters is refused for a reset, as it is for a new user.
        Assert.False((await users.ResetPasswordAsync(joao.Id, "abc123")).Succeeded);
        var reset = await users.ResetPasswordAsync(joao.Id, "555555");
        Assert.True(reset.Succeeded, reset.Message);
        // A reset PIN, like a new user's PIN, must be changed at the next sign-in.
        Assert.True((await env.SignInAsync("joao", "555555")).MustChangePassword);
    }

    [Fact]
    public async Task SavedRolePermissionsShowInTheMatrixAndTheNextSession()
    {
        await using var env = await TestEnvironment.StartAsync();
        var permissions = new PermissionService(env.Context, env.Audit);
        var sellerRoleId = await AddRoleAsync(env, "Vendedor");
        var users = new UserService(env.Context, env.Audit);
        Assert.True((await users.CreateAsync("ana", "Ana", "111111", sellerRoleId)).Succeeded);

        // A list holding any unknown code is refused.
        Assert.False((await permissions.SaveRolePermissionsAsync(sellerRoleId, ["pos.use", "nao.existe"])).Succeeded);
        var saved = await permissions.SaveRolePermissionsAsync(sellerRoleId, ["pos.use", "sales.view", "cash.manage"]);
        Assert.True(saved.Succeeded, saved.Message);
        var adminRoleId = (await users.GetRolesAsync()).Single(item => item.Name == "Administrador").Id;
        var everyCode = PermissionCatalog.All.Select(item => item.Code).ToArray();
        // The batch overload saves several roles in one call. The seller's set goes from three
        // codes to two, and the matrix below shows it was replaced, not added to.
        Assert.True((await permissions.SaveRolePermissionsAsync(
            [(sellerRoleId, ["pos.use", "sales.view"]), (adminRoleId, everyCode)])).Succeeded);

        var matrix = await permissions.GetMatrixAsync();
        // One row for each role: the administrator and the seller.
        Assert.Equal(2, matrix.Count);
        var seller = matrix.Single(item => item.Id == sellerRoleId);
        // Every role row lists every catalog permission, and IsSelected marks the ones granted.
        Assert.Equal(PermissionCatalog.All.Count, seller.Permissions.Count);
        Assert.Equal(["pos.use", "sales.view"], seller.Permissions.Where(item => item.IsSelected).Select(item => item.Code).Order());
        Assert.True(await env.Context.AuditLogs.AnyAsync(item => item.Action == "ROLE_PERMISSIONS_UPDATED"));

        var session = await env.SignInAsync("ana", "111111");
        Assert.Equal(["pos.use", "sales.view"], session.Permissions.Order());
        // Permission checks on the session ignore case.
        Assert.True(session.HasPermission("POS.USE"));
    }

    [Fact]
    public async Task WithoutTheRightsNothingIsChanged()
    {
        await using var env = await TestEnvironment.StartAsync();
        var sellerRoleId = await AddRoleAsync(env, "Vendedor");
        var permissions = new PermissionService(env.Context, env.Audit);
        Assert.True((await permissions.SaveRolePermissionsAsync(sellerRoleId, ["users.manage"])).Succeeded);
        var users = new UserService(env.Context, env.Audit);
        Assert.True((await users.CreateAsync("pedro", "Pedro", "111111", sellerRoleId)).Succeeded);
        var adminId = env.Session.UserId;
        await env.SignInAsync("pedro", "111111");

        // Pedro's role holds only users.manage. With it the matrix comes back empty rather than
        // throwing.
        Assert.Empty(await permissions.GetMatrixAsync());
        Assert.False((await permissions.SaveRolePermissionsAsync(sellerRoleId, ["roles.manage"])).Succeeded);
        var adminRoleId = (await users.GetRolesAsync()).Single(item => item.Name == "Administrador").Id;
        // users.manage alone does not let pedro create an administrator or reset the
        // administrator's PIN, yet creating a seller succeeds.
        Assert.False((await users.CreateAsync("outro", "Outro", "222222", adminRoleId)).Succeeded);
        Assert.False((await users.ResetPasswordAsync(adminId, "222222")).Succeeded);
        Assert.True((await users.CreateAsync("outro", "Outro", "222222", sellerRoleId)).Succeeded);
        // Unlike the user and permission services, the settings service refuses by throwing
        // UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            new SettingsService(env.Context, env.Audit).SaveCompanySettingsAsync(new CompanySettings { LegalName = "X" }));
        // The refused save must leave no roles.manage grant on the seller role.
        Assert.DoesNotContain(await env.Context.RolePermissions.Include(item => item.Permission).ToListAsync(),
            item => item.RoleId == sellerRoleId && item.Permission.Code == "roles.manage");
    }

    [Fact]
    public async Task CompanySettingsSaveAndABadCnpjIsRefused()
    {
        await using var env = await TestEnvironment.StartAsync();
        var settings = new SettingsService(env.Context, env.Audit);
        var company = await settings.GetCompanySettingsAsync();
        company.TradeName = "Loja Exemplo";
        company.Cnpj = "11.222.333/0001-82";
        // This CNPJ differs from the accepted one only in its last check digit, and it is refused
        // by throwing ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => settings.SaveCompanySettingsAsync(company));

        // Surrounding spaces are trimmed, and the CNPJ is stored with its punctuation.
        company.Cnpj = " 11.222.333/0001-81 ";
        await settings.SaveCompanySettingsAsync(company);
        // Clearing the tracker makes the next read come from the database instead of the tracked
        // entity.
        env.Context.ChangeTracker.Clear();
        var stored = await settings.GetCompanySettingsAsync();
        Assert.Equal(("Loja Exemplo", "11.222.333/0001-81"), (stored.TradeName, stored.Cnpj));

        // The remembered username is trimmed, and null clears it to an empty string.
        await settings.SetRememberedUsernameAsync(" admin ");
        Assert.Equal("admin", await settings.GetRememberedUsernameAsync());
        await settings.SetRememberedUsernameAsync(null);
        Assert.Equal(string.Empty, await settings.GetRememberedUsernameAsync());
    }

    private static async Task<Guid> AddRoleAsync(TestEnvironment env, string name)
    {
        // Adds a role directly through the context, without going through any service, and returns
        // its id for creating users.
        var role = new Role { Id = Guid.NewGuid(), Name = name, NormalizedName = name.ToUpperInvariant(), Description = name };
        env.Context.Roles.Add(role);
        await env.Context.SaveChangesAsync();
        return role.Id;
    }
}
