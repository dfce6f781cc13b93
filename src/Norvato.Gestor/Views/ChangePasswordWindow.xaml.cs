using System.Windows;
using Norvato.Gestor.ViewModels;

namespace Norvato.Gestor.Views;

/// <summary>
/// The PIN change dialog. ShowDialog returns true once the view model raised Completed; Cancel or
/// closing gives false.
/// </summary>
public partial class ChangePasswordWindow : Window
{
    private readonly ChangePasswordViewModel viewModel;

    public ChangePasswordWindow(ChangePasswordViewModel viewModel)
    {
        InitializeComponent();
        this.viewModel = viewModel;
        DataContext = viewModel;
        viewModel.Completed += () => DialogResult = true;
        Loaded += (_, _) => CurrentPasswordBox.Focus();
    }

    // PasswordBoxes cannot be bound, so each change is copied to the view model here.
    private void PasswordBoxOnPasswordChanged(object sender, RoutedEventArgs e)
    {
        viewModel.CurrentPassword = CurrentPasswordBox.Password;
        viewModel.NewPassword = NewPasswordBox.Password;
        viewModel.Confirmation = ConfirmationBox.Password;
    }
}
