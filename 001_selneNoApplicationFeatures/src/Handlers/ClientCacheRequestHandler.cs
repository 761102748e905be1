using selneNo.Domain.Cache;
using selneNo.Proxy;
using selneNo.Proxy.EventArguments;
using System.Net.Http.Headers;
using System.Diagnostics.CodeAnalysis;

namespace selneNo.Application.Features.Handlers;

[ExcludeFromCodeCoverage]
public class ClientCacheRequestHandler(ILogger<ClientCacheRequestHandler> logger, Cache cache) : IProxyRequestHandler
{
    private readonly ILogger<ClientCacheRequestHandler> _logger = logger;
    private readonly Cache _cache = cache;

    /// <summary>
    /// Returning without setting a response lets the request go on to the server, where
    /// ServerCacheRequestHandler may store the body.
    /// </summary>
    public async Task Handle(object sender, SessionEventArgs e)
    {
        var requestUrl = e.HttpClient.Request.Url;
        _logger.LogDebug("Active Client Connections: {ClientCount}", ((ProxyServer)sender).ClientConnectionCount);
        _logger.LogDebug("{Client} Requesting: {RequestUrl}", e.ClientRemoteEndPoint.ToString(), requestUrl);

        // Only the path is used as the key, so URLs that differ only in host or query string share
        // one cache entry.
        var cacheKey = e.HttpClient.Request.RequestUri.AbsolutePath;

        // Do not fetch (from cache) unless URL exist in the list 
        if (!_cache.ShouldCache(e.HttpClient.Request.Url))
        {
            return;
        }

        // Serving a hit without taking the lock keeps the common case fast, and the lock is taken
        // only on a miss.
        if (CanHandleRequestFromCache(cacheKey, e, out _))
        {
            return;
        }

        var semaphore = _cache.GetOrAddCacheLock(cacheKey);

        // Apply a timeout when attempting to acquire the lock; past it, the request goes to the
        // server without the cache.
        if (!await semaphore.WaitAsync(_cache.RequestLockTimeout))
        {
            return;
        }

        bool shouldWait = false;

        try
        {
            // Verify again if request was added in the meantime...
            if (!_cache.TryGetValue(cacheKey, out var cacheObject))
            {
                // Prevent another request from the same reference to start another SERVER request.
                var cacheObjectInProgress = CacheObject
                    .CreateInProgress(cacheKey, _cache.GetCacheDefaultName(cacheKey));

                // The first requester records InProgress and then goes to the server itself, and
                // later requesters for the key wait instead of fetching.
                _cache.Set(cacheObjectInProgress);

                return;
            }

            // double check if for some reason status changed while wainting to the lock
            if (CanHandleRequestFromCache(cacheObject, e))
            {
                return;
            }

            // If state is InProgress... wait until it's available
            if (cacheObject.Status == CacheStatus.InProgress)
            {
                // The wait happens after the lock is released so that the server handler can take
                // the lock to finish the download.
                shouldWait = true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Client: Error handling cache request for {RequestUrl}", requestUrl);
        }
        finally
        {
            semaphore.Release();
        }
        
        if (shouldWait)
        {
            var (tcs, cts) = _cache.GetOrCreateCompletionSource(cacheKey, _cache.RequestLockTimeout);

            try
            {
                // An infinite Task.Delay ends only when cts is cancelled, so the completion-source
                // timeout decides how long this wait lasts.
                if (await Task.WhenAny(tcs.Task, Task.Delay(Timeout.Infinite, cts.Token)) == tcs.Task)
                {
                    // If the wait completes but the entry cannot be served, the method returns
                    // without a response and the request is fetched from the server.
                    if (CanHandleRequestFromCache(cacheKey, e, out _))
                    {
                        return;
                    }
                }
                else
                {
                    _logger.LogInformation("Request from cache canceled due to timeout, fetching directly");
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Cache request canceled");
                return;
            }
            finally
            {
                // This check runs on every exit that has no answer yet, including a timeout, so a
                // download that finished late can still answer the request.
                if (!e.RespondFromCache && CanHandleRequestFromCache(cacheKey, e, out _))
                {
                    _logger.LogInformation("Requests handle from cache in block finally");
                }

                cts.Dispose();
            }
        }
    }

    /// <summary>
    /// Determines if an object from cache can be used in the current request <paramref name="e"/>.
    /// </summary>
    /// <param name="cacheKey">Cache key</param>
    /// <param name="e">Request stuff</param>
    /// <param name="cacheObject">Cache stuff</param>
    [SuppressMessage("Style", "IDE0045:Converter para 'condicional'", Justification = "<Pendente>")]
    private bool CanHandleRequestFromCache(string cacheKey, SessionEventArgs e, [MaybeNullWhen(false)] out CacheObject cacheObject)
    {
        //Get From memory    
        if (_cache.TryGetValue(cacheKey, out cacheObject))
        {
            return CanHandleRequestFromCache(cacheObject, e);
        }

        return false;
    }
    
    /// <summary>
    /// Determines if an object from cache can be used in the current request <paramref name="e"/>.
    /// </summary>
    /// <param name="cacheObject">Cache stuff</param>
    /// <param name="e">Request stuff</param>
    private bool CanHandleRequestFromCache(CacheObject cacheObject, SessionEventArgs e)
    {
        if (cacheObject.Status == CacheStatus.Available)
        {
            Stream? responseBody;
            // A valid Range header serves only the requested byte ranges; otherwise the whole file
            // is returned.
            if (RangeHeaderValue.TryParse(e.HttpClient.Request.Range, out var ranges))
            {
                responseBody = _cache.TryGetFileData(cacheObject, ranges);
            }
            else
            {
                responseBody = _cache.TryGetFileData(cacheObject);
            }

            // An entry marked Available whose file data cannot be read is treated as a miss.
            if (responseBody == null)
            {
                _logger.LogWarning("Cache object {CacheKey} is in bad state", cacheObject.UrlPath);
                return false;
            }

            _logger.LogDebug("Cache hit for {CacheKey} on client side.", cacheObject.UrlPath);

            e.HttpClient.Response = new Proxy.Http.Responses.OkResponse(
                responseBody, cacheObject.OriginalStatusCode);

            // RespondFromCache tells the proxy this response was produced locally.
            e.RespondFromCache = true;

            return true;
        }
        return false;
    }
}
