// Stand-in for the proxy engine's endpoint and upstream proxy settings.
using System.Net;
using selneNo.Proxy.EventArguments;

namespace selneNo.Proxy.Models;

/// <summary>
/// An address and port the proxy listens on. decryptSsl is kept as a setting only: the stand-in
/// relays CONNECT tunnels without decrypting them.
/// </summary>
public class ExplicitProxyEndPoint(IPAddress ipAddress, int port, bool decryptSsl)
{
    public IPAddress IpAddress { get; } = ipAddress;

    public int Port { get; } = port;

    public bool DecryptSsl { get; } = decryptSsl;

    public event AsyncEventHandler<TunnelConnectSessionEventArgs>? BeforeTunnelConnectRequest;

    public event AsyncEventHandler<TunnelConnectSessionEventArgs>? BeforeTunnelConnectResponse;

    internal Task OnBeforeTunnelConnectRequest(object sender, TunnelConnectSessionEventArgs e) => BeforeTunnelConnectRequest.InvokeAsync(sender, e);

    internal Task OnBeforeTunnelConnectResponse(object sender, TunnelConnectSessionEventArgs e) => BeforeTunnelConnectResponse.InvokeAsync(sender, e);
}

public class ExternalProxy(string hostName, int port, string userName, string password)
{
    public string HostName { get; } = hostName;

    public int Port { get; } = port;

    public string UserName { get; } = userName;

    public string Password { get; } = password;
}
