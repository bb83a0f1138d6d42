/*
 * Asks the notification manager for access with default flags and reports whether access is
 * available.
 */
using TELTATRO.MobileInfrastructure.UserNotification;
using Shiny;
using Shiny.Notifications;

namespace TELTATRO.MobileInfrastructure.UserNotification;

public class NotificationPermissionHandler : INotificationPermissionHandler
{
    private readonly INotificationManager _notificationManager;
    public NotificationPermissionHandler(INotificationManager notificationManager)
    {
        _notificationManager = notificationManager;
    }

    /// <summary>
    /// Requests access on every call; any state other than Available, including Disabled, returns
    /// false.
    /// </summary>
    public async Task<bool> RequestNotificationPermissionsIfNotGranted()
    {
        var state = await _notificationManager.RequestAccess();
        return state == AccessState.Available;
    }
}
