using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>Whether a value is finite and lies within <paramref name="min"/>..<paramref name="max"/>.</summary>
    internal static bool InRange(double v, double min, double max) => double.IsFinite(v) && v >= min && v <= max;

    /// <summary>The role id a track is grouped by.</summary>
    private string GroupRoleId(TrackModel t) => AutoMixRoles.Id(MixSpaceRoleOf(t.Id)!.Value);

    /// <summary>
    /// A group's places are listed left to right by azimuth, so the order does not depend on track
    /// order.
    /// </summary>
    private List<MixSpaceScenePlace> GroupPlaces(IGrouping<string, TrackModel> g) => g.Select(t => MixSpacePlacementOf(t.Id)).OrderBy(p => p.Azimuth).Select(p => new MixSpaceScenePlace(p.Azimuth, p.Distance, p.Height, p.Width)).ToList();
    private string SortRoleId(TrackModel t) => AutoMixRoles.Id(MixSpaceRoleOf(t.Id)!.Value);
    /// <summary>
    /// A track with no mix space device is sorted as if it sat at center.
    /// </summary>
    private double AzimuthOrZero(TrackModel t) => MixSpaceDevice(t.Id) is null ? 0 : MixSpacePlacementOf(t.Id).Azimuth;

    /// <summary>Formats a number trimmed to two decimals.</summary>
    internal static string TrimDecimals(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Names a bus by its own name rather than its numeric id. Id 0 is Master; the largest id is nowhere.</summary>
    internal static string BusName(Project p, ulong id) => id == 0 ? "Master" : id == ulong.MaxValue ? "nowhere" : p.FindTrack(id)?.Name ?? $"#{id}";

    /// <summary>One track's side of a listening comparison, read from its stem, or null when the analysis has no stem for it.</summary>
    private static TrackSide StemSide(ulong id, AutoMixAnalysis analysis)
    {
        // The first stem with a matching track id is used. If no stem matches, the side is null.
        var s = analysis.Listening.Stems.FirstOrDefault(x => x.TrackId == id);
        // Values are rounded for display and comparison: levels to 0.1 dB, correlation to two
        // places, band shares to four.
        return s is null ? null : new TrackSide(id, s.Name, Math.Round(s.LevelLufs, 1), Math.Round(s.Features.PeakDb, 1), Math.Round(s.Features.CrestDb, 1), Math.Round(s.Audio.LoudnessRange, 1), Math.Round(s.Audio.Correlation, 2), s.Features.BandShares.Select(v => Math.Round(v, 4)).ToArray());
    }

    /// <summary>How many tracks have an enabled clip sounding between the two positions.</summary>
    private int ActiveTrackCount(double from, double to) => Project.Tracks.Count(t => t.Clips.Any(c => c.Enabled && c.Start < to && c.End > from));

    /// <summary>The finding id when a fresh analysis holds that finding with at least one fix, else null.</summary>
    private static string FixableFindingId(string id, AutoMixAnalysis analysis) => analysis is { Stale: false } && analysis.Findings.Any(f => f.Id == id && f.Fixes.Count > 0) ? id : null;

    /// <summary>A placement scaled in azimuth and distance, rounded, and clamped to the front half and the distance range.</summary>
    internal static MixSpaceScenePlace ScaledPlace(MixSpacePlacement p, double az, double dist) => new(Math.Clamp(Math.Round(p.Azimuth * az, 1), -90.0, JumpDegrees), Math.Clamp(Math.Round(p.Distance * dist, 3), 0.5, 40.0), p.Height, p.Width);

    /// <summary>
    /// Pairs a finding with its problem spot, which stays null when the finding has none.
    /// </summary>
    private (AutoMixFinding F, (double m, double s)? S) WithProblemSpot(AutoMixFinding f) => (f, AutoMixProblemSpot(f.Id));

    /// <summary>Bypasses one automatic-mix device, leaving any other device, or one already bypassed, as it is.</summary>
    internal static DeviceModel BypassAutoMixDevice(DeviceModel d) => !IsAutoMixDevice(d) || d.Bypass ? d : d with { Bypass = true };

    /// <summary>Quiets one track by the spotlight trim in decibels: its volume and every point of an enabled volume lane —
    /// but a point already at the floor stays at the floor.</summary>
    internal static TrackModel Quieted(TrackModel t)
    {
        // Only an enabled volume lane is shifted along with the volume. A disabled or missing lane
        // leaves the points untouched.
        var lane = t.FindLane(AutomationTarget.Volume);
        // The track volume moves by the spotlight trim and is clamped to the decibel range,
        // whether or not a lane exists.
        var dbv = t with { VolumeDb = Decibels.Clamp(t.VolumeDb + SpotlightDb) };
        return lane is not { Enabled: true } ? dbv
            : dbv with { Automation = t.Automation.Replace(lane, lane with { Points = [.. lane.Points.Select(p => p.Value <= -70.0 ? p : p with { Value = Decibels.Clamp(p.Value + SpotlightDb) })] }) };
    }

    /// <summary>A finite number read from a JSON value, else the fallback.</summary>
    internal static double ReadNumber(JsonNode n, double fallback) => n is not JsonValue v || !double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) || !double.IsFinite(x) ? fallback : x;

    /// <summary>Which frequency frames hold sound, over the length all band rows share: a frame is active when its summed band power is above
    /// silence and within 30 dB of the loudest frame.</summary>
    internal static bool[] ActiveFrames(StemFeatures f)
    {
        // Rows may differ in length, so only the frames every row has are used. With no rows the
        // span is 0.
        var span = f.BandFrames.Length == 0 ? 0 : f.BandFrames.Min(b => b.Length);
        // Band readings are in decibels, so each is turned into linear power before summing. A
        // band at -10 dB adds 0.1 and one at 0 dB adds 1.0.
        var power = Enumerable.Range(0, span).Select(i => f.BandFrames.Sum(b => Math.Pow(10, b[i] / 10.0))).ToArray();
        var loudest = power.DefaultIfEmpty(0).Max();
        // A frame counts only above a near-silent floor and within 30 dB of the loudest, because a
        // 30 dB drop is a power factor of 1000. With the loudest frame at power 1.0, a frame needs
        // at least 0.001. With no frames, the loudest is 0 and the result is empty.
        return power.Select(p => p > 1e-9 && p >= loudest / 1000).ToArray();
    }

    /// <summary>Drops the parts the lock forbids from one proposal.</summary>
    private AutoMixMove WithoutLockedParts(AutoMixMove m) => m with { Fader = IsPartLocked(m.TrackId, MixLockPart.Fader) ? null : m.Fader, VolumeLaneOffset = IsPartLocked(m.TrackId, MixLockPart.Fader) ? null : m.VolumeLaneOffset, Place = IsPartLocked(m.TrackId, MixLockPart.Place) ? null : m.Place };
    /// <summary>
    /// A fix is usable only if none of its actions touches a locked part of its track. A single
    /// locked action drops the whole fix.
    /// </summary>
    private bool IsFixUnlocked(AutoMixFix x) => !x.Actions.Any(a => IsPartLocked(a.TrackId, PartOf(a)));

    /// <summary>Where a distance sits between the near and far bounds, 0..1, on a logarithmic scale.</summary>
    internal static double DepthFraction(double d) => Math.Log(Math.Clamp(d, 0.5, 40.0) / 0.5) / Math.Log(80.0);

    /// <summary>A level as "−3.5 dB", with the floor written out as negative infinity.</summary>
    internal static string FormatDb(double v) => v <= -70.0 ? "−inf dB" : Inv($"{v:+0.0;−0.0;0.0} dB");

    /// <summary>A -1..1 pan as a bearing from center — "C" at the middle, then "12 L" or "37 R" either side.</summary>
    internal static string FormatPan(double v) => Math.Abs(v) < 0.005 ? "C" : Inv($"{Math.Abs(v) * 100.0:0} {(v < 0 ? "L" : "R")}");

    /// <summary>The device chain as one line, each device by its name (else its type), or "none".</summary>
    internal static string ChainText(IEnumerable<DeviceModel> devices) => devices.Any() ? string.Join(", ", devices.Select(d => d.Name ?? d.Type)) : "none";

    /// <summary>The summed energy of readings in decibels, skipping any that are not finite.</summary>
    internal static double Energy(double[] b) => b.Where(double.IsFinite).Select(v => Math.Pow(10, v / 10)).DefaultIfEmpty().Sum();

    /// <summary>A track's id with the role the mix space places it by.</summary>
    private (ulong Track, AutoMixRole? Role) PlacementKey(TrackModel t) => (t.Id, MixSpaceRoleOf(t.Id));

    /// <summary>Whether a lane is one value everywhere, and which.</summary>
    internal static bool IsConstant(AutomationLane? lane, out double value) { value = lane is { Points.Count: > 0 } ? lane.Points[0].Value : 0; var first = value; return lane is { Points.Count: > 0 } && lane.Points.All(p => Math.Abs(p.Value - first) < TransitionBeatTolerance); }

    /// <summary>
    /// The direct gain comes from the placement's slant alone.
    /// </summary>
    private static double DirectGain(Place x) => MixSpaceLayout.DirectGainDb(x.Slant);
    /// <summary>
    /// Azimuth is expressed as a fraction of JumpDegrees, clamped so a placement beyond it still
    /// reads as full left or full right.
    /// </summary>
    private static double PanOf(Place x) => Math.Clamp(x.Azimuth / JumpDegrees, -1, 1);

    /// <summary>How far one actual point sits off the straight line between its neighbors, scaled so a shared unit compares them: degrees of azimuth,
    /// a factor in distance, and height/width fractions.</summary>
    private static double Deviation(Place p, Place a, Place b)
    {
        // When the neighbors share a beat, the fraction falls back to 0, so the expected point is
        // the first neighbor and there is no division by zero.
        var e = Lerp(a, b, b.Beat > a.Beat ? (p.Beat - a.Beat) / (b.Beat - a.Beat) : 0, true);
        // Each axis is divided by the size of one tolerance step, and the largest result is taken.
        // Distance is compared as a log ratio, so about 3% off counts as one unit: 10.3 against an
        // expected 10 gives log(1.03)/log(1.03) = 1. Height counts 0.05 and width 0.03 per unit.
        return new[] { Math.Abs(p.Azimuth - e.Azimuth) / MaxStrength, Math.Abs(Math.Log(p.Distance / e.Distance)) / Math.Log(1.03), Math.Abs(p.Height - e.Height) / 0.05, Math.Abs(p.Width - e.Width) / 0.03 }.Max();
    }

    /// <summary>A smooth keyframe at the beat holding the track's placement there, with the given width if any.</summary>
    private MixSpaceKeyframe KeyframeAt(double beat, double? w, ulong trackId) { var x = MixSpacePlacementAt(trackId, beat); return new(beat, x.Azimuth, x.Distance, x.Height, w ?? x.Width, "smooth"); }

    /// <summary>A frozen track's chain — the track itself, then its source, then its source's source and so down.</summary>
    internal static IEnumerable<TrackModel> FrozenChain(TrackModel track)
    {
        yield return track;
        if (track.Frozen is not { } f)
        {
            yield break;
        }

        // Recursion follows each frozen source in turn and ends at the first track that is not
        // frozen.
        foreach (var v in FrozenChain(f.Source))
        {
            yield return v;
        }
    }

    /// <summary>An audio clip whose pitch envelope has points but is switched off, with it switched back on; any other clip as it is.</summary>
    internal static ClipModel WithPitchEnvelope(ClipModel c)
    {
        // An enabled envelope, or one with no points, is left as it is, so switching on never
        // yields an empty active envelope.
        if (c is not AudioClipModel a || a.PitchEnvelopeEnabled || a.PitchEnvelope.Count == 0)
        {
            return c;
        }

        return a with { PitchEnvelopeEnabled = true };
    }

    /// <summary>Trims the text and cuts it to the budget of <see cref="ExplainMaxDevices"/> characters less the suffix, then adds the suffix.</summary>
    internal static string Truncate(string text, string suffix = "")
    {
        // The suffix's length comes out of the budget, so the result with its suffix stays within
        // the limit. If the limit were 20 and the suffix were 3 characters, the text is cut to 17.
        var budget = ExplainMaxDevices - suffix.Length;
        text = text.Trim();
        // Math.Max keeps the slice from going negative when the suffix is longer than the budget,
        // leaving just the suffix. The text is trimmed at the end again after cutting so no space
        // is left before the suffix.
        return (text.Length <= budget ? text : text[..Math.Max(0, budget)].TrimEnd()) + suffix;
    }

    /// <summary>One annotation's edit, every field optional: only the ones set change, and the <c>Clear*</c> flags take the note's time,
    /// track or device back off.</summary>
    public sealed record AnnotationEdit
    {
        /// <summary>The note's text once edited; left null, the text stays as it is.</summary>
        public string Text { get; init; }
        /// <summary>The kind once edited; left null the note's kind stays what it was.</summary>
        public AnnotationLabel? Label { get; init; }
        /// <summary>The state once edited; left null the note keeps whatever state it was in.</summary>
        public AnnotationStatus? Status { get; init; }
        /// <summary>The seconds the noted span begins at once edited; left null the start is untouched.</summary>
        public double? Start { get; init; }
        /// <summary>The span's length in seconds once edited; left null the length is untouched.</summary>
        public double? Length { get; init; }
        /// <summary>The <c>id</c> of the track a note now names; left null the track reference is not changed by it.</summary>
        public ulong? TrackId { get; init; }
        /// <summary>The <c>id</c> of the device a note now names; left null the device reference is not changed by it.</summary>
        public ulong? DeviceId { get; init; }
        /// <summary>True to drop the noted span, leaving a note with no time.</summary>
        public bool ClearTime { get; init; }
        /// <summary>True to take the note's track back off.</summary>
        public bool ClearTrack { get; init; }
        /// <summary>True to take the note's device back off.</summary>
        public bool ClearDevice { get; init; }
    }

    /// <summary>A stretch of time in which another track collides with this one in one frequency band.</summary>
    public sealed partial record MixSpaceMaskingStretch(ulong Other, string OtherName, int Band, double Start, double End);
}
