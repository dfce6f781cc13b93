/*
 * Backs a finance screen for payables and receivables. It loads entries, payments, categories,
 * customers, suppliers and payment methods through FinancialService and PosPaymentMethodService,
 * and exposes them as bindable lists with computed totals. Filter properties are only read when a
 * load runs; switching tabs reloads entries and payment history, and selecting an entry loads that
 * entry's payments. Each mutating command sets IsBusy, calls the service, copies the returned
 * result into HasError and StatusMessage, and on success reloads through RefreshAsync, which
 * restores the selection. Command availability depends on the constructor's permission flags and
 * on IsBusy, so every setter that feeds a predicate re-raises CanExecuteChanged.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;

using Norvato.Gestor.Models;
using Norvato.Gestor.Services;
using Norvato.Gestor.Views;

namespace Norvato.Gestor.ViewModels;

/// <summary>
/// Holds two separate forms, one for entries and payments and one for categories, plus filter and
/// selection state. They share the busy flag and the status line.
/// </summary>
public sealed class FinanceViewModel : ViewModelBase
{
    private readonly FinancialService financialService;
    private readonly PosPaymentMethodService paymentMethodService;
    private FinancialEntryListItem? selectedEntry;
    private FinancialEntryDetails? selectedDetails;
    /// <summary>
    /// Generation counter for LoadEntryDetailsAsync. Each call increments it, and a call whose
    /// number is no longer current discards its result.
    /// </summary>
    private int detailsLoad;
    private FinancialPaymentListItem? selectedPayment;
    private FinancialCategoryListItem? selectedCategory;
    private DateTime? dueFrom;
    private DateTime? dueTo;
    /// <summary>
    /// Kept only for HistoryCount; it is not bound as a list. It is replaced on every
    /// LoadPaymentsAsync.
    /// </summary>
    private IReadOnlyList<FinancialPaymentListItem> paymentHistory = [];
    private IReadOnlyList<PosPaymentMethod> paymentMethods = [];
    private IReadOnlyList<Customer> customers = [];
    private IReadOnlyList<Supplier> suppliers = [];
    private IReadOnlyList<FinancialCategoryListItem> categoryOptions = [];
    /// <summary>
    /// Full category list as fetched. categoryOptions is the subset filtered by the entry kind, so
    /// changing the kind re-filters without another service call.
    /// </summary>
    private IReadOnlyList<FinancialCategoryListItem> allCategories = [];
    private FinancialCategoryListItem? selectedCategoryOption;
    private Customer? selectedCustomer;
    private Supplier? selectedSupplier;
    private PosPaymentMethod? selectedPaymentMethod;
    /// <summary>
    /// Tab key compared by IsPayableTab. Any value other than "PAYABLE_TAB" counts as the
    /// receivable tab.
    /// </summary>
    private string activeTab = "PAYABLE_TAB";
    private string searchText = string.Empty;
    private string statusFilter = "ALL";
    /// <summary>
    /// Entry kind code: "EXPENSE", "PAYABLE", "REVENUE" or "RECEIVABLE", as in EntryKindOptions. It
    /// drives party fields, category filtering and the draft's entry type.
    /// </summary>
    private string entryKind = "EXPENSE";
    private string description = string.Empty;
    private string amountText = "0";
    private DateTime issueDate = DateTime.Today;
    private DateTime dueDate = DateTime.Today;
    private string reference = string.Empty;
    private string notes = string.Empty;
    private string paymentAmountText = "0";
    private DateTime paymentDate = DateTime.Today;
    private string paymentNotes = string.Empty;
    private string categoryName = string.Empty;
    private string categoryType = "EXPENSE";
    private string categoryDescription = string.Empty;
    private bool categoryIsActive = true;
    private bool isBusy;
    private string statusMessage = string.Empty;
    private bool hasError;

    /// <summary>
    /// Each predicate is re-evaluated only when RaiseCanExecuteChanged is called, so the setters
    /// for IsBusy, selections and form text raise the commands that read them. SaveEntry accepts
    /// any parseable amount, while Pay also requires an amount above zero. ClearForm and
    /// ResetCategory depend only on CanManage and therefore ignore IsBusy.
    /// </summary>
    public FinanceViewModel(FinancialService financialService, PosPaymentMethodService paymentMethodService, bool canView, bool canManage, bool canPrint)
    {
        this.financialService = financialService;
        this.paymentMethodService = paymentMethodService;
        CanView = canView;
        CanManage = canManage;
        CanPrint = canPrint;
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        SaveEntryCommand = new AsyncRelayCommand(SaveEntryAsync, () => CanManage && !IsBusy && !string.IsNullOrWhiteSpace(Description) && TryParseMoney(AmountText, out _));
        ClearFormCommand = new RelayCommand(_ => ResetForm(), _ => CanManage);
        CancelEntryCommand = new AsyncRelayCommand(CancelEntryAsync, () => CanManage && !IsBusy && SelectedEntry is not null && !SelectedEntry.IsSettled && !SelectedEntry.IsCancelled);
        PayCommand = new AsyncRelayCommand(PayAsync, () => CanManage && !IsBusy && SelectedEntry is not null && !SelectedEntry.IsSettled && !SelectedEntry.IsCancelled && TryParseMoney(PaymentAmountText, out var amount) && amount > 0m);
        ReversePaymentCommand = new AsyncRelayCommand(ReversePaymentAsync, () => CanManage && !IsBusy && SelectedPayment is not null && !SelectedPayment.IsReversed);
        SaveCategoryCommand = new AsyncRelayCommand(SaveCategoryAsync, () => CanManage && !IsBusy && !string.IsNullOrWhiteSpace(CategoryName));
        ResetCategoryCommand = new RelayCommand(_ => ResetCategoryForm(), _ => CanManage);
        PrintCommand = new RelayCommand(_ => PrintReport(), _ => CanPrint && !IsBusy);
    }

    public override string Title => "Financeiro";
    public bool CanView { get; }
    public bool CanManage { get; }
    public bool CanPrint { get; }
    public ObservableCollection<FinancialEntryListItem> Entries { get; } = new();
    public ObservableCollection<FinancialPaymentListItem> Payments { get; } = new();
    public ObservableCollection<FinancialCategoryListItem> Categories { get; } = new();
    public IReadOnlyList<PosPaymentMethod> PaymentMethods => paymentMethods;
    public IReadOnlyList<Customer> Customers => customers;
    public IReadOnlyList<Supplier> Suppliers => suppliers;
    public IReadOnlyList<FinancialCategoryListItem> CategoryOptions => categoryOptions;
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand SaveEntryCommand { get; }
    public RelayCommand ClearFormCommand { get; }
    public AsyncRelayCommand CancelEntryCommand { get; }
    public AsyncRelayCommand PayCommand { get; }
    public AsyncRelayCommand ReversePaymentCommand { get; }
    public AsyncRelayCommand SaveCategoryCommand { get; }
    public RelayCommand ResetCategoryCommand { get; }
    public RelayCommand PrintCommand { get; }

    /// <summary>
    /// Index view of ActiveTab for a tab control. Index 0 maps to the payable tab and any other
    /// value to the receivable tab, so setting 2 behaves like 1.
    /// </summary>
    public int SelectedTabIndex
    {
        get => IsPayableTab ? 0 : 1;
        set
        {
            if (value == SelectedTabIndex)
            {
                return;
            }

            // Going through ActiveTab triggers the reloads. ActiveTab already raises
            // SelectedTabIndex, so the next line raises it a second time.
            ActiveTab = value == 0 ? "PAYABLE_TAB" : "RECEIVABLE_TAB";
            OnPropertyChanged(nameof(SelectedTabIndex));
        }
    }

    public string ActiveTab
    {
        get => activeTab;
        set
        {
            // The rest only runs when the value actually changes. Re-selecting the current tab
            // therefore does not reload.
            if (!SetProperty(ref activeTab, value))
            {
                return;
            }

            OnPropertyChanged(nameof(SelectedTabIndex));
            OnPropertyChanged(nameof(EntriesTitle));
            OnPropertyChanged(nameof(IsPayableTab));
            // Both loads are started without awaiting and outside IsBusy. Each catches its own
            // exceptions and reports through StatusMessage, so the discarded tasks do not fault
            // silently.
            _ = LoadEntriesAsync();
            _ = LoadPaymentsAsync();
        }
    }

    public string EntriesTitle => IsPayableTab ? "Contas a pagar, despesas e pagamentos" : "Contas a receber, receitas e recebimentos";
    public bool IsPayableTab => ActiveTab == "PAYABLE_TAB";

    public FinancialEntryListItem? SelectedEntry
    {
        get => selectedEntry;
        set
        {
            // Identity is decided by SetProperty. Assigning the same instance again does not
            // reload payments, but a different instance with the same Id does.
            if (!SetProperty(ref selectedEntry, value))
            {
                return;
            }

            OnPropertyChanged(nameof(SelectedEntryId));
            OnPropertyChanged(nameof(SelectedEntryTitle));
            OnPropertyChanged(nameof(SelectedEntryRemainingText));
            // The payment amount is cleared for each new selection, so a value typed for one entry
            // is not paid against another. PayCommand stays disabled until a positive amount is
            // entered.
            PaymentAmountText = "0";
            CancelEntryCommand.RaiseCanExecuteChanged();
            PayCommand.RaiseCanExecuteChanged();
            ReversePaymentCommand.RaiseCanExecuteChanged();
            _ = LoadEntryDetailsAsync();
        }
    }

    public string SelectedEntryId => SelectedEntry?.Id.ToString() ?? string.Empty;
    /// <summary>
    /// Amounts are formatted as pt-BR currency, so 1234.5 shows as "R$ 1.234,50" followed by the
    /// description and a bullet separator.
    /// </summary>
    public string SelectedEntryTitle => SelectedEntry is null ? "Nenhum lançamento selecionado" : $"{SelectedEntry.Description} • {SelectedEntry.Amount.ToString("C2", new CultureInfo("pt-BR"))}";
    public string SelectedEntryRemainingText => SelectedEntry is null ? string.Empty : $"Saldo em aberto: {SelectedEntry.RemainingAmount.ToString("C2", new CultureInfo("pt-BR"))}";

    public FinancialPaymentListItem? SelectedPayment
    {
        get => selectedPayment;
        set
        {
            if (!SetProperty(ref selectedPayment, value))
            {
                return;
            }

            ReversePaymentCommand.RaiseCanExecuteChanged();
        }
    }

    public FinancialCategoryListItem? SelectedCategory
    {
        get => selectedCategory;
        set
        {
            // Clearing the selection leaves the category form fields as they are.
            // ResetCategoryForm clears them explicitly after setting this to null.
            if (!SetProperty(ref selectedCategory, value) || value is null)
            {
                return;
            }

            // Copies the row into the form. SaveCategoryAsync then sends SelectedCategory's Id, so
            // saving edits this category instead of creating one.
            CategoryName = value.Name;
            CategoryType = value.Type;
            CategoryDescription = value.Description;
            CategoryIsActive = value.IsActive;
        }
    }

    /// <summary>
    /// This and the other filter setters below only store the value. The list changes on the next
    /// refresh or tab switch.
    /// </summary>
    public string SearchText
    {
        get => searchText;
        set => SetProperty(ref searchText, value);
    }

    /// <summary>
    /// Passed only to GetEntriesAsync, not to GetPaymentsAsync, so the payment history ignores it.
    /// It also appears in the printed filter text.
    /// </summary>
    public string PartyFilter
    {
        get => partyFilter;
        set => SetProperty(ref partyFilter, value);
    }

    private string partyFilter = string.Empty;

    public string StatusFilter
    {
        get => statusFilter;
        set => SetProperty(ref statusFilter, value);
    }

    public DateTime? DueFrom
    {
        get => dueFrom;
        set => SetProperty(ref dueFrom, value);
    }

    public DateTime? DueTo
    {
        get => dueTo;
        set => SetProperty(ref dueTo, value);
    }

    public string EntryKind
    {
        get => entryKind;
        set
        {
            if (!SetProperty(ref entryKind, value))
            {
                return;
            }

            // These derived properties all read EntryKind, so they are raised together. Rebuilding
            // the category options keeps the picker limited to the matching revenue or expense
            // type.
            OnPropertyChanged(nameof(PartyLabel));
            OnPropertyChanged(nameof(ShowsParty));
            OnPropertyChanged(nameof(IsCustomerKind));
            OnPropertyChanged(nameof(IsSupplierKind));
            LoadCategoryOptions();
            SaveEntryCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Only the two account kinds take a party. EXPENSE and REVENUE hide the party pickers.
    /// </summary>
    public bool IsCustomerKind => EntryKind == "RECEIVABLE";
    public bool IsSupplierKind => EntryKind == "PAYABLE";
    public bool ShowsParty => IsCustomerKind || IsSupplierKind;

    public string PartyLabel
    {
        get
        {
            return EntryKind switch
            {
                "PAYABLE" => "Fornecedor",
                "RECEIVABLE" => "Cliente",
                _ => "Esta opção não usa cliente nem fornecedor"
            };
        }
    }

    public FinancialCategoryListItem? SelectedCategoryOption
    {
        get => selectedCategoryOption;
        set => SetProperty(ref selectedCategoryOption, value);
    }

    public Customer? SelectedCustomer
    {
        get => selectedCustomer;
        set
        {
            if (!SetProperty(ref selectedCustomer, value))
            {
                return;
            }

            OnPropertyChanged(nameof(SelectedPartyId));
            SaveEntryCommand.RaiseCanExecuteChanged();
        }
    }

    public Supplier? SelectedSupplier
    {
        get => selectedSupplier;
        set
        {
            if (!SetProperty(ref selectedSupplier, value))
            {
                return;
            }

            OnPropertyChanged(nameof(SelectedPartyId));
            SaveEntryCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Picks the party that matches the kind, for example a supplier's Id when EntryKind is
    /// "PAYABLE". It is null for EXPENSE and REVENUE even when a customer or supplier is still
    /// selected.
    /// </summary>
    public Guid? SelectedPartyId => EntryKind switch
    {
        "RECEIVABLE" => SelectedCustomer?.Id,
        "PAYABLE" => SelectedSupplier?.Id,
        _ => null
    };

    public string Description
    {
        get => description;
        set
        {
            if (SetProperty(ref description, value))
            {
                SaveEntryCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string AmountText
    {
        get => amountText;
        set
        {
            // The amount text feeds SaveEntryCommand's TryParseMoney check, so every edit
            // re-evaluates whether saving is allowed.
            if (SetProperty(ref amountText, value))
            {
                SaveEntryCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public DateTime IssueDate
    {
        get => issueDate;
        set => SetProperty(ref issueDate, value);
    }

    public DateTime DueDate
    {
        get => dueDate;
        set => SetProperty(ref dueDate, value);
    }

    public string Reference
    {
        get => reference;
        set => SetProperty(ref reference, value);
    }

    public string Notes
    {
        get => notes;
        set => SetProperty(ref notes, value);
    }

    public string PaymentAmountText
    {
        get => paymentAmountText;
        set
        {
            // Re-raised on every edit because PayCommand parses this text and requires a value
            // above zero. "0", "" and "-5" all keep it disabled.
            if (SetProperty(ref paymentAmountText, value))
            {
                PayCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public DateTime PaymentDate
    {
        get => paymentDate;
        set => SetProperty(ref paymentDate, value);
    }

    public PosPaymentMethod? SelectedPaymentMethod
    {
        get => selectedPaymentMethod;
        set => SetProperty(ref selectedPaymentMethod, value);
    }

    public string PaymentNotes
    {
        get => paymentNotes;
        set => SetProperty(ref paymentNotes, value);
    }

    public string CategoryName
    {
        get => categoryName;
        set
        {
            if (SetProperty(ref categoryName, value))
            {
                SaveCategoryCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string CategoryType
    {
        get => categoryType;
        set => SetProperty(ref categoryType, value);
    }

    public string CategoryDescription
    {
        get => categoryDescription;
        set => SetProperty(ref categoryDescription, value);
    }

    public bool CategoryIsActive
    {
        get => categoryIsActive;
        set => SetProperty(ref categoryIsActive, value);
    }

    public bool IsBusy
    {
        get => isBusy;
        // Private so that only the async operations toggle it. A change re-raises all seven
        // predicates that read IsBusy, disabling them while an operation runs and restoring them
        // afterwards.
        private set
        {
            if (SetProperty(ref isBusy, value))
            {
                RefreshCommand.RaiseCanExecuteChanged();
                SaveEntryCommand.RaiseCanExecuteChanged();
                CancelEntryCommand.RaiseCanExecuteChanged();
                PayCommand.RaiseCanExecuteChanged();
                ReversePaymentCommand.RaiseCanExecuteChanged();
                SaveCategoryCommand.RaiseCanExecuteChanged();
                PrintCommand.RaiseCanExecuteChanged();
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
    /// Recomputed from Entries on every read. Adding to the collection does not notify these
    /// properties, so UpdateTotals must run after each reload.
    /// </summary>
    public decimal TotalAmount => Entries.Sum(item => item.Amount);
    public decimal TotalPaid => Entries.Sum(item => item.PaidAmount);
    public decimal TotalRemaining => Entries.Sum(item => item.RemainingAmount);
    /// <summary>
    /// Only overdue entries contribute, and only their remaining balance. Two overdue entries with
    /// 100 and 40 left and a paid one give 140.
    /// </summary>
    public decimal TotalOverdue => Entries.Where(item => item.IsOverdue).Sum(item => item.RemainingAmount);
    public string TotalAmountText => TotalAmount.ToString("C2", new CultureInfo("pt-BR"));
    public string TotalPaidText => TotalPaid.ToString("C2", new CultureInfo("pt-BR"));
    public string TotalRemainingText => TotalRemaining.ToString("C2", new CultureInfo("pt-BR"));
    public string TotalOverdueText => TotalOverdue.ToString("C2", new CultureInfo("pt-BR"));

    private void UpdateTotals()
    {
        OnPropertyChanged(nameof(TotalAmount));
        OnPropertyChanged(nameof(TotalPaid));
        OnPropertyChanged(nameof(TotalRemaining));
        OnPropertyChanged(nameof(TotalOverdue));
        OnPropertyChanged(nameof(TotalAmountText));
        OnPropertyChanged(nameof(TotalPaidText));
        OnPropertyChanged(nameof(TotalRemainingText));
        OnPropertyChanged(nameof(TotalOverdueText));
    }

    /// <summary>
    /// Full reload bound to RefreshCommand. Lookup lists are fetched first because
    /// LoadCategoryOptions filters allCategories and the payment method default needs
    /// paymentMethods. Entries, categories and payment history are then loaded in sequence.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;
        try
        {
            paymentMethods = await paymentMethodService.GetAsync(false);
            customers = await financialService.GetCustomersAsync();
            suppliers = await financialService.GetSuppliersAsync();
            allCategories = await financialService.GetCategoriesAsync(null, true);
            OnPropertyChanged(nameof(PaymentMethods));
            OnPropertyChanged(nameof(Customers));
            OnPropertyChanged(nameof(Suppliers));
            // Always resets the payment method to the first one, or null when the service returns
            // none, replacing any earlier choice.
            SelectedPaymentMethod = paymentMethods.FirstOrDefault();
            LoadCategoryOptions();
            await LoadEntriesAsync();
            await LoadCategoriesAsync();
            await LoadPaymentsAsync();
            StatusMessage = "Financeiro carregado com sucesso.";
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar o financeiro.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadEntriesAsync()
    {
        try
        {
            // The tab alone decides the entry type sent to the service. The date range is
            // converted so DueTo covers the whole chosen day.
            var entryType = IsPayableTab ? "PAYABLE" : "RECEIVABLE";
            var result = await financialService.GetEntriesAsync(entryType, StatusFilter, SearchText, ToUtc(DueFrom), ToUtc(DueTo, true), PartyFilter);
            // Cleared only after the service call succeeds, so a failed query leaves the previous
            // rows and totals visible.
            Entries.Clear();
            foreach (var item in result)
            {
                Entries.Add(item);
            }

            UpdateTotals();
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível consultar os lançamentos.";
        }
    }

    private async Task LoadEntryDetailsAsync()
    {
        // Payments are cleared and the payment selection dropped immediately, before the fetch. A
        // deselected entry therefore ends with an empty list.
        int load = ++detailsLoad;
        Payments.Clear();
        SelectedPayment = null;
        if (SelectedEntry is null)
        {
            return;
        }

        try
        {
            var details = await financialService.GetEntryAsync(SelectedEntry.Id);
            // A newer selection has started its own load, which fills the list.
            if (load != detailsLoad)
            {
                return;
            }

            selectedDetails = details;
            // A null details object adds no payments. The details are kept in selectedDetails,
            // which is not read anywhere else.
            foreach (var payment in selectedDetails?.Payments ?? [])
            {
                Payments.Add(payment);
            }
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar as baixas do lançamento.";
        }
    }

    private async Task LoadPaymentsAsync()
    {
        try
        {
            var entryType = IsPayableTab ? "PAYABLE" : "RECEIVABLE";
            // Uses the same tab type, search text and due range as the entry list, but without
            // PartyFilter or StatusFilter.
            paymentHistory = await financialService.GetPaymentsAsync(entryType, SearchText, ToUtc(DueFrom), ToUtc(DueTo, true), true);
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar o histórico de baixas.";
        }
    }

    private async Task LoadCategoriesAsync()
    {
        try
        {
            var result = await financialService.GetCategoriesAsync(null, true);
            Categories.Clear();
            foreach (var item in result)
            {
                Categories.Add(item);
            }
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar as categorias.";
        }
    }

    /// <summary>
    /// Keeps the current category when its type still matches. Otherwise it selects the first
    /// option, or null when no active category of that type exists. Example: switching from EXPENSE
    /// to REVENUE replaces an expense category with the first active revenue one.
    /// </summary>
    private void LoadCategoryOptions()
    {
        var expected = ExpectedCategoryType();
        // Inactive categories are left out of the entry picker but stay in Categories, so they can
        // still be edited and reactivated.
        categoryOptions = allCategories.Where(item => item.Type == expected && item.IsActive).ToArray();
        OnPropertyChanged(nameof(CategoryOptions));
        if (SelectedCategoryOption is null || SelectedCategoryOption.Type != expected)
        {
            SelectedCategoryOption = categoryOptions.FirstOrDefault();
        }
    }

    private async Task SaveEntryAsync()
    {
        // Re-checked here because the command may be executed without consulting its predicate.
        if (!TryParseMoney(AmountText, out var amount))
        {
            HasError = true;
            StatusMessage = "Informe um valor válido.";
            return;
        }

        var draft = new FinancialEntryDraft
        {
            EntryType = EntryKind is "RECEIVABLE" or "REVENUE" ? "RECEIVABLE" : "PAYABLE",
            PartyType = EntryKind switch
            {
                "PAYABLE" => "SUPPLIER",
                "RECEIVABLE" => "CUSTOMER",
                _ => "NONE"
            },
            CustomerId = SelectedCustomer?.Id,
            SupplierId = SelectedSupplier?.Id,
            CategoryId = SelectedCategoryOption?.Id ?? Guid.Empty,
            Description = Description,
            Reference = Reference,
            Amount = amount,
            IssueDateUtc = IssueDate.ToUniversalTime(),
            DueDateUtc = DueDate.ToUniversalTime(),
            Notes = Notes
        };
        // IsBusy is set only after validation, so the early return above leaves commands enabled.
        IsBusy = true;
        try
        {
            var result = await financialService.CreateAsync(draft);
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
            if (result.Succeeded)
            {
                // The form is reset before reloading. RefreshAsync then restores the previous
                // selection, which is replaced just below when the service returns the new Id.
                ResetForm();
                await RefreshAsync();
                // Selected after the reload, once the new row is in Entries.
                if (result.EntryId.HasValue)
                {
                    // Becomes null when the new entry falls outside the current tab or filters.
                    SelectedEntry = Entries.FirstOrDefault(item => item.Id == result.EntryId.Value);
                }
            }
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível registrar o lançamento.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task CancelEntryAsync()
    {
        if (SelectedEntry is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // Sends the entry form's Notes field as the cancellation text, not PaymentNotes.
            var result = await financialService.CancelAsync(SelectedEntry.Id, Notes);
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
            if (result.Succeeded)
            {
                await RefreshAsync();
            }
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível cancelar o lançamento.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task PayAsync()
    {
        // A null selection gets the same message as a bad amount. Positivity is enforced only by
        // PayCommand's predicate.
        if (SelectedEntry is null || !TryParseMoney(PaymentAmountText, out var amount))
        {
            HasError = true;
            StatusMessage = "Informe um valor de baixa válido.";
            return;
        }

        IsBusy = true;
        try
        {
            var result = await financialService.PayAsync(SelectedEntry.Id, new FinancialPaymentRequest
            {
                Amount = amount,
                PaymentDateUtc = PaymentDate.ToUniversalTime(),
                PosPaymentMethodId = SelectedPaymentMethod?.Id,
                Notes = PaymentNotes
            });
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
            if (result.Succeeded)
            {
                // The payment fields are cleared only on success, so a rejected payment can be
                // corrected and sent again.
                PaymentAmountText = "0";
                PaymentNotes = string.Empty;
                await RefreshAsync();
            }
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível registrar a baixa.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ReversePaymentAsync()
    {
        if (SelectedPayment is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // Only the payment Id is sent. The reload then refreshes balances and, through
            // reselection, that entry's payment list.
            var result = await financialService.ReverseAsync(SelectedPayment.Id);
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
            if (result.Succeeded)
            {
                await RefreshAsync();
            }
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível estornar a baixa.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SaveCategoryAsync()
    {
        IsBusy = true;
        try
        {
            // A null Id, after ResetCategoryForm, creates a category. A selected one is updated
            // with the form values.
            var result = await financialService.SaveCategoryAsync(new FinancialCategoryDraft
            {
                Id = SelectedCategory?.Id,
                Name = CategoryName,
                Type = CategoryType,
                Description = CategoryDescription,
                IsActive = CategoryIsActive
            });
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
            if (result.Succeeded)
            {
                // The form is reset before the reload, which drops the selection. Categories are
                // fetched again so allCategories and the entry picker include the change; the grid
                // then loads them once more through LoadCategoriesAsync.
                ResetCategoryForm();
                allCategories = await financialService.GetCategoriesAsync(null, true);
                LoadCategoryOptions();
                await LoadCategoriesAsync();
            }
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível salvar a categoria.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The Id is captured before reloading because Entries is cleared and refilled. The matching
    /// row is then selected again, which in turn reloads its payments through the SelectedEntry
    /// setter.
    /// </summary>
    private async Task RefreshAsync()
    {
        var selectedId = SelectedEntry?.Id;
        await LoadEntriesAsync();
        if (selectedId is not null)
        {
            // Becomes null when the entry no longer passes the filters, for example when a status
            // filter of OPEN drops a now settled entry.
            SelectedEntry = Entries.FirstOrDefault(item => item.Id == selectedId.Value);
        }
        else
        {
            SelectedEntry = null;
        }

        await LoadPaymentsAsync();
        // paymentHistory is a plain field, so the count needs an explicit notification after each
        // reload.
        OnPropertyChanged(nameof(HistoryCount));
    }

    /// <summary>
    /// The entry kind and category option are left as they were, so consecutive entries of the same
    /// type keep their category.
    /// </summary>
    private void ResetForm()
    {
        Description = string.Empty;
        Reference = string.Empty;
        Notes = string.Empty;
        AmountText = "0";
        IssueDate = DateTime.Today;
        DueDate = DateTime.Today;
        SelectedCustomer = null;
        SelectedSupplier = null;
    }

    private void ResetCategoryForm()
    {
        // Cleared first so the next save creates a new category. The setter's null branch leaves
        // the fields, which the lines below reset.
        SelectedCategory = null;
        CategoryName = string.Empty;
        CategoryType = "EXPENSE";
        CategoryDescription = string.Empty;
        CategoryIsActive = true;
    }

    /// <summary>
    /// Prints the rows currently in Entries, in their order, with the active filters as a subtitle.
    /// Each row has eight cells to match the eight columns and eight alignments, and the totals
    /// reuse the formatted summary properties.
    /// </summary>
    private void PrintReport()
    {
        var report = new ReportData
        {
            Title = EntriesTitle,
            Filters = BuildFilterText(),
            Columns = ["Descrição", "Parte", "Categoria", "Vencimento", "Valor", "Baixa", "Saldo", "Situação"],
            Alignments = [ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Left, ReportColumnAlignment.Center, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Right, ReportColumnAlignment.Center],
            Rows = Entries.Select(item => new[] { item.Description, item.PartyName, item.CategoryName, item.DueDateText, item.Amount.ToString("C2", new CultureInfo("pt-BR")), item.PaidAmount.ToString("C2", new CultureInfo("pt-BR")), item.RemainingAmount.ToString("C2", new CultureInfo("pt-BR")), item.StatusText }).ToArray(),
            Totals = [("Total", TotalAmountText), ("Baixa", TotalPaidText), ("Saldo", TotalRemainingText), ("Vencido", TotalOverdueText)]
        };
        new ReportWindow(report, true, true).ShowDialog();
    }

    public int HistoryCount => paymentHistory.Count;

    private string BuildFilterText()
    {
        var terms = new List<string>();
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            terms.Add($"Busca: {SearchText.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(PartyFilter))
        {
            terms.Add($"Parte: {PartyFilter.Trim()}");
        }

        if (StatusFilter != "ALL")
        {
            // Shows the status label when the code is known and falls back to the raw code
            // otherwise.
            terms.Add($"Situação: {StatusOptions.FirstOrDefault(item => item.Code == StatusFilter)?.Label ?? StatusFilter}");
        }

        if (DueFrom is not null || DueTo is not null)
        {
            // An open-ended range names the missing side: only DueTo set gives "Vencimento: início
            // até" followed by that day.
            terms.Add($"Vencimento: {DueFrom?.ToString("dd/MM/yyyy") ?? "início"} até {DueTo?.ToString("dd/MM/yyyy") ?? "hoje"}");
        }

        return terms.Count == 0 ? "Todos os lançamentos" : string.Join(" • ", terms);
    }

    private string ExpectedCategoryType()
    {
        // REVENUE and RECEIVABLE share revenue categories, and EXPENSE and PAYABLE share expense
        // categories.
        return EntryKind is "RECEIVABLE" or "REVENUE" ? "REVENUE" : "EXPENSE";
    }

    /// <summary>
    /// Turns a picked local day into a UTC bound. The time of day is dropped; with endOfDay the
    /// value becomes the last tick of that local day, 23:59:59.9999999, so entries due at any time
    /// that day are included.
    /// </summary>
    private static DateTime? ToUtc(DateTime? localDate, bool endOfDay = false)
    {
        if (localDate is null)
        {
            return null;
        }

        var date = localDate.Value.Date;
        if (endOfDay)
        {
            date = date.AddDays(1).AddTicks(-1);
        }

        // The kind is forced to Local so ToUniversalTime always applies the machine's offset,
        // whatever kind the picker produced.
        return DateTime.SpecifyKind(date, DateTimeKind.Local).ToUniversalTime();
    }

    /// <summary>
    /// Tries pt-BR first, so "1.234,56" gives 1234.56. The invariant culture is only tried when
    /// pt-BR rejects the text, so "1,234.56" also gives 1234.56, or when a point followed by one or
    /// two digits, with no comma, is the decimal mark, so "10.50" gives 10.5 and not pt-BR's 1050.
    /// NumberStyles.Number accepts sign, group separators and a decimal point, but no currency
    /// symbol.
    /// </summary>
    private static bool TryParseMoney(string value, out decimal result)
    {
        // && binds tighter than ||, so the pt-BR attempt runs only when the pattern fails to
        // match, and the invariant culture is the fallback in every other case. "1.234" has three
        // digits after the point, so the pattern fails and pt-BR returns 1234.
        return !Regex.IsMatch(value ?? string.Empty, @"^[^,]*\.\d{1,2}\s*$") && decimal.TryParse(value, NumberStyles.Number, new CultureInfo("pt-BR"), out result) ||
               decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// Codes are sent to the service as StatusFilter. BuildFilterText looks up their labels for the
    /// printed report.
    /// </summary>
    public IReadOnlyList<FinancialStatusOption> StatusOptions { get; } =
    [
        new("ALL", "Todas as situações"),
        new("OPEN", "Em aberto"),
        new("PARTIAL", "Parciais"),
        new("OVERDUE", "Vencidas"),
        new("SETTLED", "Quitadas"),
        new("CANCELLED", "Canceladas")
    ];

    /// <summary>
    /// Only PAYABLE and RECEIVABLE take a party. REVENUE is saved as RECEIVABLE and EXPENSE as
    /// PAYABLE, as in SaveEntryAsync.
    /// </summary>
    public IReadOnlyList<FinanceEntryKindOption> EntryKindOptions { get; } =
    [
        new("EXPENSE", "Despesa"),
        new("PAYABLE", "Conta a pagar"),
        new("REVENUE", "Receita"),
        new("RECEIVABLE", "Conta a receber")
    ];

    /// <summary>
    /// Codes match ExpectedCategoryType, so a category saved with one of these types appears in the
    /// entry picker for the corresponding kinds.
    /// </summary>
    public IReadOnlyList<FinanceCategoryTypeOption> CategoryTypeOptions { get; } =
    [
        new("EXPENSE", "Despesa"),
        new("REVENUE", "Receita")
    ];
}
