/*
 * Registers the track auto-naming, MIDI clip message, retrospective MIDI capture and Master audio
 * capture commands, and holds the JSON shapers for auto-mix reports, chords and the command
 * catalogue. Each handler closes over the DawSession and reads typed arguments. It makes one
 * session call, usually a single one, and reshapes the returned records into JsonObject or
 * JsonArray results. Handlers that change the project are flagged Undoable. OperationCatalog reads
 * the finished registry back out as data, so it reflects every command registered before it is
 * called.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using AlsaFen.Core.Scripting;

namespace AlsaFen.Core.Commands;

/// <summary>Complete command set: the surface is the product.</summary>
public static partial class DawCommands
{
    /// <summary>
    /// Before and after values sit side by side under parallel keys so a client can diff them, and
    /// the "racks" key stays present with a JSON null when no chains were produced.
    /// </summary>
    static JsonObject AutoMixResultJson(AutoMix.AutoMixResult result) => new()
    {
        ["before"] = AutoMixStats(result.Before),
        ["after"] = AutoMixStats(result.After),
        ["rolesBefore"] = AutoMixRoleLevelsJson(result.RolesBefore),
        ["rolesAfter"] = AutoMixRoleLevelsJson(result.RolesAfter),
        ["conflictsBefore"] = AutoMixConflictsJson(result.ConflictsBefore),
        ["conflictsAfter"] = AutoMixConflictsJson(result.ConflictsAfter),
        ["plan"] = AutoMixMovesJson(result.Plan),
        ["renders"] = result.Renders,
        ["racks"] = result.Chains is null ? null : AutoMixChainsJson(result.Chains),
    };
    /// <summary>
    /// Math.Round with no mode rounds to even at midpoints, so a room of 0.456 becomes 0.46 but
    /// 0.125 becomes 0.12; device names and reasons are flattened into plain string arrays.
    /// </summary>
    static JsonArray AutoMixChainsJson(IEnumerable<AutoMixChain> chains) => new(chains.Select(c => (JsonNode)new JsonObject
    {
        ["trackId"] = c.TrackId,
        ["name"] = c.Name,
        ["devices"] = new JsonArray(c.Devices.Select(d => (JsonNode)d.Name).ToArray()),
        ["room"] = Math.Round(c.Room, 2),
        ["trim"] = R1(c.TrimDb),
        ["why"] = new JsonArray(c.Why.Select(w => (JsonNode)w).ToArray()),
    }).ToArray());
    /// <summary>A stem-comparison report: the reference, then each stem's tracks
    /// and its level, tone and width.</summary>
    internal static JsonObject AutoMixStemComparisonJson(AutoMixStemComparison c) => new()
    {
        ["reference"] = c.Reference,
        ["stems"] = new JsonArray(c.Stems.Select(p => (JsonNode)new JsonObject
        {["stem"] = p.Stem, ["ours"] = p.Ours,
            ["tracks"] = new JsonArray(p.Tracks.Select(t => JsonValue.Create(t)).ToArray()),
            ["level"] = N(p.Level),
            ["tone"] = new JsonObject(AutoMixBands.Names.Select((n, i) => KeyValuePair.Create(n, N(p.Tone[i])))),
            ["width"] = N(p.Width),}).ToArray()),
    };
    /// <summary>
    /// The single-track command and the two project-wide commands share SuggestionJson, so every
    /// result carries the same suggestion fields after trackId (plus currentName for the
    /// project-wide pair).
    /// </summary>
    static void RegisterAutoName(CommandRegistry r, DawSession s)
    {
        // "changed" is true only when AutoNameTrack returns a suggestion; when it returns null the
        // result holds just trackId and changed false, with no name or colour keys.
        r.Register(new CommandInfo("track.autoName", "Auto-Name Track", "Name and colour a track by what it holds (Kick, Hats, Bass, Pad…): sample names, then the sound, MIDI notes or the instrument. Without force only an unnamed track changes.", new[] { TrackIdParam,
            Param("force", CommandParamType.Boolean, "Rename even a track with its own name.", false)
        }, Result: "{ trackId, changed, name?, color?, role?, source?, evidence? }", Undoable: true),
            a => { var s2 = s.AutoNameTrack(a.Id("trackId"), a.Boolean("force", false)); var o = new JsonObject { ["trackId"] = a.Id("trackId"), ["changed"] = s2 is not null }; if (s2 is not null) SuggestionJson(o, s2); return o; });
        // This is the preview path and is not marked Undoable; onlyUnnamed defaults to true, so
        // named tracks are left out unless a caller passes false.
        r.Register(new CommandInfo("project.autoNamePlan", "Auto-Name Plan", "Preview Auto-Name Tracks without changing the project.", new[] {
            Param("trackIds", CommandParamType.Json, "Track ids; all tracks when omitted.", false),
            Param("onlyUnnamed", CommandParamType.Boolean, "Only tracks with a default, file or role name (default true).", false)
        }, Result: "[{ trackId, currentName, name, color, role, source, evidence }]"),
            a => new JsonArray(s.AutoNamePlan(TrackIds(a), a.Boolean("onlyUnnamed", true)).Select(x => (JsonNode)SuggestionJson(new JsonObject { ["trackId"] = x.TrackId, ["currentName"] = x.CurrentName }, x)).ToArray()));
        // The output shape matches project.autoNamePlan line for line, so a preview can be
        // compared directly with what was applied.
        r.Register(new CommandInfo("project.autoNameTracks", "Auto-Name Tracks", "Name and colour tracks by what they hold, numbering repeats (Kick, Kick 2); one Undo.", new[] {
            Param("trackIds", CommandParamType.Json, "Track ids; all tracks when omitted.", false),
            Param("onlyUnnamed", CommandParamType.Boolean, "Only tracks with a default, file or role name (default true).", false)
        }, Result: "[{ trackId, currentName, name, color, role, source, evidence }]", Undoable: true),
            a => new JsonArray(s.AutoNameTracks(TrackIds(a), a.Boolean("onlyUnnamed", true))
                .Select(x => (JsonNode)SuggestionJson(new JsonObject { ["trackId"] = x.TrackId, ["currentName"] = x.CurrentName }, x)).ToArray()));
    }
    static void RegisterCapture(CommandRegistry r, DawSession s)
    {
        // This is the only command here that sets AllowInScripts. The messages it writes replace
        // the clip's whole message list.
        r.Register(new CommandInfo("midi.setClipMessages", "Set MIDI Clip Messages", "Replace MIDI1 channel messages, timed in local beats; no notes/SysEx. One Undo.", new[] { TrackIdParam, ClipIdParam, Param("messages", CommandParamType.Json, "[{beat,status,data1,data2}], A0..EF, bytes0..127.") }, Result: "null", Undoable: true)
            {AllowInScripts = true},a =>
        {
            // A null, object or scalar argument fails the cast and throws before the session is
            // touched.
            var values=a.Json("messages") as JsonArray??throw new ArgumentException("Expected JSON array.");
            // ToArray parses every entry before SetClipMidiMessages runs, so one malformed message
            // aborts the command and leaves the clip unchanged.
            s.SetClipMidiMessages(a.Id("trackId"),a.Id("clipId"),values.Select(ReadMidiClipMessage).ToArray());return null;
        });
        r.Register(new CommandInfo("midi.getClipMessages", "Get MIDI Clip Messages", "Read local timed channel messages.", new[] { TrackIdParam, ClipIdParam }, Result: "null"), a =>
        {
            var clip=s.MidiClipForMessages(a.Id("trackId"),a.Id("clipId"));
            // Status is cast to int so the read output uses the same beat/status/data1/data2
            // integer fields that midi.setClipMessages accepts; a read result can be edited and
            // sent straight back.
            return new JsonArray(clip.Messages.Select(m=>(JsonNode)new JsonObject{["beat"]=m.Beat,["status"]=(int)m.Status,["data1"]=m.Data1,["data2"]=m.Data2}).ToArray());
        });
        r.Register(new CommandInfo("capture.midiState", "Capture MIDI State", "Recent delivered live notes on selected/armed MIDI tracks.", [], Result: "null"), _ =>
        {
            // Poll first so the counts include input that arrived since the last call.
            s.PollCapturedMidi();
            // The fixed bars value of 32 matches the 32-bar window that capture.midi describes.
            return new JsonObject { ["ready"] = s.HasCapturedMidi, ["messages"] = s.CapturedMidiMessageCount, ["notes"] = s.CapturedMidiNoteCount, ["bars"] = 32 };
        });
        r.Register(new CommandInfo("capture.analyzeMidi", "Analyze Captured MIDI Phrase", "Last phrase and stopped-performance pulse estimate; does not edit the project.", [Param("trackId", CommandParamType.Integer, "MIDI track; otherwise armed or selected tracks.", false)], Result: "{ notes, detectedTempo, tempoConfidence, canApplyTempo }"), a =>
        {
            // An absent trackId is passed as null, leaving the session to choose the armed or
            // selected track.
            var (notes, tempo, confidence, canApply) = s.AnalyzeCapturedMidi(a.Has("trackId") ? a.Id("trackId") : null);
            return new JsonObject { ["notes"] = notes, ["detectedTempo"] = tempo, ["tempoConfidence"] = confidence, ["canApplyTempo"] = canApply };
        });
        r.Register(new CommandInfo("capture.clearMidi", "Clear Captured MIDI", "Discard retrospective MIDI history without changing project clips.", [], Result: "null"), _ => { s.ClearCapturedMidi(); return null; });
        r.Register(new CommandInfo("capture.midi", "Capture MIDI", "Create clips from the last 32 performed bars; preserve existing clips. Stop Record first.", new[] {
            Param("trackId", CommandParamType.Integer, "MIDI track; otherwise armed tracks or selected MIDI track.", false),
            Param("session", CommandParamType.Boolean, "Create Session clips in empty slots, default false.", false),
            Param("sceneId", CommandParamType.Integer, "Explicit empty Session scene, otherwise first empty or new scene.", false),
            Param("lastPhrase", CommandParamType.Boolean, "Capture only the latest phrase after a silence; default false.", false),
            Param("detectTempo", CommandParamType.Boolean, "Implies lastPhrase. Estimate60..180 BPM; apply only to empty stopped projects without Tempo Map/automation.", false)
        }, Result: "{ clips: [{trackId,clipId}], sceneId, start, length, detectedTempo, tempoConfidence, tempoApplied }", Undoable: true),
            a =>
        {
            // Each optional id becomes null when omitted and each flag defaults to false, so a
            // bare call captures arrangement clips from the full window with no tempo detection.
            var result = s.CaptureMidi(a.Has("trackId") ? a.Id("trackId") : null, a.Boolean("session", false),
                a.Has("sceneId") ? a.Id("sceneId") : null, a.Boolean("lastPhrase", false), a.Boolean("detectTempo", false));
            return new JsonObject
            {
                ["clips"] = new JsonArray(result.Clips.Select(c => (JsonNode)new JsonObject { ["trackId"] = c.TrackId, ["clipId"] = c.ClipId }).ToArray()),
                ["sceneId"] = result.SceneId, ["start"] = result.Start, ["length"] = result.Length,
                ["detectedTempo"] = result.DetectedTempo, ["tempoConfidence"] = result.TempoConfidence, ["tempoApplied"] = result.TempoApplied,
            };
        });
        // If seconds is omitted the history length is 8; the handler returns the recorder status
        // so the caller sees the new state at once.
        r.Register(new CommandInfo("capture.start", "Start Master Capture", "Retain the latest Master audio before preview, click and CV.", [Param("seconds", CommandParamType.Integer, "History 1..120 seconds.", false)], Result: "{ running, seconds, sampleRate, frozen, discontinuities }"), a => { s.MasterRecorder.Start(a.Integer("seconds", 8)); return MasterStatus(s); });
        r.Register(new CommandInfo("capture.stop", "Pause Master Capture", "Pause capture, retaining recorded audio.", [], Result: "null"), _ => { s.MasterRecorder.Stop(); return null; });
        r.Register(new CommandInfo("capture.clear", "Clear Master Capture", "Reset rolling audio and the frozen selection.", [], Result: "null"), _ => { s.MasterRecorder.Clear(); return null; });
        // Freeze and follow return the current status, while stop and clear return null.
        r.Register(new CommandInfo("capture.freeze", "Freeze Master Capture", "Keep a stable snapshot while recording continues.", [], Result: "null"), _ => { s.MasterRecorder.Freeze(); return MasterStatus(s); });
        r.Register(new CommandInfo("capture.follow", "Follow Master Capture", "Display live rolling audio again.", [], Result: "null"), _ => { s.MasterRecorder.Follow(); return MasterStatus(s); });
        r.Register(new CommandInfo("capture.state", "Master Capture State", "Read capture status.", [], Result: "null"), _ => MasterStatus(s));
        // Both save and insert spread these parameters in, so they take the same from/to selection
        // measured in snapshot seconds.
        var selection = new[] { Param("from", CommandParamType.Number, "Selection start in snapshot seconds."), Param("to", CommandParamType.Number, "Selection end in snapshot seconds.") };
        // Registered async, so the handler awaits the file write and returns the saved path.
        r.RegisterAsync(new CommandInfo("capture.save", "Save Master Capture", "Save the frozen selection as stereo float WAV; never overwrite an existing file.", [.. selection, Param("folder", CommandParamType.String, "Browser folder.")], Result: "{ path }"),
            async a => new JsonObject { ["path"] = await s.SaveMasterCaptureAsync(a.Double("from"), a.Double("to"), a.String("folder")) });
        r.RegisterAsync(new CommandInfo("capture.insert", "Insert Master Capture", "Insert frozen audio into Arrangement with one Undo; save owned project media.", [.. selection, Param("start", CommandParamType.Number, "Arrangement position in beats."), Param("trackId", CommandParamType.Integer, "Audio target, otherwise create a new track.", false)], Result: "{ trackId, clipId }"),
            async a =>
            {
                // The position mixes units: from and to are snapshot seconds while start is in
                // arrangement beats. A null trackId lets the session create a new track.
                var (trackId, clipId) = await s.InsertMasterCaptureAsync(a.Double("from"), a.Double("to"), a.Double("start"), a.Has("trackId") ? a.Id("trackId") : null);
                return new JsonObject { ["trackId"] = trackId, ["clipId"] = clipId };
            });
    }
    /// <summary>
    /// Each field is parsed from its raw JSON text rather than read as a typed value. A JSON string
    /// such as "60" serializes with its quotes, fails to parse and is therefore rejected.
    /// </summary>
    static MidiClipMessage ReadMidiClipMessage(JsonNode node)
    {
        // Beat allows Float styles, so 1.5 or 2e-1 parse, while status and data bytes allow only
        // Integer styles, so 144.0 fails. The invariant culture keeps '.' as the decimal point on
        // any machine locale.
        if(node is JsonObject o&&o["beat"] is JsonValue bV&&double.TryParse(bV.ToJsonString(),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var beat)&&o["status"] is JsonValue sV&&int.TryParse(sV.ToJsonString(),System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out var status)&&o["data1"] is JsonValue d1&&int.TryParse(d1.ToJsonString(),System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out var data1)&&o["data2"] is JsonValue d2&&int.TryParse(d2.ToJsonString(),System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out var data2))return new MidiClipMessage(beat,status,data1,data2);
        // Reached for a non-object entry, a missing field, or any field whose text does not parse.
        throw new ArgumentException("Each MIDI message needs numeric beat, status, data1 and data2.");
    }

    /// <summary>The command surface as data, for scripts, remote control and agents.</summary>
    public static JsonArray OperationCatalog(CommandRegistry registry) =>
        new(registry.Commands.Select(c => (JsonNode)new JsonObject
        {
            // When Category is null the id's prefix up to the first dot is used: "capture.midi"
            // falls back to "capture", and an id without a dot falls back to itself. Enum fields
            // are emitted in lowercase.
            ["id"] = c.Id,
            ["name"] = c.Name,
            ["title"] = c.Title,
            ["description"] = c.Description,
            ["category"] = c.Category ?? c.Id.Split('.')[0],
            ["result"] = c.Result,
            ["undoable"] = c.Undoable,
            ["async"]=registry.IsAsync(c.Id),
            ["defaultShortcut"] = c.DefaultShortcut,
            ["scriptAllowed"] = ScriptHost.IsAvailableInLocalScripts(registry, c),
            ["remoteAllowed"] = External.RemoteCommandPolicy.Allows(registry, c.Id),
            ["actionMacroAllowed"] = ActionMacroRunner.CanUse(registry, c),
            ["actionMacroBoundary"] = c.MacroBoundary.ToString().ToLowerInvariant(),
            ["parameters"] = new JsonArray(c.Parameters.Select(p => (JsonNode)new JsonObject
            {
                // Parameter types are lowercased enum names, so CommandParamType.Boolean appears
                // as "boolean".
                ["name"] = p.Name,
                ["type"] = p.Type.ToString().ToLowerInvariant(),
                ["required"] = p.Required,
                ["description"] = p.Description,
            }).ToArray()),
        }).ToArray());
    /// <summary>
    /// Only the first character is lowercased, so an enum name AbcDef becomes abcDef, and an
    /// undefined numeric value such as "7" passes through unchanged.
    /// </summary>
    static string ScaleName(MusicalScaleKind kind) => char.ToLowerInvariant(kind.ToString()[0]) + kind.ToString()[1..];

    /// <summary>
    /// Quality is written as its enum name and pitch classes as a plain number array.
    /// </summary>
    static JsonObject ChordJson(ChordModel c, Project p) => new()
    {
        ["id"]=c.Id,["start"]=c.Start,["length"]=c.Length,["symbol"]=c.Symbol,
        ["root"]=c.Root,["quality"]=c.Quality.ToString(),["bass"]=c.Bass,
        ["pitchClasses"]=new JsonArray(c.PitchClasses.Select(pc=>(JsonNode)pc).ToArray()),
    };
}
