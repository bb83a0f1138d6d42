/*
 * Starts draining the offline command queue whenever the network monitor reports a connectivity
 * change while online, as a Shiny startup task that only subscribes to the event.
 */
using TELTATRO.MobileInfrastructure.CommandProcessing;
using TELTATRO.MobileInfrastructure.Connectivity;
using Microsoft.Maui.Networking;
using Shiny;

namespace TELTATRO.MobileInfrastructure.BackgroundServices
{
    public class CommandQueueConnectivityTrigger : IShinyStartupTask
    {
        private readonly ICommandQueueProcessor _commandProcessor;
        private readonly INetworkStatusMonitor _networkStatusMonitor;

        public CommandQueueConnectivityTrigger(
            ICommandQueueProcessor commandProcessor,
            INetworkStatusMonitor networkStatusMonitor)
        {
            _commandProcessor = commandProcessor;
            _networkStatusMonitor = networkStatusMonitor;
        }

        public void Start()
        {
            // Subscribed once at startup and never removed.
            _networkStatusMonitor.ConnectivityChanged += OnConnectivityChanged;
        }

        /// <summary>
        /// Runs only when a change leaves the device online; any failure is caught and dropped so
        /// nothing escapes this async void handler.
        /// </summary>
        private async void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            if (_networkStatusMonitor.IsOnline)
            {
                try
                {
                    await _commandProcessor.ProcessCommandsOnDemand();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
