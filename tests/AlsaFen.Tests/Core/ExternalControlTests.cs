using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using AlsaFen.Core.External;
using AlsaFen.Core.Persistence;
using Xunit;

namespace AlsaFen.Tests.Core;

public sealed class ExternalControlTests : IDisposable
{
    private readonly Studio _s = new();
    public void Dispose() => _s.Dispose();

    /// <summary>
    /// Port 0 lets the OS pick a free port; it is released when the probe is disposed, so the
    /// server can bind it afterwards.
    /// </summary>
    internal static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>Runs the client on the pool while this (owner) thread ticks the server, as the app's heartbeat does.</summary>
    internal static T Pump<T>(ExternalControlServer server, Func<Task<T>> client)
    {
        // The client runs on the pool because the server only answers while Tick is called on this
        // thread.
        var task = Task.Run(client);
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // Ticking stops after 30 seconds; GetResult then waits on the client and rethrows its own
        // exception, not an AggregateException.
        while (!task.IsCompleted && DateTime.UtcNow < deadline) { server.Tick(); Thread.Sleep(5); }
        return task.GetAwaiter().GetResult();
    }

    [Fact]
    public void DawCallOverWebSocketNeedsTheTokenAndMcpListsTools()
    {
        var options = new ExternalControlPreferences
        {
            Enabled = true, McpEnabled = true, Token = ExternalControlServer.GenerateToken(),
            WebSocketPort = FreePort(), OscPort = FreePort(),
        };
        // With ControlEnabled set, calls are allowed to change the project.
        var server = new ExternalControlServer(options, null, null) { ControlEnabled = true };
        server.SetTarget(_s.Session, _s.Commands);
        server.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
        try
        {
            int before = _s.Session.Project.Tracks.Count;
            var (reply, stale) = Pump(server, async () =>
            {
                using var ws = new ClientWebSocket();
                // The token travels in the handshake's Authorization header.
                ws.Options.SetRequestHeader("Authorization", "Bearer " + options.Token);
                await ws.ConnectAsync(new Uri(server.WebSocketUrl), default);
                var buffer = new byte[65536];
                async Task<JsonNode> Call(JsonObject args)
                {
                    var call = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = "daw.call", ["params"] = args };
                    await ws.SendAsync(Encoding.UTF8.GetBytes(call.ToJsonString()), WebSocketMessageType.Text, true, default);
                    // One receive per reply: each reply is expected to fit in the 64 KiB buffer in
                    // a single message.
                    var got = await ws.ReceiveAsync(buffer, default);
                    return JsonNode.Parse(buffer.AsSpan(0, got.Count))!;
                }
                var midi = new JsonObject { ["type"] = "midi" };
                // Each call gets a DeepClone because a JsonNode can belong to only one parent;
                // reusing midi would throw.
                return (await Call(new() { ["name"] = "track.create", ["args"] = midi.DeepClone() }),
                    // A call made against another project (epoch) is refused.
                    await Call(new() { ["name"] = "track.create", ["args"] = midi.DeepClone(), ["project"] = 999 }));
            });
            Assert.Null(reply["error"]);
            Assert.Equal(before + 1, _s.Session.Project.Tracks.Count);
            Assert.NotNull(_s.Session.Project.FindTrack((ulong)reply["result"]!["trackId"]!));
            // The stale call is answered with error code -32002 and creates no track.
            Assert.Equal(-32002, (int)stale["error"]!["code"]!);

            // Without the token, or with another one, the socket is refused.
            foreach (var header in new[] { null, "Bearer " + new string('x', options.Token.Length) })
                Assert.ThrowsAny<WebSocketException>(() => Pump(server, async () =>
                {
                    using var ws = new ClientWebSocket();
                    if (header != null) ws.Options.SetRequestHeader("Authorization", header);
                    await ws.ConnectAsync(new Uri(server.WebSocketUrl), default);
                    return 0;
                }));

            var (denied, tools) = Pump(server, async () =>
            {
                using var http = new HttpClient();
                async Task<HttpResponseMessage> Post(JsonObject body, string? token, string? session = null)
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, server.McpUrl) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
                    request.Headers.Accept.ParseAdd("application/json");
                    request.Headers.Accept.ParseAdd("text/event-stream");
                    if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    if (session != null) request.Headers.Add("Mcp-Session-Id", session);
                    return await http.SendAsync(request);
                }
                var init = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = "initialize", ["params"] = new JsonObject {
                    ["protocolVersion"] = "2025-06-18", ["capabilities"] = new JsonObject(),
                    ["clientInfo"] = new JsonObject { ["name"] = "test", ["version"] = "1" } } };
                // Initialize without a token is refused with 403 Forbidden.
                var refused = (await Post(init, null)).StatusCode;
                var opened = await Post(init, options.Token);
                opened.EnsureSuccessStatusCode();
                // The session id from initialize must be sent with the following requests.
                var id = opened.Headers.TryGetValues("Mcp-Session-Id", out var v) ? v.First() : null;
                await Post(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "notifications/initialized" }, options.Token, id);
                var list = await Post(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 2, ["method"] = "tools/list" }, options.Token, id);
                return (refused, await list.Content.ReadAsStringAsync());
            });
            Assert.Equal(HttpStatusCode.Forbidden, denied);
            Assert.Contains("\"tools\"", tools);
            Assert.Contains("\"inputSchema\"", tools);
        }
        finally { server.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
    }

    [Fact]
    public void NetworkOrMcpAccessNeedsALongToken()
    {
        // MCP with a short token is refused.
        Assert.Throws<ArgumentException>(() => ExternalControlServer.Validate(new() { Enabled = true, McpEnabled = true, Token = "short" }));
        // Network access with an empty token is refused.
        Assert.Throws<ArgumentException>(() => ExternalControlServer.Validate(new() { Enabled = true, AllowNetwork = true, Token = "" }));
        // A token with whitespace in it is refused even with nothing enabled.
        Assert.Throws<ArgumentException>(() => ExternalControlServer.Validate(new() { Token = new string('a', 40) + " " }));
    }
}
