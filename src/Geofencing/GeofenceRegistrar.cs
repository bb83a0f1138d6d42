/*
 * Registers and removes work-site geofences with the Shiny geofence manager. Each region is keyed
 * by the site's Guid as a string, so GeofenceDelegate can parse it back. Before registering, the
 * code checks, without prompting, that location permission is granted.
 */
using TELTATRO.Common.Logging;
using Shiny;
using Shiny.Locations;

namespace TELTATRO.MobileInfrastructure.Geofencing;

public class GeofenceRegistrar(
    IGeofenceManager geofenceManager,
    IErrorLogger errorLogger,
    ILocationPermissionHandler locationPermissionHandler) 
    : IGeofenceRegistrar
{
    private readonly IGeofenceManager _geofenceManager = geofenceManager;
    private readonly IErrorLogger _errorLogger = errorLogger;
    private readonly ILocationPermissionHandler _locationPermissionHandler = locationPermissionHandler;

    public async Task RegisterWorkSiteGeofence(
        Guid siteId, string siteName, double latitude, double longitude, double radiusInMeters)
    {
        try
        {
            if (!await _locationPermissionHandler.AreLocationPermissionsGranted())
            {
                throw new InvalidOperationException("Location permissions are required to set up geofences");
            }
            
            // The three flags after the radius are positional; in Shiny's GeofenceRegion they mean
            // single use off, notify on entry and notify on exit.
            var siteRegion = new GeofenceRegion(
                siteId.ToString(),
                new Position(latitude, longitude),
                Distance.FromMeters(radiusInMeters),
                false,
                true,
                true
            );

            await _geofenceManager.StartMonitoring(siteRegion);
            _errorLogger.AddToSystemLog($"Registered geofence for site {siteName}");
        }
        catch (Exception ex)
        {
            // Failures, including missing permission, are logged and then rethrown, so the caller
            // still sees them.
            _errorLogger.AddToErrorLog(ex);
            throw;
        }
    }

    public async Task UnregisterWorkSiteGeofence(Guid siteId)
    {
        await _geofenceManager.StopMonitoring(siteId.ToString());
    }

    public Task<IList<GeofenceRegion>> GetActiveGeofences()
    {
        // Wraps the manager's synchronous region list in a completed task.
        return Task.FromResult(_geofenceManager.GetMonitorRegions());
    }
}
