/*
 * Drives a report screen. The user picks one of ReportOptions.All, and the Shows* flags derived
 * from that option's FilterKind and AcceptsPeriod decide which filter inputs apply. GenerateAsync
 * builds a ReportQuery from those inputs, asks ReportService for the data and stores the result in
 * CurrentReport. The CurrentReport setter refreshes the title, row count and totals text and
 * re-evaluates the preview, print and PDF commands. All three commands open the same modal
 * ReportWindow, passing the print and PDF permissions given at construction. LoadAsync just
 * generates the report that is selected by default.
 */
using System.Collections.ObjectModel;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;
using Norvato.Gestor.Views;

namespace Norvato.Gestor.ViewModels;

public sealed class ReportsViewModel : ViewModelBase
{
    /// <summary>
    /// Label of the "all" choice in the movement-type list; ResolveMovementType turns it into an
    /// empty filter.
    /// </summary>
    private const string AllMovementTypesOption = "Todas as movimentações";
    private readonly ReportService reportService;
    private readonly bool canPrint;
    private readonly bool canSavePdf;
    private ReportOption? selectedReport;
    private string searchText = string.Empty;
    /// <summary>
    /// The default period is the last 30 days up to today.
    /// </summary>
    private DateTime? fromDate = DateTime.Today.AddDays(-30);
    private DateTime? toDate = DateTime.Today;
    /// <summary>
    /// 20 and 90 are also the fallbacks when the text does not parse, and the values ClearFilters
    /// restores.
    /// </summary>
    private string topCountText = "20";
    private string idleDaysText = "90";
    private string movementType = string.Empty;
    private string statusMessage = string.Empty;
    private bool hasError;
    private bool isBusy;
    private ReportData? currentReport;

    public ObservableCollection<ReportOption> Reports { get; } = [];
    public IReadOnlyList<string> MovementTypeOptions { get; }

    public ReportsViewModel(ReportService reportService, bool canPrint, bool canSavePdf)
    {
        this.reportService = reportService;
        this.canPrint = canPrint;
        this.canSavePdf = canSavePdf;
        foreach (var report in ReportOptions.All) Reports.Add(report);
        MovementTypeOptions = reportService.GetStockMovementTypeOptions();
        // The field is set directly because the property setter would call GenerateCommand, which
        // has not been created yet at this point.
        selectedReport = Reports.FirstOrDefault();
        GenerateCommand = new AsyncRelayCommand(GenerateAsync, () => !IsBusy && SelectedReport is not null);
        PreviewCommand = new RelayCommand(_ => OpenPreview(), _ => CurrentReport is not null);
        // Print and PDF run the same action as Preview and differ only in being enabled by their
        // permissions.
        PrintCommand = new RelayCommand(_ => OpenPreview(), _ => canPrint && CurrentReport is not null);
        PdfCommand = new RelayCommand(_ => OpenPreview(), _ => canSavePdf && CurrentReport is not null);
        ClearCommand = new RelayCommand(_ => ClearFilters(), _ => !IsBusy);
    }

    public override string Title => "Relatórios";
    public AsyncRelayCommand GenerateCommand { get; }
    public RelayCommand PreviewCommand { get; }
    public RelayCommand PrintCommand { get; }
    public RelayCommand PdfCommand { get; }
    public RelayCommand ClearCommand { get; }
    public bool CanPrint => canPrint;
    public bool CanSavePdf => canSavePdf;

    public ReportOption? SelectedReport
    {
        get => selectedReport;
        set
        {
            // Every Shows* flag and FilterSummary is computed from the selected report, so all of
            // them are re-announced together.
            if (SetProperty(ref selectedReport, value))
            {
                OnPropertyChanged(nameof(ShowsPeriod));
                OnPropertyChanged(nameof(ShowsSearch));
                OnPropertyChanged(nameof(ShowsTopCount));
                OnPropertyChanged(nameof(ShowsIdleDays));
                OnPropertyChanged(nameof(ShowsMovementType));
                OnPropertyChanged(nameof(FilterSummary));
                GenerateCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool ShowsPeriod => SelectedReport?.AcceptsPeriod == true;
    /// <summary>
    /// Free-text search is offered for both TEXT and MOVEMENT_TYPE reports.
    /// </summary>
    public bool ShowsSearch => SelectedReport?.FilterKind is "TEXT" or "MOVEMENT_TYPE";
    public bool ShowsTopCount => SelectedReport?.FilterKind == "TOP";
    public bool ShowsIdleDays => SelectedReport?.FilterKind == "IDLE_DAYS";
    public bool ShowsMovementType => SelectedReport?.FilterKind == "MOVEMENT_TYPE";
    /// <summary>
    /// Example: a TOP report labelled "Mais vendidos" yields "Relatório selecionado: Mais vendidos
    /// • filtro esperado: quantidade de itens no ranking".
    /// </summary>
    public string FilterSummary => SelectedReport is null ? string.Empty : $"Relatório selecionado: {SelectedReport.Label} • filtro esperado: {FilterKindText(SelectedReport.FilterKind)}";
    public string SearchText { get => searchText; set => SetProperty(ref searchText, value); }
    public DateTime? FromDate { get => fromDate; set => SetProperty(ref fromDate, value); }
    public DateTime? ToDate { get => toDate; set => SetProperty(ref toDate, value); }
    public string TopCountText { get => topCountText; set => SetProperty(ref topCountText, value); }
    public string IdleDaysText { get => idleDaysText; set => SetProperty(ref idleDaysText, value); }
    public string MovementType { get => movementType; set => SetProperty(ref movementType, value); }

    public bool IsBusy
    {
        get => isBusy;
        private set { if (SetProperty(ref isBusy, value)) { GenerateCommand.RaiseCanExecuteChanged(); ClearCommand.RaiseCanExecuteChanged(); } }
    }

    public string StatusMessage { get => statusMessage; private set => SetProperty(ref statusMessage, value); }
    public bool HasError { get => hasError; private set => SetProperty(ref hasError, value); }
    public string ReportTitle => CurrentReport?.Title ?? "Nenhum relatório gerado";
    public int RowCount => CurrentReport?.Rows.Count ?? 0;
    /// <summary>
    /// Singular only for exactly one row; zero gives "0 registros".
    /// </summary>
    public string RowCountText => RowCount == 1 ? "1 registro" : $"{RowCount} registros";
    /// <summary>
    /// Totals are joined with a bullet, for example "Total: 150,00 • Itens: 3".
    /// </summary>
    public string TotalsText => CurrentReport is null || CurrentReport.Totals.Count == 0 ? "Sem totais" : string.Join(" • ", CurrentReport.Totals.Select(item => $"{item.Label}: {item.Value}"));

    /// <summary>
    /// The setter has no equality check, so every assignment, null included, re-announces all
    /// derived values and re-evaluates the three preview commands.
    /// </summary>
    private ReportData? CurrentReport
    {
        get => currentReport;
        set
        {
            currentReport = value;
            OnPropertyChanged(nameof(ReportTitle));
            OnPropertyChanged(nameof(RowCount));
            OnPropertyChanged(nameof(RowCountText));
            OnPropertyChanged(nameof(TotalsText));
            PreviewCommand.RaiseCanExecuteChanged();
            PrintCommand.RaiseCanExecuteChanged();
            PdfCommand.RaiseCanExecuteChanged();
        }
    }

    public async Task LoadAsync() => await GenerateAsync();

    private async Task GenerateAsync()
    {
        if (SelectedReport is null) return;
        IsBusy = true;
        HasError = false;
        try
        {
            // TopCount and IdleDays are parsed regardless of which filters are shown. Text such as
            // "abc" or blank falls back to 20 or 90.
            var query = new ReportQuery
            {
                Kind = SelectedReport.Code,
                // Hidden inputs neither filter nor appear on the printed filter line.
                FromDate = ShowsPeriod ? FromDate : null,
                ToDate = ShowsPeriod ? ToDate : null,
                Search = ShowsSearch ? SearchText : string.Empty,
                TopCount = int.TryParse(TopCountText, out var topCount) ? topCount : 20,
                IdleDays = int.TryParse(IdleDaysText, out var idleDays) ? idleDays : 90,
                MovementType = ResolveMovementType(MovementType)
            };
            var result = await reportService.GenerateAsync(query);
            HasError = !result.Succeeded;
            StatusMessage = result.Message;
            // The shown report is replaced by whatever data the service result carries, so the
            // preview commands follow the latest result.
            CurrentReport = result.Data;
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível gerar o relatório.";
            // After an exception the previous report is dropped, which disables preview, print and
            // PDF.
            CurrentReport = null;
        }
        finally { IsBusy = false; }
    }

    private void OpenPreview()
    {
        if (CurrentReport is null) return;
        var window = new ReportWindow(CurrentReport, canPrint, canSavePdf);
        // ShowDialog blocks until the preview window is closed.
        window.ShowDialog();
    }

    /// <summary>
    /// Dates are cleared to null rather than restored to the 30-day default. The current report
    /// stays as it is until the next generation.
    /// </summary>
    private void ClearFilters()
    {
        SearchText = string.Empty;
        FromDate = null;
        ToDate = null;
        TopCountText = "20";
        IdleDaysText = "90";
        MovementType = string.Empty;
        StatusMessage = string.Empty;
    }

    /// <summary>
    /// A blank value or the "all" label both mean no movement-type filter; any other text is passed
    /// through unchanged.
    /// </summary>
    private static string ResolveMovementType(string value) => string.IsNullOrWhiteSpace(value) || value == AllMovementTypesOption ? string.Empty : value;

    /// <summary>
    /// Any kind not listed here, null included, is described as having no filters.
    /// </summary>
    private static string FilterKindText(string kind) => kind switch
    {
        "PERIOD" => "período de datas",
        "TEXT" => "busca textual",
        "TOP" => "quantidade de itens no ranking",
        "IDLE_DAYS" => "dias sem saída",
        "MOVEMENT_TYPE" => "tipo de movimentação",
        _ => "sem filtros"
    };
}
