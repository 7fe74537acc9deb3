/*
 * Registers the sidechain, parameter-usage and smart-macro, tempo and Spacer meter commands of the
 * DAW command set on a CommandRegistry. Each registration pairs a CommandInfo, which holds the
 * name, description, parameters and result shape, with a handler that reads arguments, turns
 * strings into engine values such as SidechainPoint or SmartTempoMode, and hands the work to the
 * shared DawSession. Handlers shape what the session returns into JsonObject or JsonArray results,
 * or return null when there is nothing to report. SidechainJson writes a sidechain back out using
 * the same point names that device.setSidechain accepts.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>
    /// Compressor, gate, Glue, Multiband, Auto Filter, Envelope Follower, Vocoder (External carrier) and Psy Bass (Kick-Lock) side-chain: send one track's signal
    /// (before or after effects and the track's own volume) to the analyser of this device, or remove it.
    /// </summary>
    static void RegisterSidechain(CommandRegistry r, DawSession s)
    {
        r.Register(new CommandInfo("device.setSidechain", "Set Sidechain", "Let a compressor, gate, Glue, Multiband, Auto Filter, Envelope Follower, Vocoder (External carrier) or Psy Bass (Kick-Lock; deviceId 0, the track's instrument) listen to another track. " +
            "sourceTrackId 0 removes the sidechain.",
            new[] { TrackIdParam, DeviceIdParam,
                Param("sourceTrackId", CommandParamType.Integer, "Track to listen to (0 — none)."),
                Param("point", CommandParamType.String, "preFx, postFx (default) or postMixer.", false),
                Param("gain", CommandParamType.Number, "Key gain in dB (−24…24).", false) }, "null"),
            a =>
            {
                // A source id of 0 leaves model null, and a null model tells the session to remove
                // the sidechain.
                var sourceId = a.Id("sourceTrackId");
                SidechainModel? model = null;

                if (sourceId != 0)
                {
                    // An absent point becomes the empty string, so it falls through to the PostFx
                    // default. A point that is present but unknown reaches the guarded arm and
                    // throws. Matching ignores case, so "Mixer" becomes "mixer" and selects
                    // PostMixer.
                    var point = (a.Has("point") ? a.String("point", null).ToLowerInvariant() : "") switch
                    {
                        "prefx" or "pre" => SidechainPoint.PreFx,
                        "postfx" or "post" => SidechainPoint.PostFx,
                        "postmixer" or "mixer" => SidechainPoint.PostMixer,
                        _ when a.Has("point") => throw new ArgumentException("point must be preFx, postFx or postMixer."),
                        _ => SidechainPoint.PostFx,
                    };

                    // Gain defaults to 0 dB when the argument is missing.
                    model = new SidechainModel(sourceId, point, a.Number("gain", 0));
                }

                // One call covers both setting and clearing, chosen by whether model is null.
                s.SetDeviceSidechain(a.Id("trackId"), a.Id("deviceId"), model);
                return null;
            });
    }

    /// <summary>
    /// A null sidechain yields null. The point names written here are the canonical ones
    /// device.setSidechain accepts, so the output can be sent back as input. The default arm writes
    /// "postFx" for PostFx and for any other value.
    /// </summary>
    internal static JsonObject? SidechainJson(SidechainModel? sidechain) => sidechain is null ? null : new()
    {
        ["sourceTrackId"] = sidechain.SourceTrackId,
        ["point"] = sidechain.Point switch
        {
            SidechainPoint.PreFx => "preFx",
            SidechainPoint.PostMixer => "postMixer",
            _ => "postFx",
        },
        ["gain"] = sidechain.GainDb,
    };

    static void RegisterSmartMacros(CommandRegistry r, DawSession s)
    {
        // Shared by macro.rename and controller.assignRack, which both address a rack by track id
        // and rack id.
        var rackParam = new CommandParameter[]
        {
            TrackIdParam,
            Param("rackId", CommandParamType.Integer, "Rack id (its Macro Rack controller)."),
        };

        r.Register(new CommandInfo("device.usage", "Parameter Usage", "How often each parameter of this device was turned by hand (over all projects) and the range of values used: by device type and preset while the device carries a preset's name, else by type.",
            [TrackIdParam, DeviceIdParam], "[{ param, name, touches, min, max, last, lastAt, steps, preset }]", false),
            a =>
            {
                var (trackId, deviceId) = (a.Id("trackId"), a.Id("deviceId"));
                var deviceType = s.DeviceTypeOf(trackId, deviceId);
                // Statistics come keyed by parameter id. The out value presetName is whatever
                // ForDevice reports for the lookup it used, and that same value is repeated on
                // every row.
                var usage = s.ParameterUsage.ForDevice(deviceType, s.PresetNameOf(trackId, deviceId), out var presetName);
                var array = new JsonArray();

                // Only parameters that have statistics are listed. Rows are ordered by most
                // touches first, and ties go by parameter index. For example, two parameters with
                // 5 touches at index 3 and index 1 come out as index 1, then index 3.
                foreach (var p in s.DeviceParameters(trackId, deviceId)
                    .Where(p => usage.ContainsKey(p.Id))
                    .OrderByDescending(p => usage[p.Id].Touches).ThenBy(p => p.Index))
                {
                    var u = usage[p.Id];

                    array.Add(new JsonObject
                    {
                        ["param"] = p.Id,
                        ["name"] = p.Name,
                        ["touches"] = u.Touches,
                        ["min"] = u.Min,
                        ["max"] = u.Max,
                        ["last"] = u.Last,
                        ["lastAt"] = u.LastAt.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                        ["steps"] = u.Steps.Count > 0
                            ? new JsonArray([.. u.Steps.Order().Select(v => (JsonNode)v)])
                            : null,
                        ["preset"] = presetName,
                    });
                }

                return array;
            });

        // A missing type passes null to Reset, which the description defines as forgetting every
        // type. The result reports Reset's count under "removed".
        r.Register(new CommandInfo("device.resetUsage", "Reset Parameter Usage", "Forget the parameter usage statistics of one device type, or all of them.",
            [Param("type", CommandParamType.String, "Device type (device.types); omit for all.", false)], "{ removed }", false) { AllowInScripts = false },
            a => new JsonObject { ["removed"] = s.ParameterUsage.Reset(a.Has("type") ? a.String("type", null) : null) });

        r.Register(new CommandInfo("device.buildSmartMacros", "Build Smart Macros", "Group the device (or the whole chain) into a rack whose macro knobs control the parameters turned most by hand, " +
            "with ranges from the values used (device.usage); without statistics, the first continuous parameters. Parameters with automation or clip envelopes, modulated and routing parameters are skipped; " +
            "each range is widened to the value that sounds now, so the sound does not change. A rack's controller rebuilds that rack; its automated knobs stay as they are. One Undo step.",
            new[] { TrackIdParam,
                Param("deviceId", CommandParamType.Integer, "Device (0 — the instrument, a rack id — rebuild that rack); omit for the whole chain.", false),
                Param("count", CommandParamType.Integer, "Knobs to fill, 1..8 (default 8).", false),
                Param("includeStepped", CommandParamType.Boolean, "Allow up to two switch/choice parameters (default true).", false),
                Param("assign", CommandParamType.String, "Put the rack under the controller knobs: none (default), keystep, apc40 or auto.", false) },
            "{ rackId, macros: [{ macro, targetDeviceId, param, name, min, max, touches }], keystep, apc40 }"),
            a =>
            {
                var trackId = a.Id("trackId");
                var assign = a.String("assign", "none");
                DawSession.ControllerAssignTarget(assign);   // bad values fail before anything changes

                // Leaving out deviceId passes null, which means the whole chain. Count defaults to
                // 8 and includeStepped defaults to true.
                var build = s.BuildSmartMacros(trackId,
                    a.Has("deviceId") ? a.Id("deviceId") : null, a.Integer("count", 8), a.Boolean("includeStepped", true));

                // Assignment targets the rack just built, using the assign value that was checked
                // above. With the default "none" the controllers are left as they are.
                var (keystep, apc40) = s.AssignRackToControllers(trackId, build.RackId, assign);

                return new JsonObject
                {
                    ["rackId"] = build.RackId,
                    ["macros"] = new JsonArray([.. build.Macros.Select(m => (JsonNode)new JsonObject
                    {
                        // Macro indices are zero-based inside the session and one-based in
                        // results, so macro 0 is reported as 1.
                        ["macro"] = m.Macro + 1,
                        ["targetDeviceId"] = m.DeviceId,
                        ["param"] = m.Info.Id,
                        ["name"] = m.Name,
                        ["min"] = m.Min,
                        ["max"] = m.Max,
                        ["touches"] = m.Touches,
                    })]),
                    ["keystep"] = keystep,
                    ["apc40"] = apc40,
                };
            });

        // Name one of the eight macro knobs; the knob's parameter id stays macroN.
        r.Register(new CommandInfo("macro.rename", "Rename Macro", "Name one of the eight macro knobs of a rack (the knob's parameter stays macroN).",
            rackParam.Concat(new[]
            {
                Param("macro", CommandParamType.Integer, "Macro number 1..8."),
                Param("name", CommandParamType.String, "Name, up to 24 characters; empty restores “Macro N”."),
            }).ToArray(), "null"),
            a =>
            {
                // The user gives a macro number from 1 to 8, and the session receives 0 to 7. This
                // is the reverse of the +1 in device.buildSmartMacros.
                s.RenameMacro(a.Id("trackId"), a.Id("rackId"), a.Integer("macro") - 1, a.String("name", null));
                return null;
            });

        r.Register(new CommandInfo("controller.assignRack", "Assign Rack to Controllers", "Put a Macro Rack under the knobs of the connected controllers: KeyStep banks A–B (macro 1..8) and the APC40 device knobs with Device Lock. " +
            "Without controllers nothing changes.", rackParam.Concat(new[] { Param("target", CommandParamType.String, "auto (default), keystep, apc40 or none.", false) }).ToArray(),
            "{ keystep, apc40 }", false) { AllowInScripts = false },
            a =>
            {
                // Here the target defaults to "auto", whereas device.buildSmartMacros defaults its
                // assign argument to "none".
                var (keystep, apc40) = s.AssignRackToControllers(a.Id("trackId"), a.Id("rackId"), a.String("target", "auto"));
                return new JsonObject { ["keystep"] = keystep, ["apc40"] = apc40 };
            });
    }

    static void RegisterSmartTempo(CommandRegistry r, DawSession s)
    {
        r.Register(new CommandInfo("clip.detectTempo", "Detect Tempo", "Tempo and beat grid of an audio clip: main BPM, confidence 0…1, first beat, tempo segments of a free-running recording.",
            [TrackIdParam, Param("clipId", CommandParamType.Integer, "Audio clip id.")], "{ bpm, confidence, firstBeatSeconds, varies, beats, segments: [{ startSeconds, bpm }] } or null", false),
            a =>
            {
                // When the session returns no result, the command returns null instead of an
                // object.
                var result = s.DetectTempo(a.Id("trackId"), a.Id("clipId"));

                // Times are rounded to four decimal places, a tenth of a millisecond. Only the
                // number of beats is reported, not their positions.
                return result is null ? null : new JsonObject
                {
                    ["bpm"] = result.Bpm,
                    ["confidence"] = result.Confidence,
                    ["firstBeatSeconds"] = Math.Round(result.FirstBeatSeconds, 4),
                    ["varies"] = result.Varies,
                    ["beats"] = result.Beats.Count,
                    ["segments"] = new JsonArray([.. result.Segments.Select(seg => (JsonNode)new JsonObject
                        { ["startSeconds"] = Math.Round(seg.StartSeconds, 4), ["bpm"] = seg.Bpm })]),
                };
            });

        r.Register(new CommandInfo("clip.smartTempo", "Smart Tempo", "Adapt the project to an Arrangement audio clip (its tempo, or a tempo map that follows a live recording) " +
            "or the clip to the project (warp markers on its beats).",
            [TrackIdParam,
                Param("clipId", CommandParamType.Integer, "Audio clip id."),
                Param("mode", CommandParamType.String, "project (adapt the project tempo) or audio (adapt the audio).")], "{ bpm, confidence, varies }"),
            a =>
            {
                // Mode matching is case-sensitive, unlike point in device.setSidechain. A missing
                // mode reads as null and throws the same error as an unknown one.
                var mode = a.String("mode", null) switch
                {
                    "project" => SmartTempoMode.AdaptProject,
                    "audio" => SmartTempoMode.AdaptAudio,
                    _ => throw new ArgumentException("mode must be project or audio."),
                };

                var result = s.ApplySmartTempo(a.Id("trackId"), a.Id("clipId"), mode);

                return new JsonObject
                {
                    ["bpm"] = result.Bpm,
                    ["confidence"] = result.Confidence,
                    ["varies"] = result.Varies,
                };
            });
    }

    static void RegisterSpacer(CommandRegistry r, DawSession s)
    {
        // The handler passes the session and the raw arguments to SpacerModulatorSamples and
        // returns its result unchanged.
        r.Register(new CommandInfo("spacer.meters", "Spacer Meters", "Per band: centre frequency, the sidechain level in dB FS and the current cut in dB (≤ 0).",
            [TrackIdParam,
                Param("deviceId", CommandParamType.Integer, "Spacer device id.")], "{ bands: [ { hz, levelDb, reductionDb } ] }", false),
            a => SpacerModulatorSamples(s, a));
    }
}
