namespace TELTATRO.MobileInfrastructure.OfflineData.Commands;

/// <summary>
/// Service interface for offline command queuing in SQLite storage.
/// </summary>
public partial interface IOfflineCommandQueue
{
    /// <summary>
    /// Enqueues a generic HTTP work item for later processing.
    /// This is the primary method for all offline command queuing.
    /// </summary>
    /// <param name="tenantCode">The tenant code for multi-tenant scenarios.</param>
    /// <param name="httpClientName">The name of the HttpClient to use for the request.</param>
    /// <param name="friendlyCommandName">A friendly name for the command being executed.</param>
    /// <param name="endpoint">The endpoint to post to.</param>
    /// <param name="bodyJson">The serialized command object to send in the request body.</param>
    /// <param name="doNotSendBeforeDateTime">When to start processing this item (optional).</param>
    /// <returns>The ID of the queued work item.</returns>
    Task<Guid> EnqueueHttpWork(string tenantCode, string httpClientName, string friendlyCommandName, string endpoint, string bodyJson, DateTime? doNotSendBeforeDateTime = null);
    
    /// <summary>
    /// Gets the next available generic HTTP work item ready for processing.
    /// This is the primary method for retrieving work items.
    /// </summary>
    /// <param name="processorId">Identifier of the processor claiming the item.</param>
    /// <returns>The next available work item or null if none are available.</returns>
    Task<GenericHttpWorkItem?> GetNextAvailableHttpWork(string processorId);
    
    /// <summary>
    /// Marks a work item as successfully completed.
    /// </summary>
    /// <param name="workItemId">The work item ID.</param>
    /// <param name="tenantCode">The tenant code for multi-tenant scenarios.</param>
    Task MarkAsCompleted(Guid workItemId, string tenantCode);

    /// <summary>
    /// Updates the status of a specific work item.
    /// </summary>
    /// <param name="workItemId">The work item ID.</param>
    /// <param name="tenantCode">The tenant code for multi-tenant scenarios.</param>
    /// <param name="status">The new status.</param>
    /// <param name="errorMessage">Optional error message for failed items.</param>
    /// <param name="minutesToRetry">Minutes to wait before retrying the work item.</param>
    Task UpdateStatus(Guid workItemId, string tenantCode, CommandProcessingStatus status, string? errorMessage = null, int minutesToRetry = default);
    
    /// <summary>
    /// Gets a count of items by status for a tenant.
    /// </summary>
    /// <param name="tenantCode">The tenant code.</param>
    /// <returns>Dictionary of status -> count.</returns>
    Task<Dictionary<string, int>> GetStatusCounts(string tenantCode);

    /// <summary>
    /// Gets a lightweight count of work items that are still outstanding (queued, awaiting retry, or in flight).
    /// </summary>
    /// <returns>The total outstanding count across all tenants this device has.</returns>
    Task<int> GetOutstandingCount();

    /// <summary>
    /// Gets full queue items that are still outstanding (queued, awaiting retry, or in flight).
    /// </summary>
    /// <param name="take">Page size</param>
    /// <param name="skip">Page offset</param>
    /// <returns>The outstanding work items across all tenants this device has.</returns>
    Task<IEnumerable<GenericHttpWorkItem>> GetOutstandingQueueItems(int take, int skip);
}
