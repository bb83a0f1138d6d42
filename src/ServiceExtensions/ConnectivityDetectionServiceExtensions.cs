using TELTATRO.Common.Http;
using TELTATRO.Common.OtherExtensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using TELTATRO.MobileInfrastructure.Connectivity;
using Shiny;
using Microsoft.Maui.Networking;

namespace TELTATRO.MobileInfrastructure.ServiceExtensions
{
    public static class ConnectivityDetectionServiceExtensions
    {
        /// <summary>
        /// Registers all network status monitoring for use in MAUI apps with Shiny.
        /// Includes IConnectivity, NetworkStatusMonitor, NetworkStatusCheckOptions, and NetworkStatusCheckScheduler startup task.
        /// The scheduler automatically starts probing when the app starts.
        /// </summary>
        /// <param name="services">The service collection.</param>
        /// <param name="configureOptions">Optional configuration for NetworkStatusCheckOptions.</param>
        /// <returns>The service collection.</returns>
        public static IServiceCollection AddNetworkStatusMonitoring(
            this IServiceCollection services,
            Action<NetworkStatusCheckOptions>? configureOptions = null)
        {
            // Register IConnectivity
            services.TryAddSingleton<IConnectivity>(Microsoft.Maui.Networking.Connectivity.Current);

            // Register NetworkStatusMonitor as INetworkStatusMonitor
            services.TryAddSingleton<INetworkStatusMonitor, NetworkStatusMonitor>();

            // Register NetworkStatusCheckOptions with optional configuration
            services.AddSingleton<NetworkStatusCheckOptions>(sp =>
            {
                // The options are a mutable singleton. ConfigureConnectivityProbe changes the
                // probe URL on this same instance after startup.
                var options = new NetworkStatusCheckOptions
                {
                    // Placeholder defaults - must be configured via ConfigureConnectivityProbe()
                    ProbeThisURL = "https://placeholder.local/health",
                    OnlineProbeInterval = TimeSpan.FromMinutes(5),
                    OfflineBackoffInitial = TimeSpan.FromSeconds(10),
                    OfflineBackoffMax = TimeSpan.FromMinutes(10),
                    ProbeTimeout = TimeSpan.FromSeconds(15)
                };
                // configureOptions runs once, when the options are first resolved, and can
                // override any default.
                configureOptions?.Invoke(options);
                return options;
            });

            // Register NetworkStatusCheckScheduler as a Shiny startup task
            services.AddSingleton<IShinyStartupTask, NetworkStatusCheckScheduler>();

            // A named client with a plain handler, kept separate from the runtime-configured
            // clients.
            services.AddHttpClient("ConnectivityProbe")
                .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler());

            return services;
        }

        /// <summary>
        /// Configures the probe URL for network status monitoring.
        /// Must be called after app startup when environment configuration is available.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <param name="probeURL">The health probe endpoint URL.</param>
        public static void ConfigureConnectivityProbe(this IServiceProvider serviceProvider, string probeURL)
        {
            if (string.IsNullOrWhiteSpace(probeURL))
            {
                throw new ArgumentException("Probe URL cannot be null or empty", nameof(probeURL));
            }

            var options = serviceProvider.GetRequiredService<NetworkStatusCheckOptions>();
            // The trailing slash is stripped here, while ConfigureConnectivityProbeFromService
            // builds its URL with a slash before "health". The two setters use different URL
            // shapes.
            options.ProbeThisURL = probeURL.EnsureNoLastSlash();
        }

        public static void ConfigureConnectivityProbeFromService(this IServiceProvider serviceProvider, string clientName)
        {
            var runtimeHttpClientFactory = serviceProvider.GetRequiredService<IRuntimeHttpClientFactory>();
            var serviceConfig = runtimeHttpClientFactory.GetConfiguration(clientName);

            if (serviceConfig is null)
            {
                throw new InvalidOperationException($"Client '{clientName}' is not configured.");
            }

            var probeURL = $"{serviceConfig.ServiceAPIBaseURL!.EnsureLastSlash()}health";

            var options = serviceProvider.GetRequiredService<NetworkStatusCheckOptions>();
            options.ProbeThisURL = probeURL;
        }
    }
}
