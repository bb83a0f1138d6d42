/*
 * Registers an HttpClient for the messaging host using values from the "MobileMessagingOptions"
 * configuration section.
 */
using TELTATRO.MobileInfrastructure.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.MobileInfrastructure.StartupExtensions
{
    internal static class MobileInfrastructureExtensions
    {
        /// <summary>
        /// Register the messaging host http client
        /// </summary>
        /// <param name="services"></param>
        /// <param name="configurationManager"></param>
        /// <returns></returns>
        public static IServiceCollection AddMobileMessaging(this IServiceCollection services, ConfigurationManager configurationManager)
        {
        // Read once at registration; the lambda below captures this object and applies it whenever
        // a client is created.
        var mobileMessagingConfiguration = configurationManager.GetSection("MobileMessagingOptions").Get<MobileMessagingOptions>();

        // Skipped when any HttpClient registration already exists, so an earlier registration
        // keeps its settings.
        if (services.All(x => x.ServiceType != typeof(HttpClient)))
        {
            // Register the HttpClient...
            services.AddHttpClient<HttpClient>(client =>
            {
                client.BaseAddress = new Uri(mobileMessagingConfiguration.APIBaseURL);
                client.Timeout = mobileMessagingConfiguration.HttpTimeout;
                
                client.DefaultRequestHeaders.Add("Accept", "application/json");

                // The X-API-Key header is added only when a key is configured; otherwise requests
                // carry just the Accept header.
                if (!string.IsNullOrEmpty(mobileMessagingConfiguration.APIKey))
                {
                    client.DefaultRequestHeaders.Add("X-API-Key", mobileMessagingConfiguration.APIKey);
                }
            });
        }


            return services;
        }
    }
}
