/*
 * Edits which permission codes each role holds: LoadAsync fetches the role-to-permission matrix
 * and rebuilds one PermissionRoleViewModel per role, each with a toggle per permission, and
 * SaveAsync sends back, for every role, the codes whose toggles are on, then reloads. One IsBusy
 * flag, shared by both operations, disables both commands while either runs, and HasError with
 * StatusMessage report the outcome.
 */
using System.Collections.ObjectModel;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

public sealed class PermissionsViewModel : ViewModelBase
{
    private readonly PermissionService permissionService;
    private bool isBusy;
    private bool hasError;
    private string statusMessage = string.Empty;

    public ObservableCollection<PermissionRoleViewModel> Roles { get; } = [];

    public PermissionsViewModel(PermissionService permissionService)
    {
        this.permissionService = permissionService;
        // Save also needs at least one role; changes to Roles raise no CanExecute notice
        // themselves, so the re-check comes from IsBusy returning to false at the end of
        // LoadAsync.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => !IsBusy && Roles.Count > 0);
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
    }

    public override string Title => "Permissões";

    public AsyncRelayCommand SaveCommand { get; }

    public AsyncRelayCommand RefreshCommand { get; }

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (SetProperty(ref isBusy, value))
            {
                SaveCommand.RaiseCanExecuteChanged();
                RefreshCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set => SetProperty(ref statusMessage, value);
    }

    public bool HasError
    {
        get => hasError;
        private set => SetProperty(ref hasError, value);
    }

    public async Task LoadAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;

        try
        {
            IReadOnlyList<RolePermissionRoleItem> roles = await permissionService
                .GetMatrixAsync()
                .ConfigureAwait(true);
            // Clearing happens only after the fetch succeeds, so a failed reload keeps the roles
            // already shown.
            Roles.Clear();
            foreach (RolePermissionRoleItem role in roles)
            {
                Roles.Add(new PermissionRoleViewModel(role));
            }
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar as permissões.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SaveAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;

        try
        {
            // Every role is sent, and a role with no toggle on is sent with an empty code array.
            List<(Guid RoleId, string[] PermissionCodes)> assignments = Roles
                .Select(role => (
                    role.RoleId,
                    PermissionCodes: role.Permissions
                        .Where(permission => permission.IsSelected)
                        .Select(permission => permission.Code)
                        .ToArray()))
                .ToList();

            PermissionOperationResult result = await permissionService
                .SaveRolePermissionsAsync(assignments)
                .ConfigureAwait(true);

            if (!result.Succeeded)
            {
                HasError = true;
                StatusMessage = result.Message;
                return;
            }

            // Reloads so the toggles show what was actually stored. If the reload fails, its error
            // message is kept instead of this one.
            await LoadAsync().ConfigureAwait(true);
            // LoadAsync resets HasError and StatusMessage at its start and sets IsBusy back to
            // false before returning, so this check sees only the reload's outcome.
            if (!HasError)
                StatusMessage = "Permissões salvas com sucesso.";
        }
        catch
        {
            // LoadAsync catches its own failures, so this covers building the assignments and the
            // save call.
            HasError = true;
            StatusMessage = "Não foi possível salvar as permissões.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}

public sealed class PermissionRoleViewModel
{
    /// <summary>
    /// Copies the role's id, name and description and wraps each permission in a toggle, in the
    /// order the role lists them.
    /// </summary>
    public PermissionRoleViewModel(RolePermissionRoleItem role)
    {
        RoleId = role.Id;
        Name = role.Name;
        Description = role.Description;

        foreach (PermissionItem permission in role.Permissions)
        {
            Permissions.Add(new PermissionToggleViewModel(permission));
        }
    }

    public Guid RoleId { get; }

    public string Name { get; }

    public string Description { get; }

    public ObservableCollection<PermissionToggleViewModel> Permissions { get; } = [];
}

public sealed class PermissionToggleViewModel : ObservableObject
{
    private bool isSelected;

    public PermissionToggleViewModel(PermissionItem permission)
    {
        Code = permission.Code;
        Name = permission.Name;
        Description = permission.Description;
        Category = permission.Category;
        // Assigning the field directly means the initial state raises no PropertyChanged.
        isSelected = permission.IsSelected;
    }

    public string Code { get; }

    public string Name { get; }

    public string Description { get; }

    public string Category { get; }

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }
}
