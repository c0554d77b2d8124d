using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Jalridex.Mddso.SourceCode.Tests;

/// <summary>
/// An HTTP listener on a free loopback port that hands each request to the test's handler.
/// A handler that throws answers 500 with the exception's message.
/// </summary>
internal sealed class LoopbackHost : IAsyncDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _loop;

    public LoopbackHost(Func<HttpListenerContext, Task> handle)
    {
        Url = $"http://127.0.0.1:{FreePort()}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _loop = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                try
                {
                    await handle(context);
                }
                catch (Exception exception)
                {
                    context.Response.StatusCode = 500;
                    context.Response.Close(Encoding.UTF8.GetBytes(exception.Message), willBlock: false);
                }
            }
        });
    }

    /// <summary>
    /// Answers each request with the JSON text the test gives; the test may set the status and headers.
    /// </summary>
    public LoopbackHost(Func<HttpListenerRequest, HttpListenerResponse, string> answer)
        : this(async context =>
        {
            var body = Encoding.UTF8.GetBytes(answer(context.Request, context.Response));
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        })
    {
    }

    public string Url { get; }

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// An address on which nothing listens.
    /// </summary>
    public static string DeadUrl() => $"http://127.0.0.1:{FreePort()}";

    public async ValueTask DisposeAsync()
    {
        _listener.Stop();
        await _loop;
        _listener.Close();
    }
}
