using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AutomationPoint = AlsaFen.Core.Model.AutomationPoint;

namespace AlsaFen.Core;

/// <summary>
/// Members the later DawSession parts (39 onwards, Auto Mix, Mix Space, mastering, clip levels)
/// call that no part held: written from what their callers need.
/// </summary>
public sealed partial class DawSession
{
    // ────────────── Mix Space picture ──────────────

    /// <summary>
    /// The Mix Space seen from above as SVG: the listener at the bottom centre, every track with
    /// a Mix Space device a dot at its direction (-90 left .. 90 right) and distance (0.5 near ..
    /// 40 far, on a log scale), drawn wider for a wider sound and named beside it.
    /// </summary>
    private string MixSpaceSvg(int width, int height)
    {
        static string F(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
        double cx = width / 2.0, cy = height - 16, radius = Math.Min(width / 2.0, height - 16) - 12;
        // Distance 0.5 sits on the listener, 40 on the outer arc.
        double R(double distance) => Math.Log(Math.Clamp(distance, 0.5, 40) / 0.5) / Math.Log(80) * radius;
        var s = new StringBuilder();
        s.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {width} {height}\" width=\"{width}\" height=\"{height}\" role=\"img\" aria-label=\"Mix Space\">");
        foreach (var ring in new[] { 1.0, 4.0, 10.0, 40.0 })
            s.Append($"<path d=\"M{F(cx - R(ring))},{F(cy)} A{F(R(ring))},{F(R(ring))} 0 0 1 {F(cx + R(ring))},{F(cy)}\" fill=\"none\" stroke=\"currentColor\" stroke-opacity=\"0.2\"/>");
        s.Append($"<circle cx=\"{F(cx)}\" cy=\"{F(cy)}\" r=\"4\" fill=\"currentColor\"/>");
        foreach (var track in MixSpaceTracks.Where(t => MixSpaceDevice(t.Id) is not null))
        {
            var place = MixSpacePlacementOf(track.Id);
            double angle = Math.Clamp(place.Azimuth, -90, 90) * Math.PI / 180, r = R(place.Distance);
            double x = cx + Math.Sin(angle) * r, y = cy - Math.Cos(angle) * r;
            double dot = 4 + Math.Clamp(place.Width, 0, 2) * 4;
            string color = string.IsNullOrWhiteSpace(track.Color) ? "#1f8fbf" : track.Color;
            s.Append($"<circle cx=\"{F(x)}\" cy=\"{F(y)}\" r=\"{F(dot)}\" fill=\"{System.Net.WebUtility.HtmlEncode(color)}\" fill-opacity=\"0.8\"/>");
            s.Append($"<text x=\"{F(x + dot + 2)}\" y=\"{F(y + 4)}\" font-size=\"11\" fill=\"currentColor\">{System.Net.WebUtility.HtmlEncode(track.Name)}</text>");
        }
        s.Append("</svg>");
        return s.ToString();
    }

    // ────────────── Auto Mix learning ──────────────

    /// <summary>
    /// Counts a verdict on a suggestion of this kind: accepted (slot 0) or dismissed (slot 1).
    /// <see cref="AutoMixLearnedKinds"/> reads these counts to decide which kinds are asked less.
    /// </summary>
    private void CountChoice(AutoMixFindingKind kind, bool dismissed)
    {
        var key = kind.ToString();
        if (!Choices.TryGetValue(key, out var counts) || counts.Length != 2)
            Choices[key] = counts = new int[2];
        counts[dismissed ? 1 : 0]++;
        _autoMixCache = null;
        if (Preferences is not null) PreferencesChanged?.Invoke();
    }

    // ────────────── Offline analysis state ──────────────

    /// <summary>Whether an offline analysis pass is running; another render waits for it.</summary>
    public bool IsAnalysisRunning { get; private set; }

    /// <summary>The running offline analysis's progress, 0..1; null when none runs.</summary>
    public double? AnalysisProgress { get; private set; }

    // ────────────── Stem groups ──────────────

    /// <summary>
    /// Mixes 32-bit float stereo WAVs (the engine's renders) into one file at the given rate:
    /// sample by sample summed, as long as the longest input.
    /// </summary>
    private static void SumWavs(IReadOnlyList<string> inputs, string output, uint rate)
    {
        var streams = new List<(FileStream Stream, long Frames)>();
        try
        {
            foreach (var path in inputs)
            {
                var stream = File.OpenRead(path);
                var (inputRate, frames) = Mastering.MixAnalysis.ReadHeader(stream);
                streams.Add((stream, frames));
                if (inputRate != rate)
                    throw new InvalidDataException($"{Path.GetFileName(path)} is not at {rate} Hz.");
            }
            long total = streams.Count == 0 ? 0 : streams.Max(s => s.Frames);
            const int Block = 8192;
            var bytes = new byte[Block * 8];
            var left = new float[Block];
            var right = new float[Block];
            using var writer = new Stems.FloatWavWriter(output, checked((int)rate));
            for (long at = 0; at < total; at += Block)
            {
                int frames = (int)Math.Min(Block, total - at);
                Array.Clear(left, 0, frames);
                Array.Clear(right, 0, frames);
                foreach (var (stream, length) in streams)
                {
                    int own = (int)Math.Clamp(length - at, 0, frames);
                    if (own == 0) continue;
                    stream.ReadExactly(bytes, 0, own * 8);
                    for (int i = 0; i < own; i++)
                    {
                        left[i] += System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(i * 8));
                        right[i] += System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(i * 8 + 4));
                    }
                }
                writer.Write(left.AsSpan(0, frames), right.AsSpan(0, frames));
            }
        }
        finally
        {
            foreach (var (stream, _) in streams) stream.Dispose();
        }
    }

    // ────────────── Auto Mix listening ──────────────

    /// <summary>
    /// A stem's power in one frame, linear: its band levels (whole dB, -100 the floor) summed as
    /// power; 0 when every band is at the floor.
    /// </summary>
    private static double RmsAt(StemFeatures features, int frame)
    {
        double power = 0;
        foreach (var band in features.BandFrames)
            if (frame < band.Length && band[frame] > -100)
                power += Math.Pow(10, band[frame] / 10.0);
        return power;
    }

    // ────────────── Audio clips ──────────────

    /// <summary>
    /// The timeline beat at which a clip plays a second of its source: the inverse of
    /// <see cref="AudioClipModel.SourceSeconds"/>, found by bisection over the clip (that map runs
    /// one way, forwards or, reversed, backwards), so warp, repitch and reverse all count.
    /// </summary>
    private static double TimeAtSource(AudioClipModel clip, double seconds, double tempo)
    {
        double lo = 0, hi = clip.Length;
        bool rising = clip.SourceSeconds(hi, tempo) >= clip.SourceSeconds(lo, tempo);
        for (int i = 0; i < 60 && hi - lo > 1e-9; i++)
        {
            double mid = (lo + hi) / 2;
            if (clip.SourceSeconds(mid, tempo) < seconds == rising) lo = mid; else hi = mid;
        }
        return clip.Start + (lo + hi) / 2;
    }

    // ────────────── Closure scopes (members their users read) ──────────────

    private sealed partial class vm
    {
        /// <summary>A row of the old pattern is kept as a lane while the clip still plays notes on it.</summary>
        internal bool nht(PatternRow r) => c.Notes.Any(n => n.Pitch == r.Pitch);

        /// <summary>A pad takes over the settings of the old row on its pitch, under the pad's name.</summary>
        internal PatternRow nhu(PatternRow pad) =>
            p.Rows.FirstOrDefault(r => r.Pitch == pad.Pitch) is { } old ? old with { Name = pad.Name } : pad;
    }
}
