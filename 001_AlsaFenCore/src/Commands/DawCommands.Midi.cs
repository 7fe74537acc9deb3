/*
 * Registers the MIDI commands on a CommandRegistry, each as a CommandInfo paired with a handler
 * that reads CommandArgs and calls into the DawSession or its Engine, returning null or a JSON
 * result. RegisterMidi adds the note, input-device and system-input commands itself, then passes
 * the same registry and session to further Register methods for the other command groups. The
 * remaining static members are shared helpers. They parse mapping source, target and track
 * arguments, throwing ArgumentException on unparsable text, and they turn modulation and
 * session-clip models into JsonObjects.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Commands;

/// <summary>MIDI commands: live note playback, hardware input devices, and their control-change/note mapping.</summary>
public static partial class DawCommands
{
    static void RegisterMidi(CommandRegistry r, DawSession s)
    {
        r.Register(new CommandInfo("midi.noteOn", "Note On",
            "Play a note on the input track(s) (armed, or the selected MIDI track).",
            [
                Param("pitch", CommandParamType.Integer, "MIDI pitch 0..127."),
                Param("velocity", CommandParamType.Integer, "Velocity 1..127 (default 100).", false),
                Param("chance", CommandParamType.Number, "Chance 0..1 (default 1).", false),
                Param("velocityRange", CommandParamType.Integer, "Random +/- velocity 0..126 (default 0).", false),
            ]), a =>
        {
            // Velocity defaults to 100 and is raised to at least 1, so a note-on never reaches
            // SendNote with velocity 0, the value noteOff uses for release; for example a velocity
            // of 0 becomes 1.
            s.SendNote(a.Integer("pitch"), Math.Max(1, a.Integer("velocity", 100)));
            return null;
        });

        r.Register(new CommandInfo("midi.noteOff", "Note Off",
            "Release a note on the input track(s).",
            [Param("pitch", CommandParamType.Integer, "MIDI pitch 0..127.")]), a =>
        {
            // Release is expressed as the same SendNote call with velocity 0 rather than a
            // separate engine method.
            s.SendNote(a.Integer("pitch"), 0);
            return null;
        });

        // Each engine input becomes an object with the five fields named in the result schema, in
        // a JsonArray; no devices gives an empty array.
        r.Register(new CommandInfo("midi.listInputs", "List MIDI Inputs", "MIDI input devices.", [],
                "[{ id, name, enabled, connected, midi2 }]"), _ =>
            new JsonArray(s.Engine.ListMidiInputs().Select(i => (JsonNode)new JsonObject
            {
                ["id"] = i.Id,
                ["name"] = i.Name,
                ["enabled"] = i.Enabled,
                ["connected"] = i.Connected,
                ["midi2"] = i.Midi2,
            }).ToArray()));

        r.Register(new CommandInfo("midi.releaseInputSource", "Release MIDI Input Notes",
            "Release held hardware input notes; empty portId selects all inputs. App/clip notes and transport continue.",
            [Param("portId", CommandParamType.String,
                "Input ID or empty for all enabled inputs.", false)],
            Undoable: false) { AllowInScripts = true }, a =>
        {
            // An omitted portId defaults to empty, which the description treats as all enabled
            // inputs; the ID is checked before the engine call so a rejected value throws and
            // releases nothing.
            var portId = a.String("portId", "");
            if (!MidiInputRouting.IsValidPortId(portId))
                throw new ArgumentException("Invalid MIDI input ID.");
            s.Engine.ReleaseMidiInputSource(portId);
            return null;
        });

        // Unlike the release and clear commands, which set AllowInScripts to true, this one is
        // excluded from scripts.
        r.Register(new CommandInfo("midi.refreshInputs", "Refresh MIDI Inputs",
            "Connect newly available enabled MIDI inputs.", [], Undoable: false) { AllowInScripts = false }, _ =>
        {
            s.Engine.RefreshMidiInputs();
            return null;
        });

        r.Register(new CommandInfo("midi.setInputEnabled", "Enable MIDI Input",
            "Enable or disable a MIDI input device.",
            [
                Param("id", CommandParamType.String, "Input id (see midi.listInputs)."),
                Param("enabled", CommandParamType.Boolean, "Enabled."),
            ]), a =>
        {
            // Both id and enabled are required parameters, so there is no default state to fall
            // back on.
            s.Engine.SetMidiInputEnabled(a.String("id"), a.Boolean("enabled"));
            return null;
        });

        r.Register(new CommandInfo("midi.clearSystemInput", "Clear MIDI System Input",
            "Discard queued/partial System and SysEx input; instruments are unaffected.",
            [], Undoable: false) { AllowInScripts = true }, _ =>
        {
            s.ClearMidiSystemInput();
            return null;
        });


        // The other command groups are registered from here, so one RegisterMidi call fills the
        // registry with all of them, each sharing the same session.
        RegisterMidiOutput(r, s);
        RegisterExternalIo(r, s);
        RegisterCvRoutes(r, s);
        RegisterCv(r, s);
        RegisterRoomCorrection(r, s);
        RegisterMatchEq(r, s);
        RegisterLooper(r, s);
        RegisterMidiMapping(r, s);
        RegisterModulation(r, s);
        RegisterSession(r, s);
        RegisterTemplates(r, s);
        RegisterTuning(r, s);
        RegisterSmartTempo(r, s);
        RegisterMixSpace(r, s);
    }

    // --- Mapping -------------------------------------------------------------

    static CommandParameter MidiSourceParam => Param("source", CommandParamType.String,
        "'cc:<channel 1..16>:<number>' or 'note:<channel>:<pitch>'.");
    /// <summary>
    /// Track-level targets apply to the track given by trackId, while the listed global targets go
    /// with trackId 0.
    /// </summary>
    static CommandParameter MidiTargetParam => Param("target", CommandParamType.String,
        "Track control: 'volume', 'pan', 'send:<returnId>', 'device:<deviceId>:<paramId>', 'mute', 'solo', 'arm'; "
        + "global (trackId 0): 'tempo', 'play', 'record', 'metronome', 'loop'.");
    /// <summary>
    /// Optional; MidiTrack below supplies 0 when it is absent.
    /// </summary>
    static CommandParameter MidiTrackParam => Param("trackId", CommandParamType.Integer,
        "Track id (0 — the master or a global control).", required: false);

    /// <summary>
    /// TryParse yields null on bad text, so the null-coalescing throw reports the raw source string
    /// in the error.
    /// </summary>
    static MidiSource Source(CommandArgs a) =>
        MidiSource.TryParse(a.String("source")) ?? throw new ArgumentException($"Invalid MIDI source '{a.String("source")}'.");
    static MidiMapTarget MidiTarget(CommandArgs a) =>
        MidiMapTarget.TryParse(a.String("target")) ?? throw new ArgumentException($"Invalid MIDI mapping target '{a.String("target")}'.");
    /// <summary>
    /// A missing trackId maps to 0, the master or global-control id, so global targets need no
    /// trackId argument.
    /// </summary>
    static ulong MidiTrack(CommandArgs a) => a.Has("trackId") ? a.Id("trackId") : 0;

    // --- Session (clip launching) -------------------------------------------


    static JsonObject ModulationJson(DawSession s, ModulationModel m) => new()
    {
        ["id"] = m.Id, ["sourceTrackId"] = m.SourceTrackId, ["sourceDeviceId"] = m.SourceDeviceId, ["targetTrackId"] = m.TargetTrackId,
        ["targetDeviceId"] = m.TargetDeviceId, ["param"] = m.Param, ["depth"] = m.Depth, ["sourceOutput"] = m.SourceOutput,
        ["min"] = m.Min, ["max"] = m.Max, ["target"] = s.ModulationTargetLabel(m),
    };

    /// <summary>
    /// Shared parameter definition, so every session command describes sceneId the same way.
    /// </summary>
    static CommandParameter SceneIdParam => Param("sceneId", CommandParamType.Integer, "Scene id.");

    /// <summary>
    /// Builds one clip slot's JSON; the launcher state for the track and the scene's index in the
    /// project together decide the playing and queued flags.
    /// </summary>
    static JsonObject SessionClipJson(DawSession s, ulong trackId, ulong sceneId, SessionClipModel c)
    {
        var launcher = s.LauncherState(trackId);
        // The launcher tracks scenes by index, not id, so the id is converted here before the
        // comparisons at the end.
        int sceneIndex = s.Project.IndexOfScene(sceneId);
        return new JsonObject
        {
            ["trackId"] = trackId,
            ["sceneId"] = sceneId,
            ["clipId"] = c.Clip.Id,
            ["name"] = c.Clip.Name,
            ["length"] = c.Clip.Length,
            ["enabled"] = c.Clip.Enabled,
            ["color"] = c.Clip.Color,
            ["kind"] = c.Clip is AudioClipModel ? "audio" : c.Clip is MidiClipModel md
                ? (md.Pattern is not null ? "pattern" : "midi") : "midi",
            ["mode"] = c.Mode.ToString().ToLowerInvariant(),
            ["quantization"] = c.Quantization,
            ["loop"] = c.Loop,
            ["follow"] = c.Follow is null ? null : new JsonObject
            {
                ["time"] = c.Follow.Time,
                ["a"] = c.Follow.A.ToString().ToLowerInvariant(),
                ["b"] = c.Follow.B.ToString().ToLowerInvariant(),
                ["chanceA"] = c.Follow.ChanceA,
                ["jumpA"] = c.Follow.JumpA,
                ["jumpB"] = c.Follow.JumpB,
            },
            ["sends"] = new JsonObject(c.SendsDb.Select(kv =>
                KeyValuePair.Create(kv.Key.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    (JsonNode?)kv.Value))),
            ["automation"] = new JsonArray(c.Automation.Select(l => (JsonNode)new JsonObject
            {
                // Each automation point is written as a three-element array of beat, value and
                // curve, not as an object.
                ["target"] = l.Target.ToString(), ["enabled"] = l.Enabled,
                ["points"] = new JsonArray(l.Points.Select(p => (JsonNode)new JsonArray(p.Beat, p.Value, p.Curve)).ToArray()),
            }).ToArray()),
            ["playing"] = launcher.Playing == sceneIndex,
            ["queued"] = launcher.Queued == sceneIndex,
        };
    }

    /// <summary>
    /// Matching ignores case, so 'Trigger' and 'trigger' give the same mode; a name that fails to
    /// parse throws ArgumentException.
    /// </summary>
    static LaunchMode LaunchModeOf(string text) =>
        !Enum.TryParse<LaunchMode>(text, ignoreCase: true, out var m) ? throw new ArgumentException($"Unknown launch mode '{text}'.") : m;

    static AlsaFen.Engine.FollowKind FollowKindOf(string text)
    {
        // TryParse also accepts numeric strings — anything that is not a defined value is rejected.
        if (!Enum.TryParse<AlsaFen.Engine.FollowKind>(text, ignoreCase: true, out var k) || !Enum.IsDefined(k))
            throw new ArgumentException($"Unknown follow action '{text}'.");
        // Reached only for a name or number that maps to a declared FollowKind member, for example
        // '99' is rejected unless that value is defined.
        return k;
    }
}
