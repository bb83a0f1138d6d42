/*
 * Builds a Polly retry policy for data updates that waits longer before each retry and logs every
 * retry through a logger the caller places in the Polly context.
 */
using TELTATRO.Common.Logging;

using Polly;
using Polly.Retry;

namespace TELTATRO.MobileInfrastructure.BackgroundServices
{
    public static class BackgroundWorkerPolicies
    {
        /// <summary>
        /// Mutable, and read each time the property builds a new policy; it counts all attempts, so
        /// 3 means one call plus 2 retries.
        /// </summary>
        public static int NumberOfRetries = 3;

        /// <summary>
        /// The policy is a automatic retry.<para></para>
        /// Retries "NumberOfRetries"
        /// </summary>
        public static AsyncRetryPolicy RetryPolicyUpdatingData
        {
            get
            {
                // The delay before a retry is (attempt+2)² seconds, so 9 s before retry 1 and 16 s
                // before retry 2.
                return Policy.Handle<Exception>()
                    .WaitAndRetryAsync(
                    NumberOfRetries - 1,
                    (i) => TimeSpan.FromSeconds(Math.Pow((i + 2), 2)),
                    (ex, timeSpan, retryCount, context) =>
                    {
                        context.TryGetValue("Logger", out object oLogger);
                        context.TryGetValue("CorrelationID", out object oCorrelationID);
                        context.TryGetValue("TenantCode", out object tenantCode);
                        
                        (oLogger as IErrorLogger)?.AddToSystemLog(
                            $"Failed to update data, retry #{retryCount}.  {ex.Message}",
                            LogMetaData.Create(tenantCode?.ToString() ?? "UNKNOWN", oCorrelationID?.ToString()));
                    });
            }
        }
    }
}
