using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Data;

namespace Norvato.Gestor.Services;

/// <summary>
/// Extensões de autorização aplicadas no AppDbContext.
/// </summary>
public static class ServiceAuthorization
{
    /// <summary>
    /// Verifica se usuário tem a permissão pelo código (ex: "sys.roles.manage").
    /// </summary>
    public static async Task<bool> HasPermissionAsync(
        this AppDbContext context,
        Guid? userId,
        string permissionCode,
        CancellationToken cancellationToken = default)
    {
        // A null user id is rejected before any query runs, and an inactive user gets false even
        // when one of their roles grants the code. The comparison is an exact match on the
        // permission code.
        return userId.HasValue
            && await context.Users
                .AnyAsync(user =>
                    user.Id == userId.Value
                    && user.IsActive
                    && user.UserRoles.Any(userRole =>
                        userRole.Role.RolePermissions.Any(rolePermission =>
                            rolePermission.Permission.Code == permissionCode)),
                    cancellationToken)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// Verifica se usuário está ativo.
    /// </summary>
    public static async Task<bool> IsActiveAsync(
        this AppDbContext context,
        Guid? userId,
        CancellationToken cancellationToken = default)
    {
        // A null id returns false without touching the database; an unknown id also returns false.
        return userId.HasValue
            && await context.Users
                .AnyAsync(user => user.Id == userId.Value && user.IsActive, cancellationToken)
                .ConfigureAwait(false);
    }
}
