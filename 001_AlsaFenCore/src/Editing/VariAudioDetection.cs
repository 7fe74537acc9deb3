using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core.Editing;

/// <summary>Automatic note detection for audio clips. A YIN pitch tracker runs on a downsampled
/// mono signal. Voicing comes from the level and the tracker's confidence. Notes are bounded by
/// level dips and pitch steps, and each note gets its median pitch. Edited notes are turned back
/// into a clip pitch envelope.</summary>
public static class VariAudioDetection
{
    /// <summary>Shortest voiced run that is kept as a note: 40 ms.</summary>
    public const double MinNoteDurationSeconds = 0.04;

    /// <summary>
    /// Level floor for voicing. The threshold actually used is the clip's 95th-percentile level
    /// minus 35 dB, capped at this value and never below -75 dB.
    /// </summary>
    public const double SilenceThresholdDb = -54;

    /// <summary>Pitch/level tracking frame step: 10 ms.</summary>
    public const double HopSeconds = 0.01;

    /// <summary>Pitch analysis window: 35 ms.</summary>
    public const double WindowSeconds = 0.035;

    /// <summary>
    /// Longest stretch read for analysis: 10 minutes. Longer ranges are cut off at their end.
    /// </summary>
    public const double MaxAnalysisSeconds = 10 * 60;

    /// <summary>Rate the mono signal is brought near before the pitch analysis.</summary>
    private const double AnalysisRate = 24000;

    /// <summary>
    /// Pitch-step cuts average pitch over up to this many frames on each side, which is 160 ms.
    /// </summary>
    private const int StepWindowFrames = 16;
    /// <summary>
    /// Smallest pitch step in semitones that counts as a note change. Also the largest step treated
    /// as "same pitch" when smoothing spikes.
    /// </summary>
    private const double StepSemitones = 0.5;
    /// <summary>
    /// A level dip must sit at least this many dB under the louder frames on both sides to be a
    /// cut.
    /// </summary>
    private const double DipDb = 6;
    private const int MinNoteFrames = 6;

    /// <summary>Length of the pitch ramps around a note: 20 ms.</summary>
    public const double TransitionSeconds = 0.02;

    /// <summary>Analyses the clip's portion of its sample and returns the notes in clip beats.
    /// Warped clips are mapped through their warp markers. Unwarped clips use
    /// <paramref name="tempo"/> and the playback rate.</summary>
    public static IReadOnlyList<VariAudioSegment> Detect(
        AudioEngine engine, ulong sampleId, SampleInfo info, AudioClipModel clip, double tempo)
    {
        // A zero or negative tempo or sample rate would divide by zero in the beat mapping, so no
        // notes are returned.
        if (tempo <= 0 || info.SampleRate <= 0) return [];
        var fromSeconds = clip.SourceSeconds(0, tempo);
        var toSeconds = clip.SourceSeconds(clip.Length, tempo);
        // The read is padded and clamped, so the mono buffer starts at sampleOffset seconds in the
        // sample, not at fromSeconds.
        var (mono, sampleOffset) = ReadMono(engine, sampleId, info,
            Math.Min(fromSeconds, toSeconds), Math.Max(fromSeconds, toSeconds));
        // Times inside the mono buffer are shifted back by sampleOffset before they are mapped to
        // beats. Otherwise every note would land early by the padding.
        return Detect(mono, info.SampleRate, tempo, clipLengthBeats: clip.Length,
            beatAt: clip.IsWarped
                ? seconds => WarpMath.Beat(clip.WarpMarkers, seconds + sampleOffset)
                : seconds => ((seconds + sampleOffset) - clip.SourceStart) * tempo / 60 / clip.PlaybackRate);
    }

    /// <summary>Analyses a sample from <paramref name="clipSourceStart"/> seconds for
    /// <paramref name="clipLengthBeats"/> beats at a fixed <paramref name="tempo"/>.</summary>
    public static IReadOnlyList<VariAudioSegment> Detect(
        AudioEngine engine, ulong sampleId, SampleInfo info, double tempo,
        double clipSourceStart = 0, double clipLengthBeats = double.MaxValue)
    {
        // Same guard as the clip overload. With no clip length, the whole sample to its end is
        // read.
        if (tempo <= 0 || info.SampleRate <= 0) return [];
        // The default double.MaxValue means "to the end of the sample". Halving it gives a margin
        // so the default is never multiplied by 60.
        var toSeconds = clipLengthBeats >= double.MaxValue / 2
            ? double.PositiveInfinity : clipSourceStart + clipLengthBeats * 60 / tempo;
        var (mono, sampleOffset) = ReadMono(engine, sampleId, info, clipSourceStart, toSeconds);
        // The clip start is re-expressed relative to the padded buffer start, so the default beat
        // mapping counts from the right frame.
        return Detect(mono, info.SampleRate, tempo, clipSourceStart - sampleOffset, clipLengthBeats);
    }

    /// <summary>The range is padded by one analysis window on each side and capped at
    /// <see cref="MaxAnalysisSeconds"/>. It is averaged down to mono, read in 64k-frame blocks
    /// per channel. The result also holds where the read starts, in seconds.</summary>
    private static (float[] Samples, double FromSeconds) ReadMono(
        AudioEngine engine, ulong sampleId, SampleInfo info, double fromSeconds, double toSeconds)
    {
        var channels = Math.Max(1, info.Channels);
        var rate = (double)info.SampleRate;
        var totalFrames = (long)info.Frames;
        // One analysis window of lead-in lets the first frames of the clip have a full window
        // behind them. The value is clamped so it never falls before frame 0.
        long offset = (long)Math.Clamp(Math.Floor((fromSeconds - WindowSeconds) * rate), 0, totalFrames);
        long endFrame = double.IsFinite(toSeconds)
            ? (long)Math.Clamp(Math.Ceiling((toSeconds + WindowSeconds) * rate), offset, totalFrames)
            : totalFrames;
        // The count is capped at MaxAnalysisSeconds of frames. For example, 48 kHz caps at
        // 28,800,000, which still fits an int.
        var frames = (int)Math.Min(endFrame - offset, (long)(MaxAnalysisSeconds * rate));
        // Below 512 frames nothing can be analysed. The other Detect overload applies the same
        // minimum.
        if (frames < 512) return ([], offset / rate);

        const int Block = 64 * 1024;
        var mono = new float[frames];
        var chunk = new float[Block];
        for (var c = 0; c < channels; c++)
        {
            for (var done = 0; done < frames;)
            {
                var wanted = Math.Min(Block, frames - done);
                var read = engine.ReadFrames(sampleId, c, offset + done, chunk.AsSpan(0, wanted));
                // Each channel is added in at 1/channels weight, so the buffer ends as the
                // average. If fewer frames are read than wanted, the rest stay 0 and the loop
                // still moves on by the full block.
                for (var j = 0; j < read; j++) mono[done + j] += chunk[j] / channels;
                done += wanted;
            }
        }

        return (mono, offset / rate);
    }

    /// <param name="mono">The audio to analyse at <paramref name="sampleRate"/>.</param>
    /// <param name="clipSourceStart">Where the clip starts in <paramref name="mono"/>, seconds.</param>
    /// <param name="beatAt">Seconds into <paramref name="mono"/> → clip beats. It defaults to
    /// <paramref name="tempo"/> counted from <paramref name="clipSourceStart"/>.</param>
    public static IReadOnlyList<VariAudioSegment> Detect(
        ReadOnlySpan<float> mono, double sampleRate, double tempo, double clipSourceStart = 0,
        double clipLengthBeats = double.MaxValue, Func<double, double>? beatAt = null)
    {
        beatAt ??= seconds => (seconds - clipSourceStart) * tempo / 60;
        // The fallback mapping counts beats from clipSourceStart at a fixed tempo. A buffer under
        // 512 samples yields no notes.
        if (mono.Length < 512 || sampleRate <= 0 || tempo <= 0) return [];
        var (level, rate) = Downsample(mono, sampleRate);

        // 10 ms hop and 35 ms window. The lag range covers candidate pitches of about 50-1,400 Hz.
        var hop = Math.Max(16, (int)Math.Round(HopSeconds * rate));
        var window = Math.Max(64, (int)Math.Round(WindowSeconds * rate));
        // Only whole windows are analysed. At 24 kHz the hop is 240 and the window 840 samples, so
        // 1 s of audio gives 96 frames.
        var frameCount = (level.Length - window) / hop;
        if (frameCount < 4) return [];
        // At 24 kHz minLag is 17 samples. maxLag is min(420, 480) = 420, so the window limit sets
        // the lowest pitch there at about 57 Hz.
        var minLag = Math.Max(2, (int)Math.Round(rate / 1400)); // highest candidate F0 ~1,400 Hz
        var maxLag = Math.Min(window / 2, (int)Math.Round(rate / 50)); // lowest ~50 Hz
        // Candidate search needs lag-1 and lag+1 neighbours, so a lag range this narrow gives
        // nothing.
        if (maxLag <= minLag + 2) return [];

        var frames = AnalyseFrames(level, rate, hop, window, minLag, maxLag, frameCount);
        var pitch = TrackPitch(frames);
        var regions = SegmentNotes(frames, pitch);
        var frameSeconds = hop / rate;

        var segments = new List<VariAudioSegment>();
        var nextId = 1;
        foreach (var (first, end) in regions)
        {
            var lags = new List<double>(end - first);
            for (var i = first; i < end; i++) lags.Add(pitch[i]);
            // Median pitch of the note's frames. The first frame is the fallback.
            var noteHz = VariAudioEditing.MedianPitch(lags, lags[0]);
            var pretime = first * frameSeconds;
            var length = (end - first) * frameSeconds;
            var from = beatAt(pretime);
            var span = beatAt(pretime + length) - from;
            // Notes that end at or before the clip start, or start at or after its end, are
            // dropped.
            if (from + span <= 0) continue;
            if (from >= clipLengthBeats) continue;
            // Counts the leading frames that fall before beat 0. They are dropped from the
            // micropitch so it starts where the clamped note starts.
            var leadingFrames = 0; for (; from < 0 && leadingFrames < lags.Count; leadingFrames++) if (beatAt(pretime + leadingFrames * frameSeconds) >= 0) break;
            // Start is clamped to 0 and the length is cut at the clip end. Ids are 1-based and
            // follow the order in which notes are kept.
            segments.Add(new VariAudioSegment(nextId++, Math.Max(0, from), Math.Min(clipLengthBeats - Math.Max(0, from), from + span - Math.Max(0, from)),
                noteHz, 0, 0, lags.Skip(leadingFrames).ToImmutableList(), frameSeconds));
        }

        return segments;
    }

    /// <summary>Decimates to about <see cref="AnalysisRate"/>. The filter is a Blackman-windowed
    /// sinc low-pass whose cutoff sits 10% under the new Nyquist.</summary>
    private static (float[] mono, double rate) Downsample(ReadOnlySpan<float> mono, double sampleRate)
    {
        // Integer decimation factor. For example, 48 kHz gives 2 (24 kHz), 44.1 kHz gives
        // round(1.84) = 2 (22.05 kHz) and 96 kHz gives 4.
        var factor = Math.Max(1, (int)Math.Round(sampleRate / AnalysisRate));
        var rate = sampleRate / factor;
        var outCount = mono.Length / factor;
        var result = new float[outCount];
        // At factor 1 there is nothing to filter, so the samples are copied.
        if (factor == 1) { mono[..outCount].CopyTo(result); return (result, rate); }

        // Filter length grows with the factor: 4·factor taps each side. For factor 2 that is 17
        // coefficients.
        var taps = 4 * factor; var kernel = new float[2 * taps + 1];
        // Cutoff in cycles per input sample. The new Nyquist is 0.5/factor, so 0.45/factor is 90%
        // of it.
        var cutoff = 0.45 / factor; var gain = 0.0;
        for (var j = 0; j < kernel.Length; j++)
        {
            var n = j - taps;
            var sinc = n == 0 ? 2 * cutoff : Math.Sin(2 * Math.PI * cutoff * n) / (Math.PI * n);
            // Blackman window.
            var hann = 0.42 - 0.5 * Math.Cos(2 * Math.PI * j / (kernel.Length - 1))
                            + 0.08 * Math.Cos(4 * Math.PI * j / (kernel.Length - 1));
            kernel[j] = (float)(sinc * hann); gain += sinc * hann;
        }

        // Normalising by the coefficient sum gives the filter unity gain at DC, so levels in dB
        // stay comparable after decimation.
        for (var j = 0; j < kernel.Length; j++) kernel[j] = (float)(kernel[j] / gain);
        for (var i = 0; i < outCount; i++)
        {
            var center = i * factor; var sum = 0f;
            // Fast path when the whole kernel lies inside the input. Near the edges, samples
            // outside the input count as zero.
            if (center - taps >= 0 && center + taps < mono.Length)
            {
                var span = mono.Slice(center - taps, kernel.Length);
                for (var j = 0; j < kernel.Length; j++) sum += kernel[j] * span[j];
            }
            else
            {
                for (var j = 0; j < kernel.Length; j++)
                {
                    var src = center - taps + j; if (src >= 0 && src < mono.Length) sum += kernel[j] * mono[src];
                }
            }
            result[i] = sum;
        }

        return (result, rate);
    }

    /// <summary>
    /// One analysis frame: level in dB and candidates as (MIDI pitch, normalised dip). The first
    /// candidate is the pick.
    /// </summary>
    private sealed record Frame(double Db, (double Pitch, double Dip)[] Candidates)
    {
        /// <summary>
        /// A frame with no candidates has pitch NaN and dip 1, so it fails every dip test and stays
        /// unvoiced.
        /// </summary>
        public double Pitch => Candidates.Length == 0 ? double.NaN : Candidates[0].Pitch;

        public double Dip => Candidates.Length == 0 ? 1 : Candidates[0].Dip;
    }

    /// <summary>Each frame's level and its pitch candidates. A candidate is a MIDI note number
    /// with its normalised YIN dip. The pick comes first, then up to 11 more ordered by depth.</summary>
    private static Frame[] AnalyseFrames(
        float[] samples, double rate, int hop, int window, int minLag, int maxLag, int count)
    {
        var frames = new Frame[count];
        // Sized maxLag+2 so the local-minimum test can read lag+1 at lag = maxLag.
        var amdf = new double[maxLag + 2];
        var cumulative = new double[maxLag + 2];
        for (var k = 0; k < count; k++)
        {
            var frame = samples.AsSpan(k * hop, window);
            double sumSquares = 0; for (var i = 0; i < frame.Length; i++) sumSquares += (double)frame[i] * frame[i];
            var rms = Math.Sqrt(sumSquares / frame.Length);
            var db = rms > 1e-9 ? 20 * Math.Log10(rms) : -120;
            // Frames below -90 dB skip the pitch search entirely.
            if (db < -90) { frames[k] = new Frame(db, []); continue; } // hard silence

            // YIN: the squared difference function and its cumulative mean normalisation.
            var runningSum = 0.0;
            cumulative[0] = 1;
            // Lags run one past maxLag so both neighbours of every searched lag are filled.
            for (var lag = 1; lag <= maxLag + 1 && lag < frame.Length; lag++)
            {
                var overlap = frame.Length - lag; var right = frame[lag..];
                var acc = Vector<float>.Zero;
                var j = 0;
                for (; j <= overlap - Vector<float>.Count; j += Vector<float>.Count)
                {
                    var diff = new Vector<float>(frame[j..]) - new Vector<float>(right[j..]);
                    acc += diff * diff;
                }
                double sum = Vector.Sum(acc);
                for (; j < overlap; j++)
                {
                    var diff = frame[j] - right[j];
                    sum += (double)diff * diff;
                }
                amdf[lag] = sum; 
                runningSum += sum;
                // Cumulative mean normalised difference: d(lag)·lag / Σd(1..lag). It starts near 1
                // and falls toward 0 at a period.
                cumulative[lag] = runningSum > 1e-12 ? sum * lag / runningSum : 1;
            }

            // Local minima of the normalised function below 0.6 are the candidates. The lag is
            // refined by a parabola through the difference function, the dip by one through the
            // normalised function.
            var found = new List<(double Pitch, double Dip, int Lag)>();
            for (var lag = minLag; lag <= maxLag; lag++)
            {
                if (cumulative[lag] >= 0.6) continue;
                // Only local minima of the normalised function qualify.
                if (cumulative[lag] > cumulative[lag - 1] || cumulative[lag] > cumulative[lag + 1]) continue;
                var better = (double)lag; // YIN interpolation
                var curve = amdf[lag - 1] - 2 * amdf[lag] + amdf[lag + 1];
                if (Math.Abs(curve) > 1e-12)
                    better += Math.Clamp(0.5 * (amdf[lag - 1] - amdf[lag + 1]) / curve, -0.5, 0.5);

                var dip = cumulative[lag];
                var curvature = cumulative[lag - 1] - 2 * cumulative[lag] + cumulative[lag + 1];
                // The dip is the parabola's minimum value, never below 0. It is applied only when
                // the curve opens upward.
                if (curvature > 1e-12) dip = Math.Max(0, cumulative[lag] - Math.Pow(cumulative[lag - 1] - cumulative[lag + 1], 2) / (8 * curvature));
                // Lag to MIDI note. At 24 kHz a lag of 54.55 is 440 Hz, which gives note 69.
                var pitch = 69 + 12 * Math.Log2(rate / better / 440);
                if (pitch is < 20 or > 108) continue; // MIDI notes 20..108 only
                found.Add((pitch, dip, lag));
            }

            // Frames with no candidate keep their level but have no pitch.
            if (found.Count == 0) { frames[k] = new Frame(db, []); continue; } // noise: no candidate at all
            var deepest = found.Min(c => c.Dip);
            // The first candidate within 1.5x (+0.006) of the deepest dip is picked. A candidate a
            // twelfth above it (its third harmonic) that dips under 0.25 takes over.
            var bestIndex = found.FindIndex(c => c.Dip <= 1.5 * deepest + 0.006);
            // 19.02 semitones is 12·log2(3), a threefold frequency.
            var floorOctaveUp = found.FindIndex(c => Math.Abs(c.Pitch - found[bestIndex].Pitch - 19.02) < 0.5 && c.Dip <= 0.25);
            if (floorOctaveUp >= 0) bestIndex = floorOctaveUp;
            var best = found[bestIndex];
            // Up to 11 alternatives, most confident first, kept for the later re-picking and gap
            // checks.
            var rest = found.Where((_, i) => i != bestIndex).OrderBy(c => c.Dip).Take(11).Select(c => (c.Pitch, c.Dip)).ToArray();
            frames[k] = new Frame(db, rest.Prepend((best.Pitch, best.Dip)).ToArray());
        }

        return frames;
    }

    /// <summary>Takes one pitch per loud, confident frame. Two passes re-pick frames that stray
    /// 7 or more semitones from their neighbourhood's median. Only runs grown from confident
    /// frames are kept, and single-frame spikes are smoothed out.</summary>
    private static double[] TrackPitch(Frame[] frames)
    {
        var count = frames.Length;
        var levels = frames.Select(f => f.Db).Where(d => d > -90).ToList();
        levels.Sort();
        // 95th-percentile level of all non-silent frames, used as the clip's loud reference.
        var levelP95 = levels.Count > 0 ? levels[(int)(0.95 * (levels.Count - 1))] : -120;
        // For example, a p95 of -10 dB gives min(-54, -45) = -54. A p95 of -30 dB gives -65.
        var threshold = Math.Max(-75, Math.Min(SilenceThresholdDb, levelP95 - 35));

        var pitch = new double[count];
        for (var i = 0; i < count; i++)
            pitch[i] = frames[i].Db >= threshold && frames[i].Dip <= 0.45 ? frames[i].Pitch : double.NaN;

        var reference = new double[count];
        for (var iteration = 0; iteration < 2; iteration++)
        {
            for (var i = 0; i < count; i++)
            {
                var window = new List<double>(25);
                // 25-frame neighbourhood (±12 frames, about ±120 ms). It needs 5 voiced frames for
                // a reference.
                for (var j = Math.Max(0, i - 12); j <= Math.Min(count - 1, i + 12); j++)
                    if (!double.IsNaN(pitch[j])) window.Add(pitch[j]);
                window.Sort();
                reference[i] = window.Count >= 5 ? window[window.Count / 2] : double.NaN;
            }
            
            for (var i = 0; i < count; i++)
            {
                // Frames within 7 semitones of the reference, or with no reference, are left as
                // they are.
                if (double.IsNaN(pitch[i]) || double.IsNaN(reference[i]) || Math.Abs(pitch[i] - reference[i]) < 7) continue;
                // A replacement must lie within 2 semitones of the reference and dip 0.5 or less.
                // Otherwise the original pitch stays.
                var candidates = frames[i].Candidates.Where(c => Math.Abs(c.Pitch - reference[i]) < 2 && c.Dip <= 0.5).OrderBy(c => c.Dip).ToList();
                if (candidates.Count > 0) pitch[i] = candidates[0].Pitch;
            }
        }
        
        var anchor = new bool[count];
        // Anchors are voiced frames whose first candidate dips 0.25 or less.
        for (var i = 0; i < count; i++) anchor[i] = !double.IsNaN(pitch[i]) && frames[i].Dip <= 0.25;
        var grew = true;
        // Anchors spread to voiced neighbours within a semitone. The loop ends because anchors are
        // only ever added.
        while (grew)
        {
            grew = false;
            for (var i = 0; i < count; i++)
            {
                if (anchor[i] || double.IsNaN(pitch[i])) continue;
                if (i > 0 && anchor[i - 1] && Math.Abs(pitch[i - 1] - pitch[i]) < 1 ||
                    i + 1 < count && anchor[i + 1] && Math.Abs(pitch[i + 1] - pitch[i]) < 1)
                {
                    anchor[i] = true; grew = true;
                }
            }
        }
        
        // Voiced frames not connected to an anchor are unvoiced.
        for (var i = 0; i < count; i++) if (!anchor[i]) pitch[i] = double.NaN;
        for (var i = 1; i + 1 < count; i++)
        {
            if (double.IsNaN(pitch[i]) || double.IsNaN(pitch[i - 1]) || double.IsNaN(pitch[i + 1])) continue;
            // A single frame more than a semitone off both neighbours, which agree within half a
            // semitone, is replaced by their mean.
            if (Math.Abs(pitch[i - 1] - pitch[i + 1]) < StepSemitones && Math.Abs(pitch[i] - pitch[i - 1]) > 1 && Math.Abs(pitch[i] - pitch[i + 1]) > 1)
                pitch[i] = 0.5 * (pitch[i - 1] + pitch[i + 1]);
        }

        return pitch;
    }

    /// <summary>Note ranges [first, end) in frames. Short gaps are bridged first. Voiced runs of at
    /// least <see cref="MinNoteDurationSeconds"/> are then split, and neighbours are rejoined.</summary>
    private static List<(int first, int end)> SegmentNotes(Frame[] frames, double[] pitch)
    {
        var count = pitch.Length;

        // Unvoiced gaps of up to two frames are interpolated, but only between pitches that lie
        // within a semitone of each other.
        for (var i = 1; i < count; i++)
        {
            if (!double.IsNaN(pitch[i]) || double.IsNaN(pitch[i - 1])) continue;
            var end = i;
            while (end < count && double.IsNaN(pitch[end])) end++;
            // Gaps at the end of the track are never filled, because there is no pitch after them.
            if (end < count && end - i <= 2 && Math.Abs(pitch[end] - pitch[i - 1]) < 1)
                for (var k = i; k < end; k++) pitch[k] = pitch[i - 1] + (pitch[end] - pitch[i - 1]) * (k - i + 1) / (end - i + 1);
            // Skips past the gap. The loop's increment then lands on the frame after it.
            i = end;
        }

        var regions = new List<(int first, int end)>();
        var level = frames.Select(f => Math.Max(-100, f.Db)).ToArray();
        int first = 0;
        while (first < count)
        {
            if (double.IsNaN(pitch[first])) { first++; continue; }
            var end = first;
            while (end < count && !double.IsNaN(pitch[end])) end++;
            // Uses HopSeconds, not the actual hop, so a run needs about four frames to count.
            if ((end - first) * HopSeconds >= MinNoteDurationSeconds)
                regions.AddRange(SplitRegion(pitch, level, first, end));
            first = end;
        }
        
        // Returns regions in increasing frame order, as JoinNeighbours expects.
        return JoinNeighbours(frames, pitch, level, regions);
    }

    /// <summary>Revisits adjacent notes. A gap of up to five frames between notes a semitone or
    /// more apart is filled and split in the middle when every frame in it has a candidate near
    /// the two pitches. A short note at nearly the same pitch shortly after another, and more than
    /// 6 dB quieter, is merged into it.</summary>
    private static List<(int first, int end)> JoinNeighbours(Frame[] frames, double[] pitch, double[] level, List<(int first, int end)> notes)
    {
        double Median(IEnumerable<double> values) 
        { 
            var sorted = values.OrderBy(x => x).ToList(); 
            // For even counts this is the upper of the two middle values.
            return sorted[sorted.Count / 2]; 
        }
        
        // Linear fill between pitch[from-1] and pitch[to]. Callers always pass a gap that has
        // notes on both sides.
        void Fill(int from, int to) { 
            for (var k = from; k < to; k++) 
                pitch[k] = pitch[from - 1] + (pitch[to] - pitch[from - 1]) * (k - from + 1) / (to - from + 1); 
        }
        
        var joined = new List<(int, int)>();
        foreach (var (seg_first, seg_end) in notes)
        {
            if (joined.Count == 0) { joined.Add((seg_first, seg_end)); continue; }
            var (first, end) = joined[^1];
            var gap = seg_first - end;
            
            // Case 1: a short gap between different pitches that its frames still support.
            if (gap > 0 && gap <= 5 && Math.Abs(pitch[end - 1] - pitch[seg_first]) >= 1)
            {
                var lo = Math.Min(pitch[end - 1], pitch[seg_first]) - 1; 
                var hi = Math.Max(pitch[end - 1], pitch[seg_first]) + 1;
                var unbroken = true; 
                for (var k = end; k < seg_first && unbroken; k++)
                    unbroken = frames[k].Candidates.Any(c => c.Pitch >= lo && c.Pitch <= hi && c.Dip <= 0.6);
                
                if (unbroken)
                {
                    // The filled gap is shared: the earlier note ends at its middle and the later
                    // one starts there.
                    Fill(end, seg_first); var mid = end + gap / 2;
                    joined[^1] = (first, mid); joined.Add((mid, seg_end)); continue;
                }
            }

            // Case 2: a short, quieter note at nearly the same pitch continues the previous one.
            if (gap >= 0 && gap <= 6 && seg_end - seg_first < 12
                && Math.Abs(Median(pitch[seg_first..seg_end]) - Median(pitch[first..end])) < 0.6
                && level[seg_first..seg_end].Max() < Median(level[first..end]) - DipDb)
            {
                // A zero-length gap has nothing to fill. The earlier note is extended over the
                // later one.
                if (gap > 0) Fill(end, seg_first);
                joined[^1] = (first, seg_end); continue;
            }

            joined.Add((seg_first, seg_end));
        }
        
        return joined;
    }

    /// <summary>
    /// Splits one voiced run [first, end) at level dips and then at pitch steps. Yields the
    /// sub-notes in order, trimmed by the quiet gaps.
    /// </summary>
    private static IEnumerable<(int first, int end)> SplitRegion(double[] pitch, double[] level, int first, int end)
    {
        var allCuts = new SortedSet<int>();
        var gaps = new List<(int first, int end)>();

        // ---- Pass 1: level dips of at least DipDb below the louder frames on both sides ----
        var peaks = new List<(int At, double Prominence)>();
        for (var i = first + 1; i < end - 1; i++)
        {
            // Only local minima of level are considered.
            if (level[i] > level[i - 1] || level[i] > level[i + 1]) continue;
            double leftPeak = double.MinValue, rightPeak = double.MinValue;
            for (var j = Math.Max(first, i - 15); j < i; j++) leftPeak = Math.Max(leftPeak, level[j]);
            for (var j = i + 1; j <= Math.Min(end - 1, i + 15); j++) rightPeak = Math.Max(rightPeak, level[j]);
            // Prominence is measured against the lower of the highest levels within 15 frames on
            // each side.
            var prominence = Math.Min(leftPeak, rightPeak) - level[i];
            if (prominence >= DipDb)
                peaks.Add((i, prominence));
        }
        
        // The deepest dips go first. A dip is not cut when the pitch barely moves across it and
        // the level after it stays more than DipDb under the median level before it.
        foreach (var (peak, _) in peaks.OrderByDescending(d => d.Prominence))
        {
            // Cuts keep at least 6 frames from the run ends and from other cuts.
            if (!HasRoom(peak)) continue;
            var left = allCuts.GetViewBetween(first, peak - 1); var right = allCuts.GetViewBetween(peak + 1, end);
            var leftFloor = left.Count > 0 ? left.Max : first; var rightFloor = right.Count > 0 ? right.Min : end;
            if (Math.Abs(Step(peak, rightFloor) - Step(leftFloor, peak)) < StepSemitones &&
                level[peak..rightFloor].Max() < Floor(leftFloor, peak) - DipDb) continue;

            allCuts.Add(peak); var leftLevel = double.MinValue; var rightLevel = double.MinValue;
            for (var j = Math.Max(first, peak - 15); j < peak; j++) leftLevel = Math.Max(leftLevel, level[j]);
            for (var j = peak + 1; j <= Math.Min(end - 1, peak + 15); j++) rightLevel = Math.Max(rightLevel, level[j]);
            // Widens the dip across frames more than 12 dB under the nearby peaks.
            var beginning = peak; while (beginning - 1 > first && level[beginning - 1] < leftLevel - DipDb * 2) beginning--;
            var finish = peak + 1; while (finish < end - 1 && level[finish] < rightLevel - DipDb * 2) finish++;
            // The quiet stretch around the dip becomes a gap between the notes when it is shorter
            // than either side.
            if (finish - beginning < peak - first && finish - beginning < end - peak) gaps.Add((beginning, finish));
        }

        // ---- Pass 2: pitch steps ----
        // Every frame is scored by how far the mean pitch moves across it. Each side is measured
        // over up to StepWindowFrames frames and stops at existing cuts. Local maxima of at least
        // StepSemitones become cuts, strongest first, and the scoring repeats until nothing more
        // is cut.
        var variation = new double[end - first];
        // At most 12 rounds of step cutting. This bounds the work on long runs.
        for (var pass = 0; pass < 12; pass++)
        {
            Array.Clear(variation);
            for (var i = first + 3; i <= end - 3; i++)
            {
                var leftFloor = Math.Max(first, i - StepWindowFrames);
                var rightFloor = Math.Min(end, i + StepWindowFrames);
                var sideLeft = allCuts.GetViewBetween(leftFloor, i - 1); if (sideLeft.Count > 0) leftFloor = sideLeft.Max;
                var sideRight = allCuts.GetViewBetween(i + 1, rightFloor); if (sideRight.Count > 0) rightFloor = sideRight.Min;
                // Each side needs at least 3 frames. Frames that already are cuts score 0.
                if (i - leftFloor >= 3 && rightFloor - i >= 3 && !allCuts.Contains(i))
                    variation[i - first] = Math.Abs(Mean(i, rightFloor) - Mean(leftFloor, i));
            }

            var candidates = new List<(int At, double Step)>();
            for (var i = first + 3; i <= end - 3; i++)
            {
                var step = variation[i - first];
                if (step < StepSemitones) continue;
                var tie = false;
                for (var j = Math.Max(first, i - 4); j <= Math.Min(end - 1, i + 4) && !tie; j++)
                {
                    if (j == i) continue;
                    // Within ±4 frames a larger score, or an equal score earlier, wins. So equal
                    // plateaus give one candidate.
                    if (variation[j - first] > step || (variation[j - first] == step && j < i)) tie = true;
                }
                
                if (!tie) candidates.Add((i, step));
            }

            var split = false;
            foreach (var (At, _) in candidates.OrderByDescending(step => step.Step))
            {
                if (!HasRoom(At)) continue;
                var left = allCuts.GetViewBetween(first, At - 1); var right = allCuts.GetViewBetween(At + 1, end);
                var leftFloor = left.Count > 0 ? left.Max : first; var rightFloor = right.Count > 0 ? right.Min : end;
                var seam = Math.Abs(Step(At, rightFloor) - Step(leftFloor, At));
                // Near another cut, the step must also exceed half of the longer side's own
                // 10-90% pitch spread.
                if (seam < 0.45) continue;
                if (Math.Min(At - leftFloor, rightFloor - At) < StepWindowFrames)
                {
                    var (lo, hi) = At - leftFloor < rightFloor - At ? (At, rightFloor) : (leftFloor, At);
                    var sliceLowerRange = pitch[lo..hi].Order().ToArray();
                    // Spread between the 10th and 90th percentile pitch of the shorter side.
                    var inherentValues = sliceLowerRange[(int)(0.9 * (sliceLowerRange.Length - 1))] - sliceLowerRange[(int)(0.1 * (sliceLowerRange.Length - 1))];
                    if (seam < inherentValues / 2 + 0.15) continue;
                }
                allCuts.Add(At);
                split = true;
            }
            
            if (!split) break;
        }

        var bounds = allCuts.Prepend(first).Append(end).ToList();
        for (var i = 0; i + 1 < bounds.Count; i++)
        {
            var f_n = bounds[i]; var t_n = bounds[i + 1];
            foreach (var (gf, gt) in gaps)
            {
                // Gaps that overlap a note's end or start trim it to the gap edge. Notes left
                // empty are dropped.
                if (gf < t_n && t_n <= gt && gf > f_n) t_n = gf; // a gap over the note's end ends it at the gap
                if (gf <= f_n && f_n < gt && gt < t_n) f_n = gt;
            }
            
            if (t_n - f_n >= 1) yield return (f_n, t_n);
        }

        // Blocks any cut that would lie within 5 frames of an existing one.
        bool HasRoom(int At) => At - first >= 6 && end - At >= 6
            && allCuts.GetViewBetween(At - 6 + 1, At + 6 - 1).Count == 0;

        double Step(int a, int b)
        {
            var column = new List<double>(b - a); for (var i = a; i < b; i++) column.Add(pitch[i]);
            // Upper median for even counts. The range is never empty at the call sites because of
            // HasRoom.
            column.Sort(); return column[column.Count / 2];
        }

        // Median level over [a, b).
        double Floor(int a, int b)
        { 
            var column = new List<double>(b - a);
            for (var i = a; i < b; i++) column.Add(level[i]);
            column.Sort(); return column[column.Count / 2];
        }

        double Mean(int a, int b)
        {
            var total = 0.0; for (var i = a; i < b; i++) total += pitch[i];
            // Callers pass ranges of at least 3 frames, so this never divides by zero.
            return total / (b - a);
        }
    }

    /// <summary>Turns the notes' pitch offsets and straightening into a clip pitch envelope. It
    /// holds each note's curve, with <see cref="TransitionSeconds"/> ramps from and back to 0
    /// around it. Notes closer than two transitions share one ease at the middle of the gap
    /// instead. The result is empty when no note changes anything.</summary>
    public static ImmutableList<ClipPitchPoint> ComputePitchEnvelope(
        IReadOnlyList<VariAudioSegment> segments, double clipLength, double tempo = 120)
    {
        if (segments.Count == 0 || tempo <= 0) return [];
        // Nothing changes when every offset is 0 and no note with micropitch is straightened.
        if (!segments.Any(s => Math.Abs(s.PitchOffset) > 1e-4
            || s.Straighten > 1e-4 && s.MicroPitch is { Count: > 1 }))
            return [];

        // Ramp length in beats. At 120 BPM, 20 ms is 0.04 beats.
        var transition = TransitionSeconds * tempo / 60;
        var notes = segments.Select(s => (Segment: s,
                From: Math.Clamp(s.StartBeat, 0, clipLength), To: Math.Clamp(s.EndBeat, 0, clipLength)))
            .Where(n => n.To > n.From).OrderBy(n => n.From).ToList();
        if (notes.Count == 0) return [];

        var attack = new double[notes.Count]; var release = new double[notes.Count];
        var eased = new bool[notes.Count];
        for (var i = 0; i < notes.Count; i++) { attack[i] = notes[i].From; release[i] = notes[i].To; }
        for (var i = 0; i + 1 < notes.Count; i++)
        {
            // Notes at least two ramps apart each get their own ramp to and from 0.
            if (notes[i + 1].From - notes[i].To >= 2 * transition) continue;
            eased[i] = true;
            // The two notes meet halfway between them, with at most half a transition on each side.
            var join = Math.Clamp((notes[i].To + notes[i + 1].From) / 2, notes[i].From, notes[i + 1].To);
            // Half-width is at most half a ramp and a third of the room on either side, so neither
            // note's curve is swallowed.
            var half = Math.Min(transition / 2, Math.Min(join - attack[i], notes[i + 1].To - join) / 3);
            release[i] = Math.Max(attack[i], join - half);
            attack[i + 1] = Math.Min(notes[i + 1].To, join + half);
        }

        var points = new List<ClipPitchPoint>();
        void Add(double beat, double semitones)
        {
            beat = Math.Clamp(beat, 0, clipLength);
            // Points must strictly increase in beat. A later point at the same or an earlier beat
            // is dropped.
            if (points.Count > 0 && beat <= points[^1].Beat + 1e-9) return;
            // Offsets are limited to ±24 semitones.
            points.Add(new ClipPitchPoint(beat, Math.Clamp(semitones, -24, 24), false));
        }

        for (var i = 0; i < notes.Count; i++)
        {
            var curve = NoteCurve(notes[i].Segment, notes[i].From, attack[i], release[i], tempo);
            // A note starting at beat 0, or following an eased join, gets no ramp up from 0.
            if (i == 0 || !eased[i - 1]) { if (attack[i] > 0) Add(attack[i] - transition, 0); }
            foreach (var (beat, semitones) in curve) Add(beat, semitones);
            if (!eased[i]) Add(release[i] + transition, 0);
        }

        // Hold 0 up to the clip's end.
        if (points[^1].Beat < clipLength && Math.Abs(points[^1].Semitones) < 1e-9)
            Add(clipLength, 0);
        return [.. points];
    }

    /// <summary>A note's curve from <paramref name="from"/> to <paramref name="to"/>. Without
    /// straightening it is just the note's offset. Otherwise the 3-frame median of its micropitch
    /// is pulled toward the detected pitch by the straighten amount, and sampled at
    /// <paramref name="from"/>, at every frame between, and at <paramref name="to"/>.</summary>
    private static List<(double Beat, double Semitones)> NoteCurve(VariAudioSegment seg, double noteStart, double from, double to, double tempo)
    {
        // Despite its name, this is the user's pitch offset, clamped to ±24.
        var detected = Math.Clamp(seg.PitchOffset, -24, 24);
        var cold = Math.Clamp(seg.Straighten, 0, 1);
        if (cold <= 1e-4 || seg.MicroPitch is not { Count: > 1 } micro)
            return to > from ? [(from, detected), (to, detected)] : [(from, detected)];

        // Micropitch frame step in beats, never below 0.1 ms, so frames never collapse onto one
        // beat.
        var hop = Math.Max(1e-4, seg.MicroPitchHopSeconds) * tempo / 60;
        // 17.5 ms is half of WindowSeconds. It places each value at the centre of its analysis
        // window.
        var half = 0.0175 * tempo / 60;
        var frames = new List<(double Beat, double Semitones)>(micro.Count);
        for (var i = 0; i < micro.Count; i++)
        {
            var a = micro[Math.Max(0, i - 1)];
            var b = micro[i];
            var d = micro[Math.Min(micro.Count - 1, i + 1)];
            // Median of three. The ends repeat their edge value.
            var mid = Math.Max(Math.Min(a, b), Math.Min(Math.Max(a, b), d));
            // Straightening pulls the curve toward the note pitch. For example, an offset of 0,
            // straighten 1, micro 60.3 and detected pitch 60 gives -0.3.
            frames.Add((noteStart + i * hop + half, detected - cold * (mid - seg.DetectedPitch)));
        }
        
        double Sample(double beat)
        {
            if (beat <= frames[0].Beat) return frames[0].Semitones;
            if (beat >= frames[^1].Beat) return frames[^1].Semitones;
            // Linear interpolation between the frames around the beat. The first frame is excluded
            // by the test above, so j is at least 1.
            var j = frames.FindIndex(f => f.Beat >= beat);
            var (b, beatProgress) = frames[j - 1]; var (t, endgame) = frames[j];
            return beatProgress + (endgame - beatProgress) * (beat - b) / (t - b);
        }
        
        var curve = new List<(double Beat, double Semitones)> { (from, Sample(from)) };
        curve.AddRange(frames.Where(f => f.Beat > from && f.Beat < to));
        if (to > from) curve.Add((to, Sample(to)));
        return curve;
    }
}
