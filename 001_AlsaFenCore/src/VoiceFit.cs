using System.Collections.Generic;
using System.Linq;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

/// <summary>the analysis a sample carries for judging its fit: the audio embedding
/// (<paramref name="Embedding"/>), its band shares (<paramref name="BandShares"/>), the
/// pitch estimate (<paramref name="MidiNote"/>/<paramref name="PitchConfidence"/>), the
/// note of its tail (<paramref name="TailNote"/>), its length (<paramref name="Seconds"/>)
/// and its beat tempo (<paramref name="BeatBpm"/>). <see cref="IsValid"/> is false when the
/// embedding or the band shares don't have the expected size, so the sample cannot be judged.</summary>
public sealed record SampleFitAnalysis(
    float[] Embedding,
    double[] BandShares,
    int? MidiNote,
    double PitchConfidence,
    int? TailNote,
    double Seconds,
    double? BeatBpm)
{
    /// <summary>
    /// Both sizes must match exactly; a larger or smaller array makes the sample invalid, and an
    /// empty embedding is never valid.
    /// </summary>
    public bool IsValid => Embedding.Length == 64 && BandShares.Length == 6;
}

/// <summary>the harmonic + rhythmic role this project's music gives a sampler part — the
/// tension the fit trades off: the part should be IN the key, and useful rather than a
/// lone rubato drone.</summary>
public sealed record FitMixContext(double Tempo, int Root, MusicalScaleKind Scale)
{
    /// <summary>MIDI note of the part's single bass note, or null when the part isn't there.</summary>
    public int? BassNote { get; init; }

    /// <summary>mix frequency profile (the whole mix ex this part), dB per band; null when
    /// nothing is on.</summary>
    public double[]? MixBandDb { get; init; }

    /// <summary>the bass part's frequency profile, same bands — null when no bass part.</summary>
    public double[]? BassBandDb { get; init; }

    /// <summary>where <see cref="MixBandDb"/> came from — "mix" for an actual render,
    /// "score" when there's music but nothing was rendered (synthesized bass), "none" for
    /// empty bands. The log carries it so a proposal made over synthesized priors can say so.</summary>
    public string Source { get; init; } = "none";

    /// <summary>bar range (relative to the section start) the music would run over, how
    /// many other parts are on across it, and the render's own length in seconds; left at
    /// "nothing" when no render was taken.</summary>
    public double From { get; init; }
    /// <summary>
    /// From and To stay 0 when no render was taken, so an empty range means no render rather than a
    /// range starting at bar zero.
    /// </summary>
    public double To { get; init; }
    /// <summary>
    /// Tracks counts the other parts across the range only, so 0 means the part plays alone there.
    /// </summary>
    public int Tracks { get; init; }
    /// <summary>
    /// RenderSeconds is the render's own length, independent of the From/To bar range.
    /// </summary>
    public double RenderSeconds { get; init; }
    public string? Note { get; init; }
}

/// <summary>one part's verdict on a knob draft: its value (the part's own measurement, for
/// the log — null when its dimension isn't measurable), the weight it carries in the total,
/// its loss in [0,1], and a short reason for the log's summary ("tuned", "bright", "pitch?").</summary>
public sealed record FitComponent(FitPart Part, double? Value, double Weight, string Reason)
{
    /// <summary>0 = fits, 1 = off.</summary>
    public double Loss { get; init; }
}

/// <summary>the scored fit of one candidate: the weighted total and every part's
/// component.</summary>
public sealed record FitScore(double Total, IReadOnlyList<FitComponent> Components)
{
    /// <summary>
    /// Throws when no component carries this part, so every FitScore is expected to hold one
    /// component per part the caller asks for.
    /// </summary>
    public FitComponent Part(FitPart part) => Components.First(c => c.Part == part);
    /// <summary>the log's one-line reading, e.g. "tuned 0.02 · bass 36 clear · pitch!" —
    /// every part with something to say about this draft, in fit's fixed part order.</summary>
    public string Summary => string.Join(" · ", Components
        .Where(c => c.Part != FitPart.Surplus && c.Value is not null && c.Reason.Length > 0)
        .Select(c => c.Reason));
}
