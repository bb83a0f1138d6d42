/*
 * Returns the device's current location, which may be null.
 */
using Microsoft.Maui.Devices.Sensors;

namespace TELTATRO.MobileInfrastructure.Geolocation;

public interface IGeoLocationQuery
{
    Task<Location?> GetCurrentLocation();
}
