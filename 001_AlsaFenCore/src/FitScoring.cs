using System.Globalization;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Model;
using AlsaFen.Core.Music;

namespace AlsaFen.Core;

/// <summary>
/// Turns two feature vectors into a fit score, each term on its own and the share of the weight
/// that term carried staying on the breakdown so a browser can show both. Pure: it reads no
/// file and knows nothing about the server, so the relative order is testable on its own. The
/// weights are a first guess and the breakdown is how they get tuned by ear.
/// </summary>
public static class FitScoring
{
    public const double SimilarityWeight = 0.35;
    public const double KeyWeight = 0.20;
    public const double TempoWeight = 0.15;
    public const double MaskingWeight = 0.20;
    public const double KickWeight = 0.10;

    private static readonly string[] NoteNames =
        ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];

    // A note in a key the mix plainly is not is a wrong note, not a half-right one, so off the
    // scale is 0.1 rather than 0.5 — half credit reads as "fine" when it plays a semitone off.
    public const double KeyRoot = 1.0;
    public const double KeyFifth = 0.9;
    public const double KeyInScale = 0.75;
    public const double KeyOutside = 0.1;
    public const double MinPitchConfidence = 0.5;

    // A fraction of the user's tempo plus half and double time, each discounted a little so a
    // sample at the exact tempo still wins.
    public const double TempoTolerance = 0.12;
    public const double HalfTimeFactor = 0.9;

    // Within this many dB of the loudest band counts as sitting in the mix at all, after that
    // the band is clear. Silent is -90 dB, well below any real signal.
    public const double MaskingRangeDb = 24.0;
    public const double MaskingSilentDb = -90.0;
    public const double MaskingClear = 0.15;

    public static string PitchClassName(int note)
    {
        return NoteNames[((note % 12) + 12) % 12];
    }

    public static string NoteName(int note)
    {
        return PitchClassName(note) + (note / 12 - 1).ToString(CultureInfo.InvariantCulture);
    }

    public static double Hz(int note)
    {
        return 440.0 * Math.Pow(2.0, (note - 69) / 12.0);
    }

    /// <summary>
    /// The total, the breakdown, and what a bad total costs in it: a header that reads "0.92"
    /// while every term was 0.89 is not a passing grade, it is a missing feature, so a component
    /// carries the share of the loss it took.
    /// </summary>
    public static FitScore Score(
        SampleFitAnalysis reference, SampleFitAnalysis candidate, string candidatePath, FitMixContext context)
    {
        (FitPart Part, double Weight, (double Score, string Reason)? Result)[] parts =
        [
            (FitPart.Similarity, SimilarityWeight, Similarity(reference, candidate)),
            (FitPart.Key, KeyWeight, Key(candidate, candidatePath, context)),
            (FitPart.Tempo, TempoWeight, Tempo(candidate, candidatePath, context)),
            (FitPart.Masking, MaskingWeight, Masking(candidate, context)),
            (FitPart.Kick, KickWeight, Kick(candidate, candidatePath, context))
        ];

        // Only the terms that produced a result share the weight, so a sample with no readable key
        // or tempo is scored on what could be read rather than losing those terms outright. With
        // only similarity (0.35) and masking (0.20) present, the total is their weighted sum
        // divided by 0.55.
        var weight = parts.Where(p => p.Result is not null).Sum(p => p.Weight);
        var total = weight > 0 ? parts.Where(p => p.Result is not null).Sum(p => p.Weight * p.Result!.Value.Score) / weight : 0.0;
        var components = parts.Select(p =>
        {
            if (p.Result is not { } result)
            {
                // An absent term keeps its weight on the breakdown but has no score, reason or
                // loss, so a browser can show it as unread rather than as zero.
                return new FitComponent(p.Part, null, p.Weight, "");
            }

            // The loss is this term's share of the shortfall from 1.0. For example, masking
            // scoring 0.5 out of a present weight of 0.55 costs 0.20 / 0.55 × 0.5 ≈ 0.18 of the
            // total, so the losses across components add up to 1 − total.
            var loss = p.Weight / weight * (1.0 - result.Score);
            // Only a masking reason that names a band gets the cost appended; "clear of the mix"
            // and every other term keep their reason as it is.
            var reason = p.Part == FitPart.Masking && result.Reason.StartsWith("masks", StringComparison.Ordinal)
                ? $"{result.Reason} −{loss.ToString("0.00", CultureInfo.InvariantCulture)}"
                : result.Reason;
            return new FitComponent(p.Part, Math.Round(result.Score, 4), p.Weight, reason) { Loss = Math.Round(loss, 4) };
        }).ToList();

        // Weighted averages of scores in 0..1 already fall in range; the clamp only guards a
        // cosine similarity that comes back negative.
        return new FitScore(Math.Round(Math.Clamp(total, 0.0, 1.0), 4), components);
    }

    /// <summary>The best of the library, ties broken by path so two unranked analyses list alike.</summary>
    public static IReadOnlyList<(string Path, FitScore Score)> Rank(
        IEnumerable<(string Path, FitScore Score)> scored, int limit)
    {
        // Ordinal path order makes equal totals list the same way on every machine and culture.
        return scored
            .OrderByDescending(s => s.Score.Total)
            .ThenBy(s => s.Path, StringComparer.Ordinal)
            .Take(Math.Max(0, limit))
            .ToList();
    }

    public static (double Score, string Reason)? Similarity(SampleFitAnalysis? reference, SampleFitAnalysis candidate)
    {
        if (reference is null)
        {
            return null;
        }

        var similarity = new SampleEmbedding(reference.Embedding).CosineSimilarity(
            new SampleEmbedding(candidate.Embedding));
        return (similarity, $"similar {(int)Math.Round(similarity * 100)}%");
    }

    /// <summary>
    /// The sample's note, by the detector's word when it has a confident one and by its name
    /// when it does not. A transient carries no confident reading, so without the name a kick
    /// named F# minor would have no pitch class here at all.
    /// </summary>
    public static int? PitchClass(SampleFitAnalysis candidate, string path)
    {
        if (candidate.MidiNote is { } note && candidate.PitchConfidence >= MinPitchConfidence)
        {
            return note % 12;
        }

        var named = SampleTags.Key(Path.GetFileNameWithoutExtension(path));
        if (named is null)
        {
            return null;
        }

        // "F# minor" into the names the rest of this file speaks; a flat becomes the sharp below.
        var name = named[..named.IndexOf(' ')];
        // A flat becomes the sharp a semitone below its letter. For example, "Bb" takes the index
        // of "B" (11), adds 11 and wraps to 10, which is "A#". A letter not in the table gives −1
        // + 11 = 10 as well, so only well-formed names should reach this line.
        name = name.Length == 2 && name[1] == 'b' ? NoteNames[(Array.IndexOf(NoteNames, name[..1]) + 11) % 12] : name;
        var pitch = Array.IndexOf(NoteNames, name);
        // Anything still not in the table, such as a double sharp, yields no pitch class, and the
        // key term drops out.
        return pitch >= 0 ? pitch : null;
    }

    public static (double Score, string Reason)? Key(SampleFitAnalysis candidate, string path, FitMixContext context)
    {
        if (PitchClass(candidate, path) is not { } pitch)
        {
            return null;
        }

        // The double modulo keeps the interval in 0..11 when the pitch sits below the root.
        var interval = ((pitch - context.Root) % 12 + 12) % 12;
        var name = NoteNames[pitch];
        if (interval == 0)
        {
            return (KeyRoot, $"key ✓ {name} root");
        }

        // This is checked after the root but before the fifth, so a sample on the bass note is
        // never marked down to the fifth's step.
        if (context.BassNote is { } bass && ((bass % 12) + 12) % 12 == pitch)
        {
            // A sample on the bass note fits as well as one on the root, so it takes the
            // root's step rather than a quieter tone of its own.
            return (KeyRoot, $"key ✓ {name} bass note");
        }

        if (interval == 7)
        {
            return (KeyFifth, $"key ✓ {name} fifth");
        }

        return MusicalScale.Contains(pitch, context.Root, context.Scale)
            ? (KeyInScale, $"key ✓ {name}")
            : (KeyOutside, $"key ✗ {name}");
    }

    /// <summary>The sample's bpm as a loop, or null when it has no tempo worth comparing.</summary>
    public static double? LoopBpm(SampleFitAnalysis candidate, string path, double projectTempo)
    {
        if (LoopTempo.BpmFromName(Path.GetFileNameWithoutExtension(path)) is { } named)
        {
            return named;
        }

        if (candidate.BeatBpm is not { } bpm || candidate.Seconds < 1)
        {
            return null;
        }

        var guess = LoopTempo.Guess(path, candidate.Seconds, bpm, projectTempo);
        return guess is { IsLoop: true } ? guess.Bpm : null;
    }

    public static (double Score, string Reason)? Tempo(SampleFitAnalysis candidate, string path, FitMixContext context)
    {
        if (context.Tempo <= 0 || LoopBpm(candidate, path, context.Tempo) is not { } bpm)
        {
            return null;
        }

        var best = (Score: 0.0, Reason: "");
        var bestRelation = 1.0;
        // The relations are tried in order, and a later one replaces the earlier only when it is
        // strictly better, so a tie keeps the exact tempo.
        foreach (var relation in new[] { 1.0, 0.5, 2.0 })
        {
            // The score falls linearly to zero at a 12% error. At a project tempo of 120, a 90 bpm
            // loop has no exact match, but doubled to 180 it is 50% off, which also clamps to
            // zero. A 62 bpm loop doubled to 124 is 3.3% off, giving 0.72 × 0.9 ≈ 0.65.
            var score = Math.Clamp(1.0 - Math.Abs(bpm * relation / context.Tempo - 1.0) / TempoTolerance, 0.0, 1.0)
                        * (relation == 1.0 ? 1.0 : HalfTimeFactor);
            if (score > best.Score)
            {
                (best, bestRelation) = ((score, string.Empty), relation);
            }
        }

        var text = bpm.ToString("0.##", CultureInfo.InvariantCulture);
        // The pass/fail mark reuses the in-scale step of 0.75 as its threshold. A relation of 2.0
        // means the loop runs at half the project tempo, hence "half time".
        return best.Score >= KeyInScale
            ? (best.Score, bestRelation == 1.0 ? $"tempo ✓ {text}" : bestRelation > 1.0 ? $"tempo ✓ {text} half time" : $"tempo ✓ {text} double time")
            : (best.Score, $"tempo ✗ {text} vs {context.Tempo.ToString("0.##", CultureInfo.InvariantCulture)}");
    }

    /// <summary>
    /// Each band's fill through the masking rule's own range. A scoring-side band, not the
    /// mixer's, because it wants six numbers instead of six rows.
    /// </summary>
    public static double[]? BandFill(double[]? mixBandDb)
    {
        if (mixBandDb is null || mixBandDb.Length != 6)
        {
            return null;
        }

        var top = mixBandDb.Max();
        // A silent or non-finite mix has nothing to mask against, so the term drops out instead of
        // dividing a range that has no top.
        return !double.IsFinite(top) || top <= MaskingSilentDb
            ? null
            : mixBandDb.Select(db => Math.Clamp((db - (top - MaskingRangeDb)) / MaskingRangeDb, 0.0, 1.0)).ToArray();
    }

    public static (double Score, string Reason)? Masking(SampleFitAnalysis candidate, FitMixContext context)
    {
        if (BandFill(context.MixBandDb) is not { } fill)
        {
            return null;
        }

        // Normalised so the term is about where the sample's energy goes, not how loud it is.
        var own = candidate.BandShares;
        var ownTotal = own.Sum();
        if (ownTotal <= 1e-9)
        {
            return null;
        }

        var worst = -1.0;
        var dominant = 0;
        var score = 0.0;
        for (var i = 0; i < 6; i++)
        {
            // Each term is the sample's share of its energy in a band times how full the mix is
            // there, so the sum stays within 0..1 and equals 1 only when all the energy lands in
            // the loudest band.
            var overlap = own[i] / ownTotal * fill[i];
            score += overlap;
            if (overlap > worst)
            {
                (dominant, worst) = (i, overlap);
            }
        }

        score = Math.Clamp(score, 0.0, 1.0);
        // Below 0.15 overlap the reason names no band; the returned score is the inverse of the
        // overlap.
        return (1.0 - score, score < MaskingClear ? "clear of the mix" : $"masks {AutoMixBands.Names[dominant]}");
    }

    public static bool IsKick(SampleFitAnalysis candidate, string path)
    {
        // The file's own word counts first, because a name only answers for itself.
        var named = TrackRoles.FromName(path);
        return named.Known
            ? named.Role == TrackRole.Kick
            : TrackRoles.FromSound(new SampleEmbedding(candidate.Embedding), candidate.Seconds).Role == TrackRole.Kick;
    }

    /// <summary>
    /// The two things a kick has to get near the bass for: its lows against the bass's lows
    /// and its tail pitched with the bass, or with the root when the mix has no bass note.
    /// Null when the sample is not a kick or neither can be read.
    /// </summary>
    public static (double Score, string Reason)? Kick(SampleFitAnalysis candidate, string path, FitMixContext context)
    {
        if (!IsKick(candidate, path))
        {
            return null;
        }

        var terms = new List<double>();
        var reasons = new List<string>();
        if (candidate.TailNote is { } kick)
        {
            // Without a bass note, the root is placed two octaves up (note + 24) to stand in for a
            // bass register.
            var halftones = KickBassCheckLayout.Interval(Hz(context.BassNote ?? context.Root + 24), Hz(kick));
            var target = context.BassNote is not null ? "bass" : "root";
            terms.Add(halftones switch
            {
                0 => 1.0,
                // A fifth above or below is the most common bass pitching in the genre and
                // still leaves the tail audibly part of the line.
                -5 or 5 => 0.7,
                // A semitone or a tritone off clashes with the line.
                -6 or -1 or 1 => 0.0,
                _ => 0.3
            });
            reasons.Add(halftones == 0
                ? $"kick tail {NoteName(kick)} in tune with the {target}"
                : $"kick tail {NoteName(kick)} {(halftones > 0 ? "−" : "+")}{Math.Abs(halftones)} st to the {target}");
        }

        // The share of the kick's lows that lands in the same two low bands the mix's bass is
        // making.
        if (context.BassBandDb is { Length: 6 } bassBand && candidate.BandShares[0] + candidate.BandShares[1] > 0.05)
        {
            var low = candidate.BandShares[0] + candidate.BandShares[1];
            // The bass bands arrive in dB and are turned into power so they can be split into
            // shares.
            var bassLow = Math.Pow(10.0, bassBand[0] / 10.0);
            var bassHigh = Math.Pow(10.0, bassBand[1] / 10.0);
            if (bassLow + bassHigh > 1e-9)
            {
                // The sum of per-band minimums of the two normalised low splits is their overlap
                // in 0..1. For example, a kick split 0.8/0.2 against a bass split 0.5/0.5 overlaps
                // 0.5 + 0.2 = 0.7.
                var shared = Math.Min(candidate.BandShares[0] / low, bassLow / (bassLow + bassHigh))
                             + Math.Min(candidate.BandShares[1] / low, bassHigh / (bassLow + bassHigh));
                terms.Add(1.0 - Math.Clamp(shared, 0.0, 1.0));
                reasons.Add($"lows overlap the bass {(int)Math.Round(shared * 100)}%");
            }
        }

        return terms.Count == 0 ? null : (terms.Average(), string.Join(", ", reasons));
    }
}
