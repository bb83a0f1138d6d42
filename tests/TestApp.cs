/*
 * Builds the library into a MAUI app through MauiApp.CreateBuilder, on a fresh Stubs.Phone placed
 * in a new temporary directory. Start registers the library's services together with fakes for
 * data lists, sites and location permission. It also clears the device registration cache and
 * resets RetryPolicies, because these statics outlive each app. Tests run one at a time because of
 * this shared static state and the shared Application.Current. After the build, Start runs each
 * Shiny startup task itself. Until polls a condition for whatever the library writes in the
 * background.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Shiny;
using Shiny.Locations;
using TELTATRO.Common.Http;
using TELTATRO.Common.Logging;
using TELTATRO.Common.SessionState;
using TELTATRO.CRUD.DataAccess;
using TELTATRO.MobileInfrastructure.BackgroundServices;
using TELTATRO.MobileInfrastructure.CommandProcessing;
using TELTATRO.MobileInfrastructure.Configuration;
using TELTATRO.MobileInfrastructure.Core.DeviceSetup;
using TELTATRO.MobileInfrastructure.Core.Identity;
using TELTATRO.MobileInfrastructure.Geofencing;
using TELTATRO.MobileInfrastructure.Identity;
using TELTATRO.MobileInfrastructure.Logging;
using TELTATRO.MobileInfrastructure.Navigation;
using TELTATRO.MobileInfrastructure.OfflineData;
using TELTATRO.MobileInfrastructure.OfflineData.Logging;
using TELTATRO.MobileInfrastructure.OfflineData.ServiceExtensions;
using TELTATRO.MobileInfrastructure.ServiceExtensions;
using TELTATRO.MobileInfrastructure.SessionState;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TELTATRO.MobileInfrastructure.Tests;

/// <summary>
/// Builds the app the way a MAUI app's MauiProgram does, on a new phone stand-in.
/// </summary>
internal sealed class TestApp
{
    public const string Api = "Api";
    public const string DeviceAuth = "DeviceAuth";
    /// <summary>
    /// The template's placeholder takes the tenant code, giving paths such as api/ACME/logs.
    /// </summary>
    public const string LogEndpointTemplate = "api/{0}/logs";

    public Stubs.Phone Phone { get; private init; }
    public IServiceProvider Services { get; private init; }

    public T Get<T>() => Services.GetRequiredService<T>();

    public static TestApp Start(Action<MauiAppBuilder> configure = null)
    {
        // The cached registration is static, so it is cleared first; otherwise an earlier test's
        // device would carry over.
        DeviceRegistrationManager.InvalidateCache().GetAwaiter().GetResult();
        RetryPolicies.NumberOfRetries = 1;
        // Each call gets a new temporary directory, so no SQLite file carries over from an earlier
        // app.
        var phone = Stubs.Phone.Install(Directory.CreateTempSubdirectory("mobile-infrastructure-tests").FullName);

        var builder = MauiApp.CreateBuilder();
        phone.Register(builder.Services);
        builder.Services.AddRuntimeHttpClientsForServices(Api, DeviceAuth);
        builder.Services.AddNetworkStatusMonitoring();
        builder.Services.AddMobileInfrastructure();

        // The store gets its own logger instance, and the device manager as a delegate, so the
        // manager is only resolved when the store asks for it.
        builder.Services.AddSingleton<IOfflineLogStore>(sp => new SQLiteOfflineLogStore(
            Path.Combine(FileSystem.AppDataDirectory, StorageConstants.LogDatabase),
            new MauiErrorLogger(null),
            () => sp.GetRequiredService<IDeviceRegistrationManager>()));
        builder.Services.AddSingleton<IErrorLogger, MauiErrorLogger>();
        builder.Services.AddSingleton<IDeviceRegistrationManager>(sp => new DeviceRegistrationManager(
            sp.GetRequiredService<IRuntimeHttpClientFactory>(), sp.GetRequiredService<ISecureStorage>(), DeviceAuth));
        builder.Services.AddSingleton<IPINAuthenticationProvider, PINAuthenticationProvider>();
        builder.Services.AddSingleton<IUserSessionState, MauiUserSessionState>();
        // A single processor instance serves both as the queue processor and as the hosted
        // service.
        builder.Services.AddSingleton<UnifiedCommandProcessor>();
        builder.Services.AddSingleton<ICommandQueueProcessor>(sp => sp.GetRequiredService<UnifiedCommandProcessor>());
        builder.Services.AddHostedService(sp => sp.GetRequiredService<UnifiedCommandProcessor>());
        // Log sync is a plain singleton here, so tests call SyncLogsOnDemand themselves.
        builder.Services.AddSingleton(sp => new LogSyncHostedService(
            sp.GetRequiredService<IConnectivity>(), sp.GetRequiredService<IDeviceRegistrationManager>(),
            sp.GetRequiredService<IRuntimeHttpClientFactory>(), sp.GetRequiredService<IOfflineLogStore>(),
            Api, LogEndpointTemplate));
        builder.Services.AddSingleton<IShinyStartupTask, CommandQueueConnectivityTrigger>();
        builder.Services.AddSingleton<IGeofenceRegistrar, GeofenceRegistrar>();
        builder.Services.AddSingleton<IGeofenceDelegate, GeofenceDelegate>();
        builder.Services.AddSingleton<IAppNavigator>(new DINavigationService(["fast"]));
        // The provider is scoped because it takes an IOptionsSnapshot; the mock styles are read
        // from this assembly's embedded resource.
        builder.Services.AddScoped<IRuntimeStyleProvider>(sp => new RuntimeStyleProvider(
            sp.GetRequiredService<IErrorLogger>(),
            sp.GetRequiredService<IOptionsSnapshot<ConfigurationClientConfiguration>>(),
            "TELTATRO.MobileInfrastructure.Tests.MockStyles.xaml",
            typeof(TestApp).Assembly));
        builder.Services.AddSingleton<IDataListQuery, FakeDataListQuery>();
        builder.Services.AddSingleton<IGeofenceLocationProvider, FakeSites>();
        builder.Services.AddSingleton<ILocationPermissionHandler, GrantedLocationPermission>();
        // The test's configure step runs last, so it can add to or change what is registered
        // above.
        configure?.Invoke(builder);

        var app = new TestApp { Phone = phone, Services = builder.Build().Services };
        // Startup tasks, such as the command queue's connectivity trigger, are started here on the
        // built provider.
        foreach (var startupTask in app.Services.GetServices<IShinyStartupTask>())
            startupTask.Start();
        return app;
    }

    /// <summary>
    /// Waits for what the library writes in the background.
    /// </summary>
    public static async Task Until(Func<Task<bool>> condition, int timeoutMilliseconds = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
        // The condition is checked before each wait, so one already true returns at once;
        // otherwise polling runs every 50 ms until the deadline passes.
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The condition was not met in time.");
            await Task.Delay(50);
        }
    }
}

/// <summary>
/// The app's data-list client: answers from lists the test sets, and counts the fetches.
/// </summary>
internal sealed class FakeDataListQuery : IDataListQuery
{
    /// <summary>
    /// Lists are keyed by data list name, and each value is cast to IEnumerable of T, so it must
    /// hold that element type, for example Site[].
    /// </summary>
    public Dictionary<string, object> Lists { get; } = new();
    public List<string> Fetches { get; } = new();
    public Exception Failure { get; set; }

    public Task<IEnumerable<T>> GetDataListItems<T>(string dataStoreName, string dataListName)
    {
        // The fetch is recorded before the failure check, so failed fetches are counted too.
        Fetches.Add($"{dataStoreName}/{dataListName}");
        if (Failure != null)
            throw Failure;
        // A list name that was never set gives null rather than an empty sequence.
        return Task.FromResult(Lists.TryGetValue(dataListName, out var list) ? (IEnumerable<T>)list : null);
    }
}

/// <summary>
/// The app's work sites.
/// </summary>
internal sealed class FakeSites : IGeofenceLocationProvider
{
    /// <summary>
    /// A new ID is made each run; every other ID gets null.
    /// </summary>
    public static readonly Guid Depot = Guid.NewGuid();

    public Task<GeofenceLocationInfo> GetLocationInfo(Guid geofenceId)
        => Task.FromResult(geofenceId == Depot ? new GeofenceLocationInfo { ID = Depot, SiteName = "Depot" } : null);
}

/// <summary>
/// A phone on which location permission was granted; MAUI's Permissions only run on a device.
/// </summary>
internal sealed class GrantedLocationPermission : ILocationPermissionHandler
{
    public Task<bool> RequestLocationPermissionsIfNotGranted() => Task.FromResult(true);
    public Task<bool> AreLocationPermissionsGranted() => Task.FromResult(true);
}
