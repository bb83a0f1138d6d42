namespace TELTATRO.MobileInfrastructure.Core.Logging.Model;

/// <summary>
/// Unified model for tracking user activity from the mobile client for analytics.
/// This entry supports storing BOTH contextual metadata and serialized command payloads.
/// </summary>
public class UserCommandEntry
{
    // --- Core Context Fields ---
    public Guid ID { get; set; } = Guid.NewGuid();
    /// <summary>
    /// The Id and UTC time are set when the instance is created.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string CommandType { get; set; } = string.Empty; // The Mediator command name

    /// <summary>
    /// Optional. The deserialized C# command object, for auditing. 
    /// This would be serialized into a shared 'Json' field in the backend.
    /// </summary>
    public object? Command { get; set; }

    // --- Tenancy and Identity ---
    public string? TenantCode { get; set; }
    public string? UserID { get; set; }
    /// <summary>
    /// Unlike the other log models, this one names the device field DeviceID rather than
    /// DeviceCode.
    /// </summary>
    public string? DeviceID { get; set; }
    public string? CorrelationID { get; set; } // To link analytics back to observability logs
}
