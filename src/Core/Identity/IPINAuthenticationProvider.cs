/*
 * Authenticates a device request through the named auth HTTP client, refreshes or checks the
 * access token, and deauthenticates.
 */
namespace TELTATRO.MobileInfrastructure.Core.Identity;

public interface IPINAuthenticationProvider
{
    Task<DeviceAuthResponseWithUserInfo> Authenticate(
        DeviceAuthRequest deviceAuthRequest,
        string authServiceHttpClientName);
    Task<bool> RefreshToken(string authServiceHttpClientName);
    Task<bool> TestIfAccessTokenObtained();
    Task Deauthenticate();
}
