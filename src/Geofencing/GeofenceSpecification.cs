/*
 * Holds a circle's centre coordinates and radius, settable through the properties or the
 * three-argument constructor.
 */
namespace TELTATRO.MobileInfrastructure.Geofencing;

public class GeofenceSpecification
{
    public GeofenceSpecification()
    {
    }

    public GeofenceSpecification(double latitude, double longitude, double radius)
    {
        Latitude = latitude;
        Longitude = longitude;
        Radius = radius;
    }

    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double Radius { get; set; }
}
