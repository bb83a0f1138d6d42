/*
 * Extends the device authentication response with the user's profile and roles; FullName joins the
 * first and last names and trims them, or is null when both are blank.
 */
namespace TELTATRO.MobileInfrastructure.Core.Identity;

public sealed class DeviceAuthResponseWithUserInfo : DeviceAuthResponse
{
    public string Username { get; set; }
	public string FirstName { get; set; }
	public string LastName { get; set; }
	public string Email { get; set; }

    public string[] Roles { get; set; }

    public string FullName => !string.IsNullOrWhiteSpace(FirstName) || !string.IsNullOrWhiteSpace(LastName)
        ? $"{FirstName} {LastName}".Trim()
        : null;
}
