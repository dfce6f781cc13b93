/*
 * Backs the update screen: it reads update settings through UpdateService, checks for a newer
 * version, downloads and schedules it, and saves edited settings. LoadAsync runs the automatic
 * path and checks only when settings load, no downloaded update is pending and ShouldCheckAsync
 * allows it, while CheckAsync forces a check. UpdateNowAsync needs the availability stored by a
 * successful check; on success it turns HasUpdate off, turns HasPendingUpdate on and raises
 * InstallRequested, which InstallCommand also raises. The setters of IsBusy, HasUpdate and
 * HasPendingUpdate refresh command enabled state and the derived text properties.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

public sealed class UpdateViewModel : ViewModelBase
{
    private readonly UpdateService updateService;
    /// <summary>
    /// Result of the last successful check; it is cleared at the start of every check and by Later.
    /// It is a plain field, so PackageSizeText notifications are raised by hand whenever it
    /// changes.
    /// </summary>
    private UpdateAvailability? availability;

    private string serverUrlText = UpdateDefaults.ServerUrl;
    /// <summary>
    /// Kept as invariant-culture text, so SaveAsync parses it back with the same culture.
    /// </summary>
    private string checkIntervalText = UpdateDefaults.CheckIntervalHours.ToString(CultureInfo.InvariantCulture);
    private bool checkOnStartup = true;
    private string currentVersion = string.Empty;
    private string latestVersion = string.Empty;
    private string releaseNotes = string.Empty;
    private string statusMessage = string.Empty;
    private string progressMessage = string.Empty;
    private int progressPercent;
    private bool isBusy;
    private bool hasError;
    private bool hasUpdate;
    private bool isInstalling;
    private bool hasPendingUpdate;

    public UpdateViewModel(UpdateService updateService, bool canView, bool canManage)
    {
        this.updateService = updateService;
        CanView = canView;
        CanManage = canManage;

        // Each predicate reads IsBusy, HasUpdate, CanManage or HasPendingUpdate, and the setters
        // of the first three re-raise CanExecuteChanged, so buttons re-enable without polling.
        CheckCommand = new AsyncRelayCommand(CheckAsync, () => !IsBusy);
        UpdateNowCommand = new AsyncRelayCommand(UpdateNowAsync, () => CanManage && HasUpdate && !IsBusy);
        LaterCommand = new RelayCommand(_ => Later(), _ => HasUpdate && !IsBusy);
        // The predicate does not read IsBusy, so it stays enabled during a check; the command only
        // raises the event, and the handler performs the install.
        InstallCommand = new RelayCommand(_ => InstallRequested?.Invoke(this, EventArgs.Empty), _ => CanManage && HasPendingUpdate);
        SaveSettingsCommand = new AsyncRelayCommand(SaveAsync, () => CanManage && !IsBusy);
    }

    public override string Title => "Atualização";
    public bool CanView { get; }
    public bool CanManage { get; }

    public AsyncRelayCommand CheckCommand { get; }
    public AsyncRelayCommand UpdateNowCommand { get; }
    public RelayCommand LaterCommand { get; }
    public RelayCommand InstallCommand { get; }
    public AsyncRelayCommand SaveSettingsCommand { get; }
    public event EventHandler? InstallRequested;

    public string ServerUrlText
    {
        get => serverUrlText;
        set => SetProperty(ref serverUrlText, value);
    }

    public string CheckIntervalText
    {
        get => checkIntervalText;
        set => SetProperty(ref checkIntervalText, value);
    }

    public bool CheckOnStartup
    {
        get => checkOnStartup;
        set => SetProperty(ref checkOnStartup, value);
    }

    public string CurrentVersion
    {
        get => currentVersion;
        private set
        {
            if (SetProperty(ref currentVersion, value))
                OnPropertyChanged(nameof(CurrentVersionText));
        }
    }

    public string LatestVersion
    {
        get => latestVersion;
        private set
        {
            // IsUpToDateText reads LatestVersion, so a change here must refresh it.
            if (SetProperty(ref latestVersion, value))
            {
                OnPropertyChanged(nameof(HasUpdate));
                OnPropertyChanged(nameof(IsUpToDateText));
            }
        }
    }

    public string ReleaseNotes
    {
        get => releaseNotes;
        private set => SetProperty(ref releaseNotes, value);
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

    public string ProgressMessage
    {
        get => progressMessage;
        private set => SetProperty(ref progressMessage, value);
    }

    public int ProgressPercent
    {
        get => progressPercent;
        private set => SetProperty(ref progressPercent, value);
    }

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            // InstallCommand is not refreshed here because its predicate ignores IsBusy.
            if (SetProperty(ref isBusy, value))
            {
                CheckCommand.RaiseCanExecuteChanged();
                UpdateNowCommand.RaiseCanExecuteChanged();
                LaterCommand.RaiseCanExecuteChanged();
                SaveSettingsCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool HasUpdate
    {
        get => hasUpdate;
        private set
        {
            // ShowUpdateButtons, LatestVersionText and IsUpToDateText are computed from HasUpdate
            // and hold no state, so they are re-announced here.
            if (SetProperty(ref hasUpdate, value))
            {
                UpdateNowCommand.RaiseCanExecuteChanged();
                LaterCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(ShowUpdateButtons));
                OnPropertyChanged(nameof(LatestVersionText));
                OnPropertyChanged(nameof(IsUpToDateText));
            }
        }
    }

    public bool IsInstalling
    {
        get => isInstalling;
        private set
        {
            if (SetProperty(ref isInstalling, value))
                OnPropertyChanged(nameof(ShowProgress));
        }
    }

    public bool HasPendingUpdate
    {
        get => hasPendingUpdate;
        private set
        {
            if (SetProperty(ref hasPendingUpdate, value))
                InstallCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Hides the update and later buttons once a package has been downloaded and is waiting to
    /// install.
    /// </summary>
    public bool ShowUpdateButtons => HasUpdate && !HasPendingUpdate;
    /// <summary>
    /// Only the IsInstalling setter announces this, so callers set IsBusy true before IsInstalling
    /// and clear it before IsInstalling, as UpdateNowAsync does.
    /// </summary>
    public bool ShowProgress => IsBusy && IsInstalling;

    /// <summary>
    /// Three cases: an update offered; no update and a blank LatestVersion, which gives empty text;
    /// otherwise the up-to-date message.
    /// </summary>
    public string IsUpToDateText => HasUpdate
        ? "Atualização disponível para instalar."
        : string.IsNullOrWhiteSpace(LatestVersion)
            ? string.Empty
            : "Você está usando a versão mais recente.";

    public string CurrentVersionText => $"Versão atual: {CurrentVersion}";

    public string LatestVersionText => HasUpdate ? $"Nova versão: {LatestVersion}" : string.Empty;

    public string PackageSizeText
    {
        get
        {
            // A size of zero or less counts as unknown, and the line is hidden.
            if (availability is not null && availability.SizeBytes > 0L)
                return $"Tamanho do pacote: {availability.SizeText}";
            return string.Empty;
        }
    }

    public async Task LoadAsync()
    {
        CurrentVersion = updateService.CurrentVersion;
        HasPendingUpdate = updateService.HasPendingUpdate;

        // If settings fail, the error message stays and no check runs.
        if (!await LoadSettingsAsync())
            return;

        // A downloaded package takes priority, so no new check can replace what is waiting to
        // install.
        if (HasPendingUpdate)
        {
            StatusMessage = "Uma atualização já foi baixada e validada. Clique em instalar para atualizar o aplicativo.";
            return;
        }

        // The service decides whether the configured interval has elapsed.
        if (!await updateService.ShouldCheckAsync())
        {
            StatusMessage = "A verificação automática respeita o intervalo configurado.";
            return;
        }

        // A silent check changes only the wording of the message when an update is found.
        await CheckInternalAsync(silent: true);
    }

    public async Task CheckForUpdateAsync() => await LoadAsync();

    public async Task CheckAsync()
    {
        // Reloads settings first so the check uses saved values, discarding unsaved edits in the
        // form. A settings failure is shown, and no check runs.
        CurrentVersion = updateService.CurrentVersion;
        if (!await LoadSettingsAsync())
            return;
        await CheckInternalAsync(silent: false);
    }

    /// <summary>False, with the failure shown, when the settings could not be read.</summary>
    private async Task<bool> LoadSettingsAsync()
    {
        try
        {
            // Only InvalidOperationException and IOException are caught; anything else propagates.
            // Success does not clear HasError.
            var settings = await updateService.GetSettingsAsync();
            ServerUrlText = settings.ServerUrl;
            CheckOnStartup = settings.CheckOnStartup;
            CheckIntervalText = settings.CheckIntervalHours.ToString(CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException)
        {
            HasError = true;
            StatusMessage = $"Não foi possível carregar as configurações de atualização: {exception.Message}";
            return false;
        }
    }

    private async Task CheckInternalAsync(bool silent)
    {
        // Clears the previous offer before the call, so a failed check leaves no stale version or
        // package on screen.
        IsBusy = true;
        HasError = false;
        availability = null;
        HasUpdate = false;
        LatestVersion = string.Empty;
        ReleaseNotes = string.Empty;
        // Raised explicitly because LatestVersion and HasUpdate may already hold these values, and
        // then their setters notify nothing.
        OnPropertyChanged(nameof(IsUpToDateText));
        OnPropertyChanged(nameof(PackageSizeText));

        try
        {
            var result = await updateService.CheckDetailedAsync();
            // Runs whenever CheckDetailedAsync returns, even with a failed result, so a failure
            // still counts toward the interval; an exception from the check skips it.
            await updateService.RegisterCheckAsync();

            if (!result.Succeeded)
            {
                HasError = true;
                StatusMessage = $"Não foi possível verificar atualizações: {result.FailureMessage}";
                return;
            }

            var foundAvailability = result.Availability;
            // A successful result with no availability means the server has nothing newer.
            if (foundAvailability is null)
            {
                StatusMessage = "O aplicativo está atualizado.";
                return;
            }

            // Stored before HasUpdate becomes true, so UpdateNowCommand is never enabled while
            // availability is null.
            availability = foundAvailability;
            LatestVersion = foundAvailability.LatestVersion;
            ReleaseNotes = foundAvailability.ReleaseNotes;
            HasUpdate = true;
            OnPropertyChanged(nameof(PackageSizeText));
            StatusMessage = silent
                ? $"Uma nova versão está disponível: {foundAvailability.LatestVersion}."
                : $"Versão {foundAvailability.LatestVersion} disponível. Deseja atualizar agora?";
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidOperationException or NotSupportedException)
        {
            HasError = true;
            StatusMessage = $"Não foi possível verificar atualizações: {exception.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task UpdateNowAsync()
    {
        // This happens when Later ran or no check has found an update.
        if (availability is null)
            return;

        IsBusy = true;
        // IsBusy comes first so the IsInstalling notification makes ShowProgress evaluate true.
        IsInstalling = true;
        HasError = false;
        ProgressPercent = 0;
        ProgressMessage = "Preparando a atualização…";

        try
        {
            // Progress<T> posts the callback to the context it was created on, so the properties
            // are updated on that thread.
            var progress = new Progress<UpdateProgress>(item =>
            {
                ProgressPercent = item.Percent;
                ProgressMessage = item.Message;
            });

            var result = await updateService.DownloadAndScheduleAsync(availability, progress);
            if (result.Succeeded)
            {
                // The offer is withdrawn before the pending flag is set, so the update buttons
                // disappear and the install command enables.
                HasUpdate = false;
                HasPendingUpdate = true;
                StatusMessage = result.Message;
                InstallRequested?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                HasError = true;
                StatusMessage = result.Message;
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
        {
            HasError = true;
            StatusMessage = $"A atualização falhou: {exception.Message}. O banco de dados foi preservado.";
        }
        finally
        {
            // IsBusy is cleared before IsInstalling, so the IsInstalling notification makes
            // ShowProgress evaluate false.
            IsBusy = false;
            IsInstalling = false;
        }
    }

    /// <summary>
    /// Only local state is cleared and the service is never called, so the next check offers the
    /// same version again.
    /// </summary>
    private void Later()
    {
        HasUpdate = false;
        LatestVersion = string.Empty;
        ReleaseNotes = string.Empty;
        availability = null;
        StatusMessage = "A atualização foi adiada. Ela será oferecida novamente na próxima verificação.";
    }

    private async Task SaveAsync()
    {
        IsBusy = true;
        HasError = false;

        try
        {
            // Text that is not an integer, such as "abc" or "12.5", falls back to the default
            // hours; "-3" parses and is passed on unchanged for the service to accept or reject.
            var interval = int.TryParse(CheckIntervalText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedInterval)
                ? parsedInterval
                : UpdateDefaults.CheckIntervalHours;

            var saved = await updateService.SaveSettingsAsync(new UpdateSettings
            {
                ServerUrl = ServerUrlText,
                CheckOnStartup = CheckOnStartup,
                CheckIntervalHours = interval
            });

            // Shows the values the service returned, which may differ from what was entered.
            ServerUrlText = saved.ServerUrl;
            CheckOnStartup = saved.CheckOnStartup;
            CheckIntervalText = saved.CheckIntervalHours.ToString(CultureInfo.InvariantCulture);
            StatusMessage = "Configurações de atualização salvas.";
        }
        catch (UnauthorizedAccessException exception)
        {
            HasError = true;
            StatusMessage = exception.Message;
        }
        catch (ArgumentException exception)
        {
            HasError = true;
            StatusMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
