namespace TELTATRO.MobileInfrastructure.OfflineData.Logging;

/// <summary>
/// Represents a log entry stored in the mobile device's offline log store.
/// </summary>
public class MobileLogEntry
{
    /// <summary>
    /// Unique identifier for this log entry.
    /// </summary>
    public Guid ID { get; set; }
    
    /// <summary>
    /// The tenant code associated with this log entry.
    /// </summary>
    public string TenantCode { get; set; }
    
    /// <summary>
    /// The device code associated with this log entry.
    /// </summary>
    public string DeviceCode { get; set; } = string.Empty;

    /// <summary>
    /// Known correlation ID for referencing the operation associated with this log entry.
    /// </summary>
    public string? CorrelationID { get; set; }
        
    /// <summary>
    /// The indicated log level for this entry.
    /// </summary>
    public LogLevel Level { get; set; }

    /// <summary>
    /// The message to be recorded as part of the log entry.
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// A stack trace associated with some log entries.
    /// </summary>
    public string? StackTrace { get; set; }

    /// <summary>
    /// A collection of tags associated with the log entry to provide context around it.
    /// </summary>
    public IEnumerable<string>? Tags { get; set; }
        
    /// <summary>
    /// A JSON serialized representation of an object that may have triggered this log entry.
    /// </summary>
    public string? AssociatedObjectJson { get; set; }

    /// <summary>
    /// Date and time this log entry was first created.
    /// </summary>
    public DateTime DateCreated { get; set; }
}
