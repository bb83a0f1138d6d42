/*
 * Tests the SQLite offline cache and the cached data store built on it. The cache tests save Site
 * records into offline_cache.db under the app data directory and query, mark, purge and clear
 * them. Age rewrites every row's timestamps directly in SQLite so that expiry can be tested
 * without waiting. The data store tests fill FakeDataListQuery lists and switch the monitor
 * between reachable and unreachable. They check when the store fetches, when it serves the cache
 * and when it fails.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Maui.Storage;
using TELTATRO.CRUD.DataAccess;
using TELTATRO.Data.Core;
using TELTATRO.MobileInfrastructure.Connectivity;
using TELTATRO.MobileInfrastructure.OfflineData.Cache;

namespace TELTATRO.MobileInfrastructure.Tests;

/// <summary>
/// The entity's plural name, Sites, is the data list the store asks FakeDataListQuery for.
/// </summary>
public class Site : PersistableEntityMinimal
{
    public string Name { get; set; }
    public string Region { get; set; }
}

public class OfflineCacheTests
{
    /// <summary>
    /// Fresh IDs are made each run, and the same two records are shared by all tests here.
    /// </summary>
    private static readonly Site North = new() { ID = Guid.NewGuid(), Name = "North", Region = "A" };
    private static readonly Site South = new() { ID = Guid.NewGuid(), Name = "South", Region = "B" };

    private static string CacheFile => Path.Combine(FileSystem.AppDataDirectory, "offline_cache.db");

    /// <summary>
    /// Makes the cached list look as if it was saved two days ago.
    /// </summary>
    private static void Age()
    {
        // With pooling off, disposing really closes the file instead of keeping the connection in
        // the pool.
        using var connection = new SqliteConnection($"Data Source={CacheFile};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        // Every row in the table is updated, whatever list it belongs to.
        command.CommandText = "UPDATE CachedItems SET DateCreated = @old, DateUpdated = @old";
        // Two days back in UTC puts the rows past the one-day expiry.
        command.Parameters.AddWithValue("@old", DateTime.UtcNow.AddDays(-2).ToString("yyyy-MM-dd HH:mm:ss.fff"));
        command.ExecuteNonQuery();
    }

    [Fact]
    public async Task Cache_SavesAndQueriesRecords_InItsSQLiteFile()
    {
        var cache = TestApp.Start().Get<IOfflineDataCache>();

        await cache.Save<Site>([North, South]);

        Assert.True(File.Exists(CacheFile));
        Assert.Equal("South", (await cache.GetByID<Site>(South.ID)).Name);
        Assert.Equal(2, (await cache.GetAll<Site>()).Count());
        Assert.Equal([North.ID], (await cache.GetByField<Site>("Region", "A")).Select(s => s.ID));
        // A field name the records do not have gives an empty result rather than an error.
        Assert.Empty(await cache.GetByField<Site>("Missing", "A"));
        Assert.Null(await cache.GetFirstByField<Site>("Region", "C"));
        var info = await cache.GetCacheInfo<Site>();
        // Cache info is keyed by the entity type name; a list saved just now is not expired.
        Assert.Equal(("Site", 2, false), (info.DataListName, info.RecordCount, info.IsExpired));
        Assert.Equal(2, (await cache.GetAllCacheInfo())["Site"].RecordCount);
        // Saving one record replaces that record alone.
        await cache.Save(new Site { ID = North.ID, Name = "North 2", Region = "A" });
        Assert.Equal(["North 2", "South"], (await cache.GetAll<Site>()).Select(s => s.Name).Order());

        await cache.MarkAsPII<Site>(North.ID);
        // Only the record marked as PII is purged, so 1 is returned and South remains until it is
        // deleted.
        Assert.Equal(1, await cache.PurgeUserData("ann"));
        await cache.Delete<Site>(South.ID);
        Assert.Empty(await cache.GetAll<Site>());

        await cache.Save(North);
        await cache.Clear<Site>();
        Assert.Null(await cache.GetByID<Site>(North.ID));
        await cache.Save(South);
        await cache.ClearAll();
        // ClearAll removes every list, so no cache info remains.
        Assert.Empty(await cache.GetAllCacheInfo());
    }

    [Fact]
    public async Task Cache_ExpiresADayAfterItWasSaved()
    {
        var cache = TestApp.Start().Get<IOfflineDataCache>();
        // A type that was never saved counts as expired.
        Assert.True(await cache.IsExpired<Site>());

        await cache.Save(North);
        Assert.False(await cache.IsExpired<Site>());
        // A maximum age of zero makes even a list saved just now expired.
        Assert.True(await cache.IsExpired<Site>(TimeSpan.Zero));

        Age();
        Assert.True(await cache.IsExpired<Site>());
        Assert.True((await cache.GetCacheInfo<Site>()).IsExpired);
    }

    [Fact]
    public async Task DataStore_FillsTheCacheFromTheApp_WhenNeverCached()
    {
        var app = TestApp.Start();
        var query = (FakeDataListQuery)app.Get<IDataListQuery>();
        query.Lists["Sites"] = new[] { North, South };
        var store = app.Get<ICachedDataStore>();

        Assert.Equal(2, (await store.GetAll<Site>("store-1")).Count());
        Assert.Equal("North", (await store.GetByID<Site>("store-1", North.ID)).Name);
        Assert.Equal([South.ID], (await store.GetByField<Site>("store-1", "Region", "B")).Select(s => s.ID));
        // Only the first call fetched; the ID and field lookups were answered from the cache it
        // filled.
        Assert.Equal(["store-1/Sites"], query.Fetches);

        query.Lists["Sites"] = new[] { North };
        var refresh = await store.ForceRefresh<Site>("store-1");
        Assert.Equal((true, 1), (refresh.Success, refresh.RecordsUpdated));
        // The refresh replaces the cached list, so South is gone from the cache.
        Assert.Single(await app.Get<IOfflineDataCache>().GetAll<Site>());

        await store.Clear<Site>();
        Assert.Empty(await app.Get<IOfflineDataCache>().GetAll<Site>());
    }

    [Fact]
    public async Task DataStore_RefreshesAnExpiredCacheOnlyOnline_AndServesItWhenTheFetchFails()
    {
        var app = TestApp.Start();
        var query = (FakeDataListQuery)app.Get<IDataListQuery>();
        var monitor = app.Get<INetworkStatusMonitor>();
        var store = app.Get<ICachedDataStore>();
        query.Lists["Sites"] = new[] { North };
        await store.GetAll<Site>("store-1");
        Age();
        query.Lists["Sites"] = new[] { North, South };

        monitor.ReportServerFailure();
        // While the server is unreachable, the expired cache is served as it is, without a fetch.
        Assert.Single(await store.GetAll<Site>("store-1"));
        Assert.Equal("Device is offline", (await store.ForceRefresh<Site>("store-1")).ErrorMessage);

        monitor.ReportServerSuccess();
        // Once the server is reachable again, the expired cache is refetched and picks up South.
        Assert.Equal(2, (await store.GetAll<Site>("store-1")).Count());

        Age();
        query.Failure = new HttpRequestException("refused");
        // When the fetch fails, the stale cache is still served. ForceRefresh passes the failure's
        // message on.
        Assert.Equal(2, (await store.GetAll<Site>("store-1")).Count());
        Assert.Equal("refused", (await store.ForceRefresh<Site>("store-1")).ErrorMessage);
        // The four fetches are the first load, the refetch once reachable, the failed read and the
        // failed forced refresh.
        Assert.Equal(4, query.Fetches.Count);
    }

    [Fact]
    public async Task DataStore_WithNoCache_IsEmptyOffline_AndThrowsWhenTheFetchFails()
    {
        var app = TestApp.Start();
        var query = (FakeDataListQuery)app.Get<IDataListQuery>();
        var store = app.Get<ICachedDataStore>();

        app.Get<INetworkStatusMonitor>().ReportServerFailure();
        // Without any cache and without the server, the store returns an empty list and does not
        // fetch.
        Assert.Empty(await store.GetAll<Site>("store-1"));
        Assert.Empty(query.Fetches);

        app.Get<INetworkStatusMonitor>().ReportServerSuccess();
        query.Failure = new HttpRequestException("refused");
        // Without a cache, a failed fetch surfaces as InvalidOperationException rather than as the
        // HTTP exception.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.GetAll<Site>("store-1"));
    }
}
