// Stand-in for TELTATRO.Configuration.Core (the maker's library, served by no registry): the
// environment configuration that the discovery service returns and the request that asks for it.
using TELTATRO.Common.Configuration;

namespace TELTATRO.Configuration.Core
{
    public class AppEnvironmentConfiguration
    {
        public AppEnvironmentConfigurationIdentifier AppEnvironmentConfigurationIdentifier { get; set; }
        public AuthConfiguration AuthConfiguration { get; set; }
        public Configuration.BrandConfiguration BrandConfiguration { get; set; }
        public bool IsDebugMode { get; set; }
        public ServiceConfiguration[] ServiceConfigurations { get; set; }
    }

    public class AppEnvironmentConfigurationIdentifier
    {
        public string AppCode { get; set; }
        public string EnvironmentName { get; set; }
        public string TenantArea { get; set; }
        public string MinSupportedVersion { get; set; }
        public string MaxSupportedVersion { get; set; }
    }

    public class AuthConfiguration
    {
        public string Authority { get; set; }
        public string AuthClientID { get; set; }
        public string AuthClientSecret { get; set; }
        public string AuthScopes { get; set; }
        public string DeviceAuthAPIURL { get; set; }
        public string IdentityAPIURL { get; set; }
        public string ProviderHint { get; set; }
        public string TokenEndpoint { get; set; }
        public ProviderMetadata ProviderMetadata { get; set; }
    }

    public class ProviderMetadata
    {
        public string BaseURL { get; set; }
        public string RealmName { get; set; }
        public string OrganizationHint { get; set; }
    }

    public class EnvironmentDiscoveryRequest
    {
        public string EnvironmentName { get; set; }
        public string TenantCode { get; set; }
        public string AppCode { get; set; }
        public string AppVersion { get; set; }
        public string DeviceCode { get; set; }
    }
}

namespace TELTATRO.Configuration.Core.Configuration
{
    public class BrandConfiguration
    {
        public string LogoURL { get; set; }
    }
}
