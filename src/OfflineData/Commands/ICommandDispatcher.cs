using TELTATRO.CQRS.Core.Base;
using TELTATRO.Common.Logging;
using TELTATRO.Common.Configuration;

namespace TELTATRO.MobileInfrastructure.OfflineData.Commands;

/// <summary>
/// Interface for dispatching commands to a service endpoint.
/// </summary>
public interface ICommandDispatcher
{
    /// <summary>
    /// Sends a command body to the given endpoint using the named HTTP client.
    /// Automatically queues command offline if server is unavailable.
    /// </summary>
    /// <param name="body">The command body to send</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Result containing status and optional message</returns>
    Task<CommandDispatchResult> Send<T>(
        string tenantCode,
        string httpClientName,
        string friendlyCommandName,
        string endpoint,
        T body,
        CancellationToken ct = default
    ) where T : class;
}
