using System.Globalization;
using System.Text;

namespace Norvato.Gestor.Services;

public static class TextNormalizer
{
    /// <summary>
    /// Uses the current UI culture, so letters like 'i' may uppercase differently per locale.
    /// </summary>
    public static string? ToUpperName(string? value) => ToUpper(value, CultureInfo.CurrentCulture);

    /// <summary>
    /// Null and empty both return an empty string, never null.
    /// </summary>
    public static string? ToUpper(string? value, CultureInfo culture)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
            builder.Append(char.ToUpper(character, culture));

        return builder.ToString();
    }
}
