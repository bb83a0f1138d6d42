/*
 * Tests device registration, PIN sign-in with token refresh, and the user session state, with the
 * DeviceAuth client pointed at a Listener that answers as the device auth server. Registration is
 * written to the phone's secure storage and read back with its codes normalised. Sign-in stores
 * the tokens in secure storage, the expiry in preferences and the user in the session. A
 * successful refresh replaces the tokens, and a refused one removes them. The session's tenant
 * code is read from the stored registration.
 */
using System.Text.Json;
using Microsoft.Maui.Storage;
using TELTATRO.Common.Configuration;
using TELTATRO.Common.Http;
using TELTATRO.Common.SessionState;
using TELTATRO.Common.Tenancy;
using TELTATRO.MobileInfrastructure.Core.DeviceSetup;
using TELTATRO.MobileInfrastructure.Core.Identity;
using TELTATRO.MobileInfrastructure.Identity;

namespace TELTATRO.MobileInfrastructure.Tests;

public class IdentityTests
{
    /// <summary>
    /// The padding and mixed case let the assertions check trimming and case handling.
    /// </summary>
    private static readonly LocalDeviceRegistration Registration = new() { TenantCode = " acme ", DeviceCode = " DEV-1 " };

    private static TestApp StartWithAuthServer(Listener server)
    {
        var app = TestApp.Start();
        // DeviceAuth is a None client, so calls to the auth server carry no credentials of their
        // own.
        app.Get<IRuntimeHttpClientFactory>().ConfigureClient(TestApp.DeviceAuth, server.URL, AuthenticationType.None);
        return app;
    }

    [Fact]
    public async Task DeviceRegistration_IsStoredSecurely_AndValidatedWithTheServer()
    {
        // The server accepts only paths containing dev-1 and answers 404 to any other path.
        using var server = new Listener(r => (r.Path.Contains("dev-1") ? 200 : 404, ""));
        var app = StartWithAuthServer(server);
        // Cast to the concrete type so the static cache members can be reached.
        var manager = (DeviceRegistrationManager)app.Get<IDeviceRegistrationManager>();

        Assert.Null(await manager.GetLocalDeviceRegistration());
        Assert.True(await manager.RegisterCurrentDevice(Registration));

        // Secure storage holds the codes trimmed but with their case as given.
        Assert.Equal("DEV-1", await app.Phone.GetAsync("DeviceCode"));
        Assert.Equal("acme", await app.Phone.GetAsync("TenantCode"));
        // Registering leaves the static cache valid; InvalidateCache makes the next read go back
        // to storage.
        Assert.True(DeviceRegistrationManager.IsCacheValid());
        await DeviceRegistrationManager.InvalidateCache();
        Assert.False(DeviceRegistrationManager.IsCacheValid());

        var stored = await manager.GetLocalDeviceRegistration();
        // Read back, the tenant code is upper case and the device code lower case, and CreatedAt
        // converts back to the registration's UTC value.
        Assert.Equal(("ACME", "dev-1", Registration.CreatedAt), (stored.TenantCode, stored.DeviceCode, stored.CreatedAt.ToUniversalTime()));
        Assert.Equal("dev-1", (await manager.RefreshFromStorage()).DeviceCode);

        // The code is trimmed before validation; each check posts to that device's validate path,
        // and a 404 counts as inactive.
        Assert.True(await manager.IsDeviceActive(" dev-1 "));
        Assert.False(await manager.IsDeviceActive("dev-2"));
        Assert.Equal(["/api/devices/dev-1/validate", "/api/devices/dev-2/validate"], server.Requests.Select(r => r.Path));
        Assert.All(server.Requests, r => Assert.Equal("POST", r.Method));

        Assert.True(await manager.UnregisterCurrentDevice());
        Assert.Null(await manager.GetLocalDeviceRegistration());
        Assert.Null(await manager.RefreshFromStorage());
    }

    [Fact]
    public async Task PINSignIn_StoresTheTokensAndUser_AndRefreshesThem()
    {
        // authenticate returns a token set lasting 3600 seconds, and any other path, here refresh,
        // returns new tokens lasting 60.
        using var server = new Listener(r => r.Path switch
        {
            "/device/authenticate" => (200, """{"accessToken":"access-1","refreshToken":"refresh-1","expiresIn":3600,"username":"ann","firstName":"Ann","roles":["worker"]}"""),
            _ => (200, """{"accessToken":"access-2","refreshToken":"refresh-2","expiresIn":60,"username":"ann"}""")
        });
        var app = StartWithAuthServer(server);
        var provider = app.Get<IPINAuthenticationProvider>();
        var session = app.Get<IUserSessionState>();

        // Refreshing needs a registered device.
        Assert.False(await provider.RefreshToken(TestApp.DeviceAuth));
        await app.Get<IDeviceRegistrationManager>().RegisterCurrentDevice(Registration);

        var response = await provider.Authenticate(new DeviceAuthRequest("ACME", "dev-1", "1234"), TestApp.DeviceAuth);

        Assert.False(response.IsError());
        Assert.Equal("Ann", response.FullName);
        // The PIN is sent in the JSON body as pin.
        Assert.Equal("1234", JsonDocument.Parse(server.Requests.First().Body).RootElement.GetProperty("pin").GetString());
        Assert.Equal("access-1", await app.Phone.GetAsync("access_token"));
        // The expiry is kept in preferences as now plus expiresIn seconds, so 3600 puts it more
        // than 59 minutes ahead.
        Assert.True(app.Phone.Preferences.Get("token_expiration", DateTime.MinValue) > DateTime.UtcNow.AddMinutes(59));
        Assert.Equal(["worker"], (await session.GetActiveUserInfo()).Roles);
        Assert.True(await provider.TestIfAccessTokenObtained());

        Assert.True(await provider.RefreshToken(TestApp.DeviceAuth));

        var refresh = server.Requests.Last();
        // Refresh posts the stored refresh token and replaces both stored tokens.
        Assert.Equal(("/device/refresh", "refresh-1"), (refresh.Path, JsonDocument.Parse(refresh.Body).RootElement.GetProperty("refreshToken").GetString()));
        Assert.Equal("access-2", await app.Phone.GetAsync("access_token"));
        Assert.Equal("refresh-2", await app.Phone.GetAsync("refresh_token"));

        // Signing out clears the stored token and the active user.
        await provider.Deauthenticate();
        Assert.False(await provider.TestIfAccessTokenObtained());
        Assert.Null(await session.GetActiveUserInfo());
    }

    [Fact]
    public async Task RefusedSignInAndRefresh_LeaveTheDeviceSignedOut()
    {
        // Every request is refused with 401, and only the authenticate call gets a body.
        using var server = new Listener(r => (401, r.Path == "/device/authenticate" ? "Wrong PIN" : ""));
        var app = StartWithAuthServer(server);
        var provider = app.Get<IPINAuthenticationProvider>();
        await app.Get<IDeviceRegistrationManager>().RegisterCurrentDevice(Registration);

        var response = await provider.Authenticate(new DeviceAuthRequest("ACME", "dev-1", "0000"), TestApp.DeviceAuth);

        Assert.True(response.IsError());
        // The server's body is returned with an ERROR: prefix.
        Assert.Equal("ERROR: Wrong PIN", response.ErrorMessage);
        Assert.False(await provider.TestIfAccessTokenObtained());

        // Tokens are stored directly so the refused refresh can be seen to remove them.
        await app.Phone.SetAsync("access_token", "old-access");
        await app.Phone.SetAsync("refresh_token", "old-refresh");
        Assert.False(await provider.RefreshToken(TestApp.DeviceAuth));
        Assert.Null(await app.Phone.GetAsync("access_token"));
        Assert.Null(await app.Phone.GetAsync("refresh_token"));
    }

    [Fact]
    public async Task SessionState_TakesTheTenantFromTheRegistration_AndKeepsUserProperties()
    {
        var app = TestApp.Start();
        var session = app.Get<IUserSessionState>();

        // Before any registration, the tenant code reads as UNSET.
        Assert.Equal("UNSET", await session.GetActiveTenantCode());
        await app.Get<IDeviceRegistrationManager>().RegisterCurrentDevice(new LocalDeviceRegistration { TenantCode = "ACME", DeviceCode = "dev-1" });
        Assert.Equal("ACME", await session.GetActiveTenantCode());

        Assert.Null(await session.GetActiveDataStoreName());
        // A data store can be set by configuration object or by name, and the secondary store name
        // defaults to empty rather than null.
        await session.SetActiveDataStore(new DataStoreConfiguration { Name = "store-1" });
        Assert.Equal("store-1", await session.GetActiveDataStoreName());
        await session.SetActiveDataStore("store-2");
        Assert.Equal("store-2", await session.GetActiveDataStoreName());
        Assert.Equal("", await session.GetActiveSecondaryDataStoreName());

        await session.SetUserPropertyValue("Theme", "dark");
        Assert.Equal("dark", await session.GetUserPropertyValue("Theme"));
        await session.DeleteUserProperty("Theme");
        // A deleted property reads back as an empty string.
        Assert.Equal("", await session.GetUserPropertyValue("Theme"));
    }
}
