using System.Text.Json.Nodes;
using AlsaFen.Core.Scripting;
using Xunit;

namespace AlsaFen.Tests.Workers;

public sealed class ScriptWorkerTests
{
    [Fact]
    public async Task IsolatedScriptRunsInTheWorkerAndReturnsItsPlan()
    {
        var runner = new IsolatedScriptProcess(WorkerProcess.Start);
        var asked = new List<string>();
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
        Assert.Equal(0, (int)commands[1]!["args"]!["trackId"]!["$result"]!);
        Assert.Equal("Demo!", (string)commands[1]!["args"]!["name"]!);
        Assert.Equal(["start"], done["logs"]!.AsArray().Select(l => (string)l!));

        // A command outside both lists fails the script, and the worker's message comes back.
        init["source"] = "daw.call(\"project.save\", {});";
        var error = await Assert.ThrowsAsync<ArgumentException>(() => runner.RunAsync(init,
            (_, _) => Task.FromResult(new JsonObject()), timeout.Token));
        Assert.Contains("project.save", error.Message);
    }
}
