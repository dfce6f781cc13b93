namespace Norvato.Gestor.Models;

/// <summary>
/// One role of the permission matrix with every catalog permission and whether the role holds it.
/// </summary>
public sealed class RolePermissionRoleItem
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public IReadOnlyList<PermissionItem> Permissions { get; init; } = [];
}

public sealed class PermissionItem
{
    public Guid Id { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public bool IsSelected { get; init; }
}
