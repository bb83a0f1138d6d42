using TELTATRO.IdentityClient.Basic.Configuration;

namespace TELTATRO.MobileInfrastructure.Core.Identity;

/// <summary>
/// Holds the identity provider settings. IsConfigured becomes true only after
/// ConfigureFromBootstrap succeeds, and Clear sets it back to false.
/// </summary>
public class MobileBasicAuthConfiguration : IBasicAuthConfiguration
{
	/// <summary>
	/// Determines whether the basic auth configuration has been set with values from bootstrapping.
	/// </summary>
	/// <returns>True if ConfigureFromBootstrap has been called; otherwise, false.</returns>
	private bool _isConfigured = false;

	/// <summary>
	/// Gets a flag indicating whether web calls to Identity management (like .../admin) 
	/// are verbose about error messages or not.
	/// </summary>
	public bool IsDebugMode { get; set; } = default;
	public string? ProviderHint { get; set; }
	public string? TokenEndpoint { get; set; }
	public string? ProviderBaseURL { get; set; }
	public string? RealmName { get; set; }
	public string? OrganizationHint { get; set; }
	public string? AuthScopes { get; set; }
	
	/// <summary>
	/// Determines whether the basic auth configuration has been set with values from bootstrapping.
	/// </summary>
	/// <value>True if ConfigureFromBootstrap has been called; otherwise, false.</value>
	public bool IsConfigured => _isConfigured;

	/// <summary>
	/// Gets the OpenId Connect (OIDC) ClientID for use by a maui mobile client 
	/// to authenticate itself to Duende Identity server.
	/// </summary>
	public string AuthClientID { get; set; } = string.Empty;

	/// <summary>
	/// Gets the OpenId Connect (OIDC) ClientSecret for use by a maui mobile client 
	/// to authenticate itself to Duende Identity server.
	/// </summary>
	public string AuthClientSecret { get; set; } = string.Empty;

	/// <summary>
	/// Gets the URL of the authority/issuer root, like "https://host.example/identity"
	/// </summary>
	public string Authority { get; set; } = string.Empty;

	/// <summary>
	/// Gets the Identity API URL.  
	/// Notice that this can be LEFT BLANK if you don't need the Identity API.
	/// But you will need to enable it (in DuendeIdentityServer,
	/// update Startup.cs and set the environment variable 
	/// UseDuendeIdentityAPIController=true to allow users to be managed.  
	/// This implicitly enables IdentityAPIController which uses your authenticated
	/// session to manage users.
	/// </summary>
	public string IdentityApiUrl { get; set; } = string.Empty;

	/// <summary>
	/// Gets the ClientID for the Admin client.  This is used to call the Identity
	/// API if you've enabled that option for your DuendeIdentityServer.
	/// </summary>
	public string AdminClientID { get; set; } = string.Empty;

	/// <summary>
	/// Gets the ClientSecret for the Admin client.  This is used to call the Identity
	/// API if you've enabled that option for your DuendeIdentityServer.
	/// </summary>
	public string AdminClientSecret { get; set; } = string.Empty;

	/// <summary>
	/// Configures the basic authentication settings from bootstrapping credentials.
	/// </summary>
	/// <param name="authority">The URL of the management API, e.g. <c>https://host.example/identity</c></param>
	/// <param name="authClientID">The ClientID for the management API client.</param>
	/// <param name="authClientSecret">The ClientSecret for the management API client.</param>
	/// <param name="identityAPIURL">The Identity API URL, e.g. <c>https://host.example/identity/api</c>. Can be null or empty.</param>
    public void ConfigureFromBootstrap(
        string authority,
        string authClientID,
        string authClientSecret,
        string identityAPIURL = null,
        bool isDebugMode = false,
        string providerHint = null,
        string tokenEndpoint = null,
        string providerBaseURL = null,
        string realmName = null,
        string organizationHint = null,
        string authScopes = null)
    {
        // Authority and client id are required. If either is missing, an exception is thrown
        // before anything is assigned, so an earlier configuration stays intact.
        if (string.IsNullOrWhiteSpace(authority))
        {
            throw new ArgumentException("Authority cannot be null or empty", nameof(authority));
        }

        if (string.IsNullOrWhiteSpace(authClientID))
        {
            throw new ArgumentException("AuthClientID cannot be null or empty", nameof(authClientID));
        }
        
        Authority = authority;
        AuthClientID = authClientID;
        // A null secret or API URL is stored as "". The optional hint and endpoint values stay
        // null.
        AuthClientSecret = authClientSecret ?? string.Empty;
        IdentityApiUrl = identityAPIURL ?? string.Empty;
        IsDebugMode = isDebugMode;
        ProviderHint = providerHint;
        TokenEndpoint = tokenEndpoint;
        ProviderBaseURL = providerBaseURL;
        RealmName = realmName;
        OrganizationHint = organizationHint;
        AuthScopes = authScopes;
        // The flag is set last, after every value has been assigned.
        _isConfigured = true;
    }

	/// <summary>
	/// Clears the basic auth configuration.
	/// </summary>
	public void Clear()
	{
		Authority = string.Empty;
		AuthClientID = string.Empty;
		AuthClientSecret = string.Empty;
		IdentityApiUrl = string.Empty;
		AdminClientID = string.Empty;
		AdminClientSecret = string.Empty;
		IsDebugMode = false;
		ProviderHint = null;
		TokenEndpoint = null;
		ProviderBaseURL = null;
		RealmName = null;
		OrganizationHint = null;
		AuthScopes = null;
		_isConfigured = false;
	}
}
