// Stand-in (not the real servers): starts the update or registry stand-in on 127.0.0.1.
namespace Norvato.Stubs;

/// <summary>
/// Starts one stand-in until the process is stopped (Ctrl+C):
///   update   --root DIR [--port N]   the update server (manifest and packages from DIR)
///   registry --data DIR [--port N]   the CNPJ and CEP registries (answers from DIR)
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        string? Argument(string name) =>
            Array.IndexOf(args, name) is var index and >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        var port = int.TryParse(Argument("--port"), out var value) ? value : 0;
        using IDisposable? host = args.FirstOrDefault() switch
        {
            "update" => UpdateServer.Start(Argument("--root") ?? "stubs/data/update", port),
            "registry" => RegistryServer.Start(Argument("--data") ?? "stubs/data/registry", port),
            _ => null
        };
        if (host is null)
        {
            Console.Error.WriteLine("Uso: Norvato.Stubs update --root DIR [--port N] | registry --data DIR [--port N]");
            return 2;
        }

        Console.WriteLine("Ouvindo em " + ((StubHost)host).BaseUrl + " (Ctrl+C encerra)");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
