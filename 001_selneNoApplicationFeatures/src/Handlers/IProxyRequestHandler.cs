/*
 * Common contract for the request and response handlers the gateway swaps.
 */
using selneNo.Proxy.EventArguments;

namespace selneNo.Application.Features.Handlers;

public interface IProxyRequestHandler
{
    public Task Handle(object sender, SessionEventArgs e);
}
