/*
 * Response handler for the default and refusal modes. It logs the server connection count and
 * leaves the response untouched.
 */
using selneNo.Proxy;
using selneNo.Proxy.EventArguments;
using System.Diagnostics.CodeAnalysis;

namespace selneNo.Application.Features.Handlers;

[ExcludeFromCodeCoverage]
public class DefaultServerRequestHandler(ILogger<DefaultServerRequestHandler> logger) : IProxyRequestHandler
{
    private readonly ILogger<DefaultServerRequestHandler> _logger = logger;
    
    public Task Handle(object sender, SessionEventArgs e)
    {
        // Throws InvalidCastException if the sender is not a ProxyServer.
        _logger.LogDebug("Active Server Connections: {ServerCount}", ((ProxyServer)sender).ServerConnectionCount);
        return Task.CompletedTask;
    }
}
