using System.Globalization;

namespace Norvato.Gestor.Models;

/// <summary>
/// A federative unit: its two-letter code (UF) and its name.
/// </summary>
public sealed record BrazilianState(string Code, string Name);

/// <summary>
/// The 27 federative units offered in the customer and supplier editors.
/// </summary>
public static class BrazilianStates
{
    public static IReadOnlyList<BrazilianState> All { get; } =
    [
        new("AC", "Acre"), new("AL", "Alagoas"), new("AP", "Amapá"), new("AM", "Amazonas"),
        new("BA", "Bahia"), new("CE", "Ceará"), new("DF", "Distrito Federal"), new("ES", "Espírito Santo"),
        new("GO", "Goiás"), new("MA", "Maranhão"), new("MT", "Mato Grosso"), new("MS", "Mato Grosso do Sul"),
        new("MG", "Minas Gerais"), new("PA", "Pará"), new("PB", "Paraíba"), new("PR", "Paraná"),
        new("PE", "Pernambuco"), new("PI", "Piauí"), new("RJ", "Rio de Janeiro"), new("RN", "Rio Grande do Norte"),
        new("RS", "Rio Grande do Sul"), new("RO", "Rondônia"), new("RR", "Roraima"), new("SC", "Santa Catarina"),
        new("SP", "São Paulo"), new("SE", "Sergipe"), new("TO", "Tocantins")
    ];

    /// <summary>
    /// The UF code for a code or a name as typed ("sp", "São Paulo", "sao paulo"); null when the text
    /// names no unit.
    /// </summary>
    public static string? Normalize(string? value)
    {
        var text = value?.Trim() ?? string.Empty;
        if (text.Length == 0)
        {
            return null;
        }

        var compare = CultureInfo.InvariantCulture.CompareInfo;
        const CompareOptions options = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
        return All.FirstOrDefault(item => compare.Compare(item.Code, text, options) == 0 || compare.Compare(item.Name, text, options) == 0)?.Code;
    }
}
