/*
 * Builds and starts the proxy server from the server settings. Start runs ConfigureProxy, which
 * creates an endpoint on every IPv6 address at the configured port and sets up certificates. It
 * also hooks request and response events to whichever handlers GatewayControlFlowManager currently
 * holds and adds an upstream proxy when one is enabled. It can register the endpoint as the system
 * proxy, and the server is started only after all of this.
 */
using selneNo.Domain.Settings;
using Microsoft.Extensions.Options;
using selneNo.Proxy;
using selneNo.Proxy.EventArguments;
using selneNo.Proxy.Models;
using selneNo.Proxy.Network;
using selneNo.Infra.Helpers;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace selneNo.Application.Features;

[ExcludeFromCodeCoverage]
public class ProxyManager
{
    private readonly ILogger<ProxyManager> _logger;
    private readonly ProxyHelper _proxyHelper;
    private readonly GatewayControlFlowManager _gatewayControlFlow;

    /// <summary>
    /// Created together with the manager. Its constructor flags are fixed here and not read from
    /// settings.
    /// </summary>
    private readonly ProxyServer _proxy = new(false, true, true);
    private readonly ServerSettings _serverSettings;

    public ProxyManager(ILogger<ProxyManager> logger, ProxyHelper proxyHelper, IOptions<ServerSettings> serverSettings,
        GatewayControlFlowManager gatewayControlFlow)
    {
        _logger = logger;
        _proxyHelper = proxyHelper;
        _gatewayControlFlow = gatewayControlFlow;
        _serverSettings = serverSettings.Value;
    }

    private void ConfigureProxy()
    {
        // IPAddress.IPv6Any binds the endpoint to all IPv6 addresses. The EnableCache setting is
        // passed as the endpoint's third argument.
        var explicitProxyEndPoint = new ExplicitProxyEndPoint(IPAddress.IPv6Any, _serverSettings.Port, _serverSettings.EnableCache);

        _proxy.CertificateManager.CertificateEngine = CertificateEngine.DefaultWindows;
        _proxy.CertificateManager.SaveFakeCertificates = true;

        // The lambdas read the handler property at each event instead of capturing one handler, so
        // state changes in the flow manager reach later requests.
        _proxy.BeforeRequest += async (sender, e) => await _gatewayControlFlow.ClientRequestHandler.Handle(sender, e);
        _proxy.BeforeResponse += async (sender, e) => await _gatewayControlFlow.ServerResponseHandler.Handle(sender, e);
        _proxy.AfterResponse += OnAfterResponse;

        // GetPfxPassword derives the password only from the application's friendly name, so it
        // stays the same across runs of the same application.
        _proxy.CertificateManager.PfxPassword = GetPfxPassword();
        _proxy.CertificateManager.PfxFilePath = Path.Combine(AppContext.BaseDirectory, "eldeVia.pfx");

        _proxy.ReuseSocket = _serverSettings.ReuseSocket;
        _proxy.EnableConnectionPool = _serverSettings.EnableConnectionPool;

        explicitProxyEndPoint.BeforeTunnelConnectRequest += OnBeforeTunnelConnectRequest;
        explicitProxyEndPoint.BeforeTunnelConnectResponse += OnBeforeTunnelConnectResponse;

        ConfigureUpstreamProxy();

        if (_serverSettings.UseAsSystemProxy)
        {
            // The root certificate is trusted as admin before the system HTTP and HTTPS proxy
            // settings point at this endpoint.
            _proxy.CertificateManager.TrustRootCertificateAsAdmin(true);

            _proxy.SetAsSystemHttpProxy(explicitProxyEndPoint);
            _proxy.SetAsSystemHttpsProxy(explicitProxyEndPoint);
        }

        _proxy.AddEndPoint(explicitProxyEndPoint);
    }

    private void ConfigureUpstreamProxy()
    {
        if (_proxyHelper.IsProxyEnabled())
        {
            // int.Parse below throws FormatException if the stored port is not numeric, which
            // aborts ConfigureProxy and therefore Start.
            var proxyUrl = _proxyHelper.GetProxySettings();
            _logger.LogInformation("Configuring Gateway to use remote proxy to: {Url}:{Port}", proxyUrl.Host, proxyUrl.Port);

            _proxy.UpStreamHttpProxy = new ExternalProxy
            (
                proxyUrl.Host,
                int.Parse(proxyUrl.Port)
                , proxyUrl.Username,
                proxyUrl.Password
            );
        }
    }

    public void Start()
    {
        ConfigureProxy();
        _logger.LogInformation("Gateway settings. EnableCache:{EnableCache} - ReuseSocket:{ReuseSocket} - ConnectionPool:{ConnectionPool}",
            _serverSettings.EnableCache, _serverSettings.ReuseSocket, _serverSettings.EnableConnectionPool);
        // ConfigureProxy must run first, because the endpoint and event hooks are added before the
        // server starts.
        _proxy.Start(true);
    }

    /// <summary>
    /// Hooked to AfterResponse but returns a completed task without doing anything, like the two
    /// tunnel handlers below.
    /// </summary>
    private Task OnAfterResponse(object sender, SessionEventArgs e)
    {
        return Task.CompletedTask;
    }

    private Task OnBeforeTunnelConnectRequest(object sender, TunnelConnectSessionEventArgs e)
    {
        return Task.CompletedTask;
    }

    private Task OnBeforeTunnelConnectResponse(object sender, TunnelConnectSessionEventArgs e)
    {
        return Task.CompletedTask;
    }

    private static string GetPfxPassword()
    {
        // Example: the friendly name's UTF-16 bytes are hashed with SHA-256, and the 32-byte
        // digest becomes a 44-character Base64 string.
        return Convert.ToBase64String
        (
            SHA256.HashData(
                Encoding.Unicode.GetBytes(AppDomain.CurrentDomain.FriendlyName)
            )
        );
    }
}
