// Stand-in for TELTATRO.Common.Http (the maker's library, served by no registry):
// the contract that the library's RuntimeHttpClientFactory implements.
using TELTATRO.Common.Configuration;

namespace TELTATRO.Common.Http;

public interface IRuntimeHttpClientFactory
{
    void ConfigureClient(string clientName, string baseURL, AuthenticationType authenticationType, string apiKey = null);
    void ConfigureClients(IEnumerable<ServiceConfiguration> serviceConfigurations);
    HttpClient GetClient(string clientName);
    bool IsClientConfigured(string clientName);
    bool AreAllClientsConfigured(params string[] clientNames);
    IReadOnlyDictionary<string, string> GetConfiguredClients();
    ServiceConfiguration GetConfiguration(string clientName);
}
