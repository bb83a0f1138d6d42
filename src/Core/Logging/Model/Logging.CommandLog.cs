namespace TELTATRO.MobileInfrastructure.Core.Logging.Model;

/// <summary>
/// Stored locally in SQLite and transmitted to the backend.
/// </summary>
public class CommandLogEntry
{
    // Identity and Context (Optional, but highly recommended for server-side correlation)
    public string TenantCode { get; set; }
    /// <summary>
    /// These identity fields have no default and can be null unless the caller fills them in.
    /// </summary>
    public string UserID { get; set; }
    public string DeviceCode { get; set; }

    // Unique ID to track this specific entry
    public Guid ID { get; set; } = Guid.NewGuid(); 
    /// <summary>
    /// Each new instance gets a fresh Id and a UTC timestamp unless these are overwritten.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    // To correlate all entries from a single synchronization attempt
    public string? CorrelationID { get; set; } 
    
    // Type name (e.g., "UpdateUserProfileCommand") and the serialized JSON payload of the command
    public string CommandType { get; set; } = string.Empty;
    public string CommandJson { get; set; } = string.Empty;
    /// <summary>
    /// Starts as false.
    /// </summary>
    public bool IsSynced { get; set; } // Required for sync retry/logic
}
