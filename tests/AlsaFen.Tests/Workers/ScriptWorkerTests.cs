/*
 * Runs script source in a worker process through IsolatedScriptProcess, which hands back the
 * script's writes as a plan instead of applying them. The first test answers the script's reads
 * through a host callback and checks the returned plan and logs. It then checks that a command
 * outside both declared lists fails the run. The second test goes end to end through
 * ExternalControlServer's MCP endpoint. A locally staged and approved script is started by HTTP
 * tool calls from a background task while the test thread ticks the server, and the project gains
 * the script's tracks.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using AlsaFen.Core;
using AlsaFen.Core.Commands;
using AlsaFen.Core.External;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Scripting;
using AlsaFen.Engine;
using Xunit;

namespace AlsaFen.Tests.Workers;

public sealed class ScriptWorkerTests
{
    [Fact]
    public async Task IsolatedScriptRunsInTheWorkerAndReturnsItsPlan()
    {
        var runner = new IsolatedScriptProcess(WorkerProcess.Start);
        var asked = new List<string>();
        // Commands in reads are answered by the host during the run; commands in writes are queued
        // into the returned plan.
        var init = new JsonObject
        {
            ["source"] = """
                console.log("start");
                const t = daw.call("track.create", { type: "audio" });
                const song = daw.call("song.info", {});
                daw.call("track.rename", { trackId: daw.result(t, "trackId"), name: song.name + "!" });
                """,
            ["reads"] = new JsonArray("song.info"),
            ["writes"] = new JsonArray("track.create", "track.rename"),
        };
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        // The callback receives each read query the worker forwards, and here it answers every
        // query with the name Demo.
        var done = await runner.RunAsync(init, (query, _) =>
        {
            asked.Add((string)query["name"]!);
            return Task.FromResult(new JsonObject { ["ok"] = true, ["result"] = new JsonObject { ["name"] = "Demo" } });
        }, timeout.Token);

        // The read was answered by the host; the writes come back as a plan, the second one
        // pointing at the first one's result and carrying the value the read returned.
        Assert.Equal(["song.info"], asked);
        Assert.Equal("done", (string)done["kind"]!);
        var commands = done["commands"]!.AsArray();
        Assert.Equal(["track.create", "track.rename"], commands.Select(c => (string)c!["name"]!));
        // The trackId is the reference {"$result": 0}, standing for the result of plan entry 0,
        // because track.create has not run when the plan is built.
        Assert.Equal(0, (int)commands[1]!["args"]!["trackId"]!["$result"]!);
        Assert.Equal("Demo!", (string)commands[1]!["args"]!["name"]!);
        Assert.Equal(["start"], done["logs"]!.AsArray().Select(l => (string)l!));

        // A command outside both lists fails the script, and the worker's message comes back.
        init["source"] = "daw.call(\"project.save\", {});";
        // The worker's refusal surfaces as an ArgumentException. The empty-object callback is
        // never reached by this script.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => runner.RunAsync(init,
            (_, _) => Task.FromResult(new JsonObject()), timeout.Token));
        Assert.Contains("project.save", error.Message);
    }

    [Fact]
    public void McpRunScriptRunsAnApprovedScriptInTheWorkerAndAppliesItsPlan()
    {
        var dir = Directory.CreateTempSubdirectory("alsafen-mcp-").FullName;
        using var session = new DawSession(new AudioEngine(), ownsEngine: true);
        var scripts = new RemoteScriptStore(dir);
        // Binding to port 0 lets the OS choose a free port. Disposing the listener frees it for
        // the server to bind.
        int Port() { using var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); return ((IPEndPoint)l.LocalEndpoint).Port; }
        var options = new ExternalControlPreferences
        {
            Enabled = true, McpEnabled = true, McpFullTools = true, Token = ExternalControlServer.GenerateToken(),
            WebSocketPort = Port(), OscPort = Port(),
        };
        var server = new ExternalControlServer(options, scripts, new IsolatedScriptProcess(WorkerProcess.Start)) { ControlEnabled = true };
        server.SetTarget(session, DawCommands.CreateRegistry(session));
        // Synchronous: the server checks that it is ticked and disposed on its owner thread.
        server.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
        try
        {
            // Staged and approved locally, as Scripts → Incoming does.
            var entry = scripts.Write("two tracks", "daw.call('track.create', { type: 'audio' }); daw.call('track.create', { type: 'midi' }); console.log('made');");
            scripts.Approve(entry.Id, entry.Sha256);
            int before = session.Project.Tracks.Count;
            using var http = new HttpClient();
            async Task<JsonNode> Tool(string name, JsonObject args)
            {
                // A JSON-RPC 2.0 tools/call request, the MCP method that invokes a named tool with
                // its arguments.
                var call = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = "tools/call", ["params"] = new JsonObject { ["name"] = name, ["arguments"] = args } };
                var request = new HttpRequestMessage(HttpMethod.Post, server.McpUrl) { Content = new StringContent(call.ToJsonString(), Encoding.UTF8, "application/json") };
                // Both Accept types are listed, as MCP's streamable HTTP transport expects of
                // clients, so the server may answer with plain JSON or an event stream.
                request.Headers.Accept.ParseAdd("application/json");
                request.Headers.Accept.ParseAdd("text/event-stream");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", options.Token);
                var body = await (await http.SendAsync(request)).Content.ReadAsStringAsync();
                // A JSON body or one server-sent event carrying the JSON-RPC reply.
                var json = body.TrimStart().StartsWith('{') ? body : body.Split('\n').First(l => l.StartsWith("data:"))[5..];
                // The tool's own reply is JSON serialized as the text of the first content item,
                // so it is parsed a second time.
                return JsonNode.Parse((string)JsonNode.Parse(json)!["result"]!["content"]![0]!["text"]!)!;
            }
            // The server's commands run on its owner thread, which the app's heartbeat ticks.
            var client = Task.Run(async () =>
            {
                // The project id from daw_state is passed back to run_script as projectEpoch.
                var epoch = (long)(await Tool("daw_state", []))["result"]!["project"]!["id"]!;
                return await Tool("run_script", new() { ["projectEpoch"] = epoch, ["id"] = entry.Id, ["sha256"] = entry.Sha256 });
            });
            var deadline = DateTime.UtcNow.AddSeconds(30);
            // The client's replies only arrive once Tick runs the queued commands on this thread.
            // The loop therefore pumps until the task finishes or 30 seconds pass.
            while (!client.IsCompleted && DateTime.UtcNow < deadline) { server.Tick(); Thread.Sleep(5); }
            var reply = client.GetAwaiter().GetResult();

            Assert.Null(reply["error"]);
            // The script's two track.create calls should add exactly two tracks.
            Assert.Equal(before + 2, session.Project.Tracks.Count);
        }
        finally
        {
            // Disposed synchronously on the same thread that started and ticked the server.
            server.DisposeAsync().AsTask().GetAwaiter().GetResult();
            Directory.Delete(dir, true);
        }
    }
}
