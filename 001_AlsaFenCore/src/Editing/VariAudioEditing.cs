using System.Collections.Immutable;
using System.Linq;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Editing;

// VariAudio pitch editing: split/merge of segments, pitch measurement, resizing and
// transposition. Kept pure (data in/out) so it's testable without the analysed media.
public static class VariAudioEditing
{
    public const double MinLengthSeconds = 0.03;        // shortest a resulting slice may be

    /// <summary>
    /// Hop length in beats, floored at 1e-4 seconds so a zero or negative hop never divides by
    /// zero. At 120 BPM a 0.01 s hop is 0.02 beats.
    /// </summary>
    static double HopBeats(VariAudioSegment s, double tempo) =>
        Math.Max(1e-4, s.MicroPitchHopSeconds) * tempo / 60.0;

    // Representative (steady) pitch of a micro-pitch track = its median, ignoring the
    // first/last two frames of longer tracks (where detection is least reliable at the segment edges).
    public static double MedianPitch(IReadOnlyList<double> micro, double fallback)
    {
        if (micro.Count == 0) return fallback;
        // Edge frames are dropped only when at least 12 remain, so short tracks keep every frame.
        // For an even count the upper of the two middle values is taken.
        int trim = micro.Count >= 12 ? 2 : 0;
        var core = micro.Skip(trim).Take(micro.Count - 2 * trim).OrderBy(x => x).ToList();
        return core[core.Count / 2];
    }

    public static (VariAudioSegment A, VariAudioSegment B)? Split(VariAudioSegment seg, double beat, int newId, double tempo)
    {
        // The minimum slice length converted to beats: at 120 BPM, 0.03 s is 0.06 beats. A split
        // point within that distance of either edge yields null.
        double min = MinLengthSeconds * tempo / 60.0;
        if (beat <= seg.StartBeat + min || beat >= seg.EndBeat - min) return null;
        var aConfig = seg with { LengthBeats = beat - seg.StartBeat };
        var bConfig = seg with { Id = newId, StartBeat = beat, LengthBeats = seg.EndBeat - beat };
        if (seg.MicroPitch is { Count: > 1 } micro)
        {
            // The frame index is clamped to 1..Count-1, so both halves always get at least one
            // frame even when hop rounding would put the cut outside the track.
            int split = Math.Clamp((int)Math.Round((beat - seg.StartBeat) / HopBeats(seg, tempo)), 1, micro.Count - 1);
            var a = micro.Take(split).ToImmutableList();
            var b = micro.Skip(split).ToImmutableList();
            aConfig = aConfig with { MicroPitch = a, DetectedPitch = MedianPitch(a, seg.DetectedPitch) };
            bConfig = bConfig with { MicroPitch = b, DetectedPitch = MedianPitch(b, seg.DetectedPitch) };
        }
        return (aConfig, bConfig);
    }

    // Merge two adjacent segments into one spanning [first.Start, second.End]. The pitch core
    // is kept as a continuous track: a silence/gap between them is padded by linearly gliding
    // one representative pitch to the next, so no step is introduced.
    public static VariAudioSegment Glue(VariAudioSegment first, VariAudioSegment second, double tempo)
    {
        // The end is the later of the two ends, so a second segment lying inside the first never
        // shortens the result.
        double end = Math.Max(first.EndBeat, second.EndBeat);
        var merged = first with { LengthBeats = end - first.StartBeat };
        if (first.MicroPitch is { Count: > 0 } a && second.MicroPitch is { Count: > 0 } b)
        {
            double hop = HopBeats(first, tempo);
            var track = new List<double>(a);
            // The gap is counted in frames of the first segment's hop from first.Start to
            // second.Start. When second starts before the first track ends, the overlap is
            // cropped, but at least one frame of the first is always kept.
            int gap = (int)Math.Round((second.StartBeat - first.StartBeat) / hop);
            if (gap < track.Count) track.RemoveRange(Math.Max(1, gap), track.Count - Math.Max(1, gap));
            int pad = gap - track.Count;
            // Pads are spread evenly between the last kept pitch and b[0], with neither endpoint
            // repeated. With pad 3 from 60 to 64, this adds 61, 62 and 63.
            double from = track[^1];
            for (int k = 1; k <= pad; k++) track.Add(from + (b[0] - from) * k / (pad + 1));
            track.AddRange(b);
            double representative = MedianPitch(track, first.DetectedPitch);
            merged = merged with
            {
                MicroPitch = track.ToImmutableList(),
                DetectedPitch = representative,
                PitchOffset = first.TargetPitch - representative  // merged note keeps the earlier segment's target
            };
        }
        else
        {
            // Without two tracks there is nothing to join, so the track is cleared rather than
            // keeping only the first one's frames.
            merged = merged with { MicroPitch = null };
        }
        return merged;
    }

    // Move a segment's left edge to `start` (keeping its right edge fixed) and adjust the
    // micro-pitch track accordingly: shrinking crops frames off the front, growing repeats
    // the first frame to cover the extension. `DetectedPitch` is re-measured from what's
    // left, and `PitchOffset` recomputed to preserve the segment's configured target pitch.
    public static VariAudioSegment WithStart(VariAudioSegment seg, double start, double tempo)
    {
        var resized = seg with { StartBeat = start, LengthBeats = seg.EndBeat - start };
        if (seg.MicroPitch is not { Count: > 0 } micro) return resized;
        int delta = (int)Math.Round((start - seg.StartBeat) / HopBeats(seg, tempo));
        if (delta == 0) return resized;
        var track = delta > 0
            ? micro.Skip(Math.Min(delta, micro.Count - 1)).ToImmutableList()
            : Enumerable.Repeat(micro[0], -delta).Concat(micro).ToImmutableList();
        double representative = MedianPitch(track, seg.DetectedPitch);
        return resized with { MicroPitch = track, DetectedPitch = representative, PitchOffset = seg.TargetPitch - representative };
    }

    // Shift a segment's target pitch by `semitones`, optionally snapping the result to the nearest
    // semitone, by adjusting PitchOffset (target = DetectedPitch + PitchOffset). The micro-pitch
    // track is left untouched — the audio's corrected shape relative to the target is unchanged;
    // only where the voice is nudged toward changes. Clamped to ±24 ST.
    public static VariAudioSegment Transpose(VariAudioSegment seg, double semitones, bool snap)
    {
        double target = seg.TargetPitch + semitones;
        if (snap) target = Math.Round(target);
        return seg with { PitchOffset = ClampOffset(seg, target - seg.DetectedPitch) };
    }

    // Keep an edit/offset within the transposition bound around the detected pitch (±24 ST),
    // and the resulting target within the MIDI range 0..127.
    public static double ClampOffset(VariAudioSegment seg, double offset) =>
        Math.Clamp(offset, Math.Max(-24, -seg.DetectedPitch), Math.Min(24, 127 - seg.DetectedPitch));

    // Quantize a target pitch (fractional MIDI) for the "snap to grid" edit: to the nearest
    // chromatic semitone by default, or — when a key/scale is given — to the nearest note IN
    // that scale (falling back to the nearest chromatic semitone if the root/scale is unset).
    public static double QuantizeTarget(double target, int? root = null, MusicalScaleKind? scale = null)
    {
        double chromatic = Math.Round(target);
        // A missing root, a missing scale, or Off all fall back to plain semitone rounding.
        if (root is not { } r || scale is not { } s || s == MusicalScaleKind.Chromatic) return chromatic;
        var degrees = MusicalScale.Degrees(s);
        // The double-modulo keeps the pitch class in 0..11 for pitches below the root.
        bool InScale(double p) => degrees.Contains((((int)p - r) % 12 + 12) % 12);
        double best = chromatic, bestDist = double.MaxValue;
        // Candidates span two semitones beyond floor and ceiling. On a tie, the 1e-9 margin keeps
        // the lower pitch, because it is checked first.
        for (double p = Math.Floor(target) - 2; p <= Math.Ceiling(target) + 2; p++)
        {
            if (!InScale(p)) continue;
            double d = Math.Abs(p - target);
            if (d < bestDist - 1e-9) { best = p; bestDist = d; }
        }
        return best;
    }
}
