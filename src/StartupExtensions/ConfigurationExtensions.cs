using TELTATRO.Common.Configuration;
using TELTATRO.Common.Http;
using TELTATRO.Configuration.Core;
using TELTATRO.MobileInfrastructure.Configuration;
using TELTATRO.MobileInfrastructure.Core.Identity;
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.MobileInfrastructure.StartupExtensions
{
    /// <summary>
    /// Extension methods for configuring HTTP clients from AppEnvironmentConfiguration at startup.
    /// </summary>
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// Checks if cached configuration exists and applies it if available.
        /// Useful for app startup where you want to use previously received configuration.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <returns>True if cached config was found and applied; false if not cached or error occurred.</returns>
        public static async Task<bool> TryConfigureFromCachedConfiguration(this IServiceProvider serviceProvider)
        {
            try
            {
                var configService = serviceProvider.GetRequiredService<IConfigurationService>();
                // Any exception here, including a missing IConfigurationService or a configuration
                // with no valid services, is swallowed and reported as false.
                var cachedConfig = await configService.GetCachedAppEnvironmentConfiguration();

                if (cachedConfig is not null)
                {
                    serviceProvider.ConfigureFromAppEnvironmentConfiguration(
                        cachedConfig, 
                        deviceAuthClientName: null);
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                // Silently ignore - cached config is optional at startup
                return false;
            }
        }

        /// <summary>
        /// Configures the runtime HTTP client factory and authentication from bootstrap response.
        /// Single method that handles all client setup from a single source of truth.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <param name="config">The app environment configuration.</param>
        /// <param name="deviceAuthClientName">Optional name for device auth client (e.g., "DeviceAuth").</param>
        public static void ConfigureFromAppEnvironmentConfiguration(
            this IServiceProvider serviceProvider,
            AppEnvironmentConfiguration config,
            string? deviceAuthClientName = null)
        {
            if (config is null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            // Configure HTTP clients from service configurations
            var runtimeHttpClientFactory = serviceProvider.GetRequiredService<IRuntimeHttpClientFactory>();
            runtimeHttpClientFactory.ConfigureRuntimeHttpClientsFromAppEnvironmentConfiguration(config, deviceAuthClientName);

            // Configure authentication from AuthConfiguration
            ConfigureAuthenticationFromBootstrap(serviceProvider, config);
        }
        /// <summary>
        /// Configures the runtime HTTP client factory from an AppEnvironmentConfiguration.
        /// Reads service configurations from the environment and configures all discovered HTTP clients.
        /// </summary>
        /// <param name="runtimeHttpClientFactory">The factory to configure.</param>
        /// <param name="config">The app environment configuration (typically from bootstrap endpoint).</param>
        /// <param name="deviceAuthClientName">Optional client name for device authentication (e.g., "DeviceAuth").</param>
        public static void ConfigureRuntimeHttpClientsFromAppEnvironmentConfiguration(
            this IRuntimeHttpClientFactory runtimeHttpClientFactory,
            AppEnvironmentConfiguration config,
            string? deviceAuthClientName = null)
        {
            if (config is null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            var clientConfigurations = new List<ServiceConfiguration>();

            // Add all service configurations from the environment
            if (config.ServiceConfigurations is not null && config.ServiceConfigurations.Length > 0)
            {
                foreach (var serviceConfig in config.ServiceConfigurations)
                {
                    // Entries missing a name or base URL are dropped silently. Only an empty
                    // result is treated as an error.
                    if (!string.IsNullOrWhiteSpace(serviceConfig.ServiceName) &&
                        !string.IsNullOrWhiteSpace(serviceConfig.ServiceAPIBaseURL))
                    {
                        clientConfigurations.Add(serviceConfig);
                    }
                }
            }

            // Validate we have at least some configurations
            if (clientConfigurations.Count == 0)
            {
                throw new InvalidOperationException(
                    "No valid HTTP client configurations found in AppEnvironmentConfiguration. " +
                    "Check that ServiceConfigurations array is populated in bootstrap response.");
            }

            // Configure all discovered clients at once
            runtimeHttpClientFactory.ConfigureClients(clientConfigurations);

            // Optionally configure the device auth client separately
            if (deviceAuthClientName is not null)
            {
                ConfigureDeviceAuthClient(runtimeHttpClientFactory, config, deviceAuthClientName);
            }
        }

        /// <summary>
        /// Configures the device authentication client from AuthConfiguration.
        /// </summary>
        /// <param name="runtimeHttpClientFactory">The factory to configure.</param>
        /// <param name="config">The app environment configuration.</param>
        /// <param name="deviceAuthClientName">The name to use for the device auth client.</param>
        private static void ConfigureDeviceAuthClient(
            IRuntimeHttpClientFactory runtimeHttpClientFactory,
            AppEnvironmentConfiguration config,
            string deviceAuthClientName)
        {
            // The null check is redundant with IsNullOrWhiteSpace but keeps the null-state
            // analysis satisfied for the use below.
            if (config.AuthConfiguration?.DeviceAuthAPIURL is null ||
                string.IsNullOrWhiteSpace(config.AuthConfiguration.DeviceAuthAPIURL))
            {
                return;
            }

            runtimeHttpClientFactory.ConfigureClient(
                clientName: deviceAuthClientName,
                baseURL: config.AuthConfiguration.DeviceAuthAPIURL,
                authenticationType: AuthenticationType.None);
        }

        /// <summary>
        /// Configures the mobile authentication client from AuthConfiguration.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <param name="config">The app environment configuration.</param>
        private static void ConfigureAuthenticationFromBootstrap(
            IServiceProvider serviceProvider,
            AppEnvironmentConfiguration config)
        {
            // Get the AuthConfiguration from the bootstrap/app environment
            var authConfig = config.AuthConfiguration;

            if (authConfig is null)
            {
                return; // No authentication configuration available - optional
            }

            // With a client ID and authority but no secret, configuration is skipped entirely.
            // Basic auth setup only proceeds when a secret is present or the ID or authority is
            // missing.
            if (!string.IsNullOrEmpty(authConfig.AuthClientID) && !string.IsNullOrEmpty(authConfig.Authority) && string.IsNullOrEmpty(authConfig.AuthClientSecret))
            {
                return;
            }

            // Optional service. Apps that don't register it get no mobile auth configuration.
            MobileBasicAuthConfiguration? configuredAuth =
                serviceProvider.GetService<MobileBasicAuthConfiguration>();

            if (configuredAuth is null)
            {
                return; // No mobile auth client registered to configure
            }

            try
            {
                configuredAuth.ConfigureFromBootstrap(  
                    authConfig.Authority,
                    authConfig.AuthClientID,
                    authConfig.AuthClientSecret,
                    authConfig.IdentityAPIURL,
                    config.IsDebugMode,
                    authConfig.ProviderHint,
                    authConfig.TokenEndpoint,
                    authConfig.ProviderMetadata?.BaseURL,
                    authConfig.ProviderMetadata?.RealmName,
                    authConfig.ProviderMetadata?.OrganizationHint,
                    authConfig.AuthScopes);
            }
            catch (Exception)
            {
                // Silently ignore authentication configuration errors at this stage
                // The application can still function if auth config fails
            }
        }

        /// <summary>
        /// Validates that all configured HTTP clients exist in the client factory.
        /// Useful for verifying bootstrap configuration was applied correctly.
        /// </summary>
        /// <param name="factory">The client factory.</param>
        /// <param name="requiredClientNames">The client names that must be configured.</param>
        /// <returns>True if all required clients exist; false if any are missing.</returns>
        public static bool ValidateRequiredClientsConfigured(
            this IRuntimeHttpClientFactory factory,
            params string[] requiredClientNames)
        {
            if (requiredClientNames is null || requiredClientNames.Length == 0)
            {
                // An empty or null list counts as valid.
                return true;
            }

            var missingClients = requiredClientNames.Where(name => !factory.IsClientConfigured(name)).ToList();
            return missingClients.Count == 0;
        }

        /// <summary>
        /// Gets a formatted summary of all configured HTTP clients for debugging/logging.
        /// </summary>
        /// <param name="factory">The client factory.</param>
        /// <returns>A formatted string showing all configured clients and their URLs.</returns>
        public static string GetConfigurationSummary(this IRuntimeHttpClientFactory factory)
        {
            var clients = factory.GetConfiguredClients();
            if (!clients.Any())
            {
                return "No HTTP clients configured";
            }

            var summary = $"Configured HTTP clients ({clients.Count}):\n";
            foreach (var client in clients)
            {
                var config = factory.GetConfiguration(client.Key);
                var authType = config?.AuthenticationType.ToString() ?? "Unknown";
                // Each line shows the client name, its base URL, and its authentication type, or
                // "Unknown" when no configuration is found.
                summary += $"  • {client.Key}: {client.Value} [{authType}]\n";
            }

            return summary;
        }
    }
}
