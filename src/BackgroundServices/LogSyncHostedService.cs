/*
 * Uploads locally stored log entries to a server in one batch, then deletes them from the offline
 * store once the upload succeeds. A timer started by the hosting runtime triggers a sync every two
 * minutes, and callers may also request one on demand. Both paths take one semaphore without
 * waiting, so at most one sync runs at a time and a request made during a sync is skipped rather
 * than queued. The target URL is built from a format template and the device's tenant code.
 */
using TELTATRO.Common.Http;
using TELTATRO.Common.Logging;
using TELTATRO.Common.Logging.LogEntryTypes.Mobile;
using TELTATRO.MobileInfrastructure.Core.DeviceSetup;
using TELTATRO.MobileInfrastructure.OfflineData.Logging;

using Microsoft.Extensions.Hosting;
using Microsoft.Maui.Networking;

using System.Net.Http.Json;

namespace TELTATRO.MobileInfrastructure.BackgroundServices;

public class LogSyncHostedService : IHostedService, IDisposable
{
    private readonly IConnectivity _connectivity;
    private readonly IDeviceRegistrationManager _deviceRegistrationManager;
    private readonly IRuntimeHttpClientFactory _runtimeHttpClientFactory;
    private readonly IOfflineLogStore _offlineLogStore;
    private readonly string _httpClientName;
    private readonly string _logEndpointTemplate;

    /// <summary>
    /// Created in StartAsync and null until then, which is why StopAsync and Dispose use
    /// null-conditional calls.
    /// </summary>
    private Timer _timer;
    private const int SYNC_INTERVAL_MINUTES = 2;
    private const int BATCH_SIZE = 100;
    /// <summary>
    /// Single-slot lock shared by the timer callback and SyncLogsOnDemand.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    private bool _isSyncing;

    public LogSyncHostedService(
        IConnectivity connectivity,
        IDeviceRegistrationManager deviceRegistrationManager,
        IRuntimeHttpClientFactory runtimeHttpClientFactory,
        IOfflineLogStore offlineLogStore,
        string httpClientName,
        string logEndpointTemplate)
    {
        _connectivity = connectivity;
        _deviceRegistrationManager = deviceRegistrationManager;
        _runtimeHttpClientFactory = runtimeHttpClientFactory;
        _offlineLogStore = offlineLogStore;
        _httpClientName = httpClientName;
        _logEndpointTemplate = logEndpointTemplate;
    }

    /// <summary>
    /// The hosting runtime calls this once; it only schedules the timer and completes at once.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Run every 2 minutes
        _timer = new Timer(
            callback: SyncLogs,
            state: null,
            dueTime: TimeSpan.FromMinutes(1), // Wait 1 minute before first sync
            period: TimeSpan.FromMinutes(SYNC_INTERVAL_MINUTES));

        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops future ticks without disposing the timer; a sync already running is not cancelled.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _timer?.Change(Timeout.Infinite, 0);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns null when another sync holds the lock, otherwise the number of entries uploaded and
    /// deleted, which is 0 when offline, empty or failed.
    /// </summary>
    public async Task<int?> SyncLogsOnDemand(CancellationToken cancellationToken = default)
    {
        if (await _syncLock.WaitAsync(0, cancellationToken))
        {
            try
            {
                _isSyncing = true;

                return await SyncLogsInternal(cancellationToken);
            }
            finally
            {
                _isSyncing = false;
                _syncLock.Release();
            }
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Async void to fit the timer's callback signature; a tick that finds the lock taken simply
    /// returns.
    /// </summary>
    private async void SyncLogs(object state)
    {
        if (!await _syncLock.WaitAsync(0))
            return;

        try
        {
            _isSyncing = true;

            await SyncLogsInternal();
        }
        catch
        {
            // Silent fail - will retry next cycle
        }
        finally
        {
            _isSyncing = false;
            _syncLock.Release();
        }
    }

    /// <summary>
    /// Every failure path, including no internet, returns 0 instead of throwing, so entries stay
    /// stored for a later attempt.
    /// </summary>
    private async Task<int> SyncLogsInternal(CancellationToken cancellationToken = default)
    {
        if (_connectivity.NetworkAccess != NetworkAccess.Internet)
        {
            return 0;
        }

        try
        {
            // Get all unsynced log entries
            var unsyncedLogs = await _offlineLogStore.GetAll();
            // Oldest first, by creation time.
            var orderedLogs = unsyncedLogs
                .OrderBy(x => x.DateCreated)
                .ToArray();
            if (orderedLogs == null || orderedLogs.Length == 0)
                return 0;

            var localDeviceRegistration = await _deviceRegistrationManager.GetLocalDeviceRegistration();
            // A missing registration sends the logs under the tenant code unknown.
            var tenantCode = localDeviceRegistration?.TenantCode ?? "unknown";

            // Errors map to exception requests, and a null stack trace becomes an empty string.
            var errorLogs = orderedLogs
                .Where(l => l.Level == LogLevel.Error)
                .Select(l => new ExceptionLogRequest
                {
                    Message = l.Message,
                    StackTrace = l.StackTrace ?? string.Empty,
                    AssociatedObjectJson = l.AssociatedObjectJson,
                    DeviceCode = l.DeviceCode,
                    CorrelationID = l.CorrelationID,
                    Tags = l.Tags
                })
                .ToArray();

            var warningLogs = orderedLogs
                .Where(l => l.Level == LogLevel.Warning)
                .Select(l => new WarningLogRequest
                {
                    Message = l.Message,
                    AssociatedObjectJson = l.AssociatedObjectJson,
                    DeviceCode = l.DeviceCode,
                    CorrelationID = l.CorrelationID,
                    Tags = l.Tags
                })
                .ToArray();

            var infoLogs = orderedLogs
                .Where(l => l.Level == LogLevel.Info)
                .Select(l => new InfoLogRequest
                {
                    Message = l.Message,
                    DeviceCode = l.DeviceCode,
                    CorrelationID = l.CorrelationID,
                    Tags = l.Tags
                })
                .ToArray();

            // Convert to batch request format
            var batchRequest = new BatchLogRequest
            {
                Exceptions = errorLogs.Any() ? errorLogs : null,
                Warnings = warningLogs.Any() ? warningLogs : null,
                Traces = infoLogs.Any() ? infoLogs : null,
            };

            if (!batchRequest.HasAnyLogs)
                return 0; // No logs to sync

            var client = _runtimeHttpClientFactory.GetClient(_httpClientName);
            // The template receives the tenant code as argument {0}; for example a template
            // logs/{0} with tenant AB gives logs/AB.
            var url = string.Format(_logEndpointTemplate, tenantCode);

            var response = await client.PostAsJsonAsync(url, batchRequest, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                // Delete the synced logs
                await _offlineLogStore.DeleteSynced(orderedLogs.Select(x => x.ID));
                // Count of all fetched entries, so 3 errors plus 2 warnings returns 5.
                return orderedLogs.Length;
            }
            else
            {
                // Log sync failed - logs remain unsynced for next attempt
                var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                // A non-success status leaves the store untouched.
                return 0;
            }
        }
        catch (Exception)
        {
            // Store, registration and network errors are swallowed here, so callers only ever see
            // 0.
            return 0;
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _syncLock?.Dispose();
    }
}
