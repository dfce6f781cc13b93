namespace Norvato.Gestor.Models;

/// <summary>
/// The signed-in user as AuthenticationService builds it: who they are, their roles' names and
/// the permission codes their roles grant.
/// </summary>
public sealed class UserSession
{
    public Guid UserId { get; init; }
    public string Username { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string RoleName { get; init; } = string.Empty;
    public bool MustChangePassword { get; set; }
    public IReadOnlyCollection<string> Permissions { get; init; } = [];

    public bool HasPermission(string permissionCode) =>
        Permissions.Contains(permissionCode, StringComparer.OrdinalIgnoreCase);
}
