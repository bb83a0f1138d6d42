/*
 * Builds Polly retry policies that read a logger and optional tenant and correlation values from
 * the execution context. Each property access builds a new policy, so later changes to
 * NumberOfRetries apply to policies obtained afterwards.
 */
using TELTATRO.Common.Logging;
using Polly;
using Polly.Retry;

namespace TELTATRO.MobileInfrastructure;

public static class RetryPolicies
{
    /// <summary>
    /// Counts the first attempt, so the default of 2 gives one retry.
    /// </summary>
    public static int NumberOfRetries = 2;

    /// <summary>
    /// Retry i waits (i + 2)² seconds; with the default, one retry after 9 seconds, or 9 then 16
    /// seconds if NumberOfRetries is 3.
    /// </summary>
    public static AsyncRetryPolicy RetryPolicyGettingData => Policy
      .Handle<Exception>()
      .WaitAndRetryAsync(NumberOfRetries - 1,
               i => TimeSpan.FromSeconds(Math.Pow(i + 2, 2)),
                onRetry: (ex, timeSpan, retryCount, context) =>
                {
                    // Callers must put "Logger" into the context; without it the retry happens
                    // silently, and a missing tenant is logged as "UNKNOWN".
                    context.TryGetValue("Logger", out var loggerObject);
                    context.TryGetValue("CorrelationID", out var correlationID);
                    context.TryGetValue("TenantCode", out var tenantCode);
                    var logger = (IErrorLogger?)loggerObject;
                    logger?.AddToSystemLog($"Failed to update data, retry #{retryCount}.  {ex.Message}",
                        LogMetaData.Create(tenantCode?.ToString() ?? "UNKNOWN", correlationID?.ToString())); 
                }     
        );

    /// <summary>
    /// Three retries after waits of (i + 1)² seconds: 4, 9, then 16 seconds.
    /// </summary>
    public static AsyncRetryPolicy RetryPolicyHandlingExceptions => Policy
       .Handle<Exception>().WaitAndRetryAsync(3,
               i => TimeSpan.FromSeconds(Math.Pow(i + 1, 2)),
               onRetry: (ex, timeSpan, retryCount, context) =>
               {
                   context.TryGetValue("Logger", out var loggerObject);
                   var logger = loggerObject as IErrorLogger;
                   var message = $"Failed to send/receive data, retry #{retryCount} -- {ex.Message}";
                   // The first retry goes to the system log only; the second and third are wrapped
                   // and sent to the error log.
                   if (retryCount > 1)
                   {
                       var mostRecentException = new Exception(message, ex);
                       logger?.AddToErrorLog(mostRecentException);
                   }
                   else
                   {
                       logger?.AddToSystemLog(message);
                   }
               }
          );  
}
