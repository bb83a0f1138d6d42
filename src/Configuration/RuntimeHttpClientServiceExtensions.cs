using Microsoft.Extensions.DependencyInjection;
using TELTATRO.MobileInfrastructure.Auth;
using TELTATRO.MobileInfrastructure.Core.Identity;
using TELTATRO.IdentityClient.Basic.Configuration;
using TELTATRO.IdentityClient.Basic.AccessToken.Providers;
using TELTATRO.Common.Http;

namespace TELTATRO.MobileInfrastructure.Configuration;

public static class RuntimeHttpClientServiceExtensions
{
    /// <summary>
    /// Configures all services needed for runtime HTTP client configuration.
    /// This method registers:
    /// 1. The RuntimeHttpClientFactory as a singleton (provides access to named clients)
    /// 2. The mobile basic auth configuration singleton (IBasicAuthConfiguration alias included)
    /// 3. The basic access token provider factory singleton
    /// 4. The logging delegating handler (transient)
    ///
    /// The mobile auth configuration instance is intentionally shared across both registrations so
    /// startup credential updates applied through configure calls are available to client resolution.
    /// </summary>
    public static IServiceCollection AddRuntimeHttpClientsForServices(this IServiceCollection services, params string[] expectedServiceNames)
    {
        // Register the runtime factory as singleton (so it is created only once during DI setup)
        services.AddSingleton<IRuntimeHttpClientFactory, RuntimeHttpClientFactory>();

        // Register mobile-specific Basic Auth configuration
        var mobileAuthConfig = new MobileBasicAuthConfiguration();

        // Register one shared config instance for both auth abstractions to prevent drift.
        services.AddSingleton(mobileAuthConfig);
        services.AddSingleton<IBasicAuthConfiguration>(mobileAuthConfig);

        // Register Basic Access Token Provider Factory as singleton
        services.AddSingleton<IAccessTokenProviderFactory, BasicAccessTokenProviderFactory>();

        // Register the logging delegating handler as transient (per-client instance)
        services.AddTransient<LoggingDelegatingHandler>();

        // Register HttpClient instances for expected service names dynamically.
        // This ensures IHttpClientFactory can create client instances for 
        // services known at startup time.
        if (expectedServiceNames != null && expectedServiceNames.Length > 0)
        {
            foreach (var serviceName in expectedServiceNames)
            {
                RegisterNamedClientWithDynamicAuth(services, serviceName);
            }
        }

        return services;
    }

    /// <summary>
    /// Registers an HTTP client with a logging handler and a dynamic authentication handler.
    /// </summary>
    private static void RegisterNamedClientWithDynamicAuth(IServiceCollection services, string clientName)
    {
        // Handlers run in the order added, so logging wraps the auth handler and sees each request
        // after the auth handler has processed it.
        services.AddHttpClient(clientName)
            .AddHttpMessageHandler<LoggingDelegatingHandler>()
            .AddHttpMessageHandler((serviceProvider) => CreateDynamicAuthHandler(serviceProvider, clientName));
    }

    /// <summary>
    /// Factory method that creates the dynamic authentication handler for the named client.
    /// </summary>
    private static DelegatingHandler CreateDynamicAuthHandler(IServiceProvider serviceProvider, string clientName)
    {
        // Resolved each time the handler pipeline is built; the factory is a singleton, so every
        // handler shares the same configuration.
        var httpClientFactory = serviceProvider.GetRequiredService<IRuntimeHttpClientFactory>();
        var errorLogger = serviceProvider.GetRequiredService<TELTATRO.Common.Logging.IErrorLogger>();
        
        return new DynamicAuthDelegatingHandler(
            httpClientFactory,
            clientName,
            serviceProvider,
            errorLogger);
    }
}
