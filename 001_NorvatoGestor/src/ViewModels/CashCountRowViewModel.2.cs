using System.Globalization;

namespace Norvato.Gestor.ViewModels;

public sealed class CashCountRowViewModel : ObservableObject
{
    private string countedText = "0";

    public Guid PaymentMethodId { get; init; }
    public string PaymentName { get; init; } = string.Empty;
    public decimal ExpectedAmount { get; init; }

    public string CountedText
    {
        get => countedText;
        set => SetProperty(ref countedText, value);
    }

    public decimal CountedAmount
    {
        get
        {
            // Tries pt-BR first, so "1.234,56" reads as 1234.56. Only text pt-BR rejects goes to
            // the invariant culture, and text neither accepts counts as 0.
            if (decimal.TryParse(CountedText, NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out
                var brValue)) return brValue;
            return decimal.TryParse(CountedText, NumberStyles.Number, CultureInfo.InvariantCulture, out var invariant)
                ? invariant
                : 0;
        }
    }

    public string ExpectedText => ExpectedAmount.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
}
