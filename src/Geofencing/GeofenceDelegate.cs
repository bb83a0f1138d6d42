/*
 * Reacts to geofence transitions by naming the site and announcing entry or exit. A region's
 * identifier is expected to be a site Guid string, as GeofenceRegistrar creates it. The delegate
 * looks the site up through the location provider, sends a local notification, and writes the same
 * message to the system log. Any failure is logged and swallowed, so a transition never throws to
 * the caller.
 */
using TELTATRO.Common.Logging;
using Shiny.Locations;
using Shiny.Notifications;

namespace TELTATRO.MobileInfrastructure.Geofencing;

public class GeofenceDelegate : IGeofenceDelegate
{
    private readonly IErrorLogger _errorLogger;
    private readonly INotificationManager _notificationManager;
    private readonly IGeofenceLocationProvider _geofenceLocationProvider;

    public GeofenceDelegate(
        IErrorLogger errorLogger, 
        INotificationManager notificationManager,
        IGeofenceLocationProvider geofenceLocationProvider)
    {
        _errorLogger = errorLogger;
        _notificationManager = notificationManager;
        _geofenceLocationProvider = geofenceLocationProvider;
    }

    public async Task OnStatusChanged(GeofenceState newStatus, GeofenceRegion region)
    {
        // Regions whose identifier does not parse as a Guid are ignored, with nothing sent or
        // logged.
        try
        {
            // Extract the Site ID from the region identifier
            if (Guid.TryParse(region.Identifier, out var siteId))
            {
                // Resolve the site name using the location provider
                var location = await _geofenceLocationProvider.GetLocationInfo(siteId);
                // When the provider returns no site, the identifier itself, the Guid string,
                // becomes the display name.
                var siteName = location?.SiteName ?? region.Identifier;

                // States other than Entered and Exited fall through with nothing sent or logged.
                switch (newStatus)
                {
                    case GeofenceState.Entered:
                        {
                            string enteredSiteMessage = $"Worker entered site {siteName}";

                            await _notificationManager.Send(
                                "Entered Site!",
                                enteredSiteMessage,
                                "geofence",
                                null
                            );

                            _errorLogger.AddToSystemLog(enteredSiteMessage);
                            break;
                        }
                            
                    case GeofenceState.Exited:
                        {
                            string exitedSiteMessage = $"Worker exited site {siteName}";

                            await _notificationManager.Send(
                                "Exited Site!",
                                exitedSiteMessage,
                                "geofence",
                                null
                            );

                            _errorLogger.AddToSystemLog(exitedSiteMessage);
                            break;
                        }
                }
            }
        }
        catch (Exception ex)
        {
            // Swallowing the exception here keeps a failed lookup or notification from escaping
            // into the geofence callback.
            _errorLogger.AddToErrorLog(ex);
        }
    }
}
