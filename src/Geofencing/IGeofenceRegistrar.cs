/*
 * Registers and unregisters circular work-site geofences by site ID, centre coordinates and radius
 * in metres, and lists the active regions.
 */
using Shiny.Locations;

namespace TELTATRO.MobileInfrastructure.Geofencing;

public interface IGeofenceRegistrar
{
    Task RegisterWorkSiteGeofence(
        Guid siteId,
        string siteName,
        double latitude,
        double longitude,
        double radiusInMeters);

    Task UnregisterWorkSiteGeofence(Guid siteId);

    Task<IList<GeofenceRegion>> GetActiveGeofences();
}
