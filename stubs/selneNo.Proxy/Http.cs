// Stand-in for the proxy engine's HTTP model: the request a client sent and the response it gets.
namespace selneNo.Proxy.Http;

public class HeaderCollection : List<(string Name, string Value)>
{
    /// <summary>
    /// The first value of the named header, or null when the header is absent.
    /// </summary>
    public string? this[string name] => Find(header => header.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
}

public class Request(string method, string url, HeaderCollection headers, byte[] body)
{
    public string Method { get; } = method;

    public string Url { get; } = url;

    public Uri RequestUri { get; } = new(url);

    public HeaderCollection Headers { get; } = headers;

    public byte[] Body { get; } = body;

    public string? Range => Headers["Range"];
}

public class Response(int statusCode)
{
    public int StatusCode { get; set; } = statusCode;

    public HeaderCollection Headers { get; } = [];

    internal Stream? Body { get; set; }
}

public class HttpExchange(Request request)
{
    public Request Request { get; } = request;

    public Response Response { get; set; } = null!;
}
