// Stand-in for Shiny, Shiny.Locations and Shiny.Notifications (not served by any registry): the
// startup task, geofence and notification contracts that the library calls, with the notification
// Send extension.
namespace Shiny
{
    public interface IShinyStartupTask
    {
        void Start();
    }

    /// <summary>
    /// Only Disabled and Available exist in this stub; Shiny's AccessState also has states such as
    /// Denied, Restricted and NotSupported.
    /// </summary>
    public enum AccessState
    {
        Disabled,
        Available
    }
}

namespace Shiny.Locations
{
    public record Position(double Latitude, double Longitude);

    public record Distance(double TotalMeters)
    {
        public static Distance FromMeters(double meters) => new(meters);
    }

    public record GeofenceRegion(
        string Identifier,
        Position Center,
        Distance Radius,
        bool SingleUse,
        bool NotifyOnEntry,
        bool NotifyOnExit);

    public enum GeofenceState
    {
        Entered,
        Exited
    }

    public interface IGeofenceManager
    {
        Task StartMonitoring(GeofenceRegion region);
        Task StopMonitoring(string identifier);
        IList<GeofenceRegion> GetMonitorRegions();
    }

    public interface IGeofenceDelegate
    {
        Task OnStatusChanged(GeofenceState newStatus, GeofenceRegion region);
    }
}

namespace Shiny.Notifications
{
    public class Channel
    {
        public string Identifier { get; set; }
    }

    public class Notification
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string Channel { get; set; }
        public DateTimeOffset? ScheduleDate { get; set; }
    }

    /// <summary>
    /// Only All exists here; Shiny's CancelScope also offers DisplayedOnly and Pending.
    /// </summary>
    public enum CancelScope
    {
        All
    }

    [Flags]
    public enum AccessRequestFlags
    {
        None = 0
    }

    public interface INotificationManager
    {
        void AddChannel(Channel channel);
        Task Cancel(int id);
        Task Cancel(CancelScope cancelScope = CancelScope.All);
        void ClearChannels();
        Channel? GetChannel(string channelId);
        IList<Channel> GetChannels();
        Task<Notification> GetNotification(int notificationId);
        Task<IList<Notification>> GetPendingNotifications();
        void RemoveChannel(string channelId);
        Task<AccessState> RequestAccess(AccessRequestFlags flags = AccessRequestFlags.None);
        Task Send(Notification notification);
    }

    public static class NotificationManagerExtensions
    {
        public static Task Send(this INotificationManager notificationManager, string title, string message, string channel, DateTimeOffset? scheduleDate)
            => notificationManager.Send(new Notification { Title = title, Message = message, Channel = channel, ScheduleDate = scheduleDate });
    }
}
