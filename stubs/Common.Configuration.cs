// Stand-in for TELTATRO.Common.Configuration (the maker's library, served by no registry):
// the service settings that the runtime HTTP clients are configured from.
namespace TELTATRO.Common.Configuration;

public enum AuthenticationType
{
    None,
    SharedKey,
    OAuth,
    /// <summary>A second name of SharedKey: the key is sent as X-API-Key.</summary>
    ApiKey = SharedKey
}

public class ServiceConfiguration
{
    public string ServiceName { get; set; }
    public string ServiceAPIBaseURL { get; set; }
    public string APIKey { get; set; }
    public AuthenticationType AuthenticationType { get; set; }
}
