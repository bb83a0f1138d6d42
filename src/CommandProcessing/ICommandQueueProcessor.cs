using TELTATRO.MobileInfrastructure.OfflineData.Commands;

namespace TELTATRO.MobileInfrastructure.CommandProcessing;

/// <summary>
/// Drains the offline command queue on request rather than waiting for a background cycle.
/// </summary>
public interface ICommandQueueProcessor
{
    /// <summary>
    /// Processes queued commands on-demand. Returns the processing results.
    /// If forceSendForAnytime is true, sends commands regardless of connectivity mode.
    /// </summary>
    Task<IList<CommandProcessingResult>> ProcessCommandsOnDemand(
        CancellationToken cancellationToken = default,
        bool forceSendForAnytime = false
    );
}
