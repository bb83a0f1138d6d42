/*
 * Returns the device's current location at medium accuracy, asking for when-in-use permission
 * first if needed. It returns null when no geolocation service was supplied or permission is
 * refused.
 */
namespace TELTATRO.MobileInfrastructure.Geolocation;

using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices.Sensors;
using System;
using System.Threading.Tasks;

public sealed class GeoLocationQuery : IGeoLocationQuery
{
    private readonly IGeolocation? _geolocation;

    public GeoLocationQuery(IGeolocation? geolocation)
    {
        _geolocation = geolocation;
    }

    public async Task<Location?> GetCurrentLocation()
    {
        if (_geolocation != null)
        {
            var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();

            if (status != PermissionStatus.Granted)
            {
                status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            }
            
            if (status == PermissionStatus.Granted)
            {
                var request = new GeolocationRequest
                {
                    DesiredAccuracy = GeolocationAccuracy.Medium,
                    Timeout = TimeSpan.FromSeconds(30)
                };

                // The 30-second timeout limits how long the request waits for a fix.
                return await _geolocation.GetLocationAsync(request);
            }
            else
            {
                // A refusal is only written to the console; the caller gets null.
                Console.WriteLine("Location permission not granted.");
            }
        }

        return null;
    }
}
