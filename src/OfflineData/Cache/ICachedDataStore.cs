using TELTATRO.Data.Core;

namespace TELTATRO.MobileInfrastructure.OfflineData.Cache;

/// <summary>
/// Local SQLite data store. Provides a polymorphic API to addressing one or more
/// local SQLite datastores each identifiable by a data store name, and one or more
/// entity types.
///
/// Access is by DataStore name and entity type. Primary key is Guid.
/// </summary>
public interface ICachedDataStore
{
    /// <summary>Gets all cached items of a specific type.</summary>
    /// <typeparam name="T">The type of data to retrieve</typeparam>
    /// <param name="dataStoreName">Name of datastore. When null, use "default".</param>
    Task<IEnumerable<T>> GetAll<T>(string dataStoreName) where T : PersistableEntityMinimal, new();

    /// <summary>Gets a cached item by its unique identifier.</summary>
    /// <typeparam name="T">The type of data to retrieve</typeparam>
    /// <param name="dataStoreName">Name of datastore. When null, use "default".</param>
    /// <param name="id">The unique identifier of the item</param>
    Task<T?> GetByID<T>(string dataStoreName, Guid id) where T : PersistableEntityMinimal, new();

    /// <summary>
    /// Gets cached items matching a field/value condition.
    /// </summary>
    Task<IEnumerable<T>> GetByField<T>(string dataStoreName, string fieldName, object value)
        where T : PersistableEntityMinimal, new();

    /// <summary>Forces a refresh from the online source regardless of expiry.</summary>
    Task<DataServiceResult> ForceRefresh<T>(string dataStoreName) where T : PersistableEntityMinimal, new();

    /// <summary>Clears all cached data for a specific type.</summary>
    /// <typeparam name="T">The type of data to clear</typeparam>
    Task Clear<T>() where T : PersistableEntityMinimal;
}
