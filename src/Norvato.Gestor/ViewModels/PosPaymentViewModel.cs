/*
 * Records how a point-of-sale sale is paid, as a list of rows that each hold a payment method, an
 * amount and, for methods that accept a tendered amount, the sum handed over. Load supplies the
 * methods and SetTotal the sale total. AddPayment appends a validated row only while the paid sum
 * stays within that total. Paid, remaining and change figures are recomputed from Rows on each
 * read, and UpdateValues notifies the view and StateChanged listeners after each change.
 * TryBuildPayments turns the rows into drafts once the paid sum equals the total exactly.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using Norvato.Gestor.Models;

namespace Norvato.Gestor.ViewModels;

public sealed class PosPaymentViewModel : ViewModelBase
{
    private PosPaymentMethod? selectedMethod;
    private PosPaymentRowViewModel? selectedRow;
    private decimal total;
    private bool hasError;
    private IReadOnlyList<PosPaymentMethod> paymentMethods = [];
    private string amountText = "0";
    private string tenderedText = string.Empty;
    private string reference = string.Empty;
    private string statusMessage = string.Empty;

    public ObservableCollection<PosPaymentRowViewModel> Rows { get; } = [];

    public PosPaymentViewModel()
    {
        // Add needs a selected method and non-blank amount text; the amount's value is checked
        // later in AddPayment.
        AddCommand = new RelayCommand(_ => AddPayment(), _ => SelectedMethod is not null && !string.IsNullOrWhiteSpace(AmountText));
        RemoveCommand = new RelayCommand(_ => RemoveSelected(), _ => SelectedRow is not null);
        ClearCommand = new RelayCommand(_ => Clear());
    }

    public event EventHandler? StateChanged;
    public override string Title => "Pagamento";
    public IReadOnlyList<PosPaymentMethod> PaymentMethods => paymentMethods;
    public RelayCommand AddCommand { get; }
    public RelayCommand RemoveCommand { get; }
    public RelayCommand ClearCommand { get; }

    public PosPaymentMethod? SelectedMethod
    {
        get => selectedMethod;
        set
        {
            if (SetProperty(ref selectedMethod, value))
            {
                // Switching method pre-fills the tendered field with the current amount, unless
                // the operator already typed one.
                if (value is not null && string.IsNullOrWhiteSpace(TenderedText))
                {
                    TenderedText = AmountText;
                }
                AddCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public PosPaymentRowViewModel? SelectedRow
    {
        get => selectedRow;
        set
        {
            if (SetProperty(ref selectedRow, value))
            {
                RemoveCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string AmountText
    {
        get => amountText;
        set
        {
            if (SetProperty(ref amountText, value))
            {
                // For methods that accept a tendered amount, the tendered field follows every
                // amount edit, so it starts equal to the amount.
                if (SelectedMethod?.AcceptsTenderedAmount == true)
                {
                    TenderedText = value;
                }
                AddCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string TenderedText
    {
        get => tenderedText;
        set => SetProperty(ref tenderedText, value);
    }

    public string Reference
    {
        get => reference;
        set => SetProperty(ref reference, value);
    }

    public decimal Total
    {
        get => total;
        private set
        {
            if (SetProperty(ref total, value))
            {
                OnPropertyChanged(nameof(PaidText));
                // RemainingText is derived from Total, so it must be announced again here.
                OnPropertyChanged(nameof(RemainingText));
                OnPropertyChanged(nameof(ChangeText));
            }
        }
    }

    public decimal PaidTotal => Math.Round(Rows.Sum(item => item.Amount), 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Change comes only from cash rows: tendered minus amount, floored at zero. A 40.00 cash row
    /// with 50.00 tendered gives 10.00 change; a 60.00 card row adds nothing.
    /// </summary>
    public decimal ChangeAmount => Math.Round(Rows.Where(item => item.IsCash).Sum(item => Math.Max(0m, item.TenderedAmount - item.Amount)), 2, MidpointRounding.AwayFromZero);
    public string PaidText => PaidTotal.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
    /// <summary>
    /// Floored at zero, so the remainder never shows as negative.
    /// </summary>
    public string RemainingText => Math.Max(0m, Total - PaidTotal).ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
    public string ChangeText => ChangeAmount.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
    public string StatusMessage { get => statusMessage; private set => SetProperty(ref statusMessage, value); }
    public bool HasError { get => hasError; private set => SetProperty(ref hasError, value); }

    public void Load(IEnumerable<PosPaymentMethod> methods)
    {
        // The list is sorted by SortOrder, then Name, and the first method becomes the default; an
        // empty list leaves none selected, which keeps Add disabled.
        paymentMethods = methods.OrderBy(item => item.SortOrder).ThenBy(item => item.Name).ToArray();
        SelectedMethod = paymentMethods.FirstOrDefault();
        OnPropertyChanged(nameof(PaymentMethods));
        Clear();
    }

    public void SetTotal(decimal value)
    {
        // Away-from-zero rounding turns 10.005 into 10.01.
        Total = Math.Round(value, 2, MidpointRounding.AwayFromZero);
        // If a lowered total falls below what was already applied, every row is discarded and
        // entry starts over; otherwise the rows are kept.
        if (PaidTotal > Total)
        {
            Clear();
        }
        UpdateValues();
    }

    public bool TryBuildPayments(out IReadOnlyList<SalePaymentDraft> payments, out string message)
    {
        payments = [];
        message = string.Empty;
        if (Rows.Count == 0)
        {
            message = "Adicione uma forma de pagamento.";
            return false;
        }

        var amount = Math.Round(PaidTotal, 2, MidpointRounding.AwayFromZero);
        // Only an exact match passes, so 99.99 paid against 100.00 fails.
        if (amount != Total)
        {
            message = $"O pagamento informado ({amount:C2}) não corresponde ao total ({Total:C2}).";
            return false;
        }

        payments = Rows.Select(item => new SalePaymentDraft
        {
            PaymentMethodId = item.PaymentMethodId,
            Amount = item.Amount,
            TenderedAmount = item.TenderedAmount,
            Reference = item.Reference
        }).ToArray();
        return true;
    }

    public void Clear()
    {
        Rows.Clear();
        SelectedRow = null;
        // AmountText is reset before TenderedText, because setting it copies "0" into the tendered
        // field for cash methods; the next line then empties that field.
        AmountText = "0";
        TenderedText = string.Empty;
        Reference = string.Empty;
        StatusMessage = string.Empty;
        HasError = false;
        UpdateValues();
    }

    private void AddPayment()
    {
        // The amount must parse through TryParseMoney and be positive, so the reset value "0" is
        // rejected.
        if (SelectedMethod is null || !TryParseMoney(AmountText, out var amount) || amount <= 0m)
        {
            HasError = true;
            StatusMessage = "Informe um valor de pagamento válido.";
            return;
        }

        var nextTotal = Math.Round(PaidTotal + amount, 2, MidpointRounding.AwayFromZero);
        // With a total of 100.00 and 60.00 already paid, up to 40.00 is accepted; 40.01 is refused
        // and no row is added.
        if (nextTotal > Total)
        {
            HasError = true;
            StatusMessage = "O valor aplicado ultrapassa o total da venda.";
            return;
        }

        // Methods that take no tendered amount record it equal to the amount, which adds no
        // change.
        var tendered = amount;
        if (SelectedMethod.AcceptsTenderedAmount)
        {
            // Tendered cash must cover the amount: 50.00 tendered for 40.00 passes and later
            // yields 10.00 change.
            if (!TryParseMoney(TenderedText, out tendered) || tendered < amount)
            {
                HasError = true;
                StatusMessage = "Informe um valor entregue válido.";
                return;
            }
        }

        Rows.Add(new PosPaymentRowViewModel
        {
            PaymentMethodId = SelectedMethod.Id,
            PaymentCode = SelectedMethod.Code,
            PaymentName = SelectedMethod.Name,
            IsCash = SelectedMethod.AcceptsTenderedAmount,
            Amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero),
            TenderedAmount = Math.Round(tendered, 2, MidpointRounding.AwayFromZero),
            Reference = string.IsNullOrWhiteSpace(Reference) ? null : Reference.Trim()
        });

        // This uses the same reset order as Clear: the amount reset may copy "0" into the tendered
        // field, which the next line empties.
        AmountText = "0";
        TenderedText = string.Empty;
        Reference = string.Empty;
        HasError = false;
        StatusMessage = "Pagamento adicionado.";
        UpdateValues();
    }

    private void RemoveSelected()
    {
        if (SelectedRow is null)
        {
            return;
        }

        Rows.Remove(SelectedRow);
        // Clearing the selection disables Remove until another row is picked.
        SelectedRow = null;
        StatusMessage = "Pagamento removido.";
        UpdateValues();
    }

    private void UpdateValues()
    {
        OnPropertyChanged(nameof(PaidTotal));
        OnPropertyChanged(nameof(PaidText));
        OnPropertyChanged(nameof(RemainingText));
        OnPropertyChanged(nameof(ChangeText));
        // StateChanged fires after the property notifications, on each add, remove, clear and
        // total change.
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// pt-BR is tried first, so "1.234,56" parses as 1234.56; text that pt-BR rejects falls back to
    /// invariant culture. So does a point followed by one or two digits with no comma, the decimal
    /// mark there: "12.50" yields 12.5, not pt-BR's grouped 1250.
    /// </summary>
    private static bool TryParseMoney(string? value, out decimal result)
        => !Regex.IsMatch(value ?? string.Empty, @"^[^,]*\.\d{1,2}\s*$") && decimal.TryParse(value, NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out result)
            || decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out result);
}

/// <summary>
/// Holds one applied payment, fixed at creation through init-only properties. AddPayment stores
/// Amount and TenderedAmount already rounded to two decimals and sets IsCash from the method's
/// AcceptsTenderedAmount. The text properties format both values as pt-BR currency.
/// </summary>
public sealed class PosPaymentRowViewModel : ObservableObject
{
    public Guid PaymentMethodId { get; init; }
    public string PaymentCode { get; init; } = string.Empty;
    public string PaymentName { get; init; } = string.Empty;
    public bool IsCash { get; init; }
    public decimal Amount { get; init; }
    public decimal TenderedAmount { get; init; }
    public string? Reference { get; init; }
    public string AmountText => Amount.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
    public string TenderedText => TenderedAmount.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
}
