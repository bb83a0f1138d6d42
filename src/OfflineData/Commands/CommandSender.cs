using TELTATRO.Common.Http;
using TELTATRO.MobileInfrastructure.OfflineData.Commands;
using Polly;
using System.Net;

namespace TELTATRO.MobileInfrastructure.OfflineData.Commands;

/// <summary>
/// Interface for complex send operations, supporting post body CRUD commands.
/// Mainly done this way to make it easier for client code to extend it with its own mechanisms.
/// Client code can provide replacement <see cref="ICommandSender"/> implementations that leverage
/// additional details in <see cref="GenericHttpWorkItem"/>, etc.
/// </summary>
public interface ICommandSender
{
    /// <summary>
    /// Sends a command HTTP Post request. 
    /// NOTE: Generally, if your command is an HTTP POST of a model where the pattern of use is determined by what is in the request body, 
    /// then you should only need one ICommandSender implementation overall as far as data commands go. Using the same client code you 
    /// already use to send to the server, to do the same through the relevant singleton service, just requires the body to be given to 
    /// this ICommandSender in serializable format, of course you want to do this based on your app's deeper knowledge of where and how
    /// its going to need to send on it's next online time.
    /// </summary>
    /// <param name="httpClientName">The name of the HTTP client to use.</param>
    /// <param name="endpoint">The API endpoint to send the request to.</param>
    /// <param name="bodyJson">The command object to send in the request body (will be serialized as JSON).</param>
    /// <param name="ct">Cancellation token for coordinating what happens with everything when the app is closing, etc.</param>
    /// <returns></returns>
    Task<SendResult> Send(string httpClientName, string endpoint, string bodyJson, CancellationToken ct);
}

/// <summary>
/// The ICommandSender implementation provides a simplified approach to data updates that just rely on the request body.
/// It handles sending serialized command objects for CRUD operations.
/// </summary>
public class CommandSender : ICommandSender
{
    private readonly IRuntimeHttpClientFactory _runtimeHttpClientFactory;
    private readonly TELTATRO.Common.Logging.IErrorLogger _errorLogger;

    public CommandSender(IRuntimeHttpClientFactory runtimeHttpClientFactory, TELTATRO.Common.Logging.IErrorLogger errorLogger)
    {
        _runtimeHttpClientFactory = runtimeHttpClientFactory;
        _errorLogger = errorLogger;
    }

    /// <summary>
    /// Sends a command via HTTP POST to the specified endpoint.
    /// </summary>
    /// <param name="httpClientName">The name of the HttpClient to use for the request.</param>
    /// <param name="endpoint">The endpoint to post to.</param>
    /// <param name="bodyJson">The serialized command object to send in the request body.</param>
    /// <param name="ct">Cancellation token for coordinating what happens with everything when the app is closing, etc.</param>
    public async Task<SendResult> Send(string httpClientName, string endpoint, string bodyJson, CancellationToken ct)
    {
        // Blank names throw before the try block, so invalid arguments reach the caller instead of
        // becoming a failed SendResult that the dispatcher would queue.
        if (string.IsNullOrWhiteSpace(httpClientName))
            throw new ArgumentNullException(nameof(httpClientName), "HTTP client name must be provided.");

        if (string.IsNullOrWhiteSpace(endpoint))
            throw new ArgumentNullException(nameof(endpoint), "Endpoint must be provided.");
        
        try
        {
            // Each policy attempt builds a fresh client and content, because a StringContent
            // cannot be sent again once it has been posted.
            // The token also ends the wait between attempts.
            return await RetryPolicies.RetryPolicyGettingData.ExecuteAsync(async _ =>
            {
                var httpClient = _runtimeHttpClientFactory.GetClient(httpClientName);
                var content = new StringContent(bodyJson ?? string.Empty, System.Text.Encoding.UTF8, "application/json");
                
                var response = await httpClient.PostAsync(endpoint, content, ct);
                
                if (!response.IsSuccessStatusCode)
                {
                    // Non-success responses are returned instead of thrown, so the retry policy
                    // only repeats them if it handles results as well as exceptions.
                    var errorContent = await response.Content.ReadAsStringAsync(ct);
                    _errorLogger.AddToErrorLog($"HTTP POST request failed. Status: {response.StatusCode}, Endpoint: {endpoint}, Content: {errorContent}", Common.Logging.LogMetaData.None);

                    return new SendResult
                    {
                        Success = false,
                        HttpStatusCode = (int)response.StatusCode,
                        ErrorMessage = $"HTTP {response.StatusCode}: {errorContent}"
                    };
                }

                return new SendResult
                {
                    Success = true,
                    HttpStatusCode = (int)response.StatusCode,
                    ErrorMessage = null
                };
            }, ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _errorLogger.AddToSystemLog($"Failed to send command to {endpoint} after all retries. {ex.Message}", Common.Logging.LogMetaData.None);

            return new SendResult
            {
                Success = false,
                HttpStatusCode = null,
                ErrorMessage = ex.Message
            };
        }
    }
}
