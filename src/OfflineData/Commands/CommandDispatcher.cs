using System.Text.Json;
using TELTATRO.Common.Logging;
using TELTATRO.MobileInfrastructure.Connectivity;

namespace TELTATRO.MobileInfrastructure.OfflineData.Commands;

/// <summary>
/// Orchestrates command execution with intelligent offline queueing.
/// </summary>
public class CommandDispatcher : ICommandDispatcher
{
    private readonly IOfflineCommandQueue _queue;
    private readonly ICommandSender _sender;
    private readonly INetworkStatusMonitor _networkStatusMonitor;
    private readonly IErrorLogger _errorLogger;

    public CommandDispatcher(
        IOfflineCommandQueue queue,
        ICommandSender sender,
        INetworkStatusMonitor networkStatusMonitor,
        IErrorLogger errorLogger)
    {
        _queue = queue;
        _sender = sender;
        _networkStatusMonitor = networkStatusMonitor;
        _errorLogger = errorLogger;
    }

    /// <inheritdoc />
    public async Task<CommandDispatchResult> Send<T>(
        string tenantCode,
        string httpClientName,
        string friendlyCommandName,
        string endpoint,
        T body,
        CancellationToken ct = default)
        where T : class
    {
        // Serialize outside the try/catch so contract bugs surface immediately
        // rather than falling through as a transport issue and being blindly queued
        // for later retry.
        // Reference types are handled by the JsonSerializer for runtime type dispatch behavior.
        if (typeof(T) == typeof(string))
        {
            // A string body is passed through as is, so JSON the caller already built is not
            // encoded a second time as a JSON string literal.
            var str = body as string;
            return await SendInternal(tenantCode, httpClientName, friendlyCommandName, endpoint, str!, ct);
        }

        // Serializing before the try block means a body that cannot be serialized throws to the
        // caller instead of being queued for retry.
        var json = JsonSerializer.Serialize<object>(body);
        return await SendInternal(tenantCode, httpClientName, friendlyCommandName, endpoint, json, ct);
    }

    /// <summary>
    /// Internal method to handle the actual send logic
    /// </summary>
    private async Task<CommandDispatchResult> SendInternal(
        string tenantCode,
        string httpClientName,
        string friendlyCommandName,
        string endpoint,
        string bodyJson,
        CancellationToken ct = default)
    {
        // Check connectivity and decide immediately
        if (!_networkStatusMonitor.IsOnline)
        {
            // Offline is decided from the monitor alone, with no request attempted, so the command
            // is queued straight away.
            return await QueueForLater(tenantCode, httpClientName, friendlyCommandName, endpoint, bodyJson, "Device is offline");
        }

        try
        {
            var result = await _sender.Send(httpClientName, endpoint, bodyJson, ct);
            
            if (result.Success)
            {
                return new CommandDispatchResult
                {
                    Status = HttpPostEnqueueStatus.Success,
                    HttpStatusCode = result.HttpStatusCode
                };
            }

            // Server returned non-success status code
            // Queue if status code indicates server is shaky (500, 502, 503, 504, 429, 408)
            // Or if we don't have a status code (unknown error)
            if (IsRetryableError(result.HttpStatusCode))
            {
                return await QueueForLater(tenantCode, httpClientName, friendlyCommandName, endpoint, bodyJson, result.ErrorMessage ?? "HTTP error");
            }

            // Non-retryable error (400, 401, 403, 404, etc.)
            return new CommandDispatchResult
            {
                Status = HttpPostEnqueueStatus.Failed,
                HttpStatusCode = result.HttpStatusCode,
                ErrorMessage = result.ErrorMessage
            };
        }
        catch (HttpRequestException httpEx)
        {
            // Connection/timeout issues - queue immediately
            return await QueueForLater(tenantCode, httpClientName, friendlyCommandName, endpoint, bodyJson, httpEx.Message);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller cancelled: nothing is queued, and the cancellation reaches the caller
            throw;
        }
        catch (TaskCanceledException)
        {
            // Timeout - queue immediately
            return await QueueForLater(tenantCode, httpClientName, friendlyCommandName, endpoint, bodyJson, "Request timeout");
        }
        catch (Exception ex)
        {
            // Other unexpected errors - log and report failure
            _errorLogger.AddToErrorLog(ex, LogMetaData.None);

            return new CommandDispatchResult
            {
                Status = HttpPostEnqueueStatus.Failed,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Queues the command for later delivery in the background.
    /// </summary>
    private async Task<CommandDispatchResult> QueueForLater(
        string tenantCode,
        string httpClientName,
        string friendlyCommandName,
        string endpoint,
        string bodyJson,
        string reason)
    {
        // No send-after time is passed, so the item can be picked up as soon as a processor next
        // runs.
        var itemId = await _queue.EnqueueHttpWork(
            tenantCode: tenantCode,
            httpClientName: httpClientName,
            friendlyCommandName: friendlyCommandName,
            endpoint: endpoint,
            bodyJson: bodyJson); // No specific delay, allow immediate processing when online

        return new CommandDispatchResult
        {
            Status = HttpPostEnqueueStatus.QueuedDueToLowConnectivity,
            QueuedItemId = itemId,
            ErrorMessage = reason
        };
    }

    /// <summary>
    /// Determines if an HTTP status code indicates a retryable error.
    /// </summary>
    private bool IsRetryableError(int? statusCode)
    {
        if (!statusCode.HasValue)
            return true; // Unknown error - queue it

        return statusCode.Value switch
        {
            // Server errors - those 5xx shaky, but we do have connection to them.
            500 => true,  // Internal Server Error
            502 => true,  // Bad Gateway
            503 => true,  // Service Unavailable
            504 => true,  // Gateway Timeout
            
            // Rate limiting
            429 => true,  // Too Many Requests
            
            // Timeout
            408 => true,  // Request Timeout
            
            // Client errors - don't retry (these won't succeed on retry)
            400 => false, // Bad Request
            401 => false, // Unauthorized
            403 => false, // Forbidden
            404 => false, // Not Found
            409 => false, // Conflict
            422 => false, // Unprocessable Entity
            
            // Default: retry server errors, don't retry client errors
            _ => statusCode.Value >= 500
        };
    }
}
