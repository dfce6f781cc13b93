/*
 * Backs the backup screen: it loads the backup settings and the list of backup files from
 * BackupService, lets the user edit the folder, retention count and automatic schedule, create or
 * delete a backup, and start a restore in a modal window. The constructor loads nothing, so the
 * owner must await LoadAsync before the fields and list hold real data. Each async command sets
 * IsBusy for its whole run, and that setter re-evaluates the busy-gated commands. IO and access
 * failures become HasError plus StatusMessage, and a confirmed restore is passed on through
 * RestartRequested.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;
using Norvato.Gestor.Views;

namespace Norvato.Gestor.ViewModels;

public sealed class BackupViewModel : ViewModelBase
{
    private readonly BackupService backupService;
    private string folderPath = string.Empty;
    /// <summary>
    /// The numeric settings are kept as text so any input can be typed; SaveAsync turns them into
    /// numbers, and these defaults match the fallbacks it uses.
    /// </summary>
    private string retentionCountText = "10";
    private bool automaticEnabled = true;
    private string automaticIntervalText = "24";
    private BackupFile? selectedBackup;
    private string summaryText = string.Empty;
    private string statusMessage = string.Empty;
    private bool isBusy;
    private bool hasError;

    public BackupViewModel(
        BackupService backupService,
        bool canView,
        bool canManage,
        bool canRestore)
    {
        this.backupService = backupService;

        CanView = canView;
        CanManage = canManage;
        CanRestore = canRestore;

        // The CanExecute lambdas read IsBusy and SelectedBackup, so the setters of those two
        // properties must raise RaiseCanExecuteChanged on the commands that depend on them.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => CanManage && !IsBusy);
        BackupNowCommand = new AsyncRelayCommand(BackupNowAsync, () => CanManage && !IsBusy);
        RefreshCommand = new AsyncRelayCommand(() => LoadAsync(), () => !IsBusy);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync, () => CanManage && !IsBusy && SelectedBackup != null);
        // Restore, folder choice and folder opening do not check IsBusy, which is why the IsBusy
        // setter refreshes only the four async commands.
        RestoreCommand = new RelayCommand(_ => Restore(), _ => CanRestore && SelectedBackup != null);
        ChooseFolderCommand = new RelayCommand(_ => ChooseFolder(), _ => CanManage);
        OpenFolderCommand = new RelayCommand(_ => OpenFolder(), _ => true);
    }

    public override string Title => "Backup";
    public bool CanView { get; }
    public bool CanManage { get; }
    public bool CanRestore { get; }

    public ObservableCollection<BackupFile> Backups { get; } = [];

    public string FolderPath { get => folderPath; set => SetProperty(ref folderPath, value); }
    public string RetentionCountText { get => retentionCountText; set => SetProperty(ref retentionCountText, value); }
    public bool AutomaticEnabled { get => automaticEnabled; set => SetProperty(ref automaticEnabled, value); }
    public string AutomaticIntervalText { get => automaticIntervalText; set => SetProperty(ref automaticIntervalText, value); }

    public BackupFile? SelectedBackup
    {
        get => selectedBackup;
        set
        {
            // The dependent commands and the computed SelectedBackupText are refreshed only when
            // SetProperty reports a change.
            if (SetProperty(ref selectedBackup, value))
            {
                DeleteCommand.RaiseCanExecuteChanged();
                RestoreCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(SelectedBackupText));
            }
        }
    }

    /// <summary>
    /// This value has no backing field, so the SelectedBackup setter has to raise its change
    /// notification.
    /// </summary>
    public string SelectedBackupText =>
        SelectedBackup is null
            ? "Nenhum backup selecionado."
            : $"{SelectedBackup.FileName} • {SelectedBackup.CreatedAtText} • {SelectedBackup.SizeText} • {SelectedBackup.KindText} • esquema v{SelectedBackup.SchemaVersion}";

    public string SummaryText
    {
        get => summaryText;
        private set => SetProperty(ref summaryText, value);
    }

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (SetProperty(ref isBusy, value))
            {
                SaveCommand.RaiseCanExecuteChanged();
                BackupNowCommand.RaiseCanExecuteChanged();
                RefreshCommand.RaiseCanExecuteChanged();
                DeleteCommand.RaiseCanExecuteChanged();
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

    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand BackupNowCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }
    public RelayCommand RestoreCommand { get; }
    public RelayCommand ChooseFolderCommand { get; }
    public RelayCommand OpenFolderCommand { get; }

    public event EventHandler? RestartRequested;

    /// <summary>
    /// Numbers are formatted with the invariant culture so ParseInt, which also parses invariantly,
    /// reads them back unchanged. Only IO and access errors are caught; any other exception
    /// propagates, but the finally still clears IsBusy. A successful load leaves the previous
    /// StatusMessage in place.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        HasError = false;

        try
        {
            BackupSettings settings = await backupService.GetSettingsAsync();
            FolderPath = settings.FolderPath;
            RetentionCountText = settings.RetentionCount.ToString(CultureInfo.InvariantCulture);
            AutomaticEnabled = settings.AutomaticEnabled;
            AutomaticIntervalText = settings.AutomaticIntervalHours.ToString(CultureInfo.InvariantCulture);

            await RefreshBackupsAsync();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            HasError = true;
            StatusMessage = "Não foi possível acessar a pasta de backups: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Replaces the collection contents instead of the collection, so bindings to Backups stay
    /// attached. For example, three files of which two have Kind "AUTOMATIC" and 1,572,864 bytes in
    /// total give "3 backup(s) na pasta • 2 automático(s) • 1.50 MB".
    /// </summary>
    private async Task RefreshBackupsAsync()
    {
        IReadOnlyList<BackupFile> backups = await backupService.ListAsync();
        Backups.Clear();

        foreach (BackupFile backup in backups)
        {
            Backups.Add(backup);
        }

        int automatic = backups.Count(item => item.Kind == "AUTOMATIC");
        long totalBytes = backups.Sum(item => item.SizeBytes);
        SummaryText = $"{backups.Count} backup(s) na pasta • {automatic} automático(s) • {FormatSize(totalBytes)}";

        // The list now holds new objects, so the selection is matched again by FullPath; if the
        // file is gone it becomes null, which disables Delete and Restore.
        if (SelectedBackup is not null)
        {
            SelectedBackup = Backups.FirstOrDefault(item => item.FullPath == SelectedBackup.FullPath);
        }
    }

    /// <summary>
    /// A value that is not a positive integer falls back to 10 or 24. The returned settings are
    /// copied back, so the fields show what the service stored rather than what was typed.
    /// AutomaticEnabled is not copied back.
    /// </summary>
    private async Task SaveAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;

        try
        {
            BackupSettings settings = await backupService.SaveSettingsAsync(new BackupSettings
            {
                FolderPath = FolderPath,
                RetentionCount = ParseInt(RetentionCountText, 10),
                AutomaticEnabled = AutomaticEnabled,
                AutomaticIntervalHours = ParseInt(AutomaticIntervalText, 24)
            });

            FolderPath = settings.FolderPath;
            RetentionCountText = settings.RetentionCount.ToString(CultureInfo.InvariantCulture);
            AutomaticIntervalText = settings.AutomaticIntervalHours.ToString(CultureInfo.InvariantCulture);
            StatusMessage = "Configurações de backup salvas.";

            await RefreshBackupsAsync();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            HasError = true;
            StatusMessage = exception.Message;
        }
        catch (ArgumentException exception)
        {
            // An ArgumentException raised while saving is shown to the user in the same way as an
            // IO failure.
            HasError = true;
            StatusMessage = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The operation result, not an exception, decides HasError; the list is refreshed even when
    /// the backup reports failure.
    /// </summary>
    private async Task BackupNowAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;

        try
        {
            BackupOperationResult result = await backupService.CreateManualBackupAsync();
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
            await RefreshBackupsAsync();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            HasError = true;
            StatusMessage = "Não foi possível acessar a pasta de backups: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task DeleteAsync()
    {
        // The command's CanExecute already requires a selection, but Execute can still be called
        // directly, so the method checks again.
        if (SelectedBackup is null)
        {
            return;
        }

        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;

        try
        {
            BackupOperationResult result = await backupService.DeleteAsync(SelectedBackup);
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
            await RefreshBackupsAsync();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            HasError = true;
            StatusMessage = "Não foi possível acessar a pasta de backups: " + exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The dialog gets the service and the selected file and does the restore itself;
    /// RestartRequested is raised only when it closes with a true result.
    /// </summary>
    private void Restore()
    {
        if (SelectedBackup is null)
        {
            return;
        }

        var window = new RestoreBackupWindow(backupService, SelectedBackup);

        if (window.ShowDialog() == true)
        {
            RestartRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Only FolderPath changes here; nothing is stored until SaveCommand runs. A missing folder
    /// makes InitialDirectory null, so the dialog opens at its own default location.
    /// </summary>
    private void ChooseFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Selecionar pasta dos backups",
            Multiselect = false,
            InitialDirectory = Directory.Exists(FolderPath) ? FolderPath : null
        };

        if (dialog.ShowDialog() == true)
        {
            FolderPath = dialog.FolderName;
        }
    }

    private void OpenFolder()
    {
        try
        {
            // When the typed folder does not exist, the service's default folder is used instead
            // and created if needed. The shell then opens that directory, which is why
            // UseShellExecute is required.
            string path = Directory.Exists(FolderPath) ? FolderPath : backupService.DefaultFolder;
            Directory.CreateDirectory(path);

            Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = true
            });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // Win32Exception is caught as well, because it is what Process.Start throws when the
            // shell cannot open the path. A later successful open does not reset HasError.
            HasError = true;
            StatusMessage = "Não foi possível abrir a pasta: " + exception.Message;
        }
    }

    /// <summary>
    /// Positive integers in invariant format are accepted: "12" gives 12, while "0", "-3" or
    /// "1,000" all give the fallback.
    /// </summary>
    private static int ParseInt(string value, int fallback)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) && parsed > 0
            ? parsed
            : fallback;
    }

    /// <summary>
    /// Uses binary steps of 1024: 1023 gives "1023 bytes", 1536 gives "1.50 KB", and 1,572,864
    /// gives "1.50 MB". The decimal separator comes from the current culture.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        return bytes switch
        {
            >= 1024L * 1024L * 1024L => $"{bytes / 1024.0 / 1024.0 / 1024.0:0.00} GB",
            >= 1024L * 1024L => $"{bytes / 1024.0 / 1024.0:0.00} MB",
            >= 1024L => $"{bytes / 1024.0:0.00} KB",
            _ => $"{bytes} bytes"
        };
    }
}
