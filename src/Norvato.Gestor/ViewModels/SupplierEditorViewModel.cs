/*
 * Backs a form for creating or editing a supplier. LoadAsync fills the fields from a stored
 * supplier when an id was given. SaveAsync packs the fields into a SupplierDraft, sends it to
 * SupplierService and raises Saved on success. Typing a 14-character document that
 * DocumentValidator accepts, or a CEP with 8 digits, starts an automatic lookup that fills only
 * blank fields, while the lookup commands overwrite existing values. The suppressAutoCepLookup
 * flag and the two last-looked-up fields stop code assignments and repeated values from starting
 * new lookups. IsBusy, IsLookingUp and IsLookingUpCep gate the three commands, and any change to
 * one of them re-evaluates all three.
 */
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;
using System.Collections.Generic;

namespace Norvato.Gestor.ViewModels;

public sealed class SupplierEditorViewModel : ViewModelBase
{
    private readonly SupplierService supplierService;
    private readonly CnpjLookupService cnpjLookupService;
    private readonly CepLookupService cepLookupService;
    /// <summary>
    /// Captured by the command predicates. When it is false, none of the three commands can run,
    /// although the properties stay settable.
    /// </summary>
    private readonly bool canEdit;
    private bool isBusy;
    private bool isLookingUp;
    private bool isLookingUpCep;
    /// <summary>
    /// Set while code assigns address fields in bulk, so the Cep setter does not start an automatic
    /// CEP lookup.
    /// </summary>
    private bool suppressAutoCepLookup;
    private bool hasError;
    private string legalName = string.Empty;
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
    /// Digits of the last CEP sent to automatic lookup. The same value is not looked up again, even
    /// after a failed attempt.
    /// </summary>
    private string autoLookedUpCep = string.Empty;
    private string statusMessage = string.Empty;
    /// <summary>
    /// Normalized document that was last sent to automatic lookup or loaded from a stored supplier,
    /// so it is not looked up again.
    /// </summary>
    private string autoLookedUpDocument = string.Empty;

    public event EventHandler<SupplierEditorResult>? Saved;

    public event EventHandler? CloseRequested;

    public SupplierEditorViewModel(
        SupplierService supplierService,
        CnpjLookupService cnpjLookupService,
        CepLookupService cepLookupService,
        bool canEdit,
        Guid? supplierId = null)
    {
        this.supplierService = supplierService;
        this.cnpjLookupService = cnpjLookupService;
        this.cepLookupService = cepLookupService;
        this.canEdit = canEdit;
        SupplierId = supplierId;

        // Saving needs edit rights, no save or lookup in progress, and a non-blank legal name. No
        // other field is checked here.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () =>
            canEdit && !IsBusy && !IsLookingUp && !IsLookingUpCep && !string.IsNullOrWhiteSpace(LegalName));

        // Manual lookups pass overwrite true, so returned values replace what was typed.
        LookupCommand = new AsyncRelayCommand(() => LookupAsync(true), () =>
            canEdit && !IsBusy && !IsLookingUp && !IsLookingUpCep && IsLookupAvailable);

        // CEP lookup is enabled only when CepLookupService.IsSupported accepts the current CEP
        // text.
        CepLookupCommand = new AsyncRelayCommand(() => LookupCepAsync(true), () =>
            canEdit && !IsBusy && !IsLookingUp && !IsLookingUpCep && Services.CepLookupService.IsSupported(Cep));
    }

    public override string Title => SupplierId is null ? "Novo fornecedor" : "Editar fornecedor";

    public Guid? SupplierId { get; }

    public string LegalName
    {
        get => legalName;
        set
        {
            // The stored value is the normalized one. A change only counts, and only then
            // re-checks SaveCommand, when the normalized text differs from what is stored.
            if (SetProperty(ref legalName, TextNormalizer.ToUpperName(value)))
            {
                SaveCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string TradeName
    {
        get => tradeName;
        set => SetProperty(ref tradeName, TextNormalizer.ToUpperName(value));
    }

    public string Document
    {
        get => document;
        set
        {
            // Each edit re-checks the save and lookup commands and may start an automatic lookup
            // without awaiting it.
            if (SetProperty(ref document, value))
            {
                SaveCommand.RaiseCanExecuteChanged();
                LookupCommand.RaiseCanExecuteChanged();
                _ = TryAutoLookupAsync();
            }
        }
    }

    public string StateRegistration
    {
        get => stateRegistration;
        set => SetProperty(ref stateRegistration, value);
    }

    public string Phone
    {
        get => phone;
        set => SetProperty(ref phone, TextNormalizer.FormatPhone(value));
    }

    public string WhatsApp
    {
        get => whatsapp;
        set => SetProperty(ref whatsapp, TextNormalizer.FormatPhone(value));
    }

    public string Email
    {
        get => email;
        set => SetProperty(ref email, value);
    }

    public string Cep
    {
        get => cep;
        set
        {
            // Starts an automatic address lookup only when the flag is clear. LoadAsync and Apply
            // set the flag before they assign Cep.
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

    public string Street
    {
        get => street;
        set => SetProperty(ref street, TextNormalizer.ToUpperName(value));
    }

    public string Number
    {
        get => number;
        set => SetProperty(ref number, value);
    }

    public string Complement
    {
        get => complement;
        set => SetProperty(ref complement, value);
    }

    public string Neighborhood
    {
        get => neighborhood;
        set => SetProperty(ref neighborhood, TextNormalizer.ToUpperName(value));
    }

    public string City
    {
        get => city;
        set => SetProperty(ref city, TextNormalizer.ToUpperName(value));
    }

    public string State
    {
        get => state;
        // Uses BrazilianStates.Normalize when it yields a value. Otherwise the text is kept after
        // ToUpperName and ToUpperInvariant.
        set => SetProperty(ref state, BrazilianStates.Normalize(value) ?? TextNormalizer.ToUpperName(value).ToUpperInvariant());
    }

    /// <summary>
    /// Estados brasileiros disponíveis para seleção no cadastro do fornecedor.
    /// </summary>
    public IReadOnlyList<BrazilianState> StateOptions { get; } = BrazilianStates.All;

    /// <summary>
    /// Indica se o aplicativo está em modo de teste.
    /// </summary>
    public bool IsTestEnvironment => AppRuntimeInfo.IsTestMode;

    /// <summary>
    /// Mensagem sobre o modo de teste exibida na tela de edição quando aplicável.
    /// </summary>
    public string? EnvironmentBannerMessage => AppRuntimeInfo.BannerMessage;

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
    /// Indica se o documento atual pode ser consultado.
    /// </summary>
    public bool IsLookupAvailable => CnpjLookupService.IsSupportedDocument(Document);

    /// <summary>
    /// Indica se há uma consulta de CEP em andamento.
    /// </summary>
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
                // HasStatus is computed from the message, so it is announced here whenever the
                // message changes.
                OnPropertyChanged(nameof(HasStatus));
            }
        }
    }

    public bool HasStatus => !string.IsNullOrWhiteSpace(statusMessage);

    public bool HasError
    {
        get => hasError;
        private set => SetProperty(ref hasError, value);
    }

    public AsyncRelayCommand SaveCommand { get; }

    public AsyncRelayCommand LookupCommand { get; }

    public AsyncRelayCommand CepLookupCommand { get; }

    public async Task LoadAsync()
    {
        // A new supplier has nothing to load, so the form keeps its defaults.
        if (SupplierId is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            var supplier = await supplierService.GetEntityAsync(SupplierId.Value).ConfigureAwait(true);
            if (supplier is null)
            {
                HasError = true;
                StatusMessage = "Fornecedor não encontrado.";
                return;
            }

            LegalName = supplier.LegalName;
            TradeName = supplier.TradeName;
            // Stores the normalized form, which is what TryAutoLookupAsync compares against. Set
            // before Document, so opening a supplier does not look its CNPJ up again.
            autoLookedUpDocument = DocumentValidator.Normalize(supplier.Document);
            Document = supplier.Document;
            StateRegistration = supplier.StateRegistration;
            Phone = supplier.Phone;
            WhatsApp = supplier.WhatsApp;
            Email = supplier.Email;

            // Holds the flag while the address is filled, so a stored CEP does not start a lookup
            // that could rewrite the loaded fields. The finally block clears the flag even if a
            // setter throws.
            suppressAutoCepLookup = true;
            try
            {
                Cep = supplier.Cep;
                Street = supplier.Street;
                Number = supplier.Number;
                Complement = supplier.Complement;
                Neighborhood = supplier.Neighborhood;
                City = supplier.City;
                State = supplier.State;
            }
            finally
            {
                suppressAutoCepLookup = false;
            }

            Observations = supplier.Observations;
            IsActive = supplier.IsActive;
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar o fornecedor.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Only raises CloseRequested; the subscriber decides how the editor is closed.
    /// </summary>
    public void RequestClose()
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseCommandStates()
    {
        SaveCommand.RaiseCanExecuteChanged();
        LookupCommand.RaiseCanExecuteChanged();
        CepLookupCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Dispara a consulta automática quando o usuário informou um CNPJ completo e válido.
    /// </summary>
    private async Task TryAutoLookupAsync()
    {
        // IsLookupAvailable is computed from Document, so the view is told about it explicitly
        // each time Document changes.
        OnPropertyChanged(nameof(IsLookupAvailable));
        LookupCommand.RaiseCanExecuteChanged();

        // Example: a normalized document of 13 characters returns here. One of 14 characters that
        // passes IsValid and differs from the last one starts a lookup that fills only blank
        // fields.
        var normalized = DocumentValidator.Normalize(Document);
        if (normalized.Length != 14 ||
            !DocumentValidator.IsValid(normalized) ||
            normalized == autoLookedUpDocument)
        {
            return;
        }

        // Marca o valor antes de consultar para não repetir a chamada a cada tecla, mesmo com erro.
        autoLookedUpDocument = normalized;
        await LookupAsync(overwrite: false).ConfigureAwait(true);
    }

    private async Task LookupAsync(bool overwrite)
    {
        // Stops the command and the automatic path from running two CNPJ lookups at the same time.
        if (IsLookingUp)
        {
            return;
        }

        IsLookingUp = true;
        HasError = false;
        StatusMessage = string.Empty;

        try
        {
            var data = await cnpjLookupService.LookupAsync(Document).ConfigureAwait(true);
            // A failed lookup leaves every field unchanged and shows the returned message as an
            // error.
            if (!data.Succeeded)
            {
                HasError = true;
                StatusMessage = data.Message;
                return;
            }

            Apply(data, overwrite);

            // Situação diferente de ativa é um alerta, não um impedimento de cadastro.
            HasError = data.IsInactive;
            StatusMessage = data.Message;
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
    /// Assigns through the properties so each setter's normalization also applies to the returned
    /// data.
    /// </summary>
    private void Apply(CnpjLookupResult result, bool overwrite)
    {
        suppressAutoCepLookup = true;

        try
        {
            LegalName = Fill(LegalName, result.LegalName, overwrite);
            TradeName = Fill(TradeName, result.TradeName, overwrite);
            // Cep is assigned while suppressAutoCepLookup is set, so a CNPJ lookup does not chain
            // into a CEP lookup.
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

        SaveCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Dispara a busca de endereço quando o CEP informado está completo.
    /// </summary>
    private async Task TryAutoLookupCepAsync()
    {
        // Skips while a CEP lookup is running; a CEP typed in the meantime is not queued.
        if (IsLookingUpCep)
        {
            return;
        }

        // Example: if OnlyDigits yields 7 characters, or the same 8 as the last attempt, nothing
        // is looked up.
        var normalized = TextNormalizer.OnlyDigits(Cep);
        if (normalized.Length != 8 || normalized == autoLookedUpCep)
        {
            return;
        }

        // Marca o valor antes de consultar para não repetir a chamada a cada tecla, mesmo com erro.
        autoLookedUpCep = normalized;
        await LookupCepAsync(overwrite: false).ConfigureAwait(true);
    }

    private async Task LookupCepAsync(bool overwrite)
    {
        if (IsLookingUpCep)
        {
            return;
        }

        // HasError and StatusMessage keep their previous values until this lookup sets new ones.
        IsLookingUpCep = true;

        try
        {
            var data = await cepLookupService.LookupAsync(Cep).ConfigureAwait(true);
            if (!data.Succeeded)
            {
                HasError = true;
                StatusMessage = data.Message;
                return;
            }

            // Only address parts are filled; Number, the contact fields and the CEP itself keep
            // their values.
            ApplyCep(data, overwrite);
            HasError = false;
            StatusMessage = data.Message;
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
    /// Aplica o endereço retornado pelo CEP sem interromper o cadastro quando o retorno vier parcial.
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
    /// Preenche um campo com o valor retornado. Sem <paramref name="overwrite"/>, preserva o que já foi digitado.
    /// </summary>
    private static string Fill(string current, string incoming, bool overwrite)
    {
        // Example with overwrite false: current "RUA A" and incoming " Rua B " keep "RUA A", while
        // a blank current takes "Rua B", which the setter then normalizes. A blank incoming value
        // keeps current even when overwrite is true.
        var trimmed = incoming.Trim();
        if (trimmed.Length == 0)
        {
            return current;
        }

        return overwrite || string.IsNullOrWhiteSpace(current) ? trimmed : current;
    }

    private async Task SaveAsync()
    {
        // Returns at once if a save or load is already running.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;

        try
        {
            // Copies the current field values; Id stays null for a new supplier.
            var draft = new SupplierDraft
            {
                Id = SupplierId,
                LegalName = LegalName,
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

            var result = await supplierService.SaveAsync(draft).ConfigureAwait(true);
            // The error flag and message follow the service result, so a rejected draft shows the
            // service's message.
            HasError = !result.Succeeded;
            StatusMessage = result.Message;

            if (result.Succeeded)
            {
                // Saved is raised only when the service reports success, and it carries that
                // message.
                Saved?.Invoke(this, new SupplierEditorResult(result.Message));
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
}

/// <summary>
/// Payload of the Saved event: the message returned for a successful save.
/// </summary>
public sealed class SupplierEditorResult(string message)
{
    public string Message { get; } = message;
}

public sealed class SupplierEditorRequest(Guid? id)
{
    public Guid? Id { get; } = id;
}
