using System.ComponentModel;
using System.Windows;
using Norvato.Gestor.ViewModels;

namespace Norvato.Gestor.Views;

/// <summary>
/// The sign-in dialog. ShowDialog returns true once LoginSucceeded was raised; the session is then
/// in ViewModel.Session.
/// </summary>
public partial class LoginWindow : Window
{
    public LoginWindow(LoginViewModel viewModel)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
        viewModel.LoginSucceeded += _ => DialogResult = true;
        // The view model clears the password after every attempt; a PasswordBox cannot be bound,
        // so it is cleared here.
        viewModel.PropertyChanged += ViewModelOnPropertyChanged;
        Loaded += async (_, _) =>
        {
            await viewModel.InitializeAsync();
            if (string.IsNullOrEmpty(viewModel.Username)) UsernameBox.Focus();
            else PasswordBox.Focus();
        };
        Closed += (_, _) => viewModel.PropertyChanged -= ViewModelOnPropertyChanged;
    }

    public LoginViewModel ViewModel { get; }

    private void PasswordBoxOnPasswordChanged(object sender, RoutedEventArgs e) =>
        ViewModel.Password = PasswordBox.Password;

    private void ViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LoginViewModel.Password) && ViewModel.Password.Length == 0 && PasswordBox.Password.Length > 0)
            PasswordBox.Clear();
    }
}
