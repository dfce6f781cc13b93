/*
 * Manages application user accounts: it lists users and roles, and it creates, updates, activates
 * and deactivates users and resets their passwords. Each change is saved through AppDbContext and
 * then written to the audit log via AuditService. Every write path checks its input first and then
 * checks the acting user, taken from AuditService.CurrentUserId, through
 * ValidateRoleAssignmentAsync, ValidateUserManagementAsync or both. Those checks rely on
 * IsAdministratorAsync and HasPermissionAsync, which count only active users. Administrator status
 * is recognised by the normalized role name ADMINISTRADOR, and UpdateAsync refuses to leave no
 * active administrator. SetActiveAsync reuses UpdateAsync with the user's current display name and
 * primary role.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed class UserService
{
    private readonly AppDbContext _context;
    private readonly AuditService _auditService;

    public UserService(AppDbContext context, AuditService auditService)
    {
        _context = context;
        _auditService = auditService;
    }

    /// <summary>
    /// Loads users with their role links and roles, sorted by display name and then username,
    /// without change tracking.
    /// </summary>
    public async Task<IReadOnlyList<UserListItem>> GetUsersAsync(CancellationToken cancellationToken = default)
    {
        var users = await _context.Users
            .AsNoTracking()
            .Include(item => item.UserRoles)
                .ThenInclude(item => item.Role)
            .OrderBy(item => item.DisplayName)
            .ThenBy(item => item.Username)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // The projection runs in memory after ToListAsync, so the last-login text uses this
        // machine's local time zone. A user with no roles shows "Sem perfil", several roles are
        // joined as "A / B", and a null last login shows "Nunca".
        return users.Select(item => new UserListItem
        {
            Id = item.Id,
            Username = item.Username,
            DisplayName = item.DisplayName,
            RoleName = item.UserRoles.Count == 0
                ? "Sem perfil"
                : string.Join(" / ", item.UserRoles.Select(role => role.Role.Name)),
            IsActive = item.IsActive,
            MustChangePassword = item.MustChangePassword,
            LastLoginText = item.LastLoginAtUtc?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "Nunca"
        }).ToArray();
    }

    public async Task<IReadOnlyList<RoleListItem>> GetRolesAsync(CancellationToken cancellationToken = default)
    {
        // Sorting descending on the boolean puts the role whose Name is exactly "Administrador"
        // first, because true sorts after false; the other roles follow alphabetically. This
        // compares Name, not NormalizedName as the administrator checks elsewhere do.
        return await _context.Roles
            .AsNoTracking()
            .OrderByDescending(item => item.Name == "Administrador")
            .ThenBy(item => item.Name)
            .Select(item => new RoleListItem
            {
                Id = item.Id,
                Name = item.Name,
                Description = item.Description
            })
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Prefers system roles (sort key 0) over other roles (1), with no further ordering among ties.
    /// Returns null when the user has no role links, including when the user does not exist.
    /// </summary>
    public async Task<Guid?> GetPrimaryRoleIdAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        return await _context.UserRoles
            .Where(item => item.UserId == userId)
            .OrderBy(item => item.Role.IsSystemRole ? 0 : 1)
            .Select(item => (Guid?)item.RoleId)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<UserOperationResult> CreateAsync(
        string username,
        string displayName,
        string password,
        Guid roleId,
        CancellationToken cancellationToken = default)
    {
        var normalizedUsername = AuthenticationService.NormalizeUsername(username);
        // The format is checked on the raw input, not on normalizedUsername.
        if (!IsValidUsername(username))
        {
            return new UserOperationResult(false, "O usuário deve ter de 3 a 64 caracteres e usar letras, números, ponto, hífen ou sublinhado.");
        }

        // The display name needs non-whitespace content and at most 120 characters after trimming,
        // and it is stored trimmed.
        if (string.IsNullOrWhiteSpace(displayName) || displayName.Trim().Length > 120)
        {
            return new UserOperationResult(false, "Informe um nome de exibição válido.");
        }

        // Duplicates are found by NormalizedUsername, so two inputs that normalize to the same
        // value count as one name.
        var usernameAlreadyExists = await _context.Users
            .AnyAsync(item => item.NormalizedUsername == normalizedUsername, cancellationToken)
            .ConfigureAwait(false);
        if (usernameAlreadyExists)
        {
            return new UserOperationResult(false, "Já existe um usuário com esse identificador.");
        }

        // Role existence is checked before permissions, so an unknown roleId gets the role message
        // even when the actor has no rights.
        var roleExists = await _context.Roles.AnyAsync(item => item.Id == roleId, cancellationToken).ConfigureAwait(false);
        if (!roleExists)
        {
            return new UserOperationResult(false, "Selecione um perfil de acesso válido.");
        }

        // A null target means a new user, so only the actor's rights and whether the chosen role
        // is Administrador matter here.
        var roleValidation = await ValidateRoleAssignmentAsync(null, roleId, cancellationToken)
            .ConfigureAwait(false);
        if (!roleValidation.Success)
        {
            return new UserOperationResult(false, roleValidation.Message);
        }

        // The password policy is checked after the permission checks, so a caller without rights
        // gets the permission message even when the password is weak.
        if (!PasswordHasher.MeetsPolicy(password, out var passwordMessage))
        {
            return new UserOperationResult(false, passwordMessage);
        }

        var (passwordHash, passwordSalt) = PasswordHasher.Hash(password);
        // New accounts start active and flagged MustChangePassword. The role link is attached
        // through the navigation, so adding the user inserts both rows in the one
        // SaveChangesAsync.
        var user = new User
        {
            Username = username.Trim(),
            NormalizedUsername = normalizedUsername,
            DisplayName = displayName.Trim(),
            PasswordHash = passwordHash,
            PasswordSalt = passwordSalt,
            IsActive = true,
            MustChangePassword = true
        };
        user.UserRoles.Add(new UserRole
        {
            User = user,
            RoleId = roleId
        });

        _context.Users.Add(user);
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // The audit call runs only after a successful save; if SaveChangesAsync throws, no entry
        // is recorded.
        await _auditService.RecordAsync(
            _auditService.CurrentUserId,
            _auditService.CurrentUserName,
            "USER_CREATED",
            "User",
            user.Id.ToString(),
            $"Usuário {user.Username} criado",
            cancellationToken).ConfigureAwait(false);

        return new UserOperationResult(true, "Usuário criado com sucesso.");
    }

    public async Task<UserOperationResult> UpdateAsync(
        Guid userId,
        string displayName,
        Guid roleId,
        bool isActive,
        CancellationToken cancellationToken = default)
    {
        // Same display-name rule as CreateAsync, checked before the user is loaded.
        if (string.IsNullOrWhiteSpace(displayName) || displayName.Trim().Length > 120)
        {
            return new UserOperationResult(false, "Informe um nome de exibição válido.");
        }

        // Roles are loaded and tracked with the user because they decide both whether the user is
        // an administrator now and which role links get removed.
        var user = await _context.Users
            .Include(item => item.UserRoles)
                .ThenInclude(item => item.Role)
            .SingleOrDefaultAsync(item => item.Id == userId, cancellationToken)
            .ConfigureAwait(false);
        if (user is null)
        {
            return new UserOperationResult(false, "Usuário não encontrado.");
        }

        var roleExists = await _context.Roles.AnyAsync(item => item.Id == roleId, cancellationToken).ConfigureAwait(false);
        if (!roleExists)
        {
            return new UserOperationResult(false, "Selecione um perfil de acesso válido.");
        }

        // Permission checks run before the last-administrator check, so a refused actor never
        // reaches the count.
        var roleValidation = await ValidateRoleAssignmentAsync(userId, roleId, cancellationToken)
            .ConfigureAwait(false);
        if (!roleValidation.Success)
        {
            return new UserOperationResult(false, roleValidation.Message);
        }

        var isAdministrator = user.UserRoles.Any(item => item.Role.NormalizedName == "ADMINISTRADOR");
        var targetIsAdministrator = await _context.Roles.AnyAsync(
            item => item.Id == roleId && item.NormalizedName == "ADMINISTRADOR",
            cancellationToken).ConfigureAwait(false);
        // Only demoting or deactivating a current active administrator needs the last-admin check;
        // promotions, unchanged admins and inactive ones skip it.
        if (isAdministrator && user.IsActive && (!isActive || !targetIsAdministrator))
        {
            // The count includes this user, so 1 means no other active administrator would remain.
            // Example: for the only active administrator with isActive true and a non-admin
            // roleId, the condition is true and (false or true), the count is 1, and the update is
            // refused.
            var activeAdministratorCount = await _context.Users.CountAsync(
                item => item.IsActive && item.UserRoles.Any(role => role.Role.NormalizedName == "ADMINISTRADOR"),
                cancellationToken).ConfigureAwait(false);
            if (activeAdministratorCount <= 1)
            {
                return new UserOperationResult(false, "O último administrador ativo não pode ser desativado ou rebaixado.");
            }
        }

        // Replaces the role set with exactly roleId: links to any other role are deleted, and the
        // link to roleId is added only if it is missing.
        var oldRoles = user.UserRoles.Where(item => item.RoleId != roleId).ToArray();
        _context.UserRoles.RemoveRange(oldRoles);
        // This test gives the same answer whether or not the removed links are still in the
        // collection, since only links with other role ids were removed.
        if (user.UserRoles.All(item => item.RoleId != roleId))
        {
            user.UserRoles.Add(new UserRole
            {
                UserId = user.Id,
                RoleId = roleId
            });
        }

        user.DisplayName = displayName.Trim();
        user.IsActive = isActive;
        user.UpdatedAtUtc = DateTime.UtcNow;
        // Role link changes, display name, active flag and timestamp are committed together.
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await _auditService.RecordAsync(
            _auditService.CurrentUserId,
            _auditService.CurrentUserName,
            "USER_UPDATED",
            "User",
            user.Id.ToString(),
            $"Usuário {user.Username} atualizado",
            cancellationToken).ConfigureAwait(false);

        return new UserOperationResult(true, "Usuário atualizado com sucesso.");
    }

    public async Task<UserOperationResult> ResetPasswordAsync(
        Guid userId,
        string password,
        CancellationToken cancellationToken = default)
    {
        // The policy is checked before the user is loaded, so an invalid password for an unknown
        // user yields the policy message.
        if (!PasswordHasher.MeetsPolicy(password, out var message))
        {
            return new UserOperationResult(false, message);
        }

        var user = await _context.Users
            .Include(item => item.UserRoles)
                .ThenInclude(item => item.Role)
            .SingleOrDefaultAsync(item => item.Id == userId, cancellationToken)
            .ConfigureAwait(false);
        if (user is null)
        {
            return new UserOperationResult(false, "Usuário não encontrado.");
        }

        // Administrator status here comes from role links alone, without the IsActive filter that
        // IsAdministratorAsync applies. An inactive administrator therefore still needs an
        // administrator or a roles.manage actor.
        var targetIsAdministrator = user.UserRoles.Any(
            item => item.Role.NormalizedName == "ADMINISTRADOR");
        // Only the management check runs here, with no self-edit rule, so resetting one's own
        // password needs users.manage or administrator rights like any other target.
        var management = await ValidateUserManagementAsync(userId, targetIsAdministrator, cancellationToken)
            .ConfigureAwait(false);
        if (!management.Success)
        {
            return new UserOperationResult(false, management.Message);
        }

        // Besides the new hash and salt, the reset forces a password change and clears the
        // failed-attempt counter and the lockout.
        var (passwordHash, passwordSalt) = PasswordHasher.Hash(password);
        user.PasswordHash = passwordHash;
        user.PasswordSalt = passwordSalt;
        user.MustChangePassword = true;
        user.FailedLoginAttempts = 0;
        user.LockedUntilUtc = null;
        user.UpdatedAtUtc = DateTime.UtcNow;
        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await _auditService.RecordAsync(
            _auditService.CurrentUserId,
            _auditService.CurrentUserName,
            "PASSWORD_RESET",
            "User",
            user.Id.ToString(),
            $"Senha de {user.Username} redefinida",
            cancellationToken).ConfigureAwait(false);

        return new UserOperationResult(true, "Senha redefinida. O usuário deverá alterá-la no próximo acesso.");
    }

    public async Task<UserOperationResult> SetActiveAsync(
        Guid userId,
        bool isActive,
        CancellationToken cancellationToken = default)
    {
        // If the user does not exist, displayName is null. The empty fallback then fails
        // UpdateAsync's display-name check, and that message is returned instead of "Usuário não
        // encontrado".
        var displayName = await _context.Users
            .Where(item => item.Id == userId)
            .Select(item => item.DisplayName)
            .SingleOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        // A user with no role links passes Guid.Empty, which UpdateAsync then checks against the
        // existing role ids.
        var roleId = await GetPrimaryRoleIdAsync(userId, cancellationToken).ConfigureAwait(false);
        // UpdateAsync keeps only the role it is given, so a user with several roles is left with
        // just the primary one.
        return await UpdateAsync(
                userId,
                displayName ?? string.Empty,
                roleId ?? Guid.Empty,
                isActive,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Decides whether the current actor may give roleId to targetUserId, which is null for a new
    /// user. It checks for a valid session, then general management rights, then the self-edit
    /// rule, then a stricter rule whenever Administrador is involved on either side. It returns
    /// (true, empty) when all of these pass.
    /// </summary>
    private async Task<(bool Success, string Message)> ValidateRoleAssignmentAsync(
        Guid? targetUserId,
        Guid roleId,
        CancellationToken cancellationToken)
    {
        var actorId = _auditService.CurrentUserId;
        if (actorId is null)
        {
            return (false, "Sessão de usuário inválida. Entre novamente para continuar.");
        }

        var actorIsAdministrator = await IsAdministratorAsync(actorId.Value, cancellationToken)
            .ConfigureAwait(false);
        // For a new user this short-circuits, so no query runs and the target counts as
        // non-administrator.
        var targetIsAdministrator = targetUserId is not null && await IsAdministratorAsync(
            targetUserId.Value,
            cancellationToken).ConfigureAwait(false);
        var roleIsAdministrator = await _context.Roles.AnyAsync(
            item => item.Id == roleId && item.NormalizedName == "ADMINISTRADOR",
            cancellationToken).ConfigureAwait(false);

        var targetValidation = await ValidateUserManagementAsync(
                targetUserId,
                targetIsAdministrator,
                cancellationToken)
            .ConfigureAwait(false);
        if (!targetValidation.Success)
        {
            return targetValidation;
        }

        // For a non-administrator this blocks any UpdateAsync on their own account, even when
        // roleId equals their current role. It never applies to CreateAsync, whose target is null.
        if (targetUserId == actorId && !actorIsAdministrator)
        {
            return (false, "Você não pode alterar seu próprio perfil de acesso.");
        }

        // Example: an actor with users.manage but without roles.manage can give someone a
        // non-admin role, but is refused when granting Administrador or editing a user who is
        // already an administrator.
        var touchesAdministratorAuthority = roleIsAdministrator || targetIsAdministrator;
        if (touchesAdministratorAuthority
            && !actorIsAdministrator
            && !await HasPermissionAsync(actorId.Value, "roles.manage", cancellationToken)
                .ConfigureAwait(false))
        {
            return (
                false,
                "Apenas administradores ou usuários com a permissão de gerenciar perfis podem gerenciar o perfil Administrador.");
        }

        return (true, string.Empty);
    }

    /// <summary>
    /// Requires a session, then administrator status or the users.manage permission. When the
    /// target is an administrator, the actor must also be an administrator or hold roles.manage.
    /// </summary>
    private async Task<(bool Success, string Message)> ValidateUserManagementAsync(
        Guid? targetUserId,
        bool targetIsAdministrator,
        CancellationToken cancellationToken)
    {
        var actorId = _auditService.CurrentUserId;
        if (actorId is null)
        {
            return (false, "Sessão de usuário inválida. Entre novamente para continuar.");
        }

        var actorIsAdministrator = await IsAdministratorAsync(actorId.Value, cancellationToken)
            .ConfigureAwait(false);
        if (!actorIsAdministrator
            && !await HasPermissionAsync(actorId.Value, "users.manage", cancellationToken)
                .ConfigureAwait(false))
        {
            return (false, "Você não tem permissão para gerenciar usuários.");
        }

        if (targetIsAdministrator
            && !actorIsAdministrator
            && !await HasPermissionAsync(actorId.Value, "roles.manage", cancellationToken)
                .ConfigureAwait(false))
        {
            return (
                false,
                "Apenas administradores ou usuários com a permissão de gerenciar perfis podem gerenciar outro administrador.");
        }

        return (true, string.Empty);
    }

    /// <summary>
    /// True only for an existing, active user holding a role whose NormalizedName is ADMINISTRADOR,
    /// so a deactivated administrator does not count as one.
    /// </summary>
    private Task<bool> IsAdministratorAsync(Guid userId, CancellationToken cancellationToken)
    {
        return _context.Users.AnyAsync(
            user => user.Id == userId
                && user.IsActive
                && user.UserRoles.Any(userRole => userRole.Role.NormalizedName == "ADMINISTRADOR"),
            cancellationToken);
    }

    /// <summary>
    /// True when the active user has any role linked to a permission whose Code equals
    /// permissionCode exactly; permissions are reached only through roles.
    /// </summary>
    private Task<bool> HasPermissionAsync(
        Guid userId,
        string permissionCode,
        CancellationToken cancellationToken)
    {
        return _context.Users.AnyAsync(
            user => user.Id == userId
                && user.IsActive
                && user.UserRoles.Any(
                    userRole => userRole.Role.RolePermissions.Any(
                        rolePermission => rolePermission.Permission.Code == permissionCode)),
            cancellationToken);
    }

    /// <summary>
    /// Accepts 3 to 64 characters after trimming, each a letter, digit, hyphen, dot or underscore.
    /// char.IsLetterOrDigit accepts Unicode letters, so "ação_1" is valid, "ab" fails on length,
    /// and "ana silva" fails on the space.
    /// </summary>
    private static bool IsValidUsername(string username)
    {
        if (string.IsNullOrWhiteSpace(username) || username.Trim().Length is < 3 or > 64)
        {
            return false;
        }

        // Characters are checked on the untrimmed input, so leading or trailing spaces fail here
        // even though the length test above trims.
        return username.All(character => char.IsLetterOrDigit(character)
                                         || character is '-' or '.' or '_');
    }
}
