/*
 * Keeps an editable copy of the company settings. LoadAsync copies each field from SettingsService
 * into bindable properties, the user edits them, and SaveAsync builds a new CompanySettings from
 * the current values and hands it back to the service. Both operations set the shared IsBusy flag,
 * which disables SaveCommand while either one runs. HasError and StatusMessage report how the last
 * operation ended. BrowseLogo only sets LogoPath, so a chosen logo is stored only by the next
 * save.
 */
using Microsoft.Win32;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

/// <summary>
/// Company details printed on documents. Editing and saving are allowed only when CanEdit was
/// granted at construction.
/// </summary>
public sealed class SettingsViewModel : ViewModelBase
{
    private readonly SettingsService settingsService;
    private bool isBusy;
    private bool hasError;
    private string legalName = string.Empty;
    private string tradeName = string.Empty;
    private string cnpj = string.Empty;
    private string stateRegistration = string.Empty;
    private string phone = string.Empty;
    private string whatsapp = string.Empty;
    private string email = string.Empty;
    private string website = string.Empty;
    private string cep = string.Empty;
    private string address = string.Empty;
    private string number = string.Empty;
    private string complement = string.Empty;
    private string neighborhood = string.Empty;
    private string city = string.Empty;
    private string state = string.Empty;
    private string footerText = string.Empty;
    private string logoPath = string.Empty;
    /// <summary>
    /// Starts as true, so the option shows as checked until LoadAsync assigns the stored value, and
    /// stays checked if that load fails.
    /// </summary>
    private bool showLogoOnDocuments = true;
    private string statusMessage = string.Empty;

    public SettingsViewModel(SettingsService settingsService, bool canEdit)
    {
        this.settingsService = settingsService;
        CanEdit = canEdit;

        // CanEdit is fixed at construction, so IsBusy is the only changing input; that is why
        // IsBusy's setter is the only place that raises CanExecuteChanged for this command.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => CanEdit && !IsBusy);
        // Depends only on CanEdit, so browsing stays enabled while a load or save is running.
        BrowseLogoCommand = new RelayCommand(_ => BrowseLogo(), _ => CanEdit);
    }

    public override string Title => "Configurações";

    public bool CanEdit { get; }

    public AsyncRelayCommand SaveCommand { get; }

    public RelayCommand BrowseLogoCommand { get; }

    /// <summary>
    /// Read straight from the provider on each access and never raises change notification.
    /// </summary>
    public string DatabasePath => Data.DatabasePathProvider.GetDatabasePath();

    public string LegalName
    {
        get => legalName;
        set => SetProperty(ref legalName, value);
    }

    public string TradeName
    {
        get => tradeName;
        set => SetProperty(ref tradeName, value);
    }

    public string Cnpj
    {
        get => cnpj;
        set => SetProperty(ref cnpj, value);
    }

    public string StateRegistration
    {
        get => stateRegistration;
        set => SetProperty(ref stateRegistration, value);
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

    public string Website
    {
        get => website;
        set => SetProperty(ref website, value);
    }

    public string Cep
    {
        get => cep;
        set => SetProperty(ref cep, value);
    }

    public string Address
    {
        get => address;
        set => SetProperty(ref address, value);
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
        set => SetProperty(ref neighborhood, value);
    }

    public string City
    {
        get => city;
        set => SetProperty(ref city, value);
    }

    public string State
    {
        get => state;
        set => SetProperty(ref state, value);
    }

    public string FooterText
    {
        get => footerText;
        set => SetProperty(ref footerText, value);
    }

    public string LogoPath
    {
        get => logoPath;
        set => SetProperty(ref logoPath, value);
    }

    public bool ShowLogoOnDocuments
    {
        get => showLogoOnDocuments;
        set => SetProperty(ref showLogoOnDocuments, value);
    }

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            // SaveCommand is the only command whose CanExecute reads IsBusy, so it is the only one
            // refreshed here.
            if (SetProperty(ref isBusy, value))
            {
                SaveCommand.RaiseCanExecuteChanged();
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
    /// Does not clear StatusMessage, so an earlier save message stays visible after a reload.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        // The error flag is reset at the start, so a failed earlier save no longer shows as an
        // error after a successful reload.
        HasError = false;

        try
        {
            // If the call throws, or settings is null and the first assignment throws, no property
            // is changed and the form keeps its earlier values.
            var settings = await settingsService.GetCompanySettingsAsync();
            LegalName = settings.LegalName;
            TradeName = settings.TradeName;
            Cnpj = settings.Cnpj;
            StateRegistration = settings.StateRegistration;
            Phone = settings.Phone;
            WhatsApp = settings.WhatsApp;
            Email = settings.Email;
            Website = settings.Website;
            Cep = settings.Cep;
            Address = settings.Address;
            Number = settings.Number;
            Complement = settings.Complement;
            Neighborhood = settings.Neighborhood;
            City = settings.City;
            State = settings.State;
            FooterText = settings.FooterText;
            // Replaces any path picked with BrowseLogo that has not been saved yet.
            LogoPath = settings.LogoPath;
            ShowLogoOnDocuments = settings.ShowLogoOnDocuments;
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar as configurações.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SaveAsync()
    {
        IsBusy = true;
        HasError = false;
        // Cleared first so the message shown afterwards always belongs to this save and never to
        // an earlier load or save.
        StatusMessage = string.Empty;

        try
        {
            // Company settings are stored as a single row with Id 1; every save writes that row.
            await settingsService.SaveCompanySettingsAsync(new CompanySettings
            {
                Id = 1,
                LegalName = LegalName,
                TradeName = TradeName,
                Cnpj = Cnpj,
                StateRegistration = StateRegistration,
                Phone = Phone,
                WhatsApp = WhatsApp,
                Email = Email,
                Website = Website,
                Cep = Cep,
                Address = Address,
                Number = Number,
                Complement = Complement,
                Neighborhood = Neighborhood,
                City = City,
                State = State,
                FooterText = FooterText,
                LogoPath = LogoPath,
                ShowLogoOnDocuments = ShowLogoOnDocuments
            });

            StatusMessage = "Configurações salvas com sucesso.";
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or ArgumentException)
        {
            // The service's own refusal (no permission, invalid CNPJ) is written for the user.
            HasError = true;
            // The C# compiler requires this filtered catch to come before the bare catch below.
            // Without it, these two exception types would fall through to the generic message.
            StatusMessage = exception.Message;
        }
        catch
        {
            // Every other exception gets a fixed message, so its own text is never shown to the
            // user.
            HasError = true;
            StatusMessage = "Não foi possível salvar as configurações.";
        }
        finally
        {
            // Runs on success and on both failure paths, so SaveCommand is enabled again in every
            // case.
            IsBusy = false;
        }
    }

    private void BrowseLogo()
    {
        // CheckFileExists makes the dialog refuse a typed name that does not exist. The image
        // filter is listed first, so it is the one selected when the dialog opens.
        var dialog = new OpenFileDialog
        {
            Title = "Selecionar logo da empresa",
            Filter = "Imagens|*.png;*.jpg;*.jpeg;*.svg|Todos os arquivos|*.*",
            CheckFileExists = true
        };

        // ShowDialog returns a nullable bool; cancelling or closing gives false or null and keeps
        // the current path.
        if (dialog.ShowDialog() == true)
        {
            // Only the full path of the chosen file is kept. The file itself is not copied, so the
            // logo depends on that file staying at this path.
            LogoPath = dialog.FileName;
        }
    }
}
