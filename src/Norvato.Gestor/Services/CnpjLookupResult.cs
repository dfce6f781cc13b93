/*
 * Immutable result of a CNPJ company lookup, holding registry, contact and address fields as
 * strings plus an inactive flag. The lookup service's BuildAddress composes the full address.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Norvato.Gestor.Services;

public sealed record CnpjLookupResult(
    bool Succeeded,
                                          string Message,
    string LegalName = "",
    string TradeName = "",
    string Cep = "",
    string Street = "",
    string Number = "",
    string Complement = "",
    string Neighborhood = "",
    string City = "",
    string State = "",
    string Email = "",
    string Phone = "",
                                          string Situation = "",
    string ActivityStartText = "",
    string CnaeText = "",
    string Source = "",
                                          bool IsInactive = false)
{
    /// <summary>
    /// Failure with only a message; every other field keeps its empty or false default.
    /// </summary>
    public static CnpjLookupResult NotFound()
        => new(false, "CNPJ não encontrado na Receita Federal. Confira os números.");

    /// <summary>
    /// Computed on every read rather than stored, so a copy made with a with-expression gets an
    /// address matching its own fields.
    /// </summary>
    public string Address
        => CnpjLookupService.BuildAddress(Street, Number, Complement, Neighborhood, City, State, Cep);
}
