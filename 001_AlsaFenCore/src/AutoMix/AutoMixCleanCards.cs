using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.AutoMix;

/// <summary>
/// The cleaner cards: delay throws on the ends of the vocal's phrases, a mix that leans to one
/// side, a stem whose two sides cancel, stray spikes and peaks that stand far over a part's body.
/// Also which suggestions are safe to take without asking, and what a section lift can still
/// widen.
/// </summary>
public static class AutoMixCleanCards
{
    /// <summary>A clip whose start (<paramref name="In"/>) or end (<paramref name="Out"/>) falls on a loud sample with no fade, so it clicks.</summary>
    public sealed record ClipEdge(ulong ClipId, bool In, bool Out);

    /// <summary>The fewest phrase ends a throw card needs.</summary>
    public const int MinThrows = 2;
    /// <summary>The silence after a phrase, in seconds, the echo needs to be heard in.</summary>
    public const double ThrowGapSeconds = 1.0;
    /// <summary>How long the send stays open over a phrase's last word, in beats.</summary>
    public const double ThrowBeats = 1.0;
    /// <summary>The ramps in and out of a throw, in beats.</summary>
    public const double ThrowRampBeats = 0.125;
    /// <summary>The send level a throw opens to, in dB.</summary>
    public const double ThrowDb = -8;

    /// <summary>Right over left, in dB, from which the mix is taken to lean.</summary>
    public const double LeanDb = 1.5;
    /// <summary>Below this correlation a stem's two sides cancel: it fades away in mono.</summary>
    public const double PolarityCorrelation = -0.3;
    /// <summary>A stem's peaks this far over its average, with few hits, are stray spikes.</summary>
    public const double SpikeCrestDb = 24;
    /// <summary>How near full scale (dBFS) a stray spike's peak reaches to count.</summary>
    public const double SpikePeakDb = -1;
    /// <summary>Peaks this far over a sustained part's body want evening.</summary>
    public const double SpikyCrestDb = 18;

    /// <summary>The name of the device the spike and evening fixes add.</summary>
    public const string SpikeName = "Auto Mix Spikes";
    /// <summary>The name of the Phase Align the polarity fix adds.</summary>
    public const string PolarityName = "Auto Mix Polarity";

    /// <summary>Invariant culture keeps numbers in the text the same on every machine.</summary>
    private static string T(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Whether a suggestion can be taken without asking: its first fix changes only the tracks the
    /// finding names, adds no return or group, and removes no track, so it can be taken back
    /// on its own.
    /// </summary>
    public static bool IsSafe(AutoMixFinding finding) =>
        finding.Fixes.Count > 0 && finding.Fixes[0].Actions.Count > 0
        && finding.Fixes[0].Actions.All(a =>
            a is not (AutoMixDelaySend or AutoMixDelayThrows or AutoMixBus or AutoMixRemoveTrack or AutoMixUngroup)
            && finding.Tracks.Contains(a.TrackId));

    /// <summary>
    /// The loudest vocal, not thrown to the delay yet, whose phrases end in a gap: the ends of
    /// those phrases, in beats, are where a delay throw repeats the last word. Null with no vocal,
    /// fewer than <see cref="MinThrows"/> such ends, or a vocal that already throws.
    /// </summary>
    public static AutoMixFinding? Throws(IReadOnlyList<AutoMixStem> stems, IReadOnlyDictionary<ulong, AutoMixRole> roles,
        double frameSeconds, Func<double, double> secondsToBeat, Func<ulong, bool> throwing)
    {
        if (stems.Where(s => roles.GetValueOrDefault(s.TrackId, AutoMixRole.Other) == AutoMixRole.Vocal && !s.Features.IsSilent)
                .MaxBy(s => s.LevelLufs) is not { } vocal || throwing(vocal.TrackId) || frameSeconds <= 0)
            return null;
        var music = stems.Where(s => s.TrackId != vocal.TrackId && !s.Features.IsSilent).Select(s => s.Features).ToList();
        var phrases = AutoMixRide.Phrases(vocal.Features, music, frameSeconds);
        // A phrase's end is thrown when the next phrase starts at least the gap later (the last
        // phrase always has room after it).
        var ends = new List<double>();
        for (int i = 0; i < phrases.Count; i++)
        {
            var gap = i + 1 < phrases.Count ? phrases[i + 1].StartSeconds - phrases[i].EndSeconds : double.PositiveInfinity;
            if (gap < ThrowGapSeconds) continue;
            var beat = Math.Round(secondsToBeat(phrases[i].EndSeconds), 3);
            // Two throws closer than a throw and its ramps would run into one another.
            if (ends.Count > 0 && beat - ends[^1] < ThrowBeats + 2 * ThrowRampBeats) continue;
            ends.Add(beat);
        }
        if (ends.Count < MinThrows) return null;
        return new AutoMixFinding($"throws:{vocal.TrackId}", AutoMixFindingKind.Space, 0.15,
            T($"{vocal.Name}: {ends.Count} phrase ends with room for an echo"),
            "A delay that opens only on the last word of a phrase fills the gap after it and carries the line over, without washing the rest of the vocal.",
            [vocal.TrackId],
            [new AutoMixFix("throws",
                T($"Throw the last word of {ends.Count} phrases of {vocal.Name} to a delay ({ThrowDb:0} dB)"),
                "Send automation to the return \"Auto Mix Delay\": it opens over the last beat of each phrase and closes after; the rest of the vocal stays dry. Checked on a new render.",
                [new AutoMixDelayThrows(vocal.TrackId, ends)])]);
    }

    /// <summary>
    /// The send automation for delay throws: the send rests at <paramref name="sendDb"/>, opens to
    /// <see cref="ThrowDb"/> (or stays where it is when that is already higher) over the last
    /// beat up to each end, and closes again just after it.
    /// </summary>
    public static IReadOnlyList<AutomationPoint> ThrowPoints(IReadOnlyList<double> ends, double sendDb)
    {
        var open = Math.Max(ThrowDb, sendDb);
        var points = new List<AutomationPoint>();
        foreach (var end in ends.Order())
        {
            var from = Math.Max(0, end - ThrowBeats);
            // A throw that would start before the previous one closed is left out.
            if (points.Count > 0 && from - ThrowRampBeats <= points[^1].Beat) continue;
            if (from - ThrowRampBeats >= 0) points.Add(new AutomationPoint(from - ThrowRampBeats, sendDb));
            points.Add(new AutomationPoint(from, open));
            points.Add(new AutomationPoint(end, open));
            points.Add(new AutomationPoint(end + ThrowRampBeats, sendDb));
        }
        return points;
    }

    /// <summary>
    /// How much louder the right side of the stems is than the left, in dB (negative: the left is
    /// louder). Each stem counts with the gain of the folders it sits in; silent stems are left
    /// out. Zero when nothing sounds.
    /// </summary>
    public static double Balance(IReadOnlyList<AutoMixStem> stems)
    {
        double left = 0, right = 0;
        foreach (var s in stems.Where(s => !s.Features.IsSilent))
        {
            var gain = Math.Pow(10, s.ParentGainDb / 10);
            if (double.IsFinite(s.Audio.LeftPower)) left += s.Audio.LeftPower * gain;
            if (double.IsFinite(s.Audio.RightPower)) right += s.Audio.RightPower * gain;
        }
        return left > 1e-12 && right > 1e-12 ? 10 * Math.Log10(right / left) : 0;
    }

    /// <summary>
    /// A mix that leans to one side by <see cref="LeanDb"/> or more: the loudest stem placed on the
    /// heavy side is brought halfway back to the centre. Null when the mix is even or nothing on
    /// the heavy side is placed off centre.
    /// </summary>
    public static AutoMixFinding? Lean(IReadOnlyList<AutoMixStem> stems, Func<ulong, AutoMixPlace> placeOf)
    {
        var balance = Balance(stems);
        if (Math.Abs(balance) < LeanDb) return null;
        var side = Math.Sign(balance);
        if (stems.Where(s => !s.Features.IsSilent && Math.Sign(placeOf(s.TrackId).Azimuth) == side && Math.Abs(placeOf(s.TrackId).Azimuth) >= 1)
                .MaxBy(s => s.LevelLufs) is not { } heavy)
            return null;
        var azimuth = placeOf(heavy.TrackId).Azimuth;
        var to = Math.Round(azimuth / 2, 1);
        var sideName = side > 0 ? "right" : "left";
        return new AutoMixFinding("lean", AutoMixFindingKind.Image, Math.Min(0.5, 0.2 + (Math.Abs(balance) - LeanDb) / 10),
            T($"The mix leans to the {sideName}: {Math.Abs(balance):0.0} dB"),
            "One side carries more than the other: on headphones the mix pulls to that ear, and in mono the balance of the parts shifts.",
            [heavy.TrackId],
            [new AutoMixFix("lean",
                T($"Bring {heavy.Name} from {Math.Abs(azimuth):0}° {sideName} to {Math.Abs(to):0}°"),
                "Its place in the Mix Space, halfway back to the centre; its distance, height and width stay. Checked on a new render.",
                [new AutoMixSetPlace(heavy.TrackId, to, null, null, null)])]);
    }

    /// <summary>
    /// Stems whose two sides cancel (correlation under <see cref="PolarityCorrelation"/>): one side
    /// is turned upside down, and the part fades away in mono. Effects and atmospheres, which may
    /// be wide on purpose, are left alone, and so are stems already being aligned.
    /// </summary>
    public static IEnumerable<AutoMixFinding> Polarity(IReadOnlyList<AutoMixStem> stems,
        IReadOnlyDictionary<ulong, AutoMixRole> roles, Func<ulong, bool> aligned)
    {
        foreach (var s in stems)
        {
            if (s.Features.IsSilent || !double.IsFinite(s.Audio.Correlation) || s.Audio.Correlation >= PolarityCorrelation
                || roles.GetValueOrDefault(s.TrackId, AutoMixRole.Other) is AutoMixRole.FX or AutoMixRole.Atmos
                || aligned(s.TrackId)) continue;
            yield return new AutoMixFinding($"polarity:{s.TrackId}", AutoMixFindingKind.Image,
                Math.Min(0.6, 0.3 - s.Audio.Correlation / 4),
                T($"{s.Name}: its two sides cancel (correlation {s.Audio.Correlation:0.00})"),
                "One side is upside down against the other: wide on headphones, but in mono and on a club system the part all but disappears.",
                [s.TrackId],
                [new AutoMixFix("polarity",
                    T($"Turn the right side of {s.Name} over (Phase Align)"),
                    "A Phase Align in front of its Mix Space that turns only the right side: the two sides add up again; checked on a new render.",
                    [new AutoMixAddDevice(s.TrackId, "phasealign", PolarityName, new Dictionary<string, double>
                    {
                        ["invert_l"] = 0,
                        ["invert_r"] = 1,
                        ["delay"] = 0,
                    })])]);
        }
    }

    /// <summary>
    /// A stray spike: a stem whose peak reaches to <see cref="SpikePeakDb"/> of full scale and
    /// stands <see cref="SpikeCrestDb"/> or more over its average, with few hits — a click or a pop
    /// rather than the part. A fast compressor just under the peak catches it. Null otherwise.
    /// </summary>
    public static AutoMixFinding? Spiky(AutoMixStem stem)
    {
        var f = stem.Features;
        if (f.IsSilent || !double.IsFinite(f.PeakDb) || f.PeakDb < SpikePeakDb || f.CrestDb < SpikeCrestDb
            || f.OnsetsPerSecond >= 1) return null;
        var threshold = Math.Round(Math.Clamp(f.PeakDb - stem.FaderDb - 6, -60, 0), 1);
        return new AutoMixFinding($"spike:{stem.TrackId}", AutoMixFindingKind.Edit,
            Math.Min(0.5, 0.25 + (f.CrestDb - SpikeCrestDb) / 20),
            T($"{stem.Name}: a stray spike {f.CrestDb:0.0} dB over the rest reaches {f.PeakDb:0.0} dBFS"),
            "A single peak far over the part — a click, a pop, a slip — takes the headroom the whole mix needs and sounds as a tick.",
            [stem.TrackId],
            [new AutoMixFix("spike",
                T($"Catch the spike on {stem.Name}: compressor from {threshold:0.0} dB, 20:1"),
                "A very fast compressor just under the spike: only the spike comes down, the part stays as it is. Checked on a new render.",
                [new AutoMixAddDevice(stem.TrackId, "compressor", SpikeName, new Dictionary<string, double>
                {
                    ["threshold"] = threshold,
                    ["ratio"] = 20,
                    ["attack"] = 0.1,
                    ["release"] = 50,
                })])]);
    }

    /// <summary>
    /// Sustained parts (bass, vocal, lead, music, pad) whose peaks stand
    /// <see cref="SpikyCrestDb"/> or more over their body: the loud notes jump out and the quiet
    /// ones drop under the mix. A gentle compressor evens them. Drums, whose peaks are the point,
    /// and stems whose level the plan is already setting are left alone, as are the stray spikes
    /// <see cref="Spiky(AutoMixStem)"/> reports.
    /// </summary>
    public static IEnumerable<AutoMixFinding> Spiky(IReadOnlyList<AutoMixStem> stems,
        IReadOnlyDictionary<ulong, AutoMixRole> roles, Func<ulong, bool> levelled)
    {
        foreach (var s in stems)
        {
            var f = s.Features;
            if (f.IsSilent || !double.IsFinite(f.CrestDb) || f.CrestDb < SpikyCrestDb || Spiky(s) is not null
                || !roles.TryGetValue(s.TrackId, out var role)
                || role is not (AutoMixRole.Bass or AutoMixRole.Vocal or AutoMixRole.Lead or AutoMixRole.Music or AutoMixRole.Pad)
                || levelled(s.TrackId)) continue;
            var over = f.CrestDb - SpikyCrestDb;
            var threshold = Math.Round(Math.Clamp(f.ActiveRmsDb - s.FaderDb + 3, -60, 0), 1);
            var ratio = Math.Round(Math.Clamp(2 + over / 3, 2, 4), 1);
            yield return new AutoMixFinding($"spiky:{s.TrackId}", AutoMixFindingKind.Balance,
                Math.Min(0.45, 0.2 + over / 20),
                T($"{s.Name}: its peaks stand {f.CrestDb:0.0} dB over its body"),
                "Its loud notes jump out and its quiet ones drop under the mix; no fader setting suits both.",
                [s.TrackId],
                [new AutoMixFix("even",
                    T($"Even {s.Name}: compressor from {threshold:0.0} dB, {ratio:0.#}:1"),
                    "A gentle compressor in front of its Mix Space, a little over its body: the peaks come in, the part keeps its life. Checked on a new render.",
                    [new AutoMixAddDevice(s.TrackId, "compressor", SpikeName, new Dictionary<string, double>
                    {
                        ["threshold"] = threshold,
                        ["ratio"] = ratio,
                        ["attack"] = 10,
                        ["release"] = 120,
                    })])]);
        }
    }

    /// <summary>
    /// How wide a stem plays before a lift, on the scale the lift measures a section's width in:
    /// one minus its correlation, from 0 (mono) to 2 (its sides opposed). Null for a stem not
    /// heard, silent, or with no reading.
    /// </summary>
    public static double? PreLift(IReadOnlyList<AutoMixStem> stems, ulong trackId) =>
        stems.FirstOrDefault(s => s.TrackId == trackId) is { } s && !s.Features.IsSilent && double.IsFinite(s.Audio.Correlation)
            ? Math.Clamp(1 - s.Audio.Correlation, 0, 2)
            : null;
}
