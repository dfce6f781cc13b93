using Norvato.Gestor.Models;
using ZXing.OneD;

namespace Norvato.Gestor.Services;

/// <summary>
/// Turns a label's text into the widths BarcodeControl draws: EAN-13 for thirteen digits, Code 128
/// for any other plain ASCII text such as a variant code. The encoding is ZXing.Net's.
/// </summary>
public static class BarcodeService
{
    public static BarcodeData Encode(string text)
    {
        var value = text.Trim();
        bool[] modules;
        try
        {
            modules = value.Length == 13 && value.All(char.IsAsciiDigit)
                ? new EAN13Writer().encode(value)
                : new Code128Writer().encode(value);
        }
        catch (ArgumentException)
        {
            throw new ArgumentException($"Não foi possível gerar o código de barras de \"{value}\". Use um EAN-13 válido ou um código sem acentos.");
        }

        // Runs of equal modules become one width; ZXing's output starts and ends with a bar.
        var widths = new List<int>();
        for (var index = 0; index < modules.Length; index++)
        {
            if (index > 0 && modules[index] == modules[index - 1]) widths[^1]++;
            else widths.Add(1);
        }

        return new BarcodeData(value, widths);
    }
}
