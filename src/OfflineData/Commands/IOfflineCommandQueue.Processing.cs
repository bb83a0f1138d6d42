namespace TELTATRO.MobileInfrastructure.OfflineData.Commands;

public partial interface IOfflineCommandQueue
{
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
    Failed,
    /// <summary>
    /// A second name of Failed: an item marked for retry is claimed again once it is due.
    /// </summary>
    FailedTemporarily = Failed
}
