using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Engine;
using AlsaFen.Core.Mastering;
using AlsaFen.Core.Model;
using AlsaFen.Core.Modular;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>
    /// Sparse {threshold, minSilence, minSound, preRoll, postRoll, fade, closeGaps}
    /// maps onto the defaults in one place, so an omitted field always means
    /// the default.
    /// </summary>
    internal static StripSilenceOptions StripOptions(CommandArgs a)
    {
        // A fresh instance supplies the defaults, so each omitted field takes its value from
        // StripSilenceOptions itself and no default is written out twice.
        var defaults = new StripSilenceOptions();
        return new StripSilenceOptions
        {
            ThresholdDb = a.OptionalNumber("threshold") ?? defaults.ThresholdDb,
            MinSilenceMs = a.OptionalNumber("minSilence") ?? defaults.MinSilenceMs,
            MinSoundMs = a.OptionalNumber("minSound") ?? defaults.MinSoundMs,
            PreRollMs = a.OptionalNumber("preRoll") ?? defaults.PreRollMs,
            PostRollMs = a.OptionalNumber("postRoll") ?? defaults.PostRollMs,
            FadeMs = a.OptionalNumber("fade") ?? defaults.FadeMs,
            CloseGaps = a.OptionalBoolean("closeGaps") ?? defaults.CloseGaps,
        };
    }

    // A fraction as a percent; absent stays null.
    internal static JsonNode? R1(double? v) => v is double x ? Math.Round(x * 100, 1) : null;

    /// <summary>Decibel values rounded to one place; absent stays null.</summary>
    internal static JsonNode? RoundedDb(double[]? db)
        => db is null ? null : new JsonArray(db.Select(v => (JsonNode)Math.Round(v, 1)).ToArray());

    /// <summary>A groove as a response object.</summary>
    internal static JsonObject GrooveOut(GrooveModel g) => new()
    {
        ["id"] = g.Id,
        ["name"] = g.Name,
        ["base"] = g.Base,
        ["steps"] = g.Steps,
        ["quantize"] = g.Quantize,
        ["timing"] = g.TimingAmount,
        ["random"] = g.RandomAmount,
        ["velocity"] = g.VelocityAmount,
        ["offsets"] = new JsonArray(g.Timing.Select(t => (JsonNode)t).ToArray()),
        ["accents"] = new JsonArray(g.Accent.Select(a => (JsonNode)a).ToArray()),
    };

    // Rounded to three places; non-finite values become null.
    internal static JsonNode? R3(double v) => double.IsFinite(v) ? JsonValue.Create(Math.Round(v, 3)) : null;

    /// <summary>
    /// This rounds to two places; like R3, a NaN or infinite reading becomes null rather than a
    /// number JSON cannot hold.
    /// </summary>
    internal static JsonNode? R2(double v) => double.IsFinite(v) ? Math.Round(v, 2) : null;

    /// <summary>
    /// The meters of one track as a response object, read from a flat list
    /// starting at <paramref name="first"/>.
    /// </summary>
    internal static JsonObject MetersTrack(
        IReadOnlyList<double> o, int first) => new()
        {
            ["momentary"] = R2(o[first]), ["shortTerm"] = R2(o[first + 1]),
            ["integrated"] = R2(o[first + 2]), ["range"] = R2(o[first + 3]),
            ["truePeak"] = R2(o[first + 4]), ["maxMomentary"] = R2(o[first + 10]),
            ["maxShortTerm"] = R2(o[first + 11]), ["correlation"] = R2(o[first + 7]),
            ["width"] = R2(o[first + 8]), ["balance"] = R2(o[first + 9]),
        };

    /// <summary>What the analyzer measures, and nothing more.</summary>
    internal static JsonObject Analysis(MixAnalysis m) => new()
    {
        ["lufs"] = Math.Round(m.IntegratedLufs, 1),
        ["truePeak"] = Math.Round(m.TruePeakDb, 1),
        ["lra"] = Math.Round(m.LoudnessRange, 1),
    };

    /// <summary>
    /// The {trackId, deviceId} pair under its parameter-tool names.
    /// </summary>
    internal static (ulong TrackId, ulong DeviceId) DeviceRefOf(CommandArgs a)
        => (a.Id("trackId"), a.Id("deviceId"));

    /// <summary>
    /// Which channel a capture target names. One place the vocabulary exists,
    /// so the JSON and the C# enum read the same words.
    /// </summary>
    internal static MatchCaptureTarget CaptureTargetOf(CommandArgs a) => a.String("target", null) switch
    {
        "reference" => MatchCaptureTarget.Reference,
        "input" => MatchCaptureTarget.Input,
        "both" => MatchCaptureTarget.Both,
        _ => throw new ArgumentException("target must be reference, input or both."),
    };

    /// <summary>
    /// The capture payload: whether a spectrum was captured, and if so its
    /// length and label.
    /// </summary>
    internal static JsonObject Captured(MatchSpectrum? s) => s is null
        ? new JsonObject { ["captured"] = false }
        : new JsonObject
        {
            ["captured"] = true,
            ["seconds"] = s.Seconds,
            ["label"] = s.Label,
        };

    /// <summary>
    /// A float array as a JSON array, rounded so the payload stays readable.
    /// </summary>
    internal static JsonArray Sent(float[]? v)
        => new JsonArray((v ?? Array.Empty<float>())
            .Select(x => (JsonNode)JsonValue.Create(Math.Round(x, 2))!).ToArray());

    /// <summary>
    /// A placement in the mix space, rounded so a tool result stays readable.
    /// </summary>
    internal static JsonObject SpaceOut(DawSession s, MixSpacePlacement p) => new()
    {
        ["trackId"] = p.TrackId,
        ["deviceId"] = p.DeviceId is { } d ? (JsonValue?)JsonValue.Create(d) : null,
        ["azimuth"] = Math.Round(p.Azimuth, 3),
        ["distance"] = Math.Round(p.Distance, 3),
        ["height"] = Math.Round(p.Height, 3),
        ["width"] = Math.Round(p.Width, 3),
        ["plane"] = MixSpaceLayout.PlaneOf(p.Distance) + 1,
        ["name"] = s.Project.FindTrack(p.TrackId)?.Name,
    };

    /// <summary>Mix space keyframes as a response array.</summary>
    internal static JsonArray SpaceKeysOut(IReadOnlyList<MixSpaceKeyframe> keys)
        => new(keys.Select(k => (JsonNode)new JsonObject
        {
            // Beats keep four places while the spatial values keep three. A keyframe that omits a
            // coordinate is sent as 0, and one with no ease is sent as "linear", so every key in
            // the response carries all six fields.
            ["beat"] = Math.Round(k.Beat, 4),
            ["azimuth"] = Math.Round(k.Azimuth ?? 0, 3),
            ["distance"] = Math.Round(k.Distance ?? 0, 3),
            ["height"] = Math.Round(k.Height ?? 0, 3),
            ["width"] = Math.Round(k.Width ?? 0, 3),
            ["ease"] = k.Ease ?? "linear",
        }).ToArray());

    /// <summary>The meters' selection: sparse {"trackIds"}; absent = the mix.</summary>
    internal static List<ulong>? TrackIds(CommandArgs a)
    {
        // An absent "trackIds" means the whole mix and yields null. A present key that IntegerList
        // reads as null also yields null, so both cases select the mix.
        if (!a.Has("trackIds")) return null; // absent = the mix
        var ids = a.IntegerList("trackIds");
        return ids is null ? null : ids.Select(i => (ulong)i).ToList();
    }

    /// <summary>
    /// A JSON value read as a number; null when it is not one.
    /// </summary>
    internal static double? Number(JsonNode? n) =>
        (n as JsonValue)?.ToJsonString() is { } s && double.TryParse(
            s, NumberStyles.Float,
            CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>
    /// The distinct module ids given in "moduleIds".
    /// </summary>
    internal static int[] PluginMatches(CommandArgs a)
        => a.Json("moduleIds") is JsonArray ids
            ? ids.Select(n => n!.GetValue<int>()).Distinct().ToArray()
            : throw new ArgumentException("moduleIds must be an array.");

    /// <summary>
    /// The approximate and skipped maps are copied key by key into JSON objects, so they serialize
    /// as objects keyed by name rather than as arrays of pairs.
    /// </summary>
    internal static JsonObject NordModularResult(NordModularReport report) => new()
    {
        ["converted"] = report.Converted,
        ["modules"] = report.Modules,
        ["created"] = report.Created,
        ["approximate"] = new JsonObject(report.Approximate.Select(
            x => KeyValuePair.Create<string, JsonNode?>(x.Key, x.Value))),
        ["skipped"] = new JsonObject(report.Skipped.Select(
            x => KeyValuePair.Create<string, JsonNode?>(x.Key, x.Value))),
        ["summary"] = report.Summary,
    };

    /// <summary>
    /// One entry of a "cells" array: an integer pitch and step pair.
    /// </summary>
    internal static (int Pitch, int Steps) GrooveCell(JsonNode? n)
        => n is JsonArray { Count: 2 } a &&
            a[0] is JsonValue p && p.TryGetValue<int>(out var pitch) &&
            a[1] is JsonValue s && s.TryGetValue<int>(out var steps)
                ? (pitch, steps)
                : throw new ArgumentException("Cells must contain integer pitch and step pairs.");

    /// <summary>
    /// Each cell must be a three-element array of integer pitch, integer steps and a velocity. The
    /// velocity is tried as a double first, then as an int widened to double, so both 1 and 0.8 are
    /// accepted; anything else, including a non-array or a wrong length, throws.
    /// </summary>
    internal static (int Pitch, int Steps, double Velocity) GrooveMask(JsonNode? n)
        => n is JsonArray { Count: 3 } a &&
            a[0] is JsonValue p && p.TryGetValue<int>(out var pitch) &&
            a[1] is JsonValue s && s.TryGetValue<int>(out var steps) &&
            a[2] is JsonValue v && (v.TryGetValue<double>(out var vel) ||
                v.TryGetValue<int>(out var iv) && (vel = iv) == iv)
                ? (pitch, steps, vel)
                : throw new ArgumentException("Cells must contain integer pitch and step and a number.");

    /// <summary>
    /// One enum value by its name, case-insensitive; undefined values are
    /// rejected.
    /// </summary>
    internal static T Enumeration<T>(JsonNode? v, string what) where T : struct, Enum
        => Enum.TryParse<T>(v!.GetValue<string>(), true, out var parsed) && Enum.IsDefined(parsed)
            ? parsed : throw new ArgumentException($"Unknown {what} \"{v}\".");

    /// <summary>A JSON number, or an error naming what was given instead.</summary>
    internal static double NumberCell(JsonNode? v)
        => v is JsonValue n && n.GetValueKind() == System.Text.Json.JsonValueKind.Number &&
           double.TryParse(n.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? d : throw new ArgumentException($"Expected a number, got {v?.ToJsonString() ?? "null"}.");

    /// <summary>Track ids are whole non-negative numbers.</summary>
    internal static ulong TrackIdOf(JsonNode? v)
    {
        // NumberCell already rejects strings, booleans and null, so only a JSON number reaches the
        // range and whole-number checks. For example, 3 passes, while 3.5 and -1 are rejected as
        // track ids.
        var n = NumberCell(v);
        return n >= 0 && n <= ulong.MaxValue && n == Math.Floor(n)
            ? (ulong)n : throw new ArgumentException("Expected a track id.");
    }

    /// <summary>
    /// A JSON array of track ids as a track list; absent (null) when none was
    /// given.
    /// </summary>
    internal static ImmutableList<ulong>? TrackList(JsonNode? v)
        => v is null ? null : v is JsonArray a
            ? a.Select(TrackIdOf).ToImmutableList()
            : throw new ArgumentException("Track lists must be arrays of track ids.");

    /// <summary>
    /// This reads the same two ids as DeviceRefOf under the same argument names.
    /// </summary>
    internal static (ulong TrackId, ulong DeviceId) AutomationDeviceOf(CommandArgs a) =>
        (a.Id("trackId"), a.Id("deviceId"));

    /// <summary>
    /// A missing target and an unparsable one both end in the same error here.
    /// </summary>
    internal static AutomationTarget TargetOf(CommandArgs a) =>
        AutomationTarget.TryParse(a.String("target", null))
            ?? throw new ArgumentException("Invalid automation target.");

    /// <summary>
    /// Automation values are rounded to three places and decibels to four; a non-finite input
    /// becomes null in both.
    /// </summary>
    internal static JsonNode? AutomationValue(double v) =>
        double.IsFinite(v) ? JsonValue.Create(Math.Round(v, 3)) : null;

    internal static JsonNode? Decibels(double v) =>
        double.IsFinite(v) ? JsonValue.Create(Math.Round(v, 4)) : null;

    /// <summary>
    /// This holds one track's meter accumulation: the peak, channel and cross sums, the true peak,
    /// the frame count, optional band levels, and a count of reads.
    /// </summary>
    private sealed class MeterTrack
    {
        /// <summary>
        /// Id and Name are fixed at construction, while the remaining fields are left open to be
        /// written as readings accumulate.
        /// </summary>
        public MeterTrack(ulong id, string name)
        {
            Id = id;
            Name = name;
        }

        public ulong Id { get; }
        public string Name { get; }
        public double Peak, Left, Right, Cross;
        public double TruePeak;
        public long Frames;
        public double[]? Bands;
        public int Reads;
    }

    /// <summary>
    /// A song structure as a response object.
    /// </summary>
    internal static JsonObject StructureOut(SongStructure t) => new()
    {
        ["id"] = t.Id,
        ["name"] = t.Name,
        ["genre"] = t.Genre,
        ["tempo"] = t.Tempo,
        ["factory"] = t.IsFactory,
        ["bars"] = t.TotalBars,
        ["parts"] = new JsonArray(t.Parts.Select(p => (JsonNode)new JsonObject
        {
            // Only name and bar count are sent for each part; the total comes from TotalBars
            // rather than being summed here.
            ["name"] = p.Name,
            ["bars"] = p.Bars,
        }).ToArray()),
    };

    /// <summary>
    /// Shaper points as [x, y, curve] arrays.
    /// </summary>
    internal static JsonArray CurveOut(IReadOnlyList<ShaperPoint> points)
    {
        // Each point becomes a three-element [x, y, curve] array, in the same order as the input
        // list.
        var a = new JsonArray();
        foreach (JsonNode? p in points.Select(p => (JsonNode)new JsonArray(p.X, p.Y, p.Curve)))
            a.Add(p);
        return a;
    }
}
