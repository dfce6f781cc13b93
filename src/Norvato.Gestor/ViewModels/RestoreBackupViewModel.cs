/*
 * Drives an eight-step restore wizard for one chosen backup, rewriting each step's state and
 * detail text as the work proceeds. The backup service validates the file first, and a completed
 * file check plus an explicit confirmation enables restoring. Restoring asks the service for a
 * safety copy of the current database and schedules the swap for the next start, after which only
 * a restart remains. IsBusy, Confirmed and Restored feed the commands' can-execute checks, so
 * their setters re-query them.
 */
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

public sealed class RestoreBackupViewModel : ViewModelBase
{
    private readonly BackupService backupService;
    private bool confirmed;
    private bool isBusy;
    private bool restored;
    private bool hasError;
    private string statusMessage = string.Empty;
    private string selectedBackupText = string.Empty;

    public RestoreBackupViewModel(BackupService backupService, BackupFile selectedBackup)
    {
        this.backupService = backupService;
        SelectedBackup = selectedBackup;

        // Steps is addressed by index throughout: [1] file check, [2] date, [3] confirmation, [4]
        // safety copy, [5] scheduling, [6] start-up validation, [7] restart, so this order must be
        // kept. Step 1 starts completed because the backup is already chosen.
        Steps = new System.Collections.ObjectModel.ObservableCollection<RestoreStepItem>
        {
            new(1, "Selecionar backup", "Backup escolhido para a restauração.", "Concluído", selectedBackup.FileName),
            new(2, "Validar arquivo", "Confere a integridade do arquivo e do banco contido nele.", "Pendente", "Aguardando validação."),
            new(3, "Mostrar data", "Informa quando o backup foi criado e por qual versão.", "Pendente", "Aguardando validação."),
            new(4, "Confirmar", "Confirmação explícita de que o banco atual será substituído.", "Pendente", "Marque a confirmação para habilitar a restauração."),
            new(5, "Fazer backup do banco atual", "Cria uma cópia de segurança antes de qualquer alteração.", "Pendente", "Executado automaticamente antes da restauração."),
            new(6, "Agendar a restauração", "Registra a troca do banco para o próximo início do aplicativo.", "Pendente", "Executado após a confirmação."),
            new(7, "Validar", "Confere a integridade do banco restaurado ao iniciar o aplicativo.", "Pendente", "Executado na próxima abertura do aplicativo."),
            new(8, "Reiniciar", "Reabre o aplicativo para aplicar o banco restaurado.", "Pendente", "Disponível após o agendamento.")
        };

        ValidateCommand = new AsyncRelayCommand(ValidateAsync, () => !IsBusy);
        // Restore also needs CanRestore, and restart opens only once Restored is true.
        RestoreCommand = new AsyncRelayCommand(RestoreAsync, () => !IsBusy && CanRestore);
        ConfirmCommand = new RelayCommand(_ => Confirmed = true, _ => !IsBusy);
        RestartCommand = new RelayCommand(_ => RestartRequested?.Invoke(this, EventArgs.Empty), _ => Restored);
    }

    public override string Title => "Restauração de backup";

    public System.Collections.ObjectModel.ObservableCollection<RestoreStepItem> Steps { get; }

    public AsyncRelayCommand ValidateCommand { get; }

    public AsyncRelayCommand RestoreCommand { get; }

    public RelayCommand ConfirmCommand { get; }

    public RelayCommand RestartCommand { get; }

    public event EventHandler? RestartRequested;

    public BackupFile SelectedBackup { get; }

    public string SelectedBackupText => selectedBackupText;

    /// <summary>
    /// The file-check state is compared as literal text, so only a successful validation enables
    /// restoring, and a finished restore disables it again.
    /// </summary>
    public bool CanRestore => Steps[1].State == "Concluído" && Confirmed && !Restored;

    public bool Confirmed
    {
        get => confirmed;
        set
        {
            // A true value marks the confirmation step complete; a false value leaves that step's
            // text unchanged and only withdraws CanRestore.
            if (SetProperty(ref confirmed, value))
            {
                OnPropertyChanged(nameof(CanRestore));
                if (value)
                {
                    Steps[3].State = "Concluído";
                    Steps[3].Detail = "Confirmação registrada.";
                }

                RestoreCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool Restored
    {
        get => restored;
        private set
        {
            // Once true, CanRestore turns off and the restart command becomes available.
            if (SetProperty(ref restored, value))
            {
                OnPropertyChanged(nameof(CanRestore));
                RestartCommand.RaiseCanExecuteChanged();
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
                ValidateCommand.RaiseCanExecuteChanged();
                RestoreCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(CanRestore));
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

    /// <summary>
    /// On an invalid result both the file and date steps fail with the service message and the
    /// method returns early; on success the integrity result and the backup's creation details fill
    /// those two steps.
    /// </summary>
    public async Task ValidateAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;
        Steps[1].State = "Em andamento";
        Steps[1].Detail = "Validando arquivo...";

        try
        {
            var validation = await backupService.ValidateAsync(SelectedBackup);
            if (!validation.IsValid)
            {
                Steps[1].State = "Falhou";
                Steps[1].Detail = validation.Message;
                Steps[2].State = "Falhou";
                Steps[2].Detail = "Data não disponível.";
                HasError = true;
                StatusMessage = validation.Message;
                return;
            }

            Steps[1].State = "Concluído";
            Steps[1].Detail = $"Integridade do banco: {validation.IntegrityCheck}.";
            Steps[2].State = "Concluído";
            Steps[2].Detail = $"Criado em {validation.CreatedAtLocal:dd/MM/yyyy HH:mm:ss} • versão {validation.AppVersion} • esquema v{validation.SchemaVersion} • {FormatSize(validation.DatabaseSizeBytes)}.";
            // Built from the date step's detail, so it must follow that assignment; the backing
            // field has no setter, hence the explicit notification.
            selectedBackupText = $"{SelectedBackup.FileName} • {Steps[2].Detail}";
            OnPropertyChanged(nameof(SelectedBackupText));
            StatusMessage = "Backup validado. Confirme para habilitar a restauração.";
        }
        finally
        {
            // Runs on the early return too, so busy always clears; re-announcing CanRestore lets a
            // freshly completed file check enable the restore button.
            IsBusy = false;
            RestoreCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(CanRestore));
        }
    }

    /// <summary>
    /// Hands the whole restore to the service in one call. A present SafetyBackupFileName means the
    /// safety copy was made even if the restore failed, so Steps[4] then shows completed while the
    /// later steps fail.
    /// </summary>
    public async Task RestoreAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;
        Steps[4].State = "Em andamento";
        Steps[4].Detail = "Criando backup de segurança do banco atual...";
        Steps[5].State = "Em andamento";
        Steps[6].State = "Em andamento";

        try
        {
            var result = await backupService.RestoreAsync(SelectedBackup);
            if (!result.Succeeded)
            {
                Steps[4].State = string.IsNullOrEmpty(result.SafetyBackupFileName) ? "Falhou" : "Concluído";
                Steps[4].Detail = string.IsNullOrEmpty(result.SafetyBackupFileName)
                    ? result.Message
                    : $"Backup de segurança criado: {result.SafetyBackupFileName}.";
                Steps[5].State = "Falhou";
                Steps[5].Detail = result.Message;
                Steps[6].State = "Falhou";
                Steps[6].Detail = "A restauração não foi concluída.";
                Steps[7].State = "Falhou";
                Steps[7].Detail = "Validação não realizada.";
                HasError = true;
                StatusMessage = result.Message;
                return;
            }

            // The swap is only scheduled here; the restart step is marked complete to prompt a
            // restart, and Restored then enables the restart command.
            Steps[4].State = "Concluído";
            Steps[4].Detail = $"Backup de segurança criado: {result.SafetyBackupFileName}.";
            Steps[5].State = "Concluído";
            Steps[5].Detail = $"Restauração de {result.RestoredFileName} agendada para o próximo início.";
            Steps[6].State = "Pendente";
            Steps[6].Detail = "Aguardando a próxima abertura do aplicativo.";
            Steps[7].State = "Pendente";
            Steps[7].Detail = "A validação acontece durante a próxima abertura.";
            Steps[7].State = "Concluído";
            Steps[7].Detail = "Reinicie o aplicativo para aplicar a restauração.";
            StatusMessage = result.Message;
            Restored = true;
        }
        finally
        {
            IsBusy = false;
            RestoreCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Uses the largest binary unit reached, with two decimals: 1,572,864 bytes passes 1,048,576
    /// and prints 1.50 MB; anything under 1,024 stays whole, e.g. 800 bytes.
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        >= 1_073_741_824 => $"{bytes / 1_073_741_824d:0.00} GB",
        >= 1_048_576 => $"{bytes / 1_048_576d:0.00} MB",
        >= 1_024 => $"{bytes / 1_024d:0.00} KB",
        _ => $"{bytes} bytes"
    };
}
