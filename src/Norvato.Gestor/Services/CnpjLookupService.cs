/*
 * Looks up a 14-digit CNPJ at BrasilAPI and then at ReceitaWS over HTTP, and maps the first usable
 * JSON answer onto a CnpjLookupResult; BuildAddress joins the returned address parts into display
 * text. LookupAsync checks the document and then calls TryAsync for each source in a fixed order.
 * TryAsync returns a finished result or null, and only null moves the loop on to the next source.
 * FromBrasilApi and FromReceitaWs clean each service's payload, choose fallbacks and pass
 * everything to Build, which writes the user message and the warning about an inactive situation.
 * Network and parse failures go to the optional DiagnosticLog instead of being thrown.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Norvato.Gestor.Services;

/// <summary>
/// Consulta os dados de um CNPJ em serviços públicos gratuitos, sem chave de API:
/// <list type="bullet">
/// <item><description>BrasilAPI (campos em snake_case e situação em código <c>2</c> = ATIVA).</description></item>
/// <item><description>ReceitaWS (campos em português e situação em descrição "ATIVA").</description></item>
/// </list>
/// Os dois serviços tratam o mesmo campo de formas diferentes — por isso cada origem tem sua
/// própria forma de leitura e os campos da resposta são lidos tolerando texto, número ou objeto.
/// </summary>
public sealed class CnpjLookupService : IDisposable
{
    /// <summary>
    /// LookupAsync appends the digits directly to these addresses after EnsureSlash. Only the
    /// BrasilAPI address can be replaced through the constructor's baseUrl; ReceitaWS always uses
    /// this constant.
    /// </summary>
    public const string BrasilApiUrl = "https://brasilapi.com.br/api/cnpj/v1/";
    public const string ReceitaWsUrl = "https://receitaws.com.br/v1/cnpj/";

    /// <summary>The setting the program's start passes as baseUrl, in place of the BrasilAPI CNPJ address.</summary>
    public const string BaseUrlVariableName = "NORVATO_GESTOR_CNPJ_URL";

    /// <summary>
    /// Applied only to a client the service builds itself; a client made over an injected handler
    /// keeps HttpClient's own default timeout.
    /// </summary>
    private const int RequestTimeoutSeconds = 20;
    private const string UserAgent = "NorvatoGestor/1.0 (+https://produto.example)";
    private readonly HttpClient httpClient;
    /// <summary>
    /// True only when no handler was injected. Dispose uses it to decide whether to dispose the
    /// client.
    /// </summary>
    private readonly bool ownsHttpClient;

    /// <summary>
    /// Passing a handler lets a caller control the transport. It is wrapped with disposeHandler
    /// false, so the caller still owns it and must dispose it.
    /// </summary>
    public CnpjLookupService(HttpMessageHandler? httpHandler = null, string? baseUrl = null)
    {
        ownsHttpClient = httpHandler is null;
        httpClient = httpHandler is null
            ? new HttpClient { Timeout = TimeSpan.FromSeconds(RequestTimeoutSeconds) }
            : new HttpClient(httpHandler, disposeHandler: false);

        // Both default headers are added only when absent, so each is present once on every
        // request from this client.
        if (!httpClient.DefaultRequestHeaders.UserAgent.Any())
        {
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        }

        if (!httpClient.DefaultRequestHeaders.Accept.Any())
        {
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        string apiBaseUrl = string.IsNullOrWhiteSpace(baseUrl)
            ? BrasilApiUrl
            : baseUrl.Trim();
        BrasilApiBaseUrl = EnsureSlash(apiBaseUrl);
        ReceitaWsBaseUrl = EnsureSlash(ReceitaWsUrl);
    }

    public string BrasilApiBaseUrl { get; }

    public string ReceitaWsBaseUrl { get; }

    /// <summary>
    /// Checks only that the normalized text has 14 characters and does not verify check digits.
    /// LookupAsync also calls DocumentValidator.IsValid, so a document can pass here and still be
    /// rejected there.
    /// </summary>
    public static bool IsSupportedDocument(string? document)
    {
        return DocumentValidator.Normalize(document).Length == 14;
    }

    /// <summary>
    /// Consulta a BrasilAPI e, caso ela esteja indisponível, recorre à origem alternativa
    /// ReceitaWS. Uma falha de rede ou resposta ruim em uma não deve impedir a consulta na
    /// outra; somente quando as duas falham é que a consulta é dada como indisponível e o
    /// preenchimento manual é indicado.
    /// </summary>
    public async Task<CnpjLookupResult> LookupAsync(string? document, CancellationToken cancellationToken = default)
    {
        string normalized = DocumentValidator.Normalize(document);
        if (normalized.Length != 14)
        {
            return new CnpjLookupResult(false, "Informe um CNPJ com 14 dígitos para buscar os dados.");
        }

        if (!DocumentValidator.IsValid(normalized))
        {
            return new CnpjLookupResult(false, "O CNPJ informado não é válido. Confira os números.");
        }

        string? indisponivelEm = null;
        // BrasilAPI is always tried first. Any non-null result ends the loop, including "not
        // found" and the result that reports a missing company name, so ReceitaWS is asked only
        // after a transient failure.
        foreach (string source in new[] { "BrasilAPI", "ReceitaWS" })
        {
            string url = source == "BrasilAPI"
                ? BrasilApiBaseUrl + normalized
                : ReceitaWsBaseUrl + normalized;
            CnpjLookupResult? resultado = await TryAsync(source, url, cancellationToken).ConfigureAwait(false);
            if (resultado is not null)
            {
                return resultado;
            }

            // Reaching the final return means both sources returned null. This variable then holds
            // the last source tried, "ReceitaWS", which is named in the message.
            indisponivelEm = source;
        }

        return new CnpjLookupResult(false,
            "O serviço de consulta de CNPJ está indisponível agora" + (indisponivelEm is null ? string.Empty : $" ({indisponivelEm})") + ". Preencha os dados manualmente.");
    }

    // Retorna um resultado válido, "não encontrado" (definitivo) ou null quando a origem é
    // indisponível de forma passageira — rede, limite de requisições, resposta inválida — e vale
    // tentar a próxima origem em vez de desistir.
    private async Task<CnpjLookupResult?> TryAsync(string source, string url, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            response = await httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
        }
        // A cancellation by the caller is passed on; a timeout moves on to the next source.
        catch (Exception exception) when ((exception is HttpRequestException or TaskCanceledException) && !cancellationToken.IsCancellationRequested)
        {
            DiagnosticLog.Write($"{source}: falha de rede em {url} -> {exception.GetType().Name}: {exception.Message}");
            return null;
        }

        // Disposes the response on every return path below, including the parse-failure catch.
        using (response)
        {
            // 404 is taken as a definitive answer, so the other source is not asked. Any other
            // non-success status, such as 429 or 500, returns null and the loop moves on.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return CnpjLookupResult.NotFound();
            }

            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                DiagnosticLog.Write($"{source}: HTTP 429 (limite de requisicoes) em {url}");
                return null;
            }

            if (!response.IsSuccessStatusCode)
            {
                DiagnosticLog.Write($"{source}: HTTP {(int)response.StatusCode} {response.StatusCode} em {url}");
                return null;
            }

            try
            {
                if (source == "BrasilAPI")
                {
                    // The property names come from the JsonPropertyName attributes. Properties
                    // typed string? make deserialization throw JsonException if the service sends
                    // a number or object there; that is caught below and treated like an
                    // unavailable source.
                    BrasilApiPayload? payload = await response.Content.ReadFromJsonAsync<BrasilApiPayload>(cancellationToken).ConfigureAwait(false);
                    // The reader gives null when the body is the JSON literal null; an empty body
                    // throws JsonException and ends in the catch instead.
                    if (payload is null)
                    {
                        DiagnosticLog.Write($"{source}: corpo vazio em {url}");
                        return null;
                    }

                    return FromBrasilApi(payload);
                }

                ReceitaWsPayload? receitaWsPayload = await response.Content.ReadFromJsonAsync<ReceitaWsPayload>(cancellationToken).ConfigureAwait(false);
                if (receitaWsPayload is null)
                {
                    DiagnosticLog.Write($"{source}: corpo vazio em {url}");
                    return null;
                }

                return FromReceitaWs(receitaWsPayload);
            }
            catch (Exception exception) when (exception is JsonException or NotSupportedException)
            {
                DiagnosticLog.Write($"{source}: resposta invalida em {url} (content-type '{response.Content.Headers.ContentType}') -> {exception.GetType().Name}: {exception.Message}");
                return null;
            }
        }
    }

    private static CnpjLookupResult FromBrasilApi(BrasilApiPayload payload)
    {
        string legalName = Clean(payload.RazaoSocial);
        string tradeName = Clean(payload.NomeFantasia);
        // With no legal name and no trade name there is nothing to fill the form with, so this is
        // returned as a failed lookup rather than a null that would try ReceitaWS.
        if (string.IsNullOrWhiteSpace(legalName) && string.IsNullOrWhiteSpace(tradeName))
        {
            return new CnpjLookupResult(false, "A consulta de CNPJ não devolveu a razão social. Preencha manualmente.");
        }

        string descricaoSituacao = Clean(payload.DescricaoSituacaoCadastral);
        // situacao_cadastral is held as a JsonElement because it may arrive as a number or a
        // string. A number 2 or a string "2" both read as "2".
        string codigoSituacao = ReadScalar(payload.SituacaoCadastral);
        // A BrasilAPI envia o código numérico e, separadamente, a descrição textual
        // ("ATIVA", "BAIXADA", …); a descrição é preferida e o código só é usado na falta dela.
        string situacao = string.IsNullOrWhiteSpace(descricaoSituacao) ? codigoSituacao : descricaoSituacao;

        // The second phone is used only when the first is blank after trimming.
        string phone = Clean(payload.DddTelefone1);
        if (string.IsNullOrWhiteSpace(phone))
        {
            phone = Clean(payload.DddTelefone2);
        }

        // The legal name falls back to the trade name, so Build always receives a non-blank first
        // argument here.
        return Build(string.IsNullOrWhiteSpace(legalName) ? tradeName : legalName,
            tradeName,
            Clean(payload.Cep),
            Clean(payload.Logradouro),
            Clean(payload.Numero),
            Clean(payload.Complemento),
            Clean(payload.Bairro),
            Clean(payload.Municipio),
            Clean(payload.Uf),
            Clean(payload.Email),
            phone,
            situacao,
            FormatDate(Clean(payload.DataInicioAtividade)),
            Clean(payload.CnaeFiscalDescricao),
            "BrasilAPI",
            IsInactiveSituation(codigoSituacao, Clean(payload.DescricaoSituacaoCadastral)));
    }

    /// <summary>
    /// Examples: description "ATIVA" gives false, "BAIXADA" gives true, and "INATIVA" gives true
    /// because it does not start with "ATIVA". With no description, code "02" trims to "2" and
    /// gives false, "08" gives true, and a blank code gives false, so no warning is raised.
    /// </summary>
    private static bool IsInactiveSituation(string? code, string? description)
    {
        // Vale a descrição quando existe; o código só é consultado na falta dela.
        if (!string.IsNullOrWhiteSpace(description))
        {
            return !description.TrimStart().StartsWith("ATIVA", StringComparison.OrdinalIgnoreCase);
        }

        if (string.IsNullOrWhiteSpace(code))
        {
            return false;
        }

        // Leading zeros are removed before the comparison, so "2", "02" and "002" all count as
        // active. Any other non-blank text counts as inactive.
        return !code.Trim().TrimStart('0').Equals("2", StringComparison.Ordinal);
    }

    private static CnpjLookupResult FromReceitaWs(ReceitaWsPayload payload)
    {
        string legalName = Clean(payload.Nome);
        string tradeName = Clean(payload.Fantasia);
        if (string.IsNullOrWhiteSpace(legalName) && string.IsNullOrWhiteSpace(tradeName))
        {
            return new CnpjLookupResult(false, "A consulta de CNPJ não devolveu a razão social. Preencha manualmente.");
        }

        string situacao = Clean(payload.Situacao);
        string status = Clean(payload.Status);
        // The status field fills in only when situacao is blank.
        if (string.IsNullOrWhiteSpace(situacao))
        {
            situacao = status;
        }

        return Build(string.IsNullOrWhiteSpace(legalName) ? tradeName : legalName,
            tradeName,
            Clean(payload.Cep),
            Clean(payload.Logradouro),
            Clean(payload.Numero),
            Clean(payload.Complemento),
            Clean(payload.Bairro),
            Clean(payload.Municipio),
            Clean(payload.Uf),
            Clean(payload.Email),
            Clean(payload.Telefone),
            situacao,
            FormatDate(Clean(payload.Abertura)),
            ReadNestedText(payload.AtividadePrincipal, "text"),
            "ReceitaWS",
            IsInactiveSituation(status, Clean(payload.Situacao)));
    }

    private static CnpjLookupResult Build(string legalName,
        string tradeName,
        string cep,
        string street,
        string number,
        string complement,
        string neighborhood,
        string city,
        string state,
        string email,
        string phone,
        string situation,
        string activityStartText,
        string cnaeText,
        string source,
        bool isInactive)
    {
        string aviso = string.Empty;
        // The warning also needs a non-blank situation text, so an inactive flag with no text adds
        // nothing to the message.
        if (isInactive && !string.IsNullOrWhiteSpace(situation))
        {
            // A situação "ATIVA" é o estado normal e não precisa de aviso; os demais estados
            // significam que a empresa não está em atividade.
            aviso = $" Atenção: a situação do CNPJ é {situation}.";
        }

        // The success message always says the state registration is not provided, because neither
        // payload class carries that field.
        return new CnpjLookupResult(true,
            $"Dados preenchidos a partir do CNPJ ({source}). A inscrição estadual não é informada por essa consulta.{aviso}",
            legalName,
            tradeName,
            cep,
            street,
            number,
            complement,
            neighborhood,
            city,
            state,
            email,
            phone,
            situation,
            activityStartText,
            cnaeText,
            source,
            isInactive);
    }

    /// <summary>
    /// Builds up to three lines, joined by Environment.NewLine, with blank lines dropped. Example:
    /// "Rua A", "10", "Sala 2", "Centro", "Recife", "PE", "50000-000" gives "Rua A, 10 - Sala 2",
    /// "Centro, Recife / PE" and "CEP 50000-000". When every part is blank the result is an empty
    /// string.
    /// </summary>
    public static string BuildAddress(string street, string number, string complement, string neighborhood, string city, string state, string cep)
    {
        string line1 = string.Join(", ", new[] { street, number }.Where(item => !string.IsNullOrWhiteSpace(item)));
        if (!string.IsNullOrWhiteSpace(complement))
        {
            // Trimming spaces and dashes handles a blank first line: with no street or number, " -
            // Sala 2" becomes "Sala 2".
            line1 = $"{line1} - {complement}".Trim(' ', '-');
        }

        string line2 = string.Join(", ", new[] { neighborhood, city }.Where(item => !string.IsNullOrWhiteSpace(item)));
        if (!string.IsNullOrWhiteSpace(state))
        {
            // The same trim turns " / PE" into "PE" when neighborhood and city are both blank.
            line2 = $"{line2} / {state}".Trim(' ', '/');
        }

        string line3 = string.IsNullOrWhiteSpace(cep) ? string.Empty : $"CEP {cep}";
        return string.Join(Environment.NewLine, new[] { line1, line2, line3 }.Where(item => !string.IsNullOrWhiteSpace(item)));
    }

    /// <summary>
    /// Without the trailing slash the digits would be glued onto the last path segment, for example
    /// "…/v1123…" instead of "…/v1/123…".
    /// </summary>
    private static string EnsureSlash(string url)
    {
        return url.EndsWith('/') ? url : url + "/";
    }

    /// <summary>
    /// Null becomes an empty string, so the mapping code only ever compares and concatenates
    /// non-null strings.
    /// </summary>
    private static string Clean(string? value)
    {
        return value?.Trim() ?? string.Empty;
    }

    private static string ReadScalar(JsonElement? value)
    {
        if (value is null)
        {
            return string.Empty;
        }

        // JSON null, objects, arrays and absent values all read as an empty string; strings are
        // trimmed.
        return value.Value.ValueKind switch
        {
            JsonValueKind.String => value.Value.GetString()?.Trim() ?? string.Empty,
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.Value.ToString(),
            _ => string.Empty,
        };
    }

    private static string ReadNestedText(JsonElement? value, string propertyName)
    {
        if (value is null)
        {
            return string.Empty;
        }

        JsonElement current = value.Value;
        // ReceitaWS-style activity lists are read from their first element only. An empty array
        // gives a default element of kind Undefined, which ReadScalar turns into an empty string.
        if (current.ValueKind == JsonValueKind.Array)
        {
            current = current.EnumerateArray().FirstOrDefault();
        }

        // Example: [{"text":"Comércio"}] with "text" gives "Comércio". An object without that
        // property falls through to ReadScalar and gives an empty string, and a bare string is
        // returned as it is.
        if (current.ValueKind == JsonValueKind.Object && current.TryGetProperty(propertyName, out JsonElement child))
        {
            return ReadScalar(child);
        }

        return ReadScalar(current);
    }

    /// <summary>
    /// Every accepted form comes out as dd/MM/yyyy. "2020-03-15" becomes "15/03/2020", and a valid
    /// "15/03/2020" is returned unchanged. Blank or unparseable input gives an empty string.
    /// </summary>
    private static string FormatDate(string value)
    {
        if (value.Length == 10 && DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime isoParsed))
        {
            return isoParsed.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        if (value.Length == 10 && DateTime.TryParseExact(value, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime brParsed))
        {
            return brParsed.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        // Eight digits are split as day, month and year without checking the date. "15032020"
        // becomes "15/03/2020", but "20200315" would become "20/20/0315".
        if (value.Length == 8 && value.All(char.IsDigit))
        {
            return $"{value.Substring(0, 2)}/{value.Substring(2, 2)}/{value.Substring(4, 4)}";
        }

        // The last attempt uses the invariant culture, which reads an ambiguous date such as
        // "03/04/2020" month first.
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
        {
            return parsed.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        return string.Empty;
    }

    public void Dispose()
    {
        if (ownsHttpClient)
        {
            httpClient.Dispose();
        }
    }

    /// <summary>
    /// Diagnóstico opcional desta consulta: só é gravado quando a variável de ambiente
    /// NORVATO_GESTOR_CNPJ_TRACE vale 1, em %TEMP%\norvato-gestor-cnpj.log.
    /// </summary>
    private static class DiagnosticLog
    {
        private const string TraceVariable = "NORVATO_GESTOR_CNPJ_TRACE";

        public static void Write(string message)
        {
            // Only the exact value "1" turns tracing on; "true" or " 1" leave it off.
            if (!string.Equals(Environment.GetEnvironmentVariable(TraceVariable), "1", StringComparison.Ordinal))
            {
                return;
            }

            try
            {
                // Each line is stamped with the local time of day only, without a date, and
                // appended to one file in the temporary folder.
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "norvato-gestor-cnpj.log"),
                    $"{DateTime.Now:HH:mm:ss} {message}{Environment.NewLine}");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // O diagnóstico nunca pode interromper a consulta.
            }
        }
    }

    private sealed class BrasilApiPayload
    {
        [JsonPropertyName("razao_social")]
        public string? RazaoSocial { get; set; }

        [JsonPropertyName("nome_fantasia")]
        public string? NomeFantasia { get; set; }

        [JsonPropertyName("logradouro")]
        public string? Logradouro { get; set; }

        [JsonPropertyName("numero")]
        public string? Numero { get; set; }

        [JsonPropertyName("complemento")]
        public string? Complemento { get; set; }

        [JsonPropertyName("bairro")]
        public string? Bairro { get; set; }

        [JsonPropertyName("cep")]
        public string? Cep { get; set; }

        [JsonPropertyName("municipio")]
        public string? Municipio { get; set; }

        [JsonPropertyName("uf")]
        public string? Uf { get; set; }

        [JsonPropertyName("email")]
        public string? Email { get; set; }

        [JsonPropertyName("ddd_telefone_1")]
        public string? DddTelefone1 { get; set; }

        [JsonPropertyName("ddd_telefone_2")]
        public string? DddTelefone2 { get; set; }

        /// <summary>
        /// Typed as JsonElement so that either a numeric or a textual code deserializes without
        /// throwing.
        /// </summary>
        [JsonPropertyName("situacao_cadastral")]
        public JsonElement? SituacaoCadastral { get; set; }

        [JsonPropertyName("descricao_situacao_cadastral")]
        public string? DescricaoSituacaoCadastral { get; set; }

        [JsonPropertyName("data_inicio_atividade")]
        public string? DataInicioAtividade { get; set; }

        [JsonPropertyName("cnae_fiscal_descricao")]
        public string? CnaeFiscalDescricao { get; set; }
    }

    private sealed class ReceitaWsPayload
    {
        [JsonPropertyName("nome")]
        public string? Nome { get; set; }

        [JsonPropertyName("fantasia")]
        public string? Fantasia { get; set; }

        [JsonPropertyName("logradouro")]
        public string? Logradouro { get; set; }

        [JsonPropertyName("numero")]
        public string? Numero { get; set; }

        [JsonPropertyName("complemento")]
        public string? Complemento { get; set; }

        [JsonPropertyName("bairro")]
        public string? Bairro { get; set; }

        [JsonPropertyName("cep")]
        public string? Cep { get; set; }

        [JsonPropertyName("municipio")]
        public string? Municipio { get; set; }

        [JsonPropertyName("uf")]
        public string? Uf { get; set; }

        [JsonPropertyName("email")]
        public string? Email { get; set; }

        [JsonPropertyName("telefone")]
        public string? Telefone { get; set; }

        [JsonPropertyName("situacao")]
        public string? Situacao { get; set; }

        [JsonPropertyName("status")]
        public string? Status { get; set; }

        [JsonPropertyName("abertura")]
        public string? Abertura { get; set; }

        /// <summary>
        /// Held as a raw JsonElement so that an array, an object or a string is accepted.
        /// ReadNestedText then extracts the "text" value.
        /// </summary>
        [JsonPropertyName("atividade_principal")]
        public JsonElement? AtividadePrincipal { get; set; }
    }
}
