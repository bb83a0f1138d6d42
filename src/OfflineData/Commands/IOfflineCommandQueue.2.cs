namespace TELTATRO.MobileInfrastructure.OfflineData.Commands;

public interface IOfflineCommandQueue
{
    /// <summary>
    /// Enqueues an HTTP command for offline processing
    /// Returns the local work item ID that can be used to track this work item temporarily, before it is sent to the server and removed from the local queue
    /// </summary>
    Task<Guid> EnqueueHttpWork(string tenantCode, string httpClientName, string friendlyCommandName, string endpoint, string bodyJson, DateTime? processAfter = null);

    /// <summary>
    /// Gets commands that are ready for processing
    /// </summary>
    Task<IEnumerable<GenericHttpWorkItem>> GetCommandsThatAreReadyForProcessing(int maxCount = 10);

    /// <summary>
    /// Gets all sync queue items (all statuses)
    /// </summary>
    Task<IEnumerable<GenericHttpWorkItem>> GetAll();
    /// <summary>
    /// Called after a successful send so the item is not sent twice.
    /// </summary>
    Task Delete(Guid workItemID);
    /// <summary>
    /// Records the error and keeps the item until retryAfter.
    /// </summary>
    Task UpdateForRetry(Guid workItemID, DateTime retryAfter, string errorMessage);
    Task<int> GetPendingCount();
    Task Clear();
}

/// <summary>
/// There is no completed state; sent items are deleted instead.
/// </summary>
public enum CommandProcessingStatus
{
    Queued,
    Processing,
    Failed
}
