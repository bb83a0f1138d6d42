using TELTATRO.Configuration.Core;
using TELTATRO.MobileInfrastructure.OfflineData.Cache;
using System.Text.Json;

namespace TELTATRO.MobileInfrastructure.Configuration;

/// <summary>
/// Loads per-environment app configuration for a tenant, app and device, backed by a local cache.
/// </summary>
public interface IConfigurationService
{
    Task<AppEnvironmentConfiguration> GetAppEnvironmentConfiguration(
        string environmentName,
        string tenantCode,
        string appCode,
        string deviceCode);

    /// <summary>
    /// Returns the cached AppEnvironmentConfiguration synchronously without attempting a network call.
    /// Returns null if no cache exists. Use this for fire-and-forget background tasks where awaiting
    /// the cache with network-fallback could hang (the cache has no expiry).
    /// </summary>
    AppEnvironmentConfiguration GetCachedAppEnvironmentConfigurationOrDefault();

    /// <summary>
    /// Overwrites the cached copy; the cache has no expiry, so this copy is what later cached reads
    /// return.
    /// </summary>
    Task SaveAppEnvironmentConfiguration(AppEnvironmentConfiguration config);

    /// <summary>
    /// Attempts to load from offline data store only (does not fallback to server).
    /// </summary>
    [Obsolete("In the new scheme we always fetch configuration regardless of connectivity status. Use GetAppEnvironmentConfiguration() or GetCachedAppEnvironmentConfigurationOrDefault() instead.")]
    Task<AppEnvironmentConfiguration> GetCachedAppEnvironmentConfiguration(); // Returns NULL if no cached configuration exists

    /// <summary>
    /// After clearing, the cached getter returns null until a fresh configuration is saved.
    /// </summary>
    Task ClearCachedConfiguration();
}
