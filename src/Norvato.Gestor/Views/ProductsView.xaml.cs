/*
 * Code-behind for a products list that opens a modal sheet window whenever its view model raises
 * SheetRequested. It follows DataContextChanged and moves that subscription from the old view
 * model to the new one. Grid double-clicks walk up the visual tree to find the row's
 * ProductListItem and pass it to OpenSheetCommand.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Norvato.Gestor.Models;
using Norvato.Gestor.ViewModels;

namespace Norvato.Gestor.Views;

public partial class ProductsView
{
    /// <summary>
    /// Kept so the handler can be detached from the previous view model.
    /// </summary>
    private ProductsViewModel? viewModel;

    public ProductsView()
    {
        InitializeComponent();
        DataContextChanged += ProductsViewOnDataContextChanged;
    }

    private void ProductsViewOnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (viewModel is not null)
        {
            // Detaching first stops a replaced view model from opening sheets through this view.
            viewModel.SheetRequested -= OpenSheet;
        }

        // A DataContext that is not a ProductsViewModel yields null, leaving nothing subscribed.
        viewModel = e.NewValue as ProductsViewModel;

        if (viewModel is not null)
        {
            viewModel.SheetRequested += OpenSheet;
        }
    }

    private void OpenSheet(object? sender, ProductSheetDocument document)
    {
        var window = new ProductSheetWindow(document)
        {
            Owner = Window.GetWindow(this)
        };

        // ShowDialog blocks until the sheet closes.
        window.ShowDialog();
    }

    private void ProductGridOnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        ProductListItem? item = FindRowItem(source);

        if (item is not null && viewModel is not null)
        {
            viewModel.OpenSheetCommand.Execute(item);
            // Set only when a row item was found, so clicks on headers or empty space pass on.
            e.Handled = true;
        }
    }

    private static ProductListItem? FindRowItem(DependencyObject source)
    {
        while (source is not null)
        {
            // A text block inside a cell inherits its row's DataContext, so it matches here.
            if (source is FrameworkElement { DataContext: ProductListItem item })
            {
                return item;
            }

            source = VisualTreeHelper.GetParent(source);
        }

        return null;
    }

    private void SelectionCheckBoxOnChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ProductsViewModel vm)
        {
            return;
        }

        // The summary is recomputed only when the checkbox has a data context.
        if (sender is System.Windows.Controls.CheckBox cb && cb.DataContext is not null)
        {
            vm.RefreshSelectionSummary();
        }
    }
}
