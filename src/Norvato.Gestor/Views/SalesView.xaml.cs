/*
 * Opens a modal receipt window whenever the bound SalesViewModel raises ReceiptRequested. On each
 * DataContext change the handler is removed from the old view model and added to the new one, so
 * one request opens only one window.
 */
using System.Windows;
using System.Windows.Controls;
using Norvato.Gestor.Models;
using Norvato.Gestor.ViewModels;

namespace Norvato.Gestor.Views;

public partial class SalesView : UserControl
{
    private SalesViewModel? viewModel;

    public SalesView()
    {
        InitializeComponent();
        DataContextChanged += SalesViewOnDataContextChanged;
    }

    private void SalesViewOnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (viewModel is not null) viewModel.ReceiptRequested -= OpenReceipt;
        viewModel = e.NewValue as SalesViewModel;
        if (viewModel is not null) viewModel.ReceiptRequested += OpenReceipt;
    }

    private void OpenReceipt(object? sender, ReceiptDocumentData data)
        => new ReceiptWindow(data, viewModel?.CanPrintDocuments ?? true, viewModel?.CanGeneratePdf ?? true) { Owner = Window.GetWindow(this) }.ShowDialog();
}
