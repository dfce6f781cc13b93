/*
 * Checks a username and password against stored users, locks an account for a while after repeated
 * wrong passwords, and changes passwords. It records each login attempt, logout and password
 * change through AuditService. AuthenticateAsync normalizes the name and loads the user with roles
 * and permissions. It then checks, in order, that the user exists, is active, is not locked, and
 * gave the right password. On success it clears the failure state and returns a UserSession with
 * the role names joined and the permission codes deduplicated. ChangePasswordAsync and the checks
 * it makes return messages rather than throwing.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

/// <summary>
/// Session is filled only on success, and Failure always pairs false with a null session.
/// </summary>
public sealed record AuthenticationResult(
    bool Succeeded,
    UserSession? Session,
    string Message,
    AuthenticationFailureReason FailureReason = AuthenticationFailureReason.None)
{
    public static AuthenticationResult Failure(string message, AuthenticationFailureReason reason) => new(false, null, message, reason);
}

public sealed class AuthenticationService
{
    private readonly AppDbContext context;
    private readonly AuditService auditService;
    /// <summary>
    /// With these two values, the fifth wrong password in a row locks the account for five minutes
    /// from that attempt.
    /// </summary>
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(5);
    private const int MaximumFailedAttempts = 5;

    public AuthenticationService(AppDbContext context, AuditService auditService)
    {
        this.context = context;
        this.auditService = auditService;
    }

    public async Task<AuthenticationResult> AuthenticateAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        var normalizedUsername = NormalizeUsername(username);

        // The username must contain non-space characters, but only an empty password is rejected
        // here, so a password made of spaces still goes on to verification.
        if (string.IsNullOrWhiteSpace(normalizedUsername) || string.IsNullOrEmpty(password))
            return AuthenticationResult.Failure("Informe o usuário e a senha.", AuthenticationFailureReason.InvalidCredentials);

        // The lookup compares against the stored normalized form, so " ana " and "ANA" find the
        // same user. SingleOrDefaultAsync throws if two users share a normalized name.
        var user = await context.Users
            .Include(item => item.UserRoles)
            .ThenInclude(item => item.Role)
            .ThenInclude(item => item.RolePermissions)
            .ThenInclude(item => item.Permission)
            .SingleOrDefaultAsync(item => item.NormalizedUsername == normalizedUsername, cancellationToken)
            .ConfigureAwait(false);

        if (user is null)
        {
            await auditService.RecordAsync(null, normalizedUsername, "LOGIN_FAILED", nameof(User), null, "Usuário não encontrado", cancellationToken).ConfigureAwait(false);
            return AuthenticationResult.Failure("Usuário ou senha inválidos.", AuthenticationFailureReason.InvalidCredentials);
        }

        var now = DateTime.UtcNow;

        // The active flag is checked before the lock and the password, so an inactive user's
        // failure counter is never changed.
        if (!user.IsActive)
        {
            await auditService.RecordAsync(user.Id, user.Username, "LOGIN_BLOCKED", nameof(User), user.Id.ToString(), "Usuário inativo", cancellationToken).ConfigureAwait(false);
            return AuthenticationResult.Failure("Este usuário está inativo.", AuthenticationFailureReason.Inactive);
        }

        // A lock time in the past is ignored but not cleared, and the counter keeps its value. For
        // example, after an expired lock with 5 failures, one more wrong password raises the
        // counter to 6 and locks the account again at once.
        if (user.LockedUntilUtc.HasValue && user.LockedUntilUtc.Value > now)
        {
            await auditService.RecordAsync(user.Id, user.Username, "LOGIN_BLOCKED", nameof(User), user.Id.ToString(), "Usuário temporariamente bloqueado", cancellationToken).ConfigureAwait(false);
            return AuthenticationResult.Failure("Acesso temporariamente bloqueado. Tente novamente em alguns minutos.", AuthenticationFailureReason.Locked);
        }

        if (!PasswordHasher.Verify(password, user.PasswordHash, user.PasswordSalt))
        {
            user.FailedLoginAttempts++;
            if (user.FailedLoginAttempts >= MaximumFailedAttempts)
                user.LockedUntilUtc = now.Add(LockoutDuration);

            user.UpdatedAtUtc = now;
            // The counter and the lock are saved before the audit entry is written.
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await auditService.RecordAsync(user.Id, user.Username, "LOGIN_FAILED", nameof(User), user.Id.ToString(), "Senha inválida", cancellationToken).ConfigureAwait(false);

            // The lockout wording is used whenever a lock time is set. That is always the case
            // once the counter reaches five, because each further failure sets a new lock.
            return AuthenticationResult.Failure(
                user.LockedUntilUtc.HasValue
                    ? "Muitas tentativas incorretas. O acesso foi bloqueado temporariamente."
                    : "Usuário ou senha inválidos.",
                AuthenticationFailureReason.InvalidCredentials);
        }

        user.FailedLoginAttempts = 0;
        user.LockedUntilUtc = null;
        user.LastLoginAtUtc = now;
        user.UpdatedAtUtc = now;
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // Null roles are dropped. Two roles "Admin" and "Financeiro" give "Admin / Financeiro",
        // and no roles give "Sem perfil".
        var roles = user.UserRoles.Select(item => item.Role).Where(item => item is not null).ToArray();
        var roleName = roles.Length == 0 ? "Sem perfil" : string.Join(" / ", roles.Select(item => item.Name));
        // Codes repeated across roles are kept once, whatever their case. Distinct keeps the first
        // spelling it meets, so "users.edit" and "USERS.EDIT" yield only "users.edit" if that one
        // comes first.
        var permissions = roles
            .SelectMany(item => item.RolePermissions)
            .Select(item => item.Permission.Code)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        await auditService.RecordAsync(user.Id, user.Username, "LOGIN_SUCCEEDED", nameof(User), user.Id.ToString(), null, cancellationToken).ConfigureAwait(false);

        return new AuthenticationResult(
            true,
            new UserSession
            {
                UserId = user.Id,
                Username = user.Username,
                DisplayName = user.DisplayName,
                RoleName = roleName,
                MustChangePassword = user.MustChangePassword,
                Permissions = permissions
            },
            "Acesso liberado.",
            AuthenticationFailureReason.None);
    }

    public async Task<(bool Succeeded, string Message)> ChangePasswordAsync(
        Guid userId,
        string currentPassword,
        string newPassword,
        string confirmation,
        CancellationToken cancellationToken = default)
    {
        // The checks that need no database run first: the confirmation, then the policy. A wrong
        // current password here does not count toward the login lockout.
        if (newPassword != confirmation)
            return (false, "A confirmação não coincide com a nova senha.");

        if (!PasswordHasher.MeetsPolicy(newPassword, out var policyMessage))
            return (false, policyMessage);

        var user = await context.Users
            .SingleOrDefaultAsync(item => item.Id == userId, cancellationToken)
            .ConfigureAwait(false);

        if (user is null)
            return (false, "Usuário não encontrado.");

        if (!PasswordHasher.Verify(currentPassword, user.PasswordHash, user.PasswordSalt))
            return (false, "A senha atual está incorreta.");

        // The hash and salt are replaced together, since Verify needs the matching pair.
        var (hash, salt) = PasswordHasher.Hash(newPassword);
        user.PasswordHash = hash;
        user.PasswordSalt = salt;
        // Clearing this flag changes the MustChangePassword value that the next AuthenticateAsync
        // copies into the session.
        user.MustChangePassword = false;
        user.UpdatedAtUtc = DateTime.UtcNow;

        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await auditService.RecordAsync(user.Id, user.Username, "PASSWORD_CHANGED", nameof(User), user.Id.ToString(), null, cancellationToken).ConfigureAwait(false);

        return (true, "Senha alterada com sucesso.");
    }

    /// <summary>
    /// Logs the logout from the session's own data, without reading the database.
    /// </summary>
    public Task RecordLogoutAsync(UserSession session, CancellationToken cancellationToken = default) =>
        auditService.RecordAsync(session.UserId, session.Username, "LOGOUT", nameof(User), session.UserId.ToString(), null, cancellationToken);

    /// <summary>
    /// " maria " becomes "MARIA". Stored NormalizedUsername values must follow the same rule for
    /// AuthenticateAsync to find them.
    /// </summary>
    public static string NormalizeUsername(string username) => username.Trim().ToUpperInvariant();
}
