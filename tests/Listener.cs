/*
 * A loopback HTTP server for tests. The constructor finds a free port by briefly binding a
 * TcpListener to port 0, registers that address with an HttpListener and starts a background loop.
 * The loop reads each request, queues it, then asks the current Respond delegate for a status and
 * body, so a test can swap Respond between calls. Dispose closes the listener, and the loop then
 * ends.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace TELTATRO.MobileInfrastructure.Tests;

internal sealed record ReceivedRequest(string Method, string Path, string Body, System.Collections.Specialized.NameValueCollection Headers);

/// <summary>
/// A small HTTP server on 127.0.0.1 that records each request and answers with Respond.
/// </summary>
internal sealed class Listener : IDisposable
{
    private readonly HttpListener _listener = new();

    public Listener(Func<ReceivedRequest, (int Status, string Body)> respond = null)
    {
        // With no delegate given, every request gets 200 and an empty JSON object.
        Respond = respond ?? (_ => (200, "{}"));
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        URL = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(URL);
        _listener.Start();
        // The serving loop runs in the background and its task is discarded.
        _ = Serve();
    }

    public string URL { get; }
    public Func<ReceivedRequest, (int Status, string Body)> Respond { get; set; }
    public ConcurrentQueue<ReceivedRequest> Requests { get; } = new();

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Once the listener is closed, GetContextAsync throws and the loop returns quietly.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }

            using var reader = new StreamReader(context.Request.InputStream);
            var request = new ReceivedRequest(context.Request.HttpMethod, context.Request.Url!.PathAndQuery,
                await reader.ReadToEndAsync(), context.Request.Headers);
            // The request is queued before Respond runs, so a Respond that blocks still leaves the
            // request visible to the test.
            Requests.Enqueue(request);
            var (status, body) = Respond(request);
            context.Response.StatusCode = status;
            // A null body is sent as zero bytes.
            var bytes = System.Text.Encoding.UTF8.GetBytes(body ?? "");
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
