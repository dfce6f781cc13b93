using System;
using System.Globalization;
using System.Text.RegularExpressions;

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
            // runs only when that fails, or when a point followed by one or two digits, with no
            // comma, is the decimal mark ("12.50" is 12.5, not pt-BR's 1250).
            if (!Regex.IsMatch(CountedText ?? string.Empty, @"^[^,]*\.\d{1,2}\s*$") && decimal.TryParse(CountedText, NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out var value))
                return value;

            if (decimal.TryParse(CountedText, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
                return value;

            // Empty or unparsable text counts as zero, the same as a counted zero.
            return 0;
        }
    }

    public string ExpectedText => ExpectedAmount.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
}
