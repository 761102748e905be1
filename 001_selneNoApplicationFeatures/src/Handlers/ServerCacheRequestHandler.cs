/*
 * Saves server responses on disk for cacheable URLs and reuses existing cache entries on the
 * response side. Only 200 and 206 responses for URLs the cache accepts are saved; any other
 * response invalidates an InProgress entry for its key. Under a per-key semaphore shared with the
 * client-side handler, it either replaces the body with an Available entry or writes the body to
 * disk. After a write it marks the entry Available and wakes waiting requests through
 * SignalCompletion.
 */
using selneNo.Domain.Cache;
using selneNo.Proxy;
using selneNo.Proxy.EventArguments;
using System.Diagnostics.CodeAnalysis;

namespace selneNo.Application.Features.Handlers;

[ExcludeFromCodeCoverage]
public class ServerCacheRequestHandler(ILogger<ServerCacheRequestHandler> logger, Cache cache) : IProxyRequestHandler
{
    private readonly ILogger<ServerCacheRequestHandler> _logger = logger;
    private readonly Cache _cache = cache;

    public async Task Handle(object sender, SessionEventArgs e)
    {
        _logger.LogDebug("Active Server Connections: {ServerCount}", ((ProxyServer)sender).ServerConnectionCount);

        int httpResponseStatusCode = e.HttpClient.Response.StatusCode;
        // A 206 partial response is accepted alongside 200.
        var isValidResponse = httpResponseStatusCode == 200 || httpResponseStatusCode == 206;

        if (!isValidResponse || !_cache.ShouldCache(e.HttpClient.Request.Url))
        {
            // A refused download is not stored: its InProgress entry is invalidated and its waiters
            // are freed, so they and later requests go to the server.
            if (_cache.TryGetValue(e.HttpClient.Request.RequestUri.AbsolutePath, out var refused) && refused.Status == CacheStatus.InProgress)
            {
                refused.Status = CacheStatus.Invalidated;
                _cache.SignalCompletion(refused.UrlPath);
            }
            return;
        }

        var cacheKey = e.HttpClient.Request.RequestUri.AbsolutePath;

        var semaphore = _cache.GetOrAddCacheLock(cacheKey);

        // On lock timeout the response passes through uncached. This return sits before the try
        // block, so Release runs only after the lock was actually taken.
        if (!await semaphore.WaitAsync(_cache.RequestLockTimeout))
        {
            return;
        }
        
        try
        {
            // Verify again...
            if (_cache.TryGetValue(cacheKey, out var cacheObject) &&
                cacheObject.Status == CacheStatus.Available)
            {
                // A null stream means the entry's data could not be read, and the server response
                // is then left as it is.
                var cachedStream = _cache.TryGetFileData(cacheObject);
                if (cachedStream == null)
                {
                    return;
                }
                
                _logger.LogDebug("Cache hit for {CacheKey} on server side.", cacheKey);

                e.SetResponseBody(cachedStream);

                return;
            }

            // Reached when no entry exists, or when one exists but is not Available, such as the
            // InProgress placeholder set by the client handler; that placeholder is then reused.
            cacheObject ??= new CacheObject(cacheKey, e.HttpClient.Response.StatusCode, _cache.GetCacheDefaultName(cacheKey))
            {
                Status = CacheStatus.InProgress
            };

            var serverResponseStream = await e.SaveResponseBodyToDisk(
                _cache.GetCacheFilePath(cacheObject)
                , CancellationToken.None
            );
            
            // An empty or failed save is not stored either: the entry is invalidated and its
            // waiters are freed.
            if (serverResponseStream == null || serverResponseStream.Length <= 0)
            {
                cacheObject.Status = CacheStatus.Invalidated;
                _cache.SignalCompletion(cacheKey);
                return;
            }
            
            // Example: a 206 response of 1024 bytes gives OriginalStatusCode 206, FileSize 1024
            // and status Available.
            cacheObject.OriginalStatusCode = e.HttpClient.Response.StatusCode;
            cacheObject.FileSize = serverResponseStream.Length;
            cacheObject.Status = CacheStatus.Available;
            cacheObject.HitCount++;
            cacheObject.UrlPath = cacheKey;

            _cache.Set(cacheObject);
            // Signalling after Set lets clients waiting on this key find the Available entry when
            // they look it up again.
            _cache.SignalCompletion(cacheKey);

            _logger.LogDebug("Caching request: {RequestUrl}", e.HttpClient.Request.Url);
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, and the finally block still releases the lock.
            _logger.LogError(ex, "Server: Error handling cache request for {RequestUrl}"
                , e.HttpClient.Request.Url);
        }
        finally
        {
            semaphore.Release();
        }
    }
}
