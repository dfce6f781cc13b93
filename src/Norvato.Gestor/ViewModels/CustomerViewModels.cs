/*
 * Two view models drive the customer screens: a list that searches, selects, toggles and deletes
 * customers, and an editor that loads, fills and saves one customer. The list never opens windows
 * itself. It raises EditorRequested, DeleteRequested and PrintRequested, builds editors through
 * CreateEditor, and does the deletion only when DeleteCustomerAsync is called. In the editor,
 * typing a complete CNPJ or CEP starts an automatic lookup that fills only blank fields, while the
 * lookup commands overwrite them. The IsBusy, IsLookingUp and IsLookingUpCep flags gate every
 * editor command, and an existing customer needs LoadAsync after construction.
 */
using System.Collections.ObjectModel;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

/// <summary>
/// Holds one customer's fields for editing. Save and the CNPJ and CEP lookups share three busy
/// flags, so while any of them runs, every command is disabled.
/// </summary>
public sealed class CustomerEditorViewModel : ViewModelBase
{
    private readonly CustomerService customerService;
    private readonly SaleService saleService;
    private readonly CnpjLookupService cnpjLookupService;
    private readonly CepLookupService cepLookupService;
    /// <summary>
    /// Fixed at construction and required by every command's CanExecute. The property setters do
    /// not check it, so fields can still change through bindings.
    /// </summary>
    private readonly bool canEdit;
    private bool isBusy;
    private bool isLookingUp;
    private bool isLookingUpCep;
    /// <summary>
    /// Set while LoadAsync, Apply or ApplyCep assign fields in a batch, so that assigning Cep there
    /// does not start TryAutoLookupCepAsync in the middle of the batch.
    /// </summary>
    private bool suppressAutoCepLookup;
    private bool hasError;
    private string name = string.Empty;
    private string tradeName = string.Empty;
    private string document = string.Empty;
    private string stateRegistration = string.Empty;
    private string phone = string.Empty;
    private string whatsapp = string.Empty;
    private string email = string.Empty;
    private string cep = string.Empty;
    private string street = string.Empty;
    private string number = string.Empty;
    private string complement = string.Empty;
    private string neighborhood = string.Empty;
    private string city = string.Empty;
    private string state = string.Empty;
    private string observations = string.Empty;
    private bool isActive = true;
    /// <summary>
    /// Digits of the last CEP sent to an automatic lookup. It is recorded before the request is
    /// made, so a CEP that failed is not retried automatically; the CEP command can still retry it.
    /// </summary>
    private string autoLookedUpCep = string.Empty;
    private string statusMessage = string.Empty;
    /// <summary>
    /// Normalized digits of the last CNPJ sent to an automatic lookup, or of the stored document
    /// set by LoadAsync. Typing the same number again does not start another automatic request.
    /// </summary>
    private string autoLookedUpDocument = string.Empty;

    public IReadOnlyList<BrazilianState> StateOptions { get; } = BrazilianStates.All;
    public ObservableCollection<SaleListItem> SalesHistory { get; } = [];

    public CustomerEditorViewModel(CustomerService customerService, SaleService saleService, CnpjLookupService cnpjLookupService, CepLookupService cepLookupService, bool canEdit, Guid? customerId = null)
    {
        this.customerService = customerService;
        this.saleService = saleService;
        this.cnpjLookupService = cnpjLookupService;
        this.cepLookupService = cepLookupService;
        this.canEdit = canEdit;
        CustomerId = customerId;
        // Save needs a non-blank Name and no running lookup, so a lookup cannot rewrite fields
        // while the draft is being built. The Name setter re-evaluates this because Name is the
        // only field the predicate reads.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => canEdit && !IsBusy && !IsLookingUp && !IsLookingUpCep && !string.IsNullOrWhiteSpace(Name));
        LookupCommand = new AsyncRelayCommand(() => LookupAsync(overwrite: true), () => canEdit && !IsBusy && !IsLookingUp && !IsLookingUpCep && IsLookupAvailable);
        // Both lookup commands pass overwrite: true, so values returned by the service replace
        // what the user already typed. The automatic paths pass false.
        CepLookupCommand = new AsyncRelayCommand(() => LookupCepAsync(overwrite: true), () => canEdit && !IsBusy && !IsLookingUp && !IsLookingUpCep && CepLookupService.IsSupported(Cep));
    }

    public override string Title => CustomerId.HasValue ? "Editar cliente" : "Novo cliente";
    public Guid? CustomerId { get; }

    public string Name
    {
        get => name;
        set
        {
            // The value is stored after TextNormalizer.ToUpperName, so SetProperty compares the
            // normalized text. Save is re-evaluated only when that normalized text changes.
            if (SetProperty(ref name, TextNormalizer.ToUpperName(value)))
            {
                SaveCommand.RaiseCanExecuteChanged();
            }
        }
    }
    public string TradeName { get => tradeName; set => SetProperty(ref tradeName, TextNormalizer.ToUpperName(value)); }
    public string Document
    {
        get => document;
        set
        {
            if (SetProperty(ref document, value))
            {
                SaveCommand.RaiseCanExecuteChanged();
                LookupCommand.RaiseCanExecuteChanged();
                // The task is discarded so the setter returns at once. Lookup failures inside
                // LookupAsync end up in StatusMessage, not in the setter.
                _ = TryAutoLookupAsync();
            }
        }
    }
    public string StateRegistration { get => stateRegistration; set => SetProperty(ref stateRegistration, value); }
    public string Phone { get => phone; set => SetProperty(ref phone, TextNormalizer.FormatPhone(value)); }
    public string WhatsApp { get => whatsapp; set => SetProperty(ref whatsapp, TextNormalizer.FormatPhone(value)); }
    public string Email { get => email; set => SetProperty(ref email, value); }
    public string Cep
    {
        get => cep;
        set
        {
            if (SetProperty(ref cep, value))
            {
                CepLookupCommand.RaiseCanExecuteChanged();
                if (!suppressAutoCepLookup)
                {
                    _ = TryAutoLookupCepAsync();
                }
            }
        }
    }
    public string Street { get => street; set => SetProperty(ref street, TextNormalizer.ToUpperName(value)); }
    public string Number { get => number; set => SetProperty(ref number, value); }
    public string Complement { get => complement; set => SetProperty(ref complement, value); }
    public string Neighborhood { get => neighborhood; set => SetProperty(ref neighborhood, TextNormalizer.ToUpperName(value)); }
    public string City { get => city; set => SetProperty(ref city, TextNormalizer.ToUpperName(value)); }
    /// <summary>
    /// When BrazilianStates.Normalize returns null, the raw text goes through ToUpperName and is
    /// then upper-cased invariantly, so text that is not a known state is still stored.
    /// </summary>
    public string State { get => state; set => SetProperty(ref state, BrazilianStates.Normalize(value) ?? TextNormalizer.ToUpperName(value).ToUpperInvariant()); }
    public bool IsTestEnvironment => AppRuntimeInfo.IsTestMode;
    public string EnvironmentBannerMessage => AppRuntimeInfo.BannerMessage;
    public string Observations { get => observations; set => SetProperty(ref observations, value); }
    public bool IsActive { get => isActive; set => SetProperty(ref isActive, value); }
    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (SetProperty(ref isBusy, value))
            {
                RaiseCommandStates();
            }
        }
    }
    public bool IsLookingUp
    {
        get => isLookingUp;
        private set
        {
            if (SetProperty(ref isLookingUp, value))
            {
                RaiseCommandStates();
            }
        }
    }
    /// <summary>
    /// Computed with no backing field, so nothing raises its change notification automatically;
    /// TryAutoLookupAsync raises it on every Document change.
    /// </summary>
    public bool IsLookupAvailable => CnpjLookupService.IsSupportedDocument(Document);
    public bool IsLookingUpCep
    {
        get => isLookingUpCep;
        private set
        {
            if (SetProperty(ref isLookingUpCep, value))
            {
                RaiseCommandStates();
            }
        }
    }
    public string StatusMessage
    {
        get => statusMessage;
        set
        {
            if (SetProperty(ref statusMessage, value))
            {
                OnPropertyChanged(nameof(HasStatus));
            }
        }
    }
    public bool HasStatus => !string.IsNullOrWhiteSpace(statusMessage);
    public bool HasError { get => hasError; private set => SetProperty(ref hasError, value); }
    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand LookupCommand { get; }
    public AsyncRelayCommand CepLookupCommand { get; }

    public event EventHandler<CustomerEditorResult>? Saved;
    public event EventHandler? CloseRequested;

    /// <summary>
    /// A new customer (no id) has nothing to load and returns before IsBusy is set. A missing
    /// record sets the error message and leaves every field empty.
    /// </summary>
    public async Task LoadAsync()
    {
        if (!CustomerId.HasValue)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var customer = await customerService.GetEntityAsync(CustomerId.Value).ConfigureAwait(true);
            if (customer is null)
            {
                HasError = true;
                StatusMessage = "Cliente não encontrado.";
                return;
            }

            Name = customer.Name;
            TradeName = customer.TradeName;
            // Recorded before Document is assigned, so the stored CNPJ is not looked up again on
            // open and retyping the same document does not trigger another automatic lookup.
            autoLookedUpDocument = DocumentValidator.Normalize(customer.Document);
            Document = customer.Document;
            StateRegistration = customer.StateRegistration;
            Phone = customer.Phone;
            WhatsApp = customer.WhatsApp;
            Email = customer.Email;
            // Every address field is assigned with suppression on, so the stored CEP does not
            // start a lookup that could fill or reorder the stored address.
            suppressAutoCepLookup = true;
            try
            {
                Cep = customer.Cep;
                Street = customer.Street;
                Number = customer.Number;
                Complement = customer.Complement;
                Neighborhood = customer.Neighborhood;
                City = customer.City;
                State = customer.State;
            }
            finally
            {
                suppressAutoCepLookup = false;
            }
            Observations = customer.Observations;
            IsActive = customer.IsActive;
            // The sales history is loaded while IsBusy is still true. If it throws, the catch
            // below reports the whole load as failed, even though the fields are already filled.
            await LoadSalesHistoryAsync().ConfigureAwait(true);
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar o cliente.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void RequestClose() => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// All three commands read all three busy flags, so a change to any flag must refresh each of
    /// them.
    /// </summary>
    private void RaiseCommandStates()
    {
        SaveCommand.RaiseCanExecuteChanged();
        LookupCommand.RaiseCanExecuteChanged();
        CepLookupCommand.RaiseCanExecuteChanged();
    }

    private async Task LoadSalesHistoryAsync()
    {
        if (!CustomerId.HasValue)
        {
            return;
        }

        // Only sales with the status "COMPLETED" are requested. The collection is cleared and
        // refilled, so repeated calls replace the list instead of appending to it.
        var history = await saleService.GetForCustomerAsync(CustomerId.Value, "COMPLETED").ConfigureAwait(true);
        SalesHistory.Clear();
        foreach (var sale in history)
        {
            SalesHistory.Add(sale);
        }
    }

    /// <summary>
    /// Runs on every Document change. It looks up only when the normalized text has exactly 14
    /// digits, passes DocumentValidator.IsValid and differs from autoLookedUpDocument. For example,
    /// typing a CNPJ one digit at a time triggers the lookup only on the fourteenth digit, and only
    /// if the number is valid.
    /// </summary>
    private async Task TryAutoLookupAsync()
    {
        OnPropertyChanged(nameof(IsLookupAvailable));
        LookupCommand.RaiseCanExecuteChanged();
        var digits = DocumentValidator.Normalize(Document);
        if (digits.Length != 14 || !DocumentValidator.IsValid(digits) || digits == autoLookedUpDocument)
        {
            return;
        }

        // Recorded before the await, so another Document change arriving during the request with
        // the same digits is ignored rather than starting a second lookup.
        autoLookedUpDocument = digits;
        await LookupAsync(overwrite: false).ConfigureAwait(true);
    }

    /// <summary>
    /// Returns at once if a CNPJ lookup is already running, so the automatic path and the command
    /// never run together.
    /// </summary>
    private async Task LookupAsync(bool overwrite)
    {
        if (IsLookingUp)
        {
            return;
        }

        IsLookingUp = true;
        HasError = false;
        StatusMessage = string.Empty;
        try
        {
            var result = await cnpjLookupService.LookupAsync(Document).ConfigureAwait(true);
            if (!result.Succeeded)
            {
                HasError = true;
                StatusMessage = result.Message;
                return;
            }

            // A successful result is applied even for an inactive company. HasError then follows
            // IsInactive, so the service message is shown as an error while the fields stay
            // filled.
            Apply(result, overwrite);
            HasError = result.IsInactive;
            StatusMessage = result.Message;
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível consultar o CNPJ. Preencha os dados manualmente.";
        }
        finally
        {
            IsLookingUp = false;
        }
    }

    /// <summary>
    /// Fills name, trade name, address, e-mail and phone from the CNPJ result. Document,
    /// StateRegistration, WhatsApp, Observations and IsActive are never changed here.
    /// </summary>
    private void Apply(CnpjLookupResult result, bool overwrite)
    {
        suppressAutoCepLookup = true;
        try
        {
            Name = Fill(Name, result.LegalName, overwrite);
            TradeName = Fill(TradeName, result.TradeName, overwrite);
            Cep = Fill(Cep, result.Cep, overwrite);
            Street = Fill(Street, result.Street, overwrite);
            Number = Fill(Number, result.Number, overwrite);
            Complement = Fill(Complement, result.Complement, overwrite);
            Neighborhood = Fill(Neighborhood, result.Neighborhood, overwrite);
            City = Fill(City, result.City, overwrite);
            State = Fill(State, result.State, overwrite);
            Email = Fill(Email, result.Email, overwrite);
            Phone = Fill(Phone, result.Phone, overwrite);
        }
        finally
        {
            suppressAutoCepLookup = false;
        }
        // Re-evaluates Save once after the whole batch, in addition to any evaluation the Name
        // setter already made.
        SaveCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Works like TryAutoLookupAsync but needs exactly 8 digits. For example, "01310-100" gives
    /// "01310100", which passes, while a 7-digit entry is ignored.
    /// </summary>
    private async Task TryAutoLookupCepAsync()
    {
        if (IsLookingUpCep)
        {
            return;
        }

        var digits = TextNormalizer.OnlyDigits(Cep);
        if (digits.Length != 8 || digits == autoLookedUpCep)
        {
            return;
        }

        autoLookedUpCep = digits;
        await LookupCepAsync(overwrite: false).ConfigureAwait(true);
    }

    /// <summary>
    /// Unlike LookupAsync, this does not clear StatusMessage before the request, so a previous
    /// message stays visible until the CEP result arrives.
    /// </summary>
    private async Task LookupCepAsync(bool overwrite)
    {
        if (IsLookingUpCep)
        {
            return;
        }

        IsLookingUpCep = true;
        try
        {
            var result = await cepLookupService.LookupAsync(Cep).ConfigureAwait(true);
            if (!result.Succeeded)
            {
                HasError = true;
                StatusMessage = result.Message;
                return;
            }

            ApplyCep(result, overwrite);
            // A successful CEP result clears HasError, including an error left over from an
            // earlier CNPJ lookup.
            HasError = false;
            StatusMessage = result.Message;
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível consultar o CEP. Preencha o endereço manualmente.";
        }
        finally
        {
            IsLookingUpCep = false;
        }
    }

    /// <summary>
    /// Only five address fields come from a CEP result; Number, Cep and the contact fields are left
    /// as they are.
    /// </summary>
    private void ApplyCep(CepLookupResult result, bool overwrite)
    {
        suppressAutoCepLookup = true;
        try
        {
            Street = Fill(Street, result.Street, overwrite);
            Complement = Fill(Complement, result.Complement, overwrite);
            Neighborhood = Fill(Neighborhood, result.Neighborhood, overwrite);
            City = Fill(City, result.City, overwrite);
            State = Fill(State, result.State, overwrite);
        }
        finally
        {
            suppressAutoCepLookup = false;
        }
    }

    /// <summary>
    /// Blank incoming text never erases anything, even with overwrite. Otherwise the trimmed
    /// incoming value wins when overwrite is set or current is blank. For example, current "RUA A"
    /// and incoming " Rua B " give "RUA A" without overwrite and "Rua B" with it, before the
    /// property setter normalizes the result. Incoming must not be null because Trim is called on
    /// it.
    /// </summary>
    private static string Fill(string current, string incoming, bool overwrite)
    {
        var value = incoming.Trim();
        if (value.Length == 0)
        {
            return current;
        }

        return !overwrite && !string.IsNullOrWhiteSpace(current) ? current : value;
    }

    /// <summary>
    /// Snapshots every field into a CustomerDraft and lets CustomerService validate and persist it.
    /// The service's message is shown whether the save succeeds or fails.
    /// </summary>
    private async Task SaveAsync()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;
        try
        {
            var draft = new CustomerDraft
            {
                Id = CustomerId,
                Name = Name,
                TradeName = TradeName,
                Document = Document,
                StateRegistration = StateRegistration,
                Phone = Phone,
                WhatsApp = WhatsApp,
                Email = Email,
                Cep = Cep,
                Street = Street,
                Number = Number,
                Complement = Complement,
                Neighborhood = Neighborhood,
                City = City,
                State = State,
                Observations = Observations,
                IsActive = IsActive
            };

            var result = await customerService.SaveAsync(draft).ConfigureAwait(true);
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
            // On success the history is reloaded before Saved is raised, so subscribers see it up
            // to date. CustomerId is get-only, so for a new customer the reload returns at once.
            if (result.Succeeded)
            {
                await LoadSalesHistoryAsync().ConfigureAwait(true);
                Saved?.Invoke(this, new CustomerEditorResult(result.Message));
            }
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível salvar o cliente.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}

/// <summary>
/// Passed with Saved and carries the service's success message to whoever opened the editor.
/// </summary>
public sealed class CustomerEditorResult(string message)
{
    public string Message { get; } = message;
}

/// <summary>
/// Passed with EditorRequested. A null Id asks for a new customer, and a value asks to edit that
/// customer.
/// </summary>
public sealed class CustomerEditorRequest(Guid? id)
{
    public Guid? Id { get; } = id;
}

/// <summary>
/// Lists customers matching SearchText and IncludeInactive and keeps the selection across reloads.
/// Editing, deleting and printing are handed to the view through events.
/// </summary>
public sealed class CustomerViewModel : ViewModelBase
{
    private readonly CustomerService customerService;
    private readonly SaleService saleService;
    private readonly CnpjLookupService cnpjLookupService;
    private readonly CepLookupService cepLookupService;
    private readonly ReportService reportService;
    private CustomerListItem? selectedCustomer;
    private bool includeInactive;
    private bool isBusy;
    private bool hasError;
    private string searchText = string.Empty;
    private string statusMessage = string.Empty;

    public ObservableCollection<CustomerListItem> Customers { get; } = [];

    /// <summary>
    /// canViewReports is stored as CanPrint, which gates PrintCommand. CanPrintDocuments and
    /// CanGeneratePdf are only exposed as properties here.
    /// </summary>
    public CustomerViewModel(CustomerService customerService, SaleService saleService, CnpjLookupService cnpjLookupService, CepLookupService cepLookupService, ReportService reportService, bool canEdit, bool canViewReports, bool canPrintDocuments, bool canGeneratePdf)
    {
        this.customerService = customerService;
        this.saleService = saleService;
        this.cnpjLookupService = cnpjLookupService;
        this.cepLookupService = cepLookupService;
        this.reportService = reportService;
        CanEdit = canEdit;
        CanPrint = canViewReports;
        CanPrintDocuments = canPrintDocuments;
        CanGeneratePdf = canGeneratePdf;
        // Refresh and Search both run LoadAsync with the current SearchText and IncludeInactive.
        // Changing either property does not reload anything by itself.
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        SearchCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        NewCommand = new RelayCommand(_ => RequestEditor(null), _ => CanEdit);
        EditCommand = new RelayCommand(_ => RequestEditor(SelectedCustomer?.Id), _ => CanEdit && SelectedCustomer is not null);
        DeleteCommand = new RelayCommand(_ => RequestDelete(), _ => CanEdit && SelectedCustomer is not null);
        ToggleActiveCommand = new AsyncRelayCommand(ToggleActiveAsync, () => CanEdit && !IsBusy && SelectedCustomer is not null);
        // Printing only raises PrintRequested. The subscriber is expected to call
        // GeneratePrintAsync with the user's choice.
        PrintCommand = new RelayCommand(_ => PrintRequested?.Invoke(this, EventArgs.Empty), _ => CanPrint && !IsBusy);
    }

    public override string Title => "Clientes";
    public bool CanEdit { get; }
    public bool CanPrint { get; }
    public bool CanPrintDocuments { get; }
    public bool CanGeneratePdf { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand SearchCommand { get; }
    public RelayCommand NewCommand { get; }
    public RelayCommand EditCommand { get; }
    public RelayCommand DeleteCommand { get; }
    public AsyncRelayCommand ToggleActiveCommand { get; }
    public RelayCommand PrintCommand { get; }

    /// <summary>
    /// Edit, Delete and ToggleActive all depend on the selection, so each of them is re-evaluated
    /// when it changes.
    /// </summary>
    public CustomerListItem? SelectedCustomer
    {
        get => selectedCustomer;
        set
        {
            if (SetProperty(ref selectedCustomer, value))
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
                OnPropertyChanged(nameof(HasStatus));
            }
        }
    }
    public bool HasStatus => !string.IsNullOrWhiteSpace(statusMessage);
    public bool HasError { get => hasError; private set => SetProperty(ref hasError, value); }
    /// <summary>
    /// Computed from Customers and notified only by LoadAsync, after the collection has been
    /// refilled.
    /// </summary>
    public bool IsEmpty => Customers.Count == 0;

    public event EventHandler<CustomerEditorRequest>? EditorRequested;
    public event EventHandler<CustomerDeleteRequest>? DeleteRequested;
    public event EventHandler? PrintRequested;

    public async Task LoadAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;
        try
        {
            var items = await customerService.GetAsync(SearchText, IncludeInactive);
            // The id is read before Customers is cleared, so the same customer can be selected
            // again in the new list.
            var selectedId = SelectedCustomer?.Id;
            Customers.Clear();
            foreach (var item in items)
            {
                Customers.Add(item);
            }

            // The selection is restored by id because the reload produces new item objects. For
            // example, if customer X is still present it stays selected; if the search now
            // excludes X, the first row is selected; an empty result leaves the selection null.
            SelectedCustomer = Customers.FirstOrDefault(item => item.Id == selectedId) ?? Customers.FirstOrDefault();
            OnPropertyChanged(nameof(IsEmpty));
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar os clientes.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Bypasses EditCommand's CanExecute, so RequestEditor checks CanEdit itself.
    /// </summary>
    public void RequestEdit() => RequestEditor(SelectedCustomer?.Id);

    /// <summary>
    /// The editor gets this list's services and CanEdit, so its commands follow the same
    /// permission.
    /// </summary>
    public CustomerEditorViewModel CreateEditor(Guid? id) => new(customerService, saleService, cnpjLookupService, cepLookupService, CanEdit, id);

    /// <summary>
    /// A CustomerId in the selection prints that customer's sheet. Otherwise it prints the whole
    /// list for the current SearchText, filtered by the selection's Status rather than by
    /// IncludeInactive.
    /// </summary>
    public Task<ReportResult> GeneratePrintAsync(CustomerPrintSelection selection, CancellationToken cancellationToken = default) => selection.CustomerId.HasValue
        ? reportService.CustomerSheetAsync(selection.CustomerId.Value, cancellationToken)
        : reportService.GenerateAsync(new ReportQuery { Kind = "CUSTOMERS", Search = SearchText, CustomerStatus = selection.Status }, cancellationToken);

    private void RequestEditor(Guid? id)
    {
        if (CanEdit)
        {
            EditorRequested?.Invoke(this, new CustomerEditorRequest(id));
        }
    }

    /// <summary>
    /// Only announces the request with the id and both names; nothing is deleted until
    /// DeleteCustomerAsync is called.
    /// </summary>
    private void RequestDelete()
    {
        if (SelectedCustomer is not null)
        {
            DeleteRequested?.Invoke(this, new CustomerDeleteRequest(SelectedCustomer.Id, SelectedCustomer.TradeName, SelectedCustomer.Name));
        }
    }

    /// <summary>
    /// The list is reloaded whether or not the delete succeeded. The nested LoadAsync sets IsBusy
    /// to false in its own finally, so commands re-enable before the result message is assigned.
    /// </summary>
    public async Task DeleteCustomerAsync(Guid id)
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;
        try
        {
            var result = await customerService.DeleteAsync(id);
            // Reloaded first, since LoadAsync clears the message.
            await LoadAsync();
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível excluir o cliente.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Asks the service to flip IsActive for the selected customer. The list is reloaded only on
    /// success, and LoadAsync keeps the same customer selected by id.
    /// </summary>
    private async Task ToggleActiveAsync()
    {
        if (SelectedCustomer is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var result = await customerService.SetActiveAsync(SelectedCustomer.Id, !SelectedCustomer.IsActive);
            // Reloaded first, since LoadAsync clears the message.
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
            StatusMessage = "Não foi possível alterar o cliente.";
        }
        finally
        {
            IsBusy = false;
        }
    }
}

/// <summary>
/// Carries what a delete confirmation needs. DisplayName prefers the trade name and falls back to
/// the name when the trade name is blank, so ("", "LOJA A") shows "LOJA A".
/// </summary>
public sealed class CustomerDeleteRequest(Guid id, string tradeName, string name)
{
    public Guid Id { get; } = id;
    public string DisplayName => string.IsNullOrWhiteSpace(tradeName) ? name : tradeName;
}
