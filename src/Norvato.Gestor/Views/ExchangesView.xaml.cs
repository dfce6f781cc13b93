/*
 * Opens a modal receipt window whenever the ExchangesViewModel set as DataContext raises
 * ReceiptRequested, and moves that subscription when the DataContext changes. The print and PDF
 * switches come from the view model and default to allowed when none is attached.
 */
using System.Windows;
using System.Windows.Controls;
using Norvato.Gestor.Models;
using Norvato.Gestor.ViewModels;

namespace Norvato.Gestor.Views;

public partial class ExchangesView : UserControl
{
    private ExchangesViewModel? viewModel;

    public ExchangesView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (viewModel is not null) viewModel.ReceiptRequested -= OpenReceipt;
        viewModel = e.NewValue as ExchangesViewModel;
        if (viewModel is not null) viewModel.ReceiptRequested += OpenReceipt;
    }

    private void OpenReceipt(object? sender, ReceiptDocumentData data)
        => new ReceiptWindow(data, viewModel?.CanPrintDocuments ?? true, viewModel?.CanGeneratePdf ?? true) { Owner = Window.GetWindow(this) }.ShowDialog();
}
