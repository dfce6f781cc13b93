/*
 * Lists sales filtered by free text and status, shows the selected sale's items and payments, and
 * offers resume, cancel and receipt actions on it. Selecting a sale starts a details load, and a
 * counter makes sure only the newest of several overlapping loads fills the lists. Every
 * successful reload selects the first sale, which in turn reloads its details. Status codes are
 * compared as literal strings such as SUSPENDED and COMPLETED, and CanViewDocuments gates the
 * receipt command.
 */
using System.Collections.ObjectModel;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

public sealed class SalesViewModel : ViewModelBase
{
    private readonly SaleService saleService;
    private readonly ReceiptService receiptService;
    /// <summary>
    /// Receives the sale id and reports success as a bool; how the sale is resumed is left to the
    /// caller.
    /// </summary>
    private readonly Func<Guid, Task<bool>> resumeHandler;
    private SaleListItem? selectedSale;
    private bool isBusy;
    private bool hasError;
    private string searchText = string.Empty;
    private string statusFilter = "ALL";
    private string statusMessage = string.Empty;
    /// <summary>
    /// Counts the details loads started; each load keeps its own number to tell whether it is still
    /// the newest.
    /// </summary>
    private int detailsLoad;

    public SalesViewModel(
        SaleService saleService,
        ReceiptService receiptService,
        Func<Guid, Task<bool>> resumeHandler,
        bool canView,
        bool canViewDocuments,
        bool canPrintDocuments,
        bool canGeneratePdf)
    {
        this.saleService = saleService;
        this.receiptService = receiptService;
        this.resumeHandler = resumeHandler;
        CanView = canView;
        CanViewDocuments = canViewDocuments;
        CanPrintDocuments = canPrintDocuments;
        CanGeneratePdf = canGeneratePdf;

        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        // Resume and cancel apply only to suspended sales; the receipt applies only to completed
        // ones, and only with document-view permission.
        ResumeCommand = new AsyncRelayCommand(ResumeAsync, () => !IsBusy && SelectedSale is not null && SelectedSale.Status == "SUSPENDED");
        CancelCommand = new AsyncRelayCommand(CancelAsync, () => !IsBusy && SelectedSale is not null && SelectedSale.Status == "SUSPENDED");
        ShowReceiptCommand = new AsyncRelayCommand(ShowReceiptAsync, () => CanViewDocuments && !IsBusy && SelectedSale is not null && SelectedSale.Status == "COMPLETED");
    }

    public event EventHandler<ReceiptDocumentData>? ReceiptRequested;

    public override string Title => "Vendas";

    public bool CanView { get; }

    public bool CanViewDocuments { get; }

    public bool CanPrintDocuments { get; }

    public bool CanGeneratePdf { get; }

    public ObservableCollection<SaleListItem> Sales { get; } = [];

    public ObservableCollection<SaleItem> DetailsItems { get; } = [];

    public ObservableCollection<SalePayment> DetailsPayments { get; } = [];

    public IReadOnlyList<SaleStatusOption> StatusOptions { get; } =
    [
        new("ALL", "Todas"),
        new("COMPLETED", "Concluídas"),
        new("SUSPENDED", "Suspensas"),
        new("CANCELLED", "Canceladas")
    ];

    public AsyncRelayCommand RefreshCommand { get; }

    public AsyncRelayCommand ResumeCommand { get; }

    public AsyncRelayCommand CancelCommand { get; }

    public AsyncRelayCommand ShowReceiptCommand { get; }

    public SaleListItem? SelectedSale
    {
        get => selectedSale;
        set
        {
            // Each real selection change re-queries the three selection-dependent commands before
            // starting the details load.
            if (SetProperty(ref selectedSale, value))
            {
                ResumeCommand.RaiseCanExecuteChanged();

                CancelCommand.RaiseCanExecuteChanged();
                ShowReceiptCommand.RaiseCanExecuteChanged();
                // Fire-and-forget: a quicker change of selection stops the earlier details load.
                _ = LoadDetailsAsync(value?.Id);
            }
        }
    }

    public string SearchText
    {
        get => searchText;
        set => SetProperty(ref searchText, value);
    }

    public SaleStatusOption? SelectedStatusOption
    {
        // The option is derived from the stored code rather than kept; a code with no matching
        // option gives null.
        get => StatusOptions.FirstOrDefault(item => item.Code == statusFilter);
        set
        {
            // Null is ignored, and choosing the option already active is not a change, so only a
            // new status triggers a reload.
            if (value is not null && SetProperty(ref statusFilter, value.Code))
            {
                _ = LoadAsync();
            }
        }
    }

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (SetProperty(ref isBusy, value))
            {
                RefreshCommand.RaiseCanExecuteChanged();
                ResumeCommand.RaiseCanExecuteChanged();
                CancelCommand.RaiseCanExecuteChanged();
                    ShowReceiptCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set => SetProperty(ref statusMessage, value);
    }

    public bool HasError
    {
        get => hasError;
        private set => SetProperty(ref hasError, value);
    }

    public async Task LoadAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;

        try
        {
            // "ALL" is sent as a null status, meaning no status filter.
            var items = await saleService.GetAsync(SearchText, statusFilter == "ALL" ? null : statusFilter);
            // The list is cleared only after the query returns, so on failure the previous results
            // stay on screen.
            Sales.Clear();

            foreach (var item in items)
            {
                Sales.Add(item);
            }

            // An empty result selects null, which clears the details lists.
            SelectedSale = Sales.FirstOrDefault();
            StatusMessage = "Vendas carregadas com sucesso.";
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar as vendas.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadDetailsAsync(Guid? saleId)
    {
        // The lists are cleared synchronously before any await, so the previous sale's details
        // vanish at once even if this load later turns out to be stale.
        int load = ++detailsLoad;
        DetailsItems.Clear();
        DetailsPayments.Clear();

        if (saleId is null)
        {
            return;
        }

        try
        {
            var details = await saleService.GetDetailsAsync(saleId.Value);
            // A newer selection has started its own load, which fills the lists.
            if (details is null || load != detailsLoad)
            {
                return;
            }

            foreach (var item in details.Items)
            {
                DetailsItems.Add(item);
            }

            foreach (var payment in details.Payments)
            {
                DetailsPayments.Add(payment);
            }
        }
        catch
        {
            // A failing details load reports through the same error flag and status line as the
            // list load.
            HasError = true;
            StatusMessage = "Não foi possível carregar os detalhes da venda.";
        }
    }

    private async Task ResumeAsync()
    {
        if (SelectedSale is null)
        {
            return;
        }

        try
        {
            // The handler's bool picks the success or failure text; an exception is reported with
            // the same failure text.
            var success = await resumeHandler(SelectedSale.Id);
            HasError = !success;
            StatusMessage = success ? "Venda recuperada no PDV." : "Não foi possível recuperar a venda.";
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível recuperar a venda.";
        }
    }

    private async Task ShowReceiptAsync()
    {
        if (SelectedSale is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // A missing receipt is reported in the status line; otherwise the data goes to
            // ReceiptRequested subscribers and StatusMessage is left as it was.
            var receipt = await receiptService.GetSaleAsync(SelectedSale.Id);
            if (receipt is null)
            {
                HasError = true;
                StatusMessage = "O comprovante não está disponível para esta venda.";
                return;
            }

            HasError = false;
            ReceiptRequested?.Invoke(this, receipt);
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível abrir o comprovante.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task CancelAsync()
    {
        if (SelectedSale is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The service result carries both the outcome and the message; a failed cancel is
            // reported without reloading.
            var result = await saleService.CancelAsync(SelectedSale.Id);

            if (result.Succeeded)
            {
                // LoadAsync sets IsBusy false in its own finally before this method's finally
                // runs. It is reloaded before the cancel result is shown, since it sets its own
                // message.
                await LoadAsync();
            }

            HasError = !result.Succeeded;
            StatusMessage = result.Message;
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível cancelar a venda.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}
