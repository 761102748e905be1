/*
 * Request handler for the plain proxy mode. It logs the active client connection count, the client
 * endpoint and the requested URL, and leaves the request unchanged.
 */
using selneNo.Proxy;
using selneNo.Proxy.EventArguments;
using System.Diagnostics.CodeAnalysis;

namespace selneNo.Application.Features.Handlers;

[ExcludeFromCodeCoverage]
public class DefaultClientRequestHandler(ILogger<DefaultClientRequestHandler> logger) : IProxyRequestHandler
{
    private readonly ILogger<DefaultClientRequestHandler> _logger = logger;
    
    public Task Handle(object sender, SessionEventArgs e)
    {
        // The cast assumes the event sender is a ProxyServer.
        _logger.LogDebug("Active Client Connections: {ClientCount}", ((ProxyServer)sender).ClientConnectionCount);
        _logger.LogDebug("{Client} Requesting to: {RequestUrl}", e.ClientRemoteEndPoint.ToString(), e.HttpClient.Request.Url);

        return Task.CompletedTask;
    }
}
