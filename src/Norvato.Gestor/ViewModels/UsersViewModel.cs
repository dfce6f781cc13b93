/*
 * Backs a user administration screen that lists users and roles from UserService. One form serves
 * both to create a user and to edit the selected one. Selecting a user fills the form and switches
 * to edit mode, while ResetForm clears the selection and returns to create mode. Setters that
 * affect a command's enabled state raise that command's change notice, and IsBusy disables saving,
 * password reset and refresh while an operation runs. Outcomes are shown through StatusMessage and
 * HasError instead of exceptions.
 */
using System.Collections.ObjectModel;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

public sealed class UsersViewModel : ViewModelBase
{
    private readonly UserService userService;
    private UserListItem? selectedUser;
    private RoleListItem? selectedRole;
    private bool isEditing;
    private bool isBusy;
    private bool hasError;
    private string username = string.Empty;
    private string displayName = string.Empty;
    private string password = string.Empty;
    private bool isActive = true;
    private string statusMessage = string.Empty;

    public ObservableCollection<UserListItem> Users { get; } = [];
    public ObservableCollection<RoleListItem> Roles { get; } = [];

    public UsersViewModel(UserService userService)
    {
        this.userService = userService;
        // Both modes need a role and a display name. Edit mode also needs a selected user, and
        // create mode needs a username and a non-empty password. For example, a new user with a
        // blank password leaves Save disabled.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => !IsBusy && SelectedRole is not null && !string.IsNullOrWhiteSpace(DisplayName) &&
                                                             (IsEditing ? SelectedUser is not null : !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrEmpty(Password)));
        NewCommand = new RelayCommand(_ => ResetForm());
        CancelEditCommand = new RelayCommand(_ => ResetForm());
        // The form's Password field doubles as the new password for the selected user.
        ResetPasswordCommand = new AsyncRelayCommand(ResetPasswordAsync, () => !IsBusy && SelectedUser is not null && !string.IsNullOrEmpty(Password));
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
    }

    public override string Title => "Usuários";
    public AsyncRelayCommand SaveCommand { get; }
    public RelayCommand NewCommand { get; }
    public RelayCommand CancelEditCommand { get; }
    public AsyncRelayCommand ResetPasswordCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }

    public UserListItem? SelectedUser
    {
        get => selectedUser;
        set
        {
            // A change to null leaves the form contents untouched, because LoadSelectedUser
            // returns early.
            if (SetProperty(ref selectedUser, value))
                LoadSelectedUser();
        }
    }

    public RoleListItem? SelectedRole
    {
        get => selectedRole;
        set
        {
            if (SetProperty(ref selectedRole, value))
                SaveCommand.RaiseCanExecuteChanged();
        }
    }

    public string Username
    {
        get => username;
        set
        {
            if (SetProperty(ref username, value))
                SaveCommand.RaiseCanExecuteChanged();
        }
    }

    public string DisplayName
    {
        get => displayName;
        set
        {
            if (SetProperty(ref displayName, value))
                SaveCommand.RaiseCanExecuteChanged();
        }
    }

    public string Password
    {
        get => password;
        set
        {
            if (SetProperty(ref password, value))
            {
                SaveCommand.RaiseCanExecuteChanged();
                ResetPasswordCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsActive
    {
        get => isActive;
        // IsActive takes part in no command condition, so no command is notified.
        set => SetProperty(ref isActive, value);
    }

    public bool IsEditing
    {
        get => isEditing;
        private set
        {
            // FormTitle and FormHint are derived from IsEditing, so their change notices are
            // raised here.
            if (SetProperty(ref isEditing, value))
            {
                OnPropertyChanged(nameof(FormTitle));
                OnPropertyChanged(nameof(FormHint));
                SaveCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (SetProperty(ref isBusy, value))
            {
                SaveCommand.RaiseCanExecuteChanged();
                ResetPasswordCommand.RaiseCanExecuteChanged();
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

    public string FormTitle => IsEditing ? "Editar usuário" : "Novo usuário";
    public string FormHint => IsEditing
        ? "Atualize os dados e o perfil de acesso."
        : "O novo usuário deverá trocar a senha no primeiro acesso.";

    public async Task LoadAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;

        try
        {
            // Users are fetched before roles, and both lists are replaced only after both calls
            // succeed. A failure therefore leaves the previous lists on screen.
            var users = await userService.GetUsersAsync();
            var roles = await userService.GetRolesAsync();

            Users.Clear();
            foreach (var user in users)
                Users.Add(user);

            Roles.Clear();
            foreach (var role in roles)
                Roles.Add(role);

            // Roles must be filled before this line, since LoadSelectedUser looks up the user's
            // role in Roles by name.
            SelectedUser = Users.FirstOrDefault();
            // An empty user list puts the form into create mode.
            if (SelectedUser is null)
                ResetForm();
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar os usuários.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SaveAsync()
    {
        if (SelectedRole is null)
            return;

        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;

        try
        {
            UserOperationResult result;
            // Updating sends neither the username nor the password. If IsEditing is true but no
            // user is selected, a create runs instead.
            if (IsEditing && SelectedUser is not null)
                result = await userService.UpdateAsync(SelectedUser.Id, DisplayName, SelectedRole.Id, IsActive);
            else
                result = await userService.CreateAsync(Username, DisplayName, Password, SelectedRole.Id);

            // Reloading on success reselects the first user, so the edited or created user is not
            // kept selected. It runs before the message is shown, since it clears the message.
            if (result.Succeeded)
                await LoadAsync();

            // On failure the form keeps what was typed, so the user can correct it and retry.
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível salvar o usuário.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ResetPasswordAsync()
    {
        if (SelectedUser is null)
            return;

        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;

        try
        {
            var result = await userService.ResetPasswordAsync(SelectedUser.Id, Password);
            if (result.Succeeded)
            {
                // LoadAsync sets IsBusy to false in its own finally block, so the commands are
                // enabled again before this method writes its message.
                Password = string.Empty;
                await LoadAsync();
            }

            HasError = !result.Succeeded;
            StatusMessage = result.Message;
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível redefinir a senha.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void LoadSelectedUser()
    {
        if (SelectedUser is null)
            return;

        IsEditing = true;
        Username = SelectedUser.Username;
        DisplayName = SelectedUser.DisplayName;
        Password = string.Empty;
        IsActive = SelectedUser.IsActive;
        // The role is matched by name, ignoring case. If no role matches, SelectedRole becomes
        // null and Save stays disabled until a role is chosen.
        SelectedRole = Roles.FirstOrDefault(role => role.Name.Equals(SelectedUser.RoleName, StringComparison.OrdinalIgnoreCase));
    }

    private void ResetForm()
    {
        // The selection is cleared first. The setter then does nothing else, and the fields below
        // can be reset without being refilled.
        SelectedUser = null;
        IsEditing = false;
        Username = string.Empty;
        DisplayName = string.Empty;
        Password = string.Empty;
        IsActive = true;
        // If the role list is empty, this is null and Save stays disabled.
        SelectedRole = Roles.FirstOrDefault();
        // Clearing the message here means New and Cancel discard any earlier result.
        StatusMessage = string.Empty;
        HasError = false;
    }
}
