/*
 * Outcome of an HTTP post: sent, queued because connectivity was low, or failed.
 */
using Humanizer;
using TELTATRO.Common.Http;
using TELTATRO.Common.Logging;

namespace TELTATRO.MobileInfrastructure.OfflineData.Commands;

public enum HttpPostEnqueueStatus
{
    Success,
    QueuedDueToLowConnectivity,
    Failed
}
