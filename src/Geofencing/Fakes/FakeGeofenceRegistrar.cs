/*
 * Stands in for the geofence registrar with no effect: registering and unregistering complete at
 * once, and the active list is always empty.
 */
using Shiny.Locations;

namespace TELTATRO.MobileInfrastructure.Geofencing.Fakes;

public class FakeGeofenceRegistrar : IGeofenceRegistrar
{
    public Task RegisterWorkSiteGeofence(
        Guid siteID, string siteName, double latitude, double longitude, 
        double radiusInMeters)
    {
        return Task.CompletedTask;
    }

    public Task UnregisterWorkSiteGeofence(Guid siteID)
    {
        return Task.CompletedTask;
    }

    public Task<IList<GeofenceRegion>> GetActiveGeofences()
    {
        return Task.FromResult<IList<GeofenceRegion>>(new List<GeofenceRegion>());
    }
}
