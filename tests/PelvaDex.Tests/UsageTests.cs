/*
 * Exercises the static Usage store against a local HttpListener. Events are recorded in a temp
 * folder, a refused post keeps them, and two concurrent sends post each event once. The
 * constructor redirects and enables Usage and fixes Describe; Dispose disables it before deleting
 * the folder.
 */
using System.Net;
using PelvaDex.Core.Telemetry;

namespace PelvaDex.Tests;

[Collection("Global state")]
public sealed class UsageTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("pelvadex-usage-").FullName;

    public UsageTests()
    {
        Usage.UseFolder(_folder);
        Usage.Enabled = true;
        Usage.Describe = () => Usage.DescribeThisComputer("1.0.0", "none", null);
    }

    public void Dispose()
    {
        Usage.Enabled = false;
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task UsageKeepsEventsSendsThemToAListenerAndKeepsThemWhenItRefuses()
    {
        Usage.Record("import", new { copied = 3 });
        Usage.Record("previews", new { count = 3 });
        Assert.Equal(2, Usage.Waiting().Count);

        var port = FreePort();
        var endpoint = $"http://127.0.0.1:{port}/telemetry/";
        using var listener = new HttpListener { Prefixes = { endpoint } };
        listener.Start();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        // Answer starts before the send, so the listener is already waiting for the request. The
        // 503 reply makes SendAsync count nothing as sent.
        var refused = Answer(listener, HttpStatusCode.ServiceUnavailable);
        Assert.Equal(0, await Usage.SendAsync(http, endpoint));
        await refused;
        Assert.Equal(2, Usage.Waiting().Count);

        // Two sends at once (start-up and quitting) post each event once between them.
        var accepted = Answer(listener, HttpStatusCode.OK);
        // A second OK answer is queued but not awaited, so the check holds whether one send posts
        // or both do. The sum of 2 shows that neither event went out twice.
        _ = Answer(listener, HttpStatusCode.OK);
        Assert.Equal(2, (await Task.WhenAll(Usage.SendAsync(http, endpoint), Usage.SendAsync(http, endpoint))).Sum());
        var body = await accepted;
        Assert.Contains("\"type\":\"import\"", body);
        Assert.Contains("\"installKey\"", body);
        Assert.Empty(Usage.Waiting());
    }

    private static async Task<string> Answer(HttpListener listener, HttpStatusCode status)
    {
        var context = await listener.GetContextAsync();
        using var reader = new StreamReader(context.Request.InputStream);
        var body = await reader.ReadToEndAsync();
        context.Response.StatusCode = (int)status;
        context.Response.Close();
        return body;
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port, which is read and then released for
        // HttpListener to take.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
