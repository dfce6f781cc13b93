/*
 * Provides string helpers for matching and display: culture-aware upper-casing done per character,
 * reducing a value to its digits, and formatting phone numbers built on those digits.
 */
using System.Text;

namespace Norvato.Gestor.Services;

public static class TextNormalizer
{
    /// <summary>
    /// The current culture is used, so the same input may be upper-cased differently under other
    /// culture settings.
    /// </summary>
    public static string ToUpperName(string? value) => ToUpper(value, System.Globalization.CultureInfo.CurrentCulture);

    public static string ToUpper(string? value, System.Globalization.CultureInfo culture)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var result = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            // Mapping one character at a time keeps the output the same length as the input; null
            // and empty both give an empty string.
            result.Append(char.ToUpper(character, culture));
        }

        return result.ToString();
    }

    /// <summary>
    /// "+55 (11) 98765-4321" gives 13 digits, drops the "55" and becomes "(11) 98765-4321";
    /// "+55 11 3333-4444" (12 digits) becomes "(11) 3333-4444".
    /// "1133334444" becomes "(11) 3333-4444". Other lengths of 5 or more split after four digits,
    /// e.g. "123456" becomes "1234-56".
    /// </summary>
    public static string FormatPhone(string? value)
    {
        var digits = OnlyDigits(value);
        if (digits.Length == 0)
        {
            return string.Empty;
        }

        // Remove o código do Brasil caso o número venha com ele.
        if (digits.Length is 12 or 13 && digits.StartsWith("55", StringComparison.Ordinal))
        {
            digits = digits[2..];
        }

        // Lengths are matched after the optional strip: e.g. "011987654321" has 12 digits but no
        // leading 55, so it is not stripped and ends in the default case as "0119-87654321".
        if (digits.Length == 11)
        {
            return $"({digits[..2]}) {digits[2..7]}-{digits[7..]}";
        }

        if (digits.Length == 10)
        {
            return $"({digits[..2]}) {digits[2..6]}-{digits[6..]}";
        }

        // Telefones sem DDD
        return digits.Length switch
        {
            9 => digits[..5] + "-" + digits[5..],
            8 => digits[..4] + "-" + digits[4..],
            <= 4 => digits,
            _ => digits[..4] + "-" + digits[4..]
        };
    }

    public static string OnlyDigits(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var result = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            // char.IsDigit also accepts non-ASCII decimal digits, which are kept unchanged.
            if (char.IsDigit(character))
            {
                result.Append(character);
            }
        }

        return result.ToString();
    }
}
