namespace TELTATRO.MobileInfrastructure.Core.Identity;

/// <summary>
/// Contains the info back from the openiddict call
/// to authenticate the device.  Specifically, an
/// access token (bearer token) and refresh token are returned.
/// </summary>
public class DeviceAuthResponse
{
    /// <summary>
    /// A response counts as an error when there is no access token or when an error message is
    /// present.
    /// </summary>
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    /// <summary>
    /// Lifetime in seconds. StoreTokens adds it to the current UTC time.
    /// </summary>
    public int ExpiresIn { get; set; }
    public string? ErrorMessage { get; set; }

    public bool IsError()
    {
        return string.IsNullOrEmpty(AccessToken) || !string.IsNullOrEmpty(ErrorMessage);
    }
}
