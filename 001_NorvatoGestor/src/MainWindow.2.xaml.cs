using System;
using System.Windows;
using Norvato.Gestor.ViewModels;
using System.Text;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor;

public partial class MainWindow : Window
{
    private bool initialized;

    public MainWindow(Models.UserSession session, Services.UserService userService, Services.PermissionService permissionService, Services.SettingsService settingsService, Services.CatalogService catalogService, Services.ProductService productService, Services.StockService stockService, Services.LabelService labelService, Services.CustomerService customerService, Services.SupplierService supplierService, Services.PurchaseService purchaseService, Services.SaleService saleService, Services.CashService cashService, Services.PosPaymentMethodService posPaymentMethodService, Services.ExchangeService exchangeService, Services.ReceiptService receiptService, Services.FinancialService financialService, Services.DashboardService dashboardService, Services.ReportService reportService, Services.BackupService backupService, Services.UpdateService updateService, Services.AuthenticationService authenticationService)
    {
        InitializeComponent();
        ViewModel = new MainViewModel(session, userService, permissionService, settingsService, catalogService, productService, stockService, labelService, customerService, supplierService, purchaseService, saleService, cashService, posPaymentMethodService, exchangeService, receiptService, financialService, dashboardService, reportService, backupService, updateService, authenticationService);
        // These handlers forward view model requests as this window's own events, so the code that
        // owns the window decides how to log out, restart or install; nothing happens if no one
        // has subscribed.
        ViewModel.Backup.RestartRequested += (_, _) => RestartRequested?.Invoke(this, EventArgs.Empty);
        ViewModel.LogoutRequested += (_, _) => LogoutRequested?.Invoke(this, EventArgs.Empty);
        ViewModel.UpdateInstallRequested += (_, _) => UpdateInstallRequested?.Invoke(this, EventArgs.Empty);
        ViewModel.UpdateAvailableOnStartup += MainWindowOnUpdateAvailableOnStartup;
        DataContext = ViewModel;
        Loaded += MainWindowOnLoaded;
    }

    public MainViewModel ViewModel { get; }

    public event EventHandler? LogoutRequested;
    public event EventHandler? RestartRequested;
    public event EventHandler? UpdateInstallRequested;

    /// <summary>
    /// async void is needed to match the event signature, so every exception after the first await
    /// has to be caught here; an uncaught one would reach the dispatcher and could end the process.
    /// </summary>
    private async void MainWindowOnUpdateAvailableOnStartup(object? sender, UpdateAvailableInfo info)
    {
        var text = new StringBuilder();
        text.AppendLine($"Versão instalada: {info.CurrentVersion}");
        text.AppendLine($"Versão disponível: {info.LatestVersion}");
        if (!string.IsNullOrWhiteSpace(info.SizeText))
        {
            // The size text may carry its own label prefix; removing it with an ordinal match
            // keeps the line from showing the label twice. Text without the prefix is shown
            // unchanged.
            text.AppendLine($"Tamanho do download: {info.SizeText.Replace("Tamanho do pacote: ", string.Empty, StringComparison.Ordinal)}");
        }
        if (!string.IsNullOrWhiteSpace(info.ReleaseNotes))
        {
            text.AppendLine();
            text.AppendLine("Novidades desta versão:");
            text.AppendLine(info.ReleaseNotes);
        }
        text.AppendLine();
        text.AppendLine(" Deseja atualizar agora? O programa vai fechar, atualizar e abrir de novo. Seus dados são preservados.");
        // No is the default button, so pressing Enter or closing the box does not start an update.
        var answer = MessageBox.Show(
            text.ToString(),
            "Nova versão disponível",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information,
            MessageBoxResult.No);
        // Any answer other than Yes, including closing the dialog, leaves the update to the
        // Updates screen.
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            await ViewModel.Update.UpdateNowAsync();
        }
        catch (Exception exception)
        {
            CrashLog.Write(exception);
            MessageBox.Show(
                $"Não foi possível iniciar a atualização.{Environment.NewLine}{Environment.NewLine}" +
                $"{exception.Message}{Environment.NewLine}{Environment.NewLine}" +
                "Seus dados foram preservados. Você pode tentar novamente na tela Atualizações.",
                "Norvato | Gestor",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private async void MainWindowOnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once for the same window, so this flag makes the start data
        // load only on the first Loaded; the flag is set before the await, so a second Loaded
        // during loading also returns.
        if (initialized)
        {
            return;
        }

        initialized = true;
        // A load failure is logged and reported, but the window stays open with whatever data was
        // loaded.
        try
        {
            await ViewModel.InitializeAsync();
        }
        catch (Exception exception)
        {
            CrashLog.Write(exception);
            MessageBox.Show(
                $"Não foi possível carregar os dados da tela inicial.{Environment.NewLine}{Environment.NewLine}" +
                $"{exception.Message}{Environment.NewLine}{Environment.NewLine}" +
                "Os dados da loja não foram apagados. Tente abrir o programa novamente.",
                "Norvato | Gestor",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}
