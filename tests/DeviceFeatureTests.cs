/*
 * Covers device features resolved from the test app: geofence registration on the phone's location
 * manager, the geofence delegate's notifications and log entries, notification permission, and the
 * current-location query. app.Phone exposes the phone's geofence manager and its record of sent
 * notifications, so tests read back what the code did. Each test starts its own app, so no state
 * is shared between tests.
 */
using Shiny.Locations;
using TELTATRO.Common.Logging;
using TELTATRO.MobileInfrastructure.Geofencing;
using TELTATRO.MobileInfrastructure.Geofencing.Fakes;
using TELTATRO.MobileInfrastructure.Geolocation;
using TELTATRO.MobileInfrastructure.OfflineData.Logging;
using TELTATRO.MobileInfrastructure.UserNotification;

namespace TELTATRO.MobileInfrastructure.Tests;

public class DeviceFeatureTests
{
    [Fact]
    public async Task Registrar_MonitorsWorkSites_OnThePhone()
    {
        var app = TestApp.Start();
        var registrar = app.Get<IGeofenceRegistrar>();

        // Registering a site creates a monitored region named by the site's ID string, with the
        // given centre and radius in meters, notifying on both entry and exit.
        await registrar.RegisterWorkSiteGeofence(FakeSites.Depot, "Depot", 51.5, -0.1, 150);

        var region = app.Phone.Geofences.GetMonitorRegions().Single();
        Assert.Equal((FakeSites.Depot.ToString(), 51.5, 150.0, true, true), (region.Identifier, region.Center.Latitude, region.Radius.TotalMeters, region.NotifyOnEntry, region.NotifyOnExit));
        Assert.Equal([region], await registrar.GetActiveGeofences());

        await registrar.UnregisterWorkSiteGeofence(FakeSites.Depot);
        Assert.Empty(await registrar.GetActiveGeofences());
    }

    [Fact]
    public async Task Registrar_RefusesWithoutLocationPermission()
    {
        var app = TestApp.Start();
        // Built directly with FakeLocationPermissionsHandler in place of the registered handler;
        // registering then throws and leaves the phone with no regions.
        var registrar = new GeofenceRegistrar(app.Phone.Geofences, app.Get<IErrorLogger>(), new FakeLocationPermissionsHandler());

        await Assert.ThrowsAsync<InvalidOperationException>(() => registrar.RegisterWorkSiteGeofence(FakeSites.Depot, "Depot", 1, 1, 100));
        Assert.Empty(app.Phone.Geofences.GetMonitorRegions());
        // On its own, that handler answers true to a request, and FakeGeofenceRegistrar accepts a
        // registration yet reports no active geofences.
        Assert.True(await new FakeLocationPermissionsHandler().RequestLocationPermissionsIfNotGranted());
        await new FakeGeofenceRegistrar().RegisterWorkSiteGeofence(FakeSites.Depot, "Depot", 1, 1, 100);
        Assert.Empty(await new FakeGeofenceRegistrar().GetActiveGeofences());
    }

    [Fact]
    public async Task Delegate_NotifiesAndLogsEntryAndExit_WithTheSiteName()
    {
        var app = TestApp.Start();
        var geofenceDelegate = app.Get<IGeofenceDelegate>();
        // The regions differ only by identifier, which the delegate reads as a site ID.
        GeofenceRegion Region(string id) => new(id, new Position(1, 1), Distance.FromMeters(100), false, true, true);
        var unknownSite = Guid.NewGuid().ToString();

        // A known site is named by its site name and an unknown GUID is shown as is, while an
        // identifier that is not a GUID produces no notification.
        await geofenceDelegate.OnStatusChanged(GeofenceState.Entered, Region(FakeSites.Depot.ToString()));
        await geofenceDelegate.OnStatusChanged(GeofenceState.Exited, Region(unknownSite));
        await geofenceDelegate.OnStatusChanged(GeofenceState.Entered, Region("not-a-site"));

        Assert.Equal([("Entered Site!", "Worker entered site Depot"), ("Exited Site!", $"Worker exited site {unknownSite}")],
            app.Phone.Notifications.Sent.Select(n => (n.Title, n.Message)));
        Assert.All(app.Phone.Notifications.Sent, n => Assert.Equal("geofence", n.Channel));
        var store = app.Get<IOfflineLogStore>();
        // Log entries may arrive after the calls return, so the test polls the offline log store
        // until both worker messages are present.
        await TestApp.Until(async () => (await store.GetAll()).Count(e => e.Message.StartsWith("Worker")) == 2);
    }

    [Fact]
    public async Task NotificationPermission_IsAskedOfTheNotificationManager()
    {
        var app = TestApp.Start();

        Assert.True(await new NotificationPermissionHandler(app.Phone.Notifications).RequestNotificationPermissionsIfNotGranted());
    }

    [Fact]
    public async Task CurrentLocation_IsNull_WithoutALocationService()
    {
        // With no location service, the query returns null instead of throwing.
        Assert.Null(await new GeoLocationQuery(null).GetCurrentLocation());
    }
}
