/*
 * Tests an update checker against a small HTTP server that this class runs itself on a loopback
 * port. The server answers each request path from a route table that the tests fill in. The
 * constructor starts the listener and a background serve loop. Each test adds routes, points an
 * UpdateService at one feed path, then checks the returned info and LastError.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using RapidEE.Services;

namespace RapidEE.Tests;

public sealed class UpdateServiceTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _address;
    private readonly Dictionary<string, (int Status, string Body)> _routes = [];

    public UpdateServiceTests()
    {
        // Binding to port 0 makes the OS pick a free port, which is read back, released and then
        // used in the listener prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _address = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_address);
        _listener.Start();
        // The loop runs without being awaited, so the constructor can return; it ends when Dispose
        // closes the listener and GetContextAsync throws.
        _ = ServeAsync();
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // A path with no route gets status 404 and an empty body.
            var (status, body) = _routes.GetValueOrDefault(context.Request.Url!.AbsolutePath, (404, ""));
            context.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Every check uses installed version 2.1.0, so the tests expect a feed version of 2.10 to be
    /// newer (ten is above one in the second part) and 2.1 to count as equal.
    /// </summary>
    private Task<UpdateService.UpdateInfo?> Check(UpdateService service) => service.CheckAsync("2.1.0");

    [Fact]
    public async Task AHigherFeedVersionIsANewVersionWithItsLinkAndNotes()
    {
        _routes["/feed.json"] = (200, """{"version":"2.10","url":"https://example.test/get","notes":"Fixes"}""");
        var service = new UpdateService(null, _address + "feed.json");

        var info = await Check(service);

        Assert.Equal(new UpdateService.UpdateInfo("2.10", "https://example.test/get", "Fixes", true), info);
        Assert.Null(service.LastError);
    }

    [Fact]
    public async Task TheSameVersionWrittenShorterIsNotNew()
    {
        _routes["/feed.json"] = (200, """{"version":"2.1"}""");

        var info = await Check(new UpdateService(null, _address + "feed.json"));

        Assert.False(info!.IsNewVersionAvailable);
    }

    [Fact]
    public async Task AFailingOrMalformedFeedGivesNullWithAReason()
    {
        _routes["/broken.json"] = (200, "not json");
        _routes["/noversion.json"] = (200, """{"url":"https://example.test"}""");
        // No route is registered for missing.json, so the server answers 404, and LastError is
        // expected to mention that code.
        var service = new UpdateService(null, _address + "missing.json");
        Assert.Null(await Check(service));
        Assert.Contains("404", service.LastError);

        foreach (var feed in new[] { "broken.json", "noversion.json" })
        {
            service = new UpdateService(null, _address + feed);
            Assert.Null(await Check(service));
            Assert.False(string.IsNullOrEmpty(service.LastError));
        }
    }
}
