/*
 * Requests notification permissions only when they are not already granted.
 */
namespace TELTATRO.MobileInfrastructure.UserNotification;

public interface INotificationPermissionHandler
{
    Task<bool> RequestNotificationPermissionsIfNotGranted();
}
