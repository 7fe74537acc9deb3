/*
 * Turns per-clip results into one summary sentence. It reports the changed clips with the target
 * and the range of their changes, then how many clips were held back and why, then the skipped
 * clips counted by reason.
 */
namespace AlsaFen.Core.Editing;

/// <summary>Clip gains <em>at the time the batch ran</em>.</summary>
public sealed record ClipLevelReport(double? TargetDb, IReadOnlyList<ClipLevelEntry> Clips)
{
    /// <summary>The clips whose gain actually changed (matched, or clamped towards the match).</summary>
    public IEnumerable<ClipLevelEntry> Changed => Clips.Where(c => c.ChangeDb != 0);

    public string Summary
    {
        get
        {
            List<ClipLevelEntry> changed = Changed.ToList();
            // When any gain changed, the range runs from the smallest to the largest change, e.g.
            // changes −2.1 and +3.4 give "(−2.1…+3.4 dB)".
            string text = changed.Count > 0
                ? $"Matched {Count(changed.Count, "clip")} to {ClipLevels.Format(TargetDb.GetValueOrDefault())} dBFS RMS " +
                  $"({ClipLevels.FormatChange(changed.Min(c => c.ChangeDb))}…{ClipLevels.FormatChange(changed.Max(c => c.ChangeDb))} dB)."
                : TargetDb is null && Clips.Any(c => c.Status == ClipLevelStatus.AlreadyLevel)
                    ? "Only one clip could be measured: nothing to match it to."
                    : Clips.Any(c => c.Status == ClipLevelStatus.AlreadyLevel)
                        ? "Clip levels already match."
                        : "No clip levels changed.";

            int held = Clips.Count(c => c.Status is ClipLevelStatus.HeldByPeak or ClipLevelStatus.HeldByGainLimit);
            if (held > 0)
            {
                // The reason reads "peaks" when no clip hit the gain limit, "the gain limit" when
                // none hit a peak, and both otherwise.
                text += $" {Count(held, "clip")} held back by {(Clips.All(c => c.Status != ClipLevelStatus.HeldByGainLimit) ? "peaks" :
                                                               Clips.All(c => c.Status != ClipLevelStatus.HeldByPeak) ? "the gain limit" : "peaks or the gain limit")}.";
            }

            // Reasons appear in this fixed order and only when their count is nonzero, e.g.
            // "Skipped: 2 MIDI, 1 silent."
            List<string> skipped = new[]
            {
                (ClipLevelStatus.SkippedNotAudio, "MIDI"), (ClipLevelStatus.SkippedSilent, "silent"), (ClipLevelStatus.SkippedDisabled, "muted"),
                (ClipLevelStatus.Unavailable, "unreadable"), (ClipLevelStatus.Stale, "changed while measuring"),
            }.Select(k => (n: Clips.Count(c => c.Status == k.Item1), label: k.Item2)).Where(k => k.n > 0).Select(k => $"{k.n} {k.label}").ToList();
            if (skipped.Count > 0) text += " Skipped: " + string.Join(", ", skipped) + ".";

            return text;
        }
    }

    /// <summary>
    /// Any count but one takes a plural "s", so zero would read "0 clips".
    /// </summary>
    private static string Count(int n, string noun) => n == 1 ? "1 " + noun : $"{n} {noun}s";
}
