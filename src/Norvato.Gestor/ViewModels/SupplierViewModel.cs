/*
 * Backs a supplier list screen. It loads suppliers from the supplier service, filtered by the
 * search text and the include-inactive flag, and keeps a selection across reloads. Its commands
 * are gated by permission flags fixed at construction and by the busy flag. Edit, delete and print
 * commands do no work here: they raise events, and subscribers call back into CreateEditor,
 * DeleteSupplierAsync or GeneratePrintAsync. Each async operation wraps its work in IsBusy, and
 * StatusMessage with HasError reports the last outcome.
 */
using System.Collections.ObjectModel;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

public sealed class SupplierViewModel : ViewModelBase
{
    private readonly SupplierService supplierService;
    private readonly CnpjLookupService cnpjLookupService;
    private readonly CepLookupService cepLookupService;
    private readonly ReportService reportService;
    private SupplierListItem? selectedSupplier;
    private string searchText = string.Empty;
    private bool includeInactive;
    private bool isBusy;
    private string statusMessage = string.Empty;
    private bool hasError;

    public SupplierViewModel(SupplierService supplierService, CnpjLookupService cnpjLookupService, CepLookupService cepLookupService,
        ReportService reportService, bool canEdit, bool canViewReports, bool canPrintDocuments, bool canGeneratePdf)
    {
        this.supplierService = supplierService;
        this.cnpjLookupService = cnpjLookupService;
        this.cepLookupService = cepLookupService;
        this.reportService = reportService;
        CanEdit = canEdit;
        CanPrint = canViewReports;
        CanPrintDocuments = canPrintDocuments;
        CanGeneratePdf = canGeneratePdf;
        // Refresh and Search run the same LoadAsync, so a search is simply a reload with the
        // current SearchText and IncludeInactive values.
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        SearchCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        NewCommand = new RelayCommand(_ => RequestEditor(null), _ => CanEdit);
        EditCommand = new RelayCommand(_ => RequestEditor(SelectedSupplier?.Id), _ => CanEdit && SelectedSupplier is not null);
        DeleteCommand = new RelayCommand(_ => RequestDelete(), _ => CanEdit && SelectedSupplier is not null);
        ToggleActiveCommand = new AsyncRelayCommand(ToggleActiveAsync, () => CanEdit && !IsBusy && SelectedSupplier is not null);
        // Print only raises PrintRequested; the report itself is produced later by
        // GeneratePrintAsync with the selection the subscriber supplies.
        PrintCommand = new RelayCommand(_ => PrintRequested?.Invoke(this, EventArgs.Empty), _ => CanPrint && !IsBusy);
    }

    public event EventHandler<SupplierEditorRequest>? EditorRequested;
    public event EventHandler<SupplierDeleteRequest>? DeleteRequested;
    public event EventHandler? PrintRequested;

    public override string Title => "Fornecedores";
    public bool CanEdit { get; }
    public bool CanPrint { get; }
    public bool CanPrintDocuments { get; }
    public bool CanGeneratePdf { get; }
    public ObservableCollection<SupplierListItem> Suppliers { get; } = [];
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand SearchCommand { get; }
    public RelayCommand NewCommand { get; }
    public RelayCommand EditCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public AsyncRelayCommand ToggleActiveCommand { get; }
    public RelayCommand PrintCommand { get; }

    public SupplierListItem? SelectedSupplier
    {
        get => selectedSupplier;
        set
        {
            // Only an actual change requeries the commands whose CanExecute reads
            // SelectedSupplier, so the bound buttons enable or disable with the selection.
            if (SetProperty(ref selectedSupplier, value))
            {
                EditCommand.RaiseCanExecuteChanged();
                DeleteCommand.RaiseCanExecuteChanged();
                ToggleActiveCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string SearchText { get => searchText; set => SetProperty(ref searchText, value); }
    public bool IncludeInactive { get => includeInactive; set => SetProperty(ref includeInactive, value); }

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            // When the flag flips, these commands are asked to re-evaluate CanExecute, so the
            // bound buttons follow the busy state.
            if (SetProperty(ref isBusy, value))
            {
                RefreshCommand.RaiseCanExecuteChanged();
                SearchCommand.RaiseCanExecuteChanged();
                DeleteCommand.RaiseCanExecuteChanged();
                ToggleActiveCommand.RaiseCanExecuteChanged();
                PrintCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set
        {
            if (SetProperty(ref statusMessage, value))
            {
                // HasStatus is computed from statusMessage and has no setter, so its change must
                // be raised here by hand.
                OnPropertyChanged(nameof(HasStatus));
            }
        }
    }

    public bool HasStatus => !string.IsNullOrWhiteSpace(statusMessage);
    public bool HasError { get => hasError; private set => SetProperty(ref hasError, value); }
    /// <summary>
    /// Nothing raises a change for this automatically; LoadAsync raises it after refilling
    /// Suppliers.
    /// </summary>
    public bool IsEmpty => Suppliers.Count == 0;

    public async Task LoadAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;
        try
        {
            // The fetch is awaited before the list is cleared, so if it throws, the previous rows
            // stay on screen.
            var suppliers = await supplierService.GetAsync(SearchText, IncludeInactive);
            // The Id is captured before the list is refilled, so the same supplier can be matched
            // among the new items by Id rather than by reference.
            var selectedId = SelectedSupplier?.Id;
            Suppliers.Clear();
            foreach (var supplier in suppliers)
            {
                Suppliers.Add(supplier);
            }

            // If the previously selected Id is still in the results, it is reselected; if it was
            // deleted or filtered out, the first row is taken; an empty result leaves the
            // selection null.
            SelectedSupplier = selectedId is null ? Suppliers.FirstOrDefault() : Suppliers.FirstOrDefault(item => item.Id == selectedId) ?? Suppliers.FirstOrDefault();
            OnPropertyChanged(nameof(IsEmpty));
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar os fornecedores.";
        }
        finally
        {
            // When LoadAsync is called from DeleteSupplierAsync or ToggleActiveAsync, this clears
            // the busy flag before the caller sets its message; the caller's own finally then sets
            // it false again.
            IsBusy = false;
        }
    }

    public void RequestEdit() => RequestEditor(SelectedSupplier?.Id);
    public SupplierEditorViewModel CreateEditor(Guid? id) => new(supplierService, cnpjLookupService, cepLookupService, CanEdit, id);
    /// <summary>
    /// A selection with a SupplierId prints that single supplier's sheet. Otherwise a SUPPLIERS
    /// report is built from the current SearchText and the status chosen in the selection.
    /// </summary>
    public Task<ReportResult> GeneratePrintAsync(SupplierPrintSelection selection, CancellationToken cancellationToken = default) => selection.SupplierId is Guid id
        ? reportService.SupplierSheetAsync(id, cancellationToken)
        : reportService.GenerateAsync(new ReportQuery
        {
            Kind = "SUPPLIERS",
            Search = SearchText,
            SupplierStatus = selection.Status
        }, cancellationToken);

    private void RequestEditor(Guid? id)
    {
        // The command already checks CanEdit, but RequestEdit reaches this method directly, so the
        // permission is checked again here.
        if (CanEdit)
        {
            EditorRequested?.Invoke(this, new SupplierEditorRequest(id));
        }
    }

    private void RequestDelete()
    {
        if (SelectedSupplier is null)
        {
            return;
        }

        // The id and both names are copied out of the selection; SupplierDeleteRequest picks the
        // name to show.
        DeleteRequested?.Invoke(this, new SupplierDeleteRequest(
            SelectedSupplier.Id,
            SelectedSupplier.TradeName,
            SelectedSupplier.LegalName));
    }

    /// <summary>
    /// Called by the DeleteRequested subscriber once it has confirmed. Exceptions from LoadAsync
    /// are caught inside LoadAsync, so this catch handles failures of DeleteAsync itself.
    /// </summary>
    public async Task DeleteSupplierAsync(Guid id)
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;
        try
        {
            var result = await supplierService.DeleteAsync(id);
            // Reloaded first, since LoadAsync clears the message.
            await LoadAsync();
            // The list is reloaded even when the deletion reports failure, and the result's own
            // message is shown either way.
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível excluir o fornecedor.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ToggleActiveAsync()
    {
        if (SelectedSupplier is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The new state is the inverse of the row's current IsActive, read from the selection
            // at the time of the call.
            var result = await supplierService.SetActiveAsync(SelectedSupplier.Id, !SelectedSupplier.IsActive);
            // The list is reloaded only on success, so after a failure the row keeps its old
            // state. It is reloaded before the message is set, since LoadAsync clears it.
            if (result.Succeeded)
            {
                await LoadAsync();
            }

            HasError = !result.Succeeded;
            StatusMessage = result.Message;
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível alterar o fornecedor.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}

public sealed class SupplierDeleteRequest
{
    public SupplierDeleteRequest(Guid id, string tradeName, string legalName)
    {
        Id = id;
        // Falls back to the legal name when the trade name is blank; for example, a trade name of
        // "  " with a legal name "Acme Ltda" gives "Acme Ltda".
        DisplayName = !string.IsNullOrWhiteSpace(tradeName) ? tradeName : legalName;
    }

    public Guid Id { get; }
    public string DisplayName { get; }
}
