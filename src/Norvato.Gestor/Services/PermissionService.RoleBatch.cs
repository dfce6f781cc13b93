using Microsoft.EntityFrameworkCore;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.Services;

public sealed partial class PermissionService
{
    /// <summary>
    /// Replaces each listed role's permissions by the given codes, in one transaction with its
    /// audit entry.
    /// </summary>
    public async Task<PermissionOperationResult> SaveRolePermissionsAsync(
        IReadOnlyList<(Guid RoleId, string[] PermissionCodes)> assignments,
        CancellationToken cancellationToken = default)
    {
        if (!await CanAdministerRolesAsync(cancellationToken).ConfigureAwait(false))
        {
            return new PermissionOperationResult(false, "Você não tem permissão para alterar as permissões dos perfis.");
        }

        var permissionIds = (await _context.Permissions
                .AsNoTracking()
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false))
            .ToDictionary(item => item.Code, item => item.Id, StringComparer.OrdinalIgnoreCase);
        var unknownCode = assignments
            .SelectMany(item => item.PermissionCodes)
            .FirstOrDefault(code => !permissionIds.ContainsKey(code));
        if (unknownCode is not null)
        {
            return new PermissionOperationResult(false, $"Permissão desconhecida: {unknownCode}.");
        }

        var roleIds = assignments.Select(item => item.RoleId).ToArray();
        var roles = await _context.Roles
            .Include(item => item.RolePermissions)
            .Where(item => roleIds.Contains(item.Id))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (roles.Count != roleIds.Distinct().Count())
        {
            return new PermissionOperationResult(false, "Perfil de acesso não encontrado.");
        }

        await using var transaction = await _context.Database
            .BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);
        foreach (var (roleId, codes) in assignments)
        {
            var role = roles.Single(item => item.Id == roleId);
            var selectedIds = codes.Select(code => permissionIds[code]).ToHashSet();
            _context.RolePermissions.RemoveRange(
                role.RolePermissions.Where(item => !selectedIds.Contains(item.PermissionId)).ToArray());
            foreach (var permissionId in selectedIds.Where(id => role.RolePermissions.All(item => item.PermissionId != id)))
            {
                role.RolePermissions.Add(new RolePermission { RoleId = role.Id, PermissionId = permissionId });
            }
        }

        await _context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await _auditService.RecordAsync(
            _auditService.CurrentUserId,
            _auditService.CurrentUserName,
            "ROLE_PERMISSIONS_UPDATED",
            nameof(Role),
            roles.Count == 1 ? roles[0].Id.ToString() : null,
            $"Permissões atualizadas: {string.Join(", ", roles.Select(item => item.Name))}",
            cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

        return new PermissionOperationResult(true, "Permissões salvas com sucesso.");
    }
}
