/*
 * Sends a caller-built HTTP request with the bearer token stored under "access_token", and retries
 * once if the server answers 401. RunRequestWithTokenRefreshIfNeeded calls RunRequest. On a 401 it
 * asks the PIN authentication provider to refresh the token, and only when that returns true does
 * it run the same request again. RunRequestForAuthenticatedDevice adds one more step: a 401 that
 * is still there after this turns into an UnauthorizedAccessException. Every response is turned
 * into a RequestResult, which holds the status, the JSON body on success, or the raw body text on
 * failure.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using TELTATRO.Common.Http;
using TELTATRO.MobileInfrastructure.Core.Identity;
using Microsoft.Maui.Storage;

namespace TELTATRO.MobileInfrastructure.Identity;

internal class AccessTokenBasedRequestExecutor(
    ISecureStorage secureStorage,
    IPINAuthenticationProvider pinAuthenticationProvider,
    IRuntimeHttpClientFactory httpClientFactory)
{
    public async Task<RequestResult<TResult?>> RunRequestForAuthenticatedDevice<TResult>(
        Func<HttpClient, Task<HttpResponseMessage>> requestFunc, string authServiceHttpClientName)
    {
        var result = await RunRequestWithTokenRefreshIfNeeded<TResult>(requestFunc, authServiceHttpClientName);
        // Only a 401 throws here. Any other failure status, such as 500, is returned to the caller
        // as a RequestResult with IsSuccessStatusCode false.
        if (result.IsSuccessStatusCode == false && result.ResponseStatusCode == HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException(result.FailedStatusReason);

        return result;
    }

    public async Task<RequestResult<TResult?>> RunRequestWithTokenRefreshIfNeeded<TResult>(
        Func<HttpClient, Task<HttpResponseMessage>> requestFunc, string authServiceHttpClientName)
    {
        var result = await RunRequest<TResult>(requestFunc, authServiceHttpClientName);

        // A refresh is tried only on a 401. The retry calls RunRequest again, which reads
        // "access_token" from storage afresh, so it sends a new token only if the refresh has
        // written one there. There is at most one retry, and its result is returned whatever it
        // is.
        if (result.IsSuccessStatusCode == false && result.ResponseStatusCode == HttpStatusCode.Unauthorized)
            if (await pinAuthenticationProvider.RefreshToken(authServiceHttpClientName))
                result = await RunRequest<TResult>(requestFunc, authServiceHttpClientName);

        return result;
    }

    private async Task<RequestResult<TResult?>> RunRequest<TResult>(
        Func<HttpClient, Task<HttpResponseMessage>> requestFunc, string authServiceHttpClientName)
    {
        var accessToken = await secureStorage.GetAsync("access_token");
        // The client is disposed when this method ends, so requestFunc must finish all use of it
        // before its returned task completes.
        using var client = httpClientFactory.GetClient(authServiceHttpClientName);

        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        // The response is disposed after GetFromResponse has read its content, so the returned
        // RequestResult holds only copied values, not the response.
        using var response = await requestFunc(client);
        return await RequestResult<TResult?>.GetFromResponse(response);
    }

    public class RequestResult<TResult>
    {
        public TResult? Result { get; private set; }
        public HttpStatusCode ResponseStatusCode { get; private set; }
        public string FailedStatusReason { get; private set; }
        public bool IsSuccessStatusCode { get; private set; }

        /// <summary>
        /// The constructor is private, so GetFromResponse is the only way to build a result.
        /// </summary>
        private RequestResult()
        {
        }

        public static async Task<RequestResult<TResult?>> GetFromResponse(HttpResponseMessage response)
        {
            var result = new RequestResult<TResult?>
            {
                IsSuccessStatusCode = response.IsSuccessStatusCode,
                ResponseStatusCode = response.StatusCode,
                Result = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<TResult?>() : default
            };

            // FailedStatusReason is set only for failure responses. It stays null on success, and
            // also when reading the error body throws.
            if (!response.IsSuccessStatusCode) try { result.FailedStatusReason = await response.Content.ReadAsStringAsync(); } catch { /* Ignore read errors */ }

            return result;
        }
    }
}
