/*
 * Handles sign-in. Username and Password go to AuthenticationService, and on success the session
 * is stored in Session and announced through LoginSucceeded. SettingsService supplies the
 * remembered username to InitializeAsync, which should run before the user types. After a
 * successful login it receives that name back, or null when RememberUser is off. ErrorMessage
 * holds failure text and drives the computed HasError, while StatusMessage carries neutral
 * guidance.
 */
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

public sealed class LoginViewModel : ObservableObject
{
    private readonly AuthenticationService authenticationService;
    private readonly SettingsService settingsService;
    private string username = string.Empty;
    private string password = string.Empty;
    private bool rememberUser;
    private bool isBusy;
    private string errorMessage = string.Empty;
    private string statusMessage = string.Empty;

    public LoginViewModel(AuthenticationService authenticationService, SettingsService settingsService)
    {
        this.authenticationService = authenticationService;
        this.settingsService = settingsService;
        // Username must contain a non-space character, while any non-empty password, even one made
        // only of spaces, is accepted.
        LoginCommand = new AsyncRelayCommand(LoginAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrEmpty(Password));
        SwitchUserCommand = new RelayCommand(_ => SwitchUser());
        RecoveryCommand = new RelayCommand(_ => StatusMessage = "A recuperação de acesso será disponibilizada em uma etapa posterior. Solicite a redefinição ao administrador.");
    }

    public event Action<UserSession>? LoginSucceeded;

    public string Username
    {
        get => username;
        set
        {
            if (SetProperty(ref username, value))
            {
                // Any edit to either credential hides a previous error message.
                ErrorMessage = string.Empty;
                LoginCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string Password
    {
        get => password;
        set
        {
            if (SetProperty(ref password, value))
            {
                ErrorMessage = string.Empty;
                LoginCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool RememberUser
    {
        get => rememberUser;
        set => SetProperty(ref rememberUser, value);
    }

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (SetProperty(ref isBusy, value))
            {
                LoginCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string ErrorMessage
    {
        get => errorMessage;
        private set
        {
            if (SetProperty(ref errorMessage, value))
            {
                // HasError is computed, so its change has to be announced here whenever the
                // message changes.
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    public string StatusMessage
    {
        get => statusMessage;
        private set => SetProperty(ref statusMessage, value);
    }

    public UserSession? Session { get; private set; }

    public AsyncRelayCommand LoginCommand { get; }

    public RelayCommand SwitchUserCommand { get; }

    public RelayCommand RecoveryCommand { get; }

    public async Task InitializeAsync()
    {
        var rememberedUser = await settingsService.GetRememberedUsernameAsync();
        // A name already typed before settings load is kept; RememberUser still reflects whether
        // one was stored.
        if (string.IsNullOrWhiteSpace(Username))
        {
            Username = rememberedUser;
        }

        RememberUser = !string.IsNullOrWhiteSpace(rememberedUser);
    }

    private async Task LoginAsync()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;
        try
        {
            var result = await authenticationService.AuthenticateAsync(Username, Password);
            // A success flag without a session is treated as failure; the return still passes
            // through finally, so the password is cleared.
            if (!result.Succeeded || result.Session is null)
            {
                ErrorMessage = result.Message;
                return;
            }

            // Only reached on success, so a failed attempt never changes the stored name. An
            // exception here falls to the generic message, and no event is raised.
            await settingsService.SetRememberedUsernameAsync(RememberUser ? Username : null);
            // Session is set before the event so handlers can also read it from this object.
            Session = result.Session;
            LoginSucceeded?.Invoke(result.Session);
        }
        catch
        {
            ErrorMessage = "Não foi possível concluir o acesso. Tente novamente.";
        }
        finally
        {
            IsBusy = false;
            // The password is cleared after every attempt, whether it succeeded or failed; the
            // attempt's message stays.
            var message = ErrorMessage;
            // This assignment clears ErrorMessage through the Password setter, so the message
            // captured just above is written back next.
            Password = string.Empty;
            ErrorMessage = message;
        }
    }

    private void SwitchUser()
    {
        Username = string.Empty;
        Password = string.Empty;
        RememberUser = false;
        // Setting empty values clears the error only when a field actually changed, so this line
        // covers the case where both were already empty.
        ErrorMessage = string.Empty;
        StatusMessage = "Informe outro usuário para continuar.";
    }
}
