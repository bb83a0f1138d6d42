// Stand-in for TELTATRO.IdentityClient.Basic (the maker's library, served by no registry): the
// identity settings contract and a client-credentials access token provider that asks the
// identity server's token endpoint for a token over HTTP.
using System.Text.Json;
using TELTATRO.IdentityClient.Basic.Configuration;

namespace TELTATRO.IdentityClient.Basic.Configuration
{
    public interface IBasicAuthConfiguration
    {
        string Authority { get; }
        string AuthClientID { get; }
        string AuthClientSecret { get; }
        string? TokenEndpoint { get; }
        string? AuthScopes { get; }
    }
}

namespace TELTATRO.IdentityClient.Basic.AccessToken.Providers
{
    public enum AccessTokenProviderTypes
    {
        ClientCredential
    }

    public interface IAccessTokenProvider
    {
        /// <summary>Requests a token; scopes replace the configured ones when given.</summary>
        Task<string> GetTokenAsync(string? scopes, CancellationToken cancellationToken = default);
    }

    public interface IAccessTokenProviderFactory
    {
        IAccessTokenProvider CreateAccessTokenProvider(AccessTokenProviderTypes providerType);
    }

    public class BasicAccessTokenProviderFactory(IBasicAuthConfiguration configuration) : IAccessTokenProviderFactory
    {
        private static readonly HttpClient TokenHttpClient = new();

        public IAccessTokenProvider CreateAccessTokenProvider(AccessTokenProviderTypes providerType)
            => new ClientCredentialAccessTokenProvider(configuration, TokenHttpClient);
    }

    internal class ClientCredentialAccessTokenProvider(IBasicAuthConfiguration configuration, HttpClient httpClient) : IAccessTokenProvider
    {
        public async Task<string> GetTokenAsync(string? scopes, CancellationToken cancellationToken = default)
        {
            var tokenEndpoint = string.IsNullOrWhiteSpace(configuration.TokenEndpoint)
                ? configuration.Authority.TrimEnd('/') + "/connect/token"
                : configuration.TokenEndpoint;

            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = configuration.AuthClientID,
                ["client_secret"] = configuration.AuthClientSecret
            };
            var scope = scopes ?? configuration.AuthScopes;
            if (!string.IsNullOrWhiteSpace(scope))
                form["scope"] = scope;

            using var response = await httpClient.PostAsync(tokenEndpoint, new FormUrlEncodedContent(form), cancellationToken);
            response.EnsureSuccessStatusCode();

            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            return document.RootElement.TryGetProperty("access_token", out var token) ? token.GetString() : null;
        }
    }
}
