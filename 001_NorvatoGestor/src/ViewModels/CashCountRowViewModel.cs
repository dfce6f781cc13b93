using System;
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
            // Brazilian format is tried first, so "1.234,56" reads as 1234.56. The invariant parse
            // runs only when that fails.
            if (decimal.TryParse(CountedText, NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out var value))
                return value;

            if (decimal.TryParse(CountedText, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
                return value;

            // Empty or unparsable text counts as zero, the same as a counted zero.
            return 0;
        }
    }

    public string ExpectedText => ExpectedAmount.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
}
