/*
 * Serves typed entity lists from a local offline cache and contacts the remote data-list query
 * only when the cache needs filling. Each read method first runs EnsureCachePopulated, which
 * weighs the cache timestamp, its expiry and the network status, and then answers from the cache
 * alone. ForceRefresh skips the expiry check but refuses to run while offline, and it reports its
 * outcome in a result object instead of throwing. Clear drops both the cached rows and the
 * recorded data-source entry. For every type, the naming scheme's table name doubles as the
 * data-list name.
 */
using TELTATRO.Common.Logging;
using TELTATRO.CRUD.DataAccess;
using TELTATRO.Data.Core;
using TELTATRO.MobileInfrastructure.Connectivity;
using TELTATRO.MobileInfrastructure.OfflineData.Base;
using TELTATRO.MobileInfrastructure.OfflineData.Cache;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;

namespace TELTATRO.MobileInfrastructure
{
    internal class CachedDataStore : ICachedDataStore
    {
        private readonly IOfflineDataCache _offlineDataCache;
        private readonly IServiceProvider _serviceProvider;
        private readonly INetworkStatusMonitor _networkStatusMonitor;
        private readonly IBackendDatabaseTableNamingScheme _tableNamingScheme;
        private readonly IErrorLogger _errorLogger;
        /// <summary>
        /// Maps an entity type to the store and list names last passed to GetAll; the concurrent
        /// dictionary lets GetAll and Clear update it from different threads without extra locking.
        /// </summary>
        private readonly ConcurrentDictionary<Type, DataSourceInfo> _dataSources = new();

        public CachedDataStore(
            IErrorLogger errorLogger,
            IOfflineDataCache offlineDataCache,
            IServiceProvider serviceProvider,
            INetworkStatusMonitor networkStatusMonitor,
            IBackendDatabaseTableNamingScheme tableNamingScheme)
        {
            _errorLogger = errorLogger;
            _offlineDataCache = offlineDataCache;
            _serviceProvider = serviceProvider;
            _networkStatusMonitor = networkStatusMonitor;
            _tableNamingScheme = tableNamingScheme;
        }

        /// <summary>
        /// The query service is resolved from the provider on each call rather than kept in a
        /// field.
        /// </summary>
        private IDataListQuery GetDataListQuery() => _serviceProvider.GetRequiredService<IDataListQuery>();

        public async Task<IEnumerable<T>> GetAll<T>(string dataStoreName) where T : PersistableEntityMinimal, new()
        {
            var dataListName = _tableNamingScheme.GetTableName<T>();
            // The indexer overwrites any earlier entry, so the last store name used for a type
            // wins.
            _dataSources[typeof(T)] = new DataSourceInfo { DataStoreName = dataStoreName, DataListName = dataListName };

            await EnsureCachePopulated<T>(dataStoreName);
            return await _offlineDataCache.GetAll<T>();
        }

        public async Task<T?> GetByID<T>(string dataStoreName, Guid id) where T : PersistableEntityMinimal, new()
        {
            await EnsureCachePopulated<T>(dataStoreName);
            return await _offlineDataCache.GetByID<T>(id);
        }

        public async Task<IEnumerable<T>> GetByField<T>(string dataStoreName, string fieldName, object value) where T : PersistableEntityMinimal, new()
        {
            await EnsureCachePopulated<T>(dataStoreName);
            return await _offlineDataCache.GetByField<T>(fieldName, value);
        }

        /// <summary>
        /// Offline yields Success false with a message, a null response leaves Success false with
        /// no message, and an exception is logged with its message copied into the result.
        /// </summary>
        public async Task<DataServiceResult> ForceRefresh<T>(string dataStoreName) where T : PersistableEntityMinimal, new()
        {
            var dataListName = _tableNamingScheme.GetTableName<T>();
            var result = new DataServiceResult();

            try
            {
                // Check if online
                if (!_networkStatusMonitor.IsOnline)
                {
                    result.ErrorMessage = "Device is offline";
                    return result;
                }

                // Fetch from API (using GetDataListItems to access read-only DataLists)
                var items = await GetDataListQuery().GetDataListItems<T>(dataStoreName, dataListName);
                if (items != null)
                {
                    // The items are materialised once, so RecordsUpdated matches exactly what was
                    // saved.
                    var itemList = items.ToList();

                    // Clear and save
                    await _offlineDataCache.Clear<T>();
                    // Clear runs before Save, so rows missing from the new fetch do not survive.
                    await _offlineDataCache.Save<T>(itemList);

                    result.Success = true;
                    result.RecordsUpdated = itemList.Count;
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                _errorLogger.AddToErrorLog(ex, $"Force refresh failed for {typeof(T).Name}");
            }

            return result;
        }

        public async Task Clear<T>() where T : PersistableEntityMinimal
        {
            await _offlineDataCache.Clear<T>();
            _dataSources.TryRemove(typeof(T), out _);
        }

        /// <summary>
        /// Outcomes: never cached and online fetches; never cached and offline logs and returns
        /// with an empty cache; cached, expired and online fetches; every other case returns at
        /// once and serves the cached rows.
        /// </summary>
        private async Task EnsureCachePopulated<T>(string dataStoreName) where T : PersistableEntityMinimal, new()
        {
            var dataListName = _tableNamingScheme.GetTableName<T>();
            var cacheInfo = await _offlineDataCache.GetCacheInfo<T>();
            var isExpired = await _offlineDataCache.IsExpired<T>();
            var neverCached = !cacheInfo.CachedAt.HasValue;

            // Fetch from API when: (1) never cached, or (2) cache expired and we're online
            var needsRefresh = neverCached || (isExpired && _networkStatusMonitor.IsOnline);
            if (!needsRefresh)
            {
                // Cache is valid and either we're offline or cache isn't expired
                return;
            }

            // Reaching this check offline means neverCached is true, because an expired but
            // existing cache already returned above.
            if (!_networkStatusMonitor.IsOnline)
            {
                if (neverCached)
                {
                    _errorLogger.AddToSystemLog($"Offline and no cached data available. Cannot fetch {typeof(T).Name} while offline with no cache");
                }
                return;
            }

            try
            {
                // Use GetDataListItems for read-only DataLists (those stored in DataLists table)
                var items = await GetDataListQuery().GetDataListItems<T>(dataStoreName, dataListName);
                // A null response leaves the existing cache as it was.
                if (items != null)
                {
                    var itemList = items.ToList();

                    // Replace cache
                    await _offlineDataCache.Clear<T>();
                    await _offlineDataCache.Save<T>(itemList);
                }
            }
            catch (Exception ex)
            {
                _errorLogger.AddToErrorLog(ex, $"Failed to refresh {typeof(T).Name}");
                // With an existing cache, the error is only logged and callers read the older
                // rows; with none, callers get an exception instead of an empty list.
                if (neverCached)
                {
                    throw new InvalidOperationException(
                        $"No cached data available for {typeof(T).Name} and unable to fetch from API: {ex.Message}", ex);
                }
            }
        }
    }
}
