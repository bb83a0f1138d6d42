/*
 * Tests the runtime style provider, which loads XAML resource dictionaries at runtime and merges
 * them into Application.Current's resources. StartStyles builds a TestApp with the configuration
 * service and the ShouldUseDynamicStyles flag. It creates a new Application holding one static
 * merged dictionary, and resolves the scoped provider from a new scope. Styles builds a dictionary
 * holding one Accent color, and Accent reads it back from the current application.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using TELTATRO.MobileInfrastructure.Configuration;
using TELTATRO.MobileInfrastructure.ServiceExtensions;

namespace TELTATRO.MobileInfrastructure.Tests;

public class RuntimeStyleTests
{
    private static string Styles(string color) =>
        $"<ResourceDictionary xmlns=\"http://schemas.microsoft.com/dotnet/2021/maui\" xmlns:x=\"http://schemas.microsoft.com/winfx/2009/xaml\"><Color x:Key=\"Accent\">{color}</Color></ResourceDictionary>";

    private static Color Accent => (Color)Application.Current!.Resources["Accent"];

    private static IRuntimeStyleProvider StartStyles(bool useDynamicStyles = true)
    {
        var app = TestApp.Start(builder =>
        {
            builder.Configuration["ConfigurationClientConfiguration:ShouldUseDynamicStyles"] = useDynamicStyles.ToString();
            builder.AddConfigurationService();
        });
        var application = new Application();
        // The static dictionary lets the tests check that clearing dynamic styles leaves other
        // dictionaries in place.
        application.Resources.MergedDictionaries.Add(new ResourceDictionary { ["Static"] = true });
        return app.Services.CreateScope().ServiceProvider.GetRequiredService<IRuntimeStyleProvider>();
    }

    [Fact]
    public async Task Styles_AreMergedIntoTheApplication_AndReplacedAndCleared()
    {
        var provider = StartStyles();

        Assert.True(await provider.UpdateStylesFromXAML(Styles("#FF0000")));
        Assert.Equal(Colors.Red, Accent);
        // Applying the same XAML again returns false.
        Assert.False(await provider.UpdateStylesFromXAML(Styles("#FF0000")));

        Assert.True(await provider.UpdateStylesFromXAML(Styles("#0000FF")));
        Assert.Equal(Colors.Blue, Accent);
        // The static dictionary plus one dynamic one: the new styles replaced the old ones instead
        // of being added beside them.
        Assert.Equal(2, Application.Current.Resources.MergedDictionaries.Count);

        // The mock styles come from the embedded resource named in TestApp.
        Assert.True(await provider.LoadMockStylesAsync());
        Assert.Equal(Color.FromArgb("#00AA00"), Accent);

        provider.ClearDynamicStyles();
        Assert.False(Application.Current.Resources.TryGetValue("Accent", out _));
        Assert.True(Application.Current.Resources.TryGetValue("Static", out _));
        Assert.True(provider.CanUpdateDynamicStyles());
        // With the flag set to false, the provider reports that it cannot update styles.
        Assert.False(StartStyles(useDynamicStyles: false).CanUpdateDynamicStyles());
    }

    [Fact]
    public async Task Styles_AreLoadedFromURLs_WithAMissingSheetCountingAsLoaded()
    {
        using var server = new Listener(r => r.Path switch
        {
            "/red.xaml" => (200, Styles("#FF0000")),
            "/green.xaml" => (200, Styles("#00FF00")),
            "/missing.xaml" => (404, ""),
            _ => (500, "")
        });
        var provider = StartStyles();

        Assert.True(await provider.LoadStylesFromURL(server.URL + "red.xaml"));
        Assert.Equal(Colors.Red, Accent);
        // A 404 counts as loaded and leaves the colors unchanged, while a 500 returns false.
        Assert.True(await provider.LoadStylesFromURL(server.URL + "missing.xaml"));
        Assert.False(await provider.LoadStylesFromURL(server.URL + "broken.xaml"));
        Assert.Equal(Colors.Red, Accent);

        await provider.LoadStylesFromURLs([server.URL + "green.xaml", server.URL + "red.xaml"]);
        // The sheets are applied in the given order, so the last one, red, wins.
        Assert.Equal(Colors.Red, Accent);
        // The five requests are three single loads and the two in the list.
        Assert.Equal(5, server.Requests.Count);
    }
}
