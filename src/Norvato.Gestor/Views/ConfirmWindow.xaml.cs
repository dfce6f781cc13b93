/*
 * Modal yes/no dialog with a settable title, message and confirm-button text. Ask builds the
 * dialog, shows it and returns true only when the confirm button set DialogResult.
 */
using System.Windows;

namespace Norvato.Gestor.Views;

public partial class ConfirmWindow : Window
{
    public ConfirmWindow()
    {
        InitializeComponent();
    }

    public ConfirmWindow(string title, string message, string confirmText = "Confirmar")
        : this()
    {
        TitleText.Text = title;
        MessageText.Text = message;
        ConfirmButton.Content = confirmText;
    }

    public static bool Ask(Window? owner, string title, string message, string confirmText = "Confirmar")
    {
        var dialog = new ConfirmWindow(title, message, confirmText);
        // The owner is assigned only when one is given and differs from the current one.
        if (owner != null && dialog.Owner != owner)
            dialog.Owner = owner;

        // ShowDialog returns a nullable bool; only true counts as confirmed, so closing the window
        // any other way means no.
        return dialog.ShowDialog() == true;
    }

    private void ConfirmButtonOnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void CancelButtonOnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
