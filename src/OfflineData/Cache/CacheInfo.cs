/*
 * Plain settable metadata for one cached data list: record count, cache and last-access times,
 * estimated byte size and expiry flag.
 */
namespace TELTATRO.MobileInfrastructure.OfflineData.Cache;

public class CacheInfo
{
    public string DataListName { get; set; } = string.Empty;
    public int RecordCount { get; set; }
    public DateTime? CachedAt { get; set; }
    public DateTime? LastAccessedAt { get; set; }
    public long EstimatedSizeBytes { get; set; }
    public bool IsExpired { get; set; }
}
