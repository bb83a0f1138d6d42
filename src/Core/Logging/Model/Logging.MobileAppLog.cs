namespace TELTATRO.MobileInfrastructure.Core.Logging.Model;

/// <summary>
/// Unified model for all back-end observability events.
/// Stored locally in SQLite and transmitted to the backend.
/// </summary>
public class MobileAppLogEntry
{
    // --- Core Fields (Common) ---
    public Guid ID { get; set; } = Guid.NewGuid();
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Defaults to Info, with empty Category and Message.
    /// </summary>
    public MobileAppLogLevel Level { get; set; } = MobileAppLogLevel.Info;
    public string Category { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;

    // --- Context/Diagnostic Fields ---
    public string? ExceptionType { get; set; }
    public string? ExceptionMessage { get; set; }
    public string? StackTrace { get; set; }
    public string? ExtraDebuggingInfo { get; set; }
    /// <summary>
    /// May hold any object, so serializing the entry depends on what this object contains at
    /// runtime.
    /// </summary>
    public object? AssociatedObject { get; set; } // Note: Should be serialized/flattened before sending

    // --- Metadata Fields ---
    public string? DeviceCode { get; set; }
    public string? TenantCode { get; set; }
    public string? UserID { get; set; }
    public string? CorrelationID { get; set; } 
    public List<string>? Tags { get; set; }
    public string? AppVersion { get; set; }
    public string? Platform { get; set; }
}
