/*
 * Registers command handlers for several devices on a command registry and turns their inputs and
 * results into JSON. The KeyStep helpers convert between a setting's JSON form (text or number)
 * and its integer value index, and render patterns and global settings back as JSON. Each Register
 * method attaches closures that capture the shared DawSession: they read and check arguments, call
 * the session, and return a JsonObject, a JsonArray or null. Bad arguments are rejected with
 * ArgumentException before the session is called.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.KeyStep;
using AlsaFen.Core.Model;
using AlsaFen.Core.Plugins;
using AlsaFen.Engine;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    // ---- JSON shape of a KeyStep pattern ----

    /// <summary>Setting key → formatted value, for every global setting in <paramref name="values"/>.</summary>
    private static JsonObject SettingsJson(IReadOnlyDictionary<int, int> values)
    {
        // Keys follow the order of KeyStepParameters.Global, not the dictionary's order, and an id
        // in values with no matching global setting is never written.
        var json = new JsonObject();
        foreach (var param in KeyStepParameters.Global)
            if (values.TryGetValue(param.Id, out var value))
                json[param.Key] = param.Format(value);
        return json;
    }

    /// <summary>A setting and its value index from a name, checking that the value is in range.</summary>
    private static (KeyStepParam Param, int Value) GlobalValue(string name, JsonNode value)
    {
        // An unknown name throws here, before the value is looked at, so a bad name is reported
        // even when the value is also bad.
        var param = KeyStepParameters.FindGlobal(name) ?? throw new ArgumentException($"Unknown KeyStep setting “{name}”.");
        return (param, ValueIndex(param, value));
    }

    /// <summary>A setting value from a command argument: text or a number.</summary>
    private static int ValueIndex(KeyStepParam param, JsonNode value)
    {
        int index;
        // Text is handed to the setting's own TryParse, which produces the index directly.
        if (value is JsonValue scalar && scalar.GetValueKind() == System.Text.Json.JsonValueKind.String)
        {
            if (!param.TryParse(scalar.GetValue<string>(), out index))
                throw new ArgumentException($"{param.Name}: “{scalar.GetValue<string>()}” is not a valid value.");
        }
        else if (value is JsonValue number && number.GetValueKind() == System.Text.Json.JsonValueKind.Number)
        {
            // A number means two things: for a choice or raw setting it is already the index,
            // while for an amount it is the real value, which IndexOf maps to the index of that
            // amount.
            index = param.Options is not null || param.Raw
                ? number.GetValue<int>()                               // a choice or a raw value: its index
                : param.IndexOf(number.GetValue<double>());            // an amount: the value itself
        }
        else
            throw new ArgumentException($"{param.Name}: value must be text or a number.");
        // Whatever the branches produce, including a negative index, must lie in 0..Count-1. For
        // example, with Count 8 an index of 8 is refused.
        if (index < 0 || index >= param.Count)
            throw new ArgumentException($"{param.Name}: value out of range.");
        return index;
    }

    /// <summary>A pattern from the command arguments: "bank-pattern" (the memory's) or the index.</summary>
    private static int PatternIndex(CommandArgs a)
    {
        // A missing argument, an object or an array is not a JsonValue, so it falls through to the
        // error below.
        if (a.Json("pattern") is JsonValue scalar)
        {
            // A "bank-pattern" string is converted by KeyStepFiles.ParseSlot, which does its own
            // checking.
            if (scalar.GetValueKind() == System.Text.Json.JsonValueKind.String)
                return KeyStepFiles.ParseSlot(scalar.GetValue<string>());
            // 64 indexes are accepted, 0..63, matching the 4 banks of 16 patterns named in the
            // error. A number outside that range also falls through to the error.
            if (scalar is { } number && number.GetValueKind() == System.Text.Json.JsonValueKind.Number && number.GetValue<int>() is var n and >= 0 and < 64)
                return n;
        }
        // Reached for a missing argument, the wrong JSON kind, or a number outside 0..63.
        throw new ArgumentException("pattern must be \"bank-pattern\" (\"1-1\"…\"4-16\") or 0..63.");
    }

    /// <summary>A pattern as JSON: its slot, length, settings and steps (chords as note arrays).</summary>
    public static JsonObject PatternJson(int index, KeyStepPattern p)
    {
        // Only pattern-level settings present in p.Settings are written, keyed by the setting's
        // key with its formatted value.
        var settings = new JsonObject();
        foreach (var param in KeyStepParameters.Pattern)
            if (p.Settings.TryGetValue(param.Id, out var value))
                settings[param.Key] = param.Format(value);
        var steps = new JsonArray();
        // The steps array has exactly p.Length entries. Each entry is an array of note objects, so
        // a chord is several objects in one step and an empty step is an empty array.
        for (var step = 0; step < p.Length; step++)
        {
            // The cast to JsonNode? gives the JsonNode?[] that the JsonArray constructor takes.
            var notes = new JsonArray(p.Notes(step).Select(n => (JsonNode?)new JsonObject
            {
                ["pitch"] = n.Pitch, ["velocity"] = n.Velocity, ["length"] = n.Length,
            }).ToArray());
            steps.Add(notes);
        }
        // Both the numeric index and its slot text are returned, the two forms PatternIndex
        // accepts.
        return new JsonObject
        {
            ["pattern"] = index, ["slot"] = KeyStepFiles.Slot(index),
            ["length"] = p.Length, ["settings"] = settings, ["steps"] = steps,
        };
    }

    // ---- Kick Designer: deconstructing a kick sample ----

    private static void RegisterKickDeconstruct(CommandRegistry r, DawSession s)
    {
        // The device id is optional here. When it is absent the handlers below pass 0, which the
        // parameter's description ties to the track's instrument.
        var deviceParam = Param("deviceId", CommandParamType.Integer, "Branch Kick Designer; default the track's instrument.", false);
        // The handler is asynchronous and excluded from scripts. Refusing a sample that is not a
        // single kick is left to the session call.
        r.RegisterAsync(new CommandInfo("kick.deconstruct", "Deconstruct Kick",
            "Fit Kick Designer to a kick sample: Tune, Pitch, Pitch Decay and Curve from the pitch of the low band, Attack / Hold / Decay / Decay Curve from its envelope, the click's type, tone, decay and level from the first milliseconds, Drive and Shape from the tail's harmonics, Level from the body. One Undo step. The sample stays on the device as its reference: the Reference parameter plays it in place of the model (A/B). A sample that is not a single kick (silent, longer than 2.6 s, several hits, no low pitch sweep) is refused and nothing changes.",
            [TrackIdParam, deviceParam, Param("path", CommandParamType.String, "Kick sample (audio file).", true)],
            "{ trackId, deviceId, path, quality, percent, summary, pitchError, envelopeError, tailHz, startHz, offsetMs, lengthMs, driveEstimated, clickFound, notes, params }",
            Undoable: false) { AllowInScripts = false, Category = "Devices" },
            async a =>
            {
                // Awaits the session's fit, then hands the result to KickFitJson for rounding and
                // flattening.
                var fit = await s.DeconstructKickAsync(a.Id("trackId"),
                    a.Has("deviceId") ? a.Id("deviceId") : 0, a.String("path"));
                return KickFitJson(fit);
            });
        // Returns the session's answer as "removed", so a call on a device with no reference
        // reports false rather than failing.
        r.Register(new CommandInfo("kick.clearReference", "Remove Kick Reference",
            "Remove the reference sample of a Kick Designer (Reference goes off). One Undo step; nothing happens without a reference.",
            [TrackIdParam, deviceParam],
            "{ removed }",
            Undoable: true) { AllowInScripts = true, Category = "Devices" },
            a => new JsonObject { ["removed"] = s.ClearKickReference(a.Id("trackId"), a.Has("deviceId") ? a.Id("deviceId") : 0) });
        // The direction text is mapped to -1, 0 or 1 before the session is called.
        r.Register(new CommandInfo("kick.tuneToKey", "Tune Kick to Key",
            "Move the tail note (Tune) of a Kick Designer to the nearest root or fifth of the project key. One Undo step; refused while Follow Note is on.",
            [TrackIdParam, deviceParam, Param("direction", CommandParamType.String, "nearest (default), down or up.", false)],
            "{ tune, note, name, hz, semitones, degree }",
            Undoable: true) { AllowInScripts = true, Category = "Devices" },
            a =>
            {
                // An unknown direction throws here, before the device is touched. Matching is
                // exact, so "Up" is refused.
                var direction = (a.Has("direction") ? a.String("direction") : "nearest") switch
                {
                    "nearest" => 0,
                    "down" => -1,
                    "up" => 1,
                    _ => throw new ArgumentException("direction must be nearest, down or up."),
                };
                var result = s.TuneKickToKey(a.Id("trackId"), a.Has("deviceId") ? a.Id("deviceId") : 0, direction);
                // The note name is derived from the note number through FitScoring.NoteName, and
                // degree reports whether the session chose a fifth or a root.
                return new JsonObject
                {
                    ["tune"] = result.Tune, ["note"] = result.Note, ["name"] = FitScoring.NoteName(result.Note),
                    ["hz"] = Math.Round(result.Hz, 2), ["semitones"] = result.Semitones,
                    ["degree"] = result.Fifth ? "fifth" : "root",
                };
            });
    }

    /// <summary>
    /// Flattens a fit into JSON, rounding each number to a fixed number of decimals. Math.Round
    /// rounds midpoints to even by default. Offset and length are converted from seconds to
    /// milliseconds; for example, an offset of 0.012345 s becomes 12.345 ms and is rounded to 12.35
    /// (rounding in binary may shift a digit at the midpoint).
    /// </summary>
    internal static JsonObject KickFitJson(DawSession.KickDeconstructResult result)
    {
        var fit = result.Fit;
        var parameters = new JsonObject();
        // Each name/value pair becomes one property rounded to 4 decimals. A later pair with the
        // same name overwrites an earlier one.
        foreach (var (name, value) in fit.Params.Values())
            parameters[name] = Math.Round(value, 4);
        return new JsonObject
        {
            ["trackId"] = result.TrackId,
            ["deviceId"] = result.DeviceId,
            ["path"] = result.Path,
            ["quality"] = Math.Round(fit.Quality, 3),
            ["percent"] = fit.Percent,
            ["summary"] = fit.Summary,
            ["pitchError"] = Math.Round(fit.PitchErrorSemitones, 3),
            ["envelopeError"] = Math.Round(fit.EnvelopeError, 4),
            ["tailHz"] = Math.Round(fit.TailHz, 2),
            ["startHz"] = Math.Round(fit.StartHz, 1),
            ["offsetMs"] = Math.Round(fit.OffsetSeconds * 1000, 2),
            ["lengthMs"] = Math.Round(fit.LengthSeconds * 1000, 1),
            ["driveEstimated"] = fit.DriveEstimated,
            ["clickFound"] = fit.ClickFound,
            ["notes"] = new JsonArray([.. fit.Notes.Select(n => (JsonNode)n)]),
            ["params"] = parameters,
        };
    }

    // ---- Linear-Phase Multiband ----

    private static void RegisterLinearMultiband(CommandRegistry r, DawSession s)
    {
        // Unlike the kick commands, the device id is required here, so no default device is
        // chosen.
        CommandParameter deviceParam = Param("deviceId", CommandParamType.Integer, "Linear-Phase Multiband device id.", true);
        // Meter readings are produced by LinearMultibandMeters; the command is read-only and not
        // undoable.
        r.Register(new CommandInfo(
            "linmb.meters", "Linear-Phase Multiband Meters",
            "Per band: gain reduction in dB and the peak level at the band's compressor input in dB.",
            [TrackIdParam, deviceParam],
            "{ bands: [ { band, reductionDb, levelDb } ] }",
            Undoable: false),
            a => LinearMultibandMeters(s, a));

        // The headroom range and its 6 dB default appear only in the description here; the handler
        // LearnLinearMultibandThresholds receives the raw arguments.
        r.Register(new CommandInfo(
            "linmb.learn", "Learn Multiband Thresholds",
            "Set every band's Threshold to its measured peak level minus the headroom (default 6 dB). Play the loudest part first.",
            [TrackIdParam, deviceParam, Param("headroomDb", CommandParamType.Number, "dB below the measured peak, 0…24 (default 6).", false)],
            "{ thresholds: [ number ] }",
            Undoable: true),
            a => LearnLinearMultibandThresholds(s, a));

        // The band is numbered 1…5 in the parameter text; its conversion and checking happen in
        // ResetLinearMultibandBand.
        r.Register(new CommandInfo(
            "linmb.resetBand", "Reset Multiband Band",
            "Set every control of one band (threshold, ratio, range, attack, release, gain, Solo, Mute, Bypass) back to its default.",
            [TrackIdParam, deviceParam, Param("band", CommandParamType.Integer, "Band 1…5.", true)],
            "null",
            Undoable: true),
            a => ResetLinearMultibandBand(s, a));
    }

    /// <summary>
    /// Compares the session's device type string with "linmultiband" exactly. A device of any other
    /// type, or one whose type the session reports differently, throws ArgumentException naming the
    /// id.
    /// </summary>
    private static void RequireLinearMultiband(DawSession s, ulong track, ulong id)
    {
        if (s.DeviceTypeOf(track, id) != "linmultiband")
            throw new ArgumentException($"Device {id} is not a Linear-Phase Multiband.");
    }

    // ---- Live transitions ----

    private static void RegisterLiveTransitions(CommandRegistry r, DawSession s)
    {
        r.Register(new CommandInfo("scene.setTransition", "Set Scene Transition",
            "What plays before the scene starts when it is launched while the song plays: fill (a drum fill on the drum tracks), riser (a noise riser), cut (the non-drum tracks drop out), swell (reverb/delay sends rise), off, or default (the project's default). One Undo step.",
            [SceneIdParam,
             Param("style", CommandParamType.String, "off, fill, riser, cut, swell or default.", true),
             Param("bars", CommandParamType.Number, "Length in bars, 0.125…16 (default: the style's — Fill 1, Riser 4, Swell 2, Cut 1 beat).", false)],
            "null",
            Undoable: true),
            a =>
            {
                var style = a.String("style");
                // Only "default" is trimmed and matched case-insensitively. Every other style text
                // goes to LiveTransitions.Parse as given.
                if (string.Equals(style.Trim(), "default", StringComparison.OrdinalIgnoreCase))
                {
                    // A scene that follows the default takes its length from the default, so a
                    // bars value alongside "default" is refused rather than ignored.
                    if (a.Has("bars"))
                        throw new ArgumentException("A scene that follows the default takes the default's length.");
                    // Null clears the scene's own transition, which makes it follow the project
                    // default.
                    s.SetSceneTransition(a.Id("sceneId"), null);
                    return null;
                }
                // OptionalNumber yields null when bars is absent, leaving the length to the
                // style's default.
                s.SetSceneTransition(a.Id("sceneId"), new SceneTransition(LiveTransitions.Parse(style), a.OptionalNumber("bars")));
                return null;
            });

        r.Register(new CommandInfo("scene.setDefaultTransition", "Set Default Transition",
            "The transition of every scene that has none of its own: off, fill, riser, cut or swell. One Undo step.",
            [Param("style", CommandParamType.String, "off, fill, riser, cut or swell.", true),
             Param("bars", CommandParamType.Number, "Length in bars, 0.125…16 (default: the style's).", false)],
            "null",
            Undoable: true),
            a =>
            {
                // There is no "default" branch here; the style text goes straight to
                // LiveTransitions.Parse.
                s.SetDefaultSceneTransition(new SceneTransition(LiveTransitions.Parse(a.String("style")), a.OptionalNumber("bars")));
                return null;
            });

        r.Register(new CommandInfo("scene.transitionHold", "Transition Hold",
            "While on, a pending scene launch is postponed by one launch grid each time its boundary comes near: the fill repeats, the riser and swell hold their peak. Off — the scene starts on the boundary already set.",
            [Param("on", CommandParamType.Boolean, "Hold on (true) or released (false).", true)],
            "{ held, pending }",
            Undoable: false),
            a =>
            {
                // After the change the handler reads the hold flag and the pending transition back
                // from the session, so the reply shows the state the session actually holds.
                s.SetTransitionHold(a.Boolean("on"));
                return new JsonObject { ["held"] = s.TransitionHold, ["pending"] = LiveTransitionJson(s) };
            });
    }

    /// <summary>A scene's transition as JSON: style name and bars (null for off); null when there is none.</summary>
    internal static JsonObject? TransitionJson(SceneTransition? transition, double beatsPerBar) =>
        transition is null ? null : new JsonObject
        {
            ["style"] = LiveTransitions.Name(transition.Style),
            ["bars"] = transition.Style == SceneTransitionStyle.Off ? null : LiveTransitions.Bars(transition, beatsPerBar),
        };

    /// <summary>The pending transition as JSON, null when none.</summary>
    internal static JsonObject? LiveTransitionJson(DawSession s)
    {
        // No pending transition gives null instead of an empty object.
        if (s.LiveTransition is not { } t)
            return null;
        return new JsonObject
        {
            ["sceneId"] = t.SceneId, ["style"] = LiveTransitions.Name(t.Style),
            ["start"] = t.Start, ["boundary"] = t.Boundary,
            ["running"] = t.Running, ["held"] = t.Held, ["note"] = t.Note,
        };
    }

    // ---- Looper ----

    private static void RegisterLooper(CommandRegistry r, DawSession s)
    {
        // The device id is required, so no default device is chosen.
        var deviceParam = Param("deviceId", CommandParamType.Integer, "Looper device id.", true);
        // The action list is built once and used in the description, the parameter help and the
        // error message, so all three list the same names.
        var names = string.Join(", ", LooperLayout.Actions.Select(a => a.Name));
        r.Register(new CommandInfo("looper.action", "Looper Action",
            "Press a Looper transport button: " + names + ". press is the multi-purpose button (empty → record, recording/stopped/overdubbing → play, playing → overdub; twice quickly → stop). While the song plays, record/overdub/play/stop wait for the Quantize grid. Not an Undo step.",
            [TrackIdParam, deviceParam, Param("action", CommandParamType.String, names, true)],
            "null", Undoable: false),
            a =>
            {
                // Parse returns null for an unknown action, which becomes an ArgumentException
                // listing the valid names.
                var action = LooperLayout.Parse(a.String("action"))
                    ?? throw new ArgumentException("action must be one of: " + names + ".");
                s.LooperAction(a.Id("trackId"), a.Id("deviceId"), action);
                return null;
            });
        r.Register(new CommandInfo("looper.state", "Looper State",
            "The Looper's state (empty, stopped, recording, playing, overdubbing), the state waiting for the grid, the loop's length in seconds and beats, the playhead (0…1), whether Undo or Redo is available and the playback rate.",
            [TrackIdParam, deviceParam],
            "{ state, waiting, beats, position, beat, layers, nextLayerBeat }",
            Undoable: false),
            a =>
            {
                // A null status means the Looper is not loaded. This throws
                // InvalidOperationException, distinct from the argument errors.
                var status = s.LooperStatus(a.Id("trackId"), a.Id("deviceId"))
                    ?? throw new InvalidOperationException("The Looper is not loaded.");
                return new JsonObject
                {
                    ["state"] = status.State.ToString().ToLowerInvariant(),
                    ["waiting"] = status.Pending?.ToString().ToLowerInvariant(),
                    ["beats"] = status.Beats,
                    ["position"] = status.Progress,
                    ["beat"] = status.Beat,
                    ["layers"] = status.Layers,
                    ["nextLayerBeat"] = status.NextLayerBeat,
                };
            });
        // Registered as asynchronous and excluded from scripts. The session creates the new track
        // and clip.
        r.RegisterAsync(new CommandInfo("looper.toClip", "Looper to Clip",
            "Save the loop as it plays now (a WAV in the project's recordings) and place it on a new audio track at the bar of the playhead, warped to the loop's tempo. One Undo step.",
            [TrackIdParam, deviceParam],
            "{ trackId, clipId }",
            Undoable: false) { AllowInScripts = false },
            async a =>
            {
                // Returns the ids of the new track and clip so a caller can address them next.
                var (track, clip) = await s.LooperToClipAsync(a.Id("trackId"), a.Id("deviceId"));
                return new JsonObject { ["trackId"] = track, ["clipId"] = clip };
            });
    }

    // ---- Loudness Meter ----

    private static void RegisterLoudnessMeter(CommandRegistry r, DawSession s)
    {
        // The device id is required, so no default device is chosen.
        var deviceParam = Param("deviceId", CommandParamType.Integer, "Loudness Meter device id.", true);
        r.Register(new CommandInfo("loudness.state", "Loudness Readings",
            "Readings of a Loudness Meter: the input (LUFS momentary, short-term, integrated, range in LU, true peak in dBTP, maxima, correlation, width, balance), the target, and the reference — file, status, whole-file loudness, live readings, gain applied, whether B is heard.",
            [TrackIdParam, deviceParam],
            "{ input: {...}, target: { name, lufs, truePeak }, reference: { path, status, integrated, range, truePeak, length, position, gain, live: {...} }, listening }",
            Undoable: false),
            a =>
            {
                var trackId = a.Id("trackId");
                var deviceId = a.Id("deviceId");
                // Readings form one flat array read by position. Input values start at 0 and the
                // reference's live values at 12, each read by LoudnessJson. Index 24 holds the
                // reference status, 25 to 30 the reference's whole-file values, and 31 the
                // listening flag.
                var readings = s.LoudnessReadings(trackId, deviceId);
                // The target parameter's value selects an entry through
                // LoudnessMeterLayout.TargetAt.
                var target = LoudnessMeterLayout.TargetAt(s.GetDeviceParam(trackId, deviceId, "target"));
                // The status arrives as a double. A non-finite value such as NaN falls back to 0
                // before the cast, while 2.0 becomes status 2.
                var reference = (LoudnessMeterLayout.ReferenceStatus)(double.IsFinite(readings[24]) ? (int)readings[24] : 0);
                return new JsonObject
                {
                    ["input"] = LoudnessJson(readings, 0),
                    ["target"] = new JsonObject { ["name"] = target.Name, ["lufs"] = target.Lufs, ["truePeak"] = target.TruePeak },
                    ["reference"] = new JsonObject
                    {
                        ["path"] = s.LoudnessReference(trackId, deviceId),
                        ["status"] = reference.ToString().ToLowerInvariant(),
                        ["integrated"] = ReadingJson(readings[25]), ["range"] = ReadingJson(readings[26]), ["truePeak"] = ReadingJson(readings[27]),
                        ["length"] = ReadingJson(readings[28]), ["position"] = ReadingJson(readings[29]), ["gain"] = ReadingJson(readings[30]),
                        ["live"] = LoudnessJson(readings, 12),
                    },
                    ["listening"] = readings[31] >= 0.5 ? "reference" : "input",
                };
            });
        // Takes no arguments and reads only LoudnessMeterLayout.Targets, so the handler is static
        // and does not use the session.
        r.Register(new CommandInfo("loudness.targets", "Loudness Targets",
            "Delivery targets of the Loudness Meter (the target parameter's choices): integrated loudness and true-peak ceiling.",
            Array.Empty<CommandParameter>(),
            "[ { index, name, lufs, truePeak, use } ]",
            Undoable: false),
            static _ => new JsonArray([.. LoudnessMeterLayout.Targets.Select((t, i) => (JsonNode)new JsonObject
            {
                // The index is the target's position in Targets, the same list TargetAt reads
                // from.
                ["index"] = i, ["name"] = t.Name, ["lufs"] = t.Lufs, ["truePeak"] = t.TruePeak, ["use"] = t.Use,
            })]));
        // Excluded from scripts. Loading the file and adding it to project media happen in the
        // session call.
        r.Register(new CommandInfo("loudness.setReference", "Load Reference Track",
            "Load a reference track (WAV, AIFF, FLAC, MP3 or OGG) for A/B comparison; it plays level-matched when the reference parameter is on. It becomes project media.",
            [TrackIdParam, deviceParam, Param("path", CommandParamType.String, "Audio file.", true)],
            "null", Undoable: true) { AllowInScripts = false },
            a => { s.SetLoudnessReference(a.Id("trackId"), a.Id("deviceId"), a.String("path")); return null; });
        // Clearing passes a null path to the same session method that loads a reference.
        r.Register(new CommandInfo("loudness.clearReference", "Remove Reference Track",
            "Remove the reference track of a Loudness Meter.",
            [TrackIdParam, deviceParam],
            "null", Undoable: true),
            a => { s.SetLoudnessReference(a.Id("trackId"), a.Id("deviceId"), null); return null; });
        // Not undoable; the session clears the accumulated input and reference readings.
        r.Register(new CommandInfo("loudness.reset", "Reset Loudness",
            "Clear the integrated loudness, range and maxima of a Loudness Meter (input and reference).",
            [TrackIdParam, deviceParam],
            "null", Undoable: false),
            a => { s.ResetLoudness(a.Id("trackId"), a.Id("deviceId")); return null; });
    }
}
