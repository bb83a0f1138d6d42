namespace TELTATRO.MobileInfrastructure.Core.Identity;

/// <summary>
/// Used to request authentication for your device.  In effect, a session subsequently gets
/// created for the mobile device.
/// </summary>
public class DeviceAuthRequest
{

	/// <summary>
	/// A parameterless constructor is kept for serializers.
	/// </summary>
	public DeviceAuthRequest()	{}

	public DeviceAuthRequest(string tenantCode, string deviceCode, string pin)
	{
		TenantCode = tenantCode;
		DeviceCode = deviceCode;
		PIN = pin;
	}

	/// <summary>
	/// None of these fields are checked here, so they may be null.
	/// </summary>
	public string TenantCode { get; set; }

    public string DeviceCode { get; set; }
	public string PIN { get; set; }
}
