using TELTATRO.Common.ErrorHandling;
using TELTATRO.Configuration.Core;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace TELTATRO.MobileInfrastructure.Configuration;

public class ConfigurationService : IConfigurationService
{
    private readonly HttpClient _httpClient;
    private AppEnvironmentConfiguration _currentConfig;
    private const string CACHED_CONFIG_FILENAME = "AppEnvironmentConfiguration.enc";
    private const string ENCRYPTION_KEY_ALIAS = "B3ConfigEncryptionKey";
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(null, allowIntegerValues: true) },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };


    public ConfigurationService(HttpClient httpClient)
    {
        _httpClient = httpClient;
        // The discovery call is capped at 15 seconds so a slow service falls back to the cache
        // quickly. This sets Timeout on the injected client, which must not have sent any request
        // yet.
        _httpClient.Timeout = TimeSpan.FromSeconds(15);
    }

    public async Task<AppEnvironmentConfiguration> GetAppEnvironmentConfiguration(
        string environmentName,
        string tenantCode,
        string appCode,
        string deviceCode)
    {
        var requestBody = new EnvironmentDiscoveryRequest
        {
            EnvironmentName = environmentName,
            TenantCode = tenantCode,
            AppCode = appCode,
            AppVersion = AppInfo.VersionString,
            DeviceCode = deviceCode
        };

        try
        {
            var content = new StringContent(
                JsonSerializer.Serialize(requestBody, _jsonOptions),
                Encoding.UTF8,
                "application/json");

            // The relative "discover" only resolves under the endpoint path if the client's
            // BaseAddress ends with a slash; without one, the last path segment is replaced.
            var response = await _httpClient.PostAsync("discover", content);

            await response.EnsureSuccessStatusCodeOrThrowServiceException();
            
            var responseJson = await response.Content.ReadAsStringAsync();
            
            var freshConfig = DeserializeConfig(responseJson);

            if (freshConfig is not null)
            {
                // If the response contains redacted secret references (e.g. APIKey: "Runtime.SecretReferences.SR-456"),
                // merge the cached secrets into the fresh non-secret config before saving.
                // This protects against mid-hydration calls (e.g. BrandConfigurationProvider) that corrupt the cache.
                if (ResponseHasSecretReferences(responseJson))
                {
                    // Returns the in-memory config when one is set, so the merge may use the
                    // current config rather than what is stored on disk.
                    var rawCache = await GetCachedAppEnvironmentConfiguration();
                    if (rawCache is not null)
                    {
                        MergeSecretsFromCache(rawCache, freshConfig);
                    }
                    // A redacted response is never written to disk, so the encrypted cache keeps
                    // its last full set of secrets; the merged result lives in memory only.
                    _currentConfig = freshConfig;
                    return _currentConfig;
                }

                _currentConfig = freshConfig;
                await SaveAppEnvironmentConfiguration(_currentConfig);
                return _currentConfig;
            }
        }
        catch
        {
            // Silently fall through to cache fallback — network unavailable or service down
        }

        // Reached on any exception, on a null deserialization, or on an empty response; null comes
        // back only when neither memory nor the disk cache yields a config.
        var cachedConfig = await GetCachedAppEnvironmentConfiguration();

        if (cachedConfig is not null)
        {
            return cachedConfig;
        }

        return null;
    }

    /// <summary>
    /// Deserializes a configuration API response into an AppEnvironmentConfiguration.
    /// Handles bare configuration objects, array responses, and wrapper payloads.
    /// </summary>
    private static AppEnvironmentConfiguration DeserializeConfig(string responseJson)
    {
        if (string.IsNullOrWhiteSpace(responseJson))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(responseJson);
            var root = doc.RootElement;

            // Case 1: Response is an array — deserialize first element directly
            if (root.ValueKind == JsonValueKind.Array)
            {
                if (root.GetArrayLength() == 0)
                {
                    return null;
                }
                
                // Only the first element of an array is used; any further elements are ignored.
                var rawJson = root[0].GetRawText();
                
                var first = JsonSerializer.Deserialize<AppEnvironmentConfiguration>(rawJson, _jsonOptions);
                return IsValidConfig(first) ? first : null;
            }

             // Case 2: Response is an object — try direct deserialization first, then try wrapper properties
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Try direct deserialization first — avoids mis-detecting wrapper when PascalCase
            // property names (e.g. "AppEnvironmentConfigurationIdentifier") match the wrapper list
            var result = JsonSerializer.Deserialize<AppEnvironmentConfiguration>(responseJson, _jsonOptions);
            // A config counts as real only if it has an identifier or at least one service
            // configuration; without this check, a wrapper object would deserialize into an empty
            // config and be accepted.
            if (IsValidConfig(result))
            {
                return result;
            }

            // Try known wrapper properties (both camelCase and PascalCase variants)
            var wrapperKeys = new[] { "data", "result", "value", "configuration", "config", "payload" };
            foreach (var key in wrapperKeys)
            {
                // The camelCase name is tried first, then the same name with its first letter
                // capitalised, e.g. "data" then "Data".
                if ((root.TryGetProperty(key, out var wrapped) || root.TryGetProperty(Capitalize(key), out wrapped))
                    && wrapped.ValueKind == JsonValueKind.Object)
                {
                    result = JsonSerializer.Deserialize<AppEnvironmentConfiguration>(wrapped.GetRawText(), _jsonOptions);
                    if (IsValidConfig(result))
                    {
                        return result;
                    }
                }
            }

            // Scan all properties as fallback
            foreach (var prop in root.EnumerateObject())
            {
                if (prop.Value.ValueKind == JsonValueKind.Object)
                {
                    // One malformed nested object must not stop the scan of the remaining
                    // properties.
                    try
                    {
                        result = JsonSerializer.Deserialize<AppEnvironmentConfiguration>(prop.Value.GetRawText(), _jsonOptions);
                        if (IsValidConfig(result))
                        {
                            return result;
                        }
                    }
                    catch
                    {
                        // Skip unparseable properties
                    }
                }
            }

            // Nothing matched — attempt one last call; a config that is not valid counts as none, so
            // the cache is kept
            result = JsonSerializer.Deserialize<AppEnvironmentConfiguration>(responseJson, _jsonOptions);
            return IsValidConfig(result) ? result : null;
        }
        catch (JsonException)
        {
            // Completely unparseable response (e.g. HTML error page)
            return null;
        }
    }

    private static bool IsValidConfig(AppEnvironmentConfiguration config)
    {
        // A ServiceConfigurations array with zero entries does not count as valid on its own.
        return config is not null &&
            (config.AppEnvironmentConfigurationIdentifier is not null ||
             (config.ServiceConfigurations is not null && config.ServiceConfigurations.Length > 0));
    }

    private static string Capitalize(string s)
    {
        return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];
    }

    /// <summary>
    /// Checks whether the raw API response contains non-empty secret references.
    /// This indicates the API redacted sensitive values (e.g. APIKey, AuthClientSecret).
    /// </summary>
    private static bool ResponseHasSecretReferences(string responseJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(responseJson);
            var root = doc.RootElement;
            // The references may stand beside the config in the first array element or in a
            // wrapper property, where DeserializeConfig finds it, as well as in the root.
            var elements = root.ValueKind == JsonValueKind.Array
                ? root.EnumerateArray().Take(1)
                : root.EnumerateObject().Select(p => p.Value).Prepend(root);
            foreach (var element in elements.Where(e => e.ValueKind == JsonValueKind.Object))
            {
                // Check both camelCase (JSON API) and PascalCase (C# API) variants
                foreach (var prop in new[] { "secretReferences", "SecretReferences" })
                {
                    // Only a non-empty object counts; an empty object or a non-object value is treated
                    // as not redacted.
                    if (element.TryGetProperty(prop, out var srElem) &&
                        srElem.ValueKind == JsonValueKind.Object &&
                        srElem.EnumerateObject().Any())
                    {
                        return true;
                    }
                }
            }
        }
        catch
        {
            // If parsing fails, assume no references (will save as-is)
        }

        return false;
    }


    /// <summary>
    /// Copies secret fields (APIKey, AuthClientSecret) from the cached config
    /// into the freshly deserialized config, restoring the secret values that
    /// were redacted in the latest API response.
    /// </summary>
    private static void MergeSecretsFromCache(AppEnvironmentConfiguration cache, AppEnvironmentConfiguration fresh)
    {
        // Auth client secret
        if (cache.AuthConfiguration is not null &&
            fresh.AuthConfiguration is not null &&
            !string.IsNullOrEmpty(cache.AuthConfiguration.AuthClientSecret))
        {
            // The cached secret replaces the fresh one even when the fresh value is non-empty, as
            // the API key rule below does.
            fresh.AuthConfiguration.AuthClientSecret = cache.AuthConfiguration.AuthClientSecret;
        }

        // Service API keys — match by ServiceName
        if (cache.ServiceConfigurations is not null && fresh.ServiceConfigurations is not null)
        {
            foreach (var freshSvc in fresh.ServiceConfigurations)
            {
                // A redacted response carries secret references in place of keys, so a non-empty
                // fresh key is no real key either.
                // Matching uses exact, case-sensitive ServiceName equality and takes the first
                // match; services that exist only in the cache are not brought over.
                var cachedSvc = cache.ServiceConfigurations.FirstOrDefault(c => c.ServiceName == freshSvc.ServiceName);
                if (cachedSvc is not null && !string.IsNullOrEmpty(cachedSvc.APIKey))
                {
                    freshSvc.APIKey = cachedSvc.APIKey;
                }
            }
        }
    }


    public async Task SaveAppEnvironmentConfiguration(AppEnvironmentConfiguration config)
    {
        try
        {
            var jsonString = JsonSerializer.Serialize(config, _jsonOptions);

            var encryptedData = await EncryptData(jsonString);

            var filePath = Path.Combine(FileSystem.AppDataDirectory, CACHED_CONFIG_FILENAME);
            await File.WriteAllBytesAsync(filePath, encryptedData);
            
            // The in-memory copy is updated only after the encrypted write succeeds, so a failed
            // write keeps the old state.
            _currentConfig = config;
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// The in-memory config takes precedence over the file, so the file is read and decrypted at
    /// most once until the cache is cleared.
    /// </summary>
    public async Task<AppEnvironmentConfiguration> GetCachedAppEnvironmentConfiguration()
    {
        if (_currentConfig is not null)
        {
            return _currentConfig;
        }

        try
        {
            var filePath = Path.Combine(FileSystem.AppDataDirectory, CACHED_CONFIG_FILENAME);
            
            if (!File.Exists(filePath))
            {

                return null;
            }

            var encryptedData = await File.ReadAllBytesAsync(filePath);

            var jsonString = await DecryptData(encryptedData);

            _currentConfig = JsonSerializer.Deserialize<AppEnvironmentConfiguration>(jsonString, _jsonOptions);

            return _currentConfig;
        }
        catch (Exception)
        {
            // A missing key, a new key that doesn't match the file, or a corrupt file all give
            // null here, not an exception.
            return null;
        }
    }

    public AppEnvironmentConfiguration GetCachedAppEnvironmentConfigurationOrDefault()
    {
        if (_currentConfig is not null)
        {
            return _currentConfig;
        }

        try
        {
            var filePath = Path.Combine(FileSystem.AppDataDirectory, CACHED_CONFIG_FILENAME);
            if (File.Exists(filePath))
            {
                var encryptedData = File.ReadAllBytes(filePath);
                // Blocks synchronously on the async decrypt; this is a synchronous API for callers
                // that cannot await.
                var jsonString = DecryptData(encryptedData).GetAwaiter().GetResult();
                _currentConfig = JsonSerializer.Deserialize<AppEnvironmentConfiguration>(jsonString, _jsonOptions);
                return _currentConfig;
            }
        }
        catch (Exception)
        {
            // Ignore any errors and return default config
        }

        // The fallback is never stored in _currentConfig, so each call without a cache builds a
        // new instance and later calls still try the file.
        return new AppEnvironmentConfiguration
        {
            AppEnvironmentConfigurationIdentifier = new AppEnvironmentConfigurationIdentifier
            {
                AppCode = "",
                EnvironmentName = "",
                TenantArea = "",
                MinSupportedVersion = "0",
                MaxSupportedVersion = "99"
            },
            AuthConfiguration = null,
            BrandConfiguration = new TELTATRO.Configuration.Core.Configuration.BrandConfiguration
            {
                LogoURL = ""
            },
            IsDebugMode = true,
            ServiceConfigurations = null
        };
    }

    /// <summary>
    /// Deletes the cached configuration file, removes its encryption key and clears the in-memory
    /// configuration, so that subsequent discovery attempts perform a fresh fetch instead of
    /// resolving with possibly corrupted cached data.
    /// </summary>
    public async Task ClearCachedConfiguration()
    {
        try
        {
            var filePath = Path.Combine(FileSystem.AppDataDirectory, CACHED_CONFIG_FILENAME);
            
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            // The key is removed together with the file; keeping the key without the file, or the
            // file without the key, would leave data that can't be read.
            SecureStorage.Remove(ENCRYPTION_KEY_ALIAS);
            _currentConfig = null;
        }
        catch (Exception)
        {
            // Silent failure ensures the app remains usable even if deletion fails
        }
    }

    private async Task<byte[]> EncryptData(string plainText)
    {
        var key = await GetOrCreateEncryptionKey();

        using Aes aes = Aes.Create();

        aes.Key = key;

        // A fresh random IV for each save; it is written in the clear as the first bytes of the
        // output so decryption can read it back.
        aes.GenerateIV();

        using var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

        using var msEncrypt = new MemoryStream();

        await msEncrypt.WriteAsync(aes.IV, 0, aes.IV.Length);

        // Disposing the writer and the crypto stream flushes the final padded block; ToArray must
        // come after this block, or the output would be truncated.
        using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
        using (var swEncrypt = new StreamWriter(csEncrypt))
        {
            await swEncrypt.WriteAsync(plainText);
        }

        return msEncrypt.ToArray();
    }

    private async Task<string> DecryptData(byte[] cipherText)
    {
        var key = await GetOrCreateEncryptionKey();

        using Aes aes = Aes.Create();

        aes.Key = key;

        using var msDecrypt = new MemoryStream(cipherText);

        // The IV length comes from the default AES block size, 16 bytes, which matches the prefix
        // written by EncryptData.
        var iv = new byte[aes.IV.Length];

        await msDecrypt.ReadAsync(iv, 0, iv.Length);

        aes.IV = iv;

        using var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

        using var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read);

        using var srDecrypt = new StreamReader(csDecrypt);
        return await srDecrypt.ReadToEndAsync();
    }

    /// <summary>
    /// Both storage failures are swallowed, so a failed read creates a new key. That key no longer
    /// matches the existing file, and decryption then fails and is treated as no cache.
    /// </summary>
    private async Task<byte[]> GetOrCreateEncryptionKey()
    {
        try
        {
            var base64Key = await SecureStorage.GetAsync(ENCRYPTION_KEY_ALIAS);

            if (!string.IsNullOrEmpty(base64Key))
            {
                return Convert.FromBase64String(base64Key);
            }
        }
        catch (Exception)
        {
        }
        using var rng = RandomNumberGenerator.Create();

        // 32 random bytes give an AES-256 key, stored Base64-encoded in secure storage.
        var key = new byte[32];

        rng.GetBytes(key);

        try
        {
            await SecureStorage.SetAsync(ENCRYPTION_KEY_ALIAS, Convert.ToBase64String(key));
        }
        catch (Exception)
        {
        }

        return key;
    }

}
