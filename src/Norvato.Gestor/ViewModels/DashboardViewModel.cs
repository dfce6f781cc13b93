/*
 * Loads one dashboard snapshot from the service and exposes its figures as pt-BR text plus three
 * observable lists. RefreshAsync is the only load path, used by both LoadAsync and RefreshCommand.
 * It replaces the snapshot field, refills the collections and then raises change notifications for
 * every derived property, because those properties read the field on demand and have no setters.
 * IsBusy gates the command so it cannot start another refresh while one is running.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Norvato.Gestor.Constants;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

public sealed class DashboardViewModel : ViewModelBase
{
    /// <summary>
    /// Fixed culture, so money formatting does not depend on the machine's culture; for example,
    /// 1234.5 becomes "R$ 1.234,50".
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-BR");
    private readonly DashboardService dashboardService;
    private bool hasError;
    private bool isBusy;
    /// <summary>
    /// Starts as an empty instance so the computed text properties have an object to read if they
    /// are bound before the first load finishes.
    /// </summary>
    private DashboardSnapshot snapshot = new();
    private string statusMessage = string.Empty;

    public DashboardViewModel(DashboardService dashboardService, UserSession session)
    {
        this.dashboardService = dashboardService;
        WelcomeText = $"Olá, {session.DisplayName}";
        UserRole = session.RoleName;
        // The command can execute only while IsBusy is false, and the IsBusy setter re-raises
        // CanExecuteChanged so bound controls re-query it.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsBusy);
    }

    public override string Title => "Visão geral";

    public string WelcomeText { get; }

    public string UserRole { get; }

    public string Version => AppConstants.CurrentVersion;

    public string OfflineStatus => "Operacional offline";

    public string DatabaseStatus => "SQLite local ativo";

    /// <summary>
    /// Reads the clock at each access, not a time stored with the snapshot. On screen it changes
    /// only when a successful refresh raises its notification.
    /// </summary>
    public string GeneratedAtText => $"Atualizado em {DateTime.Now:dd/MM/yyyy HH:mm}";

    public ObservableCollection<DashboardDueItem> UpcomingDue { get; } = [];

    public ObservableCollection<DashboardLowStockItem> LowStockItems { get; } = [];

    public ObservableCollection<DashboardTopProductItem> TopProducts { get; } = [];

    public AsyncRelayCommand RefreshCommand { get; }

    public string TodaySalesText => FormatMoney(snapshot.TodaySales);

    public string MonthSalesText => FormatMoney(snapshot.MonthSales);

    public string TodayAverageTicketText => FormatMoney(snapshot.TodayAverageTicket);

    public string MonthAverageTicketText => FormatMoney(snapshot.MonthAverageTicket);

    public string TodaySalesCountText => $"{snapshot.TodaySaleCount} venda(s) • {snapshot.TodayItemsSold} item(ns)";

    public string MonthSalesCountText => $"{snapshot.MonthSaleCount} venda(s) • {snapshot.MonthItemsSold} item(ns)";

    public string LowStockText => $"{snapshot.LowStockCount} item(ns) • {snapshot.OutOfStockCount} sem estoque";

    public string StockSummaryText => $"{snapshot.ActiveProductCount} variação(ões) • {snapshot.TotalStockUnits} unidade(s)";

    public string StockCostValueText => FormatMoney(snapshot.StockCostValue);

    public string StockSaleValueText => FormatMoney(snapshot.StockSaleValue);

    public string OpenCashText => $"{snapshot.OpenCashSessions} sessão(ões) aberta(s)";

    public string OpenCashAmountText => FormatMoney(snapshot.OpenCashAmount);

    public string UpcomingDueText => $"{snapshot.UpcomingDueCount} lançamento(s)";

    public string UpcomingDueAmountText => FormatMoney(snapshot.UpcomingDueAmount);

    public string OverdueText => $"{snapshot.OverdueCount} lançamento(s)";

    public string OverdueAmountText => FormatMoney(snapshot.OverdueAmount);

    /// <summary>
    /// These flags depend on collection counts that raise no notification for them, so
    /// RaiseSnapshotProperties notifies them after the lists are refilled.
    /// </summary>
    public bool HasNoDue => UpcomingDue.Count == 0;

    public bool HasNoLowStock => LowStockItems.Count == 0;

    public bool HasNoTopProducts => TopProducts.Count == 0;

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            // CanExecuteChanged is raised only when SetProperty returns true, so repeated
            // assignments of the same value cause no extra re-query.
            if (SetProperty(ref isBusy, value))
            {
                RefreshCommand.RaiseCanExecuteChanged();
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

    public async Task LoadAsync()
    {
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        IsBusy = true;
        // Clears any earlier failure at the start, so a successful retry removes the error state.
        HasError = false;

        try
        {
            // If this call throws, the previous snapshot and lists are left untouched and stay
            // displayed.
            snapshot = await dashboardService.GetAsync(7, 5);
            // The existing instances are cleared and refilled because the collection properties
            // are get-only and bindings hold these same objects.
            UpcomingDue.Clear();
            foreach (DashboardDueItem item in snapshot.UpcomingDue)
            {
                UpcomingDue.Add(item);
            }

            LowStockItems.Clear();
            foreach (DashboardLowStockItem item in snapshot.LowStockItems)
            {
                LowStockItems.Add(item);
            }

            TopProducts.Clear();
            foreach (DashboardTopProductItem item in snapshot.TopProducts)
            {
                TopProducts.Add(item);
            }

            StatusMessage = "Indicadores atualizados.";
            // Raised only after all three lists are refilled, so the HasNo flags read the final
            // counts.
            RaiseSnapshotProperties();
            OnPropertyChanged(nameof(GeneratedAtText));
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar os indicadores.";
        }
        finally
        {
            // Runs on success and failure alike, so the command is always re-enabled.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Must name every property derived from the snapshot or from collection counts. A derived
    /// property left out would keep showing its old value after a refresh.
    /// </summary>
    private void RaiseSnapshotProperties()
    {
        OnPropertyChanged(nameof(TodaySalesText));
        OnPropertyChanged(nameof(MonthSalesText));
        OnPropertyChanged(nameof(TodayAverageTicketText));
        OnPropertyChanged(nameof(MonthAverageTicketText));
        OnPropertyChanged(nameof(TodaySalesCountText));
        OnPropertyChanged(nameof(MonthSalesCountText));
        OnPropertyChanged(nameof(LowStockText));
        OnPropertyChanged(nameof(StockSummaryText));
        OnPropertyChanged(nameof(StockCostValueText));
        OnPropertyChanged(nameof(StockSaleValueText));
        OnPropertyChanged(nameof(OpenCashText));
        OnPropertyChanged(nameof(OpenCashAmountText));
        OnPropertyChanged(nameof(UpcomingDueText));
        OnPropertyChanged(nameof(UpcomingDueAmountText));
        OnPropertyChanged(nameof(OverdueText));
        OnPropertyChanged(nameof(OverdueAmountText));
        OnPropertyChanged(nameof(HasNoDue));
        OnPropertyChanged(nameof(HasNoLowStock));
        OnPropertyChanged(nameof(HasNoTopProducts));
    }

    /// <summary>
    /// "C2" gives the culture's currency symbol with exactly two decimals.
    /// </summary>
    private static string FormatMoney(decimal value) => value.ToString("C2", Culture);
}
