namespace Norvato.Gestor.Models;

/// <summary>
/// One row of the users screen, as UserService.GetUsersAsync maps it.
/// </summary>
public sealed class UserListItem
{
    public Guid Id { get; init; }
    public string Username { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string RoleName { get; init; } = string.Empty;
    public bool IsActive { get; init; }
    public bool MustChangePassword { get; init; }
    public string LastLoginText { get; init; } = string.Empty;
}

public sealed class RoleListItem
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
}
