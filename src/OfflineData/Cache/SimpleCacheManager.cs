/*
 * Lets each entity type's offline cache be refreshed, cleared and inspected. LoadCache refetches a
 * data list through the query only when the cache reports the type expired or a refresh is forced,
 * and then replaces the cached rows. The status methods turn the cache's own metadata into
 * CacheStatus values, estimating time left from a fixed seven-day life.
 */
using TELTATRO.CRUD.DataAccess;
using TELTATRO.Common.Logging;
using TELTATRO.Data.Core;

namespace TELTATRO.MobileInfrastructure.OfflineData.Cache;
internal class SimpleCacheManager : ICacheManager
{
    private readonly IOfflineDataCache _offlineDataCache;
    private readonly IDataListQuery _dataListQuery;
    private readonly IErrorLogger _errorLogger;
    /// <summary>
    /// Used only to estimate TimeUntilExpiry; whether a cache is expired is decided by the offline
    /// cache itself.
    /// </summary>
    private readonly TimeSpan _defaultExpiry = TimeSpan.FromDays(7);
    
    public SimpleCacheManager(
        IOfflineDataCache offlineDataCache,
        IDataListQuery dataListQuery,
        IErrorLogger errorLogger)
    {
        _offlineDataCache = offlineDataCache;
        _dataListQuery = dataListQuery;
        _errorLogger = errorLogger;
    }

    /// <summary>
    /// Exceptions from the cache or the query are caught, and the result then has Success false and
    /// the exception message. If IsExpired throws, WasExpired and WasForced keep their false
    /// defaults.
    /// </summary>
    public async Task<CacheRefreshResult> LoadCache<T>(string dataStoreName, string dataListName, bool forceRefresh = false)
        where T : PersistableEntityMinimal, new()
    {
        var result = new CacheRefreshResult
        {
            TypeName = typeof(T).Name,
            RefreshedAt = DateTime.UtcNow
        };
        
        try
        {
            var isExpired = await _offlineDataCache.IsExpired<T>();
            result.WasExpired = isExpired;
            result.WasForced = forceRefresh;
            
            // A fresh, unforced cache counts as success, with RecordsRetrieved left at zero.
            if (!forceRefresh && !isExpired)
            {
                _errorLogger.AddToSystemLog($"Cache for {typeof(T).Name} is fresh, skipping refresh");
                result.Success = true;
                return result;
            }
            
            _errorLogger.AddToSystemLog($"Refreshing {typeof(T).Name} from {dataStoreName}.{dataListName}");
            
            var items = await _dataListQuery.GetDataListItems<T>(dataStoreName, dataListName);
            // A null list leaves the existing cache untouched and returns with Success false.
            if (items == null)
            {
                result.ErrorMessage = "No data returned from API";
                return result;
            }
            // Materialized once so that the count and the saved rows come from a single
            // enumeration; an empty list still clears the cache and succeeds.
            var arrItems = items.ToArray();
            result.RecordsRetrieved = arrItems.Length;
            
            // Clear followed by Save replaces the type's rows rather than merging them. If Save
            // throws, the catch records the error after the old rows are already gone.
            await _offlineDataCache.Clear<T>();
            await _offlineDataCache.Save(arrItems);
            
            result.Success = true;
            _errorLogger.AddToSystemLog($"Cached {arrItems.Length} {typeof(T).Name} records");
        }
        catch (Exception ex)
        {
            result.ErrorMessage = ex.Message;
            _errorLogger.AddToErrorLog(ex, $"Failed to refresh {typeof(T).Name}");
        }
        
        return result;
    }

    public async Task Clear<T>()
        where T : PersistableEntityMinimal
    {
        await _offlineDataCache.Clear<T>();
        _errorLogger.AddToSystemLog($"Cleared cache for {typeof(T).Name}");
    }

    public async Task ClearAll()
    {
        await _offlineDataCache.ClearAll();
        _errorLogger.AddToSystemLog("Cleared all caches");
    }

    public async Task<CacheStatus> GetStatus<T>()
        where T : PersistableEntityMinimal
    {
        var info = await _offlineDataCache.GetCacheInfo<T>();
        
        // Example: an entry cached 2 days ago and not expired gives 7 − 2 = 5 days left; with no
        // CachedAt, or once expired, the value is null.
        return new CacheStatus
        {
            TypeName = typeof(T).Name,
            RecordCount = info.RecordCount,
            CachedAt = info.CachedAt,
            IsExpired = info.IsExpired,
            TimeUntilExpiry = info.CachedAt.HasValue && !info.IsExpired
                ? _defaultExpiry - (DateTime.UtcNow - info.CachedAt.Value)
                : null
        };
    }
    
    /// <summary>
    /// Keys come from the cache's metadata and are reused as TypeName; the remaining-time estimate
    /// is the same as in GetStatus.
    /// </summary>
    public async Task<Dictionary<string, CacheStatus>> GetAllStatuses()
    {
        var infos = await _offlineDataCache.GetAllCacheInfo();
        var statuses = new Dictionary<string, CacheStatus>();
        
        foreach (var info in infos)
        {
            statuses[info.Key] = new CacheStatus
            {
                TypeName = info.Key,
                RecordCount = info.Value.RecordCount,
                CachedAt = info.Value.CachedAt,
                IsExpired = info.Value.IsExpired,
                TimeUntilExpiry = info.Value.CachedAt.HasValue && !info.Value.IsExpired
                    ? _defaultExpiry - (DateTime.UtcNow - info.Value.CachedAt.Value)
                    : null
            };
        }
        
        return statuses;
    }
}
