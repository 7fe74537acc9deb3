using System.Globalization;
using System.Linq;
using AlsaFen.Core.AutoMix;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;

namespace AlsaFen.Core;

/// <summary>Pure layer of explain-analyze — delta cards over chains of the same rendered host (spec
/// features-explain-analyze.md). No engine, no clock, no resources.</summary>
public static class ExplainCards
{
    public const string NoChangeText = "no measurable change";
    public const string MethodChain = "chain";
    public const string MethodBypass = "bypass";
    public const double TotalInfluence = 100;
    public const int MaxBandPhrases = 3;
    public static string Signed(double value, string format)
    {
        var magnitude = Math.Abs(value).ToString(format, CultureInfo.InvariantCulture);
        // A minus sign appears only when the formatted magnitude has a nonzero digit, so −0.04
        // with "0.0" prints "+0.0" rather than "−0.0".
        return (value < 0 && magnitude.Any(c => c is >= '1' and <= '9') ? "−" : "+") + magnitude;
    }

    /// Band index from a name. Accepts camelCase/spaced/capitalized input; throws when no band matches.
    public static int BandOf(string name)
    {
        // Letters and digits only, lowercased, so "Low Mid", "lowMid" and "low-mid" all yield the
        // same key.
        var key = new string(name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        for (var i = 0; i < AutoMixBands.Count; i++)
            if (new string(AutoMixBands.Names[i].Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray()) == key)
                return i;
        throw new ArgumentException("band must be one of: " + string.Join(", ", AutoMixBands.Names.Select(BandId)) + ".");
    }

    public static string BandId(string name)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Lower camelCase id from a spaced name, e.g. "Low Mid" becomes "lowMid"; assumes a
        // non-blank name.
        return parts[0].ToLowerInvariant() + string.Concat(parts.Skip(1).Select(p => char.ToUpperInvariant(p[0]) + p[1..].ToLowerInvariant()));
    }

    /// Tone bands of a delta that clear their thresholds, among bands within 50 dB of the loudest band on either side;
    /// empty when the change is flat across the audible bands (spread under 2× threshold) or a single audible band only
    /// tracks the level change.
    public static IReadOnlyList<int> ToneBands(ExplainDelta delta, ExplainThreshold threshold, ExplainFeatures after, ExplainFeatures before)
    {
        // Bands more than 50 dB below the loudest band of either side are ignored, e.g. loudest
        // −10 dB gives a gate of −60 dB.
        var gate = Math.Max(after.BandDb.Max(), before.BandDb.Max()) - 50;
        var audible = Enumerable.Range(0, AutoMixBands.Count).Where(b => after.BandDb[b] > gate || before.BandDb[b] > gate).ToList();
        if (audible.Count == 0) return [];
        var significant = audible.Where(b => Math.Abs(delta.BandDb[b]) >= threshold.BandDb[b]).ToList();
        if (significant.Count == 0) return [];
        var spread = audible.Max(b => delta.BandDb[b]) - audible.Min(b => delta.BandDb[b]);
        // A near-uniform shift across all audible bands reads as a level change, not a tone
        // change.
        if (audible.Count > 1 && spread < 2 * audible.Max(b => threshold.BandDb[b]))
            return [];
        // With one audible band, its change must differ from the loudness change by at least 2×
        // its threshold to count as tone.
        if (audible.Count == 1 && Math.Abs(delta.BandDb[audible[0]] - delta.LevelLu) < 2 * threshold.BandDb[audible[0]])
            return [];
        var ranked = new List<int>(); // largest change first; rising-band tie-break
        ranked.AddRange(significant.OrderByDescending(b => Math.Abs(delta.BandDb[b])).ThenBy(b => b));
        return ranked;
    }
    /// Summary invariant (spec features-explain.md): no-change iff no significant property moved; Influence = Σ over moved
    /// dimensions of normalized magnitude.
    public static ExplainCard Card(ulong deviceId, string name, string type, int index, ExplainFeatures after, ExplainFeatures before, ExplainThreshold threshold)
    {
        var delta = ExplainDelta.Between(after, before);
        // Silence on either side bypasses the thresholds; any appearance or disappearance of sound
        // gets the full influence.
        if (before.IsSilent && after.IsSilent)
            return new(deviceId, name, type, index, ExplainCardState.NoChange, ExplainDelta.Zero, [], 0);
        if (before.IsSilent)
            return new(deviceId, name, type, index, ExplainCardState.Changes, delta, ["makes the sound (silence before it)"], TotalInfluence);
        if (after.IsSilent)
            return new(deviceId, name, type, index, ExplainCardState.Changes, delta, ["silences the signal"], TotalInfluence);
        var changes = new List<string>();
        var toneBands = ToneBands(delta, threshold, after, before);
        foreach (var band in toneBands.Take(MaxBandPhrases))
            changes.Add(Signed(delta.BandDb[band], "0.0") + " dB " + AutoMixBands.Names[band]);
        // Only the largest tone band counts toward influence, however many bands moved.
        var influence = toneBands.Count > 0 ? Math.Abs(delta.BandDb[toneBands[0]]) : 0;
        // Width is scaled down by 5 and crest by 2 so these dimensions weigh comparably to dB and
        // LU; e.g. +20 % width adds 4.
        if (Math.Abs(delta.WidthPercent) >= threshold.WidthPercent) { changes.Add(Signed(delta.WidthPercent, "0") + " % width"); influence += Math.Abs(delta.WidthPercent) / 5; }
        if (Math.Abs(delta.LevelLu) >= threshold.LevelLu) { changes.Add(Signed(delta.LevelLu, "0.0") + " LU"); influence += Math.Abs(delta.LevelLu); }
        if (Math.Abs(delta.CrestDb) >= threshold.CrestDb) { changes.Add(Signed(delta.CrestDb, "0.0") + " dB crest"); influence += Math.Abs(delta.CrestDb) / 2; }
        // Influence is rounded to 3 places so ranking ties are stable.
        return changes.Count > 0
            ? new(deviceId, name, type, index, ExplainCardState.Changes, delta, changes, Math.Round(influence, 3))
            : new(deviceId, name, type, index, ExplainCardState.NoChange, delta, [], 0);
    }

    /// Total order of cards: changes before no-change, influence desc, then chain index.
    public static IReadOnlyList<ExplainCard> Rank(IEnumerable<ExplainCard> cards) =>
        cards.OrderBy(c => c.State == ExplainCardState.Changes ? 0 : 1)
            .ThenByDescending(c => c.Influence)
            .ThenBy(c => c.Index)
            .ToList();

    /// Rank culprits for one band: removed effects that lower the band are primary (Significant when |ΔB| reaches the band threshold), insignificant effects follow, raising effects come last.
    public static IReadOnlyList<ExplainCulprit> Culprits(ExplainChainResult chain, int band) =>
        RankCulprits(chain.Cards.Where(c => c.Removed != null).OrderBy(c => c.Index)
            .Select(c => new ExplainCulprit(c.DeviceId, c.Name, -c.Removed!.BandDb[band], Math.Abs(c.Removed.BandDb[band]) >= chain.Threshold.BandDb[band])));

    /// Culprit→exonerator order: significant lowerers first, insignificant next, significant raisers last; within a group
    /// larger LowersDb first (significant only), ties keep input order.
    public static IReadOnlyList<ExplainCulprit> RankCulprits(IEnumerable<ExplainCulprit> culprits) =>
        culprits.Select((c, i) => (Culprit: c, Index: i))
            .OrderBy(x => !x.Culprit.Significant ? 1 : x.Culprit.LowersDb > 0 ? 0 : 2)
            .ThenByDescending(x => x.Culprit.Significant ? x.Culprit.LowersDb : 0)
            .ThenBy(x => x.Index)
            .Select(x => x.Culprit)
            .ToList();
}
