using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using selneNo.Domain.Cache;
using selneNo.Domain.Settings;

namespace selneNo.Infra.Data;

/// <summary>
/// The cache's rows, in a SQLite file in the work folder, beside the cache folder and not in it.
/// </summary>
public class CacheObjectRepository(IOptions<OrbixSettings> orbixSettings) : DbContext
{
    public DbSet<CacheObject> CacheObjects => Set<CacheObject>();

    public bool HasChanges() => ChangeTracker.HasChanges();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        optionsBuilder.UseSqlite($"Data Source={Path.Combine(orbixSettings.Value.WorkFolder, "cache.db")}");
    }
}
