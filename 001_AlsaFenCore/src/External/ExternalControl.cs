/*
 * Exposes a project session to an external tool client through compact tools that answer in short
 * JSON. Run picks a handler by tool name and passes it the arguments as a Fields reader. Fields
 * checks each argument and reports errors with the argument's path. Batch wraps a write so that it
 * becomes one undo step, and a dry run carries out the same work and then unwinds it, answering
 * with a Changes diff between the project before and during the run. Summary and Connect build the
 * overview a client reads first.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;
using AlsaFen.Core.Music;

namespace AlsaFen.Core.External
{
/// <summary>The token-optimized MCP interface: every compact tool answers in short text.</summary>
public sealed partial class ExternalControlServer
{
private sealed partial class Fields
{
    // A list of objects: every item is read on its own, with its field path ("notes[2]") for its errors.
    public List<Fields> Items(string name)
    {
        // An absent list is not an error: it yields no items, so a tool whose list argument is
        // left out does nothing for that list.
        if (!Has(name)) { return []; }
        List<Fields> result = [];
        foreach ((JsonNode? node, int index) in Array(name).Select((n, i) => (n, i)))
        {
            // Elements are checked in order, and the first element that is not an object stops the
            // whole list, e.g. "'notes[2]' must be an object.".
            if (node is not JsonObject object_) { throw Fail($"'{name}[{index}]' must be an object."); }
            // The child reader's path is the parent name plus the index, so errors raised later
            // inside this item name the exact element.
            result.Add(new Fields(tool, object_, $"{name}[{index}]"));
        }
        return result;
    }

    // A position: 'bar|beat', bars and beats from 1, or a number of quarter notes from 0.
    public double Position(string name, TimeSignature signature)
    {
        // A string is always read as 'bar|beat' text and never as a number written as a string;
        // its parse errors are reported under this argument's name.
        if (node[name] is JsonValue value && value.TryGetValue(out string? text))
        {
            try { return NoteText.ParsePosition(text, signature); }
            catch (FormatException ex) { throw Fail($"'{name}': {ex.Message}"); }
        }
        double numeric = Number(name);
        // The negated comparison also rejects NaN, because NaN >= 0 is false: 6 passes, while -1
        // and NaN fail.
        if (!(numeric >= 0)) { throw Fail($"'{name}' must be 'bar|beat' or a number of quarter notes from 0."); }
        return numeric;
    }
}

/// <summary>Runs one compact tool: every write is one unit of work, and a dry run tries it and takes it back.</summary>
private sealed partial class CompactTools(ExternalControlServer server, string tool)
{
    private ExternalControlServer Server { get; } = server;
    private string ToolName { get; } = tool;
    /// <summary>
    /// The three flags are set once when the runner is built: Dry asks for a trial run, and
    /// Confirmable with Confirmed controls whether Confirm asks the question.
    /// </summary>
    public bool Dry { get; init; }
    public bool Confirmable { get; init; }
    public bool Confirmed { get; init; }
    private const int PageChars = 49152;
    private const int NameChars = 120;

    private void Confirm(string question)
    {
        // A dry run never asks for confirmation, because nothing it does is kept.
        if (Confirmable && !Confirmed && !Dry)
        {
            throw new RpcError(ConfirmationNeeded, question);
        }
    }
    /// <summary>
    /// Each of these reads the live session, so after a write they already show the new project.
    /// </summary>
    private DawSession S => Server._session;
    private TimeSignature Signature => S.Project.TimeSignature;
    private double Bar => Signature.BeatsPerBar;
    private JsonNode Op(string name, JsonObject? args = null)
    {
        // The command must be available before it is run, so an unknown name fails before anything
        // executes.
        Server.RequireCommand(name);
        JsonNode result = Server.ExecuteRemote(name, args ?? new JsonObject());
        // A result with a jobId belongs to a long-running operation, so the answer also tells the
        // client to poll gas_job.
        if (result is JsonObject object_ && object_["jobId"] is not null)
        {
            object_["next"] = "Read gas_job with this jobId every few seconds until its status is done.";
        }
        return result;
    }

    // The whole tool is one unit of work: one undo step, and any item that throws puts everything back. dryRun instead
    // unwinds the run itself, so the unit's own reason ("note 9: length must be above zero") is what the answer says.
    private JsonNode Batch(string label, Func<JsonNode> work)
    {
        if (Dry)
        {
            // The project from before the run is kept so that Changes can compare it with the
            // project as it stands inside the unit.
            Project before = S.Project;
            try
            {
                S.Atomically<JsonNode>(label, () =>
                {
                    JsonNode? partial = work();
                    // Throwing from inside the unit makes Atomically roll back, so nothing is
                    // kept. The diff and a deep copy of the result are taken first, while the
                    // unit's changes are still visible, and the copy gives the new object a node
                    // of its own, since a JsonNode can only have one parent.
                    throw new DryRunDone(new JsonObject { ["dryRun"] = true, ["wouldChange"] = Changes(before, S.Project), ["result"] = partial?.DeepClone() });
                });
            }
            catch (DryRunDone done) { return done.Result; }
            catch (CommandException ex) { throw new CommandException(ToolName, Nested(ex) + " Nothing was changed."); }
            catch (RpcError ex) { throw new RpcError(ex.Code, ex.Message + " Nothing was changed."); }
        }
        // On the normal path the whole tool is one undo step. Any exception rolls it back, and the
        // message gains " Nothing was changed.".
        try { return S.Atomically(label, work); }
        catch (CommandException ex) { throw new CommandException(ToolName, Nested(ex) + " Nothing was changed."); }
        catch (RpcError ex) { throw new RpcError(ex.Code, ex.Message + " Nothing was changed."); }
    }

    /// <summary>
    /// Every count is a net difference, so adding 3 notes and deleting 3 gives notes 0.
    /// </summary>
    private static JsonObject Changes(Project before, Project after)
    {
        // Notes are counted in MIDI clips on the arrangement and in session slots alike.
        int Notes(Project p) => p.Tracks.Sum(t => t.Clips.OfType<MidiClipModel>().Sum(c => c.Notes.Count) + t.SessionClips.Values.Select(s => s.Clip).OfType<MidiClipModel>().Sum(c => c.Notes.Count));
        Dictionary<ulong, TrackModel> oldTracks = before.Tracks.ToDictionary(t => t.Id);
        HashSet<ulong> newIds = after.Tracks.Select(t => t.Id).ToHashSet();
        // A track counts as changed only when its model object was replaced and its id kept, so an
        // edit made in place to the same object would not show up here.
        JsonNode[] Changed = after.Tracks.Where(t => oldTracks.TryGetValue(t.Id, out TrackModel? old) && !ReferenceEquals(old, t)).Select(t => (JsonNode)t.Id).ToArray();
        return new JsonObject
        {
            ["tracksAdded"] = new JsonArray(after.Tracks.Where(t => !oldTracks.ContainsKey(t.Id)).Select(t => (JsonNode)new JsonObject { ["id"] = t.Id, ["name"] = Short(t.Name) }).ToArray()),
            ["tracksDeleted"] = new JsonArray(before.Tracks.Where(t => !newIds.Contains(t.Id)).Select(t => (JsonNode)new JsonObject { ["id"] = t.Id, ["name"] = Short(t.Name) }).ToArray()),
            ["tracksChanged"] = new JsonArray(Changed),
            ["clips"] = after.Tracks.Sum(t => t.Clips.Count + t.SessionClips.Count) - before.Tracks.Sum(t => t.Clips.Count + t.SessionClips.Count),
            ["notes"] = Notes(after) - Notes(before),
            ["devices"] = after.Tracks.Sum(t => t.Devices.Count) + after.Master.Devices.Count - before.Tracks.Sum(t => t.Devices.Count) - before.Master.Devices.Count,
            ["sections"] = after.Markers.Count(m => m.IsSection) - before.Markers.Count(m => m.IsSection),
            ["markers"] = after.Markers.Count(m => !m.IsSection) - before.Markers.Count(m => !m.IsSection),
            ["songChanged"] = before.Tempo != after.Tempo || before.TimeSignature != after.TimeSignature || before.RootNote != after.RootNote || before.Scale != after.Scale || before.Loop != after.Loop || !ReferenceEquals(before.TempoMap, after.TempoMap),
            ["masterChanged"] = !ReferenceEquals(before.Master, after.Master)
        };
    }
    // The message without this tool's own name in front of it.
    private string Nested(CommandException ex) => ex.Command == ToolName && ex.Message.StartsWith(ToolName + ": ", StringComparison.Ordinal) ? ex.Message[(ToolName.Length + 2)..] : ex.Message;

    // Runs every item in turn; an error from an item carries that item's path.
    private void Each(List<Fields> items, Action<Fields> work)
    {
        // Items run in order and the first failure stops the loop; inside Batch that failure also
        // rolls back the items already done.
        foreach (Fields item in items)
        {
            try { work(item); }
            catch (CommandException ex) when (ex.Command != ToolName) { throw item.Fail(ex.Message); }
            catch (RpcError ex) { throw new RpcError(ex.Code, $"{item.Path}: {ex.Message}"); }
        }
    }

    public JsonNode Run(JsonObject values)
    {
        // The top-level reader has an empty path, so names of top-level arguments appear in errors
        // without a prefix.
        Fields a = new(ToolName, values, "");
        // Each branch passes Only the argument names that tool accepts. gas_job instead gets the
        // raw values, and the branches given a directly receive the reader unchecked.
        return ToolName switch
        {
            "gas_connect" => Connect(a.Only()),
            "gas_overview" => Overview(a.Only("offset")),
            "gas_read" => Read(a),
            "gas_library" => Library(a.Only("kind", "type", "role", "query", "offset", "limit")),
            "gas_song" => Batch("Edit Song", () => Structure(a.Only("tempo", "timeSignature", "root", "scale", "loop", "sections", "markers", "deleteMarkers"))),
            "gas_tracks" => Tracks(a.Only("create", "update", "delete", "group", "templates")),
            "gas_clips" => Clips(a.Only("write", "edit")),
            "gas_pattern" => Patterns(a.Only("patterns")),
            "gas_drums" => Drums(a.Only("trackId", "kit", "pads", "clear")),
            "gas_devices" => Devices(a.Only("add", "instrument", "remove", "bypass", "move", "preset", "sidechain", "save")),
            "gas_arrange" => Arrange(a),
            "gas_annotations" => Annotations(a),
            "gas_finish" => Finish(a),
            "gas_channel" => Channel(a.Only("trackIds", "role", "key", "preset", "load", "save", "pre", "strip", "bypass", "reset")),
            "gas_params" => Params(a.Only("set")),
            "gas_automation" => Automation(a.Only("write", "clear")),
            "gas_transport" => Transport(a.Only("action", "at")),
            "gas_measure" => Measure(a.Only("kind", "seconds", "trackIds")),
            "gas_analyze" => Analyze(a.Only("section", "from", "to", "trackIds", "conflicts", "bars", "trackSpectrum", "reference", "cancel")),
            "gas_mix" => Mix(a.Only("action", "args")),
            "gas_job" => Server.JobState(values),
            "gas_undo" => Undo(a.Only("action", "steps")),
            "gas_call" => Call(a.Only("name", "args")),
            "gas_notes" => Notes(a.Only("trackId", "clipId", "copy", "noteIds", "ops")),
            "gas_modulation" => Modulation(a.Only("map", "depth", "unmap", "macro", "macroRange", "lfoPreset")),
            "gas_audio" => Audio(a.Only("trackId", "clipId", "gain", "reverse", "warp", "warpMode", "warpMarkers", "hitpoints", "quantize", "toMidi")),
            "gas_space" => Space(a.Only("place", "motion", "reset", "placeAll", "scene", "stage", "mirror", "pairs")),
            "gas_render" => Render(a.Only("what", "name", "section", "from", "to", "format", "normalize", "target", "trackIds")),
            _ => throw new RpcError(-32601, "Unknown or unavailable MCP tool.")
        };
    }
    private JsonObject Summary()
    {
        Project p = S.Project;
        return new JsonObject
        {
            ["projectEpoch"] = Server._epoch,
            ["name"] = S.ProjectName,
            ["tempo"] = p.Tempo,
            ["timeSignature"] = p.TimeSignature.ToString(),
            ["quartersPerBar"] = p.TimeSignature.BeatsPerBar,
            ["key"] = TempoKeyTables.Keys[((p.RootNote % 12) + 12) % 12],
            ["scale"] = FirstLower(p.Scale.ToString()),
            ["bars"] = Math.Ceiling(p.Tracks.SelectMany(t => t.Clips).Select(c => c.Start + c.Length).DefaultIfEmpty(0).Max() / p.TimeSignature.BeatsPerBar),
            ["trackCount"] = p.Tracks.Count,
            ["clipCount"] = p.Tracks.Sum(t => t.Clips.Count + t.SessionClips.Count)
        };
    }
    private static string FirstLower(string name)
    {
        // The name must not be empty, since its first character is read; 'Dorian' would become
        // 'dorian'.
        char first = char.ToLowerInvariant(name[0]);
        return first + name[1..];
    }
    /// <summary>
    /// Null becomes an empty string, and a name longer than 120 characters is cut to 120 with an
    /// ellipsis added, 121 characters in all.
    /// </summary>
    private static string Short(string? name) => name is not null && name.Length > NameChars ? name[..NameChars] + "…" : name ?? "";

    private JsonNode Connect(Fields a)
    {
        // The Only call with no names accepts no arguments, and the answer is the project summary,
        // including projectEpoch, with the usage guide added.
        JsonObject answer = Summary();
        answer["guide"] = "GAS Music Studio: write a track from scratch with the gas_ tools.\n" +
            "Order of work: 1) gas_overview: what is in the project. 2) gas_song: tempo, key, sections. gas_tracks: tracks with instruments; gas_drums: a Drum Rack and its pads; gas_clips: MIDI clips with notes as text; gas_pattern: step patterns. 3) gas_channel on every track: a role preset, then its channel strip (gain, low and high cut, gate, compressor, EQ, saturation, limiter); use what the channel already has before adding devices. gas_space: a place for each track on the near, middle or far plane. 4) gas_devices: effects from gas_library, a sidechain (the kick ducking the bass); gas_params: tune them. A loop becomes a song with gas_arrange plan, then build. 5) gas_analyze: an offline render of the song or a section with loudness, peaks, spectrum, the tracks that fight and each bar; gas_measure: a moment of what is playing. 6) gas_mix analyze, then apply_all. 7) gas_mix master. 8) gas_analyze again to check. Analysis, mix and master are long renders: gas_job until done.\n" +
            "You cannot hear the audio. Judge by gas_analyze, gas_measure and the mix reports, say what you measured rather than how it sounds, and ask the user to listen.\n" +
            "Not possible: presets inside third-party plug-ins and their windows (only the parameters a plug-in shows, gas_read params), file access, plug-ins that were not scanned (gas_library plugins).\n" +
            "Rules: tools need projectEpoch from gas_connect or gas_overview; error -32002 gives the new one in error.data. Each write call is one Undo step and all or nothing (gas_undo); dryRun:true tries it and takes it back, answering with what would change. Track 0 is the master. Positions are 'bar|beat' from 1, or a number of quarter notes from 0; lengths are quarter notes. Lists come in pages: nextOffset. Also: gas_notes (quantize, humanize, arpeggiate, chords, grooves…), gas_modulation (LFOs, macros), gas_audio (warp, hitpoints, audio to MIDI), gas_render (files), gas_watch (wait for what the user does). Any other operation: gas_library commands, then gas_call; gas_script for what no tool does.";
        return answer;
    }
}
}
}
