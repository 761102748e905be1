// Stand-in for the maker's proxy engine: a small working HTTP forward proxy with only the members
// the gateway calls. It serves one request a client connection, then closes it. CONNECT tunnels
// are relayed both ways without decrypting TLS. Trusting a root certificate and registering the
// system proxy change Windows itself, so here they are kept as plain settings.
using System.Net;
using System.Net.Sockets;
using System.Text;
using selneNo.Proxy.EventArguments;
using selneNo.Proxy.Http;
using selneNo.Proxy.Models;
using selneNo.Proxy.Network;

namespace selneNo.Proxy;

public class ProxyServer
{
    // Headers about one hop, which the proxy does not pass on.
    private static readonly HashSet<string> HopByHopHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Connection", "Proxy-Connection", "Keep-Alive", "Proxy-Authorization", "TE", "Upgrade",
        "Transfer-Encoding", "Content-Length", "Host"
    };

    private readonly List<ExplicitProxyEndPoint> _endPoints = [];
    private HttpMessageInvoker _serverClient = null!;
    private int _clientConnectionCount;
    private int _serverConnectionCount;

    /// <summary>
    /// The three options choose where a made-up root certificate would be trusted; the stand-in
    /// makes none.
    /// </summary>
    public ProxyServer(bool userTrustRootCertificate, bool machineTrustRootCertificate, bool trustRootCertificateAsAdmin)
    {
    }

    public event AsyncEventHandler<SessionEventArgs>? BeforeRequest;

    public event AsyncEventHandler<SessionEventArgs>? BeforeResponse;

    public event AsyncEventHandler<SessionEventArgs>? AfterResponse;

    public CertificateManager CertificateManager { get; } = new();

    public bool ReuseSocket { get; set; }

    public bool EnableConnectionPool { get; set; }

    public ExternalProxy? UpStreamHttpProxy { get; set; }

    public ExplicitProxyEndPoint? SystemHttpProxy { get; private set; }

    public ExplicitProxyEndPoint? SystemHttpsProxy { get; private set; }

    public int ClientConnectionCount => _clientConnectionCount;

    public int ServerConnectionCount => _serverConnectionCount;

    public void AddEndPoint(ExplicitProxyEndPoint endPoint) => _endPoints.Add(endPoint);

    public void SetAsSystemHttpProxy(ExplicitProxyEndPoint endPoint) => SystemHttpProxy = endPoint;

    public void SetAsSystemHttpsProxy(ExplicitProxyEndPoint endPoint) => SystemHttpsProxy = endPoint;

    /// <summary>
    /// Listens on every endpoint and serves its clients in the background.
    /// </summary>
    public void Start(bool changeSystemProxySettings)
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = UpStreamHttpProxy != null,
            ConnectCallback = ConnectToServerAsync,
            // A lifetime of zero keeps no connection for a later request.
            PooledConnectionLifetime = EnableConnectionPool ? Timeout.InfiniteTimeSpan : TimeSpan.Zero
        };
        if (UpStreamHttpProxy is { } upstream)
        {
            handler.Proxy = new WebProxy(upstream.HostName, upstream.Port) { Credentials = new NetworkCredential(upstream.UserName, upstream.Password) };
        }
        _serverClient = new HttpMessageInvoker(handler);

        foreach (var endPoint in _endPoints)
        {
            var listener = new TcpListener(endPoint.IpAddress, endPoint.Port);
            if (endPoint.IpAddress.AddressFamily == AddressFamily.InterNetworkV6)
            {
                listener.Server.DualMode = true;
            }
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, ReuseSocket);
            listener.Start();
            _ = AcceptClientsAsync(listener, endPoint);
        }
    }

    private async Task AcceptClientsAsync(TcpListener listener, ExplicitProxyEndPoint endPoint)
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => HandleClientAsync(client, endPoint));
        }
    }

    private async Task HandleClientAsync(TcpClient client, ExplicitProxyEndPoint endPoint)
    {
        Interlocked.Increment(ref _clientConnectionCount);
        try
        {
            using (client)
            {
                var clientStream = client.GetStream();
                // Reads go through a buffer, so the head can be read a byte at a time; writes go
                // straight to the socket.
                var reader = new BufferedStream(clientStream);
                var head = await ReadHeadAsync(reader);
                if (head.Count == 0)
                {
                    return;
                }

                var requestLine = head[0].Split(' ');
                var headers = new HeaderCollection();
                foreach (var line in head.Skip(1))
                {
                    var colon = line.IndexOf(':');
                    headers.Add((line[..colon].Trim(), line[(colon + 1)..].Trim()));
                }
                var remoteEndPoint = (IPEndPoint)client.Client.RemoteEndPoint!;

                if (requestLine[0].Equals("CONNECT", StringComparison.OrdinalIgnoreCase))
                {
                    var request = new Request(requestLine[0], $"https://{requestLine[1]}", headers, []);
                    await TunnelAsync(reader, clientStream, new TunnelConnectSessionEventArgs(request, remoteEndPoint), endPoint, head);
                }
                else
                {
                    var body = new byte[long.Parse(headers["Content-Length"] ?? "0")];
                    await reader.ReadExactlyAsync(body);
                    var request = new Request(requestLine[0], requestLine[1], headers, body);
                    await HandleRequestAsync(clientStream, new SessionEventArgs(request, remoteEndPoint));
                }
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Proxy: client connection ended: {ex.Message}");
        }
        finally
        {
            Interlocked.Decrement(ref _clientConnectionCount);
        }
    }

    /// <summary>
    /// Reads the lines up to the blank line that ends a request's head; none when the client
    /// closed first.
    /// </summary>
    private static async Task<List<string>> ReadHeadAsync(Stream reader)
    {
        var lines = new List<string>();
        var line = new StringBuilder();
        var oneByte = new byte[1];
        while (await reader.ReadAsync(oneByte) == 1)
        {
            if (oneByte[0] != '\n')
            {
                line.Append((char)oneByte[0]);
                continue;
            }
            var text = line.ToString().TrimEnd('\r');
            if (text.Length == 0)
            {
                return lines;
            }
            lines.Add(text);
            line.Clear();
        }
        return [];
    }

    private async Task HandleRequestAsync(Stream clientStream, SessionEventArgs e)
    {
        await BeforeRequest.InvokeAsync(this, e);
        if (e.CancelServerRequest)
        {
            return;
        }
        if (e.RespondFromCache)
        {
            await WriteResponseAsync(clientStream, e.HttpClient.Response);
            return;
        }

        try
        {
            await SendToServerAsync(e.HttpClient);
        }
        catch (HttpRequestException ex)
        {
            Console.Error.WriteLine($"Proxy: {e.HttpClient.Request.Url} could not be reached: {ex.Message}");
            await WriteResponseAsync(clientStream, new Response((int)HttpStatusCode.BadGateway));
            return;
        }

        await BeforeResponse.InvokeAsync(this, e);
        await WriteResponseAsync(clientStream, e.HttpClient.Response);
        await AfterResponse.InvokeAsync(this, e);
    }

    private async Task SendToServerAsync(HttpExchange exchange)
    {
        var request = exchange.Request;
        var message = new HttpRequestMessage(new HttpMethod(request.Method), request.RequestUri)
        {
            Content = request.Body.Length > 0 ? new ByteArrayContent(request.Body) : null
        };
        foreach (var (name, value) in request.Headers.Where(header => !HopByHopHeaders.Contains(header.Name)))
        {
            if (!message.Headers.TryAddWithoutValidation(name, value))
            {
                message.Content?.Headers.TryAddWithoutValidation(name, value);
            }
        }

        // The invoker returns once the head has come, so the body is streamed, not buffered.
        var serverResponse = await _serverClient.SendAsync(message, CancellationToken.None);
        var response = new Response((int)serverResponse.StatusCode)
        {
            Body = await serverResponse.Content.ReadAsStreamAsync()
        };
        foreach (var header in serverResponse.Headers.Concat(serverResponse.Content.Headers))
        {
            response.Headers.AddRange(header.Value.Select(value => (header.Key, value)));
        }
        exchange.Response = response;
    }

    /// <summary>
    /// Writes the response with its Content-Length, then closes the body. A body of unknown length
    /// ends where the connection does.
    /// </summary>
    private static async Task WriteResponseAsync(Stream clientStream, Response response)
    {
        var body = response.Body;
        var length = body is { CanSeek: true } ? body.Length - body.Position : body == null ? 0 : long.TryParse(response.Headers["Content-Length"], out var declared) ? declared : (long?)null;

        var head = new StringBuilder($"HTTP/1.1 {response.StatusCode} {(HttpStatusCode)response.StatusCode}\r\n");
        foreach (var (name, value) in response.Headers.Where(header => !HopByHopHeaders.Contains(header.Name)))
        {
            head.Append($"{name}: {value}\r\n");
        }
        if (length != null)
        {
            head.Append($"Content-Length: {length}\r\n");
        }
        head.Append("Connection: close\r\n\r\n");

        await clientStream.WriteAsync(Encoding.Latin1.GetBytes(head.ToString()));
        if (body != null)
        {
            await using (body)
            {
                await body.CopyToAsync(clientStream);
            }
        }
    }

    /// <summary>
    /// Connects the client to the CONNECT target, through the upstream proxy when one is set, and
    /// relays bytes both ways until either side closes.
    /// </summary>
    private async Task TunnelAsync(Stream reader, Stream clientStream, TunnelConnectSessionEventArgs e, ExplicitProxyEndPoint endPoint, List<string> head)
    {
        await endPoint.OnBeforeTunnelConnectRequest(this, e);
        if (e.CancelServerRequest)
        {
            return;
        }

        var upstream = UpStreamHttpProxy;
        var target = e.HttpClient.Request.RequestUri;
        using var server = new TcpClient();
        await server.ConnectAsync(upstream?.HostName ?? target.Host, upstream?.Port ?? target.Port);
        Interlocked.Increment(ref _serverConnectionCount);
        try
        {
            var serverStream = server.GetStream();
            if (upstream != null)
            {
                // The upstream proxy answers the CONNECT itself, and its answer goes to the client.
                var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{upstream.UserName}:{upstream.Password}"));
                var forwarded = string.Join("\r\n", head.Where(line => !line.StartsWith("Proxy-Authorization:", StringComparison.OrdinalIgnoreCase)));
                await serverStream.WriteAsync(Encoding.Latin1.GetBytes($"{forwarded}\r\nProxy-Authorization: Basic {credentials}\r\n\r\n"));
            }
            else
            {
                await clientStream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
            }

            await endPoint.OnBeforeTunnelConnectResponse(this, e);
            await Task.WhenAny(reader.CopyToAsync(serverStream), serverStream.CopyToAsync(clientStream));
        }
        finally
        {
            Interlocked.Decrement(ref _serverConnectionCount);
        }
    }

    private async ValueTask<Stream> ConnectToServerAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(context.DnsEndPoint, cancellationToken);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
        Interlocked.Increment(ref _serverConnectionCount);
        return new ServerConnectionStream(socket, this);
    }

    /// <summary>
    /// A server connection that counts itself out of ServerConnectionCount when it closes.
    /// </summary>
    private sealed class ServerConnectionStream(Socket socket, ProxyServer server) : NetworkStream(socket, ownsSocket: true)
    {
        private int _closed;

        protected override void Dispose(bool disposing)
        {
            if (Interlocked.Exchange(ref _closed, 1) == 0)
            {
                Interlocked.Decrement(ref server._serverConnectionCount);
            }
            base.Dispose(disposing);
        }
    }
}
