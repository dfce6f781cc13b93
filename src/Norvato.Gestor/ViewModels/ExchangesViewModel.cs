/*
 * Drives the product exchange screen: the user picks a past sale, sets how much of each of its
 * items comes back, adds replacement products from stock, and registers the exchange against the
 * open cash session. LoadAsync fetches the cash session state, payment methods, sales and
 * replacement products. Selecting a sale starts a background load of its returnable items and
 * exchange history, and a counter makes sure only the latest selection fills the lists. Row edits
 * feed Recalculate, which keeps both totals and their difference in step. IsBusy gates the
 * commands while a service call runs, and outcomes surface through StatusMessage and HasError.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

public sealed class ExchangesViewModel : ViewModelBase
{
    /// <summary>
    /// Only used to parse the replacement quantity text; the currency strings in DifferenceText
    /// format with the thread's current culture instead.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-BR");
    private readonly ExchangeService exchangeService;
    private readonly ReceiptService receiptService;
    private readonly CashService cashService;
    private readonly PosPaymentMethodService paymentMethodService;
    private List<PosPaymentMethod> paymentMethods = [];
    private string searchText = string.Empty;
    private string replacementSearchText = string.Empty;
    private string replacementQuantityText = "1";
    private string notes = string.Empty;
    private string statusMessage = string.Empty;
    private ExchangeSaleListItem? selectedSale;
    private ExchangeSaleDetails? selectedDetails;
    private PosProductItem? selectedReplacementProduct;
    private ExchangeReplacementRowViewModel? selectedReplacement;
    private PosPaymentMethod? selectedPaymentMethod;
    private DateTime? fromDate;
    private DateTime? toDate;
    private bool isBusy;
    private bool hasError;
    private ExchangeListItem? selectedExchange;
    /// <summary>
    /// Generation counter for detail loads: each LoadDetailsAsync call increments it and keeps its
    /// own copy, and after every await a different value means a newer selection took over.
    /// </summary>
    private int detailsLoad;

    public ExchangesViewModel(
        ExchangeService exchangeService,
        ReceiptService receiptService,
        CashService cashService,
        PosPaymentMethodService paymentMethodService,
        bool canView,
        bool canManage,
        bool canViewDocuments,
        bool canPrintDocuments,
        bool canGeneratePdf)
    {
        this.exchangeService = exchangeService;
        this.receiptService = receiptService;
        this.cashService = cashService;
        this.paymentMethodService = paymentMethodService;
        CanView = canView;
        CanManage = canManage;
        CanViewDocuments = canViewDocuments;
        CanPrintDocuments = canPrintDocuments;
        CanGeneratePdf = canGeneratePdf;

        // The CanExecute predicates are re-read only when RaiseCanExecuteChanged is called.
        // RegisterCommand depends on HasOpenCashSession, which changes only inside LoadAsync; the
        // IsBusy change that ends LoadAsync refreshes it.
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        SearchProductsCommand = new AsyncRelayCommand(LoadReplacementProductsAsync, () => !IsBusy);
        AddReplacementCommand = new RelayCommand(_ => AddReplacement(), _ => CanManage && !IsBusy && SelectedReplacementProduct != null);
        RemoveReplacementCommand = new RelayCommand(_ => RemoveSelectedReplacement(), _ => CanManage && !IsBusy && SelectedReplacement != null);
        RegisterCommand = new AsyncRelayCommand(RegisterAsync, () => CanManage && !IsBusy && HasOpenCashSession);
        ShowReceiptCommand = new AsyncRelayCommand(ShowReceiptAsync, () => CanViewDocuments && !IsBusy && SelectedExchange != null);
    }

    /// <summary>
    /// Raised with receipt data after a successful registration (when documents may be viewed) and
    /// from ShowReceiptAsync; subscribers decide how to present it.
    /// </summary>
    public event EventHandler<ReceiptDocumentData>? ReceiptRequested;

    public override string Title => "Trocas";
    public bool CanView { get; }
    public bool CanManage { get; }
    public bool CanViewDocuments { get; }
    public bool CanPrintDocuments { get; }
    public bool CanGeneratePdf { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand SearchProductsCommand { get; }
    public RelayCommand AddReplacementCommand { get; }
    public RelayCommand RemoveReplacementCommand { get; }
    public AsyncRelayCommand RegisterCommand { get; }
    public AsyncRelayCommand ShowReceiptCommand { get; }
    public IReadOnlyList<PosPaymentMethod> PaymentMethods => paymentMethods;

    public ObservableCollection<ExchangeSaleListItem> Sales { get; } = new();
    public ObservableCollection<ExchangeReturnRowViewModel> ReturnRows { get; } = new();
    public ObservableCollection<ExchangeReplacementRowViewModel> ReplacementRows { get; } = new();
    public ObservableCollection<PosProductItem> ReplacementProducts { get; } = new();
    public ObservableCollection<ExchangeListItem> History { get; } = new();

    public string SearchText
    {
        get => searchText;
        set => SetProperty(ref searchText, value);
    }

    public DateTime? FromDate
    {
        get => fromDate;
        set => SetProperty(ref fromDate, value);
    }

    public DateTime? ToDate
    {
        get => toDate;
        set => SetProperty(ref toDate, value);
    }

    public string ReplacementSearchText
    {
        get => replacementSearchText;
        set => SetProperty(ref replacementSearchText, value);
    }

    public string ReplacementQuantityText
    {
        get => replacementQuantityText;
        set => SetProperty(ref replacementQuantityText, value);
    }

    public string Notes
    {
        get => notes;
        set => SetProperty(ref notes, value);
    }

    public ExchangeSaleListItem? SelectedSale
    {
        get => selectedSale;
        set
        {
            // Assigning a sale starts reloading its return rows and history without awaiting. The
            // selection can change again before that load finishes; the older load then stops.
            if (SetProperty(ref selectedSale, value))
                _ = LoadDetailsAsync(value?.Id);
        }
    }

    public PosProductItem? SelectedReplacementProduct
    {
        get => selectedReplacementProduct;
        set
        {
            if (SetProperty(ref selectedReplacementProduct, value))
                AddReplacementCommand.RaiseCanExecuteChanged();
        }
    }

    public ExchangeReplacementRowViewModel? SelectedReplacement
    {
        get => selectedReplacement;
        set
        {
            if (SetProperty(ref selectedReplacement, value))
                RemoveReplacementCommand.RaiseCanExecuteChanged();
        }
    }

    public PosPaymentMethod? SelectedPaymentMethod
    {
        get => selectedPaymentMethod;
        set => SetProperty(ref selectedPaymentMethod, value);
    }

    public ExchangeListItem? SelectedExchange
    {
        get => selectedExchange;
        set
        {
            if (SetProperty(ref selectedExchange, value))
                ShowReceiptCommand.RaiseCanExecuteChanged();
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
                SearchProductsCommand.RaiseCanExecuteChanged();
                AddReplacementCommand.RaiseCanExecuteChanged();
                RemoveReplacementCommand.RaiseCanExecuteChanged();
                RegisterCommand.RaiseCanExecuteChanged();
                ShowReceiptCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Set only by LoadAsync, so it can be stale. RegisterAsync fetches the session again before
    /// creating anything.
    /// </summary>
    public bool HasOpenCashSession { get; private set; }
    public string CashStatusText => HasOpenCashSession ? "Caixa aberto. A troca pode ser registrada." : "Caixa fechado. Abra o caixa para registrar trocas.";
    public string SelectedSaleText => selectedDetails?.SaleNumber ?? string.Empty;
    public string SelectedCustomerText => selectedDetails?.CustomerName ?? "Selecione uma venda";
    public decimal ReturnedTotal { get; private set; }
    public decimal ReplacementTotal { get; private set; }
    public decimal Difference { get; private set; }
    /// <summary>
    /// Positive means the customer pays, negative means a refund shown as an absolute value. For
    /// example, 15.50 gives the charge text, -8 gives the refund text for 8.00, and 0 gives the
    /// no-difference text.
    /// </summary>
    public string DifferenceText => Difference > 0 ? $"A cobrar: {Difference:C2}" : Difference < 0 ? $"A reembolsar: {Math.Abs(Difference):C2}" : "Sem diferença de valores";
    public bool HasDifference => Difference != 0;
    public string StatusMessage { get => statusMessage; private set => SetProperty(ref statusMessage, value); }
    public bool HasError { get => hasError; private set => SetProperty(ref hasError, value); }

    /// <summary>
    /// Runs in a fixed order: cash session, payment methods, sales (whose first entry starts its
    /// detail load), then replacement products. An exception at any step skips the remaining steps
    /// and shows the generic load error, while results from earlier steps stay in place.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;
        try
        {
            CashSession? session = await cashService.GetCurrentSessionAsync("PDV-01");
            HasOpenCashSession = session is not null;
            OnPropertyChanged(nameof(HasOpenCashSession));
            OnPropertyChanged(nameof(CashStatusText));
            paymentMethods = (await paymentMethodService.GetAsync(false)).ToList();
            OnPropertyChanged(nameof(PaymentMethods));
            // A method chosen earlier is kept across refreshes. Only when none is set does it
            // prefer the method with code "CASH", then the first one, and it stays null when the
            // list is empty.
            if (SelectedPaymentMethod is null)
                SelectedPaymentMethod = paymentMethods.FirstOrDefault(item => item.Code == "CASH") ?? paymentMethods.FirstOrDefault();
            await LoadSalesAsync();
            await LoadReplacementProductsAsync();
            StatusMessage = "Trocas carregadas com sucesso.";
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar as trocas.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadSalesAsync()
    {
        // Date filters cover whole local days, from midnight to 23:59:59, converted to UTC.
        DateTime? start = FromDate is { } f ? new DateTime(f.Year, f.Month, f.Day, 0, 0, 0, DateTimeKind.Local).ToUniversalTime() : null;
        DateTime? end = ToDate is { } t ? new DateTime(t.Year, t.Month, t.Day, 23, 59, 59, DateTimeKind.Local).ToUniversalTime() : null;
        // The search text and the optional bounds go to the service unchanged; a null bound leaves
        // that side of the range open.
        IReadOnlyList<ExchangeSaleListItem> items = await exchangeService.GetSalesAsync(SearchText, start, end);
        Sales.Clear();
        foreach (ExchangeSaleListItem item in items)
            Sales.Add(item);
        // Goes through the SelectedSale setter, which starts the detail load without awaiting it.
        // An empty list selects null, which clears the rows, history and sale texts.
        SelectedSale = Sales.FirstOrDefault();
    }

    private async Task LoadReplacementProductsAsync()
    {
        IReadOnlyList<PosProductItem> items = await exchangeService.GetReplacementProductsAsync(ReplacementSearchText);
        ReplacementProducts.Clear();
        foreach (PosProductItem item in items)
            ReplacementProducts.Add(item);
        // Through the setter this re-evaluates AddReplacementCommand. An empty result leaves no
        // product selected and disables adding.
        SelectedReplacementProduct = ReplacementProducts.FirstOrDefault();
    }

    /// <summary>
    /// Called fire-and-forget from the SelectedSale setter, so it reports its own failures instead
    /// of throwing. It does not set IsBusy, so commands stay enabled while it runs.
    /// </summary>
    private async Task LoadDetailsAsync(Guid? saleId)
    {
        // The rows are cleared and the totals recalculated first, so the difference never mixes
        // items from the previous sale with the new one while the fetch is in progress. The
        // previous sale's details are dropped too, so nothing is registered against it meanwhile.
        int load = ++detailsLoad;
        ReturnRows.Clear();
        History.Clear();
        Recalculate();
        selectedDetails = null;
        if (saleId is null)
        {
            OnPropertyChanged(nameof(SelectedSaleText));
            OnPropertyChanged(nameof(SelectedCustomerText));
            return;
        }

        try
        {
            // A null result, meaning no details came back, leaves ReturnRows empty, but the
            // history for the sale is still fetched.
            ExchangeSaleDetails? details = await exchangeService.GetSaleAsync(saleId.Value);
            // A newer selection has started its own load, which fills the lists.
            if (load != detailsLoad)
                return;
            selectedDetails = details;
            if (selectedDetails is not null)
            {
                foreach (ExchangeSaleItemOption item in selectedDetails.Items)
                {
                    ExchangeReturnRowViewModel row = new(item);
                    // Each row raises StateChanged when its return quantity changes, which keeps
                    // the totals current as the user edits.
                    row.StateChanged += Recalculate;
                    ReturnRows.Add(row);
                }
            }

            IReadOnlyList<ExchangeListItem> history = await exchangeService.GetAsync(saleId);
            // The second check is needed because the history fetch is a separate await. A newer
            // load may have cleared History in the meantime, and adding these items would mix the
            // two sales.
            if (load != detailsLoad)
                return;
            foreach (ExchangeListItem item in history)
                History.Add(item);
            SelectedExchange = History.FirstOrDefault();
            OnPropertyChanged(nameof(SelectedSaleText));
            OnPropertyChanged(nameof(SelectedCustomerText));
            // Runs after the rows are added so the totals reflect the new sale's items.
            Recalculate();
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar os itens da venda.";
        }
    }

    /// <summary>
    /// Validates, then merges into an existing row for the same variant or adds a new one.
    /// Quantities are whole numbers above zero, parsed with pt-BR rules. For example, with 2
    /// already listed and stock 5, adding 4 gives 6 and is rejected, while adding 3 raises the row
    /// to 5.
    /// </summary>
    private void AddReplacement()
    {
        if (SelectedReplacementProduct is null || !int.TryParse(ReplacementQuantityText, NumberStyles.Integer, Culture, out int quantity) || quantity <= 0)
        {
            HasError = true;
            StatusMessage = "Informe uma quantidade válida para a reposição.";
            return;
        }

        // Matching on VariantId keeps one row per variant, so the stock check below applies to the
        // combined quantity rather than to each addition alone.
        ExchangeReplacementRowViewModel? existing = ReplacementRows.FirstOrDefault(row => row.VariantId == SelectedReplacementProduct.VariantId);
        int newQuantity = (existing?.Quantity ?? 0) + quantity;
        if (newQuantity > SelectedReplacementProduct.StockQuantity)
        {
            HasError = true;
            StatusMessage = "A quantidade excede o estoque disponível.";
            return;
        }

        // Recalculate at the end covers both branches, whether or not the updated row raises
        // StateChanged itself.
        if (existing is not null)
        {
            existing.Quantity = newQuantity;
        }
        else
        {
            ExchangeReplacementRowViewModel row = new(SelectedReplacementProduct, quantity);
            row.StateChanged += Recalculate;
            ReplacementRows.Add(row);
        }

        // Resets to 1 only after a successful add; a rejected add leaves the typed text for
        // correction.
        ReplacementQuantityText = "1";
        HasError = false;
        StatusMessage = "Item de reposição adicionado.";
        Recalculate();
    }

    private void RemoveSelectedReplacement()
    {
        if (SelectedReplacement is null) return;
        ReplacementRows.Remove(SelectedReplacement);
        // Moves the selection to the first remaining row, or to null when none remain, which
        // disables the remove command through the setter.
        SelectedReplacement = ReplacementRows.FirstOrDefault();
        Recalculate();
    }

    /// <summary>
    /// The input checks run before IsBusy is set, so a rejected attempt never disables the
    /// commands. Only rows with a positive quantity become drafts.
    /// </summary>
    private async Task RegisterAsync()
    {
        if (selectedDetails is null)
        {
            HasError = true;
            StatusMessage = "Selecione a venda que deseja trocar.";
            return;
        }

        List<ExchangeReturnDraft> returns = ReturnRows
            .Where(row => row.ReturnQuantity > 0)
            .Select(row => new ExchangeReturnDraft { SaleItemId = row.SaleItemId, Quantity = row.ReturnQuantity })
            .ToList();
        List<ExchangeReplacementDraft> replacements = ReplacementRows
            .Where(row => row.Quantity > 0)
            .Select(row => new ExchangeReplacementDraft { ProductVariantId = row.VariantId, Quantity = row.Quantity })
            .ToList();
        // One side alone is accepted, so an exchange can consist only of returns or only of
        // replacements.
        if (returns.Count == 0 && replacements.Count == 0)
        {
            HasError = true;
            StatusMessage = "Informe ao menos um item devolvido ou um item de reposição.";
            return;
        }

        IsBusy = true;
        try
        {
            // The session is fetched again at registration time and its id goes into the draft.
            CashSession? session = await cashService.GetCurrentSessionAsync("PDV-01");
            if (session is null)
            {
                HasError = true;
                StatusMessage = "Abra um caixa antes de registrar uma troca.";
                return;
            }

            ExchangeOperationResult result = await exchangeService.CreateAsync(new ExchangeDraft
            {
                SaleId = selectedDetails.SaleId,
                CashSessionId = session.Id,
                PosPaymentMethodId = SelectedPaymentMethod?.Id,
                Notes = Notes,
                Returns = returns,
                Replacements = replacements
            });
            // Business failures arrive in the result rather than as exceptions, and the service's
            // message is shown in both cases.
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
            if (result.Succeeded)
            {
                Notes = string.Empty;
                // The replacements went out with this exchange, so they are cleared and the stock
                // reloaded. Through the selection setter, reloading the sales also reloads the
                // returnable quantities and history for the first sale.
                ReplacementRows.Clear();
                // Reloading after ReplacementRows is cleared means the stock limits and the
                // returnable quantities of the first sale come from fresh data.
                await LoadSalesAsync();
                await LoadReplacementProductsAsync();
                // The receipt is fetched only with document permission and a returned exchange id.
                // A null receipt simply raises no event, and the success message stays.
                if (CanViewDocuments && result.ExchangeId is not null && await receiptService.GetExchangeAsync(result.ExchangeId.Value) is { } receipt)
                    ReceiptRequested?.Invoke(this, receipt);
            }
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível registrar a troca.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Raises ReceiptRequested for the selected history entry. A missing receipt and a failed fetch
    /// are reported separately through StatusMessage.
    /// </summary>
    private async Task ShowReceiptAsync()
    {
        if (SelectedExchange is null) return;
        IsBusy = true;
        try
        {
            ReceiptDocumentData? receipt = await receiptService.GetExchangeAsync(SelectedExchange.Id);
            if (receipt is null)
            {
                HasError = true;
                StatusMessage = "Comprovante da troca não encontrado.";
                return;
            }
            ReceiptRequested?.Invoke(this, receipt);
            HasError = false;
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível abrir o comprovante da troca.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Sums each return row's ReturnTotal and each replacement row's Total, then rounds their
    /// difference to cents, with midpoints away from zero. For example, returns of 99.80 and
    /// replacements of 120.00 give a difference of 20.20 to charge, and a raw -10.005 becomes
    /// -10.01. The derived texts are notified as well, because they have no setters of their own.
    /// </summary>
    private void Recalculate()
    {
        ReturnedTotal = ReturnRows.Sum(row => row.ReturnTotal);
        ReplacementTotal = ReplacementRows.Sum(row => row.Total);
        Difference = Math.Round(ReplacementTotal - ReturnedTotal, 2, MidpointRounding.AwayFromZero);
        OnPropertyChanged(nameof(ReturnedTotal));
        OnPropertyChanged(nameof(ReplacementTotal));
        OnPropertyChanged(nameof(Difference));
        OnPropertyChanged(nameof(DifferenceText));
        OnPropertyChanged(nameof(HasDifference));
    }
}
