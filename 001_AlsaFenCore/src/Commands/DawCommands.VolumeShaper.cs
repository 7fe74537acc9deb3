/*
 * Registers the Volume Shaper commands on a CommandRegistry, each bound to the given DawSession
 * and handing its CommandArgs to a VolumeShaper helper. The file also holds tables and converters
 * that other command groups use: mastering target names, chord intervals, and functions that turn
 * arrange presets, auto-arrange plans, loudness readings, track analyses and name suggestions into
 * JsonObject replies. In the other direction, AutoArrangeOptionsOf and SliceOptionsOf read
 * CommandArgs into option records. Malformed input makes them throw ArgumentException before any
 * option record is built.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Core;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Plugins;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    // ─────────────────────────────────────────────────────────────────────
    // Volume Shaper — per-lane rhythm envelopes (the Volume lane can also play
    // trance-gate steps). See VolumeShaperLayout for the two editing models.
    // ─────────────────────────────────────────────────────────────────────

    private static void RegisterVolumeShaper(CommandRegistry r, DawSession s)
    {
        // Built once and shared by the lane-scoped registrations below, so each of them exposes
        // the same required deviceId parameter; loadSteps and setStep take this one but not the
        // lane key.
        var laneParam = Param("deviceId", CommandParamType.Integer, "Volume Shaper device id.", true);
        // The lane key picks which envelope of the device a command edits; it is passed as a plain
        // string and the handlers interpret it.
        var laneKey = Param("lane", CommandParamType.String, "Lane: vol, filt, pan or width.", true);

        // This registration and the shapes query below pass Undoable: false; they are the two that
        // only read. Every registration that changes a lane leaves that argument unset.
        r.Register(
            new CommandInfo("volumeshaper.curve", "Volume Shaper Curve",
                "The points of a lane, sorted by x: [[x, y, curve], …].", [TrackIdParam, laneParam, laneKey],
                "{ points: [[x, y, curve], …] }", Undoable: false),
            a => VolumeShaperGet(s, a));

        // Replaces the whole point list of a lane in one step, while setPoint, addPoint and
        // removePoint edit single points by their index in x order.
        r.Register(
            new CommandInfo("volumeshaper.setCurve", "Set Shaper Curve",
                "Replace the points of a lane: [[x, y, curve?], …] with x, y in 0…1 and curve −1…1 "
                + "(1…16 points; sorted by x).", [TrackIdParam, laneParam, laneKey,
                    Param("points", CommandParamType.Json, "Points [[x, y, curve?], …].", true)]),
            a => VolumeShaperSetPoints(s, a));

        // x, y and curve are all optional here, so a call can change only the curve of one segment
        // and leave the point's position alone.
        r.Register(
            new CommandInfo("volumeshaper.setPoint", "Move Shaper Point",
                "Move a point or change its curve. x stays between the neighbouring points, so the order never changes.",
                [TrackIdParam, laneParam, laneKey, Param("index", CommandParamType.Integer, "Point index (sorted by x).", true),
                    Param("x", CommandParamType.Number, "Position in the cycle 0…1.", false),
                    Param("y", CommandParamType.Number, "Level 0…1.", false),
                    Param("curve", CommandParamType.Number, "Curve of the segment that starts at the point, −1…1.", false)]),
            a => VolumeShaperMovePoint(s, a));

        // Unlike setPoint, x and y are required; the reply gives the index the new point ends up
        // at in x order.
        r.Register(
            new CommandInfo("volumeshaper.addPoint", "Add Shaper Point",
                "Insert a point (at most 16 per lane); returns its index.",
                [TrackIdParam, laneParam, laneKey, Param("x", CommandParamType.Number, "Position 0…1.", true),
                    Param("y", CommandParamType.Number, "Level 0…1.", true),
                    Param("curve", CommandParamType.Number, "Curve −1…1 (default 0).", false)],
                "{ index }"),
            a => VolumeShaperAddPoint(s, a));

        // Indexes follow the same x-sorted order that volumeshaper.curve reports, so read the
        // curve first to find the index to remove.
        r.Register(
            new CommandInfo("volumeshaper.removePoint", "Remove Shaper Point",
                "Remove a point (a lane keeps at least one).",
                [TrackIdParam, laneParam, laneKey, Param("index", CommandParamType.Integer, "Point index (sorted by x).", true)]),
            a => VolumeShaperRemovePoint(s, a));

        // The handler ignores its arguments and never touches the session; it builds the reply
        // only from the static VolumeShaperLayout tables, so it lists the same library for every
        // track and device.
        r.Register(
            new CommandInfo("volumeshaper.shapes", "Volume Shaper Shapes",
                "The shape library and the trance-gate patterns.", [],
                "{ shapes: [{ name, rate }], patterns: [{ name, steps }] }", Undoable: false),
            _ => new JsonObject
            {
                ["shapes"] = new JsonArray(VolumeShaperLayout.Shapes.Select(sh => (JsonNode)new JsonObject
                {
                    // When a shape has a Rate, that value is the lookup into RateLabels for the
                    // label; a shape with no Rate gets a JSON null "rate".
                    ["name"] = sh.Name,
                    ["rate"] = sh.Rate is { } e ? VolumeShaperLayout.RateLabels[e] : null,
                }).ToArray()),
                ["patterns"] = new JsonArray(VolumeShaperLayout.StepPatterns.Select(p =>
                    (JsonNode)new JsonObject { ["name"] = p.Name, ["steps"] = p.Steps }).ToArray()),
            });

        // Takes a shape name from the list that volumeshaper.shapes returns; setRate is optional
        // and, per the description, defaults to true.
        r.Register(
            new CommandInfo("volumeshaper.loadShape", "Load Shaper Shape",
                "Load a library shape into a lane (see volumeshaper.shapes). setRate (default true) also sets "
                + "the Rate the shape was drawn for.",
                [TrackIdParam, laneParam, laneKey, Param("shape", CommandParamType.String, "Shape name, e.g. Kick Duck, Pump, Gate 1/8, Gate 1/16.", true),
                    Param("setRate", CommandParamType.Boolean, "Also set Rate (sync) to the shape's division.", false)]),
            a => VolumeShaperApplyShape(s, a));

        // No lane key here: the pattern is meant for the Volume lane, which this command also
        // switches to Steps mode.
        r.Register(
            new CommandInfo("volumeshaper.loadSteps", "Load Gate Pattern",
                "Load a trance-gate pattern (see volumeshaper.shapes) and switch the Volume lane to Steps.",
                [TrackIdParam, laneParam, Param("pattern", CommandParamType.String, "Pattern name, e.g. Trance 1, Offbeat 8ths.", true)]),
            a => VolumeShaperApplySteps(s, a));

        // Steps are numbered from 1, not 0, and level and gate are optional, so one call can
        // change either value or both.
        r.Register(
            new CommandInfo("volumeshaper.setStep", "Set Gate Step",
                "Set the level and/or gate length (0…1) of step 1…32.",
                [TrackIdParam, laneParam, Param("step", CommandParamType.Integer, "Step 1…32.", true),
                    Param("level", CommandParamType.Number, "Level 0…1.", false),
                    Param("gate", CommandParamType.Number, "Gate length 0…1 of the step.", false)]),
            a => VolumeShaperSetStep(s, a));
    }

    // ─────────────────────────────────────────────────────────────────────
    // Mastering
    // ─────────────────────────────────────────────────────────────────────

    public static readonly string[] MasteringTargetNames = ["streaming", "apple", "loud", "club"];

    // ─────────────────────────────────────────────────────────────────────
    // Oscillators
    // ─────────────────────────────────────────────────────────────────────

    private static readonly IReadOnlyDictionary<string, int[]> Chords = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["major"] = [0, 4, 7], ["minor"] = [0, 3, 7], ["diminished"] = [0, 3, 6], ["augmented"] = [0, 4, 8],
        ["sus2"] = [0, 2, 7], ["sus4"] = [0, 5, 7], ["maj7"] = [0, 4, 7, 11], ["min7"] = [0, 3, 7, 10],
        ["dom7"] = [0, 4, 7, 10], ["halfDiminished7"] = [0, 3, 6, 10],
    };

    // ─────────────────────────────────────────────────────────────────────
    // Arrange presets
    // ─────────────────────────────────────────────────────────────────────

    internal static JsonObject PresetJson(ArrangePreset p) => new()
    {
        ["id"] = p.Id, ["name"] = p.Name, ["base"] = p.Base.ToString().ToLowerInvariant(),
        ["plays"] = new JsonObject(p.Plays.Select(kv => new KeyValuePair<string, JsonNode?>(
            kv.Key.ToString().ToLowerInvariant(),
            new JsonArray(kv.Value.OrderBy(r => r).Select(r => (JsonNode)TrackRoles.DisplayName(r)).ToArray())))),
    };

    // ─────────────────────────────────────────────────────────────────────
    // Auto-arrange
    // ─────────────────────────────────────────────────────────────────────

    internal static AutoArrangeOptions AutoArrangeOptionsOf(CommandArgs a)
    {
        // The per-track matrix overrides the presets: an object mapping a track id to its per-section play-matrix row.
        IReadOnlyDictionary<ulong, IReadOnlyList<bool>>? matrix = null;
        // Without a "matrix" argument the variable stays null, and AutoArrangeOptions then gets no
        // per-track override.
        if (a.Has("matrix"))
        {
            // Anything but a JSON object, an array included, is rejected, and no partial matrix is
            // kept.
            if (a.Json("matrix") is not JsonObject m)
                throw new ArgumentException("matrix must be an object { trackId: [bool…] }.");
            // Keys are parsed into ulong track ids; JsonObject already refuses duplicate property
            // names, so each id gets one row.
            var dict = new Dictionary<ulong, IReadOnlyList<bool>>();
            // Each key must parse as a ulong and each value must be an array. In a row, a null
            // element counts as false, so "42": [true, null, false] gives track 42 the row [true,
            // false, false]. A non-boolean element makes GetValue throw.
            foreach (var (key, node) in m)
                if (!ulong.TryParse(key, out ulong id) || node is not JsonArray arr)
                    throw new ArgumentException("matrix must be an object { trackId: [bool…] }.");
                else dict[id] = [.. arr.Select(n => n?.GetValue<bool>() ?? false)];
            // Only reached once every entry has parsed, so the options never carry a half-read
            // matrix.
            matrix = dict;
        }

        // When they are absent, Progressive, BuildUps, Sends and Fills are true, Variation is 0,
        // and every other optional number or id stays null.
        return new AutoArrangeOptions
        {
            StructureId = a.Has("structureId") ? a.String("structureId", null) : null,
            TargetBars = a.OptionalNumber("targetBars"),
            TargetMinutes = a.OptionalNumber("targetMinutes"),
            From = a.OptionalNumber("from"),
            To = a.OptionalNumber("to"),
            SceneId = a.Has("sceneId") ? a.Id("sceneId") : null,
            Progressive = a.Boolean("progressive", true),
            Matrix = matrix,
            Genre = a.Has("genre") ? a.String("genre", null) : null,
            BuildUps = a.Boolean("buildUps", true),
            Variation = a.OptionalNumber("variation") ?? 0d,
            Sends = a.Boolean("sends", true),
            Fills = a.Boolean("fills", true),
        };
    }

    /// <summary>
    /// Enum values are written as lower-cased names, and roles go through TrackRoles.DisplayName,
    /// the same way PresetJson and SuggestionJson write them.
    /// </summary>
    internal static JsonObject PlanJson(AutoArrangePlan plan) => new()
    {
        ["structureId"] = plan.StructureId,
        ["structureName"] = plan.StructureName,
        ["genre"] = plan.Genre.ToString().ToLowerInvariant(),
        ["preset"] = plan.Preset,
        ["sourceScene"] = plan.SourceScene,
        ["sourceFrom"] = plan.SourceFrom,
        ["sourceTo"] = plan.SourceTo,
        ["totalBeats"] = plan.TotalBeats,
        ["beatsPerBar"] = plan.BeatsPerBar,
        ["dropped"] = new JsonArray([.. plan.Dropped.Select(d => (JsonNode)new JsonObject
        {
            // Each dropped entry reports the track and its Clips value exactly as the plan holds
            // them.
            ["trackId"] = d.TrackId, ["trackName"] = d.TrackName, ["clips"] = d.Clips,
        })]),
        ["warnings"] = new JsonArray([.. plan.Warnings.Select(w => (JsonNode)w)]),
        ["sections"] = new JsonArray([.. plan.Sections.Select((x, i) => (JsonNode)new JsonObject
        {
            // Energy is matched to sections by position; when plan.Energy has fewer entries, the
            // sections past its end get 0. For example, three sections and two energies give the
            // third section an energy of 0.
            ["name"] = x.Name, ["kind"] = x.Kind.ToString().ToLowerInvariant(),
            ["start"] = x.Start, ["length"] = x.Length,
            ["energy"] = i < plan.Energy.Count ? plan.Energy[i] : 0d,
        })]),
        ["layers"] = new JsonArray([.. plan.Layers.Select(l => (JsonNode)new JsonObject
        {
            // Plays, Enter and Exit are copied element by element into arrays, in the order the
            // layer holds them.
            ["trackId"] = l.TrackId, ["trackName"] = l.TrackName,
            ["role"] = TrackRoles.DisplayName(l.Role), ["source"] = l.RoleSource.ToString().ToLowerInvariant(),
            ["plays"] = new JsonArray([.. l.Plays.Select(p => (JsonNode)p)]),
            ["enter"] = new JsonArray([.. l.Enter.Select(e => (JsonNode)e)]),
            ["exit"] = new JsonArray([.. l.Exit.Select(e => (JsonNode)e)]),
        })]),
    };

    // ─────────────────────────────────────────────────────────────────────
    // Ear
    // ─────────────────────────────────────────────────────────────────────

    internal static JsonObject HeardSummary(DawSession.AutoMixHeard h, int? score, int? cards) => new()
    {
        ["lufs"] = Math.Round(h.Lufs, 1),
        ["truePeak"] = Math.Round(h.TruePeakDb, 1),
        ["lra"] = Math.Round(h.LoudnessRange, 1),
        ["correlation"] = double.IsFinite(h.Correlation) ? Math.Round(h.Correlation, 2) : (JsonNode?)null,
        ["score"] = score,
        ["cards"] = cards,
    };

    // ─────────────────────────────────────────────────────────────────────
    // Stereo imaging + loudness heat
    // ─────────────────────────────────────────────────────────────────────

    internal static JsonObject TrackSideJson(DawSession.TrackSide t) => new()
    {
        ["trackId"] = t.TrackId,
        ["name"] = t.Name,
        ["lufs"] = t.Lufs,
        ["peak"] = t.PeakDb,
        ["crest"] = t.CrestDb,
        ["range"] = t.Range,
        ["correlation"] = t.Correlation,
        ["bands"] = new JsonArray(t.Bands.Select(v => (JsonNode)v).ToArray()),
    };

    /// <summary>A JSON number that tolerates the −∞/NaN DbAxis.Floor uses for "silence" — JSON has no Infinity, and the wire or the grid's canvas code must not choke on one.</summary>
    internal static JsonNode? Finite(double v) => double.IsFinite(v) ? JsonValue.Create(Math.Round(v, 2)) : null;

    // ─────────────────────────────────────────────────────────────────────
    // LLM-as-producer
    // ─────────────────────────────────────────────────────────────────────

    internal static JsonArray PanJson(float l, float r) => new(AlsaFen.Core.Model.Decibels.FromGain(l), AlsaFen.Core.Model.Decibels.FromGain(r));

    /// <summary>trackIds → the optional id set, rejecting a non-array.</summary>
    internal static IReadOnlyCollection<ulong>? TrackIdsOf(CommandArgs a)
    {
        // A missing "trackIds" returns null, which is not the same as an empty array; an empty
        // array gives an empty set.
        if (!a.Has("trackIds")) return null;
        // A non-array throws here. Elements are read with GetValue<ulong>, so a negative,
        // fractional or non-numeric element throws while the array is being read.
        return (a.Json("trackIds") as JsonArray ?? throw new ArgumentException("trackIds must be an array."))
            .Select(n => n!.GetValue<ulong>()).ToArray();
    }

    /// <summary>The hookless JSON shape of one suggestion — ck.track.suggestName returns it bare, and the MCP/Ask attach turns the same object into a preview's payload and its summary.</summary>
    internal static JsonObject SuggestionJson(JsonObject json, TrackNameSuggestion s)
    {
        // Writes into the object the caller passes and returns that same object, so fields the
        // caller already set remain; only these five keys are set, replacing any earlier values
        // under the same names.
        json["name"] = s.Name;
        json["color"] = s.Color;
        // The role is written as its display name and the source as its lower-cased enum name, the
        // same format PlanJson uses.
        json["role"] = TrackRoles.DisplayName(s.Role);
        json["source"] = s.Source.ToString().ToLowerInvariant();
        json["evidence"] = s.Evidence;
        return json;
    }

    /// <summary>A number rounded to two decimals, or null when it is not finite.</summary>
    internal static JsonNode? FiniteRounded(double v) => double.IsFinite(v) ? (JsonNode?)Math.Round(v, 2) : null;

    /// <summary>
    /// Turns CommandArgs into SliceShuffleOptions. The mode is matched exactly and is
    /// case-sensitive.
    /// </summary>
    internal static SliceShuffleOptions SliceOptionsOf(CommandArgs a)
    {
        // A missing mode reads as null and falls through to the last arm, so the call throws
        // "Unknown slice mode ''" rather than picking a default.
        SliceMode mode = a.String("mode", null) switch
        {
            "grid" => SliceMode.Grid,
            "transients" => SliceMode.Transients,
            "bars" => SliceMode.Bars,
            "equal" => SliceMode.Equal,
            var other => throw new ArgumentException($"Unknown slice mode '{other}'."),
        };
        // An absent "order" gives Random, but an order that is present and not recognised throws;
        // "none" is the way to keep the slices in their order.
        ShuffleOrder order = a.Has("order") ? a.String("order", null) switch
        {
            "none" => ShuffleOrder.None,
            "random" => ShuffleOrder.Random,
            "reverse" => ShuffleOrder.Reverse,
            "swapPairs" => ShuffleOrder.SwapPairs,
            "rotate" => ShuffleOrder.Rotate,
            var other => throw new ArgumentException($"Unknown order '{other}'."),
        } : ShuffleOrder.Random;
        // A default instance, used only for its defaults: GridBeats, Sensitivity, Bars, Count,
        // Amount, PitchRange and GainRange keep the record's own values when not given, while
        // AnchorEvery and the chance fields fall back to 0 here and Seed to null.
        var d = new SliceShuffleOptions();
        return new SliceShuffleOptions
        {
            Mode = mode, Order = order,
            GridBeats = a.OptionalNumber("grid") ?? d.GridBeats,
            Sensitivity = a.OptionalNumber("sensitivity") ?? d.Sensitivity,
            Bars = a.Has("bars") ? a.Integer("bars", null) : d.Bars,
            Count = a.Has("count") ? a.Integer("count", null) : d.Count,
            Amount = a.OptionalNumber("amount") ?? d.Amount,
            AnchorEvery = a.Has("anchorEvery") ? a.Integer("anchorEvery", null) : 0,
            ReverseChance = a.OptionalNumber("reverseChance") ?? 0,
            RepeatChance = a.OptionalNumber("repeatChance") ?? 0,
            DropChance = a.OptionalNumber("dropChance") ?? 0,
            PitchChance = a.OptionalNumber("pitchChance") ?? 0,
            PitchRange = a.OptionalNumber("pitchRange") ?? d.PitchRange,
            GainChance = a.OptionalNumber("gainChance") ?? 0,
            GainRange = a.OptionalNumber("gainRange") ?? d.GainRange,
            Seed = a.Has("seed") ? a.Integer("seed", null) : null,
        };
    }
}
