/*
 * Request handler used after failed authentication. It sets CancelServerRequest on each request,
 * then logs the refused client address and URL.
 */
using System.Diagnostics.CodeAnalysis;
using selneNo.Proxy.EventArguments;

namespace selneNo.Application.Features.Handlers;

[ExcludeFromCodeCoverage]
public class RefusalRequestHandler(ILogger<RefusalRequestHandler> logger) : IProxyRequestHandler
{
    private readonly ILogger<RefusalRequestHandler> _logger = logger;
    
    public Task Handle(object sender, SessionEventArgs e)
    {
        e.CancelServerRequest = true;
        
        _logger.LogDebug("Authentication failed. Refusing request from {ClientIp} to {RequestUrl}." 
            , e.ClientRemoteEndPoint.ToString(), e.HttpClient.Request.Url);
        
        return Task.CompletedTask;
    }
}
