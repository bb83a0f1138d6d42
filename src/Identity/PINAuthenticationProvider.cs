namespace TELTATRO.MobileInfrastructure.Identity;

using Core.Identity;
using TELTATRO.Common.OtherExtensions;
using Common.Http;
using System.Net.Http.Json;
using Common.SessionState;

/// <summary>
/// Signs a device in, refreshes its tokens and keeps the signed-in user in session state. Tokens go
/// in secure storage and the expiry time goes in preferences, under fixed keys that ClearTokens and
/// TestIfAccessTokenObtained must also use.
/// </summary>
public sealed class PINAuthenticationProvider : IPINAuthenticationProvider
{
	private readonly IRuntimeHttpClientFactory _runtimeHttpClientFactory;
	private readonly ISecureStorage _secureStorage;
	private readonly IPreferences _preferences;
	private readonly IUserSessionState _userSessionState;

	public PINAuthenticationProvider(
		IRuntimeHttpClientFactory runtimeHttpClientFactory,
		ISecureStorage secureStorage,
		IPreferences preferences,
		IUserSessionState userSessionState)
	{
		_runtimeHttpClientFactory = runtimeHttpClientFactory;
		_secureStorage = secureStorage;
		_preferences = preferences;
		_userSessionState = userSessionState;
	}

	/// <summary>
	/// Empties all of secure storage, not only the token keys, then clears the session user. The
	/// "token_expiration" preference is left in place.
	/// </summary>
	public async Task Deauthenticate()
	{
		_secureStorage.RemoveAll();
		await ClearUserInfoFromSession();
	}

	public async Task<DeviceAuthResponseWithUserInfo> Authenticate(
		DeviceAuthRequest deviceAuthRequest, 
		string authServiceHttpClientName)
	{
		// Acquire an HTTPClient suitable for endpoints which have no currently valid access token.
		using var authnHttpClient =
			_runtimeHttpClientFactory.GetClient(authServiceHttpClientName);

		// Make the API call to authenticate the device
		using var response = 
			await authnHttpClient
				.PostAsJsonAsync("device/authenticate", deviceAuthRequest);

		// Return an error response if it doesn't work.
		if (!response.IsSuccessStatusCode)
		{
			// This is the fallback text. A non-empty response body replaces it, and a failure
			// while reading the body keeps it, so the caller always gets some message.
			var problem = $"Failed to authenticate device.  Code={(int)response.StatusCode}";
			try
			{
				var diagnostics = await response.Content.ReadAsStringAsync();
				problem = string.IsNullOrEmpty(diagnostics) ? problem : diagnostics;
			}
			catch {}
			// A failed sign-in returns a response with no tokens, so IsError() on it is true. No
			// storage or session state is changed.
			return new DeviceAuthResponseWithUserInfo
			{
				ErrorMessage = "ERROR: " + problem
			};
		}

		// Return the info the user needs to be authenticated.
		var authResponse = 
			await response.Content.ReadFromJsonAsync<DeviceAuthResponseWithUserInfo>();
		// The result of ToJson is thrown away here, so this line affects nothing later on.
		authResponse.ToJson();

		// Assuming the API call worked..
		// .. Store the important info for later
		// .. Capture the logged-in user info
		await StoreTokens(
			authResponse.AccessToken, 
			authResponse.RefreshToken, 
			authResponse.ExpiresIn);
		// Tokens are stored before the session user is set. If storing throws, no user is put in
		// session.
		await SetUserInfoInSession(authResponse);

		// .. Return some useful info about the user, whether they're authenticated, etc..
		return authResponse;
	}

	/// <summary>
	/// Returns true only if new tokens were fetched and stored. On any failure, including an
	/// exception, the access token, refresh token and expiry are cleared, so the device must sign
	/// in again.
	/// </summary>
	public async Task<bool> RefreshToken(string authServiceHttpClientName)
	{
		try
		{
			var refreshToken = await _secureStorage.GetAsync("refresh_token");
			var deviceId = await _secureStorage.GetAsync("DeviceCode");

			// Without a stored refresh token and a registered DeviceCode no request is made, and the tokens
			// already stored stay as they are.
			if (string.IsNullOrEmpty(refreshToken) || string.IsNullOrEmpty(deviceId))
			{
				return false;
			}

			var refreshRequest = new RefreshTokenRequest
			{
				RefreshToken = refreshToken,
			};

			// Acquire an HTTPClient suitable for endpoints which have no currently valid access token.
			using var authnHttpClient =
				_runtimeHttpClientFactory.GetClient(authServiceHttpClientName);

			// Make the API call to refresh the device's tokens
			using var response = 
				await authnHttpClient.PostAsJsonAsync("device/refresh", refreshRequest);
			
			if (response.IsSuccessStatusCode)
			{
				var authResponse = await response.Content.ReadFromJsonAsync<DeviceAuthResponseWithUserInfo>();
				await StoreTokens(authResponse.AccessToken, authResponse.RefreshToken, authResponse.ExpiresIn);
				await SetUserInfoInSession(authResponse);
				return true;
			}

			// If refresh fails, clear tokens
			ClearTokens();
			return false;
		}
		catch
		{
			ClearTokens();
			return false;
		}
	}

	/// <summary>
	/// The expiry is computed from this device's clock at the moment of storing. For example,
	/// expiresIn = 3600 gives an expiry one hour after UtcNow.
	/// </summary>
	private async Task StoreTokens(string accessToken, string refreshToken, int expiresIn)
	{
		// Access and refresh tokens go in the secure device storage
		await _secureStorage.SetAsync("access_token", accessToken);
		await _secureStorage.SetAsync("refresh_token", refreshToken);
		
		// Token expiration information is NOT secret, so we can put it in a 
		// non-secure device storage mechanism.  Thus, it can tell us if the current 
		// access token is expired.
		_preferences.Set("token_expiration", DateTime.UtcNow.AddSeconds(expiresIn));
	}

	private async Task SetUserInfoInSession(DeviceAuthResponseWithUserInfo authResponse)
	{
		// UserID comes from Username and, unlike the other fields, is not defaulted, so it can be
		// null. Missing names fall back to "" and missing roles to an empty array.
		var newUserInfo = new Common.Identity.UserInfo
		{
			UserID = authResponse.Username,
			FirstName = authResponse.FirstName ?? "",
			LastName = authResponse.LastName ?? "",
			Email = authResponse.Email ?? "",
			Username = authResponse.Username ?? "",
			Roles = authResponse.Roles ?? []
		};
		await _userSessionState.SetActiveUserInfo(newUserInfo);
	}

	private async Task ClearUserInfoFromSession()
	{
		await _userSessionState.SetActiveUserInfo(null);
	}

	private void ClearTokens()
	{
		_secureStorage.Remove("access_token");
		_secureStorage.Remove("refresh_token");
		_preferences.Remove("token_expiration");
	}

	/// <summary>
	/// Only checks that an access token is present. It does not look at the stored expiry.
	/// </summary>
	public async Task<bool> TestIfAccessTokenObtained()
	{
		var accessToken = await _secureStorage.GetAsync("access_token");

		return !string.IsNullOrEmpty(accessToken);
	}
}

/// <summary>
/// Request to refresh an access token.
/// </summary>
internal class RefreshTokenRequest
{
	/// <summary>
	/// Gets or sets the refresh token.
	/// </summary>
	public string RefreshToken { get; set; }
}
