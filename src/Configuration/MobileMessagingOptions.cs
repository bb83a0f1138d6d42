namespace TELTATRO.MobileInfrastructure.Configuration;

/// <summary>
/// Settings for the messaging client; the defaults apply when binding gives no value.
/// </summary>
public class MobileMessagingOptions
{
    /// <summary>
    /// Base URL of the Messaging API
    /// </summary>
    public string APIBaseURL { get; set; }

    /// <summary>
    /// API key for authenticating with the Messaging API
    /// </summary>
    public string APIKey { get; set; }

    /// <summary>
    /// HttpClient timeout for Messaging API calls. Default: 30 seconds
    /// </summary>
    public TimeSpan HttpTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Maximum retry attempts before permanently failing a message. Default: 5
    /// </summary>
    public int MaxRetryAttempts { get; set; } = 5;

    /// <summary>
    /// Retention period for processed messages (PROCESSED status) before cleanup. Default: 7 days
    /// </summary>
    public TimeSpan ProcessedMessageRetention { get; set; } = TimeSpan.FromDays(7);
}
