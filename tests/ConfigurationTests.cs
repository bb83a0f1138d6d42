/*
 * Tests the configuration service, which discovers an app environment configuration over HTTP and
 * caches it encrypted on the device. They also cover the startup extensions that feed a
 * configuration into the HTTP client factory and the auth settings. A local Listener serves the
 * discovery endpoint, and tests replace its Respond function to give a later answer after a first
 * good fetch has filled the cache. Together the tests pin down the request shape, the accepted
 * response wrappings, the fallback to the cache on unusable answers, and the merging of cached
 * secrets into withheld ones.
 */
using System.Text.Json;
using Microsoft.Maui.Storage;
using TELTATRO.Common.Configuration;
using TELTATRO.Common.Http;
using TELTATRO.Configuration.Core;
using TELTATRO.MobileInfrastructure.Configuration;
using TELTATRO.MobileInfrastructure.Core.Identity;
using TELTATRO.MobileInfrastructure.ServiceExtensions;
using TELTATRO.MobileInfrastructure.StartupExtensions;

namespace TELTATRO.MobileInfrastructure.Tests;

public class ConfigurationTests
{
    /// <summary>
    /// A single shared-key service entry; its key value is what the cache, fallback and startup
    /// tests look for.
    /// </summary>
    private const string Service = """{"serviceName":"Api","serviceAPIBaseURL":"http://127.0.0.1:1/api","authenticationType":"SharedKey","apiKey":"key-1"}""";
    /// <summary>
    /// A minimal configuration with an app code and that one service, used as the discovery answer
    /// in most tests.
    /// </summary>
    private const string Bare = """{"appEnvironmentConfigurationIdentifier":{"appCode":"field"},"serviceConfigurations":[""" + Service + "]}";

    private static TestApp StartWithDiscovery(Listener server) => StartWithDiscovery(server.URL);

    /// <summary>
    /// Sets the bootstrap endpoint to the given base plus api/environments before registering the
    /// service; the first test shows discovery posting to a discover path beneath it.
    /// </summary>
    private static TestApp StartWithDiscovery(string url) => TestApp.Start(builder =>
    {
        builder.Configuration["ConfigurationClientConfiguration:BootstrapEndpoint"] = url + "api/environments";
        builder.AddConfigurationService();
    });

    private static string CacheFile => Path.Combine(FileSystem.AppDataDirectory, "AppEnvironmentConfiguration.enc");

    [Fact]
    public async Task Discovery_PostsTheRequest_AndKeepsAnEncryptedCache()
    {
        // Listener takes a function from a request to a status and body, and records each request
        // it receives.
        using var server = new Listener(_ => (200, Bare));
        var app = StartWithDiscovery(server);

        var config = await app.Get<IConfigurationService>().GetAppEnvironmentConfiguration("prod", "ACME", "field", "dev-1");

        var request = server.Requests.Single();
        Assert.Equal(("POST", "/api/environments/discover"), (request.Method, request.Path));
        var body = JsonDocument.Parse(request.Body).RootElement;
        Assert.Equal(("prod", "dev-1", app.Phone.VersionString), (body.GetProperty("EnvironmentName").GetString(),
            body.GetProperty("DeviceCode").GetString(), body.GetProperty("AppVersion").GetString()));
        Assert.Equal(AuthenticationType.SharedKey, config.ServiceConfigurations.Single().AuthenticationType);

        // The API key must not appear as plain text in the cache file, and a key entry must now
        // exist in secure storage.
        Assert.DoesNotContain("key-1", File.ReadAllText(CacheFile));
        Assert.NotNull(await app.Phone.GetAsync("B3ConfigEncryptionKey"));
        // A new service instance reads the cache back from the file.
        var cached = await app.Get<IConfigurationService>().GetCachedAppEnvironmentConfiguration();
        Assert.Equal("key-1", cached.ServiceConfigurations.Single().APIKey);
        // The synchronous OrDefault read returns the cached configuration when one exists.
        Assert.Equal("field", app.Get<IConfigurationService>().GetCachedAppEnvironmentConfigurationOrDefault().AppEnvironmentConfigurationIdentifier.AppCode);

        // Clearing removes both the cache file and the stored encryption key.
        await app.Get<IConfigurationService>().ClearCachedConfiguration();
        Assert.False(File.Exists(CacheFile));
        Assert.Null(await app.Phone.GetAsync("B3ConfigEncryptionKey"));
        Assert.Null(await app.Get<IConfigurationService>().GetCachedAppEnvironmentConfiguration());
        // With no cache, the OrDefault read gives a default configuration with debug mode on
        // instead of null.
        Assert.True(app.Get<IConfigurationService>().GetCachedAppEnvironmentConfigurationOrDefault().IsDebugMode);
    }

    /// <summary>
    /// Discovery accepts a one-element array, or the configuration nested under a property such as
    /// data or Result, or under an arbitrary name beside unrelated properties.
    /// </summary>
    [Theory]
    [InlineData("[" + Bare + "]")]
    [InlineData("{\"data\":" + Bare + "}")]
    [InlineData("{\"Result\":" + Bare + "}")]
    [InlineData("{\"meta\":{\"page\":1},\"envelope\":" + Bare + "}")]
    public async Task Discovery_ReadsArrayAndWrappedAnswers(string answer)
    {
        using var server = new Listener(_ => (200, answer));
        var app = StartWithDiscovery(server);

        var config = await app.Get<IConfigurationService>().GetAppEnvironmentConfiguration("prod", "ACME", "field", "dev-1");

        Assert.Equal("key-1", config.ServiceConfigurations.Single().APIKey);
    }

    /// <summary>
    /// Each case is unusable: a non-JSON body, an empty array, an object or array holding only an
    /// error, or a server error with no body.
    /// </summary>
    [Theory]
    [InlineData(200, "<html>Bad gateway</html>")]
    [InlineData(200, "[]")]
    [InlineData(200, "{\"error\":\"unknown tenant\"}")]
    [InlineData(200, "[{\"error\":\"unknown tenant\"}]")]
    [InlineData(500, "")]
    public async Task Discovery_FallsBackToTheCache_WhenTheAnswerIsUnusable(int status, string answer)
    {
        // A first good answer fills the cache before the server is switched to the unusable
        // answer.
        using var server = new Listener(_ => (200, Bare));
        var app = StartWithDiscovery(server);
        await app.Get<IConfigurationService>().GetAppEnvironmentConfiguration("prod", "ACME", "field", "dev-1");
        server.Respond = _ => (status, answer);

        // A newly resolved service instance is used, so the returned key has to come from the
        // cache file.
        var fresh = app.Get<IConfigurationService>();
        Assert.Equal("key-1", (await fresh.GetAppEnvironmentConfiguration("prod", "ACME", "field", "dev-1")).ServiceConfigurations.Single().APIKey);

        // Once the cache is cleared, the same unusable answer yields null.
        await fresh.ClearCachedConfiguration();
        Assert.Null(await fresh.GetAppEnvironmentConfiguration("prod", "ACME", "field", "dev-1"));
    }

    /// <summary>
    /// The client secret is the literal word redacted, the Api key is a reference string that is
    /// also listed under secretReferences, and the Other service carries its own key.
    /// </summary>
    private const string Redacted = """
        {"appEnvironmentConfigurationIdentifier":{"appCode":"field"},"authConfiguration":{"authClientSecret":"redacted"},
         "serviceConfigurations":[{"serviceName":"Api","serviceAPIBaseURL":"http://127.0.0.1:1/","apiKey":"Runtime.SecretReferences.SR-1"},
                                  {"serviceName":"Other","serviceAPIBaseURL":"http://127.0.0.1:1/","apiKey":"own-key"}],
         "secretReferences":{"Api":"Runtime.SecretReferences.SR-1"}}
        """;

    /// <summary>
    /// form wraps the withheld answer as a bare object, a one-element array or a data property; the
    /// doubled braces are escapes for string.Format.
    /// </summary>
    [Theory]
    [InlineData("{0}")]
    [InlineData("[{0}]")]
    [InlineData("{{\"data\":{0}}}")]
    public async Task RedactedAnswer_KeepsTheCachedSecrets_AndLeavesTheCacheFile(string form)
    {
        using var server = new Listener(_ => (200, Bare));
        var app = StartWithDiscovery(server);
        // Saving seeds the cache with the real client secret and the real Api key.
        await app.Get<IConfigurationService>().SaveAppEnvironmentConfiguration(new AppEnvironmentConfiguration
        {
            AuthConfiguration = new AuthConfiguration { AuthClientSecret = "cached-secret" },
            ServiceConfigurations = [new ServiceConfiguration { ServiceName = "Api", APIKey = "cached-key" }]
        });
        var fileBefore = File.ReadAllBytes(CacheFile);
        server.Respond = _ => (200, string.Format(form, Redacted));

        var config = await app.Get<IConfigurationService>().GetAppEnvironmentConfiguration("prod", "ACME", "field", "dev-1");

        Assert.Equal("cached-secret", config.AuthConfiguration.AuthClientSecret);
        // The referenced Api key and the client secret come from the cache, while Other keeps the
        // key it arrived with.
        Assert.Equal(["cached-key", "own-key"], config.ServiceConfigurations.Select(s => s.APIKey));
        // The cache file bytes are unchanged, so an answer with withheld secrets is not written
        // back.
        Assert.Equal(fileBefore, File.ReadAllBytes(CacheFile));
    }

    [Fact]
    public async Task Startup_ConfiguresClientsAndAuthFromTheConfiguration()
    {
        var app = StartWithDiscovery("http://127.0.0.1:1/");
        var factory = app.Get<IRuntimeHttpClientFactory>();
        var auth = app.Get<MobileBasicAuthConfiguration>();
        var config = new AppEnvironmentConfiguration
        {
            IsDebugMode = true,
            ServiceConfigurations =
            [
                new ServiceConfiguration { ServiceName = TestApp.Api, ServiceAPIBaseURL = "http://127.0.0.1:1/api", AuthenticationType = AuthenticationType.OAuth },
                new ServiceConfiguration { ServiceName = "NoURL" }
            ],
            AuthConfiguration = new AuthConfiguration
            {
                Authority = "http://127.0.0.1:1/identity", AuthClientID = "mobile", AuthClientSecret = "secret",
                DeviceAuthAPIURL = "http://127.0.0.1:1/device", ProviderMetadata = new ProviderMetadata { RealmName = "realm" }
            }
        };

        // Nothing has been cached yet, so trying the cached configuration reports false.
        Assert.False(await app.Services.TryConfigureFromCachedConfiguration());
        // DeviceAuth is passed as an extra client name, and the summary below shows it configured
        // from the auth section's device URL with no authentication.
        app.Services.ConfigureFromAppEnvironmentConfiguration(config, TestApp.DeviceAuth);

        Assert.True(factory.ValidateRequiredClientsConfigured(TestApp.Api, TestApp.DeviceAuth));
        Assert.False(factory.ValidateRequiredClientsConfigured("NoURL"));
        // Base URLs are reported with a trailing slash added.
        Assert.Contains("Api: http://127.0.0.1:1/api/ [OAuth]", factory.GetConfigurationSummary());
        Assert.Contains("DeviceAuth: http://127.0.0.1:1/device/ [None]", factory.GetConfigurationSummary());
        // The auth settings take the secret and realm from the auth section and the debug flag
        // from the top level.
        Assert.Equal((true, "secret", "realm", true), (auth.IsConfigured, auth.AuthClientSecret, auth.RealmName, auth.IsDebugMode));

        auth.Clear();
        Assert.False(auth.IsConfigured);
        // Without its secret the auth configuration is left alone.
        config.AuthConfiguration.AuthClientSecret = null;
        app.Services.ConfigureFromAppEnvironmentConfiguration(config);
        Assert.False(auth.IsConfigured);

        // Beside a valid service, the entry without a URL was accepted; on its own it makes
        // applying throw.
        config.ServiceConfigurations = [new ServiceConfiguration { ServiceName = "NoURL" }];
        Assert.Throws<InvalidOperationException>(() => app.Services.ConfigureFromAppEnvironmentConfiguration(config));
    }

    [Fact]
    public async Task Startup_AppliesTheCachedConfiguration()
    {
        var app = StartWithDiscovery("http://127.0.0.1:1/");
        // Bare is deserialized with case-insensitive names and string enums to match its
        // camel-case JSON, then saved as the cache.
        await app.Get<IConfigurationService>().SaveAppEnvironmentConfiguration(JsonSerializer.Deserialize<AppEnvironmentConfiguration>(Bare,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } }));

        // Applying from the cache configures the Api client with the cached key.
        Assert.True(await app.Services.TryConfigureFromCachedConfiguration());
        Assert.Equal("key-1", app.Get<IRuntimeHttpClientFactory>().GetConfiguration(TestApp.Api).APIKey);
    }
}
