using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AlsaFen.Core.AutoMix;

/// <summary>Squashed drums: a kick or snare whose peaks stand too little over its body has lost its
/// attack to compression or limiting. The fix is a Transient Shaper in front of the row's Mix Space,
/// more attack with a little less sustain — only for rows no other card is shaping already.</summary>
public static class AutoMixPunch
{
    /// <summary>The name of the transient shaper device the fix adds.</summary>
    public const string DeviceName = "Auto Mix Punch";
    /// <summary>The crest, in dB, below which a kick or a snare is taken for squashed.</summary>
    public const double KickCrestDb = 12, SnareCrestDb = 11;
    /// <summary>The fewest onsets per second a row needs for the card.</summary>
    public const double MinHits = 1;

    /// <summary>
    /// Invariant culture keeps decimal points in the text the same for every locale.
    /// </summary>
    private static string T(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    public static IEnumerable<AutoMixFinding> Find(
        IReadOnlyList<AutoMixStem> stems,
        IReadOnlyDictionary<ulong, AutoMixRole> roles,
        Func<ulong, bool> shaped)
    {
        foreach (AutoMixStem s in stems)
        {
            // Only kick and snare rows are judged, and rows another card already shapes are left
            // alone so no second shaper is added.
            if (!roles.TryGetValue(s.TrackId, out AutoMixRole r) || r is not (AutoMixRole.Kick or AutoMixRole.Snare)
                || shaped(s.TrackId)) continue;
            double depth = r == AutoMixRole.Kick ? KickCrestDb : SnareCrestDb;
            StemFeatures f = s.Features;
            // Too few onsets per second means too few hits for the crest to speak for the attack.
            if (f.IsSilent || f.OnsetsPerSecond < MinHits || f.CrestDb >= depth) continue;
            // Each dB of missing crest asks for 0.1 more attack, held between 0.15 and 0.5; e.g. a
            // kick at 9 dB gives 0.3.
            double attack = Math.Round(Math.Clamp((depth - f.CrestDb) / 10.0, 0.15, 0.5), 2);
            yield return new AutoMixFinding(
                $"punch:{s.TrackId}", AutoMixFindingKind.Balance, Math.Min(0.5, 0.25 + (depth - f.CrestDb) / 20),
                T($"{s.Name} sounds squashed: its hits stand {f.CrestDb:0.0} dB over its body (a {r.ToString().ToLowerInvariant()} wants {depth:0} or more)"),
                "Its peaks barely rise over the rest of it — compressed or limited too hard — so it loses its knock and pushes the level instead.",
                [s.TrackId],
                [new AutoMixFix("punch",
                    T($"Give {s.Name} its attack back: Transient Shaper +{attack * 100:0} %"),
                    "A Transient Shaper in front of its Mix Space: more attack, a little less sustain; checked on the new render.",
                    [new AutoMixAddDevice(s.TrackId, "transient", DeviceName, new Dictionary<string, double>
                    {
                        ["attack"] = attack,
                        ["sustain"] = -0.1,
                    })])]);
        }
    }
}
