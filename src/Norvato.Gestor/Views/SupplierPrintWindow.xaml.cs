/*
 * Defines the supplier print choices and the dialog that offers them. The window lists one sheet
 * option, which needs a selected supplier, and three list options filtered by status. On confirm
 * it fills Selection and returns true, and the caller reads Selection after ShowDialog.
 */
using Norvato.Gestor.Models;
using System.Windows;

namespace Norvato.Gestor.Views;

/// <summary>
/// Supplier print option: the sheet needs a selected supplier, the lists print by Status.
/// </summary>
public sealed record SupplierPrintOption(string Label, string Description, bool RequiresSelection, string Status)
{
    public string Detail => RequiresSelection ? Description + " Precisa de um fornecedor selecionado na lista." : Description;

    /// <summary>
    /// Returns Label so the option shows its name wherever it is rendered as plain text.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// Asks what to print for suppliers, as CustomerPrintWindow does for customers.
/// </summary>
public partial class SupplierPrintWindow : Window
{
    public SupplierPrintWindow(Guid? selectedSupplierId, string? displayName, string? searchText)
    {
        InitializeComponent();
        TitleText.Text = string.IsNullOrWhiteSpace(displayName) ? "Imprimir fornecedores" : "Imprimir - " + displayName;
        OptionList.ItemsSource = new List<SupplierPrintOption>
        {
            new("Ficha do fornecedor", "Dados completos do fornecedor selecionado na lista.", true, "ALL"),
            new("Lista de fornecedores ativos", "Somente fornecedores na situação ativa.", false, "ACTIVE"),
            new("Lista de fornecedores inativos", "Somente fornecedores na situação inativa.", false, "INACTIVE"),
            new("Lista de todos os fornecedores", "Ativos e inativos, como estão no sistema.", false, "ALL")
        };
        // Index 0 is the supplier sheet and index 1 the active-supplier list, so the sheet is
        // preselected only when a supplier id was passed in.
        OptionList.SelectedIndex = selectedSupplierId.HasValue ? 0 : 1;
        ScopeText.Text = string.IsNullOrWhiteSpace(searchText)
            ? "Serão impressos todos os fornecedores cadastrados."
            : "Será respeitada a busca atual: \"" + searchText.Trim() + "\".";
        SelectedId = selectedSupplierId;
    }

    public Guid? SelectedId { get; }

    public SupplierPrintSelection? Selection { get; private set; }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        if (OptionList.SelectedItem is not SupplierPrintOption option)
        {
            return;
        }

        if (option.RequiresSelection && SelectedId is null)
        {
            MessageBox.Show(this, "Selecione um fornecedor na lista antes de imprimir a ficha.", "Imprimir", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // SupplierId is set only for the sheet. The list options send null and rely on Status,
        // while the sheet carries Status ALL.
        Selection = new SupplierPrintSelection { SupplierId = option.RequiresSelection ? SelectedId : null, Status = option.Status };
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Selection = null;
        DialogResult = false;
    }
}
