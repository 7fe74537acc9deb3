/*
 * Registers the hitpoint, waveform-drawing and Vari-Audio commands and holds the small handlers
 * behind them. Each handler reads typed arguments from CommandArgs and calls one DawSession method
 * that does the work. It then turns that method's return value into a small JsonObject, or returns
 * null where the command's contract is "null". Every hitpoint command addresses a clip by trackId
 * and clipId, and several read from or change the session's review list of candidates. The file
 * also holds auto-arrange handlers that build options from the arguments and serialize plans,
 * presets and the per-marker section-energy analysis.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>
    /// Each registration pairs a CommandInfo with a handler lambda. The CommandInfo holds the id,
    /// display name, description, parameters, result contract and Undoable flag, and every command
    /// registered here sets AllowInScripts. The bare block around the hitpoint group only groups
    /// those registrations.
    /// </summary>
    public static void Register(CommandRegistry r, DawSession s)
    {
        // ------------------------------------------------------------------
        // Hitpoints / Transients / Slice
        // ------------------------------------------------------------------
        {
            // Detection knobs ride on the clip: this command stores them for
            // persistence/review.
            r.Register(new CommandInfo("ClipHitpointsSetDetection", "Store Hitpoint Detection Settings",
                "Hitpoints: stores the detection sensitivity / grid on a clip for persistence and review. The detection itself runs in the platform's Audio Tools dialog through the engine's natively interruptible detector; slicing uses the review list via SliceAtHitpoints. Transactional; one Undo.",
                [new("trackId", "Track id"), new("clipId", "Clip id"), new("sensitivity", "Sensitivity", "number"), new("grid", "Grid", "number", DefaultValue: 0, Description: "0 = Off, 0.25 = 16th … 4 = bar.")], "null", Undoable: true)
                { AllowInScripts = true }, a => HitpointsSet(s, a));
            // This is the only hitpoint command registered with Undoable false, since it only
            // reads the review state.
            r.Register(new("ClipHitpointsGet", "Get Hitpoint Review State", "Hitpoints: returns the kept candidates (seconds, beat, manual flag, level dB) plus the clip's stored sensitivity/grid settings.",
                [new("trackId", "Track id"), new("clipId", "Clip id")], "{ sensitivity, grid, hitpoints: [{ seconds, beat, manual, levelDb }] }", Undoable: false)
                { AllowInScripts = true }, a => HitpointsGet(s, a));
            // The reply carries the seconds position the session computes for the given beat; the
            // updated list itself comes from ClipHitpointsGet.
            r.Register(new("HitpointAdd", "Add Hitpoint", "Hitpoints: add a manual transient at a beat (protected from every rebuild) — straight into the session's review list. Pair with ClipHitpointsGet to read the updated list.",
                [new("trackId", "Track id"), new("clipId", "Clip id"), new("beat", "Beat")], "{ seconds: number }", Undoable: true)
            { AllowInScripts = true }, a => HitpointsAdd(s, a));
            r.Register(new("HitpointMove", "Move Hitpoint", "Hitpoints: move a review-list transient to a beat; the session refreshes.",
                [new("trackId", "Track id"), new("clipId", "Clip id"), new("seconds", "The hitpoint's current position (seconds)"), new("beat", "Target beat")], "{ seconds }", Undoable: true)
            { AllowInScripts = true }, a => HitpointsMove(s, a));
            r.Register(new CommandInfo("HitpointRemove", "Remove Hitpoint", "Hitpoints: discard a review-list transient (silent no-op for an unknown position).",
                [new("trackId", "Track id"), new("clipId", "Clip id"), new("seconds", "The hitpoint's position (seconds)")], "null", Undoable: true)
            { AllowInScripts = true }, a => HitpointsRemove(s, a));
            r.Register(new CommandInfo("ClipHitpointsReset", "Reset Hitpoints", "Hitpoints: empty the review list and clear manual protections for the clip.",
                [new("trackId", "Track id"), new("clipId", "Clip id")], "null", Undoable: true)
            { AllowInScripts = true }, a => HitpointsReset(s, a));
            // The returned clipIds follow the order SliceAtHitpoints produces them in.
            r.Register(new("ClipHitpointsSlice", "Slice At Hitpoints", "Hitpoints: split the clip at every enabled hitpoint in its review list in ONE transaction — one undo step, crossfade joins and hook names preserved. Returns the portions' clip ids in order.",
                [new("trackId", "Track id"), new("clipId", "Clip id")], "{ clipIds }", Undoable: true)
            { AllowInScripts = true }, a => HitpointsSlice(s, a));
            r.Register(new("ClipHitpointsToWarp", "Hitpoints To Warp Markers", "Hitpoints: convert the clip's candidates to one-beat warp markers (compat: wraps MarkersFromOnsets). Transactional; one Undo.",
                [new("trackId", "Track id"), new("clipId", "Clip id"), new("quantize", "Quantize", "number", DefaultValue: 0, Description: "Grid in beats; 0 = off."), new("strength", "Quantize Strength", "number", DefaultValue: 1)], "{ added }", Undoable: true)
            { AllowInScripts = true }, a => HitpointsToWarp(s, a));
            // Pitch defaults to 36, dynamic velocity to true and note length to 0.25 beats, and
            // HitpointsToMidi repeats the same fallbacks in its reads.
            r.Register(new("ClipHitpointsToMidi", "Hitpoints To MIDI Notes", "Hitpoints: emit a one-note-per-hit MIDI clip on a new instrument track placed BELOW the source, routed from the source track. The source audio clip is left untouched and its per-clip beat links are re-targeted. Transactional; one Undo.",
                [new("trackId", "Track id"), new("clipId", "Clip id"), new("pitch", "Pitch", "integer", DefaultValue: 36, Description: "MIDI note number (0-127, 36 = C1 kick)."), new("dynamicVelocity", "Dynamic Velocity", "boolean", DefaultValue: true, Description: "Map level dB → velocity; off = fixed 100."), new("noteLength", "Note Length", "number", DefaultValue: 0.25, Description: "Beats; 0/negative = until the next hit.")], "{ trackId, clipId }", Undoable: true)
            { AllowInScripts = true }, a => HitpointsToMidi(s, a));
            r.Register(new("ClipHitpointsToMarkers", "Hitpoints To Project Markers", "Hitpoints: one project marker per KEPT candidate (enabled && !removed), skipping occupied labels. Transactional; one Undo.",
                [new("trackId", "Track id"), new("clipId", "Clip id")], "{ count }", Undoable: true)
            { AllowInScripts = true }, a => HitpointsToMarkers(s, a));
        }

        // Draw Waveform — replaces sample values from a whole, non-negative frame.
        r.Register(new("SelectedClipWaveformSet", "Draw Waveform", "Replace transient source-channel sample values in a transactional waveform-edit frame; native emptySelection is optional.",
            [
                new Param("trackId", "Track id"),
                new Param("clipId", "Clip id"),
                new Param("values", "Sample values [-1.0, 1.0]", "array", Description: "Finite numbers, 1 to 1,000,000 entries; values are clamped."),
                new Param("channel", "Channel", "integer", Description: "0-indexed channel; omit for all channels."),
                new Param("frame", "Frame", "number", DefaultValue: 0, Description: "Starting source-sample position; rounded down and clamped to zero.")
            ],
            "null", Undoable: true){ AllowInScripts = true },
            a => WaveformSet(s, a));

        // Clear Waveform — discard every waveform override on the clip.
        r.Register(new("SelectedClipWaveformClear", "Clear Waveform", "Clear every waveform draw-edit override on the clip in one transaction; rendering reverts to the pristine pyramid.",
            [new Param("trackId", "Track id"), new Param("clipId", "Clip id")], "null", Undoable: true)
            { AllowInScripts = true }, a => WaveformClear(s, a));

        // Audio Tools commands (Vari-Audio).
        r.Register(new("SelectedClipVariAudioEnabled", "Set Vari-Audio Enabled", "Enable or bypass Vari-Audio tuning for a clip without clearing its correction data.",
            [new("trackId", "Track id"), new("clipId", "Clip id"), new("enabled", "Enabled", "boolean")], "null", Undoable: true)
            { AllowInScripts = true }, a => VariEnabled(s, a));

        // The Vari-Audio edit commands accept a single segmentId, a segmentIds array, or neither.
        // Both are declared optional, and their handlers pass an absent one as null.
        r.Register(new("SelectedClipVariQuantize", "Quantize Vari-Audio Pitch", "Snap Vari-Audio segment pitch to the equal-tempered grid, or straighten all voiced segments when no segment is selected.",
            [new("trackId", "Track id"), new("clipId", "Clip id"), new("segmentId", "Segment id", "integer") { Required = false }, new("segmentIds", "Segment ids", "array") { Required = false }], "null", Undoable: true)
            { AllowInScripts = true }, a => VariQuantize(s, a));

        r.Register(new("SelectedClipVariStraighten", "Straighten Vari-Audio Pitch", "Move Vari-Audio pitch toward a constant target; amount 0 is a no-op and 1 reaches the target.",
            [new("trackId", "Track id"), new("clipId", "Clip id"), new("amount", "Amount", "number", DefaultValue: 1, Description: "Amount; finite, normally 0-1"), new("segmentId", "Segment id", "integer") { Required = false }, new("segmentIds", "Segment ids", "array") { Required = false }], "null", Undoable: true)
            { AllowInScripts = true }, a => VariStraighten(s, a));

        r.Register(new("SelectedClipVariReset", "Reset Vari-Audio Pitch", "Reset authored Vari-Audio pitch and formant corrections to their original values.",
            [new("trackId", "Track id"), new("clipId", "Clip id"), new("segmentId", "Segment id", "integer") { Required = false }, new("segmentIds", "Segment ids", "array") { Required = false }], "null", Undoable: true)
            { AllowInScripts = true }, a => VariReset(s, a));

        // Transpose takes only the segmentIds array, never a single segmentId, and snap defaults
        // to true.
        r.Register(new("SelectedClipVariTranspose", "Transpose Vari-Audio Notes", "Add semitones to Vari-Audio note pitches, optionally snapping the result to the nearest 12-TET semitone.",
            [new("trackId", "Track id"), new("clipId", "Clip id"), new("semitones", "Semitones", "number", Description: "Semitones; finite"), new("segmentIds", "Segment ids", "array") { Required = false }, new("snap", "Snap", "boolean", DefaultValue: true)], "null", Undoable: true)
            { AllowInScripts = true }, a => VariTranspose(s, a));

        r.Register(new("SelectedClipVariToMidi", "Vari-Audio To MIDI", "Build a MIDI clip from the clip's Vari-Audio notes, using its tempo and guide sequence when present.",
            [new("trackId", "Track id"), new("clipId", "Clip id")], "{ trackId, clipId }", Undoable: true)
            { AllowInScripts = true }, a => VariToMidi(s, a));
    }

    #region HitPoints
    private static JsonNode? HitpointsGet(DawSession s, CommandArgs a)
    {
        // Looks up the clip first among the track's arrangement clips, where a non-audio match
        // yields null. It then searches the audio clips held in the track's session slots for a
        // matching id. This lookup only supplies the stored sensitivity and grid.
        AudioClipModel? clip = s.Project.FindTrack(a.Id("trackId"))?.FindClip(a.Id("clipId")) as AudioClipModel
            ?? s.Project.FindTrack(a.Id("trackId"))?.SessionClips.Values.Select(c => c.Clip).OfType<AudioClipModel>().FirstOrDefault(c => c.Id == a.Id("clipId"));
        // The hitpoints are fetched by the ids independently of the clip lookup. When no audio
        // clip is found, sensitivity and grid serialize as null while the list still comes from
        // the session.
        var hits = s.Hitpoints(a.Id("trackId"), a.Id("clipId"));
        // levelDb is rounded to two decimals, so -12.3456 dB is reported as -12.35; seconds and
        // beat pass through unrounded.
        return new JsonObject
        {
            ["sensitivity"] = clip?.HitpointSensitivity,
            ["grid"] = clip?.HitpointGrid,
            ["hitpoints"] = new JsonArray([.. hits.Select(h => new JsonObject { ["seconds"] = h.Seconds, ["beat"] = h.Beat, ["manual"] = h.Manual, ["levelDb"] = Math.Round(h.LevelDb, 2) })])
        };
    }

    private static JsonNode? HitpointsSet(DawSession s, CommandArgs a)
    {
        // Sensitivity is read with a null fallback, the same way frame is read in WaveformSet.
        // grid falls back to 0, which the parameter description gives as Off.
        s.SetHitpointDetection(a.Id("trackId"), a.Id("clipId"), a.Number("sensitivity", null), a.Number("grid", 0));
        return null;
    }

    private static JsonNode? HitpointsAdd(DawSession s, CommandArgs a) => new JsonObject { ["seconds"] = s.AddHitpoint(a.Id("trackId"), a.Id("clipId"), a.Number("beat", null)) };

    /// <summary>
    /// The hitpoint is identified by its current position in seconds while the target is given as a
    /// beat. The reply carries the seconds value MoveHitpoint returns.
    /// </summary>
    private static JsonNode? HitpointsMove(DawSession s, CommandArgs a) => new JsonObject { ["seconds"] = s.MoveHitpoint(a.Id("trackId"), a.Id("clipId"), a.Number("seconds", null), a.Number("beat", null)) };

    private static JsonNode? HitpointsRemove(DawSession s, CommandArgs a)
    {
        // The hitpoint to discard is matched by its seconds position; the command description
        // states an unknown position is a silent no-op.
        s.RemoveHitpoint(a.Id("trackId"), a.Id("clipId"), a.Number("seconds", null));
        return null;
    }

    private static JsonNode? HitpointsReset(DawSession s, CommandArgs a)
    {
        // Takes only the clip ids and returns null; the command description states it empties the
        // review list and clears manual protections.
        s.ResetHitpoints(a.Id("trackId"), a.Id("clipId"));
        return null;
    }

    /// <summary>
    /// Each returned id is cast to JsonNode so it can fill the array, and the ids keep the order
    /// SliceAtHitpoints yields.
    /// </summary>
    private static JsonNode? HitpointsSlice(DawSession s, CommandArgs a) => new JsonObject { ["clipIds"] = new JsonArray([.. s.SliceAtHitpoints(a.Id("trackId"), a.Id("clipId")).Select(id => (JsonNode?)id)]) };

    /// <summary>
    /// The quantize fallback of 0 and strength fallback of 1 match the declared defaults; the reply
    /// reports the count the session returns as added.
    /// </summary>
    private static JsonNode? HitpointsToWarp(DawSession s, CommandArgs a) =>
        new JsonObject { ["added"] = s.HitpointsToWarpMarkers(a.Id("trackId"), a.Id("clipId"), a.Number("quantize", 0), a.Number("strength", 1)) };

    private static JsonNode? HitpointsToMidi(DawSession s, CommandArgs a)
    {
        // The session returns the new track id and clip id as a tuple, which becomes the reply
        // object.
        var (track, clip) = s.HitpointsToMidi(a.Id("trackId"), a.Id("clipId"), a.Integer("pitch", 36), a.Boolean("dynamicVelocity", true), a.Number("noteLength", 0.25));
        return new JsonObject { ["trackId"] = track, ["clipId"] = clip };
    }

    /// <summary>
    /// The reply's count is whatever HitpointsToMarkers returns.
    /// </summary>
    private static JsonNode? HitpointsToMarkers(DawSession s, CommandArgs a) => new JsonObject { ["count"] = s.HitpointsToMarkers(a.Id("trackId"), a.Id("clipId")) };

    /// Waveform edit: the sample values arrive as a JSON array and are drawn
    /// from a whole, non-negative frame.
    private static JsonNode? WaveformSet(DawSession s, CommandArgs a)
    {
        // A values argument that is not a JsonArray is rejected before its size or the frame is
        // checked.
        if (a.Json("values") is not JsonArray values)
            throw new ArgumentException("values must be an array of numbers.");
        // Both an empty array and one with more than 1,000,000 entries fail; exactly 1,000,000
        // entries pass.
        if (values.Count is 0 or > 1_000_000)
            throw new ArgumentException("values must hold 1..1000000 numbers.");
        var framed = a.Number("frame", null); // required: no silent 0 from a missing param
        // For example, 12.5 fails because its floor is 12, -3 fails the sign test, and 480 passes.
        // NaN also fails, since NaN never equals its own floor.
        if (framed != Math.Floor(framed) || framed < 0)
            throw new ArgumentException("frame must be a whole number >= 0.");
        // The frame is cast to long only after the whole-number check, so no fraction is dropped.
        // Each array element goes through NumberOf and is narrowed to float, keeping array order.
        s.DrawWaveform(a.Id("trackId"), a.Id("clipId"), a.Integer("channel", null), (long)framed,
            [.. values.Select(v => (float)a.NumberOf(v, "Sample value"))]);
        return null;
    }

    private static JsonNode? WaveformClear(DawSession s, CommandArgs a)
    {
        // Takes only the clip ids and returns null; the clearing itself happens in
        // ClearWaveformEdits.
        s.ClearWaveformEdits(a.Id("trackId"), a.Id("clipId"));
        return null;
    }
    #endregion

    private static JsonNode? VariEnabled(DawSession s, CommandArgs a)
    {
        // enabled is read with a null fallback, so no default value is substituted here.
        s.SetVariAudioEnabled(a.Id("trackId"), a.Id("clipId"), a.Boolean("enabled", null));
        return null;
    }

    private static JsonNode? VariQuantize(DawSession s, CommandArgs a)
    {
        // segmentId is read only when present, so an absent one reaches the session as null.
        // segmentIds is converted to an array, or stays null when the list is null.
        s.QuantizeVariAudioPitch(a.Id("trackId"), a.Id("clipId"), a.Has("segmentId") ? a.Integer("segmentId", null) : null, a.IntegerList("segmentIds")?.ToArray());
        return null;
    }

    private static JsonNode? VariStraighten(DawSession s, CommandArgs a)
    {
        // amount falls back to 1, which the command description gives as reaching the target. The
        // segment arguments follow the same present-or-null pattern as in quantize.
        s.StraightenVariAudioPitch(a.Id("trackId"), a.Id("clipId"), a.Number("amount", 1), a.Has("segmentId") ? a.Integer("segmentId", null) : null, a.IntegerList("segmentIds")?.ToArray());
        return null;
    }

    private static JsonNode? VariReset(DawSession s, CommandArgs a)
    {
        // Reset uses the same segment selection as quantize: a single id, an id list, or neither.
        s.ResetVariAudio(a.Id("trackId"), a.Id("clipId"), a.Has("segmentId") ? a.Integer("segmentId", null) : null, a.IntegerList("segmentIds")?.ToArray());
        return null;
    }

    private static JsonNode? VariTranspose(DawSession s, CommandArgs a)
    {
        // semitones has a null fallback while snap falls back to true. There is no single
        // segmentId on this path, only the optional list.
        s.TransposeVariAudioNotes(a.Id("trackId"), a.Id("clipId"), a.Number("semitones", null), a.IntegerList("segmentIds")?.ToArray(), a.Boolean("snap", true));
        return null;
    }

    private static JsonNode? VariToMidi(DawSession s, CommandArgs a)
    {
        // The session returns the new MIDI track id and clip id, which become the reply object.
        var (track, clip) = s.VariAudioToMidi(a.Id("trackId"), a.Id("clipId"));
        return new JsonObject { ["trackId"] = track, ["clipId"] = clip };
    }

    /// <summary>
    /// Plan and apply build their options the same way. Apply alone sets Transitions, defaulting to
    /// false, on a copy made through a with-expression.
    /// </summary>
    private static JsonNode? ArrangePlan(DawSession s, CommandArgs a) => PlanJson(s.AutoArrangePlan(AutoArrangeOptionsOf(a)));
    private static JsonNode? ArrangeApply(DawSession s, CommandArgs a) => PlanJson(s.AutoArrange(AutoArrangeOptionsOf(a) with { Transitions = a.Boolean("transitions", false) }));
    /// <summary>
    /// Each stored preset is serialized through PresetJson in the order the store's All() yields
    /// them.
    /// </summary>
    private static JsonNode? ArrangePresets(DawSession s) => new JsonArray([.. s.ArrangePresetStore.All().Select(p => (JsonNode)PresetJson(p))]);
    /// <summary>
    /// The saved preset is built from the same option parser as planning, and the reply is the
    /// preset the session returns.
    /// </summary>
    private static JsonNode? ArrangePresetSave(DawSession s, CommandArgs a) => PresetJson(s.SaveArrangePreset(a.String("name"), AutoArrangeOptionsOf(a)));
    /// <summary>
    /// Deletes by preset id through the store and answers null.
    /// </summary>
    private static JsonNode? ArrangePresetDelete(DawSession s, CommandArgs a) { s.ArrangePresetStore.Delete(a.String("id")); return null; }

    /// The timeline-marker energy/density/loudness analysis, for callers that
    /// want to review it without running a full arrange.
    private static JsonNode? ArrangeSectionEnergy(DawSession s, CommandArgs a) => new JsonArray([.. s.SectionEnergy(a.Boolean("loudness", false)).Select(e => (JsonNode)new JsonObject
    { ["markerId"] = e.MarkerId, ["name"] = e.Name, ["kind"] = e.Kind.ToString().ToLowerInvariant(), ["start"] = e.Start, ["length"] = e.Length, ["energy"] = Math.Round(e.Energy, 3), ["loudness"] = e.Loudness < 0 ? null : Math.Round(e.Loudness, 3), ["layers"] = e.Layers, ["target"] = e.HasTarget ? Math.Round(e.Target, 3) : null, ["targetSource"] = e.TargetSource.ToString().ToLowerInvariant() })]);

}
