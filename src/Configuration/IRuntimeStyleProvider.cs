using TELTATRO.Common.Http;
using TELTATRO.Common.Logging;
using Microsoft.Maui.Controls;

namespace TELTATRO.MobileInfrastructure.Configuration;

/// <summary>
/// Applies styles at run time on top of the default XAML resources.
/// </summary>
public interface IRuntimeStyleProvider
{
    /// <summary>Replaces XAML at runtime with existing XAML value - meant for MOCK OR TESTING PURPOSES ONLY</summary>
    Task<bool> UpdateStylesFromXAML(string xamlString, bool replaceExisting = true);

    /// <summary>Loads (and merges) the provided Dynamic Stylesheet Urls into the current style dictionary.  A null value resets to default values</summary>
    /// <param name="url">A string Url pointing to a Dynamic Resources Stylesheet stored in a format that can be loaded by the Microsoft.Maui.Controls.Xaml.XamlReader.Parse() method.</param>
    /// <returns> REturns bool indicating whether update was successful</returns>
    Task<bool> LoadStylesFromURL(string url);

    /// <summary>Clears all dynamic styles and reverts to default XAML-based styles</summary>
    void ClearDynamicStyles();

    /// <summary>Checks if the app is in a state where dynamic styles can be applied</summary>
    /// <returns>True if dynamic styles can be updated (typically when navigation is available)</returns>
    bool CanUpdateDynamicStyles();

    /// <summary>Clears all dynamic styles, loads a Mock style file and updates styles if possible</summary>
    Task<bool> LoadMockStylesAsync();

    /// <summary>
    /// Loads several stylesheet URLs in turn; the order decides which style wins when keys collide,
    /// assuming later merges override earlier ones.
    /// </summary>
    Task LoadStylesFromURLs(string[] dynamicStyleURLs);
}
