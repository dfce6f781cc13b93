/*
 * Hosts a SupplierEditorViewModel in a modal window and loads the editor once the window is shown.
 * It closes with true when the editor raises Saved, closes plainly on CloseRequested, and asks
 * before discarding on Cancel. OnClosed removes the handlers so the view model holds no reference
 * to the closed window.
 */
using Norvato.Gestor.ViewModels;
using System.Windows;

namespace Norvato.Gestor.Views;

/// <summary>
/// Supplier editor window, as CustomerEditorWindow is for customers.
/// </summary>
public partial class SupplierEditorWindow : Window
{
    private readonly SupplierEditorViewModel viewModel;

    public SupplierEditorWindow(SupplierEditorViewModel editorViewModel)
    {
        InitializeComponent();
        viewModel = editorViewModel;
        DataContext = editorViewModel;
        editorViewModel.Saved += EditorOnSaved;
        editorViewModel.CloseRequested += EditorOnCloseRequested;
        Loaded += async (_, _) => await editorViewModel.LoadAsync();
    }

    private void EditorOnSaved(object? sender, SupplierEditorResult result) => DialogResult = true;

    private void EditorOnCloseRequested(object? sender, EventArgs e) => Close();

    private void CancelButtonOnClick(object sender, RoutedEventArgs e)
    {
        // Discarding is confirmed only when a legal name has been typed.
        if (!string.IsNullOrWhiteSpace(viewModel.LegalName)
            && !ConfirmWindow.Ask(this, "Descartar alterações?", "As informações digitadas neste fornecedor serão perdidas.", "Descartar"))
        {
            return;
        }

        // Setting DialogResult closes the dialog and makes ShowDialog return false.
        DialogResult = false;
    }

    protected override void OnClosed(EventArgs e)
    {
        viewModel.Saved -= EditorOnSaved;
        viewModel.CloseRequested -= EditorOnCloseRequested;
        base.OnClosed(e);
    }
}
