/*
 * Looks up a Brazilian postal code (CEP) over HTTP and maps the JSON answer into an immutable
 * result with a success flag, a user-facing message and trimmed address fields. LookupAsync tries
 * ViaCEP first and BrasilAPI second, calling TryAsync for each. TryAsync returns a result to end
 * the search, or null to fall through to the next service. A 404 or ViaCEP's erro flag ends the
 * search with NotFound without asking the other service, while network failures, other error
 * statuses and unreadable bodies fall through and may be logged. The HttpClient is disposed only
 * when this class created it.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Norvato.Gestor.Services;

/// <summary>
/// Absent address parts are empty strings, never null, so the UI can bind them directly; failures
/// carry only Message.
/// </summary>
public sealed record CepLookupResult(
    bool Succeeded,
    string Message,
    string Street = "",
    string Complement = "",
    string Neighborhood = "",
    string City = "",
    string State = "",
    string Source = "")
{
    /// <summary>
    /// Returned as a definitive answer, so LookupAsync stops here instead of asking the second
    /// service.
    /// </summary>
    public static CepLookupResult NotFound()
        => new(false, "CEP não encontrado no serviço de consulta. Preencha o endereço manualmente.");
}

public sealed class CepLookupService : IDisposable
{
    public const string ViaCepUrl = "https://viacep.com.br/ws/";
    /// <summary>
    /// Unlike the ViaCEP base, this one cannot be replaced through the constructor.
    /// </summary>
    public const string BrasilApiUrl = "https://brasilapi.com.br/api/cep/v1/";

    /// <summary>The setting the program's start passes as baseUrl, in place of the ViaCEP address.</summary>
    public const string BaseUrlVariableName = "NORVATO_GESTOR_CEP_URL";

    /// <summary>
    /// Applies only to a client built here; a client over an injected handler keeps HttpClient's
    /// default timeout.
    /// </summary>
    private const int RequestTimeoutSeconds = 20;
    private const string UserAgent = "NorvatoGestor/1.0 (+https://app-site.example)";

    private readonly HttpClient httpClient;
    private readonly bool ownsHttpClient;

    /// <summary>
    /// An injected handler is wrapped with disposeHandler false and the client is marked not owned,
    /// so the caller keeps control of both.
    /// </summary>
    public CepLookupService(HttpMessageHandler? httpHandler = null, string? baseUrl = null)
    {
        ownsHttpClient = httpHandler is null;
        httpClient = httpHandler is null
            ? new HttpClient { Timeout = TimeSpan.FromSeconds(RequestTimeoutSeconds) }
            : new HttpClient(httpHandler, disposeHandler: false);

        // Headers are added only when absent; on a client created just above they are always
        // absent.
        if (!httpClient.DefaultRequestHeaders.UserAgent.Any())
        {
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        }

        if (!httpClient.DefaultRequestHeaders.Accept.Any())
        {
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        var resolvedBase = string.IsNullOrWhiteSpace(baseUrl) ? ViaCepUrl : baseUrl.Trim();
        ViaCepBaseUrl = EnsureSlash(resolvedBase);
        BrasilApiBaseUrl = EnsureSlash(BrasilApiUrl);
    }

    public string ViaCepBaseUrl { get; }

    public string BrasilApiBaseUrl { get; }

    /// <summary>Formato de CEP é válido (8 dígitos após normalização).</summary>
    public static bool IsSupported(string? cep)
        => TextNormalizer.OnlyDigits(cep).Length == 8;

    /// <summary>
    /// Input that does not reduce to exactly 8 digits is rejected without any network call.
    /// </summary>
    public async Task<CepLookupResult> LookupAsync(
        string? cep,
        CancellationToken cancellationToken = default)
    {
        var normalized = TextNormalizer.OnlyDigits(cep);
        if (normalized.Length != 8)
        {
            return new CepLookupResult(false, "Informe um CEP com 8 dígitos para buscar o endereço.");
        }

        // The loop reaches its end only after both services fall through, so the message below
        // always names BrasilAPI.
        string? lastSource = null;

        foreach (var source in new[] { "ViaCEP", "BrasilAPI" })
        {
            // For normalized 01001000, ViaCEP is asked at base + "01001000/json" and BrasilAPI at
            // base + "01001000".
            var url = source == "ViaCEP"
                ? $"{ViaCepBaseUrl}{normalized}/json"
                : $"{BrasilApiBaseUrl}{normalized}";

            var result = await TryAsync(source, url, normalized, cancellationToken)
                .ConfigureAwait(false);

            // A non-null result is either a success or a not-found answer, and both end the
            // search.
            if (result is not null)
            {
                return result;
            }

            lastSource = source;
        }

        return new CepLookupResult(
            false,
            $"O serviço de consulta de CEP está indisponível agora" +
            $"{(lastSource is null ? string.Empty : $" ({lastSource})")}. " +
            "Preencha o endereço manualmente.");
    }

    /// <summary>
    /// Returns null for anything retryable on the other service. A cancellation requested by the
    /// caller is excluded by the catch filter and propagates as an exception.
    /// </summary>
    private async Task<CepLookupResult?> TryAsync(
        string source,
        string url,
        string normalized,
        CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            // A timeout is logged and becomes a fall-through rather than a thrown exception; a
            // cancellation by the caller is passed on.
            response = await httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !cancellationToken.IsCancellationRequested)
        {
            DiagnosticLog.Write($"{source}: falha de rede em {url} -> {ex.GetType().Name}: {ex.Message}");
            return null;
        }

        // Disposes the response on every path, including when JSON parsing throws.
        using (response)
        {
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return CepLookupResult.NotFound();
            }

            // Statuses such as 500 or 429 are treated as the service being unavailable and fall
            // through to the next one.
            if (!response.IsSuccessStatusCode)
            {
                DiagnosticLog.Write($"{source}: HTTP {(int)response.StatusCode} {response.StatusCode} em {url}");
                return null;
            }

            try
            {
                // The source name alone selects which payload shape is deserialized.
                if (source == "ViaCEP")
                {
                    var payload = await response.Content
                        .ReadFromJsonAsync<ViaCepPayload>(cancellationToken)
                        .ConfigureAwait(false);

                    if (payload is null)
                    {
                        DiagnosticLog.Write($"{source}: corpo vazio em {url}");
                        return null;
                    }

                    // ViaCEP can answer 200 with erro set true (sent as the text "true"); that is
                    // handled the same as a 404.
                    if (string.Equals(payload.Erro?.ToString(), "true", StringComparison.OrdinalIgnoreCase))
                    {
                        return CepLookupResult.NotFound();
                    }

                    return FromViaCep(payload);
                }

                var brasil = await response.Content
                    .ReadFromJsonAsync<BrasilApiPayload>(cancellationToken)
                    .ConfigureAwait(false);

                if (brasil is null)
                {
                    DiagnosticLog.Write($"{source}: corpo vazio em {url}");
                    return null;
                }

                return FromBrasilApi(brasil, normalized);
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException)
            {
                // Malformed JSON and a content type the JSON reader cannot handle both fall
                // through instead of failing the lookup.
                DiagnosticLog.Write($"{source}: resposta invalida em {url} (content-type '{response.Content.Headers.ContentType}') -> {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }
    }

    private static CepLookupResult FromViaCep(ViaCepPayload payload)
    {
        return new CepLookupResult(
            Succeeded: true,
            Message: "Endereço preenchido automaticamente a partir do CEP (ViaCEP).",
            Street: Clean(payload.Logradouro),
            Complement: Clean(payload.Complemento),
            Neighborhood: Clean(payload.Bairro),
            City: Clean(payload.Localidade),
            State: Clean(payload.Uf),
            Source: "ViaCEP");
    }

    private static CepLookupResult FromBrasilApi(BrasilApiPayload payload, string normalized)
    {
        // The BrasilAPI payload maps no complement field, so Complement is always empty here.
        return new CepLookupResult(
            Succeeded: true,
            Message: "Endereço preenchido automaticamente a partir do CEP (BrasilAPI).",
            Street: Clean(payload.Street),
            Complement: string.Empty,
            Neighborhood: Clean(payload.Neighborhood),
            City: Clean(payload.City),
            State: Clean(payload.State),
            Source: "BrasilAPI");
    }

    /// <summary>
    /// Only one slash is added. A URL already ending in '/' is returned unchanged.
    /// </summary>
    private static string EnsureSlash(string url)
        => url.EndsWith('/') ? url : url + '/';

    /// <summary>
    /// Null becomes empty and surrounding spaces are removed, e.g. " Centro " gives "Centro".
    /// </summary>
    private static string Clean(string? value)
        => value?.Trim() ?? string.Empty;

    /// <summary>
    /// The injected-handler case leaves both the handler and the wrapping client undisposed.
    /// </summary>
    public void Dispose()
    {
        if (ownsHttpClient)
        {
            httpClient.Dispose();
        }
    }

    /// <summary>
    /// Writes only when the trace setting equals exactly "1". Each message is appended as one
    /// timestamped UTF-8 line to a fixed file in the temp folder.
    /// </summary>
    private static class DiagnosticLog
    {
        // Execucao unica no terminal: NORVATO_GESTOR_CEP_TRACE=1 dotnet run
        // Persiste o diagnostico simplmente em %TEMP%\norvato-gestor-cep.log.
        private const string TraceVariable = "NORVATO_GESTOR_CEP_TRACE";

        public static void Write(string message)
        {
            if (!string.Equals(Environment.GetEnvironmentVariable(TraceVariable), "1", StringComparison.Ordinal))
            {
                return;
            }

            try
            {
                var path = Path.Combine(Path.GetTempPath(), "norvato-gestor-cep.log");
                // The timestamp uses local time with hours, minutes and seconds only, so entries
                // from different days cannot be told apart.
                var line = $"{DateTime.Now:HH:mm:ss} {message}{Environment.NewLine}";
                File.AppendAllText(path, line, System.Text.Encoding.UTF8);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // o diagnostico nunca pode quebrar a busca de CEP
            }
        }
    }

    /// <summary>
    /// Erro is a JsonElement so that either a JSON boolean or a string deserializes. Its ToString
    /// gives "True" for the boolean and "true" for the string, hence the case-insensitive
    /// comparison.
    /// </summary>
    private sealed class ViaCepPayload
    {
        [JsonPropertyName("logradouro")]
        public string? Logradouro { get; set; }

        [JsonPropertyName("complemento")]
        public string? Complemento { get; set; }

        [JsonPropertyName("bairro")]
        public string? Bairro { get; set; }

        [JsonPropertyName("localidade")]
        public string? Localidade { get; set; }

        [JsonPropertyName("uf")]
        public string? Uf { get; set; }

        [JsonPropertyName("erro")]
        public JsonElement? Erro { get; set; }
    }

    private sealed class BrasilApiPayload
    {
        [JsonPropertyName("cep")]
        public string? Cep { get; set; }

        [JsonPropertyName("state")]
        public string? State { get; set; }

        [JsonPropertyName("city")]
        public string? City { get; set; }

        [JsonPropertyName("neighborhood")]
        public string? Neighborhood { get; set; }

        [JsonPropertyName("street")]
        public string? Street { get; set; }

        [JsonPropertyName("service")]
        public string? Service { get; set; }
    }
}
