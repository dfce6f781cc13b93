/*
 * Hosts the backup restore dialog around a RestoreBackupViewModel for the chosen backup.
 * Validation starts once the window has loaded, and a restart request from the view model closes
 * the dialog with a DialogResult of true.
 */
using System.Windows;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;
using Norvato.Gestor.ViewModels;

namespace Norvato.Gestor.Views;

public partial class RestoreBackupWindow : Window
{
    private readonly RestoreBackupViewModel viewModel;

    public RestoreBackupWindow(
        BackupService backupService,
        BackupFile selectedBackup)
    {
        InitializeComponent();

        viewModel = new RestoreBackupViewModel(
            backupService,
            selectedBackup);

        viewModel.RestartRequested += (_, _) =>
        {
            DialogResult = true;
        };

        DataContext = viewModel;

        Loaded += async (_, _) =>
        {
            await viewModel.ValidateAsync();
        };
    }
}
