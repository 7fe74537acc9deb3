/*
 * Exposes the CV routing read-out and the DJ performance commands to the command registry.
 * CvRoutes reads the session's CV routes and the engine's live voltages, splits the routes into
 * outputs and inputs, and pairs each route with the reading for its channel. RegisterDjCommands
 * binds each DJ command id to one DawSession call. Most commands go through a local helper that
 * makes them non-undoable, allowed in scripts and null-returning. Import, tempo-marker add and the
 * state query register directly because they answer with JSON. DjStateJson snapshots the session's
 * DJ fields together with the engine's deck states for decks 0 and 1.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// Routes contract: { channel, volts, shared, overMix, uses: [{trackId, track, deviceId, device, role}] }.
    private static JsonNode? CvRoutes(DawSession s, CommandArgs a)
    {
        // Both arrays start empty, so when the engine read throws, every channel index falls
        // outside them and every route's volts come out null.
        float[] outputs = [], inputs = [];
        // Without a running engine there are no readings; the volts are
        // omitted, same as a channel with no live route.
        try { (outputs, inputs) = s.Engine.GetCvVolts(); }
        catch (AlsaFen.Engine.EngineException) { }
        // Channels are 1-based and the reading arrays are 0-based. Channel 3 reads index 2 when
        // the array holds at least 3 values; with only 2 readings the test 2 < 2 fails and volts
        // is null. Readings are rounded to three decimals, so 1.23456 V is reported as 1.235.
        // Routes keep the order CvRoutes() yields them and are filtered only by their Input flag.
        JsonArray Channels(bool input) => new([.. s.CvRoutes().Where(route => route.Input == input).Select(route => (JsonNode?)new JsonObject
        { ["channel"] = route.Channel, ["volts"] = route.Channel - 1 < (input ? inputs : outputs).Length ? Math.Round((input ? inputs : outputs)[route.Channel - 1], 3) : null, ["shared"] = route.Shared, ["overMix"] = route.OverMix,
            ["uses"] = new JsonArray([.. route.Uses.Select(u => (JsonNode?)new JsonObject { ["trackId"] = u.TrackId, ["track"] = u.Track, ["deviceId"] = u.DeviceId, ["device"] = u.Device, ["role"] = u.Role })]) })]);
        // Both keys are built from the same route list and readings, and each route's Input flag
        // is either true or false. A route therefore appears under exactly one of outputs or
        // inputs.
        return new JsonObject { ["outputs"] = Channels(false), ["inputs"] = Channels(true) };
    }

    /// DJ commands are allowed inside scripts; stored performance settings
    /// carry no project Undo and playback is transient.
    private static void RegisterDjCommands(CommandRegistry r, DawSession s)
    {
        // Wraps a void session action in a handler that always returns null. It registers that
        // handler with the shared DJ description, a "null" result contract, Undoable false and
        // script access. Commands that must answer with data bypass this helper and call
        // r.Register directly.
        void DjRegister(string id, string name, CommandParameter[] parameters, Action<CommandArgs> handler) =>
            r.Register(new(id, name, "DJ performance operation in the current project; stored performance settings without project Undo; playback is transient.", parameters, "null", Undoable: false) { AllowInScripts = true }, a => { handler(a); return null; });
        DjRegister("DjEnabled", "Enable DJ", [new Param("enabled", "Enabled", "boolean")], a => s.EnableDj(a.Boolean("enabled")));
        // The deck index defaults to 0 on every deck-scoped command. trackId and sceneId are read
        // as ids and handed to LoadDj in that order.
        DjRegister("DjLoad", "Load DJ Deck", [new Param("deck", "Deck", "integer", DefaultValue: 0), new Param("trackId", "Track id"), new Param("sceneId", "Scene id")], a => s.LoadDj(a.Integer("deck"), a.Id("trackId"), a.Id("sceneId")));
        // Registered directly rather than through DjRegister so it can carry its own description
        // and answer with the imported track and the audio file its deck clip plays.
        r.Register(new("DjImportTrack", "Import DJ Audio", "DJ: import an audio path, copy it under a project assets folder, create a beat grid, and load one deck. Audio smoke/operator path.", [new Param("deck", "Deck", "integer", DefaultValue: 0), new Param("path", "Audio path")], "{ trackId, trackName, assetPath }", Undoable: false) { AllowInScripts = true }, a => { s.ImportDjAudio(a.Integer("deck"), a.String("path")); var d = s.DjDecks[a.Integer("deck")]; return new JsonObject { ["trackId"] = d.TrackId, ["trackName"] = s.Project.FindTrack(d.TrackId)?.Name, ["assetPath"] = d.Clip?.FilePath }; });
        // playing has no declared default, unlike deck, so a play/pause call names the state it
        // wants rather than toggling.
        DjRegister("DjPlay", "Play/Pause DJ Deck", [new Param("deck", "Deck", "integer", DefaultValue: 0), new Param("playing", "Playing", "boolean")], a => s.PlayDj(a.Integer("deck"), a.Boolean("playing")));
        DjRegister("DjTempo", "Set DJ Tempo", [new Param("deck", "Deck", "integer", DefaultValue: 0), new Param("bpm", "BPM", "number")], a => s.SetDjTempo(a.Integer("deck"), a.Number("bpm")));
        DjRegister("DjSync", "Sync DJ Deck", [new Param("deck", "Deck", "integer", DefaultValue: 0)], a => s.SyncDj(a.Integer("deck")));
        DjRegister("DjAutoGain", "Auto-Gain DJ", [new Param("deck", "Deck", "integer", DefaultValue: 0)], a => s.AutoGainDj(a.Integer("deck")));
        DjRegister("DjKeylock", "Set DJ Keylock", [new Param("deck", "Deck", "integer", DefaultValue: 0), new Param("enabled", "Enabled", "boolean")], a => s.SetDjKeylock(a.Integer("deck"), a.Boolean("enabled")));
        // Grid bpm and offset are both optional. An absent argument reaches SetDjGrid as null
        // rather than as a default number, so a call can carry just one of them.
        DjRegister("DjGrid", "Set DJ Grid", [new Param("deck", "Deck", "integer", DefaultValue: 0), new Param("bpm", "BPM", "number", false), new Param("offset", "Offset", "number", false)], a => s.SetDjGrid(a.Integer("deck"), a.Has("bpm") ? a.Number("bpm") : null, a.Has("offset") ? a.Number("offset") : null));
        DjRegister("DjSeek", "Seek DJ Deck", [new Param("deck", "Deck", "integer", DefaultValue: 0), new Param("beat", "Beat", "number")], a => s.SeekDj(a.Integer("deck"), a.Number("beat")));
        // Without a beat argument SetDjCue receives null; the cue point index defaults to 0.
        DjRegister("DjSetCue", "Set DJ Cue", [new Param("deck", "Deck", "integer", DefaultValue: 0), new Param("point", "Point", "integer", DefaultValue: 0), new Param("beat", "Beat", "number", false)], a => s.SetDjCue(a.Integer("deck"), a.Integer("point"), a.Has("beat") ? a.Number("beat") : null));
        DjRegister("DjClearCue", "Clear DJ Cue", [new Param("deck", "Deck", "integer", DefaultValue: 0), new Param("point", "Point", "integer", DefaultValue: 0)], a => s.ClearDjCue(a.Integer("deck"), a.Integer("point")));
        // point and play fall back to 0 and false twice: in the declared parameter defaults and
        // again in the argument reads themselves.
        DjRegister("DjCue", "Cue DJ", [new Param("deck", "Deck", "integer", DefaultValue: 0), new Param("point", "Cue", "integer", DefaultValue: 0), new Param("play", "Play", "boolean", DefaultValue: false)], a => s.CueDj(a.Integer("deck"), a.Integer("point", 0), a.Boolean("play", false)));
        DjRegister("DjLoop", "Set DJ Loop", [new Param("deck", "Deck", "integer", DefaultValue: 0), new Param("enabled", "Enabled", "boolean"), new Param("start", "Start", "number", false), new Param("length", "Length", "number", false)], a => s.LoopDj(a.Integer("deck"), a.Boolean("enabled"), a.Number("start"), a.Number("length")));
        // Each mixer field is passed as null unless its argument is present, so MixDj only
        // receives values for the fields the caller named. cue is read as a boolean; the other
        // fields are read as numbers.
        DjRegister("DjMix", "Mix DJ Deck", [new Param("deck", "Deck", "integer", DefaultValue: 0), new Param("volume", "Volume", "number", false), new Param("trim", "Trim", "number", false), new Param("low", "Low", "number", false), new Param("mid", "Mid", "number", false), new Param("high", "High", "number", false), new Param("cue", "Cue", "boolean", false)], a => s.MixDj(a.Integer("deck"), a.Has("volume") ? a.Number("volume") : null, a.Has("trim") ? a.Number("trim") : null, a.Has("low") ? a.Number("low") : null, a.Has("mid") ? a.Number("mid") : null, a.Has("high") ? a.Number("high") : null, a.Has("cue") ? a.Boolean("cue") : null));
        // Crossfade and phones settings take no deck argument and address the session-wide DJ
        // mixer values.
        DjRegister("DjCrossfade", "Crossfade DJ", [new Param("value", "Value", "number")], a => s.CrossfadeDj(a.Number("value")));
        DjRegister("DjPhones", "Phones Split", [new Param("mix", "Mix", "number"), new Param("gain", "Gain", "number", false)], a => s.PhonesDj(a.Number("mix"), a.Number("gain")));
        DjRegister("DjQuantize", "Set DJ Quantize", [new Param("deck", "Deck", "integer", DefaultValue: 0), new Param("enabled", "Enabled", "boolean")], a => s.SetDjQuantize(a.Integer("deck"), a.Boolean("enabled")));
        DjRegister("DjBeatLoop", "Set DJ Beat Loop", [new Param("deck", "Deck", "integer", DefaultValue: 0), new Param("beats", "Beats", "number", false)], a => s.BeatLoopDj(a.Integer("deck"), a.Number("beats")));
        DjRegister("DjLoopToggle", "Toggle DJ Loop", [new Param("deck", "Deck", "integer", DefaultValue: 0)], a => s.ToggleDjLoop(a.Integer("deck")));
        // Halve and double share ResizeDjLoop and differ only in the factor they pass, 0.5 or 2.
        DjRegister("DjLoopHalve", "Halve DJ Loop", [new Param("deck", "Deck", "integer", DefaultValue: 0)], a => s.ResizeDjLoop(a.Integer("deck"), 0.5));
        DjRegister("DjLoopDouble", "Double DJ Loop", [new Param("deck", "Deck", "integer", DefaultValue: 0)], a => s.ResizeDjLoop(a.Integer("deck"), 2));
        DjRegister("DjLoopIn", "Loop In", [new Param("deck", "Deck", "integer", DefaultValue: 0)], a => s.LoopInDj(a.Integer("deck")));
        DjRegister("DjLoopOut", "Loop Out", [new Param("deck", "Deck", "integer", DefaultValue: 0)], a => s.LoopOutDj(a.Integer("deck")));
        DjRegister("DjFilter", "Set DJ Filter", [new Param("deck", "Deck", "integer", DefaultValue: 0), new Param("value", "Value", "number")], a => s.SetDjFilter(a.Integer("deck"), a.Number("value")));
        // The effect type string goes through ParseDjFx only when it is present. Wet and amount
        // follow the same null-when-absent pattern as the mixer fields.
        DjRegister("DjEffect", "Set DJ Effect", [new Param("deck", "Deck", "integer", DefaultValue: 0), new Param("type", "Type", "string", false, "echo/smear/riser/fall/off"), new Param("wet", "Wet", "number", false), new Param("amount", "Amount", "number", false)], a => s.SetDjFx(a.Integer("deck"), a.Has("type") ? ParseDjFx(a.String("type")) : null, a.Has("wet") ? a.Number("wet") : null, a.Has("amount") ? a.Number("amount") : null));
        // Registered directly because it answers with the marker index that AddDjTempoMarker
        // returns. A missing beat or bpm reaches that call as null.
        r.Register(new("DjTempoMarkerAdd", "Add DJ Tempo Marker", "DJ performance tempo ramp: add a beat/BPM marker to the active deck; stored markers are project data and UI playback re-evaluates them.", [new Param("deck", "Deck", "integer", DefaultValue: 0), new Param("beat", "Beat", "number", false), new Param("bpm", "BPM", "number", false)], "{ index }", Undoable: false){AllowInScripts=true}, a => new JsonObject{["index"]=s.AddDjTempoMarker(a.Integer("deck"), a.Has("beat")?a.Number("beat"):null, a.Has("bpm")?a.Number("bpm"):null)});
        DjRegister("DjTempoMarkerRemove", "Remove DJ Tempo Marker", [new Param("deck", "Deck", "integer", DefaultValue: 0), new Param("index", "Marker index", "integer")], a => s.RemoveDjTempoMarker(a.Integer("deck"), a.Integer("index")));
        DjRegister("DjTempoMarkerMove", "Move DJ Tempo Marker", [new Param("deck", "Deck", "integer", DefaultValue: 0), new Param("index", "Marker index", "integer"), new Param("beat", "Beat", "number")], a => s.MoveDjTempoMarker(a.Integer("deck"), a.Integer("index"), a.Number("beat")));
        DjRegister("DjTempoMarkerBpm", "Set DJ Tempo Marker BPM", [new Param("deck", "Deck", "integer", DefaultValue: 0), new Param("index", "Marker index", "integer"), new Param("bpm", "BPM", "number")], a => s.SetDjTempoMarkerBpm(a.Integer("deck"), a.Integer("index"), a.Number("bpm")));
        DjRegister("DjSuggestedApply", "Apply Suggested Markers", [new Param("deck", "Deck", "integer", DefaultValue: 0)], a => s.ApplyDjSuggestedMarkers(a.Integer("deck")));
        // Takes no parameters and returns the full snapshot built by DjStateJson instead of null.
        r.Register(new("DjState", "Get DJ State", "Retained DJ state.", [], "object", Undoable: false) { AllowInScripts = true }, _ => DjStateJson(s));
    }

    /// <summary>The DJ state (DjState, dj.state): mode, mixer, the decks and the engine's deck states. The engine
    /// snapshot always covers decks 0 and 1; serializing with the web defaults gives camelCase property names.</summary>
    private static JsonNode? DjStateJson(DawSession s) => JsonSerializer.SerializeToNode(new { enabled = s.DjEnabled, autoGain = s.DjAutoGain, crossfader = s.DjCrossfader, phonesMix = s.DjPhonesMix, phonesGain = s.DjPhonesGain, decks = s.DjDecks, engine = new[] { s.GetDjState(0), s.GetDjState(1) } }, JsonSerializerOptions.Web);
}
