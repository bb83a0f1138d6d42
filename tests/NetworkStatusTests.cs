/*
 * Tests the network status monitor. IsOnline combines the phone stub's OS network access with
 * whether the server was last found reachable, either by a probe or through ReportServerSuccess
 * and ReportServerFailure. The tests count ConnectivityChanged events and compare the values they
 * see. One test checks the probe that starts when the network returns. Another checks direct
 * probes with TestConnection. The last checks how the probe URL is set, including from a
 * configured HTTP client.
 */
using Microsoft.Maui.Networking;
using TELTATRO.Common.Configuration;
using TELTATRO.Common.Http;
using TELTATRO.MobileInfrastructure.Connectivity;
using TELTATRO.MobileInfrastructure.ServiceExtensions;

namespace TELTATRO.MobileInfrastructure.Tests;

public class NetworkStatusTests
{
    [Fact]
    public async Task ProbeStartedAtStartup_MarksTheServerReachable_WhenTheNetworkReturns()
    {
        using var server = new Listener();
        var app = TestApp.Start();
        var monitor = app.Get<INetworkStatusMonitor>();
        var changes = new List<bool>();
        monitor.ConnectivityChanged += (_, _) => changes.Add(monitor.IsOnline);
        // The probe URL is given with a trailing slash; the request checked below arrives without
        // it.
        app.Services.ConfigureConnectivityProbe(server.URL + "health/");

        app.Phone.NetworkAccess = NetworkAccess.None;
        Assert.False(monitor.IsOnline);
        app.Phone.NetworkAccess = NetworkAccess.Internet;
        // The OS network alone does not bring the server back; the probe does.
        Assert.False(monitor.IsOnline);

        await TestApp.Until(() => Task.FromResult(monitor.IsOnline));
        Assert.Equal(("GET", "/health"), (server.Requests.First().Method, server.Requests.First().Path));
        // The changes are traced as follows: losing the network raises false, regaining it raises
        // again while still false, and the probe's success raises true.
        Assert.Equal([false, false, true], changes);
    }

    [Fact]
    public async Task Monitor_FollowsProbesAndReports_AndRaisesOnlyOnChanges()
    {
        using var server = new Listener(_ => (503, ""));
        var app = TestApp.Start();
        var monitor = app.Get<INetworkStatusMonitor>();
        var changes = 0;
        monitor.ConnectivityChanged += (_, _) => changes++;

        Assert.True(monitor.IsOnline);
        // Both probes get 503 and fail; only the first moves IsOnline from true to false, so one
        // event is raised.
        Assert.False(await monitor.TestConnection(server.URL + "health"));
        Assert.False(await monitor.TestConnection(server.URL + "health"));
        Assert.False(monitor.IsOnline);
        Assert.Equal(1, changes);

        server.Respond = _ => (200, "");
        Assert.True(await monitor.TestConnection(server.URL + "health"));
        monitor.ReportServerSuccess();
        // A successful probe followed by a reported success brings the count to 2.
        Assert.Equal(2, changes);

        // A reported failure and then a reported success each flip IsOnline, so the count reaches
        // 4.
        monitor.ReportServerFailure();
        Assert.False(monitor.IsOnline);
        monitor.ReportServerSuccess();
        Assert.True(monitor.IsOnline);
        Assert.Equal(4, changes);

        // Without OS network no probe is sent.
        app.Phone.NetworkAccess = NetworkAccess.Local;
        Assert.False(await monitor.TestConnection(server.URL + "health"));
        // The three requests are the two failed probes and the successful one; the probe under
        // Local access sent nothing.
        Assert.Equal(3, server.Requests.Count);
        Assert.Equal(NetworkAccess.Local, monitor.NetworkAccess);
    }

    [Fact]
    public void ProbeURL_IsTakenFromAConfiguredClient()
    {
        var app = TestApp.Start();
        var options = app.Get<NetworkStatusCheckOptions>();
        app.Get<IRuntimeHttpClientFactory>().ConfigureClient(TestApp.Api, "http://127.0.0.1:1/api", AuthenticationType.None);

        app.Services.ConfigureConnectivityProbeFromService(TestApp.Api);

        // The probe URL is the client's base address with health appended.
        Assert.Equal("http://127.0.0.1:1/api/health", options.ProbeThisURL);
        // A client name that was never configured throws, and a blank URL is rejected as an
        // argument error.
        Assert.Throws<InvalidOperationException>(() => app.Services.ConfigureConnectivityProbeFromService("Unknown"));
        Assert.Throws<ArgumentException>(() => app.Services.ConfigureConnectivityProbe(" "));
    }
}
