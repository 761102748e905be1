/*
 * Keeps downloaded files for configured URL paths in a folder on disk, with an in-memory index of
 * their metadata, read-only memory-mapped views for serving them, and database rows that record
 * hit counts and last access. Initialize rebuilds the index from rows whose files still exist and
 * deletes files that have no row. Set publishes an entry; TryGetFileData serves whole files or
 * HTTP ranges. Compaction then evicts the least recently used files once the folder passes its
 * size limit. A single semaphore under the "database" key serializes every database write and
 * compaction, and per-key semaphores keep a file from being deleted while its key is held.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.MemoryMappedFiles;
using System.Net.Http.Headers;
using System.Text;
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using selneNo.Domain.Cache;
using selneNo.Domain.Settings;
using selneNo.Infra.Data;

namespace selneNo.Application.Features;

[ExcludeFromCodeCoverage(Justification = "This class is really hard to be tested by unit tests.")]
public class Cache
{
    /// <summary>
    /// Entry metadata keyed by URL path. It is filled from the database at start-up and by Set, and
    /// pruned when compaction deletes a file.
    /// </summary>
    private readonly ConcurrentDictionary<string, CacheObject> _cache = new();
    /// <summary>
    /// One single-slot semaphore per key, created on first use and never removed. The same
    /// dictionary holds the lock for database access.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();
    /// <summary>
    /// Open read-only maps keyed by URL path. Replaced or evicted maps are disposed, so the maps
    /// here are the ones still in use.
    /// </summary>
    private readonly ConcurrentDictionary<string, MemoryMappedFile> _memoryMappedFileCache = new();
    private readonly string _cachePath;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    /// <summary>
    /// Pending downloads keyed by URL path. Waiters await the task, and the token source carries
    /// the download's timeout.
    /// </summary>
    private readonly ConcurrentDictionary<string, (TaskCompletionSource<bool> tcs, CancellationTokenSource cts)> waitHandles = new();
    private readonly ILogger<Cache> _logger;
    private bool _initialized;

    // 2GB
    private readonly long _diskCacheMaxSize = 2147483648;

    // 2 Minutes
    private readonly TimeSpan _dbLockTimeout = TimeSpan.FromMinutes(2);

    //10 minutes
    public readonly TimeSpan RequestLockTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Pause between two attempts to delete the same file during compaction.
    /// </summary>
    private readonly TimeSpan _deleteRetryTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Case-insensitive substrings of a request key that make it cacheable.
    /// </summary>
    private readonly string[] _cacheEnabledPaths =
    [
        "liveupdates/packages",
        "driver-download"
    ];

    private readonly string _liveupdateKey = "liveupdate";
    private readonly string _driverKey = "driver";
    private readonly string _databaseLockName = "database";

    /// <summary>
    /// The folder is created here, so later directory listings and file maps can assume it exists.
    /// </summary>
    public Cache(ILogger<Cache> logger, IServiceScopeFactory serviceScopeFactory, IOptions<OrbixSettings> orbixConfig, IOptions<ServerSettings> serverSettings)
    {
        _logger = logger;
        _serviceScopeFactory = serviceScopeFactory;
        // The configured size can only raise the limit. For example, 5 GB gives 5368709120 bytes
        // and replaces the 2 GB default, while 1 GB gives 1073741824, which is smaller, so 2 GB
        // stays.
        _diskCacheMaxSize = Math.Max(_diskCacheMaxSize, serverSettings.Value.CacheDiskSizeInGb * 1024L * 1024L * 1024L);
        _cachePath = Path.Combine(orbixConfig.Value.WorkFolder, "cache");
        Directory.CreateDirectory(_cachePath);
    }

    /// <summary>
    /// Allow the cache to populated itself
    /// </summary>
    public bool Initialize()
    {
        // Only a successful run sets the flag, so after an error the next call tries the whole
        // start-up again.
        if (_initialized)
            return true;

        try
        {
            // Loading rows first matters, because the next step deletes every file whose name has
            // no row in the database.
            SynchronizeDbAndDiskCacheFiles();
            RemoveFilesThatAreNotCached();

            _logger.LogDebug("Cache initialized successfully. {Items} items in cache.", _cache.Count);
            return _initialized = true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error initializing cache");
            return false;
        }
    }

    /// <summary>
    /// The semaphore is created with one slot, so whoever holds a key excludes everyone else using
    /// the same key, including compaction.
    /// </summary>
    public SemaphoreSlim GetOrAddCacheLock(string key)
    {
        return _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
    }

    public bool TryGetValue(string key, [MaybeNullWhen(false)] out CacheObject cacheObject)
    {
        return _cache.TryGetValue(key, out cacheObject);
    }

    public void Set(CacheObject cacheObject)
    {
        // A later Set for the same URL path replaces the earlier entry outright.
        _cache.AddOrUpdate(cacheObject.UrlPath, cacheObject, (key, existingVal) => cacheObject);

        // An entry that is not yet Available is still being fetched. Registering a wait handle here
        // lets other requests for the same key await SignalCompletion instead of downloading
        // again.
        if (cacheObject.Status != CacheStatus.Available)
        {
            // The returned pair is discarded. Only the registration and its RequestLockTimeout
            // countdown matter here.
            GetOrCreateCompletionSource(cacheObject.UrlPath, RequestLockTimeout);
            return;
        }

        MemoryMappedFile memoryMappedFile;

        try
        {
            // The map is looked up by the file's name. If the open fails for any reason, a new map
            // is created from the file itself.
            memoryMappedFile = OpenExistingMemoryMappedFile(cacheObject);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error opening memory mapped file that is supposed to be already openned, creating a new one.");
            memoryMappedFile = CreateMemoryMappedFile(cacheObject);
        }

        // When a map is already stored for this path, it is disposed and replaced, so only one map
        // per path stays open.
        _memoryMappedFileCache.AddOrUpdate(cacheObject.UrlPath, memoryMappedFile, (key, existingVal) =>
        {
            existingVal.Dispose();
            return memoryMappedFile;
        });

        // The database insert and then the size check run on the thread pool, so Set returns without
        // waiting on the database lock, and the new file has its row before compaction looks for files
        // without one.
        ThreadPool.QueueUserWorkItem(s =>
        {
            ((Cache)s).SaveToDatabase(cacheObject);
            ((Cache)s).OverDiskCapacityCompaction();
        }, this);
    }

    private MemoryMappedFile OpenExistingMemoryMappedFile(CacheObject cacheObject)
    {
        return MemoryMappedFile.OpenExisting(GetMemoryMappedDefaultName(GetCacheFilePath(cacheObject)));
    }

    private MemoryMappedFile CreateMemoryMappedFile(CacheObject cacheObject)
    {
        return CreateMemoryMappedFile(GetCacheFilePath(cacheObject));
    }

    /// <summary>
    /// A capacity of 0 sizes the map to the file, and FileMode.Open makes this throw if the file
    /// does not exist yet.
    /// </summary>
    public static MemoryMappedFile CreateMemoryMappedFile(string path)
    {
        // The map name is the file's name, and OpenExisting in Set looks it up by that same name.
        // Only Windows has named maps; elsewhere the map has no name.
        return MemoryMappedFile.CreateFromFile(path, FileMode.Open, OperatingSystem.IsWindows() ? Path.GetFileName(path) : null, 0, MemoryMappedFileAccess.Read);
    }

    public static string GetMemoryMappedDefaultName(string path)
    {
        return Path.GetFileName(path);
    }

    /// <summary>
    /// If the database lock is not free within two minutes, the row is not written and nothing is
    /// logged. Errors are logged, and the lock is always released.
    /// </summary>
    private void SaveToDatabase(CacheObject cacheObject)
    {
        var dbLock = this.GetOrAddCacheLock(_databaseLockName);
        if (!dbLock.Wait(_dbLockTimeout))
            return;

        try
        {
            using var scope = _serviceScopeFactory.CreateScope();
            var repository = scope.ServiceProvider.GetRequiredService<CacheObjectRepository>();

            repository.CacheObjects.Add(cacheObject);
            repository.SaveChanges();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error saving cache object to database");
        }
        finally
        {
            dbLock.Release();
        }
    }

    /// <summary>
    /// The action changes the object that is shared with the in-memory index, and Update then saves
    /// that whole object as the row.
    /// </summary>
    private void UpdateDatabase(CacheObject cacheObject, Action<CacheObject> updateAction)
    {
        var dbLock = this.GetOrAddCacheLock(_databaseLockName);
        if (!dbLock.Wait(_dbLockTimeout))
            return;

        try
        {
            using var scope = _serviceScopeFactory.CreateScope();
            var repository = scope.ServiceProvider.GetRequiredService<CacheObjectRepository>();

            updateAction.Invoke(cacheObject);
            repository.CacheObjects.Update(cacheObject);
            repository.SaveChanges();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error updating cache object to database");
        }
        finally
        {
            dbLock.Release();
        }
    }

    public bool ShouldCache(string key)
    {
        // Any path that contains one of the listed substrings counts, so
        // "/LiveUpdates/Packages/x.bin" is cached.
        return Array.Exists(_cacheEnabledPaths, e => key.Contains(e, StringComparison.OrdinalIgnoreCase));
    }

    public string GetCacheDefaultName(string key)
    {
        // "liveupdate" is tested before "driver". So "driver-download/a" gives "driver_" followed
        // by 32 hex digits, and a key with neither word gives "unmapped_…". The GUID makes each
        // name unique.
        return new StringBuilder(key.Contains(_liveupdateKey, StringComparison.OrdinalIgnoreCase) ? _liveupdateKey : key.Contains(_driverKey, StringComparison.OrdinalIgnoreCase) ? _driverKey : "unmapped")
            .Append('_')
            .Append(Guid.NewGuid().ToString("N")).ToString();
    }

    /// <summary>
    /// Returns null for entries that are not Available, or if creating the map or the view fails.
    /// The caller owns the returned stream.
    /// </summary>
    private Stream? TryGetFileData(CacheObject cacheObject, long from, long to)
    {
        if (cacheObject.Status != CacheStatus.Available)
            return null;

        try
        {
            // A map missing from the dictionary, as for entries loaded at start-up, is created
            // here from the file.
            var mmf = _memoryMappedFileCache.GetOrAdd(cacheObject.UrlPath, _ => CreateMemoryMappedFile(cacheObject));
            // The view holds the bytes from 'from' up to, not including, 'to'.
            var stream = mmf.CreateViewStream(from, to - from, MemoryMappedFileAccess.Read);
            // The hit count and access time update in the background, so the read never waits on
            // the database lock.
            ThreadPool.QueueUserWorkItem(s => ((Cache)s).UpdateDatabase(cacheObject, entry =>
            {
                entry.HitCount++;
                entry.LastAccessed = DateTime.Now;
            }), this);
            return stream;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting file data from cache");
        }

        return null;
    }

    public Stream? TryGetFileData(CacheObject cacheObject)
    {
        // From 0 to FileSize gives a view of the whole file.
        return TryGetFileData(cacheObject, 0, cacheObject.FileSize);
    }

    public Stream? TryGetFileData(CacheObject cacheObject, RangeHeaderValue range)
    {
        // Only the first range is used. With no ranges, the fallback (0, FileSize) becomes from 0
        // to FileSize, which is the whole file. Example: "bytes=100-199" gives a view from 100 to
        // 200, which is 100 bytes.
        var rangeValue = range.Ranges.FirstOrDefault() ?? new (0, cacheObject.FileSize);

        // An HTTP range's To is inclusive. An open-ended range such as "bytes=100-" has no To, so it
        // is capped at the file size.
        return TryGetFileData(cacheObject, rangeValue.From ?? 0, Math.Min(rangeValue.To + 1 ?? long.MaxValue, cacheObject.FileSize));
    }

    public string GetCacheFilePath(CacheObject cacheObject)
    {
        return Path.Combine(_cachePath, cacheObject.FileName);
    }

    public (TaskCompletionSource<bool> tcs, CancellationTokenSource cts) GetOrCreateCompletionSource(string cacheKey, TimeSpan timeout)
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var cts = new CancellationTokenSource();

        // The first caller's pair is stored and gets the timeout. Later callers receive that same
        // pair, and the pair they built here is left unused.
        if (!waitHandles.TryAdd(cacheKey, (tcs, cts)))
        {
            (tcs, cts) = waitHandles[cacheKey];
        }
        else
        {
            cts.CancelAfter(timeout);
            cts.Token.Register(() =>
            {
                // On timeout, waiters see a cancelled task, and the key is removed so the next
                // registration starts afresh.
                tcs.TrySetCanceled();
                waitHandles.TryRemove(cacheKey, out _);
            });
        }

        return (tcs, cts);
    }

    public void SignalCompletion(string cacheKey)
    {
        // The key is removed before completing, so a registration made after this starts a new
        // wait. TrySetResult leaves a task that was already cancelled by the timeout unchanged.
        if (waitHandles.TryRemove(cacheKey, out var waitHandle))
        {
            waitHandle.tcs.TrySetResult(true);
            waitHandle.cts.Dispose();
        }
    }

    /// <summary>
    /// Waits up to RequestLockTimeout for the database lock, and does nothing if the lock is not
    /// free by then.
    /// </summary>
    private void OverDiskCapacityCompaction()
    {
        var dbLock = this.GetOrAddCacheLock(_databaseLockName);
        if (!dbLock.Wait(RequestLockTimeout))
            return;

        try
        {
            // Sizes are summed over every file in the folder, subfolders included.
            var folderFiles = Directory.GetFiles(_cachePath, "*", SearchOption.AllDirectories).Select(f => new FileInfo(f)).ToList();
            var totalSize = folderFiles.Sum(f => f.Length);

            if (totalSize < _diskCacheMaxSize)
            {
                _logger.LogDebug("Disk cache size is below the limit, no cleanup to be made. Actual Disk Cache Size: {DiskCacheSize}", totalSize);
                return;
            }

            using var scope = _serviceScopeFactory.CreateScope();
            var repository = scope.ServiceProvider.GetRequiredService<CacheObjectRepository>();

            _logger.LogDebug("Over disk capacity compaction. Actual Disk Cache Size: {DiskCacheSize}", totalSize);
            // A duplicate FileName among the rows makes ToDictionary throw, and the outer catch
            // then logs the error and ends compaction.
            var cacheDbFiles = repository.CacheObjects.ToDictionary(e => e.FileName, e => e);

            // This call removes deleted orphan files from folderFiles, so the sum below counts
            // only the files that remain.
            RemoveFilesThatAreNotCached(folderFiles, cacheDbFiles);
            totalSize = folderFiles.Sum(f => f.Length);

            if (totalSize < _diskCacheMaxSize)
            {
                _logger.LogDebug("Disk cache size is below the limit after cleaning not cached files. Actual Disk Cache Size: {DiskCacheSize}", totalSize);
                return;
            }

            // Prioritize removing least recently accessed and least hit files. A file still without a
            // row, because its deletion failed, has nothing to rank it by and is left out.

            folderFiles = folderFiles.Where(f => cacheDbFiles.ContainsKey(f.Name)).OrderBy(f => cacheDbFiles[f.Name].LastAccessed).ThenBy(f => cacheDbFiles[f.Name].HitCount).ToList();

            var deleteRetryCount = 0;

            // Example: with a 2 GB limit and 2.5 GB in use, a 300 MB oldest file is deleted,
            // leaving 2.2 GB, which is still over. Then a 400 MB file goes, leaving 1.8 GB, and
            // the loop stops.
            for (var i = 0; totalSize > _diskCacheMaxSize && folderFiles.Count != 0 && i <= folderFiles.Count - 1; i++)
            {
                var folderFile = folderFiles[i];
                var urlPath = cacheDbFiles[folderFile.Name].UrlPath;
                var cacheLock = this.GetOrAddCacheLock(urlPath);
                // Taking the per-key lock keeps the file from being deleted while a request
                // holding the same key is using it; a key held past the timeout keeps its file.
                if (!cacheLock.Wait(RequestLockTimeout))
                    continue;

                try
                {
                    var length = folderFile.Length;
                    // The map is disposed first, so it no longer holds the file open when the file
                    // is deleted.
                    if (_memoryMappedFileCache.TryRemove(urlPath, out var memoryMappedFile))
                        memoryMappedFile.Dispose();
                    folderFile.Delete();

                    // If the key cannot be removed but is still present, the entry is marked
                    // Invalidated so readers stop treating it as Available.
                    if (!_cache.TryRemove(urlPath, out _))
                    {
                        if (_cache.TryGetValue(urlPath, out var oldCacheObject))
                        {
                            oldCacheObject.Status = CacheStatus.Invalidated;
                        }
                    }

                    // Removals are only staged on the repository here. They are saved together
                    // once the loop ends.
                    repository.CacheObjects.Remove(cacheDbFiles[folderFile.Name]);
                    totalSize -= length;
                    deleteRetryCount = 0;
                }
                catch (Exception e)
                {
                    // After a failure the same file is retried once, after a five-second sleep. A
                    // second consecutive failure skips it. A success or a skip resets the counter.
                    deleteRetryCount++;

                    if (deleteRetryCount >= 2)
                    {
                        deleteRetryCount = 0;
                        continue;
                    }

                    _logger.LogError("Failed to remove cache file: {Message}", e.Message);
                    Thread.Sleep(_deleteRetryTimeout);
                    // Stepping back one lets the loop's increment land on the same index again,
                    // which makes the retry.
                    i--;
                }
                finally
                {
                    cacheLock.Release();
                }
            }

            // Rows are written only when something was actually removed.
            if (repository.HasChanges())
                repository.SaveChanges();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error while compacting disk cache. {Message}", e.Message);
        }
        finally
        {
            dbLock.Release();
        }
    }

    /// <summary>
    /// Remove db cache files that do not exist anymore on disk
    /// </summary>
    private void SynchronizeDbAndDiskCacheFiles()
    {
        var dbLock = this.GetOrAddCacheLock(_databaseLockName);
        dbLock.Wait(_dbLockTimeout);

        try
        {
            using var scope = _serviceScopeFactory.CreateScope();
            var repository = scope.ServiceProvider.GetRequiredService<CacheObjectRepository>();

            // The rows are copied to a list first, so removing rows does not disturb the
            // enumeration.
            foreach (var cacheObject in repository.CacheObjects.ToList())
            {
                try
                {
                    if (!File.Exists(GetCacheFilePath(cacheObject)))
                    {
                        repository.CacheObjects.Remove(cacheObject);
                        continue;
                    }

                    // TryAdd keeps any entry already in memory for this URL path and does not
                    // overwrite it with the database row.
                    _cache.TryAdd(cacheObject.UrlPath, cacheObject);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Error while synchronizing db and disk cache files for {Name}. {Message}", cacheObject.UrlPath, e.Message);
                }
            }

            if (repository.HasChanges())
                repository.SaveChanges();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error removing db files that are not on disk");
            // The error is rethrown, so Initialize catches it, returns false, and skips the
            // orphan-file cleanup.
            throw;
        }
        finally
        {
            dbLock.Release();
        }
    }

    /// <summary>
    /// Any failure is logged and not rethrown, so Initialize can still succeed.
    /// </summary>
    private void RemoveFilesThatAreNotCached()
    {
        try
        {
            using var scope = _serviceScopeFactory.CreateScope();
            var repository = scope.ServiceProvider.GetRequiredService<CacheObjectRepository>();
            var cacheDbFiles = repository.CacheObjects.ToList().ToDictionary(e => e.FileName, e => e);
            var folderFiles = Directory.GetFiles(_cachePath, "*", SearchOption.AllDirectories).Select(e => new FileInfo(e)).ToList();

            RemoveFilesThatAreNotCached(folderFiles, cacheDbFiles);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error removing files that are not cached. {Message}", e.Message);
        }
    }

    /// <summary>
    /// With no rows at all, nothing is deleted, so an empty database leaves every file on disk.
    /// Files are matched by name, without their folder.
    /// </summary>
    private void RemoveFilesThatAreNotCached(List<FileInfo> folderFiles, Dictionary<string, CacheObject> cacheDbFiles)
    {
        // Check if file name don't exist in db
        if (cacheDbFiles == null || cacheDbFiles.Count == 0)
            return;

        var filesNotInDb = folderFiles.Where(e => !cacheDbFiles.ContainsKey(e.Name)).ToList();

        if (filesNotInDb.Count > 0)
            _logger.LogDebug("Removing files that are not cached: {Files} files", filesNotInDb.Count);

        foreach (var file in filesNotInDb)
        {
            try
            {
                file.Delete();
                // Each deleted file is also taken out of the caller's list. A file that fails to
                // delete stays in the list and is still counted in the caller's size total.
                folderFiles.Remove(file);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error while deleting {File}", file.FullName);
            }
        }
    }
}
