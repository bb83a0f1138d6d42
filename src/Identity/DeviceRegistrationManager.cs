/*
 * Stores the device registration in secure storage and keeps a process-wide cached copy that
 * counts as fresh for 7 days. The cache fields and the semaphore are static, so every instance
 * shares them, and every change to the cache takes the same lock. Reads return the cached copy
 * without locking while it is fresh. Otherwise they rebuild it from the "DeviceCode", "TenantCode"
 * and "CreatedAt" entries. RegisterCurrentDevice fills the cache from its argument, not from
 * storage. UnregisterCurrentDevice wipes storage and resets the cache. IsDeviceActive is separate
 * from all of this: it asks the server whether a device is still valid.
 */
using System.Globalization;
using System.Net.Http.Json;
using TELTATRO.Common.Http;
using TELTATRO.MobileInfrastructure.Core.DeviceSetup;
using Microsoft.Maui.Storage;

namespace TELTATRO.MobileInfrastructure.Identity;

public sealed class DeviceRegistrationManager(IRuntimeHttpClientFactory runtimeHttpClientFactory, ISecureStorage secureStorage, string authServiceHttpClientName)
    : IDeviceRegistrationManager
{
    /// <summary>
    /// This is shared by all instances, even ones built with a different authServiceHttpClientName.
    /// </summary>
    private static LocalDeviceRegistration? _cachedRegistration;
    private static readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
    private static DateTime _cacheTime = DateTime.MinValue;
    private static readonly TimeSpan _cacheExpiration = TimeSpan.FromDays(7);

    public async Task<bool> RegisterCurrentDevice(LocalDeviceRegistration localDeviceRegistration)
    {
        await _lock.WaitAsync();
        try
        {
            // If one SetAsync throws partway through, the keys already written stay in storage,
            // the method returns false, and the cache keeps its previous value.
            foreach (var (key, value) in localDeviceRegistration.AsDictionary()) await secureStorage.SetAsync(key, value);

            await Task.Delay(400);

            // The cache takes the argument as it is, without the case changes applied when reading
            // from storage. A later read returns this object until it expires or
            // RefreshFromStorage runs.
            _cachedRegistration = localDeviceRegistration;
            _cacheTime = DateTime.UtcNow;

            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<bool> UnregisterCurrentDevice()
    {
        await _lock.WaitAsync();
        try
        {
            // RemoveAll clears every secure-storage entry the app holds, not just the registration
            // keys. That includes the "access_token" that AccessTokenBasedRequestExecutor reads.
            secureStorage.RemoveAll();
            _cachedRegistration = null;
            _cacheTime = DateTime.MinValue;
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<LocalDeviceRegistration?> GetLocalDeviceRegistration()
    {
        // Fast path: return cached value if valid (without lock)
        if (_cachedRegistration != null && DateTime.UtcNow - _cacheTime < _cacheExpiration)
            return _cachedRegistration;

        await _lock.WaitAsync();
        try
        {
            // Double-check after acquiring lock (another thread might have refreshed)
            if (_cachedRegistration != null && DateTime.UtcNow - _cacheTime < _cacheExpiration)
                return _cachedRegistration;

            var deviceCode = await secureStorage.GetAsync("DeviceCode");

            // With no DeviceCode, the device counts as unregistered. TenantCode and CreatedAt are
            // then not read at all.
            if (deviceCode == null)
            {
                _cachedRegistration = null;
                return null;
            }

            var tenantCode = await secureStorage.GetAsync("TenantCode");
            var createdAtString = await secureStorage.GetAsync("CreatedAt");

            // A missing or unparseable CreatedAt becomes DateTime.MinValue. For example, a null
            // value makes TryParse return false. Parsing uses the current culture.
            var createdAt = DateTime.TryParse(createdAtString, out DateTime parsedDate) ? parsedDate : DateTime.MinValue;

            _cachedRegistration = new LocalDeviceRegistration
            {
                TenantCode = tenantCode?.ToUpper(CultureInfo.CurrentCulture) ?? "NOT_FOUND",
                DeviceCode = deviceCode.ToLower(CultureInfo.CurrentCulture),
                CreatedAt = createdAt
            };

            _cacheTime = DateTime.UtcNow;
            return _cachedRegistration;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<bool> IsDeviceActive(string deviceID)
    {
        // The id is trimmed, so " x1 " posts to "api/devices/x1/validate" with an empty JSON
        // object as the body. The path is relative, so it needs the named client to have a
        // BaseAddress. Only the success flag is used, and the response body is ignored.
        using var response = await runtimeHttpClientFactory.GetClient(authServiceHttpClientName)
            .PostAsJsonAsync($"api/devices/{deviceID.Trim()}/validate", new { });

        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Unlike GetLocalDeviceRegistration, this skips the freshness check and always rereads storage
    /// under the lock.
    /// </summary>
    public async Task<LocalDeviceRegistration?> RefreshFromStorage()
    {
        await _lock.WaitAsync();
        try
        {
            var deviceCode = await secureStorage.GetAsync("DeviceCode");

            if (deviceCode == null)
            {
                _cachedRegistration = null;
                _cacheTime = DateTime.MinValue;
                return null;
            }

            var tenantCode = await secureStorage.GetAsync("TenantCode");
            var createdAtString = await secureStorage.GetAsync("CreatedAt");
            var createdAt = DateTime.TryParse(createdAtString, out var parsedDate) ? parsedDate : DateTime.MinValue;

            _cachedRegistration = new LocalDeviceRegistration
            {
                TenantCode = tenantCode?.ToUpper(CultureInfo.CurrentCulture) ?? "NOT_FOUND",
                DeviceCode = deviceCode.ToLower(),
                CreatedAt = createdAt
            };

            _cacheTime = DateTime.UtcNow;
            return _cachedRegistration;
        }
        finally
        {
            _lock.Release();
        }
    }

    // Thread-safe method to invalidate cache
    public static async Task InvalidateCache()
    {
        await _lock.WaitAsync();
        try
        {
            _cachedRegistration = null;
            _cacheTime = DateTime.MinValue;
        }
        finally
        {
            _lock.Release();
        }
    }

    // Helper method to check if cache is valid without locking
    public static bool IsCacheValid()
    {
        // A cache set at time T is reported valid until T plus 7 days, unless it is invalidated
        // first.
        return _cachedRegistration != null && DateTime.UtcNow - _cacheTime < _cacheExpiration;
    }
}
