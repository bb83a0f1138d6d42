/*
 * These tests drive the command dispatcher and the queue processor end to end against a local HTTP
 * listener whose answer each test sets, with a fresh TestApp whose TestApp.Api client points at
 * that listener. The dispatch tests check what a send returns and what it leaves in the offline
 * queue. A send is posted on success, queued on 503, 507, no answer or offline, failed on 400 and
 * 418, and leaves nothing queued when the caller cancels. The processor tests enqueue items
 * directly and call ProcessCommandsOnDemand to check retry timing, forced sending and the null
 * answer when offline or when another run holds the lock. The last test checks that a success
 * report from the network monitor empties the queue with no direct call to the processor.
 */
using Microsoft.Maui.Networking;
using TELTATRO.Common.Configuration;
using TELTATRO.Common.Http;
using TELTATRO.MobileInfrastructure.CommandProcessing;
using TELTATRO.MobileInfrastructure.Connectivity;
using TELTATRO.MobileInfrastructure.OfflineData.Commands;

namespace TELTATRO.MobileInfrastructure.Tests;

public class CommandDispatchTests
{
    /// <summary>
    /// Configures the TestApp.Api client with no authentication, so sends made under that client
    /// name reach the given URL.
    /// </summary>
    private static TestApp StartWithApi(string url)
    {
        var app = TestApp.Start();
        app.Get<IRuntimeHttpClientFactory>().ConfigureClient(TestApp.Api, url, AuthenticationType.None);
        return app;
    }

    /// <summary>
    /// Every note goes to tenant ACME as command CreateNote on endpoint notes, so the listener sees
    /// the path /notes.
    /// </summary>
    private static Task<CommandDispatchResult> SendNote<T>(TestApp app, T body) where T : class
        => app.Get<ICommandDispatcher>().Send("ACME", TestApp.Api, "CreateNote", "notes", body);

    private static Task<CommandDispatchResult> SendNote(TestApp app) => SendNote(app, new { Text = "hello" });

    [Fact]
    public async Task Dispatch_PostsTheCommand_WhenOnline()
    {
        // The listener answers every request with 201 and an empty body.
        using var server = new Listener(_ => (201, ""));
        var app = StartWithApi(server.URL);

        var result = await SendNote(app);

        // HttpStatusCode carries the server's own code, and a success leaves nothing pending.
        Assert.Equal((HttpPostEnqueueStatus.Success, 201), (result.Status, result.HttpStatusCode));
        // The anonymous object is serialized to {"Text":"hello"} and posted to the endpoint joined
        // onto the base URL.
        Assert.Equal(("POST", "/notes", "{\"Text\":\"hello\"}"), (server.Requests.Single().Method, server.Requests.Single().Path, server.Requests.Single().Body));
        Assert.Equal(0, await app.Get<IOfflineCommandQueue>().GetPendingCount());
    }

    /// <summary>
    /// Only these four codes are checked: 503 and 507 are treated as retryable and queued, while
    /// 400 and 418 fail outright.
    /// </summary>
    [Theory]
    [InlineData(503, HttpPostEnqueueStatus.QueuedDueToLowConnectivity)]
    [InlineData(507, HttpPostEnqueueStatus.QueuedDueToLowConnectivity)]
    [InlineData(400, HttpPostEnqueueStatus.Failed)]
    [InlineData(418, HttpPostEnqueueStatus.Failed)]
    public async Task Dispatch_QueuesRetryableRefusals_AndFailsTheOthers(int status, HttpPostEnqueueStatus expected)
    {
        using var server = new Listener(_ => (status, "refused"));
        var app = StartWithApi(server.URL);

        // A string body is sent unchanged rather than serialized again as a JSON string, which the
        // body assertion below checks.
        var result = await SendNote(app, "{\"raw\":true}");

        Assert.Equal(expected, result.Status);
        Assert.Equal("{\"raw\":true}", server.Requests.Single().Body);
        var queued = await app.Get<IOfflineCommandQueue>().GetAll();
        // A failed send leaves the queue empty, while a queued refusal leaves exactly the item
        // whose ID the result returned.
        Assert.Equal(expected == HttpPostEnqueueStatus.Failed ? [] : [result.QueuedItemId!.Value], queued.Select(i => i.ID));
    }

    [Fact]
    public async Task Dispatch_QueuesTheCommand_WhenNoServerAnswersOrTheDeviceIsOffline()
    {
        using var server = new Listener();
        // Nothing listens on port 1 of the loopback address, so the first send gets no HTTP answer
        // and is queued with a null status code.
        var app = StartWithApi("http://127.0.0.1:1/");

        var unanswered = await SendNote(app);
        app.Get<IRuntimeHttpClientFactory>().ConfigureClient(TestApp.Api, server.URL, AuthenticationType.None);
        // Marking the server as failed makes the second send queue at once with "Device is
        // offline" and no request, even though the client now points at a live listener.
        app.Get<INetworkStatusMonitor>().ReportServerFailure();
        var offline = await SendNote(app);

        Assert.Equal((HttpPostEnqueueStatus.QueuedDueToLowConnectivity, null), (unanswered.Status, unanswered.HttpStatusCode));
        Assert.Equal((HttpPostEnqueueStatus.QueuedDueToLowConnectivity, "Device is offline"), (offline.Status, offline.ErrorMessage));
        Assert.Empty(server.Requests);
        // The queued item keeps the tenant, client name, command name and endpoint it was
        // dispatched with.
        var queued = (await app.Get<IOfflineCommandQueue>().GetAll()).Single(i => i.ID == offline.QueuedItemId);
        Assert.Equal(("ACME", TestApp.Api, "CreateNote", "notes"), (queued.TenantCode, queued.HttpClientName, queued.FriendlyCommandName, queued.Endpoint));
    }

    [Fact]
    public async Task Dispatch_QueuesNothing_WhenTheCallerCancelsTheRequest()
    {
        // The handler blocks until release is set, for up to 5 seconds, so the 300 ms cancellation
        // fires while the POST is still in flight.
        var release = new ManualResetEventSlim();
        using var server = new Listener(_ => { release.Wait(5000); return (200, ""); });
        var app = StartWithApi(server.URL);
        using var cancel = new CancellationTokenSource(300);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            app.Get<ICommandDispatcher>().Send("ACME", TestApp.Api, "CreateNote", "notes", new { Text = "hello" }, cancel.Token));

        // Unblocks the handler; the cancelled send must leave nothing queued, unlike a failure for
        // lack of connectivity.
        release.Set();
        Assert.Equal(0, await app.Get<IOfflineCommandQueue>().GetPendingCount());
    }

    [Fact]
    public async Task Processor_SendsReadyItems_AndRetriesFailuresOnceDue()
    {
        // Bodies containing "bad" get a 500 and all other bodies get a 200.
        using var server = new Listener(r => (r.Body.Contains("bad") ? 500 : 200, ""));
        var app = StartWithApi(server.URL);
        var queue = app.Get<IOfflineCommandQueue>();
        var processor = app.Get<ICommandQueueProcessor>();
        await queue.EnqueueHttpWork("ACME", TestApp.Api, "CreateNote", "notes", "{\"n\":\"good\"}");
        var bad = await queue.EnqueueHttpWork("ACME", TestApp.Api, "CreateNote", "notes", "{\"n\":\"bad\"}");
        await queue.EnqueueHttpWork("ACME", TestApp.Api, "CreateNote", "notes", "{\"n\":\"bad\"}");
        // This item is not due for an hour, so the first run skips it and only the three items due
        // now are sent.
        var later = await queue.EnqueueHttpWork("ACME", TestApp.Api, "CreateNote", "later", "{}", DateTime.UtcNow.AddHours(1));

        var results = await processor.ProcessCommandsOnDemand();

        // Results come back in queue order: the good item succeeds and both bad items fail.
        Assert.Equal([true, false, false], results.Select(r => r.WasSuccessful));
        Assert.Equal(server.URL, results[0].SentToTargetURL);
        var failed = (await queue.GetAll()).Single(i => i.ID == bad);
        // A 500 keeps the item as FailedTemporarily with RetryCount 1; the three pending items are
        // the two failures plus the one scheduled later.
        Assert.Equal((1, CommandProcessingStatus.FailedTemporarily), (failed.RetryCount, failed.Status));
        Assert.Contains("500", failed.LastError);
        Assert.Equal(3, await queue.GetPendingCount());

        // Not sent again before it is due.
        Assert.Empty(await processor.ProcessCommandsOnDemand());
        server.Respond = _ => (200, "");
        // The listener now answers 200, and this item is made due one second ago, so the next run
        // sends only this item while the other bad one waits for its own retry time.
        await queue.UpdateForRetry(bad, DateTime.UtcNow.AddSeconds(-1), failed.LastError);
        Assert.True((await processor.ProcessCommandsOnDemand()).Single().WasSuccessful);

        // forceSend sends what is not due yet, the item waiting for its retry included.
        Assert.Equal([true, true], (await processor.ProcessCommandsOnDemand(forceSendForAnytime: true)).Select(r => r.WasSuccessful));
        Assert.Equal(0, await queue.GetPendingCount());
        // The observed order is good, bad and bad from the first run, then the rescheduled item,
        // then the forced run sending /later before the remaining /notes.
        Assert.Equal(["/notes", "/notes", "/notes", "/notes", "/later", "/notes"], server.Requests.Select(r => r.Path));
        // A successful item is removed from the queue, not kept with a finished status.
        Assert.DoesNotContain(later, (await queue.GetAll()).Select(i => i.ID));
    }

    [Fact]
    public async Task Processor_SendsNothing_WhileOfflineOrWhileAnotherRunHoldsTheLock()
    {
        var release = new ManualResetEventSlim();
        using var server = new Listener(_ => { release.Wait(5000); return (200, ""); });
        var app = StartWithApi(server.URL);
        var processor = app.Get<ICommandQueueProcessor>();
        await app.Get<IOfflineCommandQueue>().EnqueueHttpWork("ACME", TestApp.Api, "CreateNote", "notes", "{}");

        app.Phone.NetworkAccess = NetworkAccess.None;
        // While the phone reports no network, the run returns null rather than an empty list and
        // sends nothing.
        Assert.Null(await processor.ProcessCommandsOnDemand());
        Assert.Empty(server.Requests);

        app.Phone.NetworkAccess = NetworkAccess.Internet;
        var running = processor.ProcessCommandsOnDemand();
        // The first run is left blocked in the handler; waiting for its request ensures that the
        // second call finds the lock held and returns null.
        await TestApp.Until(() => Task.FromResult(!server.Requests.IsEmpty));
        Assert.Null(await processor.ProcessCommandsOnDemand());
        release.Set();
        // Once released, the first run finishes with one result.
        Assert.Single(await running);
    }

    [Fact]
    public async Task Queue_IsSent_WhenTheMonitorReportsOnlineAgain()
    {
        using var server = new Listener();
        var app = StartWithApi(server.URL);
        var monitor = app.Get<INetworkStatusMonitor>();
        monitor.ReportServerFailure();
        // Because of the failure report this send is queued without reaching the server.
        await SendNote(app);
        Assert.Empty(server.Requests);

        monitor.ReportServerSuccess();

        // The success report starts a queue run in the background, so the test polls until nothing
        // is pending instead of calling the processor.
        await TestApp.Until(async () => await app.Get<IOfflineCommandQueue>().GetPendingCount() == 0);
        Assert.Equal("/notes", server.Requests.Single().Path);
    }
}
