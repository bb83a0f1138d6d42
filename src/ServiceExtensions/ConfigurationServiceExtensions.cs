/*
 * Registers the bootstrap configuration client: it binds options from the
 * "ConfigurationClientConfiguration" section and exposes them as a scoped object. It also adds a
 * typed HttpClient for IConfigurationService whose base address comes from those options.
 */
using TELTATRO.Common.OtherExtensions;
using TELTATRO.MobileInfrastructure.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Maui.Hosting;

namespace TELTATRO.MobileInfrastructure.ServiceExtensions;

public static class ConfigurationServiceExtensions
{
    public static IHttpClientBuilder AddConfigurationService(this MauiAppBuilder builder)
    {
        builder.Services.AddOptions<ConfigurationClientConfiguration>()
            .BindConfiguration("ConfigurationClientConfiguration");
        
        // Resolved through IOptionsSnapshot, so each scope sees the configuration values current
        // when the scope was created.
        builder.Services.AddScoped<ConfigurationClientConfiguration>(
            sp => sp.GetRequiredService<IOptionsSnapshot<ConfigurationClientConfiguration>>().Value);

		return builder.Services
			.AddHttpClient<IConfigurationService, ConfigurationService>(SetConfigurationAPIHttpClientDefaults);
    }

    /// <summary>
    /// The callback receives the root provider, and a scope is created here because
    /// IOptionsSnapshot is scoped.
    /// </summary>
    private static void SetConfigurationAPIHttpClientDefaults(IServiceProvider serviceProvider, HttpClient httpClient)
    {
        using var serviceScope = serviceProvider.CreateScope();
        var services = serviceScope.ServiceProvider;
        var appClientConfiguration = services.GetRequiredService<IOptionsSnapshot<ConfigurationClientConfiguration>>();

        if (string.IsNullOrEmpty(appClientConfiguration.Value.BootstrapEndpoint))
        {
            // Thrown whenever a client is created, not at registration.
            throw new Exception("BootstrapEndpoint not found in ConfigurationClientConfiguration");
        }

        // A trailing slash makes relative request paths append to the endpoint instead of
        // replacing its last segment.
        httpClient.BaseAddress = appClientConfiguration.Value.BootstrapEndpoint.EnsureLastSlash().ToAbsoluteUri();
        httpClient.MaxResponseContentBufferSize = Int32.MaxValue;
        httpClient.Timeout = TimeSpan.FromMinutes(1);
    }
}
