/*
 * Lets the user choose a customer print: the selected customer's sheet, or a list of active,
 * inactive or all customers. Each option carries a code and a status filter. The window preselects
 * an option based on whether a customer is selected, and describes how the current search limits
 * the output. Confirming checks that the sheet has a customer and fills Selection; cancelling
 * leaves Selection null.
 */
using Norvato.Gestor.Models;
using System.Windows;
using System.Windows.Controls;

namespace Norvato.Gestor.Views;

/// <summary>
/// Opção de impressão de clientes mostrada na janela de seleção.
/// </summary>
public sealed class CustomerPrintOption
{
    public CustomerPrintOption(string code, string label, string description, bool requiresSelection, string status)
    {
        Code = code;
        Label = label;
        Description = description;
        RequiresSelection = requiresSelection;
        Status = status;
    }

    public string Code { get; }

    public string Label { get; }

    public string Description { get; }

    public bool RequiresSelection { get; }

    public string Status { get; }

    /// <summary>
    /// Adds a note to the description for options that can't run without a selected customer.
    /// </summary>
    public string Detail
        => RequiresSelection
            ? Description + " Precisa de um cliente selecionado na lista."
            : Description;

    /// <summary>
    /// The list shows Label when it has no item template.
    /// </summary>
    public override string ToString() => Label;
}

public partial class CustomerPrintWindow : Window
{
    public CustomerPrintWindow(Guid? selectedCustomerId, string? displayName, string? searchText)
    {
        InitializeComponent();

        TitleText.Text = string.IsNullOrWhiteSpace(displayName)
            ? "Imprimir clientes"
            : "Imprimir - " + displayName;

        // The three list options share the code CUSTOMERS and differ only by Status; only the
        // sheet needs a selected customer.
        var options = new List<CustomerPrintOption>
        {
            new CustomerPrintOption("CUSTOMER_SHEET", "Ficha do cliente", "Dados completos do cliente selecionado na lista.", true, "ALL"),
            new CustomerPrintOption("CUSTOMERS", "Lista de clientes ativos", "Somente clientes na situação ativa.", false, "ACTIVE"),
            new CustomerPrintOption("CUSTOMERS", "Lista de clientes inativos", "Somente clientes na situação inativa.", false, "INACTIVE"),
            new CustomerPrintOption("CUSTOMERS", "Lista de todos os clientes", "Ativos e inativos, como estão no sistema.", false, "ALL")
        };

        OptionList.ItemsSource = options;
        // With a customer selected, the sheet (index 0) is preselected; otherwise the
        // active-customers list (index 1) is.
        OptionList.SelectedIndex = selectedCustomerId.HasValue ? 0 : 1;

        // The search text only changes this description; it isn't passed into Selection.
        ScopeText.Text = string.IsNullOrWhiteSpace(searchText)
            ? "Serão impressos todos os clientes cadastrados."
            : "Será respeitada a busca atual: \"" + searchText.Trim() + "\".";

        SelectedId = selectedCustomerId;
    }

    public Guid? SelectedId { get; }

    public CustomerPrintSelection? Selection { get; private set; }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        if (OptionList.SelectedItem is not CustomerPrintOption option)
        {
            return;
        }

        // Keeps the dialog open when the sheet is chosen with no customer selected.
        if (option.RequiresSelection && SelectedId == null)
        {
            MessageBox.Show(this, "Selecione um cliente na lista antes de imprimir a ficha.", "Imprimir", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Selection = new CustomerPrintSelection
        {
            CustomerId = option.RequiresSelection ? SelectedId : null,
            Status = option.Status
        };
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // Cleared so a caller that reads Selection after cancelling gets null.
        Selection = null;
        DialogResult = false;
    }
}
