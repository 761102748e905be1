/*
 * Chooses which pair of proxy handlers serves client requests and server responses, based on
 * whether authentication succeeded and whether caching is enabled and can start. The constructor
 * resolves the default pair from the service provider. SetAuthenticationStatus then picks a state,
 * and UpdateGatewayState swaps both handler fields to match it. Because the proxy reads
 * ClientRequestHandler and ServerResponseHandler on each event, a swap applies to later requests
 * without re-subscribing.
 */
using System.Diagnostics.CodeAnalysis;
using selneNo.Domain.Settings;
using selneNo.Application.Features.Handlers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace selneNo.Application.Features;

/// <summary>
/// Gerencia os estados e fluxos possíveis do gateway, decidindo qual proxy usar.
/// </summary>
[ExcludeFromCodeCoverage]
public class GatewayControlFlowManager
{
    private readonly ServerSettings _serverSettings;
    private readonly ILogger<GatewayControlFlowManager> _logger;
    private readonly IServiceProvider _serviceProvider;
    private readonly Cache _cache;

    /// <summary>
    /// Read on every proxy event, so callers get the handler most recently stored by a state
    /// change.
    /// </summary>
    public IProxyRequestHandler ClientRequestHandler => _clientRequestHandler;
    public IProxyRequestHandler ServerResponseHandler => _serverResponseHandler;

    private IProxyRequestHandler _clientRequestHandler;
    private IProxyRequestHandler _serverResponseHandler;

    public GatewayControlFlowManager(ILogger<GatewayControlFlowManager> logger, IOptions<ServerSettings> serverSettings, IServiceProvider serviceProvider, Cache cache)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _cache = cache;
        _serverSettings = serverSettings.Value;

        _clientRequestHandler = GetInstance<DefaultClientRequestHandler>();
        _serverResponseHandler = GetInstance<DefaultServerRequestHandler>();
    }

    /// <summary>
    /// Starts as Refusal. Only SetAuthenticationStatus changes it, and EnableCacheMode can lower
    /// Cache to Default.
    /// </summary>
    private GatewayStates _gatewayState = GatewayStates.Refusal;

    public void SetAuthenticationStatus(bool success)
    {
        if (success)
        {
            // Example: success with EnableCache true gives Cache, and with EnableCache false gives
            // Default.
            _gatewayState = _serverSettings.EnableCache ? GatewayStates.Cache : GatewayStates.Default;
        }
        else
        {
            _gatewayState = GatewayStates.Refusal;
        }

        // EnableCacheMode may overwrite the field after this call if the cache fails to
        // initialize.
        UpdateGatewayState(_gatewayState);
    }

    private void UpdateGatewayState(GatewayStates gatewayState)
    {
        switch (gatewayState)
        {
            case GatewayStates.Default:
                EnableDefaultMode();
                break;
            case GatewayStates.Refusal:
                EnableRefusalMode();
                break;
            case GatewayStates.Cache:
                EnableCacheMode();
                break;
            default:
                // Only an integer cast outside the three defined values reaches this branch.
                throw new ArgumentOutOfRangeException(nameof(gatewayState));
        }
    }

    private void EnableCacheMode()
    {
        // If the cache cannot start, the state falls back to Default, so requests use the plain
        // handlers instead of the cache ones.
        if (!_cache.Initialize())
        {
            _logger.LogError("Cache initialization failed, defaulting to proxy only.");
            _gatewayState = GatewayStates.Default;

            EnableDefaultMode();
            return;
        }

        _logger.LogDebug("State: Cache Mode");
        // Interlocked.Exchange stores each reference atomically, so a concurrent reader sees
        // either the old handler or the new one.
        Interlocked.Exchange(ref _clientRequestHandler, GetInstance<ClientCacheRequestHandler>());
        Interlocked.Exchange(ref _serverResponseHandler, GetInstance<ServerCacheRequestHandler>());
    }

    private void EnableDefaultMode()
    {
        _logger.LogDebug("State: Default Mode");
        Interlocked.Exchange(ref _clientRequestHandler, GetInstance<DefaultClientRequestHandler>());
        Interlocked.Exchange(ref _serverResponseHandler, GetInstance<DefaultServerRequestHandler>());
    }

    private void EnableRefusalMode()
    {
        _logger.LogDebug("State: Refusal Mode");
        Interlocked.Exchange(ref _clientRequestHandler, GetInstance<RefusalRequestHandler>());
        // Responses keep the default server handler, while the refusal handler on the request side
        // sets CancelServerRequest.
        Interlocked.Exchange(ref _serverResponseHandler, GetInstance<DefaultServerRequestHandler>());
    }

    private T GetInstance<T>()
    {
        // GetRequiredService throws if T is not registered, so each handler type used here must be
        // in the container.
        return _serviceProvider.GetRequiredService<T>();
    }
}
