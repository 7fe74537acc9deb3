/*
 * Drives the external-control server's compact tools (gas_connect, gas_arrange, gas_pattern,
 * gas_finish) against an in-memory Studio and checks the project they change. Each test first
 * points the server at the studio's session and command registry with SetTarget, then calls
 * gas_connect to read the projectEpoch that every later call sends back. Calls go through Reply,
 * which wraps a tool name and its arguments into a JSON-RPC daw.compact request and runs it
 * through the server's non-public ExecuteRpc. Tool builds on Reply by asserting there is no error
 * and returning only the result.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using AlsaFen.Core.External;
using AlsaFen.Core.Persistence;
using Xunit;

namespace AlsaFen.Tests.Core;

public sealed class CompactToolTests : IDisposable
{
    private readonly Studio _s = new();
    /// <summary>
    /// Built with default preferences and null for its other two arguments; the tests attach the
    /// studio's session through SetTarget before any tool call.
    /// </summary>
    private readonly ExternalControlServer _server = new(new ExternalControlPreferences(), null, null);
    /// <summary>
    /// IDisposable.Dispose is synchronous, so the server's DisposeAsync is waited on in place; the
    /// server is disposed before the studio it targets.
    /// </summary>
    public void Dispose() { _server.DisposeAsync().AsTask().GetAwaiter().GetResult(); _s.Dispose(); }

    /// <summary>One MCP compact tool call, through the server's own request handler as the MCP endpoint hands it on
    /// (its arguments parsed from JSON text, as they arrive).</summary>
    private JsonNode Tool(string tool, JsonObject args)
    {
        var reply = Reply(tool, args);
        // Turning the error node into JSON text makes a failing call show the server's error in
        // the assertion message.
        Assert.Null(reply["error"]?.ToJsonString());
        return reply["result"]!;
    }

    private JsonNode Reply(string tool, JsonObject args)
    {
        // The arguments are serialized and parsed again, so the server gets freshly parsed nodes
        // as they would arrive, and the caller's JsonObject is not attached to this request (a
        // JsonNode can have only one parent).
        var request = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = "daw.compact", ["params"] = new JsonObject { ["tool"] = tool, ["args"] = JsonNode.Parse(args.ToJsonString()) } };
        // ExecuteRpc is non-public, so it is looked up by reflection and invoked with null first
        // and the request second; its return value is the JSON-RPC reply.
        return (JsonNode)typeof(ExternalControlServer).GetMethod("ExecuteRpc", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(_server, [null, request])!;
    }

    [Fact]
    public void ArrangeAndFinishActionsReachTheirCommands()
    {
        _server.SetTarget(_s.Session, _s.Commands);
        _s.Run("marker.add", new() { ["name"] = "Intro", ["start"] = 0, ["length"] = 16 });
        _s.Run("marker.add", new() { ["name"] = "Drop", ["start"] = 16, ["length"] = 16 });
        var track = _s.NewTrack();
        _s.Run("clip.create", new() { ["trackId"] = track, ["start"] = 0, ["length"] = 32 });
        // The epoch is read once, and each later tool call in this test sends it back.
        var epoch = Tool("gas_connect", [])["projectEpoch"]!.GetValue<long>();
        // Local helper that stamps the epoch into each gas_arrange call, so the steps below list
        // only the action's own arguments.
        JsonNode Arrange(JsonObject args) { args["projectEpoch"] = epoch; return Tool("gas_arrange", args); }

        // layer: the track stops playing in the Drop; its clip there is deactivated, the Intro part plays.
        Arrange(new() { ["action"] = "layer", ["trackIds"] = new JsonArray(track), ["section"] = "Drop", ["on"] = false });
        var clips = _s.Session.Project.FindTrack(track)!.Clips;
        // The 0..32 clip spans Intro (0..16) and Drop (16..32) and ends up as two clips: the one
        // starting at 16 disabled, the one at 0 still enabled.
        Assert.Equal([(0.0, true), (16.0, false)], clips.OrderBy(c => c.Start).Select(c => (c.Start, c.Enabled)));

        // target sets the section's energy target; insert moves what follows by whole bars.
        Arrange(new() { ["action"] = "target", ["section"] = "Drop", ["target"] = 0.8 });
        Assert.Equal(0.8, _s.Session.Project.Markers.Single(m => m.Name == "Drop").EnergyTarget);
        // Bar 5 beat 1 is beat 16 at four beats a bar; two bars are eight beats, so Drop moves
        // from 16 to 24.
        Arrange(new() { ["action"] = "insert", ["at"] = "5|1", ["bars"] = 2 });
        Assert.Equal(24.0, _s.Session.Project.Markers.Single(m => m.Name == "Drop").Start);

        // The answer lists the ids of the new tracks; the single copy must be a real track in the
        // project.
        var copies = Arrange(new() { ["action"] = "duplicate_tracks", ["trackIds"] = new JsonArray(track) })["trackIds"]!.AsArray();
        Assert.NotNull(_s.Session.Project.FindTrack(copies.Single()!.GetValue<ulong>()));

        // gas_finish na marks a Finish Line item not applicable.
        var item = _s.Run("finish.status")!["items"]![0]!["id"]!.GetValue<string>();
        Tool("gas_finish", new() { ["action"] = "na", ["id"] = item, ["projectEpoch"] = epoch });
        Assert.True(_s.Session.Project.FinishLine.Marks.ContainsKey(item));
    }

    [Fact]
    public void LayerSetsTheSectionEvenWithAPointMarkerAtItsStart()
    {
        _server.SetTarget(_s.Session, _s.Commands);
        // Cue has no length and shares beat 16 with Drop, so the section lookup must still pick
        // Drop rather than the point marker.
        _s.Run("marker.add", new() { ["name"] = "Cue", ["start"] = 16 });
        _s.Run("marker.add", new() { ["name"] = "Intro", ["start"] = 0, ["length"] = 16 });
        _s.Run("marker.add", new() { ["name"] = "Drop", ["start"] = 16, ["length"] = 16 });
        var track = _s.NewTrack();
        _s.Run("clip.create", new() { ["trackId"] = track, ["start"] = 0, ["length"] = 32 });
        var epoch = Tool("gas_connect", [])["projectEpoch"]!.GetValue<long>();

        var answer = Tool("gas_arrange", new() { ["action"] = "layer", ["trackIds"] = new JsonArray(track), ["section"] = "Drop", ["on"] = false, ["projectEpoch"] = epoch });
        var drop = _s.Session.Project.Markers.Single(m => m.Name == "Drop");
        // The answer names the section by the marker's id as a string, not by its name.
        Assert.Equal(drop.Id.ToString(), answer["section"]!.GetValue<string>());
        var clips = _s.Session.Project.FindTrack(track)!.Clips;
        Assert.Equal([(0.0, true), (16.0, false)], clips.OrderBy(c => c.Start).Select(c => (c.Start, c.Enabled)));
    }

    [Fact]
    public void AGhostStepIsWrittenSoft()
    {
        _server.SetTarget(_s.Session, _s.Commands);
        var track = _s.NewTrack();
        var epoch = Tool("gas_connect", [])["projectEpoch"]!.GetValue<long>();

        // Row C1 "x.o." over four steps: 'x' writes step 0, 'o' writes step 2, and the dots stay
        // empty; the expected velocities are 100 and 60.
        var written = Tool("gas_pattern", new() { ["projectEpoch"] = epoch, ["patterns"] = new JsonArray(new JsonObject
            { ["trackId"] = track, ["at"] = "1|1", ["steps"] = 4, ["rows"] = new JsonObject { ["C1"] = "x.o." } }) })["written"]![0]!;
        var state = _s.Run("pattern.state", new() { ["trackId"] = track, ["clipId"] = written["clipId"]!.GetValue<ulong>() })!;
        // Cells are sorted by step before comparing, so their order in the pattern.state answer
        // does not matter.
        Assert.Equal([(0, 100), (2, 60)], state["cells"]!.AsArray()
            .Select(c => (c!["step"]!.GetValue<int>(), c["velocity"]!.GetValue<int>())).OrderBy(c => c.Item1));
    }

    [Fact]
    public void InsertAnswersTheSectionsAndRefusesZeroBars()
    {
        _server.SetTarget(_s.Session, _s.Commands);
        _s.Run("marker.add", new() { ["name"] = "Drop", ["start"] = 16, ["length"] = 16 });
        var epoch = Tool("gas_connect", [])["projectEpoch"]!.GetValue<long>();

        var answer = Tool("gas_arrange", new() { ["action"] = "insert", ["at"] = "1|1", ["bars"] = 2, ["projectEpoch"] = epoch });
        // Two bars inserted at 1|1 move Drop from beat 16 to 24, which the answer reports as bar 7
        // beat 1 (24 / 4 + 1).
        Assert.Equal("Drop@7|1", string.Join(",", answer["sections"]!.AsArray().Select(s => $"{s!["name"]}@{s["at"]}")));

        // bars: 0 is refused and nothing moves.
        Assert.NotNull(Reply("gas_arrange", new() { ["action"] = "insert", ["at"] = "1|1", ["bars"] = 0, ["projectEpoch"] = epoch })["error"]);
        // Reply is used instead of Tool because an error is expected here; Drop stays at 24, where
        // the first insert left it.
        Assert.Equal(24.0, _s.Session.Project.Markers.Single(m => m.Name == "Drop").Start);
    }
}
