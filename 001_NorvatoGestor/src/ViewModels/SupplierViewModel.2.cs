using Norvato.Gestor.Models;
using Norvato.Gestor.Services;
using System.Collections.ObjectModel;

namespace Norvato.Gestor.ViewModels;

/// <summary>
/// View model for the supplier screen: list with search and inactive filter, an edit form, and
/// activate/deactivate. IsEditing decides whether SaveAsync updates the selected supplier or
/// creates a new one.
/// </summary>
public sealed class SupplierViewModel : ViewModelBase
{
    private readonly SupplierService supplierService;
    private SupplierListItem? selectedSupplier;
    private string searchText = string.Empty;
    private bool includeInactive;
    private bool isEditing;
    private bool isBusy;
    private string statusMessage = string.Empty;
    private bool hasError;
    private string legalName = string.Empty;
    private string tradeName = string.Empty;
    private string document = string.Empty;
    private string phone = string.Empty;
    private string whatsapp = string.Empty;
    private string email = string.Empty;
    private string address = string.Empty;
    private string observations = string.Empty;
    private bool isActive = true;

    public SupplierViewModel(SupplierService supplierService, bool canEdit)
    {
        this.supplierService = supplierService;
        CanEdit = canEdit;
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        SaveCommand = new AsyncRelayCommand(
            SaveAsync,
            () => CanEdit && !IsBusy && !string.IsNullOrWhiteSpace(LegalName) && !string.IsNullOrWhiteSpace(TradeName));
        NewCommand = new RelayCommand(_ => ResetForm(), _ => CanEdit);
        CancelCommand = new RelayCommand(_ => ResetForm(), _ => CanEdit);
        ToggleActiveCommand = new AsyncRelayCommand(
            ToggleActiveAsync,
            () => CanEdit && !IsBusy && SelectedSupplier is not null);
    }

    public override string Title => "Fornecedores";
    public bool CanEdit { get; }
    public ObservableCollection<SupplierListItem> Suppliers { get; } = [];
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand SaveCommand { get; }
    public RelayCommand NewCommand { get; }
    public RelayCommand CancelCommand { get; }
    public AsyncRelayCommand ToggleActiveCommand { get; }

    public SupplierListItem? SelectedSupplier
    {
        get => selectedSupplier;
        set
        {
            if (!SetProperty(ref selectedSupplier, value))
            {
                return;
            }

            if (value is not null)
            {
                // Fire-and-forget form fill; it does not set IsBusy, and clearing the selection
                // leaves the form unchanged, so ResetForm clears it explicitly.
                _ = LoadSelectedAsync(value.Id);
            }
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

    public string LegalName
    {
        get => legalName;
        set
        {
            // Names are stored already normalized by TextNormalizer.ToUpperName, so the check
            // below and the saved value both use the normalized text.
            if (SetProperty(ref legalName, TextNormalizer.ToUpperName(value)))
            {
                SaveCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string TradeName
    {
        get => tradeName;
        set
        {
            if (SetProperty(ref tradeName, TextNormalizer.ToUpperName(value)))
            {
                SaveCommand.RaiseCanExecuteChanged();
            }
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
        get => whatsapp;
        set => SetProperty(ref whatsapp, value);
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
            if (SetProperty(ref isEditing, value))
            {
                OnPropertyChanged(nameof(FormTitle));
            }
        }
    }

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (!SetProperty(ref isBusy, value))
            {
                return;
            }

            RefreshCommand.RaiseCanExecuteChanged();
            SaveCommand.RaiseCanExecuteChanged();
            ToggleActiveCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Bound header text; IsEditing raises its change notification.
    /// </summary>
    public string FormTitle => IsEditing ? "Editar fornecedor" : "Novo fornecedor";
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
            var results = await supplierService.GetAsync(SearchText, IncludeInactive);
            Suppliers.Clear();
            foreach (var supplier in results)
            {
                Suppliers.Add(supplier);
            }

            // Selecting the first supplier puts the form back in edit mode for it, even right
            // after a new supplier was saved.
            SelectedSupplier = Suppliers.FirstOrDefault();
            // An empty result leaves no selection to fill the form, so it is cleared to "new
            // supplier" mode instead of keeping stale data.
            if (SelectedSupplier is null)
            {
                ResetForm();
            }
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar os fornecedores.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadSelectedAsync(Guid id)
    {
        try
        {
            var supplier = await supplierService.GetEntityAsync(id);
            // A supplier missing by the time it is fetched leaves the form as it was, with no
            // message.
            if (supplier is null)
            {
                return;
            }

            IsEditing = true;
            LegalName = supplier.LegalName;
            TradeName = supplier.TradeName;
            Document = supplier.Document;
            Phone = supplier.Phone;
            WhatsApp = supplier.WhatsApp;
            Email = supplier.Email;
            Address = supplier.Address;
            Observations = supplier.Observations;
            IsActive = supplier.IsActive;
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar o fornecedor.";
        }
    }

    private async Task SaveAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;

        try
        {
            // A null id asks the service to create; SelectedSupplier can still be null while
            // IsEditing is true, which would also send null.
            var result = await supplierService.SaveAsync(
                IsEditing ? SelectedSupplier?.Id : null,
                LegalName,
                TradeName,
                Document,
                Phone,
                WhatsApp,
                Email,
                Address,
                Observations,
                IsActive);
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
            if (result.Succeeded)
            {
                await LoadAsync();
            }
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível salvar o fornecedor.";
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

        // HasError and StatusMessage are not cleared here; the result or catch below always
        // overwrites them.
        IsBusy = true;
        try
        {
            // Sends the inverse of the list row's IsActive, not the form's checkbox, so unsaved
            // form edits are not involved.
            var result = await supplierService.SetActiveAsync(SelectedSupplier.Id, !SelectedSupplier.IsActive);
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
            if (result.Succeeded)
            {
                await LoadAsync();
            }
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

    /// <summary>
    /// Clearing the selection first keeps a pending fill from the setter from being triggered; the
    /// fields are then emptied and IsActive defaults to true for a new supplier.
    /// </summary>
    private void ResetForm()
    {
        SelectedSupplier = null;
        IsEditing = false;
        LegalName = string.Empty;
        TradeName = string.Empty;
        Document = string.Empty;
        Phone = string.Empty;
        WhatsApp = string.Empty;
        Email = string.Empty;
        Address = string.Empty;
        Observations = string.Empty;
        IsActive = true;
        StatusMessage = string.Empty;
        HasError = false;
    }
}
