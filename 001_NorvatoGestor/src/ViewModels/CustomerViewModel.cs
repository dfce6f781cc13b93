using System.Collections.ObjectModel;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

/// <summary>
/// Customer register with the selected customer's completed sales. Editing commands depend on
/// canEdit.
/// </summary>
public sealed class CustomerViewModel : ViewModelBase
{
    private readonly CustomerService customerService;
    private readonly SaleService saleService;
    private CustomerListItem? selectedCustomer;
    private string searchText = string.Empty;
    private bool includeInactive;
    private bool isEditing;
    private bool isBusy;
    private string statusMessage = string.Empty;
    private bool hasError;
    private string name = string.Empty;
    private string document = string.Empty;
    private string phone = string.Empty;
    private string whatsApp = string.Empty;
    private string email = string.Empty;
    private string address = string.Empty;
    private string observations = string.Empty;
    private bool isActive = true;

    public CustomerViewModel(CustomerService customerService, SaleService saleService, bool canEdit)
    {
        this.customerService = customerService;
        this.saleService = saleService;
        CanEdit = canEdit;
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        // CanEdit is fixed at construction, so edit commands stay disabled for the whole life of
        // the view model when it is false.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => CanEdit && !IsBusy && !string.IsNullOrWhiteSpace(Name));
        NewCommand = new RelayCommand(_ => ResetForm(), _ => CanEdit);
        CancelCommand = new RelayCommand(_ => ResetForm(), _ => CanEdit);
        ToggleActiveCommand = new AsyncRelayCommand(ToggleActiveAsync, () => CanEdit && !IsBusy && SelectedCustomer is not null);
    }

    public override string Title => "Clientes";
    public bool CanEdit { get; }
    public ObservableCollection<CustomerListItem> Customers { get; } = [];
    public ObservableCollection<SaleListItem> SalesHistory { get; } = [];
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand SaveCommand { get; }
    public RelayCommand NewCommand { get; }
    public RelayCommand CancelCommand { get; }
    public AsyncRelayCommand ToggleActiveCommand { get; }

    public CustomerListItem? SelectedCustomer
    {
        get => selectedCustomer;
        set
        {
            // Picking a customer starts a detail load that is not awaited. A null selection starts
            // nothing and leaves the form as is.
            if (SetProperty(ref selectedCustomer, value) && value is not null) _ = LoadSelectedAsync(value.Id);
        }
    }

    public string SearchText
    {
        get => searchText;
        set => SetProperty(ref searchText, value);
    }

    public bool IncludeInactive
    {
        get => includeInactive;
        set => SetProperty(ref includeInactive, value);
    }

    public string Name
    {
        get => name;
        set
        {
            // The value is stored after ToUpperName normalization, so Name may differ from what
            // was assigned. Values loaded from a customer are normalized too.
            if (SetProperty(ref name, TextNormalizer.ToUpperName(value))) SaveCommand.RaiseCanExecuteChanged();
        }
    }

    public string Document
    {
        get => document;
        set => SetProperty(ref document, value);
    }

    public string Phone
    {
        get => phone;
        set => SetProperty(ref phone, value);
    }

    public string WhatsApp
    {
        get => whatsApp;
        set => SetProperty(ref whatsApp, value);
    }

    public string Email
    {
        get => email;
        set => SetProperty(ref email, value);
    }

    public string Address
    {
        get => address;
        set => SetProperty(ref address, value);
    }

    public string Observations
    {
        get => observations;
        set => SetProperty(ref observations, value);
    }

    public bool IsActive
    {
        get => isActive;
        set => SetProperty(ref isActive, value);
    }

    public bool IsEditing
    {
        get => isEditing;
        private set
        {
            if (SetProperty(ref isEditing, value)) OnPropertyChanged(nameof(FormTitle));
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
                SaveCommand.RaiseCanExecuteChanged();
                ToggleActiveCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string FormTitle => IsEditing ? "Editar cliente" : "Novo cliente";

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
            // Changing SearchText or IncludeInactive does not reload on its own. Both take effect
            // on the next LoadAsync.
            var items = await customerService.GetAsync(SearchText, IncludeInactive);
            Customers.Clear();
            foreach (var item in items) Customers.Add(item);
            // Selecting the first customer starts its detail load. An empty result resets the form
            // to "new customer" instead.
            SelectedCustomer = Customers.FirstOrDefault();
            if (SelectedCustomer is null) ResetForm();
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
    /// Does not set IsBusy, so commands stay enabled while details load. Errors set HasError
    /// without clearing an earlier StatusMessage.
    /// </summary>
    private async Task LoadSelectedAsync(Guid id)
    {
        try
        {
            var customer = await customerService.GetEntityAsync(id);
            if (customer is null) return;
            IsEditing = true;
            Name = customer.Name;
            Document = customer.Document;
            Phone = customer.Phone;
            WhatsApp = customer.WhatsApp;
            Email = customer.Email;
            Address = customer.Address;
            Observations = customer.Observations;
            IsActive = customer.IsActive;
            // History lists only sales with status "COMPLETED".
            var sales = await saleService.GetForCustomerAsync(id, "COMPLETED");
            SalesHistory.Clear();
            foreach (var sale in sales) SalesHistory.Add(sale);
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar o cliente.";
        }
    }

    private async Task SaveAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;
        try
        {
            // An id is sent only in edit mode. After New, IsEditing is false, so the save creates
            // a customer.
            var result = await customerService.SaveAsync(IsEditing ? SelectedCustomer?.Id : null, Name, Document, Phone,
                WhatsApp, Email, Address, Observations, IsActive);
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
            // The list reloads only on success. After a failed save, the form keeps the user's
            // input next to the error message.
            if (result.Succeeded) await LoadAsync();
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

    private async Task ToggleActiveAsync()
    {
        if (SelectedCustomer is null) return;
        IsBusy = true;
        try
        {
            // Sends the opposite of the listed IsActive. The list is refreshed only when the
            // change succeeds.
            var result = await customerService.SetActiveAsync(SelectedCustomer.Id, !SelectedCustomer.IsActive);
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
            if (result.Succeeded) await LoadAsync();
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

    private void ResetForm()
    {
        SelectedCustomer = null;
        IsEditing = false;
        Name = string.Empty;
        Document = string.Empty;
        Phone = string.Empty;
        WhatsApp = string.Empty;
        Email = string.Empty;
        Address = string.Empty;
        Observations = string.Empty;
        IsActive = true;
        SalesHistory.Clear();
        StatusMessage = string.Empty;
        HasError = false;
    }
}
