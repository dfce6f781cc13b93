using System.Globalization;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

/// <summary>
/// Backs the update screen: checking the server, offering a new version, downloading and scheduling
/// it, and editing the update settings.
/// </summary>
public sealed class UpdateViewModel : ViewModelBase
{
    private readonly UpdateService updateService;
    private UpdateAvailability? availability;
    private string serverUrlText = "https://updates.example/app/";
    /// <summary>
    /// 24 hours is also the fallback SaveAsync uses when the interval text does not parse.
    /// </summary>
    private string checkIntervalText = 24.ToString(CultureInfo.InvariantCulture);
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
        CheckCommand = new AsyncRelayCommand(CheckAsync, () => !IsBusy);
        // Updating requires CanManage, while postponing with Later only needs an offered update.
        UpdateNowCommand = new AsyncRelayCommand(UpdateNowAsync, () => CanManage && HasUpdate && !IsBusy);
        LaterCommand = new RelayCommand(_ => Later(), _ => HasUpdate && !IsBusy);
        // Installing depends only on a package already being pending, not on IsBusy. That is why
        // the IsBusy setter does not raise this command.
        InstallCommand = new RelayCommand(_ => InstallRequested?.Invoke(this, EventArgs.Empty), _ => CanManage && HasPendingUpdate);
        SaveSettingsCommand = new AsyncRelayCommand(SaveAsync, () => CanManage && !IsBusy);
    }

    public event EventHandler? InstallRequested;

    public override string Title => "Atualização";
    public bool CanView { get; }
    public bool CanManage { get; }
    public AsyncRelayCommand CheckCommand { get; }
    public AsyncRelayCommand UpdateNowCommand { get; }
    public RelayCommand LaterCommand { get; }
    public RelayCommand InstallCommand { get; }
    public AsyncRelayCommand SaveSettingsCommand { get; }

    public string ServerUrlText { get => serverUrlText; set => SetProperty(ref serverUrlText, value); }
    public string CheckIntervalText { get => checkIntervalText; set => SetProperty(ref checkIntervalText, value); }
    public bool CheckOnStartup { get => checkOnStartup; set => SetProperty(ref checkOnStartup, value); }
    public string CurrentVersion { get => currentVersion; private set => SetProperty(ref currentVersion, value); }
    public string LatestVersion { get => latestVersion; private set { if (SetProperty(ref latestVersion, value)) { OnPropertyChanged(nameof(HasUpdate)); OnPropertyChanged(nameof(IsUpToDateText)); } } }
    public string ReleaseNotes { get => releaseNotes; private set => SetProperty(ref releaseNotes, value); }
    public string StatusMessage { get => statusMessage; private set => SetProperty(ref statusMessage, value); }
    public bool HasError { get => hasError; private set => SetProperty(ref hasError, value); }
    public string ProgressMessage { get => progressMessage; private set => SetProperty(ref progressMessage, value); }
    public int ProgressPercent { get => progressPercent; private set => SetProperty(ref progressPercent, value); }

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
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
            if (SetProperty(ref hasUpdate, value))
            {
                UpdateNowCommand.RaiseCanExecuteChanged();
                LaterCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(ShowUpdateButtons));
            }
        }
    }

    public bool IsInstalling
    {
        get => isInstalling;
        private set { if (SetProperty(ref isInstalling, value)) { OnPropertyChanged(nameof(ShowProgress)); } }
    }

    public bool HasPendingUpdate
    {
        get => hasPendingUpdate;
        private set
        {
            if (SetProperty(ref hasPendingUpdate, value))
            {
                InstallCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Once a package is pending, the offer buttons stay hidden even if HasUpdate is true.
    /// </summary>
    public bool ShowUpdateButtons => HasUpdate && !HasPendingUpdate;

    /// <summary>
    /// Only the IsInstalling setter raises this property. UpdateNowAsync relies on that by setting
    /// IsBusy before IsInstalling and clearing IsInstalling last.
    /// </summary>
    public bool ShowProgress => IsBusy && IsInstalling;

    public string IsUpToDateText => HasUpdate ? "Atualização disponível para instalar." : string.IsNullOrWhiteSpace(LatestVersion) ? string.Empty : "Você está usando a versão mais recente.";
    public string CurrentVersionText => "Versão atual: " + CurrentVersion;
    public string LatestVersionText => HasUpdate ? "Nova versão: " + LatestVersion : string.Empty;
    /// <summary>
    /// A size of zero or less is treated as unknown and shows no line.
    /// </summary>
    public string PackageSizeText => availability is { SizeBytes: > 0 } ? "Tamanho do pacote: " + availability.SizeText : string.Empty;

    /// <summary>
    /// Startup check order: load the settings, then stop if a package is already pending, then
    /// respect the check interval, and only then check the server silently. A settings failure
    /// stops before any network call.
    /// </summary>
    public async Task LoadAsync()
    {
        CurrentVersion = updateService.CurrentVersion;
        HasPendingUpdate = updateService.HasPendingUpdate;
        try
        {
            var settings = await updateService.GetSettingsAsync();
            ServerUrlText = settings.ServerUrl;
            CheckOnStartup = settings.CheckOnStartup;
            CheckIntervalText = settings.CheckIntervalHours.ToString(CultureInfo.InvariantCulture);
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException)
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar as configurações de atualização: " + exception.Message;
            return;
        }

        if (HasPendingUpdate)
        {
            StatusMessage = "Uma atualização já foi baixada e validada. Clique em instalar para atualizar o aplicativo.";
            return;
        }

        if (!await updateService.ShouldCheckAsync())
        {
            StatusMessage = "A verificação automática respeita o intervalo configurado.";
            return;
        }

        await CheckInternalAsync(silent: true);
    }

    /// <summary>
    /// Same as LoadAsync, so it honours the pending package and the interval.
    /// </summary>
    public async Task CheckForUpdateAsync() => await LoadAsync();

    /// <summary>
    /// A manual check skips ShouldCheckAsync. It reloads the saved settings first, which overwrites
    /// any unsaved edits in the fields.
    /// </summary>
    public async Task CheckAsync()
    {
        await LoadSettingsAsync();
        await CheckInternalAsync(silent: false);
    }

    private async Task LoadSettingsAsync()
    {
        var settings = await updateService.GetSettingsAsync();
        ServerUrlText = settings.ServerUrl;
        CheckOnStartup = settings.CheckOnStartup;
        CheckIntervalText = settings.CheckIntervalHours.ToString(CultureInfo.InvariantCulture);
    }

    private async Task CheckInternalAsync(bool silent)
    {
        IsBusy = true;
        HasError = false;
        // The previous result is cleared first so a failed check cannot leave an old version on
        // screen. The derived texts are raised by hand because availability is a plain field.
        availability = null;
        HasUpdate = false;
        LatestVersion = string.Empty;
        ReleaseNotes = string.Empty;
        OnPropertyChanged(nameof(IsUpToDateText));
        OnPropertyChanged(nameof(PackageSizeText));
        try
        {
            var result = await updateService.CheckDetailedAsync();
            // The check is recorded before Succeeded is tested, so failed responses also restart
            // the interval. A thrown exception skips this step.
            await updateService.RegisterCheckAsync();
            if (!result.Succeeded)
            {
                HasError = true;
                StatusMessage = "Não foi possível verificar atualizações: " + result.FailureMessage;
                return;
            }

            // A successful result with no Availability means the application is already up to
            // date.
            if (result.Availability is not { } update)
            {
                StatusMessage = "O aplicativo está atualizado.";
                return;
            }

            availability = update;
            LatestVersion = update.LatestVersion;
            ReleaseNotes = update.ReleaseNotes;
            HasUpdate = true;
            OnPropertyChanged(nameof(PackageSizeText));
            StatusMessage = silent ? "Uma nova versão está disponível: " + update.LatestVersion + "." : "Versão " + update.LatestVersion + " disponível. Deseja atualizar agora?";
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidOperationException or NotSupportedException)
        {
            HasError = true;
            StatusMessage = "Não foi possível verificar atualizações: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task UpdateNowAsync()
    {
        // Null when no check has found an update or after Later.
        if (availability is null)
        {
            return;
        }

        IsBusy = true;
        // IsBusy must be true before this setter raises ShowProgress, or the progress bar would
        // not appear.
        IsInstalling = true;
        HasError = false;
        ProgressPercent = 0;
        ProgressMessage = "Preparando a atualização…";
        try
        {
            // Progress<T> posts callbacks to the context it was created on. Creating it here keeps
            // the bound properties updated on the UI thread.
            var progress = new Progress<UpdateProgress>(item =>
            {
                ProgressPercent = item.Percent;
                ProgressMessage = item.Message;
            });
            var result = await updateService.DownloadAndScheduleAsync(availability, progress);
            if (result.Succeeded)
            {
                // HasUpdate is cleared before HasPendingUpdate is set, because only the HasUpdate
                // setter raises ShowUpdateButtons.
                HasUpdate = false;
                HasPendingUpdate = true;
                StatusMessage = result.Message;
                // Raises the same event as InstallCommand, so a successful download moves straight
                // on to installation.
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
            StatusMessage = "A atualização falhou: " + exception.Message + ". O banco de dados foi preservado.";
        }
        finally
        {
            IsBusy = false;
            IsInstalling = false;
        }
    }

    /// <summary>
    /// Only discards the in-memory offer and records nothing. The next check offers the same
    /// version again.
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
            var saved = await updateService.SaveSettingsAsync(new UpdateSettings
            {
                ServerUrl = ServerUrlText,
                CheckOnStartup = CheckOnStartup,
                CheckIntervalHours = int.TryParse(CheckIntervalText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hours)
                    ? hours
                    : 24
            });
            // The fields show the values the service returned, which can differ from what was
            // typed.
            ServerUrlText = saved.ServerUrl;
            CheckOnStartup = saved.CheckOnStartup;
            CheckIntervalText = saved.CheckIntervalHours.ToString(CultureInfo.InvariantCulture);
            StatusMessage = "Configurações de atualização salvas.";
        }
        catch (UnauthorizedAccessException exception)
        {
            // Permission and validation errors show the service's own message. Other exceptions
            // are not caught here.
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
