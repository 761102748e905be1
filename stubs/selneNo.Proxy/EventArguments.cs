// Stand-in for the proxy engine's event arguments: what a handler sees of one request and may
// change before the request goes on.
using System.Net;
using selneNo.Proxy.Http;

namespace selneNo.Proxy.EventArguments;

public delegate Task AsyncEventHandler<in TEventArgs>(object sender, TEventArgs e);

internal static class AsyncEventHandlerExtensions
{
    /// <summary>
    /// Awaits each handler in turn, in the order they were added.
    /// </summary>
    internal static async Task InvokeAsync<TEventArgs>(this AsyncEventHandler<TEventArgs>? handlers, object sender, TEventArgs e)
    {
        foreach (var handler in handlers?.GetInvocationList() ?? [])
        {
            await ((AsyncEventHandler<TEventArgs>)handler)(sender, e);
        }
    }
}

public abstract class ProxyEventArgsBase
{
    /// <summary>
    /// Kept for the client connection; the stand-in serves one request a connection.
    /// </summary>
    public object? ClientUserData { get; set; }
}

public class SessionEventArgs(Request request, IPEndPoint clientRemoteEndPoint) : ProxyEventArgsBase
{
    public HttpExchange HttpClient { get; } = new(request);

    public IPEndPoint ClientRemoteEndPoint { get; } = clientRemoteEndPoint;

    /// <summary>
    /// The server is never contacted, and the client's connection is closed without an answer.
    /// </summary>
    public bool CancelServerRequest { get; set; }

    /// <summary>
    /// The server is never contacted, and HttpClient.Response is written to the client.
    /// </summary>
    public bool RespondFromCache { get; set; }

    public void SetResponseBody(Stream body)
    {
        HttpClient.Response.Body?.Dispose();
        HttpClient.Response.Body = body;
    }

    /// <summary>
    /// Reads the server's whole body into the file at path and returns a readable stream of that
    /// file, which also becomes the body the client gets.
    /// </summary>
    public async Task<Stream?> SaveResponseBodyToDisk(string path, CancellationToken cancellationToken)
    {
        var response = HttpClient.Response;
        await using (var file = File.Create(path))
        {
            if (response.Body != null)
            {
                await response.Body.CopyToAsync(file, cancellationToken);
            }
        }

        SetResponseBody(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        return response.Body;
    }
}

public class TunnelConnectSessionEventArgs(Request request, IPEndPoint clientRemoteEndPoint) : SessionEventArgs(request, clientRemoteEndPoint);
