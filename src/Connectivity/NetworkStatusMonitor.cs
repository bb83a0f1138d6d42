using TELTATRO.Common.Logging;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Networking;

namespace TELTATRO.MobileInfrastructure.Connectivity;

/// <summary>
/// Wraps MAUI IConnectivity to provide connectivity status monitoring.
/// Handles connectivity changed events fired by MAUI, updates cached status,
/// and re-exposes a shared event so the offline mode strategy does not need
/// to depend on MAUI directly.
/// </summary>
public class NetworkStatusMonitor : INetworkStatusMonitor, IDisposable
{
    // Lock object to ensure thread-safe access to the cached reachability state
    private readonly object _reachabilityLock = new();
    /// <summary>
    /// Starts as reachable so IsOnline follows the OS network state alone until a probe or a
    /// reported server interaction says otherwise.
    /// </summary>
    private bool _isServerReachable = true;

    private readonly IConnectivity _connectivity;
    private readonly IErrorLogger _errorLogger;
    private readonly IHttpClientFactory _httpClientFactory;
    private bool _disposed;

    public NetworkStatusMonitor(IConnectivity connectivity, IErrorLogger errorLogger, IHttpClientFactory httpClientFactory)
    {
        _connectivity = connectivity;
        _errorLogger = errorLogger;
        _httpClientFactory = httpClientFactory;
        // Subscribed for the whole lifetime of this instance; Dispose is the only place that
        // unsubscribes, so an undisposed monitor stays attached to the connectivity source.
        _connectivity.ConnectivityChanged += OnOSConnectivityChanged;
    }

    public bool IsOnline
    {
        get
        {
            lock (_reachabilityLock)
            {
                // Online only when the OS reports internet access AND the server is reachable
                return _connectivity.NetworkAccess == NetworkAccess.Internet && _isServerReachable;
            }
        }
    }

    public NetworkAccess NetworkAccess => _connectivity.NetworkAccess;

    public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

    // Private method declarations
    private void OnOSConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
    {
        // When the network drops entirely, mark the server as unreachable so that
        // subscribers see IsOnline = false and the server probe is skipped until recovery
        if (e.NetworkAccess != NetworkAccess.Internet)
        {
            // The old value is read and the flag is cleared under one lock, so only one of several
            // concurrent callers sees the reachable-to-unreachable transition and logs it.
            bool wasReachable;
            lock (_reachabilityLock)
            {
                wasReachable = _isServerReachable;
                _isServerReachable = false;
            }

            // Only log when transitioning from reachable to unreachable (avoid repeated messages)
            if (wasReachable)
            {
                _errorLogger.AddWarningToErrorLog("Server marked unreachable due to OS network loss", LogMetaData.None);
            }
        }
        // The OS event is always forwarded, even when internet access returns; the server flag is
        // not restored here and stays false until ReportServerSuccess runs.
        ConnectivityChanged?.Invoke(this, e);
    }

    // Public methods
    /// <summary>
    /// Tests actual server reachability by sending a lightweight GET request to the configured probe URL.
    /// Returns true if the server responds with a success status, false otherwise or if unreachable/timeout.
    /// Updates IsOnline cache based on result.
    /// </summary>
    public async Task<bool> TestConnection(string probeURL, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        // Check OS-level network access first — if no internet, server is definitely unreachable
        if (_connectivity.NetworkAccess != NetworkAccess.Internet)
        {
            // Without OS internet access no request is sent, and the server is still marked
            // unreachable so IsOnline stays consistent.
            ReportServerFailure();
            return false;
        }

        try
        {
            // The linked source honours both the caller's token and the optional timeout; with no
            // timeout the request is bounded only by the caller and by the named client's own
            // timeout.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (timeout.HasValue)
            {
                cts.CancelAfter(timeout.Value);
            }

            // Uses the named client "ConnectivityProbe", so any handlers or timeout set up for
            // that name apply to the probe.
            var httpClient = _httpClientFactory.CreateClient("ConnectivityProbe");
            var request = new HttpRequestMessage(HttpMethod.Get, probeURL);

            using var response = await httpClient.SendAsync(request, cts.Token);

            if (response.IsSuccessStatusCode)
            {
                ReportServerSuccess();
                return true;
            }

            // Non-success HTTP response means the server responded but is having issues
            _errorLogger.AddWarningToErrorLog($"Server probe returned {response.StatusCode} from {probeURL}", LogMetaData.None);
            ReportServerFailure();
            return false;
        }
        catch (OperationCanceledException ex)
        {
            // Both a timeout and a caller cancellation end up here and are logged as a timeout,
            // and either one marks the server unreachable.
            _errorLogger.AddWarningToErrorLog($"Connection test to {probeURL} timed out", ex.Message, LogMetaData.None);
            ReportServerFailure();
            return false;
        }
        catch (Exception ex)
        {
            _errorLogger.AddWarningToErrorLog($"Connection test to {probeURL} failed: {ex.Message}", LogMetaData.None);
            ReportServerFailure();
            return false;
        }
    }

    /// <summary>
    /// Reports that a server interaction failed (network error, timeout, or invalid response).
    /// This allows the offline mode strategy to update IsOnline without making a separate probe request.
    /// </summary>
    public void ReportServerFailure()
    {
        bool wasReachable;
        lock (_reachabilityLock)
        {
            wasReachable = _isServerReachable;
            _isServerReachable = false;
        }

        // Fire event on state transition so subscribers (e.g. offline mode strategy) are notified immediately
        if (wasReachable)
        {
            // The event is raised only on a real state change, so repeated failures don't flood
            // subscribers; the args are built from the current OS state because there is no OS
            // event to forward.
            var args = new ConnectivityChangedEventArgs(_connectivity.NetworkAccess, _connectivity.ConnectionProfiles);
            ConnectivityChanged?.Invoke(this, args);
        }
    }

    /// <summary>
    /// Reports that a server interaction succeeded, confirming server reachability.
    /// Clears any cached connection failure state.
    /// </summary>
    public void ReportServerSuccess()
    {
        bool wasUnavailable;
        lock (_reachabilityLock)
        {
            wasUnavailable = !_isServerReachable;
            _isServerReachable = true;
        }

        // Fire event on state transition so subscribers are notified of recovery
        if (wasUnavailable)
        {
            // This is the only path that sets the server back to reachable; after an OS network
            // loss, IsOnline stays false until some caller reports a success.
            var args = new ConnectivityChangedEventArgs(_connectivity.NetworkAccess, _connectivity.ConnectionProfiles);
            ConnectivityChanged?.Invoke(this, args);
        }
    }

    public void Dispose()
    {
        if (!_disposed)
        {
            // The _disposed flag makes a second Dispose call a no-op, so the handler is never
            // removed twice.
            _connectivity.ConnectivityChanged -= OnOSConnectivityChanged;
            _disposed = true;
        }
    }
}
