using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed class AuthenticationService
{
    private readonly AppDbContext _context;
    private readonly AuditService _auditService;
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(5);
    private const int MaximumFailedAttempts = 5;

    public AuthenticationService(AppDbContext context, AuditService auditService)
    {
        _context = context;
        _auditService = auditService;
    }

    public async Task<AuthenticationResult> AuthenticateAsync(
        string username,
        string password,
        CancellationToken cancellationToken = default)
    {
        var normalizedUsername = NormalizeUsername(username);
        if (string.IsNullOrWhiteSpace(normalizedUsername) || string.IsNullOrEmpty(password))
        {
            return AuthenticationResult.Failure(
                "Informe o usuário e a senha.",
                AuthenticationFailureReason.InvalidCredentials);
        }

        // Roles and their permissions are loaded eagerly because the session below is built from
        // them after the query.
        var user = await _context.Users
            .Include(item => item.UserRoles)
            .ThenInclude(item => item.Role)
            .ThenInclude(item => item.RolePermissions)
            .ThenInclude(item => item.Permission)
            .SingleOrDefaultAsync(item => item.NormalizedUsername == normalizedUsername, cancellationToken)
            .ConfigureAwait(false);

        // An unknown user gets the same message as a wrong password; only the audit entry tells
        // the two apart.
        if (user is null)
        {
            await _auditService.RecordAsync(
                null,
                normalizedUsername,
                "LOGIN_FAILED",
                nameof(User),
                null,
                "Usuário não encontrado",
                cancellationToken).ConfigureAwait(false);

            return AuthenticationResult.Failure(
                "Usuário ou senha inválidos.",
                AuthenticationFailureReason.InvalidCredentials);
        }

        var now = DateTime.UtcNow;

        if (!user.IsActive)
        {
            await _auditService.RecordAsync(
                user.Id,
                user.Username,
                "LOGIN_BLOCKED",
                nameof(User),
                user.Id.ToString(),
                "Usuário inativo",
                cancellationToken).ConfigureAwait(false);

            return AuthenticationResult.Failure(
                "Este usuário está inativo.",
                AuthenticationFailureReason.Inactive);
        }

        if (user.LockedUntilUtc.HasValue && user.LockedUntilUtc.Value > now)
        {
            await _auditService.RecordAsync(
                user.Id,
                user.Username,
                "LOGIN_BLOCKED",
                nameof(User),
                user.Id.ToString(),
                "Usuário temporariamente bloqueado",
                cancellationToken).ConfigureAwait(false);

            return AuthenticationResult.Failure(
                "Acesso temporariamente bloqueado. Tente novamente em alguns minutos.",
                AuthenticationFailureReason.Locked);
        }

        // Failed attempts are counted only when the account is neither inactive nor currently
        // locked, so guesses made during a lockout do not extend it.
        if (!PasswordHasher.Verify(password, user.PasswordHash, user.PasswordSalt))
        {
            user.FailedLoginAttempts++;
            // With a limit of 5, the fifth wrong password sets a lock until now plus 5 minutes.
            // The counter is not reset here, so after the lock expires the next wrong password
            // locks again at once.
            if (user.FailedLoginAttempts >= MaximumFailedAttempts)
            {
                user.LockedUntilUtc = now.Add(LockoutDuration);
            }

            user.UpdatedAtUtc = now;
            // The counter and lock are saved before the audit entry, so a failure while writing
            // the audit still leaves the attempt counted.
            await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            await _auditService.RecordAsync(
                user.Id,
                user.Username,
                "LOGIN_FAILED",
                nameof(User),
                user.Id.ToString(),
                "Senha inválida",
                cancellationToken).ConfigureAwait(false);

            return AuthenticationResult.Failure(
                user.LockedUntilUtc.HasValue
                    ? "Muitas tentativas incorretas. O acesso foi bloqueado temporariamente."
                    : "Usuário ou senha inválidos.",
                AuthenticationFailureReason.InvalidCredentials);
        }

        // A successful login clears both the counter and any expired lock, giving the next failure
        // a fresh run of five attempts.
        user.FailedLoginAttempts = 0;
        user.LockedUntilUtc = null;
        user.LastLoginAtUtc = now;
        user.UpdatedAtUtc = now;
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        var roles = user.UserRoles
            .Select(item => item.Role)
            .Where(item => item is not null)
            .ToArray();
        // Several roles are shown joined, for example "Admin / Vendas"; a user with none is shown
        // as "Sem perfil".
        var roleName = roles.Length == 0
            ? "Sem perfil"
            : string.Join(" / ", roles.Select(item => item.Name));
        // A permission granted by more than one role appears once, compared without regard to
        // case.
        var permissions = roles
            .SelectMany(item => item.RolePermissions)
            .Select(item => item.Permission.Code)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        await _auditService.RecordAsync(
            user.Id,
            user.Username,
            "LOGIN_SUCCEEDED",
            nameof(User),
            user.Id.ToString(),
            cancellationToken: cancellationToken).ConfigureAwait(false);

        var session = new UserSession
        {
            UserId = user.Id,
            Username = user.Username,
            DisplayName = user.DisplayName,
            RoleName = roleName,
            MustChangePassword = user.MustChangePassword,
            Permissions = permissions
        };

        return new AuthenticationResult(
            true,
            session,
            "Acesso liberado.",
            AuthenticationFailureReason.None);
    }

    public async Task<(bool Success, string Message)> ChangePasswordAsync(
        Guid userId,
        string currentPassword,
        string newPassword,
        string confirmation,
        CancellationToken cancellationToken = default)
    {
        // Confirmation and policy are checked before the database lookup, so invalid input never
        // touches the user row.
        if (newPassword != confirmation)
        {
            return (false, "A confirmação não coincide com a nova senha.");
        }

        if (!PasswordHasher.MeetsPolicy(newPassword, out var policyError))
        {
            return (false, policyError);
        }

        var user = await _context.Users
            .SingleOrDefaultAsync(item => item.Id == userId, cancellationToken)
            .ConfigureAwait(false);

        if (user is null)
        {
            return (false, "Usuário não encontrado.");
        }

        if (!PasswordHasher.Verify(currentPassword, user.PasswordHash, user.PasswordSalt))
        {
            return (false, "A senha atual está incorreta.");
        }

        (user.PasswordHash, user.PasswordSalt) = PasswordHasher.Hash(newPassword);
        // Clears the forced-change flag set for the account, so the next session no longer asks
        // for a new password.
        user.MustChangePassword = false;
        user.UpdatedAtUtc = DateTime.UtcNow;
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        await _auditService.RecordAsync(
            user.Id,
            user.Username,
            "PASSWORD_CHANGED",
            nameof(User),
            user.Id.ToString(),
            cancellationToken: cancellationToken).ConfigureAwait(false);

        return (true, "Senha alterada com sucesso.");
    }

    public Task RecordLogoutAsync(UserSession session, CancellationToken cancellationToken = default)
    {
        return _auditService.RecordAsync(
            session.UserId,
            session.Username,
            "LOGOUT",
            nameof(User),
            session.UserId.ToString(),
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Lookups compare this trimmed, upper-cased form with the stored normalized name, so "  ana "
    /// and "ANA" match the same user. A null username is not handled here.
    /// </summary>
    public static string NormalizeUsername(string username)
    {
        return username.Trim().ToUpperInvariant();
    }
}
