// Stand-in for the update server: serves a folder's manifest and packages on 127.0.0.1.
using System.Net;

namespace Norvato.Stubs;

/// <summary>
/// Stand-in for the update server (UpdateService's server address): serves the files of one folder
/// on 127.0.0.1, i.e. the manifest latest.json and the packages it names. A missing file is 404.
/// </summary>
public static class UpdateServer
{
    public static StubHost Start(string folder, int port)
    {
        var root = Path.GetFullPath(folder);
        return new StubHost(port, async (request, response) =>
        {
            var name = WebUtility.UrlDecode(request.Url!.AbsolutePath).TrimStart('/');
            var path = Path.GetFullPath(Path.Combine(root, name));
            if (request.HttpMethod != "GET" || !path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(path))
            {
                await StubHost.WriteAsync(response, 404, "text/plain", "Não encontrado"u8.ToArray());
                return;
            }

            var type = path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/zip";
            await StubHost.WriteAsync(response, 200, type, await File.ReadAllBytesAsync(path));
        });
    }
}
