/*
 * Builds the application shell: one child view model per screen, created up front with flags read
 * from the session's permissions, plus a navigation tree that lists only the screens the session
 * may see. Selecting a NavigationItem marks it selected, expands its group, raises change notices
 * for the current view, title and subtitle, and, once InitializeAsync has set the ready flag, runs
 * that screen's registered loader. Screens load lazily through a dictionary keyed by the view
 * model instances that also serve as navigation content. InitializeAsync must be called after
 * construction; it loads the initial screen and then runs the optional startup update check.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    private readonly UserSession session;
    private readonly AuthenticationService authenticationService;
    private readonly AboutViewModel about;
    private readonly UpdateService updateService;
    /// <summary>
    /// Backing field for SelectedNavigationItem; it stays null when neither top-level entry
    /// (dashboard or reports) was added, because the initial selection considers only top-level
    /// NavigationItem entries.
    /// </summary>
    private NavigationItem? selectedNavigationItem;
    /// <summary>
    /// False for the whole constructor, so the initial selection made there starts no load;
    /// InitializeAsync sets it true before loading the selected screen, and EnsureLoadedAsync also
    /// checks it, so direct calls before initialization do nothing.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Maps each screen view model instance, the same object passed as NavigationItem.Content, to
    /// the method that loads its data; RegisterLoaders fills it for every screen built in the
    /// constructor, including screens this session cannot see.
    /// </summary>
    private readonly Dictionary<object, Func<Task>> loaders = [];
    /// <summary>
    /// An item stays here after a successful load, so later selections of it never load it again.
    /// </summary>
    private readonly HashSet<NavigationItem> loadedItems = [];
    private string statusMessage = string.Empty;
    /// <summary>
    /// Mixes NavigationItem and NavigationGroup objects: the top-level items (dashboard, reports)
    /// come first, followed by each non-empty group in creation order.
    /// </summary>
    public ObservableCollection<object> NavigationItems { get; } = [];
    /// <summary>
    /// Every group made by CreateNavigationGroup, in creation order, including empty ones that
    /// never reach NavigationItems; the accordion handler and ExpandGroupOf walk this list.
    /// </summary>
    private readonly List<NavigationGroup> navigationGroups = [];

    public MainViewModel(
        UserSession session,
        UserService userService,
        PermissionService permissionService,
        SettingsService settingsService,
        CatalogService catalogService,
        ProductService productService,
        StockService stockService,
        LabelService labelService,
        CustomerService customerService,
        SupplierService supplierService,
        CnpjLookupService cnpjLookupService,
        CepLookupService cepLookupService,
        PurchaseService purchaseService,
        SaleService saleService,
        CashService cashService,
        PosPaymentMethodService posPaymentMethodService,
        ExchangeService exchangeService,
        ReceiptService receiptService,
        FinancialService financialService,
        DashboardService dashboardService,
        ReportService reportService,
        BackupService backupService,
        UpdateService updateService,
        AuthenticationService authenticationService)
    {
        this.session = session;
        this.authenticationService = authenticationService;
        this.updateService = updateService;
        // Every screen view model is built whatever the session may see; the permission checks in
        // these calls only set what each screen allows, while visibility is decided by the
        // navigation checks further down.
        Dashboard = new DashboardViewModel(dashboardService, session);
        Reports = new ReportsViewModel(
            reportService,
            session.HasPermission("documents.print"),
            session.HasPermission("documents.pdf"));
        Backup = new BackupViewModel(
            backupService,
            session.HasPermission("backup.view") || session.HasPermission("backup.manage") || session.HasPermission("backup.restore"),
            session.HasPermission("backup.manage"),
            session.HasPermission("backup.restore"));
        Users = new UsersViewModel(userService);
        Permissions = new PermissionsViewModel(permissionService);
        Settings = new SettingsViewModel(settingsService, session.HasPermission("settings.manage"));
        Catalog = new CatalogViewModel(catalogService);
        Products = new ProductsViewModel(
            productService,
            catalogService,
            session.HasPermission("products.manage"),
            session.HasPermission("stock.manage"));
        Stock = new StockViewModel(
            stockService,
            session.HasPermission("stock.manage"));
        Labels = new LabelsViewModel(labelService);
        CustomersViewModel = new CustomerViewModel(
            customerService,
            saleService,
            cnpjLookupService,
            cepLookupService,
            reportService,
            session.HasPermission("customers.manage"),
            session.HasPermission("reports.view"),
            session.HasPermission("documents.print"),
            session.HasPermission("documents.pdf"));
        SuppliersViewModel = new SupplierViewModel(
            supplierService,
            cnpjLookupService,
            cepLookupService,
            reportService,
            session.HasPermission("suppliers.manage"),
            session.HasPermission("reports.view"),
            session.HasPermission("documents.print"),
            session.HasPermission("documents.pdf"));
        PurchasesViewModel = new PurchaseViewModel(
            purchaseService,
            supplierService,
            stockService,
            financialService,
            session.HasPermission("purchases.manage"),
            session.HasPermission("finance.manage"));
        Pos = new PosViewModel(
            saleService,
            cashService,
            customerService,
            posPaymentMethodService,
            receiptService,
            session.HasPermission("pos.use"),
            session.HasPermission("cash.manage"),
            session.HasPermission("documents.view"),
            session.HasPermission("documents.print"),
            session.HasPermission("documents.pdf"));
        Sales = new SalesViewModel(
            saleService,
            receiptService,
            async saleId =>
            {
                var resumed = await Pos.ResumeSaleAsync(saleId);
                if (resumed)
                    SelectedNavigationItem = FindNavigationItem(Pos);

                return resumed;
            },
            session.HasPermission("sales.view"),
            session.HasPermission("documents.view"),
            session.HasPermission("documents.print"),
            session.HasPermission("documents.pdf"));
        Cash = new CashViewModel(
            cashService,
            posPaymentMethodService,
            session.HasPermission("cash.view") || session.HasPermission("cash.manage"),
            session.HasPermission("cash.manage"));
        Finance = new FinanceViewModel(
            financialService,
            posPaymentMethodService,
            session.HasPermission("finance.view") || session.HasPermission("finance.manage"),
            session.HasPermission("finance.manage"),
            session.HasPermission("documents.print") || session.HasPermission("documents.pdf"));
        FinanceService = financialService;
        Exchanges = new ExchangesViewModel(
            exchangeService,
            receiptService,
            cashService,
            posPaymentMethodService,
            session.HasPermission("exchanges.view"),
            session.HasPermission("exchanges.manage"),
            session.HasPermission("documents.view"),
            session.HasPermission("documents.print"),
            session.HasPermission("documents.pdf"));
        about = new AboutViewModel(updateService);
        Update = new UpdateViewModel(
            updateService,
            session.HasPermission("updates.view") || session.HasPermission("updates.manage"),
            session.HasPermission("updates.manage"));
        // Re-raises the update screen's install request with this view model as sender, so
        // subscribers of UpdateInstallRequested need no reference to Update.
        Update.InstallRequested += (_, _) => UpdateInstallRequested?.Invoke(this, EventArgs.Empty);
        LogoutCommand = new AsyncRelayCommand(LogoutAsync);
        // Parameters that are not a NavigationItem, such as a NavigationGroup or null, are ignored
        // and leave the selection unchanged.
        NavigateCommand = new RelayCommand(parameter =>
        {
            if (parameter is NavigationItem item)
            {
                SelectedNavigationItem = item;
            }
        });

        // Dashboard and reports stay top-level entries outside any group; they are also the only
        // candidates for the initial selection at the end of the constructor.
        if (session.HasPermission("dashboard.view"))
            NavigationItems.Add(new NavigationItem("Visão geral", "Indicadores da loja", Dashboard));
        if (session.HasPermission("reports.view"))
            NavigationItems.Add(new NavigationItem("Relatórios", "Vendas, estoque, financeiro e caixa", Reports));

        // Creating the group registers it in navigationGroups at once; whether it appears in the
        // list is decided only after all its children are added.
        NavigationGroup operation = CreateNavigationGroup("Operação", "Vendas, caixa e financeiro");
        if (session.HasPermission("pos.use"))
            operation.Children.Add(new NavigationItem("PDV", "Venda rápida", Pos));
        if (session.HasPermission("sales.view"))
            operation.Children.Add(new NavigationItem("Vendas", "Histórico e vendas suspensas", Sales));
        if (session.HasPermission("exchanges.view") || session.HasPermission("exchanges.manage"))
            operation.Children.Add(new NavigationItem("Trocas", "Devoluções, reposições e histórico", Exchanges));
        if (session.HasPermission("cash.view") || session.HasPermission("cash.manage"))
            operation.Children.Add(new NavigationItem("Caixa", "Sessões e movimentações", Cash));
        if (session.HasPermission("finance.view") || session.HasPermission("finance.manage"))
            operation.Children.Add(new NavigationItem("Financeiro", "Contas a pagar e a receber", Finance));

        NavigationGroup registrations = CreateNavigationGroup("Cadastros", "Produtos, clientes e fornecedores");
        if (session.HasPermission("catalog.manage"))
            registrations.Children.Add(new NavigationItem("Catálogos", "Marcas, categorias, tamanhos e cores", Catalog));
        if (session.HasPermission("products.view") || session.HasPermission("products.manage"))
            registrations.Children.Add(new NavigationItem("Produtos", "Cadastro e variações", Products));
        if (session.HasPermission("stock.view") || session.HasPermission("stock.manage"))
            registrations.Children.Add(new NavigationItem("Estoque", "Saldos e movimentações", Stock));
        if (session.HasPermission("labels.manage"))
            registrations.Children.Add(new NavigationItem("Etiquetas", "Geração e impressão", Labels));
        if (session.HasPermission("customers.view") || session.HasPermission("customers.manage"))
            registrations.Children.Add(new NavigationItem("Clientes", "Cadastro e histórico", CustomersViewModel));
        if (session.HasPermission("suppliers.view") || session.HasPermission("suppliers.manage"))
            registrations.Children.Add(new NavigationItem("Fornecedores", "Cadastro e dados", SuppliersViewModel));
        if (session.HasPermission("purchases.view") || session.HasPermission("purchases.manage"))
            registrations.Children.Add(new NavigationItem("Compras", "Entradas de mercadorias", PurchasesViewModel));

        NavigationGroup settings = CreateNavigationGroup("Configurações", "Acessos, dados e sistema");
        if (session.HasPermission("users.manage"))
            settings.Children.Add(new NavigationItem("Usuários", "Acessos e perfis", Users));
        if (session.HasPermission("roles.manage"))
            settings.Children.Add(new NavigationItem("Permissões", "Configuração de acessos", Permissions));
        if (session.HasPermission("backup.view") || session.HasPermission("backup.manage") || session.HasPermission("backup.restore"))
            settings.Children.Add(new NavigationItem("Backup", "Cópias de segurança e restauração", Backup));
        if (session.HasPermission("updates.view") || session.HasPermission("updates.manage"))
            settings.Children.Add(new NavigationItem("Atualizações", "Verificar e instalar atualizações", Update));
        if (session.HasPermission("settings.view") || session.HasPermission("settings.manage"))
            settings.Children.Add(new NavigationItem("Configurações", "Dados da empresa", Settings));
        // Added with no permission check, so the settings group always has at least one child and
        // always appears in the list.
        settings.Children.Add(new NavigationItem("Sobre", "Identidade e versão", about));

        // Navegação hierárquica: cada grupo vira um item expansível na lista lateral.
        foreach (var group in navigationGroups)
            if (group.Children.Count > 0)
                NavigationItems.Add(group);

        // Apenas um grupo iniciado expandido; os demais são retraídos ao alternar.
        navigationGroups.FirstOrDefault(group => group.Children.Count > 0)?.Expand();

        // Loaders are registered before the initial selection, but that selection loads nothing
        // because ready is still false; the first load happens in InitializeAsync.
        RegisterLoaders();
        // OfType skips groups, so only the dashboard or reports entry can be picked. With neither
        // present the value is null, equal to the current field, so SetProperty reports no change
        // and no notices fire: a session with only pos.use starts with no screen, CurrentTitle
        // shows the "Visão geral" fallback, and the operation group is the expanded one.
        SelectedNavigationItem = NavigationItems.OfType<NavigationItem>().FirstOrDefault();
    }

    /// <summary>
    /// Each entry is keyed by the screen instance so EnsureLoadedAsync can find the loader from
    /// NavigationItem.Content; the labels screen uses LoadSourceAsync as its loader.
    /// </summary>
    private void RegisterLoaders()
    {
        // Mapeia cada tela ao seu ponto de carga, evitando ViewModels ociosos.
        loaders[Dashboard] = Dashboard.LoadAsync;
        loaders[Reports] = Reports.LoadAsync;
        loaders[Pos] = Pos.LoadAsync;
        loaders[Sales] = Sales.LoadAsync;
        loaders[Exchanges] = Exchanges.LoadAsync;
        loaders[Cash] = Cash.LoadAsync;
        loaders[Finance] = Finance.LoadAsync;
        loaders[Catalog] = Catalog.LoadAsync;
        loaders[Products] = Products.LoadAsync;
        loaders[Stock] = Stock.LoadAsync;
        loaders[Labels] = Labels.LoadSourceAsync;
        loaders[CustomersViewModel] = CustomersViewModel.LoadAsync;
        loaders[SuppliersViewModel] = SuppliersViewModel.LoadAsync;
        loaders[PurchasesViewModel] = PurchasesViewModel.LoadAsync;
        loaders[Users] = Users.LoadAsync;
        loaders[Permissions] = Permissions.LoadAsync;
        loaders[Backup] = Backup.LoadAsync;
        loaders[Update] = Update.LoadAsync;
        loaders[Settings] = Settings.LoadAsync;
        loaders[about] = about.LoadAsync;
    }

    /// <summary>
    /// Raised by LogoutAsync only after the logout has been recorded.
    /// </summary>
    public event EventHandler? LogoutRequested;
    public event EventHandler? UpdateInstallRequested;
    /// <summary>
    /// Raised at most once per InitializeAsync call, when the startup check finds a newer version,
    /// with versions, notes and package size read back from the update screen.
    /// </summary>
    public event EventHandler<UpdateAvailableInfo>? UpdateAvailableOnStartup;

    /// <summary>
    /// Builds a group, adds it to navigationGroups and attaches the accordion handler. The handler
    /// acts only when this group's IsExpanded turns true, then sets every other group to false;
    /// those changes fire the other groups' handlers, which return at once because the value is
    /// false, so the cascade ends after one pass.
    /// </summary>
    private NavigationGroup CreateNavigationGroup(string title, string subtitle)
    {
        NavigationGroup group = new(title, subtitle);
        navigationGroups.Add(group);
        group.PropertyChanged += (_, e) =>
        {
            // Comportamento de acordeão: ao expandir um grupo, os demais são recolhidos.
            if (e.PropertyName != nameof(NavigationGroup.IsExpanded) || !group.IsExpanded)
                return;

            foreach (var other in navigationGroups)
                if (!ReferenceEquals(other, group))
                    other.IsExpanded = false;
        };
        return group;
    }

    public DashboardViewModel Dashboard { get; }

    public ReportsViewModel Reports { get; }

    public BackupViewModel Backup { get; }

    public UpdateViewModel Update { get; }

    public UsersViewModel Users { get; }

    public PermissionsViewModel Permissions { get; }
    public SettingsViewModel Settings { get; }

    public CatalogViewModel Catalog { get; }

    public ProductsViewModel Products { get; }
    public StockViewModel Stock { get; }
    public LabelsViewModel Labels { get; }
    public CustomerViewModel CustomersViewModel { get; }
    public SupplierViewModel SuppliersViewModel { get; }
    public PurchaseViewModel PurchasesViewModel { get; }
    public PosViewModel Pos { get; }
    public SalesViewModel Sales { get; }
    public ExchangesViewModel Exchanges { get; }
    public CashViewModel Cash { get; }
    public FinanceViewModel Finance { get; }
    public FinancialService FinanceService { get; }
    public AsyncRelayCommand LogoutCommand { get; }

    public string UserDisplayName => session.DisplayName;

    public string UserRole => session.RoleName;

    public string UserInitials => GetInitials(session.DisplayName);

    public string VersionText => $"Norvato | Gestor  •  Versão {Constants.AppConstants.CurrentVersion}";

    public bool IsTestEnvironment => AppRuntimeInfo.IsTestMode;

    public string EnvironmentBannerMessage => AppRuntimeInfo.BannerMessage;

    public string EnvironmentBadgeText => $"{AppRuntimeInfo.BuildConfiguration}  •  {AppRuntimeInfo.DataDirectory}";

    /// <summary>
    /// Changing the selection updates its dependents in a fixed order: each visible item's
    /// IsSelected is set so that only the new value is true (all false for null), its group is
    /// expanded, the view, title and subtitle notices fire, and the load starts last.
    /// </summary>
    public NavigationItem? SelectedNavigationItem
    {
        get => selectedNavigationItem;
        set
        {
            // Re-selecting the current item makes SetProperty return false, so nothing below runs
            // and no reload is attempted.
            if (SetProperty(ref selectedNavigationItem, value))
            {
                foreach (var item in EnumerateNavigationItems())
                    item.IsSelected = ReferenceEquals(item, value);

                ExpandGroupOf(value);
                OnPropertyChanged(nameof(CurrentView));
                OnPropertyChanged(nameof(CurrentTitle));
                OnPropertyChanged(nameof(CurrentSubtitle));
                // The returned task is discarded; EnsureLoadedAsync catches failures of the loader
                // itself and reports them through StatusMessage.
                if (ready)
                    _ = EnsureLoadedAsync(value);
            }
        }
    }

    public RelayCommand NavigateCommand { get; }

    public object? CurrentView => SelectedNavigationItem?.Content;

    public string CurrentTitle => SelectedNavigationItem?.Title ?? "Visão geral";

    public string CurrentSubtitle => SelectedNavigationItem?.Subtitle ?? string.Empty;

    /// <summary>
    /// Matches by reference on Content, so it finds the entry whose screen is that exact view model
    /// instance, or null when the session has none.
    /// </summary>
    private NavigationItem? FindNavigationItem(object content) =>
        EnumerateNavigationItems().FirstOrDefault(item => ReferenceEquals(item.Content, content));

    // Ao selecionar uma tela, abre o grupo correspondente
    // na lista e retrai quaisquer outros, mantendo o foco na área atual.
    private void ExpandGroupOf(NavigationItem? item)
    {
        if (item is null)
            return;

        // Top-level items have no parent group, so selecting dashboard or reports leaves every
        // group's expansion as it is; the IsExpanded check skips a set that would change nothing.
        var parent = navigationGroups.FirstOrDefault(group => group.Children.Contains(item));
        if (parent is not null && !parent.IsExpanded)
            parent.Expand();
    }

    /// <summary>
    /// Flattens the list one level: top-level items as they are and each group's children in place
    /// of the group, which is never yielded itself. Being deferred, it reads the current
    /// collections on every enumeration.
    /// </summary>
    private IEnumerable<NavigationItem> EnumerateNavigationItems()
    {
        foreach (var entry in NavigationItems)
        {
            if (entry is NavigationGroup group)
            {
                foreach (var child in group.Children)
                    yield return child;
            }
            else if (entry is NavigationItem item)
            {
                yield return item;
            }
        }
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set
        {
            if (SetProperty(ref statusMessage, value))
                OnPropertyChanged(nameof(HasStatusMessage));
        }
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>
    /// Runs a screen's loader until one run succeeds. Returns with no work when the item is null,
    /// before InitializeAsync set ready, after a successful earlier load, or when no loader is
    /// registered for its content.
    /// </summary>
    public async Task EnsureLoadedAsync(NavigationItem? item)
    {
        if (item is null || !ready || loadedItems.Contains(item) ||
            !loaders.TryGetValue(item.Content, out var load))
            return;

        // Marca como carregado antes do await para não recarregar em trocas rápidas.
        loadedItems.Add(item);
        try
        {
            await load();
        }
        catch (Exception exception)
        {
            // Dropping the mark on failure lets the next selection of the same item retry: a
            // failed load of "Produtos" sets the message and runs the loader again when that item
            // is chosen anew.
            loadedItems.Remove(item);
            CrashLog.Write(exception);
            StatusMessage = $"Não foi possível carregar {item.Title}: {exception.Message}";
        }
    }

    /// <summary>
    /// Clears any earlier status, sets ready, loads the current selection and then awaits the
    /// startup update check, so the returned task completes only after both.
    /// </summary>
    public async Task InitializeAsync()
    {
        StatusMessage = string.Empty;
        ready = true;

        // Carrega apenas a tela inicial; as demais aguardam sua primeira seleção.
        try
        {
            await EnsureLoadedAsync(SelectedNavigationItem);
        }
        catch (Exception exception)
        {
            // EnsureLoadedAsync handles loader failures itself; this catch covers anything else
            // that escapes it and replaces the status with a generic message.
            CrashLog.Write(exception);
            StatusMessage = "A tela principal foi aberta, mas alguns dados não puderam ser carregados.";
        }

        await CheckUpdateOnStartupAsync();
    }

    /// <summary>
    /// Does nothing when the session cannot view updates or the stored settings turn the startup
    /// check off. When a newer version is found it sets StatusMessage and raises
    /// UpdateAvailableOnStartup with details read from the update screen. Both catch clauses only
    /// log, so no failure here reaches InitializeAsync or changes the status.
    /// </summary>
    private async Task CheckUpdateOnStartupAsync()
    {
        // Verifica em segundo plano, sem bloquear a abertura do sistema.
        if (!Update.CanView)
            return;

        try
        {
            var settings = await updateService.GetSettingsAsync();
            if (!settings.CheckOnStartup)
                return;

            await Update.CheckAsync();
            if (!Update.HasUpdate)
                return;

            StatusMessage = $"Nova versão {Update.LatestVersion} disponível. Escolha se quer atualizar agora.";
            UpdateAvailableOnStartup?.Invoke(this, new UpdateAvailableInfo(
                Update.CurrentVersion,
                Update.LatestVersion,
                Update.ReleaseNotes,
                Update.PackageSizeText));
        }
        catch (Exception exception) when (exception is HttpRequestException
            or IOException
            or InvalidOperationException
            or NotSupportedException)
        {
            CrashLog.Write(exception);
        }
        catch (Exception exception)
        {
            CrashLog.Write(exception);
        }
    }

    /// <summary>
    /// If recording the logout throws, the exception leaves this method and LogoutRequested is not
    /// raised.
    /// </summary>
    private async Task LogoutAsync()
    {
        await authenticationService.RecordLogoutAsync(session);
        LogoutRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Takes the first letter of the first and last space-separated words, upper-cased invariantly:
    /// "maria da silva" gives "MS", "ana" gives "A", and an empty or all-space name gives "?". Only
    /// the space character separates words, and RemoveEmptyEntries leaves every part at least one
    /// character long for the [..1] slice.
    /// </summary>
    private static string GetInitials(string displayName)
    {
        var parts = displayName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            0 => "?",
            1 => parts[0][..1].ToUpperInvariant(),
            _ => (parts[0][..1] + parts[^1][..1]).ToUpperInvariant()
        };
    }
}
