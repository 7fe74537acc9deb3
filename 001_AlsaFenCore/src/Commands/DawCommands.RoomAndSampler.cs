/*
 * Registers the commands for room correction, Sampler slicing and tempo, Arp / Step presets, and
 * clip-local and Arrangement clip envelopes on a CommandRegistry. Each registration pairs a
 * CommandInfo with a handler. The CommandInfo holds the name, title, help text, parameter list and
 * result shape. Every handler reads named arguments from its argument object, checks or converts
 * the JSON inputs, and hands the work to the DawSession captured when the Register method runs.
 * Handlers return either a JsonObject or null, and the async ones go through RegisterAsync and
 * await the session call.
 */
using System.Linq;
using AlsaFen.Core.Model;
using AlsaFen.Core.RoomCorrection;
using AlsaFen.Engine;
using System.Text.Json.Nodes;
using AutomationPoint = AlsaFen.Core.Model.AutomationPoint;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    // Room Correction (engine "plugin"). --------------------------------------

    static void RegisterRoomCorrection(CommandRegistry r, DawSession s)
    {
        // These three descriptors are built once and shared by several room correction commands,
        // so every command describes them the same way. Unlike the Sampler commands below,
        // deviceId is required here.
        var deviceId = Param("deviceId", CommandParamType.Integer,
            "Room Correction device id (on the master track: trackId 0).", required: true);
        var channel = Param("channel", CommandParamType.Integer, "Speaker: 0 left, 1 right.", required: true);
        var index = Param("index", CommandParamType.Integer,
            "Band index among the channel's bands (sorted by frequency after a fit).",
            required: true);

        // A read-only query; StateJson builds its whole result from the trackId and deviceId
        // arguments.
        r.Register(new CommandInfo("roomcorrection.state",
            "Room Correction State",
            "Settings, microphone calibration, measurements, PEQ bands and, per "
            + "speaker, the analysis summary (positions, level offset, preamp, max "
            + "error in range).",
            [TrackIdParam, deviceId],
            "{ text, settings, measurements: [...], bands: [...], channels: [...] }", false),
            a => StateJson(s, a.Id("trackId"), a.Id("deviceId")));

        // Every setting is optional, and the whole argument set goes to RoomCorrectionSet
        // unchanged, so any new setting must be both declared here and read there.
        r.Register(new CommandInfo("roomcorrection.setSettings",
            "Room Correction Settings",
            "Change correction settings (only the given ones). With auto-fit on, the "
            + "bands are refitted.",
            [TrackIdParam, deviceId,
             Param("mode", CommandParamType.String, "peq (minimum-phase parametric EQ) or fir "
                 + "(minimum-phase FIR, 256 samples latency).", false),
             Param("smoothing", CommandParamType.Integer, "Smoothing 1/N octave: 3, 6, 12, 24 or 48.", false),
             Param("lowHz", CommandParamType.Number, "Lower limit of the correction range, Hz.", false),
             Param("highHz", CommandParamType.Number, "Upper limit of the correction range, Hz.", false),
             Param("maxBoost", CommandParamType.Number, "Largest boost, dB (0…18).", false),
             Param("maxCut", CommandParamType.Number, "Largest cut, dB (0…30).", false),
             Param("bands", CommandParamType.Integer, "PEQ bands per speaker for the fit (1…20).", false),
             Param("firTaps", CommandParamType.Integer,
                 "FIR length at 48 kHz: 4096, 8192, 16384 or 32768.", false),
             Param("link", CommandParamType.Boolean,
                 "One correction for both speakers from the average of all measurements.", false),
             Param("autoFit", CommandParamType.Boolean,
                 "Refit the bands whenever the settings or measurements change.", false),
             Param("target", CommandParamType.String, "flat, house or custom.", false),
             Param("tilt", CommandParamType.Number, "House curve tilt, dB per octave around 1 kHz.", false),
             Param("bassDb", CommandParamType.Number, "House curve bass shelf, dB.", false),
             Param("bassHz", CommandParamType.Number, "House curve bass shelf corner, Hz.", false)],
            "null", true),
            a => RoomCorrectionSet(s, a));

        // The text written here has the form returned in the "text" field of roomcorrection.state.
        r.Register(new CommandInfo("roomcorrection.setState",
            "Set Room Correction",
            "Replace the whole state with state text (see roomcorrection.state → text).",
            [TrackIdParam, deviceId,
             Param("text", CommandParamType.String, "State text.", required: true)],
            "null", true),
            a => RoomCorrectionSetText(s, a));

        // Measurement runs asynchronously, and its flags keep it out of scripts and out of async
        // action macros. The handler only awaits RoomCorrectionMeasureAsync and passes its result
        // on.
        r.RegisterAsync(new CommandInfo("roomcorrection.measure",
            "Measure Room",
            "Play a logarithmic sweep on the speakers (left, right or both one after "
            + "the other) and record the measurement microphone on Mic Input; the "
            + "measurements are added (one Undo). Repeat at several listening "
            + "positions: they are averaged. Audio must be running.",
            [TrackIdParam, deviceId,
             Param("speakers", CommandParamType.String, "left, right or both (default: the device's Speakers setting).", false)],
            "{ added, measurements }", false)
        { AllowInScripts = false, AllowAsyncInActionMacros = false },
            async a => await RoomCorrectionMeasureAsync(s, a));

        // Only AllowInScripts is cleared here, so unlike measure this command is not kept out of
        // action macros by a flag.
        r.Register(new CommandInfo("roomcorrection.cancelMeasurement",
            "Cancel Room Measurement",
            "Stop a running measurement (the speakers fall silent at once).",
            [TrackIdParam, deviceId],
            "null", false)
        { AllowInScripts = false },
            a => RoomCorrectionMeasureCancel(s, a));

        // The index is the list position that StateJson reports in each measurement's "index"
        // field.
        r.Register(new CommandInfo("roomcorrection.removeMeasurement",
            "Remove Room Measurement", "Remove one measurement (position).",
            [TrackIdParam, deviceId, Param("index", CommandParamType.Integer,
                "Measurement index (roomcorrection.state).", required: true)],
            "null", true),
            a => RoomCorrectionRemoveMeasurement(s, a));

        // The channel is optional here, and leaving it out covers both speakers, unlike the shared
        // required channel descriptor.
        r.Register(new CommandInfo("roomcorrection.clearMeasurements",
            "Clear Room Measurements", "Remove the measurements of one speaker or of both.",
            [TrackIdParam, deviceId,
             Param("channel", CommandParamType.Integer, "0 left, 1 right; omit for both.", false)],
            "null", true),
            a => RoomCorrectionClearMeasurements(s, a));

        // Commands that take a file path set AllowInScripts = false; loadTarget below does the
        // same.
        r.Register(new CommandInfo("roomcorrection.loadCalibration",
            "Load Microphone Calibration",
            "Load the measurement microphone's calibration file (.cal/.txt with "
            + "“frequency dB” lines); it is subtracted from every measurement.",
            [TrackIdParam, deviceId,
             Param("path", CommandParamType.String, "Calibration file.", required: true)],
            "null", true)
        { AllowInScripts = false },
            a => RoomCorrectionLoadCalibration(s, a));

        r.Register(new CommandInfo("roomcorrection.clearCalibration",
            "Clear Microphone Calibration",
            "Measure without a calibration (flat microphone).",
            [TrackIdParam, deviceId],
            "null", true),
            a => RoomCorrectionClearCalibration(s, a));

        r.Register(new CommandInfo("roomcorrection.loadTarget",
            "Load Target Curve", "Load a target curve file (“frequency dB” lines) as the Custom target.",
            [TrackIdParam, deviceId,
             Param("path", CommandParamType.String, "Target curve file.", required: true)],
            "null", true)
        { AllowInScripts = false },
            a => RoomCorrectionLoadTarget(s, a));

        // Points arrive as raw JSON and are passed whole to RoomCorrectionSetTargetPoints.
        r.Register(new CommandInfo("roomcorrection.setTargetPoints",
            "Set Target Curve", "Custom target from points [[hz, dB], …] (log-frequency interpolation).",
            [TrackIdParam, deviceId,
             Param("points", CommandParamType.Json, "Array of [hz, dB] pairs.", required: true)],
            "null", true),
            a => RoomCorrectionSetTargetPoints(s, a));

        // Takes no arguments beyond the device and refits from the state the session already
        // holds.
        r.Register(new CommandInfo("roomcorrection.fit",
            "Fit Room Correction", "Fit the PEQ bands to the current measurements, target and limits.",
            [TrackIdParam, deviceId],
            "null", true),
            a => RoomCorrectionFit(s, a));

        // The index counts only the bands of the given channel, while StateJson lists both
        // channels' bands together. A caller must therefore filter that list by channel before
        // choosing an index.
        r.Register(new CommandInfo("roomcorrection.setBand",
            "Edit Correction Band", "Change a PEQ band (only the given values); turns auto-fit off.",
            [TrackIdParam, deviceId, channel, index,
             Param("on", CommandParamType.Boolean, "Band on.", false),
             Param("hz", CommandParamType.Number, "Frequency, Hz.", false),
             Param("gain", CommandParamType.Number, "Gain, dB (within the limits).", false),
             Param("q", CommandParamType.Number, "Q (0.1…40).", false)],
            "null", true),
            a => RoomCorrectionSetBand(s, a));

        // Only hz is required; gain and q are optional and are passed through in the argument set.
        r.Register(new CommandInfo("roomcorrection.addBand",
            "Add Correction Band", "Add a PEQ band; turns auto-fit off.",
            [TrackIdParam, deviceId, channel,
             Param("hz", CommandParamType.Number, "Frequency, Hz.", required: true),
             Param("gain", CommandParamType.Number, "Gain, dB.", false),
             Param("q", CommandParamType.Number, "Q.", false)],
            "null", true),
            a => RoomCorrectionAddBand(s, a));

        r.Register(new CommandInfo("roomcorrection.removeBand",
            "Remove Correction Band", "Remove a PEQ band; turns auto-fit off.",
            [TrackIdParam, deviceId, channel, index],
            "null", true),
            a => RoomCorrectionRemoveBand(s, a));
    }

    /// <summary>
    /// Builds the state snapshot from four sources: the state object, the per-channel curve
    /// summaries, the state text, and the derived calibration label.
    /// </summary>
    static JsonObject StateJson(DawSession s, ulong trackId, ulong deviceId)
    {
        // The state is fetched once and read throughout; the text comes from a separate
        // RoomCorrectionText call at the end.
        var state = s.RoomCorrectionOf(trackId, deviceId);
        var meas = new JsonArray();
        // The emitted index is the position in state.Measurements, which is exactly what
        // roomcorrection.removeMeasurement expects.
        for (int i = 0; i < state.Measurements.Count; i++)
        {
            var m = state.Measurements[i];
            meas.Add(new JsonObject
            {
                ["index"] = i,
                ["channel"] = m.Channel,
                ["rate"] = m.Rate,
                ["delayMs"] = m.DelayMs
            });
        }
        var bands = new JsonArray();
        // Bands of both speakers go into one flat list in state.Peq order, and each entry is
        // tagged with its channel.
        foreach (var band in state.Peq)
            bands.Add(new JsonObject
            {
                ["channel"] = band.Channel,
                ["on"] = band.On,
                ["hz"] = band.Hz,
                ["gain"] = band.Gain,
                ["q"] = band.Q
            });
        var channels = new JsonArray();
        // Exactly two channels, 0 and 1, are summarised, matching the left/right values of the
        // channel parameter.
        for (int ch = 0; ch < 2; ch++)
        {
            // A summary is produced for each channel even with no measurements; its Valid flag
            // tells whether the numbers mean anything.
            var sum = s.RoomCorrectionCurves(trackId, deviceId,ch).Summary;
            // The dB figures are rounded to two decimals, so an offset of -3.14159 is reported as
            // -3.14. Latency and firTaps pass through unchanged.
            channels.Add(new JsonObject
            {
                ["channel"] = ch,
                ["valid"] = sum.Valid,
                ["positions"] = sum.Positions,
                ["bands"] = sum.Bands,
                ["offsetDb"] = System.Math.Round(sum.OffsetDb, 2),
                ["preampDb"] = System.Math.Round(sum.PreampDb, 2),
                ["maxErrorDb"] = System.Math.Round(sum.MaxErrorDb, 2),
                ["maxBoostDb"] = System.Math.Round(sum.MaxBoostDb, 2),
                ["latency"] = sum.Latency,
                ["firTaps"] = sum.FirTaps
            });
        }
        // targetPoints reports only the number of custom points, not the points themselves. For
        // calibration, a non-empty name wins; otherwise "(unnamed)" appears when calibration data
        // exists, and null when it does not.
        return new JsonObject
        {
            ["text"] = s.RoomCorrectionText(trackId, deviceId),
            ["settings"] = new JsonObject
            {
                ["mode"] = state.Mode,
                ["smoothing"] = state.Smoothing,
                ["lowHz"] = state.LowHz,
                ["highHz"] = state.HighHz,
                ["maxBoost"] = state.MaxBoost,
                ["maxCut"] = state.MaxCut,
                ["bands"] = state.Bands,
                ["firTaps"] = state.FirTaps,
                ["link"] = state.Link,
                ["autoFit"] = state.AutoFit,
                ["target"] = state.Target,
                ["tilt"] = state.Tilt,
                ["bassDb"] = state.BassDb,
                ["bassHz"] = state.BassHz,
                ["targetPoints"] = state.TargetPoints.Count,
                ["calibration"] = state.CalibrationName.Length > 0
                    ? state.CalibrationName
                    : state.Calibration.Count > 0 ? "(unnamed)" : null
            },
            ["measurements"] = meas,
            ["bands"] = bands,
            ["channels"] = channels
        };
    }

    // Sampler ------------------------------------------------------------------

    static void RegisterSampler(CommandRegistry r, DawSession s)
    {
        // The boundaries are passed on as given; this handler checks only that they form an array
        // of numbers.
        r.Register(new CommandInfo("sampler.setSlices",
            "Set Sampler Slices",
            "Set boundaries normalized within the sampler Start/End region and switch to Slice playback.",
            [TrackIdParam,
             Param("deviceId", CommandParamType.Integer, "Branch instrument, default0.", false),
             Param("boundaries", CommandParamType.Json, "Increasing boundary positions, excluding 0 and 1.", required: true)],
            "null", true),
            a =>
            {
                // Anything other than a JSON array, including a missing or null value, fails here
                // with one clear message.
                if (a.Json("boundaries") is not JsonArray array)
                    throw new System.ArgumentException("Boundaries must be an array.");
                // Each element is converted through NumberOf, labelled "Slice boundary". The
                // result is collected with ToArray so that every element is converted before the
                // session is called.
                var values = array.Select(p => a.NumberOf(p, "Slice boundary")).ToArray();
                // deviceId is optional for Sampler commands and defaults to 0. The cast turns the
                // argument's Id value into the ulong the session takes.
                s.SetSamplerSlices(a.Id("trackId"), values,
                    a.Has("deviceId") ? (ulong)a.Id("deviceId") : 0);
                return null;
            });

        r.Register(new CommandInfo("sampler.sliceGrid",
            "Slice Sampler Evenly",
            "Divide the sampler region into equal slices (1…32).",
            [TrackIdParam,
             Param("deviceId", CommandParamType.Integer, "Branch instrument, default0.", false),
             Param("count", CommandParamType.Integer, "Number of slices.", required: true)],
            "null", true),
            a =>
            {
                // The count goes straight to GridSamplerSlices; the 1…32 range in the help text is
                // not checked in this handler.
                s.GridSamplerSlices(a.Id("trackId"), a.Integer("count"),
                    a.Has("deviceId") ? (ulong)a.Id("deviceId") : 0);
                return null;
            });

        // Returns the detected boundaries without applying them, so a caller can pass them to
        // sampler.setSlices afterwards. Sensitivity defaults to 0.5 when omitted.
        r.RegisterAsync(new CommandInfo("sampler.detectSlices",
            "Detect Sampler Transients",
            "Analyze transients in the current sample region in the background; "
            + "returns boundaries without changing the instrument.",
            [TrackIdParam,
             Param("deviceId", CommandParamType.Integer, "Branch instrument, default0.", false),
             Param("sensitivity", CommandParamType.Number, "0…1, higher detects quieter hits.", false)],
            "{ boundaries }", false),
            async a => new JsonObject
            {
                ["boundaries"] = new JsonArray((await s.DetectSamplerSlicesAsync(
                    a.Id("trackId"),
                    a.Number("sensitivity", 0.5),
                    a.Has("deviceId") ? (ulong)a.Id("deviceId") : 0)).Select(p =>
                        (JsonNode)JsonValue.Create(p)).ToArray())
            });

        r.Register(new CommandInfo("sampler.detectTempo",
            "Detect Sample Tempo",
            "The tempo of the Sampler's sample region: from its name, its length in "
            + "whole bars or the beat analysis.",
            [TrackIdParam,
             Param("deviceId", CommandParamType.Integer, "Branch instrument, default 0.", false)],
            "{ bpm, beats, source, loop } or null", false),
            a =>
            {
                // DetectSamplerTempo may return no guess, and the command then returns null
                // instead of an object.
                var guess = s.DetectSamplerTempo(a.Id("trackId"),
                    a.Has("deviceId") ? (ulong)a.Id("deviceId") : 0);
                return guess == null ? null : new JsonObject
                {
                    ["bpm"] = guess.Bpm,
                    ["beats"] = guess.Beats,
                    ["source"] = guess.Source,
                    ["loop"] = guess.IsLoop
                };
            });

        r.Register(new CommandInfo("sampler.setTempo",
            "Set Sample Tempo",
            "The sample's tempo (0 — unknown) and Sync: a loop follows the project "
            + "tempo, its pitch moving with it.",
            [TrackIdParam,
             Param("deviceId", CommandParamType.Integer, "Branch instrument, default 0.", false),
             Param("bpm", CommandParamType.Number, "20…999, or 0.", required: true),
             Param("sync", CommandParamType.Boolean, "Follow the project tempo.", false)],
            "null", true),
            a =>
            {
                // deviceId is resolved once and then used both to read the current sync setting
                // and to apply the new tempo.
                var deviceId = a.Has("deviceId") ? (ulong)a.Id("deviceId") : 0;
                // When "sync" is omitted, the current value of the device's "sync" parameter is
                // kept: a value of 0.5 or above counts as on. So 1 stays synced and 0 stays free.
                s.SetSamplerTempo(a.Id("trackId"), a.Number("bpm"),
                    a.Has("sync") ? a.Boolean("sync") : s.GetDeviceParam(a.Id("trackId"), deviceId, "sync") >= 0.5, deviceId);
                return null;
            });

        r.Register(new CommandInfo("sampler.sliceBeats",
            "Slice Sampler by Beats",
            "Slice the loop every N beats of its tempo (0.25 — 1/16, 0.5 — 1/8, 1 — "
            + "beats, 4 — bars), at most 32 slices.",
            [TrackIdParam,
             Param("deviceId", CommandParamType.Integer, "Branch instrument, default 0.", false),
             Param("beats", CommandParamType.Number, "Slice length in beats.", required: true)],
            "{ slices }", true),
            a => new JsonObject
            {
                ["slices"] = s.SliceSamplerBeats(a.Id("trackId"), a.Number("beats"),
                    a.Has("deviceId") ? (ulong)a.Id("deviceId") : 0)
            });

        r.RegisterAsync(new CommandInfo("sampler.slicesToDrumRack",
            "Slices to Drum Rack",
            "Put the Sampler's slices (up to 16) on the pads of a Drum Rack on a new "
            + "MIDI track, in one choke group, with a clip that plays them in order "
            + "at the insert marker.",
            [TrackIdParam,
             Param("deviceId", CommandParamType.Integer, "Branch instrument, default 0.", false)],
            "{ trackId, clipId }", false),
            async a =>
            {
                // The session call returns both the new track and its clip, and both ids are
                // passed back to the caller.
                var (track, clip) = await s.SamplerSlicesToDrumRackAsync(a.Id("trackId"),
                    a.Has("deviceId") ? (ulong)a.Id("deviceId") : 0);
                return new JsonObject { ["trackId"] = track, ["clipId"] = clip };
            });

        r.Register(new CommandInfo("sampler.slicesToClip",
            "Slices to MIDI Clip",
            "A MIDI clip on the Sampler's track that plays the slices in order at "
            + "their places in the loop.",
            [TrackIdParam,
             Param("deviceId", CommandParamType.Integer, "Branch instrument, default 0.", false),
             Param("start", CommandParamType.Number, "Arrangement start, default 0.", false)],
            "{ clipId }", true),
            a => new JsonObject
            {
                ["clipId"] = s.SamplerSlicesToClip(a.Id("trackId"),
                    a.Number("start", 0),
                    a.Has("deviceId") ? (ulong)a.Id("deviceId") : 0)
            });
     }

    static void RegisterSequencer(CommandRegistry r, DawSession session)
    {
        r.Register(new CommandInfo("sequencer.applyPreset","Load Arp / Step Preset","Load a note and modulation pattern in one undo step."
            ,[TrackIdParam,
             Param("deviceId", CommandParamType.Integer, "Arp / Step device.", required: true),
             Param("preset", CommandParamType.String, "Factory preset name.", required: true)]
            ,"null", true
        ),
            a=>{
                // Both ids are required, so there is no default device here.
                ulong trackId=a.Id("trackId");
                ulong device=a.Id("deviceId");
                // With the null-conditional chain, a missing track, a missing device and a device
                // of another type all give a type other than "arpstep". All three cases are
                // rejected with the same message before any parameter changes.
                if(session.Project.FindTrack(trackId)?.FindDevice(device)?.Type!="arpstep")throw new System.ArgumentException("Select Arp / Step.");
                // Each preset parameter is written with its own SetDeviceParam call, in the order
                // StepPresets.Parameters yields them. A preset name it does not know is handled
                // inside that call.
                foreach(var (key,value)in StepPresets.Parameters(a.String("preset")))session.SetDeviceParam(trackId,device,key,value);return null;
            }
        );
    }

    static void RegisterSessionAutomation(CommandRegistry r, DawSession session)
    {
        // The target format is shared by all four envelope commands, and each handler resolves it
        // through TargetOf(a).
        var target = Param("target", CommandParamType.String,
            "volume, pan, send:<returnId>, pre:<param>, strip:<param>, device:<id>:<param>.",
            required: true);
        r.Register(new CommandInfo("session.setAutomation","Edit Clip Envelope","Replace clip-local automation points; [] removes the envelope."
            ,[TrackIdParam, SceneIdParam, target,
             Param("points", CommandParamType.Json, "[beat, value, curve?] points inside the clip.",
                 required: true)]
            ,"null", true
        ),   a =>
            {
                // A missing or non-array points value fails at once with this message.
                var arr = a.Json("points") as JsonArray
                          ?? throw new System.ArgumentException("points must be an array.");
                // Select is lazy, so the pair checks below run only when
                // SetSessionAutomationPoints enumerates pts. A bad point therefore fails from
                // inside that call, not before it.
                var pts = arr.Select(p =>
                {
                    // Each point must be a two- or three-element array, and a missing curve
                    // becomes 0. For example, [4, 0.5] gives beat 4, value 0.5 and curve 0, while
                    // [4, 0.5, 1, 2] is rejected.
                    if (p is not JsonArray pair || pair.Count is < 2 or > 3)
                        throw new System.ArgumentException("Use [beat, value, curve?].");
                    return new AutomationPoint(a.NumberOf(pair[0], "beat"),
                        a.NumberOf(pair[1], "value"),
                        pair.Count == 3 ? a.NumberOf(pair[2], "curve") : 0);
                });
                // The last argument is the undo label for this edit. An empty array yields no
                // points, which the help text describes as removing the envelope.
                session.SetSessionAutomationPoints(a.Id("trackId"), a.Id("sceneId"),
                    TargetOf(a), pts, "Edit Clip Automation");
                return null;
            });
        r.Register(new CommandInfo("session.setAutomationEnabled",
            "Enable Clip Envelope","Enable or bypass a clip-local envelope.",
            [TrackIdParam, SceneIdParam, target,
             Param("enabled", CommandParamType.Boolean, "Envelope enabled.", required: true)],
            "null", true),
            a =>
            {
                // Toggles the envelope selected by track, scene and target, leaving its points as
                // they are.
                session.SetSessionAutomationEnabled(a.Id("trackId"), a.Id("sceneId"),
                    TargetOf(a), a.Boolean("enabled"));
                return null;
            });
        // Works the same way as session.setAutomation, but is keyed by Arrangement clip id and not
        // by scene. Points are in the clip's own beats.
        r.Register(new CommandInfo("clip.setEnvelope",
            "Edit Arrangement Clip Envelope",
            "Replace the envelope of an Arrangement clip (points in the clip's own beats; [] removes it).",
            [TrackIdParam, ClipIdParam, target,
             Param("points", CommandParamType.Json, "[beat, value, curve?] points inside the clip.",
                 required: true)],
            "null", true),
            a =>
            {
                // The same array check as the clip-local command, with the same message.
                var arr = a.Json("points") as JsonArray
                          ?? throw new System.ArgumentException("points must be an array.");
                // This Select is also deferred, so malformed pairs are reported while
                // SetClipEnvelopePoints enumerates pts.
                var pts = arr.Select(p =>
                {
                    if (p is not JsonArray pair || pair.Count is < 2 or > 3)
                        throw new System.ArgumentException("Use [beat, value, curve?].");
                    return new AutomationPoint(a.NumberOf(pair[0], "beat"),
                        a.NumberOf(pair[1], "value"),
                        pair.Count == 3 ? a.NumberOf(pair[2], "curve") : 0);
                });
                // The undo label here differs from the one used by session.setAutomation.
                session.SetClipEnvelopePoints(a.Id("trackId"), a.Id("clipId"),
                    TargetOf(a), pts, "Edit Clip Envelope");
                return null;
            });

        r.Register(new CommandInfo("clip.setEnvelopeEnabled",
            "Enable Arrangement Clip Envelope",
            "Enable or bypass an envelope of an Arrangement clip.",
            [TrackIdParam, ClipIdParam, target,
             Param("enabled", CommandParamType.Boolean, "Envelope enabled.", required: true)],
            "null", true),
            a =>
            {
                // Enables or bypasses the Arrangement clip envelope for the resolved target and
                // leaves its points untouched.
                session.SetClipEnvelopeEnabled(a.Id("trackId"), a.Id("clipId"),
                    TargetOf(a), a.Boolean("enabled"));
                return null;
            });
    }
}
