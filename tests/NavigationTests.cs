/*
 * Tests the navigation service and DIRouteFactory. The first test builds a real Shell inside an
 * Application with a window, registers a route whose pages come from DIRouteFactory, and navigates
 * there and back. The second test checks how the factory gets a page: from the service provider
 * when the type is registered there, otherwise through a parameterless constructor. It also checks
 * that the factory keeps one instance only when asked to.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using TELTATRO.MobileInfrastructure.Navigation;

namespace TELTATRO.MobileInfrastructure.Tests;

/// <summary>
/// The parameterless constructor lets the factory build this page without the container;
/// ContainerOnlyPage has none, so it can only come from the container.
/// </summary>
public class DetailsPage : ContentPage
{
    public DetailsPage() { }
    public DetailsPage(string title) => Title = title;
}

public class ContainerOnlyPage(string title) : ContentPage
{
    public string PageTitle { get; } = title;
}

public class NavigationTests
{
    [Fact]
    public async Task Navigator_GoesToRoutesAndBack_InTheShell()
    {
        var app = TestApp.Start();
        var application = new Application();
        var shell = new Shell();
        shell.Items.Add(new ShellContent { Route = "home", Content = new ContentPage() });
        application.MainPage = shell;
        ((Microsoft.Maui.IApplication)application).CreateWindow(null);
        Routing.RegisterRoute("details", new DIRouteFactory(typeof(DetailsPage)));
        var navigator = app.Get<IAppNavigator>();

        await navigator.NavigateTo("details", new Dictionary<string, object> { ["id"] = 7 });
        // The parameter dictionary is passed with the route; only the page type is checked.
        Assert.IsType<DetailsPage>(Shell.Current.CurrentPage);

        await navigator.GoBack();
        Assert.IsNotType<DetailsPage>(Shell.Current.CurrentPage);
    }

    [Fact]
    public void RouteFactory_TakesPagesFromTheContainer_ElseBuildsThem_AndCachesWhenAsked()
    {
        var services = new ServiceCollection()
            .AddTransient(_ => new DetailsPage("from container"))
            .AddTransient(_ => new ContainerOnlyPage("container only"))
            .BuildServiceProvider();

        Assert.Equal("from container", ((Page)new DIRouteFactory(typeof(DetailsPage)).GetOrCreate(services)).Title);
        // An empty provider makes the factory use the parameterless constructor, so no title is
        // set.
        Assert.Null(((Page)new DIRouteFactory(typeof(DetailsPage)).GetOrCreate(new ServiceCollection().BuildServiceProvider())).Title);
        Assert.Equal("container only", ((ContainerOnlyPage)new DIRouteFactory(typeof(ContainerOnlyPage)).GetOrCreate(services)).PageTitle);

        var cached = new DIRouteFactory(typeof(DetailsPage), cacheInstance: true);
        // With cacheInstance the first page is kept and returned again; without it each call gives
        // a new page.
        Assert.Same(cached.GetOrCreate(services), cached.GetOrCreate(services));
        var fresh = new DIRouteFactory(typeof(DetailsPage));
        Assert.NotSame(fresh.GetOrCreate(services), fresh.GetOrCreate(services));

        // Without a provider and without a parameterless constructor, the page cannot be made, so
        // the factory throws.
        Assert.Throws<InvalidOperationException>(() => new DIRouteFactory(typeof(ContainerOnlyPage)).GetOrCreate());
    }
}
