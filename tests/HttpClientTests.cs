/*
 * Exercises the runtime HTTP client factory against a local Listener, checking what actually
 * reaches the server. Named clients are configured with a base URL and an authentication type.
 * Shared-key clients add an X-API-Key header, and OAuth clients fetch a client-credentials token
 * once the bootstrap auth configuration is present. None clients send neither header. The last
 * test covers argument checks and the summary and lookup members.
 */
using TELTATRO.Common.Configuration;
using TELTATRO.Common.Http;
using TELTATRO.MobileInfrastructure.Core.Identity;
using TELTATRO.MobileInfrastructure.StartupExtensions;

namespace TELTATRO.MobileInfrastructure.Tests;

public class HttpClientTests
{
    [Fact]
    public async Task SharedKeyClient_SendsItsKey_ToItsBaseAddress()
    {
        using var server = new Listener();
        var factory = TestApp.Start().Get<IRuntimeHttpClientFactory>();

        // The base URL gains a trailing slash, so the relative path ping resolves under v1 instead
        // of replacing it.
        factory.ConfigureClient(TestApp.Api, server.URL + "v1", AuthenticationType.SharedKey, "key-1");
        await factory.GetClient(TestApp.Api).GetAsync("ping");

        var request = server.Requests.Single();
        Assert.Equal("/v1/ping", request.Path);
        Assert.Equal("key-1", request.Headers["X-API-Key"]);
        Assert.Contains("[SharedKey]", factory.GetConfigurationSummary());
    }

    [Fact]
    public async Task OAuthClient_SendsTheTokenFromTheIdentityServer()
    {
        // The server answers the token path with an access token and every other path with an
        // empty object.
        using var server = new Listener(r => r.Path == "/connect/token" ? (200, "{\"access_token\":\"token-1\"}") : (200, "{}"));
        var app = TestApp.Start();
        var factory = app.Get<IRuntimeHttpClientFactory>();
        factory.ConfigureClient(TestApp.Api, server.URL, AuthenticationType.OAuth);

        // Before the bootstrap configuration the request goes out without a token.
        await factory.GetClient(TestApp.Api).GetAsync("before");
        // Bootstrap supplies the authority, client ID, secret, an explicit token endpoint and the
        // scopes.
        app.Get<MobileBasicAuthConfiguration>().ConfigureFromBootstrap(server.URL + "identity", "mobile", "secret",
            tokenEndpoint: server.URL + "connect/token", authScopes: "api");
        await factory.GetClient(TestApp.Api).GetAsync("after");

        // Requests arrive in order: the call without a token, then the token request with a form
        // body of four fields, then the call carrying the bearer token.
        var requests = server.Requests.ToArray();
        Assert.Null(requests[0].Headers["Authorization"]);
        Assert.Equal("grant_type=client_credentials&client_id=mobile&client_secret=secret&scope=api", requests[1].Body);
        Assert.Equal("Bearer token-1", requests[2].Headers["Authorization"]);
    }

    [Fact]
    public async Task OAuthToken_IsAskedOfTheAuthority_WhenNoTokenEndpointIsGiven()
    {
        using var server = new Listener(r => (200, "{\"access_token\":\"token-2\"}"));
        var app = TestApp.Start();
        var factory = app.Get<IRuntimeHttpClientFactory>();
        factory.ConfigureClient(TestApp.Api, server.URL, AuthenticationType.OAuth);
        // With no token endpoint given, connect/token is appended to the authority, and its
        // trailing slash is not doubled.
        app.Get<MobileBasicAuthConfiguration>().ConfigureFromBootstrap(server.URL + "identity/", "mobile", "secret");

        await factory.GetClient(TestApp.Api).GetAsync("data");

        // The token is fetched just before the first call that needs it.
        Assert.Equal(["/identity/connect/token", "/data"], server.Requests.Select(r => r.Path));
        Assert.Equal("Bearer token-2", server.Requests.Last().Headers["Authorization"]);
    }

    [Fact]
    public async Task NoneClient_SendsNoCredentials()
    {
        using var server = new Listener();
        var factory = TestApp.Start().Get<IRuntimeHttpClientFactory>();
        // A key passed for a None client is ignored.
        factory.ConfigureClient(TestApp.Api, server.URL, AuthenticationType.None, "unused");

        await factory.GetClient(TestApp.Api).GetAsync("ping");

        Assert.Null(server.Requests.Single().Headers["X-API-Key"]);
        Assert.Null(server.Requests.Single().Headers["Authorization"]);
    }

    [Fact]
    public void Factory_RefusesBadSettings_AndReportsWhatIsConfigured()
    {
        var factory = TestApp.Start().Get<IRuntimeHttpClientFactory>();

        // A blank name or an empty URL is rejected, and so is ApiKey without a key.
        Assert.Throws<ArgumentException>(() => factory.ConfigureClient(" ", "http://127.0.0.1/", AuthenticationType.None));
        Assert.Throws<ArgumentException>(() => factory.ConfigureClient(TestApp.Api, "", AuthenticationType.None));
        Assert.Throws<ArgumentException>(() => factory.ConfigureClient(TestApp.Api, "http://127.0.0.1/", AuthenticationType.ApiKey));
        Assert.Throws<InvalidOperationException>(() => factory.GetClient("Unknown"));
        Assert.Equal("No HTTP clients configured", factory.GetConfigurationSummary());

        factory.ConfigureClient(TestApp.Api, "http://127.0.0.1:1/api", AuthenticationType.ApiKey, "key");

        // Client names are matched ignoring case.
        Assert.True(factory.IsClientConfigured("api"));
        Assert.True(factory.AreAllClientsConfigured(TestApp.Api));
        Assert.False(factory.AreAllClientsConfigured(TestApp.Api, TestApp.DeviceAuth));
        // Called with no names, AreAllClientsConfigured returns false.
        Assert.False(factory.AreAllClientsConfigured());
        Assert.Equal("http://127.0.0.1:1/api/", factory.GetConfiguredClients()[TestApp.Api]);
        Assert.Equal("key", factory.GetConfiguration(TestApp.Api).APIKey);
        Assert.Null(factory.GetConfiguration(TestApp.DeviceAuth));
    }
}
