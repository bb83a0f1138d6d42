using TELTATRO.Common.Logging;

namespace TELTATRO.MobileInfrastructure.Core.Logging.Model;

/// <summary>
/// A single payload that contains all the log types.
/// </summary>
public class LogSyncBatch
{
    /// <summary>
    /// The lists start empty, never null, so an empty batch still serializes with its arrays.
    /// </summary>
    public List<MobileAppLogEntry> Logs { get; set; } = new();
    public List<UserActivityEvent> Activities { get; set; } = new();
    public List<UserCommandEntry> Commands { get; set; } = new();

    // Tenancy/Device info (should be set once in the parent object)
    public string DeviceCode { get; set; } = string.Empty;
    /// <summary>
    /// The batch time is set when the object is built, not when it is sent.
    /// </summary>
    public DateTime BatchTimestamp { get; set; } = DateTime.UtcNow;
}
