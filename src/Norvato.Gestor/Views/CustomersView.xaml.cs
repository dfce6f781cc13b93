/*
 * Connects the customer list to the CustomerViewModel set as DataContext through three events the
 * view model raises: edit, delete and print requests. Each handler opens a modal window owned by
 * the host window. When the user confirms, the handler calls back into the view model to reload,
 * delete or generate the print.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Norvato.Gestor.Models;
using Norvato.Gestor.ViewModels;

namespace Norvato.Gestor.Views;

/// <summary>
/// Customer list. Opens the editor, the delete confirmation and the print choice that the view
/// model asks for, then calls back into it.
/// </summary>
public partial class CustomersView : UserControl
{
    private CustomerViewModel? viewModel;

    public CustomersView()
    {
        InitializeComponent();
        DataContextChanged += CustomersViewOnDataContextChanged;
    }

    /// <summary>
    /// Unhooking the previous view model first stops a replaced one from opening dialogs here. A
    /// DataContext that is not a CustomerViewModel leaves the view with no handlers.
    /// </summary>
    private void CustomersViewOnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (viewModel is not null)
        {
            viewModel.EditorRequested -= OpenEditor;
            viewModel.DeleteRequested -= ConfirmDelete;
            viewModel.PrintRequested -= OpenPrint;
        }

        viewModel = e.NewValue as CustomerViewModel;
        if (viewModel is not null)
        {
            viewModel.EditorRequested += OpenEditor;
            viewModel.DeleteRequested += ConfirmDelete;
            viewModel.PrintRequested += OpenPrint;
        }
    }

    private async void OpenEditor(object? sender, CustomerEditorRequest request)
    {
        if (viewModel is null)
        {
            return;
        }

        // The editor view model is created by the list view model for the requested id. The list
        // reloads only when the dialog returns true, so a cancelled edit causes no reload.
        var window = new CustomerEditorWindow(viewModel.CreateEditor(request.Id)) { Owner = Window.GetWindow(this) };
        if (window.ShowDialog() == true)
        {
            await viewModel.LoadAsync();
        }
    }

    private async void ConfirmDelete(object? sender, CustomerDeleteRequest request)
    {
        if (viewModel is not null && ConfirmWindow.Ask(Window.GetWindow(this), "Excluir cliente?", $"O cliente {request.DisplayName} será excluído.", "Excluir"))
        {
            await viewModel.DeleteCustomerAsync(request.Id);
        }
    }

    private async void OpenPrint(object? sender, EventArgs e)
    {
        if (viewModel is null)
        {
            return;
        }

        var owner = Window.GetWindow(this);
        var selected = viewModel.SelectedCustomer;
        // The print window gets the trade name, or Name when the trade name is blank. With no
        // selection, both id and name are null.
        var displayName = selected is null ? null : string.IsNullOrWhiteSpace(selected.TradeName) ? selected.Name : selected.TradeName;
        var window = new CustomerPrintWindow(selected?.Id, displayName, viewModel.SearchText) { Owner = owner };
        // A cancelled dialog or a missing Selection ends here, without asking the view model for
        // anything.
        if (window.ShowDialog() != true || window.Selection is not CustomerPrintSelection selection)
        {
            return;
        }

        try
        {
            var result = await viewModel.GeneratePrintAsync(selection);
            // A successful result that carries no data is handled like a failure, and its message
            // is shown instead of a report.
            if (result.Succeeded && result.Data is not null)
            {
                new ReportWindow(result.Data, viewModel.CanPrintDocuments, viewModel.CanGeneratePdf) { Owner = owner }.ShowDialog();
                return;
            }

            MessageBox.Show(owner, result.Message, "Imprimir", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception)
        {
            // Any exception from generating the print becomes a generic warning, because in this
            // async void handler it would otherwise escape to the dispatcher.
            MessageBox.Show(owner, "Não foi possível gerar a impressão.", "Imprimir", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void RowOnMouseDoubleClick(object sender, MouseButtonEventArgs e) => viewModel?.RequestEdit();
}
