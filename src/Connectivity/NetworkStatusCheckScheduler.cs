/*
 * Keeps probing a configured URL in a background loop so backend reachability is known, and logs a
 * warning when it returns after a failed probe. Start subscribes to platform connectivity changes
 * and launches the first loop. Whenever internet access is reported, the running loop is cancelled
 * and a new one starts with its own token. The loop and the event handler share the offline flag.
 */
using System;
using TELTATRO.Common.Logging;
using Shiny;
using Microsoft.Maui.Networking;

namespace TELTATRO.MobileInfrastructure.Connectivity
{
	public class NetworkStatusCheckScheduler : IShinyStartupTask
	{
		private readonly INetworkStatusMonitor _connectionStatus;
		private readonly NetworkStatusCheckOptions _networkStatusCheckOptions;
		private readonly IErrorLogger _errorLogger;
		private CancellationTokenSource? _probeCancellationTokenSource;
		private Task? _probeLoopTask;
		/// <summary>
		/// Set from each probe result and by the handler on loss of internet; the restored warning
		/// needs it to be true.
		/// </summary>
		private bool _wasOfflineLastCheck = false;

		public NetworkStatusCheckScheduler(
			INetworkStatusMonitor connectionStatus,
			NetworkStatusCheckOptions networkStatusCheckOptions,
			IErrorLogger errorLogger)
		{
			_connectionStatus = connectionStatus;
			_networkStatusCheckOptions = networkStatusCheckOptions;
			_errorLogger = errorLogger;
		}

		public async void Start()
		{
			_connectionStatus.ConnectivityChanged += OnConnectivityChanged;

			// Start probe loop
			_probeCancellationTokenSource = new CancellationTokenSource();
			// We may change the URL we'll use to ping after the app is running,
			// so I think we need to "queue up" a new token source each
			// time the connection is re-established, and at app startup
			// as well. 
			_probeLoopTask = Probe(_probeCancellationTokenSource.Token);

			await Task.CompletedTask;
		}

		private void OnConnectivityChanged(object? sender, ConnectivityChangedEventArgs e)
		{
			// Any access level other than Internet only marks the state offline, and the running
			// loop keeps going.
			if (e.NetworkAccess == NetworkAccess.Internet)
			{
				// Came back online, restart probe
				_probeCancellationTokenSource?.Cancel();
				_probeCancellationTokenSource = new CancellationTokenSource();
				_probeLoopTask = Probe(_probeCancellationTokenSource.Token);
			}
			else
			{
				// Went offline, mark it
				_wasOfflineLastCheck = true;
			}
		}

		public async Task Probe(CancellationToken cancellationToken)
		{
			// Offline waits grow by half after each failed probe, up to the maximum, and a success
			// resets them; with the defaults they run 5, 7.5, 11.25, 16.875, 25.3, 38.0, 57.0 and
			// then 60 seconds.
			TimeSpan currentBackoff = _networkStatusCheckOptions.OfflineBackoffInitial;

			while (!cancellationToken.IsCancellationRequested)
			{
				try
				{
					// Skip if using placeholder or empty URL
					if (string.IsNullOrEmpty(_networkStatusCheckOptions.ProbeThisURL) || 
					    _networkStatusCheckOptions.ProbeThisURL.Contains("placeholder.local"))
					{
						// The URL is re-read on each pass, so one set after startup is picked up
						// within the next 5-second step.
						await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
						continue;
					}

					bool isOnline = await _connectionStatus.TestConnection(
						_networkStatusCheckOptions.ProbeThisURL,
						_networkStatusCheckOptions.ProbeTimeout,
						cancellationToken);

					if (isOnline && _wasOfflineLastCheck)
					{
						_errorLogger.AddWarningToErrorLog(
							$"Backend connectivity restored: {_networkStatusCheckOptions.ProbeThisURL}");
					}

					_wasOfflineLastCheck = !isOnline;

					TimeSpan interval;
					if (isOnline)
					{
						interval = _networkStatusCheckOptions.OnlineProbeInterval;
						currentBackoff = _networkStatusCheckOptions.OfflineBackoffInitial;
					}
					else
					{
						interval = currentBackoff;
						currentBackoff = TimeSpan.FromMilliseconds(
							Math.Min(
								currentBackoff.TotalMilliseconds * 1.5,
								_networkStatusCheckOptions.OfflineBackoffMax.TotalMilliseconds));
					}

					await Task.Delay(interval, cancellationToken);
				}
				catch (OperationCanceledException)
				{
					// Cancellation from a delay ends this loop, which is how a restart retires the
					// previous one.
					break;
				}
				catch (Exception ex)
				{
					_errorLogger.AddToErrorLog(ex, "Probe loop error");
					await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
				}
			}
		}
	}
}
