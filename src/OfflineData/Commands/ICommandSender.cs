using TELTATRO.Common.Diagnostics;
using TELTATRO.Common.Http;
using TELTATRO.Common.Logging;
using Polly;
using System.Net.Http.Json;

namespace TELTATRO.MobileInfrastructure.OfflineData.Commands;

public interface ICommandSender
{
    /// <summary>
    /// The body is already serialized JSON, as stored in the offline queue.
    /// </summary>
    Task<SendResult> Send(string httpClientName, string endpoint, string bodyJson, CancellationToken ct);
}
