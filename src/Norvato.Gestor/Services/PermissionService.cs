/*
 * Builds the role-by-permission grid, checks user permissions and gates role administration for
 * the current actor. GetMatrixAsync first asks CanAdministerRolesAsync, which reads the actor from
 * AuditService, and returns an empty list when that fails. The matrix joins the in-code
 * PermissionCatalog with permission rows stored in the database. The single-role save forwards to
 * a batch overload in the same partial class.
 */
using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed partial class PermissionService
{
    private readonly AppDbContext _context;
    private readonly AuditService _auditService;

    public PermissionService(AppDbContext context, AuditService auditService)
    {
        _context = context;
        _auditService = auditService;
    }

    /// <summary>
    /// Each role gets one entry per catalog definition, in catalog order. IsSelected is true when
    /// the role holds a permission with that code, compared case-insensitively.
    /// </summary>
    public async Task<IReadOnlyList<RolePermissionRoleItem>> GetMatrixAsync(CancellationToken cancellationToken = default)
    {
        if (!await CanAdministerRolesAsync(cancellationToken).ConfigureAwait(false))
        {
            return [];
        }

        var roles = await _context.Roles
            .AsNoTracking()
            .Include(item => item.RolePermissions)
            .ThenInclude(item => item.Permission)
            .OrderBy(item => item.Name)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        var definitions = PermissionCatalog.All;
        var persistedPermissions = await _context.Permissions
            .AsNoTracking()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Maps stored codes to ids without regard to case. Two stored codes that differ only in
        // case make ToDictionary throw.
        var permissionIds = persistedPermissions.ToDictionary(
            item => item.Code,
            item => item.Id,
            StringComparer.OrdinalIgnoreCase);

        return roles
            .Select(role => new RolePermissionRoleItem
            {
                Id = role.Id,
                Name = role.Name,
                Description = role.Description,
                Permissions = definitions.Select(definition =>
                    new PermissionItem
                    {
                        Id = permissionIds.TryGetValue(definition.Code, out var permissionId)
                            ? permissionId
                            : Guid.Empty,
                        Code = definition.Code,
                        Name = definition.Name,
                        Description = definition.Description,
                        Category = definition.Category,
                        IsSelected = role.RolePermissions.Any(item =>
                            item.Permission.Code.Equals(definition.Code, StringComparison.OrdinalIgnoreCase))
                    }).ToArray()
            })
            .Where(role => role.Permissions.All(permission => permission.Id != Guid.Empty))
            .ToArray();
    }

    /// <summary>
    /// Returns true when any role assigned to the user holds a permission whose code equals
    /// permissionCode. The user's active flag is not checked here.
    /// </summary>
    public async Task<bool> UserHasPermissionAsync(
        Guid userId,
        string permissionCode,
        CancellationToken cancellationToken = default)
    {
        return await _context.UserRoles
            .Where(item => item.UserId == userId)
            .AnyAsync(
                item => item.Role.RolePermissions.Any(rolePermission =>
                    rolePermission.Permission.Code == permissionCode),
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<PermissionOperationResult> SaveRolePermissionsAsync(
        Guid roleId,
        IEnumerable<string> selectedCodes,
        CancellationToken cancellationToken = default)
    {
        // Materializes selectedCodes once and sends it as a one-element batch of (roleId, codes).
        return await SaveRolePermissionsAsync(
                [(roleId, selectedCodes.ToArray())],
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false when there is no current user.
    /// </summary>
    private async Task<bool> CanAdministerRolesAsync(CancellationToken cancellationToken)
    {
        var actorId = _auditService.CurrentUserId;
        if (actorId is null)
        {
            return false;
        }

        // An active user with a role whose normalized name is "ADMINISTRADOR" passes without any
        // permission rows.
        if (await _context.Users.AnyAsync(
                user => user.Id == actorId.Value &&
                    user.IsActive &&
                    user.UserRoles.Any(userRole =>
                        userRole.Role.NormalizedName == "ADMINISTRADOR"),
                cancellationToken)
            .ConfigureAwait(false))
        {
            return true;
        }

        // Otherwise the user must be active and a single role must hold both "users.manage" and
        // "roles.manage". A user whose two codes come from different roles does not pass.
        return await _context.Users.AnyAsync(
                user => user.Id == actorId.Value &&
                    user.IsActive &&
                    user.UserRoles.Any(userRole =>
                        userRole.Role.RolePermissions.Any(rolePermission =>
                            rolePermission.Permission.Code == "users.manage") &&
                        userRole.Role.RolePermissions.Any(rolePermission =>
                            rolePermission.Permission.Code == "roles.manage")),
                cancellationToken)
            .ConfigureAwait(false);
    }
}
