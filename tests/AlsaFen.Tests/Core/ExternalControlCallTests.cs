using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AlsaFen.Core.External;
using AlsaFen.Core.Persistence;
using Xunit;
using static AlsaFen.Tests.Core.ExternalControlTests;

namespace AlsaFen.Tests.Core;

/// <summary>Calls from an MCP client and from a paired phone, answered in their own protocol.</summary>
public sealed class ExternalControlCallTests : IDisposable
{
    private readonly Studio _s = new();
    public void Dispose() => _s.Dispose();

    /// <summary>
    /// Remote is left null when no store is given; only the phone test passes one.
    /// </summary>
    private ExternalControlServer Start(ExternalControlPreferences options, RemoteDeviceStore? remote = null)
    {
        var server = new ExternalControlServer(options, null, null) { ControlEnabled = true, Remote = remote! };
        server.SetTarget(_s.Session, _s.Commands);
        // Starting is waited on, so the ports are listening before any client connects.
        server.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
        return server;
    }

    [Fact]
    public void GasSongSetsTempoRootAndSections()
    {
        var options = new ExternalControlPreferences
        {
            Enabled = true, McpEnabled = true, Token = ExternalControlServer.GenerateToken(),
            WebSocketPort = FreePort(), OscPort = FreePort(),
        };
        var server = Start(options);
        try
        {
            var answer = Pump(server, async () =>
            {
                using var http = new HttpClient();
                // The session id from the first response is sent with every later request.
                string? session = null;
                async Task<string> Post(JsonObject body)
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, server.McpUrl) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
                    // MCP's HTTP transport expects the client to accept both JSON and an event
                    // stream.
                    request.Headers.Accept.ParseAdd("application/json");
                    request.Headers.Accept.ParseAdd("text/event-stream");
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", options.Token);
                    if (session != null) request.Headers.Add("Mcp-Session-Id", session);
                    var response = await http.SendAsync(request);
                    // ??= keeps the first session id seen and ignores any later one.
                    session ??= response.Headers.TryGetValues("Mcp-Session-Id", out var v) ? v.First() : null;
                    return await response.Content.ReadAsStringAsync();
                }
                JsonObject Call(int id, string tool, JsonObject args) => new() { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = "tools/call",
                    ["params"] = new JsonObject { ["name"] = tool, ["arguments"] = args } };
                await Post(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = "initialize", ["params"] = new JsonObject {
                    ["protocolVersion"] = "2025-06-18", ["capabilities"] = new JsonObject(),
                    ["clientInfo"] = new JsonObject { ["name"] = "test", ["version"] = "1" } } });
                // A notification carries no id, so no result is expected for it.
                await Post(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "notifications/initialized" });
                // The epoch sits inside the tool's text, which is JSON encoded within the JSON
                // answer, so the quote after its key may be escaped with a backslash.
                var epoch = int.Parse(Regex.Match(await Post(Call(2, "gas_connect", [])), @"projectEpoch\\?""\s*:\s*(\d+)").Groups[1].Value);
                // gas_song must carry the epoch that gas_connect reported.
                return await Post(Call(3, "gas_song", new() { ["projectEpoch"] = epoch, ["tempo"] = 96, ["root"] = "D",
                    ["sections"] = new JsonArray(new JsonObject { ["name"] = "Verse", ["at"] = 0, ["bars"] = 4 }) }));
            });
            // A tool failure comes back as a result with isError set, not as an HTTP error.
            Assert.DoesNotContain("\"isError\":true", answer);
            Assert.Equal(96, _s.Session.Project.Tempo);
            // Root note D is stored as 2, counting semitones from C as 0.
            Assert.Equal(2, _s.Session.Project.RootNote);
            // Four bars come out as a length of 16, four to a bar.
            Assert.Contains(_s.Session.Project.Markers, m => m.IsSection && m.Name == "Verse" && m.Length == 16);
        }
        finally { server.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
    }

    [Fact]
    public void APairedPhoneGetsItsCommandAnsweredWithItsId()
    {
        var port = FreePort();
        var options = new ExternalControlPreferences { Enabled = true, Token = ExternalControlServer.GenerateToken(), WebSocketPort = port, OscPort = FreePort() };
        var remote = new RemoteDeviceStore(null);
        // Pairing with a freshly made code gives the phone its own token.
        var token = remote.Pair(remote.CreateCode().Code, "Phone")!.Token;
        var server = Start(options, remote);
        try
        {
            var reply = Pump(server, async () =>
            {
                using var ws = new ClientWebSocket();
                // The Origin is the server's own address, as a page loaded from it would send.
                ws.Options.SetRequestHeader("Origin", $"http://127.0.0.1:{port}");
                // No Authorization header here; the phone identifies itself with remote.hello
                // instead.
                await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/remote/ws"), default);
                var buffer = new byte[65536];
                async Task<JsonNode> Send(JsonObject message)
                {
                    await ws.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, default);
                    // Notifications the server pushes (no id) come in between.
                    while (true)
                    {
                        var got = await ws.ReceiveAsync(buffer, default);
                        // Pushed notifications carry a method and replies do not, so only a reply
                        // ends the loop.
                        if (JsonNode.Parse(buffer.AsSpan(0, got.Count)) is { } reply && reply["method"] is null) return reply;
                    }
                }
                // remote.hello with the paired token must come before any other call.
                await Send(new() { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = "remote.hello", ["params"] = new JsonObject { ["token"] = token } });
                return await Send(new() { ["jsonrpc"] = "2.0", ["id"] = 7, ["method"] = "song.info", ["params"] = new JsonObject() });
            });
            // The reply carries back the request's id of 7.
            Assert.Equal(7, (int)reply["id"]!);
            Assert.Equal(_s.Session.Project.Tempo, (double)reply["result"]!["tempo"]!);
        }
        finally { server.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
    }
}
