/*
 * Opens a modal receipt window whenever the PosViewModel set as DataContext raises
 * ReceiptRequested, and moves that subscription when the DataContext changes. The print and PDF
 * switches come from the view model and default to allowed when none is attached.
 */
using System.Windows;
using System.Windows.Controls;
using Norvato.Gestor.Models;
using Norvato.Gestor.ViewModels;

namespace Norvato.Gestor.Views;

public partial class PosView : UserControl
{
    private PosViewModel? viewModel;

    public PosView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (viewModel is not null) viewModel.ReceiptRequested -= OpenReceipt;
        viewModel = e.NewValue as PosViewModel;
        if (viewModel is not null) viewModel.ReceiptRequested += OpenReceipt;
    }

    private void OpenReceipt(object? sender, ReceiptDocumentData data)
        => new ReceiptWindow(data, viewModel?.CanPrintDocuments ?? true, viewModel?.CanGeneratePdf ?? true) { Owner = Window.GetWindow(this) }.ShowDialog();
}
