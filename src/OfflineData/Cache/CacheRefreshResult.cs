/*
 * Plain settable result types: one records a single cache refresh attempt, one a per-type cache
 * snapshot, one an update count, and an internal one pairs a data store name with a data list
 * name.
 */
namespace TELTATRO.MobileInfrastructure.OfflineData.Cache;

public class CacheRefreshResult
{
    public string TypeName { get; set; } = string.Empty;
    public bool Success { get; set; }
    public bool WasExpired { get; set; }
    public bool WasForced { get; set; }
    public int RecordsRetrieved { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime RefreshedAt { get; set; }
}

public class CacheStatus
{
    public string TypeName { get; set; } = string.Empty;
    public int RecordCount { get; set; }
    public DateTime? CachedAt { get; set; }
    public bool IsExpired { get; set; }
    /// <summary>
    /// The cache manager sets this only while a cache time exists and the entry is unexpired;
    /// otherwise it stays null.
    /// </summary>
    public TimeSpan? TimeUntilExpiry { get; set; }
}

public class DataServiceResult
{
    public bool Success { get; set; }
    public int RecordsUpdated { get; set; }
    public string? ErrorMessage { get; set; }
}

internal class DataSourceInfo
{
    public string DataStoreName { get; set; }
    public string DataListName { get; set; }
}
