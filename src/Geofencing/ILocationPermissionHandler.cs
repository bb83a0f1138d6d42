/*
 * Checks whether location permissions are granted, or requests them if not.
 */
namespace TELTATRO.MobileInfrastructure.Geofencing;

public interface ILocationPermissionHandler
{
    Task<bool> RequestLocationPermissionsIfNotGranted();

    Task<bool> AreLocationPermissionsGranted();
}
