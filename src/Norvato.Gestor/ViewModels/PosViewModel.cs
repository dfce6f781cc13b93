/*
 * Runs a point-of-sale screen: it loads products, customers, payment methods, the current cash
 * session and suspended sales, and keeps an in-memory cart whose subtotal and total feed the
 * payment panel. Each command checks its guard against the view model's state. Property setters
 * re-raise CanExecuteChanged on the commands whose guards read them, and payment-panel changes do
 * the same through RefreshSaleCommands. Work that calls a service sets IsBusy, which disables
 * every command, and clears it in a finally block. Suspending or finalizing first builds a
 * SaleDraft from the cart and refuses to proceed without an open cash session and a parseable
 * discount; a completed sale's id is kept so its receipt can be requested.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

public sealed partial class PosViewModel : ViewModelBase
{
    /// <summary>
    /// Services are injected and only used, never replaced, so every load and save in this class
    /// goes through these five instances.
    /// </summary>
    private readonly SaleService saleService;
    private readonly CashService cashService;
    private readonly CustomerService customerService;
    private readonly PosPaymentMethodService paymentMethodService;
    private readonly ReceiptService receiptService;
    private PosProductItem? selectedProduct;
    private SaleDraftItem? selectedItem;
    private CustomerListItem? selectedCustomer;
    private SaleListItem? selectedSuspendedSale;
    private CashSession? currentSession;
    /// <summary>
    /// Null for a new cart; set by ResumeSaleAsync and sent as the draft Id, so a resumed sale is
    /// saved under its existing id until ClearCart resets it.
    /// </summary>
    private Guid? currentSaleId;
    /// <summary>
    /// Set only after a successful FinalizeAsync and never cleared by ClearCart, so the last
    /// receipt stays reachable after the cart is emptied.
    /// </summary>
    private Guid? lastCompletedSaleId;
    private string searchText = string.Empty;
    /// <summary>
    /// Parsed with invariant culture as a whole number in AddProduct, so "1,5" or "0" is rejected
    /// there.
    /// </summary>
    private string quantityText = "1";
    /// <summary>
    /// Kept as text so the user can type freely; ParseDiscount reads it for the displayed totals
    /// and TryParseMoney validates it when a draft is built.
    /// </summary>
    private string discountText = "0";
    private string notes = string.Empty;
    private string openingAmountText = "0";
    private bool isBusy;
    private string statusMessage = string.Empty;
    private bool hasError;

    /// <summary>
    /// Permission flags are fixed at construction and read only by command guards, so changing a
    /// permission needs a new instance.
    /// </summary>
    public PosViewModel(
        SaleService saleService,
        CashService cashService,
        CustomerService customerService,
        PosPaymentMethodService paymentMethodService,
        ReceiptService receiptService,
        bool canUse,
        bool canManageCash,
        bool canViewDocuments,
        bool canPrintDocuments,
        bool canGeneratePdf)
    {
        this.saleService = saleService;
        this.cashService = cashService;
        this.customerService = customerService;
        this.paymentMethodService = paymentMethodService;
        this.receiptService = receiptService;
        CanUse = canUse;
        CanManageCash = canManageCash;
        CanViewDocuments = canViewDocuments;
        CanPrintDocuments = canPrintDocuments;
        CanGeneratePdf = canGeneratePdf;
        Payment = new PosPaymentViewModel();
        // The Finalize guard reads Payment.Rows.Count, which this class cannot observe directly,
        // so payment-panel changes re-evaluate the cart commands here.
        Payment.StateChanged += (_, _) => RefreshSaleCommands();
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        SearchCommand = new AsyncRelayCommand(LoadProductsAsync, () => !IsBusy);
        AddProductCommand = new RelayCommand(_ => AddProduct(), _ => CanUse && !IsBusy && SelectedProduct is not null && !string.IsNullOrWhiteSpace(QuantityText));
        RemoveItemCommand = new RelayCommand(_ => RemoveSelectedItem(), _ => CanUse && !IsBusy && SelectedItem is not null);
        ClearCommand = new RelayCommand(_ => ClearCart(), _ => CanUse && !IsBusy && Items.Count > 0);
        SuspendCommand = new AsyncRelayCommand(SuspendAsync, () => CanUse && !IsBusy && CurrentSession is not null && Items.Count > 0);
        // Finalize additionally needs at least one payment row; whether the rows cover the total
        // is checked later by Payment.TryBuildPayments.
        FinalizeCommand = new AsyncRelayCommand(FinalizeAsync, () => CanUse && !IsBusy && CurrentSession is not null && Items.Count > 0 && Payment.Rows.Count > 0);
        // Opening cash is only offered while no session is loaded, so CurrentSession changes must
        // refresh this command.
        OpenCashCommand = new AsyncRelayCommand(OpenCashAsync, () => CanUse && CanManageCash && !IsBusy && CurrentSession is null);
        ResumeCommand = new AsyncRelayCommand(ResumeAsync, () => !IsBusy && SelectedSuspendedSale is not null);
        CancelSuspendedCommand = new AsyncRelayCommand(CancelSuspendedAsync, () => !IsBusy && SelectedSuspendedSale is not null);
        // Reads the private field rather than HasCompletedSale, so FinalizeAsync raises this
        // command's change explicitly after setting it.
        ShowReceiptCommand = new AsyncRelayCommand(ShowReceiptAsync, () => !IsBusy && lastCompletedSaleId is not null);
    }

    /// <summary>
    /// Raised only by ShowReceiptAsync with the loaded document; this class does not display
    /// anything itself, so a subscriber must show or print it.
    /// </summary>
    public event EventHandler<ReceiptDocumentData>? ReceiptRequested;

    public override string Title => "PDV";
    public bool CanUse { get; }
    public bool CanManageCash { get; }
    public bool CanViewDocuments { get; }
    public bool CanPrintDocuments { get; }
    public bool CanGeneratePdf { get; }
    /// <summary>
    /// Fixed terminal code used for every cash-session lookup and opening, so all instances share
    /// one session.
    /// </summary>
    public string TerminalCode => "PDV-01";
    public PosPaymentViewModel Payment { get; }
    public ObservableCollection<PosProductItem> Products { get; } = [];
    public ObservableCollection<SaleDraftItem> Items { get; } = [];
    public ObservableCollection<CustomerListItem> Customers { get; } = [];
    public ObservableCollection<SaleListItem> SuspendedSales { get; } = [];

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand SearchCommand { get; }
    public RelayCommand AddProductCommand { get; }
    public RelayCommand RemoveItemCommand { get; }
    public RelayCommand ClearCommand { get; }
    public AsyncRelayCommand SuspendCommand { get; }
    public AsyncRelayCommand FinalizeCommand { get; }
    public AsyncRelayCommand OpenCashCommand { get; }
    public AsyncRelayCommand ResumeCommand { get; }
    public AsyncRelayCommand CancelSuspendedCommand { get; }
    public AsyncRelayCommand ShowReceiptCommand { get; }

    /// <summary>
    /// Reloading products selects the first result, which re-enables adding when the list is not
    /// empty and disables it when the list is empty.
    /// </summary>
    public PosProductItem? SelectedProduct
    {
        get => selectedProduct;
        set
        {
            if (SetProperty(ref selectedProduct, value))
            {
                AddProductCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public SaleDraftItem? SelectedItem
    {
        get => selectedItem;
        set
        {
            if (SetProperty(ref selectedItem, value))
            {
                RemoveItemCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public CustomerListItem? SelectedCustomer
    {
        get => selectedCustomer;
        set => SetProperty(ref selectedCustomer, value);
    }

    public SaleListItem? SelectedSuspendedSale
    {
        get => selectedSuspendedSale;
        set
        {
            if (SetProperty(ref selectedSuspendedSale, value))
            {
                ResumeCommand.RaiseCanExecuteChanged();
                CancelSuspendedCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Private setter: the session is only replaced from service reads, and each change refreshes
    /// the cash text and the three commands that depend on an open session.
    /// </summary>
    public CashSession? CurrentSession
    {
        get => currentSession;
        private set
        {
            if (SetProperty(ref currentSession, value))
            {
                OnPropertyChanged(nameof(HasOpenCashSession));
                OnPropertyChanged(nameof(CashStatusText));
                SuspendCommand.RaiseCanExecuteChanged();
                FinalizeCommand.RaiseCanExecuteChanged();
                OpenCashCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool HasOpenCashSession => CurrentSession is not null;
    /// <summary>
    /// The session's UTC opening time is converted to local time before formatting.
    /// </summary>
    public string CashStatusText => CurrentSession is null
        ? "Caixa fechado. Abra o caixa para vender."
        : $"Caixa aberto desde {CurrentSession.OpenedAtUtc.ToLocalTime():dd/MM/yyyy HH:mm}";

    public string SearchText
    {
        get => searchText;
        set => SetProperty(ref searchText, value);
    }

    public string QuantityText
    {
        get => quantityText;
        set
        {
            if (SetProperty(ref quantityText, value))
            {
                AddProductCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Changing the discount recomputes Total and pushes it to the payment panel at once, so the
    /// amount due follows every keystroke.
    /// </summary>
    public string DiscountText
    {
        get => discountText;
        set
        {
            if (SetProperty(ref discountText, value))
            {
                OnPropertyChanged(nameof(Subtotal));
                OnPropertyChanged(nameof(Total));
                OnPropertyChanged(nameof(TotalText));
                Payment.SetTotal(Total);
            }
        }
    }

    public string Notes
    {
        get => notes;
        set => SetProperty(ref notes, value);
    }

    public string OpeningAmountText
    {
        get => openingAmountText;
        set => SetProperty(ref openingAmountText, value);
    }

    /// <summary>
    /// Sums each item's Total and rounds half away from zero, e.g. 10.005 becomes 10.01.
    /// </summary>
    public decimal Subtotal => decimal.Round(Items.Sum(item => item.Total), 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Clamped at zero: a subtotal of 30.00 with a discount of "50" gives 0.00, not -20.00.
    /// </summary>
    public decimal Total => decimal.Round(Math.Max(0m, Subtotal - ParseDiscount()), 2, MidpointRounding.AwayFromZero);
    public string SubtotalText => Subtotal.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
    public string TotalText => Total.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
    public string CurrentSaleText => currentSaleId is null ? "Nova venda" : "Venda suspensa recuperada";
    public bool HasCompletedSale => lastCompletedSaleId is not null;
    public string LastSaleText => HasCompletedSale ? "Última venda concluída nesta sessão" : string.Empty;

    /// <summary>
    /// While true, every command's guard fails; all eleven commands are refreshed here so the
    /// buttons follow each busy phase.
    /// </summary>
    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (SetProperty(ref isBusy, value))
            {
                RefreshCommand.RaiseCanExecuteChanged();
                SearchCommand.RaiseCanExecuteChanged();
                AddProductCommand.RaiseCanExecuteChanged();
                RemoveItemCommand.RaiseCanExecuteChanged();
                ClearCommand.RaiseCanExecuteChanged();
                SuspendCommand.RaiseCanExecuteChanged();
                FinalizeCommand.RaiseCanExecuteChanged();
                OpenCashCommand.RaiseCanExecuteChanged();
                ResumeCommand.RaiseCanExecuteChanged();
                CancelSuspendedCommand.RaiseCanExecuteChanged();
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

    /// <summary>
    /// Full reload. The steps run in order, so a failure in any service call skips the rest and
    /// leaves only the generic load error.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;
        try
        {
            await LoadProductsInternalAsync();
            var customers = await customerService.GetAsync(null, false);
            var methods = await paymentMethodService.GetAsync(false);
            CurrentSession = await cashService.GetCurrentSessionAsync(TerminalCode);
            // A sale resumed from the Vendas screen keeps its customer across this reload.
            var customerId = SelectedCustomer?.Id;
            // The previous customer id is read before the list is cleared, then matched against
            // the fresh list; if that customer is absent, the selection becomes null.
            Replace(Customers, customers);
            SelectedCustomer = Customers.FirstOrDefault(item => item.Id == customerId);
            // Payment methods are loaded before the total is set so the panel has its methods when
            // the amount due arrives.
            Payment.Load(methods);
            Payment.SetTotal(Total);
            await LoadSuspendedInternalAsync();
            StatusMessage = HasOpenCashSession ? "PDV carregado com sucesso." : "Abra o caixa para começar a vender.";
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar o PDV.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task LoadProductsAsync()
    {
        // Also guarded here because the method is public and can be called outside the command.
        if (IsBusy)
        {
            return;
        }
        IsBusy = true;
        try
        {
            await LoadProductsInternalAsync();
            StatusMessage = "Produtos atualizados.";
            HasError = false;
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível atualizar os produtos.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadProductsInternalAsync()
    {
        // Filters by the current SearchText; an empty list leaves SelectedProduct null.
        var products = await saleService.GetProductsAsync(SearchText);
        Replace(Products, products);
        SelectedProduct = Products.FirstOrDefault();
    }

    private async Task LoadSuspendedInternalAsync()
    {
        // Lists only sales whose status filter is "SUSPENDED" and selects the first, which keeps
        // Resume and Cancel enabled while any remain.
        var suspended = await saleService.GetAsync(null, "SUSPENDED");
        Replace(SuspendedSales, suspended);
        SelectedSuspendedSale = SuspendedSales.FirstOrDefault();
    }

    /// <summary>
    /// Adds the selected product to the cart or merges it into the line with the same VariantId,
    /// checking stock against the combined quantity.
    /// </summary>
    private void AddProduct()
    {
        if (SelectedProduct is null || !int.TryParse(QuantityText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var quantity) || quantity <= 0)
        {
            HasError = true;
            StatusMessage = "Informe uma quantidade válida.";
            return;
        }
        var existing = Items.FirstOrDefault(item => item.VariantId == SelectedProduct.VariantId);
        // Example: with 3 of a variant already in the cart and stock 5, adding 3 gives 6 and is
        // rejected, while adding 2 gives 5 and is accepted.
        var newQuantity = (existing?.Quantity ?? 0) + quantity;
        if (newQuantity > SelectedProduct.StockQuantity)
        {
            HasError = true;
            StatusMessage = "A quantidade excede o estoque disponível.";
            return;
        }
        if (existing is null)
        {
            Items.Add(new SaleDraftItem
            {
                ProductId = SelectedProduct.ProductId,
                VariantId = SelectedProduct.VariantId,
                ProductCode = SelectedProduct.ProductCode,
                ProductName = SelectedProduct.ProductName,
                VariantCode = SelectedProduct.VariantCode,
                SizeName = SelectedProduct.SizeName,
                ColorName = SelectedProduct.ColorName,
                Barcode = SelectedProduct.Barcode,
                Quantity = quantity,
                UnitPrice = SelectedProduct.Price
            });
        }
        else
        {
            // The existing line is updated in place, so no new line is added for the same variant.
            existing.Quantity = newQuantity;
        }
        // Recomputes totals and refreshes the cart commands, since Clear, Suspend and Finalize
        // depend on Items.Count.
        UpdateTotals();
        HasError = false;
        StatusMessage = "Produto adicionado à venda.";
    }

    private void RemoveSelectedItem()
    {
        if (SelectedItem is null)
        {
            return;
        }
        Items.Remove(SelectedItem);
        // Clearing the selection disables RemoveItemCommand until another line is picked.
        SelectedItem = null;
        UpdateTotals();
    }

    /// <summary>
    /// Resets the cart to a new sale. Setting DiscountText already pushes a total, but
    /// Payment.Clear follows it, so UpdateTotals runs last to give the cleared panel the empty
    /// cart's total.
    /// </summary>
    private void ClearCart()
    {
        Items.Clear();
        SelectedItem = null;
        SelectedCustomer = null;
        DiscountText = "0";
        Notes = string.Empty;
        QuantityText = "1";
        // Dropping the id makes the next save a new sale instead of one tied to the resumed
        // suspended sale.
        currentSaleId = null;
        Payment.Clear();
        OnPropertyChanged(nameof(CurrentSaleText));
        UpdateTotals();
    }

    private async Task SuspendAsync()
    {
        // Validation runs before IsBusy is set, so a rejected draft only updates the status text.
        if (!TryBuildDraft(out var draft))
        {
            return;
        }
        IsBusy = true;
        try
        {
            var result = await saleService.SuspendAsync(draft);
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
            if (result.Succeeded)
            {
                // The cart is cleared only when the service reports success; on failure the user
                // keeps the cart and sees the service's message.
                ClearCart();
                await LoadSuspendedInternalAsync();
            }
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível suspender a venda.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Builds and checks the draft first, then the payments from the panel. Each failure sets an
    /// error and returns before any service call.
    /// </summary>
    private async Task FinalizeAsync()
    {
        if (!TryBuildDraft(out var draft))
        {
            return;
        }
        if (!Payment.TryBuildPayments(out var payments, out var error))
        {
            HasError = true;
            StatusMessage = error;
            return;
        }
        IsBusy = true;
        try
        {
            var result = await saleService.CompleteAsync(draft, payments);
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
            if (result.Succeeded)
            {
                // The id is stored before ClearCart so the receipt command stays usable for the
                // sale just completed.
                lastCompletedSaleId = result.SaleId;
                OnPropertyChanged(nameof(HasCompletedSale));
                OnPropertyChanged(nameof(LastSaleText));
                ShowReceiptCommand.RaiseCanExecuteChanged();
                ClearCart();
                // The sale is already recorded at this point, so a failed refresh of products or
                // suspended sales is swallowed and not shown as an error.
                try
                {
                    await LoadProductsInternalAsync();
                    await LoadSuspendedInternalAsync();
                }
                catch
                {
                    HasError = false;
                }
                // Replaces the status set above with the service message plus change; this amount
                // is formatted with the current culture, not pt-BR.
                StatusMessage = $"{result.Message} Troco: {result.ChangeAmount:C2}.";
            }
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível finalizar a venda.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Parses the opening amount with the same pt-BR-then-invariant rules as the discount, then
    /// opens a session for TerminalCode with empty notes.
    /// </summary>
    private async Task OpenCashAsync()
    {
        if (!TryParseMoney(OpeningAmountText, out var amount))
        {
            HasError = true;
            StatusMessage = "Informe um valor de abertura válido.";
            return;
        }
        IsBusy = true;
        try
        {
            var result = await cashService.OpenSessionAsync(TerminalCode, amount, string.Empty);
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
            if (result.Succeeded)
            {
                // The session is read back from the service rather than built locally, and setting
                // it refreshes the cash text and the session-dependent commands.
                CurrentSession = await cashService.GetCurrentSessionAsync(TerminalCode);
            }
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível abrir o caixa.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Command entry point; the bool returned by ResumeSaleAsync is discarded here.
    /// </summary>
    private Task ResumeAsync()
        => SelectedSuspendedSale is null ? Task.CompletedTask : ResumeSaleAsync(SelectedSuspendedSale.Id);

    /// <summary>
    /// Loads a saved draft into the cart, replacing whatever was there, and returns false when the
    /// draft is missing or loading throws.
    /// </summary>
    public async Task<bool> ResumeSaleAsync(Guid saleId)
    {
        IsBusy = true;
        try
        {
            var draft = await saleService.GetDraftAsync(saleId);
            if (draft is null)
            {
                HasError = true;
                StatusMessage = "A venda suspensa não está mais disponível.";
                return false;
            }

            // The draft's id becomes the current sale id, so a later suspend or finalize refers to
            // this same sale.
            currentSaleId = draft.Id;
            SelectedSuspendedSale = SuspendedSales.FirstOrDefault(item => item.Id == saleId);
            // The customer becomes null when the draft has none or the customer is not in the
            // loaded list, which is loaded here when the PDV was never opened.
            if (Customers.Count == 0)
            {
                Replace(Customers, await customerService.GetAsync(null, false));
            }
            SelectedCustomer = Customers.FirstOrDefault(item => item.Id == draft.CustomerId);
            // The draft's items become the cart lines directly, and totals are raised before the
            // discount is applied.
            Replace(Items, draft.Items);
            UpdateTotals();
            // Written as pt-BR text with two decimals, e.g. 12.5 becomes "12,50", which
            // ParseDiscount reads back through pt-BR because it contains a comma.
            DiscountText = draft.Discount.ToString("0.00", CultureInfo.GetCultureInfo("pt-BR"));
            Notes = draft.Notes;
            CurrentSession = await cashService.GetCurrentSessionAsync(TerminalCode);
            // Any payment rows from the previous cart are dropped before the resumed sale's total
            // is set.
            Payment.Clear();
            Payment.SetTotal(Total);
            OnPropertyChanged(nameof(CurrentSaleText));
            HasError = false;
            StatusMessage = "Venda suspensa recuperada.";
            return true;
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível recuperar a venda.";
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Cancels the selected suspended sale; on success the list is reloaded and the first remaining
    /// sale becomes selected.
    /// </summary>
    private async Task CancelSuspendedAsync()
    {
        if (SelectedSuspendedSale is null)
        {
            return;
        }
        IsBusy = true;
        try
        {
            var result = await saleService.CancelAsync(SelectedSuspendedSale.Id);
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
            if (result.Succeeded)
            {
                await LoadSuspendedInternalAsync();
            }
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível cancelar a venda suspensa.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Builds the draft sent by suspend and finalize and reports validation errors through HasError
    /// and StatusMessage.
    /// </summary>
    private bool TryBuildDraft(out SaleDraft draft)
    {
        // The out parameter needs a value on every path, so failure returns this empty draft.
        draft = new SaleDraft();
        // Repeats the command guard's session check because the method returns a draft that needs
        // the session id.
        if (CurrentSession is null)
        {
            HasError = true;
            StatusMessage = "Abra o caixa antes de continuar.";
            return false;
        }
        if (!TryParseMoney(DiscountText, out var discount))
        {
            HasError = true;
            StatusMessage = "Informe um desconto válido.";
            return false;
        }
        // The terminal code comes from the session, and each line is copied into a new
        // SaleDraftItem, so the draft holds its own item objects, not the cart's.
        draft = new SaleDraft
        {
            Id = currentSaleId,
            CustomerId = SelectedCustomer?.Id,
            CashSessionId = CurrentSession.Id,
            TerminalCode = CurrentSession.TerminalCode,
            Discount = discount,
            Notes = Notes,
            Items = Items.Select(item => new SaleDraftItem
            {
                ProductId = item.ProductId,
                VariantId = item.VariantId,
                ProductCode = item.ProductCode,
                ProductName = item.ProductName,
                VariantCode = item.VariantCode,
                SizeName = item.SizeName,
                ColorName = item.ColorName,
                Barcode = item.Barcode,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                Discount = item.Discount
            }).ToList()
        };
        return true;
    }

    /// <summary>
    /// Single place that raises all total-related properties and syncs the payment panel, so every
    /// cart change should end here.
    /// </summary>
    private void UpdateTotals()
    {
        OnPropertyChanged(nameof(Subtotal));
        OnPropertyChanged(nameof(SubtotalText));
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(TotalText));
        Payment.SetTotal(Total);
        RefreshSaleCommands();
    }

    /// <summary>
    /// Refreshes only the commands whose guards read Items.Count or the payment rows.
    /// </summary>
    private void RefreshSaleCommands()
    {
        ClearCommand.RaiseCanExecuteChanged();
        SuspendCommand.RaiseCanExecuteChanged();
        FinalizeCommand.RaiseCanExecuteChanged();
    }

    private async Task ShowReceiptAsync()
    {
        if (lastCompletedSaleId is null)
        {
            return;
        }
        IsBusy = true;
        try
        {
            // Fetches the receipt by the last completed sale's id; a null result is reported as
            // unavailable and raises no event.
            var document = await receiptService.GetSaleAsync(lastCompletedSaleId.Value);
            if (document is null)
            {
                HasError = true;
                StatusMessage = "O comprovante não está disponível para esta venda.";
                return;
            }
            HasError = false;
            // On success the status text is left as it was and only the error flag is reset.
            ReceiptRequested?.Invoke(this, document);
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

    /// <summary>
    /// The pt-BR format is tried first and invariant format second. For example, "2,5" parses as
    /// 2.50 under pt-BR, and "2.50", a point followed by one or two digits with no comma, skips
    /// pt-BR's grouping and parses as 2.50 too. Text that neither culture accepts counts as a zero discount, so the totals
    /// show the undiscounted amount. TryBuildDraft rejects that same text before anything is sent.
    /// </summary>
    private decimal ParseDiscount()
        => !Regex.IsMatch(DiscountText ?? string.Empty, @"^[^,]*\.\d{1,2}\s*$") && decimal.TryParse(DiscountText, NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out var value) ||
           decimal.TryParse(DiscountText, NumberStyles.Number, CultureInfo.InvariantCulture, out value)
            ? decimal.Round(value, 2, MidpointRounding.AwayFromZero)
            : 0m;

    /// <summary>
    /// Same pt-BR-then-invariant order as ParseDiscount but without rounding. For example, "1.234"
    /// has three digits after the point, so pt-BR reads the point as grouping and gives 1234, and
    /// "1.234,5" gives 1234.5.
    /// </summary>
    private static bool TryParseMoney(string value, out decimal result)
        => !Regex.IsMatch(value ?? string.Empty, @"^[^,]*\.\d{1,2}\s*$") && decimal.TryParse(value, NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out result) ||
           decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out result);

    /// <summary>
    /// Fills the existing collection instead of assigning a new one, so bindings to it stay
    /// attached; observers see a clear followed by one add per item.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        target.Clear();
        foreach (var item in source)
        {
            target.Add(item);
        }
    }
}
