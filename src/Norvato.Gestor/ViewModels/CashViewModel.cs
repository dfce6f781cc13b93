/*
 * Runs the cash register for the fixed terminal "PDV-01": it opens a session with an opening
 * amount, records withdrawals and supplies per payment method, and closes the session with a
 * counted amount for each method. LoadAsync loads the payment methods and the terminal's current
 * session, then LoadSessionDataAsync rebuilds Movements and CountRows from them. The expected,
 * counted and difference totals are computed from CountRows and refreshed whenever a row changes.
 * Commands are gated by CanManage, IsBusy and the session Status, so every setter those conditions
 * read re-raises CanExecute. Money input goes through TryParseMoney, and all failures are caught
 * and reported through HasError and StatusMessage.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using Norvato.Gestor.Models;
using Norvato.Gestor.Services;

namespace Norvato.Gestor.ViewModels;

public sealed class CashViewModel : ViewModelBase
{
    private readonly CashService cashService;
    private readonly PosPaymentMethodService paymentMethodService;
    private CashSession? currentSession;
    private PosPaymentMethod? selectedPaymentMethod;
    private CashCountRowViewModel? selectedCountRow;
    private bool isBusy;
    private bool hasError;
    private string openingAmountText = "0";
    private string notes = string.Empty;
    /// <summary>
    /// The default is one of the two codes offered in MovementTypeOptions.
    /// </summary>
    private string movementType = "WITHDRAWAL";
    private string amountText = "0";
    private string reason = string.Empty;
    private string reference = string.Empty;
    private string statusMessage = string.Empty;
    /// <summary>
    /// Empty until LoadAsync runs, so before that LoadSessionDataAsync builds no count rows.
    /// </summary>
    private IReadOnlyList<PosPaymentMethod> paymentMethods = Array.Empty<PosPaymentMethod>();

    public CashViewModel(
        CashService cashService,
        PosPaymentMethodService paymentMethodService,
        bool canView,
        bool canManage)
    {
        this.cashService = cashService;
        this.paymentMethodService = paymentMethodService;

        CanView = canView;
        CanManage = canManage;

        // Each option pairs the code sent to the service with the label shown on screen.
        MovementTypeOptions = new[]
        {
            new CashMovementOption("WITHDRAWAL", "Sangria"),
            new CashMovementOption("SUPPLY", "Suprimento")
        };

        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        // A session can be opened when there is none or the last one is CLOSED. Adding a movement
        // and closing both need an OPEN session, so any other status blocks all three commands.
        // Adding a movement also needs a payment method and a reason that is not blank.
        OpenCommand = new AsyncRelayCommand(OpenAsync, () => CanManage && !IsBusy && (CurrentSession is null || CurrentSession.Status == "CLOSED"));
        AddMovementCommand = new AsyncRelayCommand(AddMovementAsync, () => CanManage && !IsBusy && CurrentSession?.Status == "OPEN" && SelectedPaymentMethod is not null && !string.IsNullOrWhiteSpace(Reason));
        CloseCommand = new AsyncRelayCommand(CloseAsync, () => CanManage && !IsBusy && CurrentSession?.Status == "OPEN");
    }

    public override string Title => "Caixa";
    public bool CanView { get; }
    public bool CanManage { get; }
    public string TerminalCode => "PDV-01";

    public ObservableCollection<CashMovementListItem> Movements { get; } = [];
    public ObservableCollection<CashCountRowViewModel> CountRows { get; } = [];
    public IReadOnlyList<PosPaymentMethod> PaymentMethods => paymentMethods;
    public IReadOnlyList<CashMovementOption> MovementTypeOptions { get; }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand OpenCommand { get; }
    public AsyncRelayCommand AddMovementCommand { get; }
    public AsyncRelayCommand CloseCommand { get; }

    public CashSession? CurrentSession
    {
        get => currentSession;
        private set
        {
            // The total texts depend on CountRows, not on the session, so they are raised here and
            // again by UpdateTotals once LoadSessionDataAsync has rebuilt the rows.
            if (SetProperty(ref currentSession, value))
            {
                OnPropertyChanged(nameof(SessionStatusText));
                OnPropertyChanged(nameof(ExpectedTotalText));
                OnPropertyChanged(nameof(CountedTotalText));
                OnPropertyChanged(nameof(DifferenceText));
                OpenCommand.RaiseCanExecuteChanged();
                AddMovementCommand.RaiseCanExecuteChanged();
                CloseCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public PosPaymentMethod? SelectedPaymentMethod
    {
        get => selectedPaymentMethod;
        set
        {
            if (SetProperty(ref selectedPaymentMethod, value))
            {
                AddMovementCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public CashCountRowViewModel? SelectedCountRow
    {
        get => selectedCountRow;
        set => SetProperty(ref selectedCountRow, value);
    }

    public string OpeningAmountText { get => openingAmountText; set => SetProperty(ref openingAmountText, value); }
    public string Notes { get => notes; set => SetProperty(ref notes, value); }
    public string MovementType { get => movementType; set => SetProperty(ref movementType, value); }
    public string AmountText { get => amountText; set => SetProperty(ref amountText, value); }
    public string Reason
    {
        get => reason;
        set
        {
            if (SetProperty(ref reason, value))
            {
                AddMovementCommand.RaiseCanExecuteChanged();
            }
        }
    }
    public string Reference { get => reference; set => SetProperty(ref reference, value); }

    /// <summary>
    /// Any status other than CLOSED is shown as open. A closed session with no ClosedAtUtc shows
    /// the label with an empty time.
    /// </summary>
    public string SessionStatusText => CurrentSession is null
        ? "Nenhum caixa aberto"
        : CurrentSession.Status != "CLOSED"
            ? $"Aberto em {CurrentSession.OpenedAtUtc.ToLocalTime():dd/MM/yyyy HH:mm}"
            : $"Fechado em {CurrentSession.ClosedAtUtc?.ToLocalTime():dd/MM/yyyy HH:mm}";

    /// <summary>
    /// Difference is counted minus expected, so expected 100.00 and counted 95.50 give -4.50.
    /// </summary>
    public decimal ExpectedTotal => CountRows.Sum(item => item.ExpectedAmount);
    public decimal CountedTotal => CountRows.Sum(item => item.CountedAmount);
    public decimal Difference => CountedTotal - ExpectedTotal;
    /// <summary>
    /// Always formatted with pt-BR currency, whatever the UI culture, so 1234.5 is shown as R$
    /// 1.234,50.
    /// </summary>
    public string ExpectedTotalText => ExpectedTotal.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
    public string CountedTotalText => CountedTotal.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
    public string DifferenceText => Difference.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (SetProperty(ref isBusy, value))
            {
                RefreshCommand.RaiseCanExecuteChanged();
                OpenCommand.RaiseCanExecuteChanged();
                AddMovementCommand.RaiseCanExecuteChanged();
                CloseCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string StatusMessage { get => statusMessage; private set => SetProperty(ref statusMessage, value); }
    public bool HasError { get => hasError; private set => SetProperty(ref hasError, value); }

    /// <summary>
    /// Each load selects the first payment method again, replacing any earlier choice. The bare
    /// catch turns every exception into the generic message.
    /// </summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        HasError = false;
        StatusMessage = string.Empty;

        try
        {
            paymentMethods = await paymentMethodService.GetAsync(false);
            OnPropertyChanged(nameof(PaymentMethods));
            SelectedPaymentMethod = paymentMethods.FirstOrDefault();

            CurrentSession = await cashService.GetCurrentSessionAsync(TerminalCode);
            await LoadSessionDataAsync();

            StatusMessage = "Caixa carregado com sucesso.";
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível carregar o caixa.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task OpenAsync()
    {
        // The opening amount is validated before IsBusy is set, so invalid input never reaches the
        // service.
        if (!TryParseMoney(OpeningAmountText, out decimal openingAmount))
        {
            HasError = true;
            StatusMessage = "Informe um valor de abertura válido.";
            return;
        }

        IsBusy = true;

        try
        {
            CashOperationResult result = await cashService.OpenSessionAsync(TerminalCode, openingAmount, Notes);

            if (result.Succeeded)
            {
                // LoadAsync sets IsBusy to false in its own finally while this method is still
                // running; the outer finally sets it false again. It runs before the message is
                // set, since it clears it.
                await LoadAsync();
            }

            HasError = !result.Succeeded;
            StatusMessage = result.Message;
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível abrir o caixa.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task AddMovementAsync()
    {
        // These checks repeat the command's conditions and also check the amount, which CanExecute
        // does not parse.
        if (CurrentSession is null || SelectedPaymentMethod is null || !TryParseMoney(AmountText, out decimal amount))
        {
            HasError = true;
            StatusMessage = "Informe caixa, forma de pagamento e valor válidos.";
            return;
        }

        IsBusy = true;

        try
        {
            CashOperationResult result = await cashService.AddMovementAsync(new CashMovementRequest
            {
                CashSessionId = CurrentSession.Id,
                PosPaymentMethodId = SelectedPaymentMethod.Id,
                MovementType = MovementType,
                Amount = amount,
                Reason = Reason,
                Reference = Reference
            });

            HasError = !result.Succeeded;
            StatusMessage = result.Message;

            // Clearing Reason disables the command again until a new reason is typed. Only the
            // movements and count rows are reloaded; CurrentSession itself is not fetched again.
            if (result.Succeeded)
            {
                Reason = string.Empty;
                Reference = string.Empty;
                AmountText = "0";
                await LoadSessionDataAsync();
            }
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível registrar a movimentação.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task CloseAsync()
    {
        if (CurrentSession is null)
        {
            return;
        }

        var countInputs = new List<CashClosingInput>();

        // Every row must parse before the service is called; the first invalid row stops the close
        // and names that payment method.
        foreach (CashCountRowViewModel row in CountRows)
        {
            if (!TryParseMoney(row.CountedText, out decimal countedAmount))
            {
                HasError = true;
                StatusMessage = $"Informe um valor contado válido para {row.PaymentName}.";
                return;
            }

            countInputs.Add(new CashClosingInput
            {
                PaymentMethodId = row.PaymentMethodId,
                CountedAmount = countedAmount
            });
        }

        // The id is captured before awaiting, so the close and the reload after it use the same
        // session.
        Guid sessionId = CurrentSession.Id;
        IsBusy = true;

        try
        {
            CashOperationResult result = await cashService.CloseSessionAsync(sessionId, countInputs);
            HasError = !result.Succeeded;
            StatusMessage = result.Message;

            if (result.Succeeded)
            {
                // The session is fetched again by id rather than through the terminal lookup, so
                // the now-closed session stays on screen and its ClosingCounts fill the rows.
                CurrentSession = await cashService.GetSessionAsync(sessionId);
                await LoadSessionDataAsync();
                // This replaces the message set above with one that adds the difference, formatted
                // with the current culture rather than pt-BR.
                StatusMessage = $"{result.Message} Diferença: {result.DifferenceAmount:C2}.";
            }
        }
        catch
        {
            HasError = true;
            StatusMessage = "Não foi possível fechar o caixa.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadSessionDataAsync()
    {
        // Both lists are cleared first, so a null session leaves the screen empty.
        Movements.Clear();
        CountRows.Clear();

        if (CurrentSession is null)
        {
            return;
        }

        IReadOnlyList<CashMovementListItem> movements = await cashService.GetMovementsAsync(CurrentSession.Id);
        foreach (CashMovementListItem movement in movements)
        {
            Movements.Add(movement);
        }

        IReadOnlyDictionary<Guid, decimal> expected = await cashService.GetExpectedAmountsAsync(CurrentSession.Id);

        foreach (PosPaymentMethod method in paymentMethods)
        {
            // A payment method missing from the expected map gets 0.
            decimal expectedAmount = expected.GetValueOrDefault(method.Id);
            CashClosingCount? savedCount = CurrentSession.ClosingCounts.FirstOrDefault(item => item.PosPaymentMethodId == method.Id);

            var row = new CashCountRowViewModel
            {
                PaymentMethodId = method.Id,
                PaymentName = method.Name,
                ExpectedAmount = expectedAmount,
                CountedText = (savedCount?.CountedAmount ?? expectedAmount).ToString("0.00", CultureInfo.GetCultureInfo("pt-BR"))
            };

            // Any property change on a row, including editing CountedText, recomputes the totals
            // shown on screen.
            row.PropertyChanged += (_, _) => UpdateTotals();
            CountRows.Add(row);
        }

        UpdateTotals();
    }

    /// <summary>
    /// The six totals have no backing fields, so their bindings update only when these
    /// notifications are raised.
    /// </summary>
    private void UpdateTotals()
    {
        OnPropertyChanged(nameof(ExpectedTotal));
        OnPropertyChanged(nameof(CountedTotal));
        OnPropertyChanged(nameof(Difference));
        OnPropertyChanged(nameof(ExpectedTotalText));
        OnPropertyChanged(nameof(CountedTotalText));
        OnPropertyChanged(nameof(DifferenceText));
    }

    /// <summary>
    /// Tries the pt-BR format first, then invariant; "1.234,56" is read as 1234.56, while "12.50",
    /// a point followed by one or two digits with no comma, skips pt-BR (which would group it as
    /// 1250) and is read as 12.5.
    /// </summary>
    private static bool TryParseMoney(string? value, out decimal result)
    {
        // When the pt-BR parse is skipped or fails, the invariant parse is tried.
        // NumberStyles.Number accepts a leading sign, so negative amounts also parse.
        return !Regex.IsMatch(value ?? string.Empty, @"^[^,]*\.\d{1,2}\s*$") && decimal.TryParse(value, NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out result)
               || decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out result);
    }
}
