using TELTATRO.Data.Core;
using TELTATRO.MobileInfrastructure.OfflineData.Cache;
using TELTATRO.MobileInfrastructure.OfflineData.Commands;
using TELTATRO.MobileInfrastructure.OfflineData.Base;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Maui.Storage;

namespace TELTATRO.MobileInfrastructure.OfflineData.ServiceExtensions;

/// <summary>
/// Service collection extensions for mobile infrastructure registration.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds mobile infrastructure services to the service collection.
    /// This includes offline data storage, data caching and offline command queueing and sending.
    /// </summary>
    /// <param name="services">The service collection to add services to.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddMobileInfrastructure(this IServiceCollection services)
    {
        // Add offline data services
        services.AddOfflineStorage();

        return services;
    }

    /// <summary>
    /// Adds offline data services including caching, storage and command processing.
    /// </summary>
    /// <param name="services">The service collection to add services to.</param>
    /// <returns>The service collection for chaining.</returns>
    private static IServiceCollection AddOfflineStorage(this IServiceCollection services)
    {
        // The cache and the command queue each get their own SQLite file under the app data
        // directory, so clearing or recreating one leaves the other intact.
        var appDataPath = FileSystem.AppDataDirectory;
        
        // Backend database table naming scheme for sync operations
        services.AddSingleton<IBackendDatabaseTableNamingScheme, MySQLTableNamingScheme>();
        
        // Core offline data storage
        services.AddSingleton<IOfflineDataCache>(sp => 
            new SqliteOfflineDataCache(
                Path.Combine(appDataPath, StorageConstants.CacheDatabase),
                sp.GetRequiredService<TELTATRO.Common.Logging.IErrorLogger>()));
        
        // Offline caching
        services.AddSingleton<ICacheManager, SimpleCacheManager>();

        // Cached data store that sits on top of cache manager
        services.AddSingleton<ICachedDataStore, CachedDataStore>();
        
        // Offline command queue
        services.AddSingleton<IOfflineCommandQueue>(sp =>
            new SqliteCommandQueue(
                Path.Combine(appDataPath, StorageConstants.CommandDatabase),
                sp.GetRequiredService<TELTATRO.Common.Logging.IErrorLogger>()));
        
        // Command processing infrastructure
        services.AddSingleton<ICommandDispatcher, CommandDispatcher>();
        // Both are singletons, so the sender and the queue it falls back to are shared by every
        // dispatcher caller for the life of the app.
        services.AddSingleton<ICommandSender, CommandSender>();

        // Only the cache and the queue are registered here; the offline log store takes a device
        // registration manager and must be registered by the caller.
        return services;
    }
}
