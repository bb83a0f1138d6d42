/*
 * Stands in for the notification manager where notifications are unavailable: it reports access as
 * Disabled and throws NotSupportedException from every other member.
 */
using Shiny;
using Shiny.Notifications;

namespace TELTATRO.MobileInfrastructure.UserNotification.Fakes;

sealed class FakeNotificationManager : INotificationManager
{
   
    public void AddChannel(Channel channel)
    {
        throw new NotSupportedException();
    }

    public Task Cancel(int id)
    {
        throw new NotSupportedException();
    }

    public Task Cancel(CancelScope cancelScope = CancelScope.All)
    {
        throw new NotSupportedException();
    }

    public void ClearChannels()
    {
        throw new NotSupportedException();
    }

    public Channel? GetChannel(string channelId)
    {
        throw new NotSupportedException();
    }

    public IList<Channel> GetChannels()
    {
        throw new NotSupportedException();
    }

    public Task<Notification> GetNotification(int notificationId)
    {
        throw new NotSupportedException();
    }

    public Task<IList<Notification>> GetPendingNotifications()
    {
        throw new NotSupportedException();
    }

    public void RemoveChannel(string channelId)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Returns Disabled whatever flags are passed, so NotificationPermissionHandler reports false
    /// and callers never get as far as the throwing members.
    /// </summary>
    public Task<AccessState> RequestAccess(AccessRequestFlags flags = AccessRequestFlags.None)
     => Task.FromResult(AccessState.Disabled);

    public Task Send(Notification notification)
    {
        throw new NotSupportedException();
    }
}
