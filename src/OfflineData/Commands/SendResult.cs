namespace TELTATRO.MobileInfrastructure.OfflineData.Commands;

/// <summary>
/// Return result from ICommandSender.Send().
/// </summary>
public class SendResult
{
    /// <summary>
    /// Whether the send was successful.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// The HTTP status code from the success or failure attempt. 
    /// </summary>
    public int? HttpStatusCode { get; set; }

    /// <summary>
    /// An error message. Null when the send succeeded; otherwise the server's response 
    /// or the message of the exception that stopped the send.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// The return type of ICommandDispatcher.Send().
/// </summary>
public class CommandDispatchResult
{
    /// <summary>
    /// The result status of the send attempt.
    /// </summary>
    public HttpPostEnqueueStatus Status { get; set; }

    /// <summary>
    /// If the enqueue status was HttpPostEnqueueStatus.QueuedDueToLowConnectivity, this is the ID of the work item created and queued.
    /// </summary>
    public Guid? QueuedItemId { get; set; }

    /// <summary>
    /// The error message, if any.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// The HTTP status code, if available.
    /// </summary>
    public int? HttpStatusCode { get; set; }
}
