using System.ComponentModel.DataAnnotations;

namespace selneNo.Domain.Cache;

/// <summary>
/// One stored download: the URL path it answers and the file under the cache folder that holds it.
/// </summary>
public class CacheObject(string urlPath, int originalStatusCode, string fileName)
{
    public string UrlPath { get; set; } = urlPath;

    [Key]
    public string FileName { get; set; } = fileName;

    public CacheStatus Status { get; set; }

    public long FileSize { get; set; }

    public int OriginalStatusCode { get; set; } = originalStatusCode;

    public int HitCount { get; set; }

    public DateTime LastAccessed { get; set; } = DateTime.Now;

    public static CacheObject CreateInProgress(string urlPath, string fileName)
    {
        return new CacheObject(urlPath, 0, fileName) { Status = CacheStatus.InProgress };
    }
}
