/*
 * The state each cache row records for its stored download.
 */
namespace selneNo.Domain.Cache;

public enum CacheStatus
{
    InProgress,
    Available,
    Invalidated
}
