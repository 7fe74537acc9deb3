/*
 * Registers the DJ mode commands. Each one forwards its arguments to a DawSession method and
 * returns null, except dj.state, which returns DjStateJson. Deck commands take an integer deck
 * index and share one parameter definition. Most commands go through the local Command helper. A
 * few are registered directly so they can carry their own flags or a longer description:
 * importAudio is kept out of scripts but allowed synchronously in action macros, addTempoMarker
 * and state are allowed in scripts. ParseDjFx turns the effect-type text of dj.setFx into the enum
 * before the session is called.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>
    /// Matching ignores case because the value is lowered first, and "off" and "crush" are accepted
    /// as aliases. For example, "Echo" gives Echo, "CRUSH" gives Bitcrusher, and "delay" throws an
    /// ArgumentException.
    /// </summary>
    private static DjFxType ParseDjFx(string value) => value.ToLowerInvariant() switch
    {
        "none" or "off" => DjFxType.None,
        "echo" => DjFxType.Echo,
        "reverb" => DjFxType.Reverb,
        "flanger" => DjFxType.Flanger,
        "bitcrusher" or "crush" => DjFxType.Bitcrusher,
        _ => throw new ArgumentException("DJ FX type must be none, echo, reverb, flanger or bitcrusher."),
    };

    private static void RegisterDj(CommandRegistry r, DawSession s)
    {
        // The helper wraps an action in a handler that always returns null. It registers the
        // result type "null" and uses the title as the description too, and params lets the
        // parameters follow the delegate.
        void Command(string id, string title, Action<CommandArgs> run, params CommandParameter[] parameters)
            => r.Register(new CommandInfo(id, title, title, parameters, "null"), p =>
            {
                // The action's own return, if any, is discarded. Exceptions from the session pass
                // straight through the wrapper.
                run(p);
                return null;
            });

        // This one parameter object is reused by nearly every deck command, so editing its
        // description changes all of them.
        var deck = Param("deck", CommandParamType.Integer, "0=A,1=B.");
        Command("dj.setEnabled", "DJ Mode", p => s.EnableDj(p.Boolean("enabled")),
            Param("enabled", CommandParamType.Boolean, "Enter/leave DJ mode."));
        Command("dj.load", "Load DJ Deck", p => s.LoadDj(p.Integer("deck"), p.Id("trackId"), p.Id("sceneId")),
            deck, TrackIdParam, Param("sceneId", CommandParamType.Integer, "Session scene ID."));
        r.Register(new("dj.importAudio", "Import DJ Audio",
                "Import a supported audio file to a new Session audio track and load a paused deck.",
                new[] { deck, Param("path", CommandParamType.String, "WAV/AIF/AIFF/FLAC/MP3/OGG Vorbis path.") }, "null", true)
        { AllowInScripts = false, AllowSyncInActionMacros = true },
            p =>
            {
                // The null-forgiving operator only quiets the compiler's nullable warning; it does
                // not check the value.
                s.ImportDjAudio(p.Integer("deck"), p.String("path")!);
                return null;
            });
        Command("dj.play", "DJ Play / Pause", p => s.PlayDj(p.Integer("deck"), p.Boolean("playing")),
            deck, Param("playing", CommandParamType.Boolean, "Start or pause."));
        Command("dj.setTempo", "DJ Deck Tempo", p => s.SetDjTempo(p.Integer("deck"), p.Number("bpm")),
            deck, Param("bpm", CommandParamType.Number, "Half to double the clip tempo; speed and pitch change together."));
        Command("dj.sync", "DJ Sync", p => s.SyncDj(p.Integer("deck")), deck);
        Command("dj.autoGain", "DJ Auto Gain", p => s.AutoGainDj(p.Integer("deck")), deck);
        Command("dj.setKeylock", "DJ Keylock", p => s.SetDjKeylock(p.Integer("deck"), p.Boolean("enabled")),
            deck, Param("enabled", CommandParamType.Boolean, "Keep the pitch while the deck tempo changes."));
        // OptionalNumber gives null for an absent argument, so bpm and offset can each be sent on
        // its own.
        Command("dj.setGrid", "DJ Beat Grid", p => s.SetDjGrid(p.Integer("deck"), p.OptionalNumber("bpm"), p.OptionalNumber("offset")),
            deck, Param("bpm", CommandParamType.Number, "Grid tempo 40..300 (×2/÷2 corrections); deck paused.", required: false),
            Param("offset", CommandParamType.Number, "Beat of the first downbeat, 0..4.", required: false));
        Command("dj.seek", "Seek DJ Deck", p => s.SeekDj(p.Integer("deck"), p.Number("beat")),
            deck, Param("beat", CommandParamType.Number, "Local clip beat."));
        // When beat is omitted the session receives null, which per the parameter description
        // stores the current position.
        Command("dj.setCue", "Store DJ Cue", p => s.SetDjCue(p.Integer("deck"), p.Integer("point"), p.OptionalNumber("beat")),
            deck, Param("point", CommandParamType.Integer, "0..7."),
            Param("beat", CommandParamType.Number, "Omit for current position.", required: false));
        Command("dj.clearCue", "Clear DJ Cue", p => s.ClearDjCue(p.Integer("deck"), p.Integer("point")),
            deck, Param("point", CommandParamType.Integer, "0..7."));
        // When absent, point defaults to 0 and play to false. For example, {deck: 1} recalls cue 0
        // on deck B without starting playback.
        Command("dj.cue", "Recall DJ Cue", p => s.CueDj(p.Integer("deck"), p.Integer("point", 0), p.Boolean("play", false)),
            deck, Param("point", CommandParamType.Integer, "0..7; default0.", required: false),
            Param("play", CommandParamType.Boolean, "Jump and play; defaultfalse.", required: false));
        // When absent, start defaults to beat 0 and length to 4 quarter notes, so enabling with
        // only the deck loops its first four beats.
        Command("dj.setLoop", "DJ Beat Loop", p => s.LoopDj(p.Integer("deck"), p.Boolean("enabled"),
                p.Number("start", 0), p.Number("length", 4)),
            deck, Param("enabled", CommandParamType.Boolean, "Loop on/off."),
            Param("start", CommandParamType.Number, "Local beat.", required: false), Param("length", CommandParamType.Number, "Length in quarter notes.", required: false));
        // Every mixer field is optional, and absent ones arrive at MixDj as null.
        Command("dj.setMixer", "DJ Deck Mixer", p => s.MixDj(p.Integer("deck"), p.OptionalNumber("volume"),
                p.OptionalNumber("trim"), p.OptionalNumber("low"), p.OptionalNumber("mid"), p.OptionalNumber("high"), p.OptionalBoolean("cue")),
            deck, Param("volume", CommandParamType.Number, "0..1.", required: false),
            Param("trim", CommandParamType.Number, "-12..12 dB.", required: false),
            Param("low", CommandParamType.Number, "-24..12 dB.", required: false),
            Param("mid", CommandParamType.Number, "-24..12 dB.", required: false),
            Param("high", CommandParamType.Number, "-24..12 dB.", required: false),
            Param("cue", CommandParamType.Boolean, "Headphone bus pre-fader.", required: false));
        Command("dj.setCrossfader", "DJ Crossfader", p => s.CrossfadeDj(p.Number("value")),
            Param("value", CommandParamType.Number, "-1=A,0=center,1=B; equal power."));
        Command("dj.setPhones", "DJ Headphones", p => s.PhonesDj(p.Number("mix"), p.Number("gain")),
            Param("mix", CommandParamType.Number, "0=cue,1=master."), Param("gain", CommandParamType.Number, "0..1."));
        Command("dj.setQuantize", "DJ Quantize", p => s.SetDjQuantize(p.Integer("deck"), p.Boolean("enabled")),
            deck, Param("enabled", CommandParamType.Boolean, "Hot cues, loops and jumps land on the nearest beat of the deck grid."));
        // Performance loops: set the loop size (resizing an active loop), toggle, halve, double, loop in and out.
        Command("dj.beatLoop", "DJ Beat Loop Size", p => s.BeatLoopDj(p.Integer("deck"), p.Number("beats")),
            deck, Param("beats", CommandParamType.Number, "1/8..32 beats of the deck grid; resizes an active loop."));
        Command("dj.toggleLoop", "DJ Loop On / Off", p => s.ToggleDjLoop(p.Integer("deck")), deck);
        // Halving and doubling are the same session call, with factor 0.5 or 2 on the current
        // loop.
        Command("dj.loopHalve", "DJ Loop ½", p => s.ResizeDjLoop(p.Integer("deck"), 0.5), deck);
        Command("dj.loopDouble", "DJ Loop ×2", p => s.ResizeDjLoop(p.Integer("deck"), 2), deck);
        Command("dj.loopIn", "DJ Loop In", p => s.LoopInDj(p.Integer("deck")), deck);
        Command("dj.loopOut", "DJ Loop Out", p => s.LoopOutDj(p.Integer("deck")), deck);
        Command("dj.setFilter", "DJ Filter", p => s.SetDjFilter(p.Integer("deck"), p.Number("value")),
            deck, Param("value", CommandParamType.Number, "-1 low-pass .. 0 off .. 1 high-pass."));
        // The type is parsed only when it is present, and an unknown name throws before the
        // session is reached. An absent type passes null beside the optional wet and amount.
        Command("dj.setFx", "DJ Deck FX", p => s.SetDjFx(p.Integer("deck"),
                p.Has("type") ? ParseDjFx(p.String("type")) : null, p.OptionalNumber("wet"), p.OptionalNumber("amount")),
            deck, Param("type", CommandParamType.String, "none, echo (tempo-synced), reverb, flanger or bitcrusher.", required: false),
            Param("wet", CommandParamType.Number, "Dry/Wet 0..1.", required: false),
            Param("amount", CommandParamType.Number, "Effect amount 0..1 (feedback, decay, depth, crush).", required: false));
        // Registered directly rather than through Command so it can carry a full description and
        // be allowed in scripts.
        r.Register(new("dj.addTempoMarker", "Add DJ Tempo Marker",
                "Add a tempo marker to the deck grid on the nearest beat; the segment from it plays at its own BPM.",
                new[] { deck, Param("beat", CommandParamType.Number, "Clip beat; omit for the current position.", required: false),
                    Param("bpm", CommandParamType.Number, "Segment tempo; omit to keep the current segment's.", required: false) }, "null")
        { AllowInScripts = true }, p =>
        {
            s.AddDjTempoMarker(p.Integer("deck"), p.OptionalNumber("beat"), p.OptionalNumber("bpm"));
            return null;
        });
        // Index 0 is the first downbeat, so per the description removable markers start at 1.
        Command("dj.removeTempoMarker", "Remove DJ Tempo Marker", p => s.RemoveDjTempoMarker(p.Integer("deck"), p.Integer("index")),
            deck, Param("index", CommandParamType.Integer, "1.. (0 is the first downbeat)."));
        // The trailing true arguments mark index and beat as required.
        Command("dj.moveTempoMarker", "Move DJ Tempo Marker", p => s.MoveDjTempoMarker(p.Integer("deck"), p.Integer("index"), p.Number("beat")),
            deck, Param("index", CommandParamType.Integer, "1..", true), Param("beat", CommandParamType.Number, "New clip beat; snaps to a whole beat between the neighbours.", true));
        // Unlike remove and move, index 0 is valid here and sets the tempo of the segment starting
        // at the first downbeat.
        Command("dj.setTempoMarkerBpm", "DJ Segment Tempo", p => s.SetDjTempoMarkerBpm(p.Integer("deck"), p.Integer("index"), p.Number("bpm")),
            deck, Param("index", CommandParamType.Integer, "0.. (0 — from the first downbeat).", true),
            Param("bpm", CommandParamType.Number, "Half to double the deck grid tempo.", true));
        Command("dj.applyTempoSuggestions", "Apply Detected DJ Tempo Changes", p => s.ApplyDjSuggestedMarkers(p.Integer("deck")),
            deck);
        // The one DJ command with a non-null result, built by DjStateJson and allowed in scripts.
        r.Register(new CommandInfo("dj.state", "DJ State", "Performance state of both decks, cue points and mixer.",
            Array.Empty<CommandParameter>(), "object") { AllowInScripts = true }, _ => DjStateJson(s));
    }
}
