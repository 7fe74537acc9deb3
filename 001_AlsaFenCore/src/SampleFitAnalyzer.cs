using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Editing;

namespace AlsaFen.Core;

/// <summary>
/// One decode of a sample into everything the fit score wants. Analysed once and stored, so
/// reading a ranking off a project's library is arithmetic rather than another decode of
/// every candidate.
/// </summary>
public static class SampleFitAnalyzer
{
    public const double MaxSeconds = 12.0;
    private const int EmbeddingFrames = 288000;

    /// <summary>
    /// Everything the fit score wants from one sample, its pitch independent of its length.
    /// </summary>
    public static SampleFitAnalysis Analyze(float[][] channels, int rate, double seconds, double? beatBpm = null)
    {
        var frames = channels.Length == 0 ? 0 : channels.Min(c => c.Length);
        if (frames == 0 || rate <= 0)
        {
            // A sample with no frames or rate gets zeroed features; the all-zero band shares later
            // make masking drop out.
            return new SampleFitAnalysis(new float[64], new double[6],
                null, 0, null, seconds, beatBpm);
        }

        // The embedding reads the front of the file; the other features read all of it.
        var mono = new float[frames];
        foreach (var channel in channels)
        {
            for (var i = 0; i < frames; i++)
            {
                // Dividing each channel by the channel count makes the mono buffer the average of
                // the channels rather than their sum.
                mono[i] += channel[i] / channels.Length;
            }
        }

        var embedding = SampleSimilarity.ExtractEmbedding(mono.AsSpan(0, Math.Min(frames, EmbeddingFrames)), rate);
        var pitch = Pitch(channels, frames, rate);
        return new SampleFitAnalysis(embedding.Vector, BandShares(channels, frames, rate),
            pitch.MidiNote, pitch.Confidence, TailNote(mono, rate), seconds, beatBpm);
    }

    /// <summary>Each band's share of the sample's energy, through the same FFT the mix uses.</summary>
    public static double[] BandShares(float[][] channels, int frames, int rate)
    {
        // Interleaved stereo behind the mix's leading padding, rounded up to whole hops.
        const int fft = 2048;
        const int hop = 4096;
        // The size is rounded up to whole 4096-frame hops after 2048 frames of leading silence.
        // For example, 10000 frames gives (2048 + 10000 + 4095) / 4096 = 3 hops, or 12288 frames.
        var size = (fft + frames + hop - 1) / hop * hop;
        var padded = new float[size * 2];
        // A mono sample is copied into both interleaved channels.
        var right = channels.Length > 1 ? channels[1] : channels[0];
        for (var i = 0; i < frames; i++)
        {
            padded[(fft + i) * 2] = channels[0][i];
            padded[(fft + i) * 2 + 1] = right[i];
        }

        return StemFeatures.FromSamples(padded, (uint)rate).Item2.BandShares;
    }


    /// <summary>
    /// The sample's note, for comparing against a key. A transient has none of its own — what
    /// there is is the body following it, so this reads several stretches across the file and
    /// votes, and names no note when no pitch class wins a clear share of the vote.
    /// </summary>
    public static (int? MidiNote, double Confidence) Pitch(float[][] channels, int frames, int rate)
    {
        var energy = channels.Select(c =>
        {
            double e = 0;
            for (var i = 0; i < frames; i++)
            {
                e += (double)c[i] * c[i];
            }

            return e;
        }).ToArray();

        var rms = Math.Sqrt(energy.Sum() / Math.Max(1.0, frames * (double)channels.Length));
        if (rms < 1e-5)
        {
            return (null, 0);
        }

        var body = channels[Array.IndexOf(energy, energy.Max())];
        // Decimating to about 12 kHz and widening the window by the same factor keeps each slice
        // at roughly 4096 decimated samples, whatever the rate.
        var decimation = Math.Max(1, rate / 12000);
        var rate2 = rate / (double)decimation;
        var window = Math.Min(65536, 4096 * decimation);
        var classes = new double[12];
        var candidates = new List<(int Note, double Weight, double Clarity)>();
        for (var k = 0; k < 12; k++)
        {
            // Twelve slices are spread evenly from the start of the file to its end; in a file
            // shorter than the window, they all start at 0.
            var start = (int)Math.Max(0, (frames - (double)window) * k / 11);
            var slice = new float[Math.Min(window, frames - start) / decimation];
            double sliceEnergy = 0;
            for (var j = 0; j < slice.Length; j++)
            {
                for (var d = 0; d < decimation; d++)
                {
                    slice[j] += body[start + j * decimation + d] / decimation;
                }

                sliceEnergy += (double)slice[j] * slice[j];
            }

            var (note, clarity) = SampleLibrary.DetectPitch(slice, rate2);
            if (note is null || sliceEnergy < 1e-6)
            {
                continue;
            }

            var weight = Math.Sqrt(sliceEnergy / slice.Length) * clarity;
            classes[note.Value % 12] += weight;
            candidates.Add((note.Value, weight, clarity));
        }

        if (candidates.Count == 0)
        {
            return (null, 0);
        }

        var dominant = Array.IndexOf(classes, classes.Max());
        var share = classes[dominant] / classes.Sum();

        // The strongest reading of the winning pitch class.
        var winner = candidates.Where(p => p.Note % 12 == dominant).OrderByDescending(p => p.Weight).First();
        // A note is named only when one pitch class holds at least 55% of the vote. The confidence
        // is that share times the winner's clarity, and it is compared against the minimum of 0.5
        // when scoring.
        return (share >= 0.55 ? winner.Note : null, share * winner.Clarity);
    }

    /// <summary>
    /// The pitch of a one-shot's tail, or null when there is no tail to read one from.
    ///
    /// A kick or a one-shot 808 is a brief attack over a body that falls in pitch, so whole-file
    /// detection hears the attack rather than the note. The tail is read from just after the
    /// loudest moment up to the last stretch above a quiet floor, at most 0.45 s on.
    /// </summary>
    public static int? TailNote(float[] mono, int rate)
    {
        // The attack is the loudest moment.
        var peak = 0f;
        var attack = 0;
        for (var i = 0; i < mono.Length; i++)
        {
            if (Math.Abs(mono[i]) > peak)
            {
                var loudness = Math.Abs(mono[i]);
                (attack, peak) = (i, loudness);
            }
        }

        if (peak < 1e-4f)
        {
            return null;
        }

        // -30 dB below the peak.
        var floor = peak * peak * 0.001d;
        var end = mono.Length - 1;
        while (end > attack && (double)mono[end] * mono[end] < floor)
        {
            end--;
        }

        // The first 60 ms after the peak are skipped so the click of the attack does not set the
        // pitch. A window shorter than 70 ms is too short to read.
        var start = attack + (int)(0.06 * rate);
        var tail = Math.Min(end, attack + (int)(0.45 * rate));
        if (tail - start < 0.07 * rate)
        {
            return null;
        }

        // Down to about 3000 Hz, plenty for a tail's body.
        var decimation = Math.Max(1, rate / 3000);
        var mono2 = new float[(tail - start) / decimation];
        for (var j = 0; j < mono2.Length; j++)
        {
            for (var d = 0; d < decimation; d++)
            {
                mono2[j] += mono[start + j * decimation + d] / decimation;
            }
        }

        // Read at twice the rate, the detector names the note an octave up; the twelve
        // semitones below take it back.
        var mono2Pitch = SampleLibrary.DetectPitch(mono2, 2.0 * rate / decimation);
        // Only results from 12 to 67 are kept, which leaves MIDI notes 0 to 55, the low register
        // where a kick or 808 tail sits.
        if (mono2Pitch.Item1 is not { } detected || detected - 12 is < 0 or > 55)
        {
            return null;
        }

        return detected - 12;
    }
}
