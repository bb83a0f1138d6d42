using TELTATRO.MobileInfrastructure.OfflineData.Cache;
using TELTATRO.MobileInfrastructure.OfflineData.Base;
using TELTATRO.Common.Logging;
using Microsoft.Extensions.Options;
using TELTATRO.Data.Core;

namespace TELTATRO.MobileInfrastructure.OfflineData.Cache;

/// <summary>
/// Orchestrates cache operations and manages cache lifecycle.
/// </summary>
internal interface ICacheManager
{
    /// <summary>
    /// Loads cache if expired or forced.
    /// </summary>
    /// <returns>The result of the cache load</returns>
    Task<CacheRefreshResult> LoadCache<T>(
        string dataStoreName,
        string dataListName,
        bool forceRefresh = false) where T : PersistableEntityMinimal, new();

    /// <summary>
    /// Clears the cache for a specific type.
    /// </summary>
    Task Clear<T>() where T : PersistableEntityMinimal;

    /// <summary>
    /// Clears all caches.
    /// </summary>
    Task ClearAll();

    /// <summary>
    /// Gets current cache status.
    /// </summary>
    Task<CacheStatus> GetStatus<T>() where T : PersistableEntityMinimal;

    /// <summary>
    /// Gets status for all cached types.
    /// </summary>
    Task<Dictionary<string, CacheStatus>> GetAllStatuses();
}
