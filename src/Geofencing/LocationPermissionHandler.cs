/*
 * Checks and requests location permission through MAUI Permissions, and counts either always or
 * when-in-use access as granted.
 */
using TELTATRO.Common.Logging;
using Shiny.Locations;

namespace TELTATRO.MobileInfrastructure.Geofencing;

public class LocationPermissionHandler(IErrorLogger errorLogger, IGeofenceManager geofenceManager)
    : ILocationPermissionHandler
{
    /// <summary>
    /// Once a request has completed, later calls only check the status, so this instance prompts
    /// the user once at most.
    /// </summary>
    private bool _hasRequestedPermissions;

    public async Task<bool> RequestLocationPermissionsIfNotGranted()
    {
        try
        {
            if (_hasRequestedPermissions)
            {
                return await AreLocationPermissionsGranted();
            }

            var status = await Permissions.RequestAsync<Permissions.LocationAlways>();
            // Falls back to asking for when-in-use access when always access is refused.
            if (status != PermissionStatus.Granted)
            {
                status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            }

            _hasRequestedPermissions = true;

            return status == PermissionStatus.Granted;
        }
        catch (Exception ex)
        {
            // Any failure counts as not granted and leaves the flag unset, so a later call prompts
            // again.
            errorLogger.AddToErrorLog(ex);
            return false;
        }
    }

    public async Task<bool> AreLocationPermissionsGranted()
    {
        var status = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
        if (status != PermissionStatus.Granted)
        {
            status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
        }
        return status == PermissionStatus.Granted;
    }
}
