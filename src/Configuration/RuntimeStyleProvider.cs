/*
 * Applies XAML style markup at runtime by parsing it into a ResourceDictionary and merging it into
 * the running Application's resources on the main thread. Markup can come from a string, a URL or
 * a resource embedded in an assembly, and every path ends in UpdateStylesFromXAML. Each dictionary
 * added here carries a marker key, which lets later loads and ClearDynamicStyles remove exactly
 * those dictionaries. A stored hash of the last applied markup lets a repeat of the same string
 * return false without reparsing.
 */
using TELTATRO.Common.Logging;
using TELTATRO.MobileInfrastructure.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

using System.Net;
using System.Reflection;

namespace TELTATRO.MobileInfrastructure.Configuration
{
    /// <summary>
    /// Loads XAML-based Style objects at runtime and merges them into the application resources.
    /// In order for a XAML-based Style object to be resolved properly when loaded at runtime,
    /// the required namespaces must be declared with the SAME PREFIX that your XAML uses.
    /// </summary>
    public class RuntimeStyleProvider : IRuntimeStyleProvider
    {
        private readonly IErrorLogger _errorLogger;
        /// <summary>
        /// Read only by CanUpdateDynamicStyles; the loading methods do not consult it themselves.
        /// </summary>
        private readonly IOptionsSnapshot<ConfigurationClientConfiguration> _configurationClientConfigurationSnapshot;

        private readonly string _mockStylesResourceName;
        /// <summary>
        /// Falls back to the entry assembly, then to this library's own assembly.
        /// </summary>
        private readonly Assembly _mockStylesAssembly;
        /// <summary>
        /// The presence of this key, not its value, identifies dictionaries added by this class.
        /// </summary>
        private const string DynamicStyleMarkerKey = "__DynamicStyleMarker__";

        /// <summary>
        /// Owned by this instance and used only by LoadStylesFromURL, with a 30-second timeout per
        /// request.
        /// </summary>
        private readonly HttpClient _httpClient;

        public RuntimeStyleProvider(IErrorLogger errorLogger, IOptionsSnapshot<ConfigurationClientConfiguration> configurationClientConfigurationSnapshot, string mockStylesResourceName, Assembly mockStylesAssembly = null)
        {
            _errorLogger = errorLogger;
            _configurationClientConfigurationSnapshot = configurationClientConfigurationSnapshot;
            _mockStylesResourceName = mockStylesResourceName;
            _mockStylesAssembly = mockStylesAssembly ?? Assembly.GetEntryAssembly() ?? typeof(RuntimeStyleProvider).Assembly;
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>
        /// Hash of the last applied markup; 0 means nothing is applied, so any markup is accepted.
        /// </summary>
        private int _xamlStringHash = 0;
        public async Task<bool> UpdateStylesFromXAML(string xamlString, bool replaceExisting = true)
        {
            try
            {
                // When called off the main thread, the method reruns itself there and returns that
                // run's result, since the application's resource collections are changed on the UI
                // thread.
                if (!MainThread.IsMainThread)
                    return await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        return UpdateStylesFromXAML(xamlString, replaceExisting);
                    });

                // Compares hashes rather than strings, so identical markup is skipped and returns
                // false; the hash is stored before parsing.
                var currentXAMLStringHash = xamlString.GetHashCode();
                if (_xamlStringHash == currentXAMLStringHash)
                    return false;

                _xamlStringHash = currentXAMLStringHash;

                var dict = new ResourceDictionary();
                // The marker goes in before loading, so the dictionary is tagged whatever the
                // markup defines.
                dict.Add(DynamicStyleMarkerKey, true);

                dict.LoadFromXaml(xamlString);

                // With no running Application there is nowhere to merge, so the parsed dictionary
                // is dropped, the hash forgotten so the same markup applies later, and false is returned.
                var merged = Application.Current?.Resources.MergedDictionaries;
                if (merged == null)
                {
                    _xamlStringHash = 0;
                    return false;
                }

                // Remove previous dynamic dictionaries (optional)
                if (replaceExisting)
                    RemovePreviousDynamicStyles(merged);

                // Added last, after any removal, so the new styles sit at the end of the merged
                // list.
                merged.Add(dict);
                return true;
            }
            catch (Exception ex)
            {
                _errorLogger.AddToErrorLog(ex, xamlString, $"[RuntimeStyleProvider] XAML injection failed: {ex.Message}");
                return false;
            }
        }

        public async Task<bool> LoadStylesFromURL(string url)
        {
            try
            {
                var response = await _httpClient.GetAsync(url);

                // A 404 counts as success with nothing applied and returns true; any other failure
                // status returns false.
                if (!response.IsSuccessStatusCode)
                    return response.StatusCode == HttpStatusCode.NotFound;

                var xamlString = await response.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(xamlString))
                    return false;

                return await UpdateStylesFromXAML(xamlString, true);
            }
            catch (Exception ex)
            {
                _errorLogger.AddToErrorLog(
                    ex,
                    url,
                    $"[RuntimeStyleProvider] LoadStylesFromURL failed: {ex.Message}");
                return false;
            }
        }

        public void ClearDynamicStyles()
        {
            try
            {
                if (!MainThread.IsMainThread)
                {
                    // Queues the call on the main thread and returns at once, so the caller cannot
                    // tell when or whether clearing ran.
                    MainThread.BeginInvokeOnMainThread(ClearDynamicStyles);
                    return;
                }

                var merged = Application.Current?.Resources.MergedDictionaries;
                if (merged == null)
                    return;

                RemovePreviousDynamicStyles(merged);
                // Nothing is applied now, so the same markup may be loaded again.
                _xamlStringHash = 0;
            }
            catch (Exception ex)
            {
                _errorLogger.AddToErrorLog(ex, null, $"[RuntimeStyleProvider] ClearDynamicStyles failed: {ex.Message}");
            }
        }

        public bool CanUpdateDynamicStyles()
        {
            return _configurationClientConfigurationSnapshot.Value.ShouldUseDynamicStyles;
        }

        public async Task<bool> LoadMockStylesAsync()
        {
            try
            {
                using var stream = _mockStylesAssembly.GetManifestResourceStream(_mockStylesResourceName);
                // A missing resource name yields false without logging.
                if (stream == null)
                    return false;

                using var reader = new StreamReader(stream);
                var xaml = await reader.ReadToEndAsync();

                return await UpdateStylesFromXAML(xaml, true);
            }
            catch (Exception ex)
            {
                _errorLogger.AddToErrorLog(ex);
                return false;
            }
        }

        /// <summary>
        /// URLs load one after another, and each successful load removes the previous dynamic
        /// dictionaries, so when URLs A and B both load, only B's styles stay merged.
        /// </summary>
        public async Task LoadStylesFromURLs(string[] dynamicStyleURLs)
        {
            foreach (var url in dynamicStyleURLs ?? Array.Empty<string>())
                await LoadStylesFromURL(url);
        }

        private static void RemovePreviousDynamicStyles(ICollection<ResourceDictionary> mergedDictionaries)
        {
            // Collected into a list first, so removing does not change the collection while it is
            // being enumerated.
            var toRemove = mergedDictionaries
                .Where(rd => rd.ContainsKey(DynamicStyleMarkerKey))
                .ToList();

            foreach (var rd in toRemove)
                mergedDictionaries.Remove(rd);
        }
    }
}
