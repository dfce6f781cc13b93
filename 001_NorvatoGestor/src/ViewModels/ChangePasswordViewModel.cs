using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

/// <summary>
/// Permite que o próprio usuário troque a senha informando a atual
/// e a confirmação da nova senha.
/// </summary>
public sealed class ChangePasswordViewModel : ObservableObject
{
    private readonly AuthenticationService authenticationService;
    private readonly Guid userId;
    private bool isError;
    private bool isBusy;

    public ChangePasswordViewModel(AuthenticationService authenticationService, Guid userId)
    {
        this.authenticationService = authenticationService;
        this.userId = userId;
        // Submit needs all three fields non-empty. Whitespace still counts as content. New
        // password and confirmation are not compared here; both go to the service.
        SubmitCommand = new AsyncRelayCommand(SubmitAsync,
            () => !IsBusy && !string.IsNullOrEmpty(CurrentPassword) && !string.IsNullOrEmpty(NewPassword)
                  && !string.IsNullOrEmpty(Confirmation));
    }

    /// <summary>
    /// Indica que a troca foi concluída.
    /// </summary>
    public event Action? Completed;

    private string currentPassword = string.Empty;
    private string newPassword = string.Empty;
    private string confirmation = string.Empty;
    private string message = string.Empty;

    public string CurrentPassword { get => currentPassword; set { if (SetProperty(ref currentPassword, value)) SubmitCommand.RaiseCanExecuteChanged(); } }
    public string NewPassword { get => newPassword; set { if (SetProperty(ref newPassword, value)) SubmitCommand.RaiseCanExecuteChanged(); } }
    public string Confirmation { get => confirmation; set { if (SetProperty(ref confirmation, value)) SubmitCommand.RaiseCanExecuteChanged(); } }
    public string Message { get => message; private set => SetProperty(ref message, value); }
    public bool IsError { get => isError; private set => SetProperty(ref isError, value); }

    public bool IsBusy
    {
        get => isBusy;
        private set { if (SetProperty(ref isBusy, value)) SubmitCommand.RaiseCanExecuteChanged(); }
    }

    public AsyncRelayCommand SubmitCommand { get; }

    private async Task SubmitAsync()
    {
        IsBusy = true;
        IsError = false;
        Message = string.Empty;
        try
        {
            var (success, text) = await authenticationService.ChangePasswordAsync(
                userId, CurrentPassword, NewPassword, Confirmation);
            // The message is set before Completed fires, so listeners see the final text.
            Message = text;
            IsError = !success;
            // Completed is raised only on success.
            if (success)
                Completed?.Invoke();
        }
        catch
        {
            // On an exception the generic text is shown in place of any service message.
            IsError = true;
            Message = "Não foi possível alterar a senha.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
