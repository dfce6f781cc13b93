using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

/// <summary>
/// View model for the sign-in screen. It raises LoginSucceeded with the session once authentication
/// succeeds.
/// </summary>
public sealed class LoginViewModel : ObservableObject
{
    private readonly AuthenticationService authenticationService;
    private readonly SettingsService settingsService;
    private string username = string.Empty;
    private string password = string.Empty;
    private string errorMessage = string.Empty;
    private string statusMessage = string.Empty;
    private bool rememberUser;
    private bool isBusy;

    public LoginViewModel(AuthenticationService authenticationService, SettingsService settingsService)
    {
        this.authenticationService = authenticationService;
        this.settingsService = settingsService;
        // Username must contain a non-space character. Password only needs to be non-empty, so a
        // password made of spaces is accepted.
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
            // Typing in either field clears the last error and re-evaluates whether LoginCommand
            // can run.
            if (SetProperty(ref username, value))
            {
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
        var rememberedUsername = await settingsService.GetRememberedUsernameAsync();
        // A user name typed before initialisation finishes is kept instead of being overwritten by
        // the remembered one.
        if (string.IsNullOrWhiteSpace(Username))
        {
            Username = rememberedUsername;
        }

        // The checkbox reflects whether a name is stored, even when that stored name was not
        // applied.
        RememberUser = !string.IsNullOrWhiteSpace(rememberedUsername);
    }

    private async Task LoginAsync()
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        IsBusy = true;
        try
        {
            var result = await authenticationService.AuthenticateAsync(Username, Password);
            if (!result.Succeeded || result.Session is null)
            {
                ErrorMessage = result.Message;
                return;
            }

            // The setting is written only after a successful sign-in. Passing null clears any
            // remembered name.
            await settingsService.SetRememberedUsernameAsync(RememberUser ? Username : null);
            Session = result.Session;
            // Session is set before the event is raised, so handlers can read it.
            LoginSucceeded?.Invoke(result.Session);
        }
        catch
        {
            ErrorMessage = "Não foi possível concluir o acesso. Tente novamente.";
        }
        finally
        {
            IsBusy = false;
            // The password is cleared on every outcome, including success and exceptions.
            Password = string.Empty;
        }
    }

    private void SwitchUser()
    {
        Username = string.Empty;
        Password = string.Empty;
        RememberUser = false;
        ErrorMessage = string.Empty;
        StatusMessage = "Informe outro usuário para continuar.";
    }
}
