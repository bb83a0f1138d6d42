namespace TELTATRO.MobileInfrastructure.Configuration;

/// <summary>
/// Options for the configuration discovery client; none of these values are validated here.
/// </summary>
public class ConfigurationClientConfiguration
{
    /// <summary>
    /// Base URL for the configuration service's discover endpoint (e.g., "https://host/api/v{version}/application-environments/discover/").
    /// This is passed explicitly from the app startup code (read from appsettings.json) and used by ConfigurationService.
    /// </summary>
    public string BootstrapEndpoint { get; set; }

    /// <summary>
    /// Default is true.
    /// Only set to false if you explicitly want to disable the use of dynamic styles from the network.
    /// </summary>
    public bool ShouldUseDynamicStyles { get; set; } = true;
}
