/*
 * Applies authentication per request rather than when the HttpClient is built, because each send
 * looks up the named client's current configuration from the runtime factory. With no
 * configuration yet, it logs a warning and sends the request unauthenticated. SharedKey adds an
 * X-API-Key header when the key is not blank. OAuth gets a client-credentials token through
 * services resolved from the container and sets a Bearer Authorization header. Any other
 * authentication type adds no header, and auth failures are logged without blocking the request.
 */
using TELTATRO.Common.Configuration;
using TELTATRO.Common.Http;
using TELTATRO.Common.Logging;
using TELTATRO.IdentityClient.Basic.AccessToken.Providers;
using TELTATRO.MobileInfrastructure.Core.Identity;
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.MobileInfrastructure.Auth;

/// <summary>
/// HTTP message handler that resolves authentication at REQUEST time
/// rather than at HttpClient construction time.
/// Reads IRuntimeHttpClientFactory for current auth config and applies the appropriate header.
/// </summary>
internal class DynamicAuthDelegatingHandler : DelegatingHandler
{
    private readonly IRuntimeHttpClientFactory _factory;
    private readonly string _clientName;
    private readonly IServiceProvider _serviceProvider;
    private readonly IErrorLogger _errorLogger;

    public DynamicAuthDelegatingHandler(
        IRuntimeHttpClientFactory factory,
        string clientName,
        IServiceProvider serviceProvider,
        IErrorLogger errorLogger)
    {
        _factory = factory;
        _clientName = clientName;
        _serviceProvider = serviceProvider;
        _errorLogger = errorLogger;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Read on every send, so configuration applied after the client was created takes effect
        // on the next request.
        var config = _factory.GetConfiguration(_clientName);
        if (config == null)
        {
            // Configuration not yet applied.
            // Allow the request through unauthenticated.
            _errorLogger.AddWarningToErrorLog(
                $"HTTP client '{_clientName}' not yet configured - request proceeding without authentication",
                LogMetaData.None);
            return await base.SendAsync(request, cancellationToken);
        }

        switch (config.AuthenticationType)
        {
            case AuthenticationType.SharedKey:
                if (!string.IsNullOrWhiteSpace(config.APIKey))
                {
                    request.Headers.TryAddWithoutValidation("X-API-Key", config.APIKey);
                }
                break;

            case AuthenticationType.OAuth:
                // GetService returns null when this configuration type is not registered, and that
                // case is treated the same as an unconfigured setup.
                var mobileBasicAuthConfig = _serviceProvider.GetService<MobileBasicAuthConfiguration>();
                if (mobileBasicAuthConfig == null || !mobileBasicAuthConfig.IsConfigured)
                {
                    _errorLogger.AddWarningToErrorLog(
                        $"OAuth authentication not configured for '{_clientName}' - ensure bootstrap AuthConfiguration is populated",
                        LogMetaData.None);
                    break;
                }

                try
                {
                    // GetRequiredService throws if the factory is not registered, and the catch
                    // below turns that into a logged error.
                    var providerFactory = _serviceProvider.GetRequiredService<IAccessTokenProviderFactory>();
                    var tokenProvider = providerFactory.CreateAccessTokenProvider(AccessTokenProviderTypes.ClientCredential);
                    var accessToken = await tokenProvider.GetTokenAsync(null, cancellationToken);

                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        request.Headers.Authorization =
                            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                    }
                    else
                    {
                        _errorLogger.AddWarningToErrorLog(
                            $"Failed to acquire client credentials token for '{_clientName}'",
                            LogMetaData.None);
                    }
                }
                catch (Exception ex)
                {
                    // Swallowed so that token trouble still lets the request go out, just without
                    // an Authorization header.
                    _errorLogger.AddToErrorLog(ex, $"Error acquiring client credentials token for '{_clientName}'", LogMetaData.None);
                }
                break;
        }

        // Every path reaches this send, whatever the authentication outcome.
        return await base.SendAsync(request, cancellationToken);
    }
}
