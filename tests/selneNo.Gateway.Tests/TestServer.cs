/*
 * A loopback HTTP server on an OS-chosen port whose background loop hands each accepted connection
 * to its own task. That task reads the request head byte by byte up to the blank line, then a body
 * of `Content-Length` bytes. It records the request in `Requests`, then writes the status, headers
 * and body the callback returns, closing with `Content-Length` and `Connection: close`. `Dispose`
 * stops the listener, which ends the accept loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace selneNo.Gateway.Tests;

/// <summary>
/// Headers are keyed without regard to case, so `Proxy-Authorization` matches whatever casing the
/// client sent.
/// </summary>
public record TestRequest(string Method, string Target, Dictionary<string, string> Headers, byte[] Body);

/// <summary>
/// A small HTTP server on loopback that records each request and answers it as told, one request a
/// connection. The tests use it as the origin server and as an upstream proxy.
/// </summary>
public sealed class TestServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Func<TestRequest, Task<(int Status, string Headers, byte[] Body)>> _respond;

    public TestServer(Func<TestRequest, Task<(int Status, string Headers, byte[] Body)>> respond)
    {
        _respond = respond;
        _listener.Start();
        // The accept loop runs in the background and its task is not kept.
        _ = AcceptAsync();
    }

    public ConcurrentQueue<TestRequest> Requests { get; } = new();

    /// <summary>
    /// Read after `Start`, so the port 0 asked for has already become the real port.
    /// </summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    private async Task AcceptAsync()
    {
        while (true)
        {
            var client = await _listener.AcceptTcpClientAsync();
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var head = new List<byte>();
                    var oneByte = new byte[1];
                    // Reading one byte at a time stops exactly at the blank line, leaving the body
                    // unread in the stream; it also stops if the stream ends first. Latin-1 maps
                    // each byte to one char.
                    while (!Encoding.Latin1.GetString([.. head]).EndsWith("\r\n\r\n") && await stream.ReadAsync(oneByte) == 1)
                    {
                        head.Add(oneByte[0]);
                    }
                    // Dropping empty entries removes the empty pieces the final CRLFCRLF leaves
                    // behind.
                    var lines = Encoding.Latin1.GetString([.. head]).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
                    var requestLine = lines[0].Split(' ');
                    var headers = lines.Skip(1).Select(line => line.Split(':', 2)).ToDictionary(pair => pair[0], pair => pair[1].Trim(), StringComparer.OrdinalIgnoreCase);
                    // A request without `Content-Length` is read as having no body.
                    var body = new byte[int.Parse(headers.GetValueOrDefault("Content-Length", "0"))];
                    await stream.ReadExactlyAsync(body);

                    var request = new TestRequest(requestLine[0], requestLine[1], headers, body);
                    Requests.Enqueue(request);
                    var (status, extraHeaders, responseBody) = await _respond(request);
                    // The extra headers are inserted as given, so each must end with its own CRLF,
                    // as the 407 challenge in the gateway tests does.
                    await stream.WriteAsync(Encoding.Latin1.GetBytes($"HTTP/1.1 {status} Test\r\n{extraHeaders}Content-Length: {responseBody.Length}\r\nConnection: close\r\n\r\n"));
                    await stream.WriteAsync(responseBody);
                }
            });
        }
    }

    public void Dispose() => _listener.Stop();
}
