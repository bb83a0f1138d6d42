using TELTATRO.Common.Identity;
using TELTATRO.Common.SessionState;
using TELTATRO.Common.Tenancy;
using TELTATRO.MobileInfrastructure.Core.DeviceSetup;
using Microsoft.Maui.Storage;

namespace TELTATRO.MobileInfrastructure.SessionState;

/// <summary>
/// An implementation of user session state for mobile apps, backed by secure storage and preferences.
/// </summary>
public class MauiUserSessionState : IUserSessionState
{
    private readonly ISecureStorage _secureStorage;
    private readonly IPreferences _preferences;
    private readonly IDeviceRegistrationManager _deviceRegistrationManager;
    private UserInfo? _userInfo;
    
    public MauiUserSessionState(
        ISecureStorage secureStorage, 
        IPreferences preferences,
        IDeviceRegistrationManager deviceRegistrationManager)
    {
        _secureStorage = secureStorage;
        _preferences = preferences;
        _deviceRegistrationManager = deviceRegistrationManager;
    }
    
    public async Task<string?> GetActiveTenantCode()
    {
        var deviceRegistration = await _deviceRegistrationManager.GetLocalDeviceRegistration();
        // The "UNSET" fallback means callers never receive null here despite the nullable return
        // type.
        return deviceRegistration?.TenantCode ?? 
            //not null, so that we don't get a bunch of unnecessary API calls.
            "UNSET";
    }
    
    public async Task<string?> GetActiveDataStoreName()
    {
        // On mobile, get from preferences
        return _preferences.Get<string?>("DataStoreName", null);
    }
    
    public Task<string?> GetActiveSecondaryDataStoreName()
    {
        // Mobile apps don't use secondary data stores
        return Task.FromResult<string?>("");
    }
    
    public async Task<string> GetUserPropertyValue(string keyName)
    {
        // SecureStorage on MAUI supports async operations
        try
        {
            var value = await _secureStorage.GetAsync(keyName);
            // A missing key reads as an empty string, so absent and empty values can't be told
            // apart.
            return value ?? string.Empty;
        }
        catch (Exception)
        {
            // Fallback if SecureStorage is not available
            return _preferences.Get<string>(keyName, string.Empty) ?? string.Empty;
        }
    }

    public Task<UserInfo?> GetActiveUserInfo()
    {
        // For simplicity, return cached user info
        return Task.FromResult(_userInfo);
    }
    
    public Task SetActiveTenant(Tenant tenant)
    {
        // Mobile apps don't typically switch tenants at runtime
        return Task.CompletedTask;
    }
    
    public Task SetActiveTenant(string tenantCode)
    {
        return Task.CompletedTask;
    }
    
    public async Task SetActiveDataStore(DataStoreConfiguration dataStoreConfiguration)
    {
        _preferences.Set("DataStoreName", dataStoreConfiguration.Name);
    }
    
    public async Task SetActiveDataStore(string dataStoreName)
    {
        _preferences.Set("DataStoreName", dataStoreName);
    }
    
    public Task SetActiveSecondaryDataStore(DataStoreConfiguration secondaryDataStore)
    {
        return Task.CompletedTask;
    }
    
    public Task SetActiveSecondaryDataStore(string secondaryDataStoreName)
    {
        return Task.CompletedTask;
    }
    
    public Task DeactivateSecondaryDataStore()
    {
        return Task.CompletedTask;
    }
    
    public async Task SetUserPropertyValue(string keyName, string value)
    {
        try
        {
            await _secureStorage.SetAsync(keyName, value);
        }
        catch (Exception)
        {
            // Fallback if SecureStorage is not available
            _preferences.Set(keyName, value);
        }
    }
    
    public Task DeleteUserProperty(string keyName)
    {
        try
        {
            _secureStorage.Remove(keyName);
            // Both stores are cleared, because SetUserPropertyValue may have written to either
            // one.
            _preferences.Remove(keyName);
        }
        catch
        {
            // If SecureStorage removal fails, just remove from preferences
            _preferences.Remove(keyName);
        }
        return Task.CompletedTask;
    }
    
    public Task SetActiveUserInfo(UserInfo userInfo)
    {
        _userInfo = userInfo;
        return Task.CompletedTask;
    }
}
