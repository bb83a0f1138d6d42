/*
 * Reports any permission request as granted, while the status check always reports not granted.
 */
using Shiny.Locations;

namespace TELTATRO.MobileInfrastructure.Geofencing.Fakes;

public class FakeLocationPermissionsHandler : ILocationPermissionHandler
{
    public Task<bool> RequestLocationPermissionsIfNotGranted()
    {
        return Task.FromResult(true);
    }

    public Task<bool> AreLocationPermissionsGranted()
    {
        return Task.FromResult(false);
    }
}
