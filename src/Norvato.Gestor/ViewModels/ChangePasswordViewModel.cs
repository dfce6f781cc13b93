/*
 * Holds a password-change form for one fixed user and submits it through the authentication
 * service. The three input setters and the busy flag each re-evaluate SubmitCommand, which can run
 * only when all inputs are non-empty and no submission is in progress. SubmitAsync clears the
 * previous outcome, maps the service result or any exception into Message and IsError, and raises
 * Completed only on success.
 */
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

public sealed class ChangePasswordViewModel : ObservableObject
{
    private readonly AuthenticationService authenticationService;
    private readonly Guid userId;
    private string currentPassword = string.Empty;
    private string newPassword = string.Empty;
    private string confirmation = string.Empty;
    private string message = string.Empty;
    private bool isError;
    private bool isBusy;

    public ChangePasswordViewModel(AuthenticationService authenticationService, Guid userId)
    {
        this.authenticationService = authenticationService;
        this.userId = userId;
        // Only null or empty inputs are rejected here; comparing the new password with its
        // confirmation is left to ChangePasswordAsync, which receives all three.
        SubmitCommand = new AsyncRelayCommand(SubmitAsync, () => !IsBusy
            && !string.IsNullOrEmpty(CurrentPassword)
            && !string.IsNullOrEmpty(NewPassword)
            && !string.IsNullOrEmpty(Confirmation));
    }

    public string CurrentPassword
    {
        get => currentPassword;
        set
        {
            // Re-querying lets the command enable as soon as the last empty field is filled.
            if (SetProperty(ref currentPassword, value)) SubmitCommand.RaiseCanExecuteChanged();
        }
    }

    public string NewPassword
    {
        get => newPassword;
        set
        {
            if (SetProperty(ref newPassword, value)) SubmitCommand.RaiseCanExecuteChanged();
        }
    }

    public string Confirmation
    {
        get => confirmation;
        set
        {
            if (SetProperty(ref confirmation, value)) SubmitCommand.RaiseCanExecuteChanged();
        }
    }

    public string Message
    {
        get => message;
        private set => SetProperty(ref message, value);
    }

    public bool IsError
    {
        get => isError;
        private set => SetProperty(ref isError, value);
    }

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            // Busy disables the command during the call so a second click cannot start another
            // submission; finally re-enables it.
            if (SetProperty(ref isBusy, value)) SubmitCommand.RaiseCanExecuteChanged();
        }
    }

    public AsyncRelayCommand SubmitCommand { get; }
    public event Action? Completed;

    private async Task SubmitAsync()
    {
        IsBusy = true;
        IsError = false;
        Message = string.Empty;

        try
        {
            var result = await authenticationService.ChangePasswordAsync(userId, CurrentPassword, NewPassword, Confirmation);
            Message = result.Message;
            IsError = !result.Succeeded;

            // Message and IsError are already set, so Completed handlers see the final outcome.
            if (result.Succeeded) Completed?.Invoke();
        }
        catch
        {
            // Any exception from the service ends here as a fixed error text, and its details are
            // not kept.
            IsError = true;
            Message = "Não foi possível alterar a senha.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
