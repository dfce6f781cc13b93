/*
 * Joins one role to one permission, holding both ids and both navigations.
 */
namespace Norvato.Gestor.Models;

public sealed class RolePermission
{
    public Guid RoleId { get; set; }
    public Guid PermissionId { get; set; }

    public Role Role { get; set; } = null!;
    public Permission Permission { get; set; } = null!;
}
