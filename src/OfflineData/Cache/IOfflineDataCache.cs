using TELTATRO.MobileInfrastructure.OfflineData.Base;
using TELTATRO.Common.Logging;
using Microsoft.Extensions.Options;
using TELTATRO.Data.Core;

namespace TELTATRO.MobileInfrastructure.OfflineData.Cache;

/// <summary>
/// Facade generic offline data cache,
/// supporting storage and retrieval of domain records on a local SQLite database.
/// </summary>
public interface IOfflineDataCache
{
    Task<T?> GetByID<T>(Guid id) where T : PersistableEntityMinimal, new();

    Task<IEnumerable<T>> GetAll<T>() where T : PersistableEntityMinimal, new();

    Task<IEnumerable<T>> GetByField<T>(string fieldName, object value) where T : PersistableEntityMinimal, new();

    /// <summary>
    /// Null when nothing matches.
    /// </summary>
    Task<T?> GetFirstByField<T>(string fieldName, object value) where T : PersistableEntityMinimal, new();

    Task Save<T>(IEnumerable<T> items) where T : PersistableEntityMinimal;

    Task Save<T>(T item) where T : PersistableEntityMinimal;

    /// <summary>
    /// Removes one cached record by its Guid key.
    /// </summary>
    Task Delete<T>(Guid id) where T : PersistableEntityMinimal;

    Task Clear<T>() where T : PersistableEntityMinimal;

    Task ClearAll();

    /// <summary>
    /// customExpiry overrides the default age limit for this call only.
    /// </summary>
    Task<bool> IsExpired<T>(TimeSpan? customExpiry = null) where T : PersistableEntityMinimal;

    Task<CacheInfo> GetCacheInfo<T>() where T : PersistableEntityMinimal;

    /// <summary>
    /// Keyed by cached type name.
    /// </summary>
    Task<Dictionary<string, CacheInfo>> GetAllCacheInfo();

    /// <summary>
    /// Marks a cached entity as PII-sensitive by recording the current user.
    /// Used for cross-user protection - PII data will be purged on user change.
    /// </summary>
    Task MarkAsPII<T>(Guid id) where T : PersistableEntityMinimal;

    /// <summary>
    /// Purges PII-tagged cache entries that were created by a different user.
    /// </summary>
    Task<int> PurgeUserData(string userIdentifier);
}
