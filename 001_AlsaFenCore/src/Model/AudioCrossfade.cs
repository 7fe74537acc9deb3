/*
 * Finds crossfades between neighbouring audio clips. Find sorts clips by start and passes each
 * adjacent pair of audio clips to Between, which returns a crossfade only when the overlap length
 * equals both the outgoing and incoming fade and their shapes and curves agree. Center is the
 * midpoint of the overlap.
 */
namespace AlsaFen.Core.Model;

using AlsaFen.Engine;

/// <summary>
/// An audio overlap whose outgoing and incoming fades match in length, shape and curve. Detection
/// is derived from clip data.
/// </summary>
public sealed record AudioCrossfade(ulong LeftId, ulong RightId, double Center, double Length)
{
    public AudioFadeShape Shape { get; init; }
    public double Curve { get; init; }
    public double Start => Center - Length / 2d;
    public double End   => Center + Length / 2d;

    public static AudioCrossfade? Between(AudioClipModel left, AudioClipModel right)
    {
        // Overlap length: a left clip ending at 10 and a right clip starting at 8 give 2, centred
        // at 9.
        double length = left.End - right.Start;
        if (!(length > 1e-9) || !(left.Start < right.Start) ||
            !(left.End < right.End) || !(Math.Abs(left.FadeOut - length) < 1e-8) ||
            !(Math.Abs(right.FadeIn - length) < 1e-8) || left.FadeOutShape != right.FadeInShape ||
            !(Math.Abs(left.FadeOutCurve - right.FadeInCurve) < 1e-8))
            return null;
        return new AudioCrossfade(left.Id, right.Id, (left.End + right.Start) / 2d, length)
        { Shape = left.FadeOutShape, Curve = left.FadeOutCurve };
    }

    public static IReadOnlyList<AudioCrossfade> Find(IEnumerable<ClipModel> clips)
    {
        ClipModel[] ordered = clips.OrderBy(c => c.Start).ToArray();
        var result = new List<AudioCrossfade>();
        // Only consecutive clips in start order are paired, so any non-audio clip between two
        // audio clips prevents detection.
        for (int i = 1; i < ordered.Length; i++)
            if (ordered[i - 1] is AudioClipModel left && ordered[i] is AudioClipModel right &&
                Between(left, right) is { } crossfade)
                result.Add(crossfade);
        return result;
    }
}
