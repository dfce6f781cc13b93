/*
 * Connects the supplier list to its SupplierViewModel: whenever the DataContext changes, the
 * handlers for the model's editor, delete and print requests move from the old model to the new
 * one, so only the current model can open windows from here. Each handler shows a modal window
 * owned by the window that holds this control. It calls the model back only after the user
 * accepts: it reloads after a saved edit, deletes after a confirmation, or generates a report and
 * then shows either the report or the model's message.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Norvato.Gestor.Models;
using Norvato.Gestor.ViewModels;

namespace Norvato.Gestor.Views;

/// <summary>
/// Supplier list. Opens the editor, the delete confirmation and the print choice that the view
/// model asks for, then calls back into it.
/// </summary>
public partial class SuppliersView : UserControl
{
    /// <summary>
    /// The model whose events are subscribed now. It is kept so the handlers can be removed on the
    /// next DataContext change, and it is null while the DataContext is not a SupplierViewModel.
    /// </summary>
    private SupplierViewModel? viewModel;

    public SuppliersView()
    {
        InitializeComponent();
        DataContextChanged += SuppliersViewOnDataContextChanged;
    }

    private void SuppliersViewOnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribing first stops a replaced model from keeping this view alive through its
        // events. It also stops the handlers from being added twice if the same model is set
        // again.
        if (viewModel is not null)
        {
            viewModel.EditorRequested -= OpenEditor;
            viewModel.DeleteRequested -= ConfirmDelete;
            viewModel.PrintRequested -= OpenPrint;
        }

        // Any other DataContext type gives null, which leaves the view subscribed to nothing.
        viewModel = e.NewValue as SupplierViewModel;
        if (viewModel is not null)
        {
            viewModel.EditorRequested += OpenEditor;
            viewModel.DeleteRequested += ConfirmDelete;
            viewModel.PrintRequested += OpenPrint;
        }
    }

    private async void OpenEditor(object? sender, SupplierEditorRequest request)
    {
        if (viewModel is null)
        {
            return;
        }

        var window = new SupplierEditorWindow(viewModel.CreateEditor(request.Id)) { Owner = Window.GetWindow(this) };
        // ShowDialog returns true only when the editor sets DialogResult to true. Cancelling or
        // closing leaves the list as it is.
        if (window.ShowDialog() == true)
        {
            await viewModel.LoadAsync();
        }
    }

    private async void ConfirmDelete(object? sender, SupplierDeleteRequest request)
    {
        if (viewModel is not null && ConfirmWindow.Ask(Window.GetWindow(this), "Excluir fornecedor?", $"O fornecedor {request.DisplayName} será excluído.", "Excluir"))
        {
            await viewModel.DeleteSupplierAsync(request.Id);
        }
    }

    private async void OpenPrint(object? sender, EventArgs e)
    {
        if (viewModel is null)
        {
            return;
        }

        var owner = Window.GetWindow(this);
        var selected = viewModel.SelectedSupplier;
        // The trade name is preferred, and a blank or whitespace trade name falls back to the
        // legal name. With no selection the name is null.
        var displayName = selected is null ? null : string.IsNullOrWhiteSpace(selected.TradeName) ? selected.LegalName : selected.TradeName;
        var window = new SupplierPrintWindow(selected?.Id, displayName, viewModel.SearchText) { Owner = owner };
        // Nothing happens unless the dialog was accepted and left a SupplierPrintSelection.
        if (window.ShowDialog() != true || window.Selection is not SupplierPrintSelection selection)
        {
            return;
        }

        try
        {
            var result = await viewModel.GeneratePrintAsync(selection);
            // A failed result, or a successful one with no data, shows its message instead of a
            // report.
            if (result.Succeeded && result.Data is not null)
            {
                new ReportWindow(result.Data, viewModel.CanPrintDocuments, viewModel.CanGeneratePdf) { Owner = owner }.ShowDialog();
                return;
            }

            MessageBox.Show(owner, result.Message, "Imprimir", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception)
        {
            // Any exception from generating the print becomes a generic warning. Otherwise, in an
            // async void handler, it would be raised on the dispatcher.
            MessageBox.Show(owner, "Não foi possível gerar a impressão.", "Imprimir", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void RowOnMouseDoubleClick(object sender, MouseButtonEventArgs e) => viewModel?.RequestEdit();
}
