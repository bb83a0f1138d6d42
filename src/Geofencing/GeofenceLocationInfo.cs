/*
 * Pairs a site's Guid with the display name used in geofence messages.
 */
namespace TELTATRO.MobileInfrastructure.Geofencing;

public class GeofenceLocationInfo
{
    public Guid ID { get; init; }
    public string SiteName { get; init; } = string.Empty;
}
