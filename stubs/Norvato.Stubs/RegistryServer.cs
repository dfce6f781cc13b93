// Stand-in for the CNPJ (BrasilAPI) and CEP (ViaCEP) registries: answers from data files on 127.0.0.1.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Norvato.Stubs;

/// <summary>
/// Stand-in for the company and postal-code registries that CnpjLookupService and CepLookupService
/// ask first: it answers as BrasilAPI does at GET /api/cnpj/v1/{cnpj} and as ViaCEP does at
/// GET /ws/{cep}/json, from the records in {folder}/cnpj.json and {folder}/cep.json (objects keyed
/// by the document's or the CEP's digits, read on every request). What the files don't hold is
/// answered as not found: 404 for a CNPJ, {"erro": "true"} for a CEP, as the registries do.
/// The program reaches it through NORVATO_GESTOR_CNPJ_URL=http://127.0.0.1:PORT/api/cnpj/v1 and
/// NORVATO_GESTOR_CEP_URL=http://127.0.0.1:PORT/ws.
/// </summary>
public static class RegistryServer
{
    public static StubHost Start(string folder, int port) =>
        new(port, (request, response) => HandleAsync(folder, request, response));

    private static async Task HandleAsync(string folder, HttpListenerRequest request, HttpListenerResponse response)
    {
        var parts = (request.Url?.AbsolutePath ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (request.HttpMethod == "GET" && parts is ["api", "cnpj", "v1", var cnpj])
        {
            var record = Find(folder, "cnpj.json", cnpj, 14);
            await WriteJsonAsync(response, record is null ? HttpStatusCode.NotFound : HttpStatusCode.OK,
                record ?? new JsonObject { ["message"] = $"CNPJ {Digits(cnpj)} não encontrado.", ["type"] = "not_found" });
        }
        else if (request.HttpMethod == "GET" && parts is ["ws", var cep, "json"])
        {
            // ViaCEP refuses anything but eight digits with 400.
            if (cep.Length != 8 || !cep.All(char.IsAsciiDigit))
            {
                await WriteJsonAsync(response, HttpStatusCode.BadRequest, new JsonObject { ["erro"] = "true" });
                return;
            }

            var record = Find(folder, "cep.json", cep, 8);
            await WriteJsonAsync(response, HttpStatusCode.OK, record ?? new JsonObject { ["erro"] = "true" });
        }
        else
        {
            await WriteJsonAsync(response, HttpStatusCode.NotFound, new JsonObject { ["message"] = "Rota desconhecida." });
        }
    }

    /// <summary>The record kept under the key's digits, with that key added as the registries send it.</summary>
    private static JsonObject? Find(string folder, string fileName, string key, int length)
    {
        var digits = Digits(key);
        var path = Path.Combine(folder, fileName);
        if (digits.Length != length || !File.Exists(path))
        {
            return null;
        }

        var records = JsonNode.Parse(File.ReadAllText(path))?.AsObject();
        if (records?[digits] is not JsonObject record)
        {
            return null;
        }

        var answer = record.DeepClone().AsObject();
        if (length == 14)
        {
            answer["cnpj"] = digits;
        }
        else
        {
            answer["cep"] = $"{digits[..5]}-{digits[5..]}";
        }

        return answer;
    }

    private static string Digits(string value) => new(value.Where(char.IsAsciiDigit).ToArray());

    private static Task WriteJsonAsync(HttpListenerResponse response, HttpStatusCode status, JsonObject body) =>
        StubHost.WriteAsync(response, (int)status, "application/json; charset=utf-8",
            Encoding.UTF8.GetBytes(body.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping })));
}
