/*
 * Wraps each HTTP call in log entries, with the method and URI before sending and the status
 * after. Successful statuses go to the system log and others become warnings. Exceptions from the
 * rest of the pipeline are logged as errors and rethrown.
 */
using TELTATRO.Common.Logging;

namespace TELTATRO.MobileInfrastructure.Auth;

public class LoggingDelegatingHandler : DelegatingHandler
{
    private readonly IErrorLogger _errorLogger;

    public LoggingDelegatingHandler(IErrorLogger errorLogger)
    {
        _errorLogger = errorLogger;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        _errorLogger.AddToSystemLog(
            $"HTTP {request.Method} {request.RequestUri}",
            LogMetaData.None);

        HttpResponseMessage response;
        try
        {
            response = await base.SendAsync(request, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                _errorLogger.AddToSystemLog(
                    $"HTTP {request.Method} {request.RequestUri} → {(int)response.StatusCode} {response.StatusCode}",
                    LogMetaData.None);
            }
            else
            {
                _errorLogger.AddWarningToErrorLog(
                    $"HTTP {request.Method} {request.RequestUri} → {(int)response.StatusCode} {response.StatusCode}",
                    LogMetaData.None);
            }
        }
        catch (Exception ex)
        {
            _errorLogger.AddToErrorLog(ex, $"HTTP {request.Method} {request.RequestUri} failed", LogMetaData.None);
            // Rethrowing keeps the original stack trace and lets callers handle the failure.
            throw;
        }

        return response;
    }
}
