using TELTATRO.Common.Configuration;
using TELTATRO.Common.Http;
using TELTATRO.Common.Logging;
using TELTATRO.Common.OtherExtensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace TELTATRO.MobileInfrastructure.Configuration;

/// <summary>
/// Factory for creating and managing runtime HttpClient instances with dynamic base address configuration.
/// 
/// - Named HttpClients are registered at DI container setup time
/// - Configuration details are stored here (in memory only)
/// - BaseAddress is applied AFTER client creation (not at DI time)
/// - No redundant storage - uses existing IHttpClientFactory for pooling and handler management
/// 
/// Intended for transient/stateless services whose base URL must be determined dynamically at runtime.
/// Use normal DI constructor injection (HttpClient parameter) for standard cases.
/// </summary>
public class RuntimeHttpClientFactory : IRuntimeHttpClientFactory
{
    /// <summary>
    /// Holds per-name base addresses and API keys; the named clients themselves must already be
    /// registered through AddRuntimeHttpClientsForServices, or CreateClient returns an unconfigured
    /// client.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IErrorLogger _errorLogger;

    // Configuration storage: clientName -> ServiceConfiguration
    // Thread-safe concurrent dictionary for multi-threaded scenarios
    private readonly ConcurrentDictionary<string, ServiceConfiguration> _configurations;

    // Base address cache: clientName -> Uri (parsed once, reused for each CreateClient call)
    // This is more efficient than parsing the URL string every time GetClient is called
    private readonly ConcurrentDictionary<string, Uri> _baseAddressCache;

    // Track all registered named client names for discovery
    private readonly ConcurrentDictionary<string, string> _clientNames;

    /// <summary>
    /// Constructor receives IHttpClientFactory, IServiceProvider and IErrorLogger.
    /// The HttpClientFactory manages all pooling, handler lifecycle, and disposal.
    /// </summary>
    public RuntimeHttpClientFactory(IHttpClientFactory httpClientFactory, IServiceProvider serviceProvider, IErrorLogger errorLogger)
    {
        _httpClientFactory = httpClientFactory;
        _errorLogger = errorLogger;
        // All three maps ignore case, so "ApiClient" and "apiclient" refer to the same entry.
        _configurations = new ConcurrentDictionary<string, ServiceConfiguration>(StringComparer.OrdinalIgnoreCase);
        _baseAddressCache = new ConcurrentDictionary<string, Uri>(StringComparer.OrdinalIgnoreCase);
        _clientNames = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Configure a single HTTP client with a dynamic base address.
    /// </summary>
    /// <param name="clientName">Name used to identify this client (e.g., "ApiClient")</param>
    /// <param name="baseURL">The HTTP base address/URL for this client</param>
    /// <param name="authenticationType">The authentication type for this service</param>
    /// <param name="apiKey">The API key (required if authenticationType is ApiKey)</param>
    /// <exception cref="System.ArgumentException">Thrown when clientName or baseURL is null or empty</exception>
    public void ConfigureClient(string clientName, string baseURL, AuthenticationType authenticationType, string apiKey = null)
    {
        // Validate inputs
        if (string.IsNullOrWhiteSpace(clientName))
        {
            throw new ArgumentException("Client name cannot be null or empty", nameof(clientName));
        }

        if (string.IsNullOrWhiteSpace(baseURL))
        {
            throw new ArgumentException("Base URL cannot be null or empty", nameof(baseURL));
        }

        // Validate API key presence if authentication type is ApiKey
        if (authenticationType == AuthenticationType.ApiKey && string.IsNullOrWhiteSpace(apiKey))
        {
            throw new ArgumentException("API key is required when authentication type is ApiKey", nameof(apiKey));
        }

        // Ensure base URL has trailing slash for proper URI combination
        var normalizedURL = baseURL.EnsureLastSlash();

        // Store runtime configuration (but don't set BaseAddress)
        var serviceConfig = new ServiceConfiguration
        {
            ServiceName = clientName,
            ServiceAPIBaseURL = normalizedURL,
            APIKey = apiKey,
            AuthenticationType = authenticationType
        };

        // Reconfiguring a name overwrites the previous entry. Clients already handed out keep
        // their old BaseAddress.
        _configurations[clientName] = serviceConfig;

        // OPTIMIZATION: Pre-compute and cache the Uri
        // This avoids parsing the URL string again inside CreateClient()
        _baseAddressCache[clientName] = new Uri(normalizedURL);

        // Track this client name for discovery
        EnsureNamedClientRegistered(clientName);
    }

    /// <summary>
    /// Configure multiple clients from service configurations.
    /// This is the primary method for bootstrap configuration from a list of services.
    /// </summary>
    /// <param name="serviceConfigurations">Collection of service configurations to apply</param>
    /// <exception cref="System.ArgumentNullException">Thrown if serviceConfigurations is null</exception>
    public void ConfigureClients(IEnumerable<ServiceConfiguration> serviceConfigurations)
    {
        if (serviceConfigurations == null)
        {
            throw new ArgumentNullException(nameof(serviceConfigurations));
        }

        // Iterate through each service configuration and register it
        foreach (var config in serviceConfigurations)
        {
            // Skip invalid configurations
            if (string.IsNullOrWhiteSpace(config.ServiceName))
            {
                // Invalid entries are skipped with a warning, but an exception from
                // ConfigureClient stops the loop and leaves earlier entries applied.
                _errorLogger.AddWarningToErrorLog("Skipping service configuration with empty ServiceName", LogMetaData.None);
                continue;
            }

            if (string.IsNullOrWhiteSpace(config.ServiceAPIBaseURL))
            {
                _errorLogger.AddWarningToErrorLog($"Skipping service '{config.ServiceName}' with empty ServiceAPIBaseURL", LogMetaData.None);
                continue;
            }

            // Configure this client using the service configuration
            ConfigureClient(config.ServiceName, config.ServiceAPIBaseURL, config.AuthenticationType, config.APIKey);
        }

        // The count includes skipped entries and enumerates the sequence a second time.
        _errorLogger.AddToSystemLog($"Configured {serviceConfigurations.Count()} HTTP clients from service configurations", LogMetaData.None);
    }

    /// <summary>
    /// Get a configured HttpClient instance ready to use.
    /// 
    /// This method calls IHttpClientFactory.CreateClient(), then sets the pre-cached BaseAddress.
    /// </summary>
    /// <param name="clientName">Name of the configured client to retrieve</param>
    /// <returns>HttpClient instance ready to use</returns>
    /// <exception cref="System.ArgumentException">Thrown when clientName is null or empty</exception>
    /// <exception cref="System.InvalidOperationException">Thrown when client has not been configured</exception>
    public HttpClient GetClient(string clientName)
    {
        if (string.IsNullOrWhiteSpace(clientName))
        {
            throw new ArgumentException("Client name cannot be null or empty", nameof(clientName));
        }

        // Fast lookup: directly query the cached Uri
        if (!_baseAddressCache.TryGetValue(clientName, out var cachedURI))
        {
            throw new InvalidOperationException($"HttpClient '{clientName}' not configured. Call ConfigureClient() or ConfigureClients() first.");
        }

        // Create client from the factory
        var httpClient = _httpClientFactory.CreateClient(clientName);

        // Apply base address: sets the URI to the pre-cached instance (no parsing!)
        httpClient.BaseAddress = cachedURI;

        return httpClient;
    }

    /// <summary>
    /// Check if a client has been configured with a specific name.
    /// </summary>
    /// <param name="clientName">Name of the client to check</param>
    /// <returns>True if the client is configured; false otherwise</returns>
    public bool IsClientConfigured(string clientName)
    {
        return !string.IsNullOrWhiteSpace(clientName)
            && _configurations.ContainsKey(clientName);
    }

    /// <summary>
    /// Check if ALL specified clients are configured.
    /// </summary>
    /// <param name="clientNames">Names of clients to check</param>
    /// <returns>True if ALL clients are configured; false otherwise</returns>
    public bool AreAllClientsConfigured(params string[] clientNames)
    {
        if (clientNames == null || clientNames.Length == 0)
        {
            return false;
        }

        // Returns false for an empty list rather than the vacuous true.
        return clientNames.All(IsClientConfigured);
    }

    /// <summary>
    /// Get all configured client names and their current base addresses.
    /// Useful for debugging and logging purposes.
    /// </summary>
    /// <returns>Dictionary of client names to base addresses</returns>
    public IReadOnlyDictionary<string, string> GetConfiguredClients()
    {
        // The result is a snapshot; later ConfigureClient calls don't change it.
        return _configurations.ToDictionary(
            kvp => kvp.Key,
            kvp => kvp.Value.ServiceAPIBaseURL);
    }

    /// <summary>
    /// Get a specific client's configuration including API key.
    /// </summary>
    /// <param name="clientName">Name of the client to get configuration for</param>
    /// <returns>ServiceConfiguration if found, otherwise null</returns>
    public ServiceConfiguration GetConfiguration(string clientName)
    {
        if (string.IsNullOrWhiteSpace(clientName))
        {
            return null;
        }

        _configurations.TryGetValue(clientName, out var config);
        return config;
    }

    /// <summary>
    /// Ensures the client name is tracked as a configured client.
    /// 
    /// Note: The named HTTP client and its authentication handlers are registered
    /// in the service provider setup (services.AddRuntimeHttpClientsForServices).
    /// This method simply tracks the client name for discovery.
    /// </summary>
    private void EnsureNamedClientRegistered(string clientName)
    {
        // Track the client name for discovery and logging
        _clientNames.TryAdd(clientName, clientName);
    }
}
