using System;

namespace TELTATRO.MobileInfrastructure.Connectivity
{
	/// <summary>
	/// Timing for the reachability probe. Offline waits start at OfflineBackoffInitial and grow up
	/// to OfflineBackoffMax.
	/// </summary>
	public class NetworkStatusCheckOptions
	{
		/// <summary>
		/// Gets a URL that exists and contains an HTML doc or JSON or something else
		/// that looks like meaningful web content.
		/// Some URL that the mobile app can GET to see that the network is functioning is best.
		/// </summary>
		public string ProbeThisURL
		{
			get => _probeThisURL;
			set => _probeThisURL = value;
		}
		
		private string _probeThisURL = string.Empty;

		/// <summary>
		/// These defaults are a 1-minute wait while online, 5 s rising to 60 s while offline, and a
		/// 12 s limit for each probe.
		/// </summary>
		public TimeSpan OnlineProbeInterval { get; set; } = TimeSpan.FromMinutes(1);
		public TimeSpan OfflineBackoffInitial { get; set; } = TimeSpan.FromSeconds(5);
		public TimeSpan OfflineBackoffMax { get; set; } = TimeSpan.FromMinutes(1);
		public TimeSpan ProbeTimeout { get; set; } = TimeSpan.FromSeconds(12);
	}
}
