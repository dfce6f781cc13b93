// Stand-in (not the real servers): the small HTTP host the stand-ins share.
using System.Net;
using System.Net.Sockets;

namespace Norvato.Stubs;

/// <summary>
/// A small HTTP server on 127.0.0.1 for the stand-ins: each request goes to the handler given.
/// Port 0 takes a free port.
/// </summary>
public sealed class StubHost : IDisposable
{
    private readonly HttpListener listener = new();

    public StubHost(int port, Func<HttpListenerRequest, HttpListenerResponse, Task> handler)
    {
        Port = port == 0 ? FreePort() : port;
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (!listener.IsListening) { return; }
                _ = Task.Run(async () =>
                {
                    try { await handler(context.Request, context.Response); }
                    catch (Exception) { context.Response.StatusCode = 500; }
                    finally { context.Response.Close(); }
                });
            }
        });
    }

    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}/";

    public static async Task WriteAsync(HttpListenerResponse response, int statusCode, string contentType, byte[] body)
    {
        response.StatusCode = statusCode;
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
    }

    public void Dispose() => listener.Close();

    private static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }
}
