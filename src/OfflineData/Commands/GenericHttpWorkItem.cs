namespace TELTATRO.MobileInfrastructure.OfflineData.Commands;

/// <summary>
/// Generic work item for queuing HTTP requests that can be processed later.
/// This is the primary work item type for offline command processing.
/// </summary>
public class GenericHttpWorkItem
{
    #region Fields

    /// <summary>
    /// Unique identifier for this work item.
    /// </summary>
    public Guid ID { get; set; } = Guid.NewGuid();
    
    /// <summary>
    /// The tenant code for multi-tenant scenarios.
    /// </summary>
    public string TenantCode { get; set; } = string.Empty;
    
    /// <summary>
    /// The name of the HttpClient to use for this request.
    /// </summary>
    public string HttpClientName { get; set; } = string.Empty;
    
    /// <summary>
    /// A friendly name for the command being executed (e.g., "CreateAssessment", "UpdateResident").
    /// </summary>
    public string FriendlyCommandName { get; set; } = string.Empty;

    /// <summary>
    /// The endpoint to post to (e.g., "/assessments", "/residents/123").
    /// </summary>
    public string Endpoint { get; set; } = string.Empty;
    
    /// <summary>
    /// The HTTP method to use (e.g., "POST", "PUT", "PATCH", "DELETE").
    /// </summary>
    public string Method { get; set; } = "POST";
    
    /// <summary>
    /// The serialized command object to send in the request body.
    /// </summary>
    public string BodyJson { get; set; } = string.Empty;
    
    /// <summary>
    /// When this item was queued.
    /// </summary>
    public DateTime DateCreated { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// Number of times this item has been attempted.
    /// </summary>
    public int AttemptCount { get; set; }
    
    /// <summary>
    /// If set in the future, do not attempt to send before this time.
    /// </summary>
    public DateTime DoNotSendBeforeDateTime { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// When processing started (for stuck item detection).
    /// </summary>
    public DateTime? ProcessingStartTime { get; set; }
    
    /// <summary>
    /// Number of retry attempts for this work item.
    /// </summary>
    public int RetryCount { get; set; }

    /// <summary>
    /// The processor ID currently handling this item.
    /// </summary>
    public string? ProcessorID { get; set; }
    
    /// <summary>
    /// Last error message if the item failed.
    /// </summary>
    public string? LastError { get; set; }
    
    /// <summary>
    /// Current processing status.
    /// </summary>
    public CommandProcessingStatus Status { get; set; }

    #endregion

    #region Public Methods

    /// <summary>
    /// Attempts to claim this work item for processing.
    /// </summary>
    /// <param name="processorId">The ID of the processor claiming the item.</param>
    /// <returns>True if the item was successfully claimed.</returns>
    public bool TryClaimForProcessing(string processorId)
    {
        // Queued items can be claimed at any time, but failed items only once their retry delay
        // has passed; items that are processing or completed are never claimed again.
        if (Status == CommandProcessingStatus.Queued || 
            (Status == CommandProcessingStatus.Failed && DoNotSendBeforeDateTime <= DateTime.UtcNow))
        {
            Status = CommandProcessingStatus.Processing;
            ProcessorID = processorId;
            ProcessingStartTime = DateTime.UtcNow;
            // AttemptCount goes up on every claim, including retries of failed items; RetryCount
            // is not changed by this type.
            AttemptCount++;
            return true;
        }
        return false;
    }
        
    /// <summary>
    /// Marks the item as failed and schedules a retry.
    /// </summary>
    /// <param name="errorMessage">The error message.</param>
    /// <param name="minutesToRetry">Minutes to wait before retrying.</param>
    public void MarkAsFailed(string errorMessage, int minutesToRetry)
    {
        Status = CommandProcessingStatus.Failed;
        LastError = errorMessage;
        // With a minutesToRetry of 0 the item is claimable again right away; for example, a value
        // of 5 at 10:00 UTC holds it until 10:05.
        DoNotSendBeforeDateTime = DateTime.UtcNow.AddMinutes(minutesToRetry);
        ProcessorID = null;
        ProcessingStartTime = null;
    }

    /// <summary>
    /// Releases stalled items back to queued status.
    /// </summary>
    /// <param name="maxProcessing">The maximum processing time.</param>
    /// <returns>True if the item was released.</returns>
    public bool TryReleaseIfStalled(TimeSpan maxProcessing)
    {
        // Only a processing item whose start time is set can be released, and it returns to Queued
        // rather than Failed, so it is claimable at once with LastError unchanged.
        if (Status == CommandProcessingStatus.Processing && 
            ProcessingStartTime.HasValue && 
            DateTime.UtcNow - ProcessingStartTime.Value > maxProcessing)
        {
            Status = CommandProcessingStatus.Queued;
            ProcessorID = null;
            ProcessingStartTime = null;
            return true;
        }
        return false;
    }
    
    #endregion
}
