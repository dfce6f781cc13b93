/*
 * Hosts the main screen: it builds the main view model from the injected services, makes it the
 * data context, and re-raises three of its requests (backup restart, logout and update install) as
 * window events for whoever owns the window. When the window loads, the view model's
 * initialization runs once, and a failure is logged and shown without closing the window. When the
 * view model reports an update at startup, a Yes/No prompt lists the versions, size and notes, and
 * a Yes starts the update.
 */
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;
using Norvato.Gestor.ViewModels;
using System.Windows;

namespace Norvato.Gestor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set on the first Loaded so InitializeAsync runs once, even if WPF raises Loaded again.
    /// </summary>
    private bool initialized;

    public MainWindow(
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
        // Loads the XAML before the view model becomes the DataContext.
        InitializeComponent();

        ViewModel = new MainViewModel(
            session,
            userService,
            permissionService,
            settingsService,
            catalogService,
            productService,
            stockService,
            labelService,
            customerService,
            supplierService,
            cnpjLookupService,
            cepLookupService,
            purchaseService,
            saleService,
            cashService,
            posPaymentMethodService,
            exchangeService,
            receiptService,
            financialService,
            dashboardService,
            reportService,
            backupService,
            updateService,
            authenticationService);

        // Each relay drops the view model's sender and args and re-raises with this window as
        // sender, so the owner subscribes only to the window's events.
        ViewModel.Backup.RestartRequested += (_, _) => RestartRequested?.Invoke(this, EventArgs.Empty);
        ViewModel.LogoutRequested += (_, _) => LogoutRequested?.Invoke(this, EventArgs.Empty);
        ViewModel.UpdateInstallRequested += (_, _) => UpdateInstallRequested?.Invoke(this, EventArgs.Empty);
        ViewModel.UpdateAvailableOnStartup += MainWindowOnUpdateAvailableOnStartup;
        // Assigned after the subscriptions above, so bindings see a view model that is already
        // wired.
        DataContext = ViewModel;
        // Data loads on Loaded, not in the constructor, so the window can appear before
        // InitializeAsync finishes.
        Loaded += MainWindowOnLoaded;
    }

    public MainViewModel ViewModel { get; }

    public event EventHandler? LogoutRequested;

    public event EventHandler? RestartRequested;

    public event EventHandler? UpdateInstallRequested;

    /// <summary>
    /// An async void handler, so it catches its own exceptions; an unhandled one would reach the
    /// dispatcher.
    /// </summary>
    private async void MainWindowOnUpdateAvailableOnStartup(object? sender, UpdateAvailableInfo info)
    {
        var message = new System.Text.StringBuilder();
        message.AppendLine($"Versão instalada: {info.CurrentVersion}");
        message.AppendLine($"Versão disponível: {info.LatestVersion}");

        if (!string.IsNullOrWhiteSpace(info.SizeText))
        {
            // Strips the "Tamanho do pacote: " prefix so the size isn't labelled twice; "Tamanho
            // do pacote: 12 MB" becomes "Tamanho do download: 12 MB".
            message.AppendLine($"Tamanho do download: {info.SizeText.Replace("Tamanho do pacote: ", string.Empty, StringComparison.Ordinal)}");
        }

        if (!string.IsNullOrWhiteSpace(info.ReleaseNotes))
        {
            message.AppendLine();
            message.AppendLine("Novidades desta versão:" + Environment.NewLine + info.ReleaseNotes);
        }

        message.AppendLine();
        message.AppendLine(" Deseja atualizar agora? O programa vai fechar, atualizar e abrir de novo. Seus dados são preservados.");

        // No is the default button, so pressing Enter declines the update.
        var answer = MessageBox.Show(
            message.ToString(),
            "Nova versão disponível",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information,
            MessageBoxResult.No);

        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // On failure the error is logged and the user is pointed to the Atualizações screen to
            // retry.
            await ViewModel.Update.UpdateNowAsync();
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            MessageBox.Show(
                "Não foi possível iniciar a atualização." + Environment.NewLine + Environment.NewLine +
                ex.Message + Environment.NewLine + Environment.NewLine +
                "Seus dados foram preservados. Você pode tentar novamente na tela Atualizações.",
                "Norvato | Gestor",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private async void MainWindowOnLoaded(object sender, RoutedEventArgs e)
    {
        if (initialized)
        {
            return;
        }

        // Set before the await, so a Loaded that arrives while InitializeAsync is still running
        // returns early.
        initialized = true;
        try
        {
            await ViewModel.InitializeAsync();
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            MessageBox.Show(
                "Não foi possível carregar os dados da tela inicial." + Environment.NewLine + Environment.NewLine +
                ex.Message + Environment.NewLine + Environment.NewLine +
                "Os dados da loja não foram apagados. Tente abrir o programa novamente.",
                "Norvato | Gestor",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}
