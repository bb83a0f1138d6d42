using MauiConnectivity = Microsoft.Maui.Networking;

namespace TELTATRO.MobileInfrastructure.Connectivity;

/// <summary>
/// Tracks device network state and, separately, server health reported by callers.
/// </summary>
public interface INetworkStatusMonitor
{
    /// <summary>
    /// Reflects network availability, which can be true while the server is down; use
    /// TestConnection for a real round trip.
    /// </summary>
    bool IsOnline { get; }

    MauiConnectivity.NetworkAccess NetworkAccess { get; }

    /// <summary>
    /// Nullable, so handlers may be absent; raisers must check before invoking.
    /// </summary>
    event EventHandler<MauiConnectivity.ConnectivityChangedEventArgs>? ConnectivityChanged;

    /// <summary>
    /// Manually tests connection with a simple HTTP request to a known-good URL.
    /// Useful for verifying actual internet connectivity beyond just network availability.
    /// Uses the current IsOnline state as a shortcut if already known offline.
    /// </summary>
    /// <param name="probeURL">URL to test</param>
    /// <param name="timeout">Timeout for the test request</param>
    Task<bool> TestConnection(
        string probeURL,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// Reports that a server API call has failed, indicating the server health may have changed.
    /// Triggers a server health check if not already in progress.
    /// </summary>
    void ReportServerFailure();

    /// <summary>
    /// Reports that a server API call has succeeded, indicating the server is currently healthy.
    /// Can be used to update server health status without waiting for periodic checks.
    /// </summary>
    void ReportServerSuccess();
}
