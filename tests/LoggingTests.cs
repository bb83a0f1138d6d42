/*
 * Tests the error logger, its SQLite offline log store and the log sync service, each on a fresh
 * TestApp. The logger writes in the background. LogThree therefore writes one error, one warning
 * and one system entry, then polls until the store holds three. The tests read, delete and purge
 * those entries, or point the Api client at a Listener and check what is posted and what stays
 * stored. The sync tests also cover being offline, having an empty store, a refusing server and a
 * second sync started while one is running.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Maui.Networking;
using TELTATRO.Common.Configuration;
using TELTATRO.Common.Http;
using TELTATRO.Common.Logging;
using TELTATRO.MobileInfrastructure.BackgroundServices;
using TELTATRO.MobileInfrastructure.Core.DeviceSetup;
using TELTATRO.MobileInfrastructure.OfflineData.Logging;

namespace TELTATRO.MobileInfrastructure.Tests;

public class LoggingTests
{
    private static async Task<IOfflineLogStore> LogThree(TestApp app)
    {
        var logger = app.Get<IErrorLogger>();
        logger.AddToErrorLog(new InvalidOperationException("broken"), LogMetaData.Create("ACME", "corr-1", ["tag"]));
        logger.AddWarningToErrorLog("careful", new { Site = "North" }, LogMetaData.None);
        logger.AddToSystemLog("started", LogMetaData.None);
        var store = app.Get<IOfflineLogStore>();
        // The count is polled because entries reach the store after the logger call returns.
        await TestApp.Until(async () => await store.GetCount() == 3);
        return store;
    }

    [Fact]
    public async Task Logger_WritesEntriesOfEachLevel_ToTheStore_WithTheRegisteredDevice()
    {
        var app = TestApp.Start();
        await app.Get<IDeviceRegistrationManager>().RegisterCurrentDevice(new LocalDeviceRegistration { TenantCode = "ACME", DeviceCode = "dev-1" });

        // The entries are keyed by level, so this needs exactly one entry per level; a duplicate
        // level would throw.
        var entries = (await (await LogThree(app)).GetAll()).ToDictionary(e => e.Level);

        Assert.Equal(("broken", "ACME", "corr-1", "dev-1"), (entries[LogLevel.Error].Message, entries[LogLevel.Error].TenantCode,
            entries[LogLevel.Error].CorrelationID, entries[LogLevel.Error].DeviceCode));
        Assert.Equal(["tag"], entries[LogLevel.Error].Tags);
        Assert.Equal("{\"Site\":\"North\"}", entries[LogLevel.Warning].AssociatedObjectJson);
        Assert.Equal("started", entries[LogLevel.Info].Message);
    }

    [Fact]
    public async Task Logger_CutsLongMessages_AndCatchesUnobservedTaskExceptions()
    {
        var app = TestApp.Start();
        var store = app.Get<IOfflineLogStore>();

        // A 2500-character message is expected back as its first 2000 characters plus the
        // truncation marker.
        app.Get<IErrorLogger>().AddToErrorLog(new string('x', 2500), LogMetaData.None);
        // Loggers of earlier apps also log the faulted task, and may read their own device into the shared cache.
        await TestApp.Until(async () => await store.GetCount() == 1);
        // Dropping the faulted task and forcing collection and finalization lets the runtime raise
        // its unobserved-task-exception event, which the logger records.
        LeaveAFaultedTask();
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();

        await TestApp.Until(async () => (await store.GetAll()).Any(e => e.Message.Contains("never observed")));
        var longEntry = (await store.GetAll()).Single(e => e.Message.StartsWith("xxx"));
        Assert.Equal(new string('x', 2000) + "...[TRUNCATED]", longEntry.Message);
        // No device is registered in this test, so the entry carries the fallback device code.
        Assert.Equal("UNKNOWN DEVICE", longEntry.DeviceCode);
    }

    /// <summary>
    /// NoInlining keeps the task in a separate frame, so nothing in the test method still
    /// references it when GC.Collect runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void LeaveAFaultedTask() => _ = Task.FromException(new InvalidOperationException("never observed"));

    [Fact]
    public async Task Store_DeletesOnlyWhatWasSynced_AndPurgesOldEntries()
    {
        var app = TestApp.Start();
        var store = await LogThree(app);
        var entries = (await store.GetAll()).ToArray();

        // Only the ID passed in is removed; the other two entries keep their order.
        await store.DeleteSynced([entries[0].ID]);
        Assert.Equal(entries.Skip(1).Select(e => e.ID), (await store.GetAll()).Select(e => e.ID));
        // An age of one hour matches nothing, since the entries are seconds old. A negative age
        // puts the cutoff in the future, so both remaining entries are purged and 2 is returned.
        Assert.Equal(0, await store.PurgeOld(TimeSpan.FromHours(1)));
        Assert.Equal(2, await store.PurgeOld(TimeSpan.FromHours(-1)));

        await LogThree(app);
        await store.Clear();
        Assert.Equal(0, await store.GetCount());
    }

    [Fact]
    public async Task LogSync_PostsOneBatchForTheTenant_AndDeletesWhatWasSent()
    {
        using var server = new Listener();
        var app = TestApp.Start();
        app.Get<IRuntimeHttpClientFactory>().ConfigureClient(TestApp.Api, server.URL, AuthenticationType.None);
        await app.Get<IDeviceRegistrationManager>().RegisterCurrentDevice(new LocalDeviceRegistration { TenantCode = "ACME", DeviceCode = "dev-1" });
        var store = await LogThree(app);

        // The return value is the number of entries sent: all three from LogThree.
        Assert.Equal(3, await app.Get<LogSyncHostedService>().SyncLogsOnDemand());

        var request = server.Requests.Single();
        // The endpoint template is filled with the registered tenant code.
        Assert.Equal(("POST", "/api/ACME/logs"), (request.Method, request.Path));
        var batch = JsonDocument.Parse(request.Body).RootElement;
        // The batch groups entries by kind: the error goes under exceptions, the warning under
        // warnings and the info entry under traces.
        Assert.Equal("broken", batch.GetProperty("exceptions")[0].GetProperty("message").GetString());
        Assert.Equal("careful", batch.GetProperty("warnings")[0].GetProperty("message").GetString());
        Assert.Equal("dev-1", batch.GetProperty("traces")[0].GetProperty("deviceCode").GetString());
        // What is left was logged while sending.
        Assert.All(await store.GetAll(), e => Assert.StartsWith("HTTP POST", e.Message));
    }

    [Fact]
    public async Task LogSync_SendsNothing_OfflineEmptyRefusedOrBusy()
    {
        var release = new ManualResetEventSlim();
        // The server holds each request for up to five seconds, or until release is set, then
        // answers 500.
        using var server = new Listener(_ => { release.Wait(5000); return (500, ""); });
        var app = TestApp.Start();
        app.Get<IRuntimeHttpClientFactory>().ConfigureClient(TestApp.Api, server.URL, AuthenticationType.None);
        var sync = app.Get<LogSyncHostedService>();

        // With an empty store the sync returns 0 and sends no request.
        Assert.Equal(0, await sync.SyncLogsOnDemand());
        var store = await LogThree(app);
        // With no OS network access the sync returns 0 even though entries are waiting.
        app.Phone.NetworkAccess = NetworkAccess.None;
        Assert.Equal(0, await sync.SyncLogsOnDemand());
        Assert.Empty(server.Requests);

        app.Phone.NetworkAccess = NetworkAccess.Internet;
        // This sync is left running while the server holds its request.
        var refused = sync.SyncLogsOnDemand();
        await TestApp.Until(() => Task.FromResult(!server.Requests.IsEmpty));
        // A second sync started while the first is still running returns null instead of sending.
        Assert.Null(await sync.SyncLogsOnDemand());
        release.Set();
        // After the 500 the first sync reports 0 sent.
        Assert.Equal(0, await refused);
        // No device is registered, so the tenant part of the path is the fallback.
        Assert.Equal("/api/unknown/logs", server.Requests.Single().Path);
        // Nothing was deleted after the refusal, and the attempt itself may add entries, so at
        // least three remain.
        Assert.True(await store.GetCount() >= 3);
    }
}
