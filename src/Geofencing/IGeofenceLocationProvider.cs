/*
 * Looks up location details for a geofence ID, which may be null.
 */
namespace TELTATRO.MobileInfrastructure.Geofencing;

public interface IGeofenceLocationProvider
{
    Task<GeofenceLocationInfo?> GetLocationInfo(Guid geofenceId);
}
