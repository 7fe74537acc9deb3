using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.AutoMix
{
    /// <summary>
    /// Two whole-project audits: a delay whose feedback never comes down, and two hard
    /// compressors stacked on one part where one would serve.
    /// </summary>
    /// <remarks>
    /// Both are structural: the runaway delay is checked regardless of what is in it, and
    /// the stacked compressors need to see a track's devices as a chain, in order. A
    /// bypassed device is inert. One card per offence: the first instance is the one that
    /// runs, and the bypass fix switches off the second.
    /// </remarks>
    public static class AutoMixChainCards
    {
        /// <summary>From here a delay rings instead of fading.</summary>
        public const double RunawayFeedback = 0.85;

        /// <summary>The fix: a few clear repeats, the time and the mix kept.</summary>
        public const double SafeFeedback = 0.6;

        /// <summary>A squash (and past it): at this ratio or more a stage is hard.</summary>
        public const double StackedRatio = 4.0;

        /// <summary>How hard it has to bite that squash for the second one to be the problem.</summary>
        public const double StackedThresholdDb = -24.0;

        /// <summary>Each of the pair, after: two gentle stages, same control, more life.</summary>
        public const double EasedStackRatio = 3.0;

        /// <summary>And the onset is moved up by this much, so its start still hits.</summary>
        public const double StackEaseDb = 6.0;

        /// <summary>
        /// Invariant culture keeps ratios and percentages formatted the same on every machine.
        /// </summary>
        private static string T(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// These roles are exempt from the stacked-compressor check.
        /// </summary>
        private static bool IsDrum(AutoMixRole r) => r is AutoMixRole.Kick or AutoMixRole.Snare
            or AutoMixRole.Percussion or AutoMixRole.Drums;

        /// <summary>The runaway delay.</summary>
        /// <remarks>
        /// The master can ring too, and routes every stem, so it is checked as a source of
        /// its own rather than being swept into each track's chain: a feedback card on a
        /// track is about what that track sends, and the master one about what everything
        /// adds up to, and they are different fixes.
        /// </remarks>
        public static IEnumerable<AutoMixFinding> RunawayDelay(Project project)
        {
            // Muted tracks are skipped, but the master is always appended under id 0 whatever its
            // state. This means a track id of 0 would be indistinguishable from the master.
            foreach (var (id, name, chain) in project.Tracks.Where(t => !t.Mute)
                .Select(t => (t.Id, t.Name, t.Devices))
                .Append((0ul, "Master", project.Master.Devices)))
            {
                // A delay without a feedback value counts as 0.35, below the trigger, so it is
                // never flagged.
                foreach (var d in chain.Where(d =>
                    d.Type == "delay" && !d.Bypass
                    && (d.Param("feedback") ?? 0.35) >= RunawayFeedback))
                {
                    // This must use the same 0.35 default as the filter, so the text and severity
                    // describe the value that matched.
                    var fb = d.Param("feedback") ?? 0.35;
                    // Severity rises from 0.2 at the 0.85 trigger by twice the excess and is
                    // clamped to 0.45. Feedback 0.95 gives 0.4, and 0.975 or more stays at 0.45.
                    // The master's id 0 lists no track ids but is still the target of the fix.
                    yield return new AutoMixFinding(
                        $"runaway:{id}:{d.Id}",
                        AutoMixFindingKind.ToolMisuse,
                        Math.Round(Math.Clamp(0.2 + (fb - RunawayFeedback) * 2.0, 0.2, 0.45), 3),
                        T($"{d.Name ?? "Delay"} on {name} feeds back {fb * 100:0} %: its echoes hardly fade"),
                        "Each echo comes back almost as loud as the one before: they stack up "
                        + "over the next notes, blur the part and can build into noise.",
                        id == 0 ? Array.Empty<ulong>() : new[] { id },
                        new[] { new AutoMixFix("feedback",
                            T($"Feedback {SafeFeedback * 100:0} %"),
                            "A few clear repeats that die away; the time and the mix stay.",
                            new[] { new AutoMixSetDeviceParam(id, d.Id, "feedback", SafeFeedback) }) });
                }
            }
        }

        /// <summary>Two hard compressors stacked on one part.</summary>
        /// <remarks>
        /// On the stem's own track. Silent stems are skipped, and drum parts are exempt
        /// rather than judged. Compressors keyed by a sidechain are not counted.
        /// </remarks>
        public static IEnumerable<AutoMixFinding> DoubleCompression(
            IReadOnlyList<AutoMixStem> stems,
            IReadOnlyDictionary<ulong, AutoMixRole> roles,
            Project project)
        {
            // Several stems on one track would each repeat the same card id.
            foreach (var stem in stems.Where(s => !s.Features.IsSilent))
            {
                // Only a known drum role exempts a stem. A stem with no role entry is judged like
                // any other part.
                if (roles.TryGetValue(stem.TrackId, out var role) && IsDrum(role)) continue;
                var track = project.FindTrack(stem.TrackId);
                // A stem whose track is not in the project yields nothing.
                if (track is null) continue;
                // Order is the chain: the first stacked one is kept, and the bypass fix
                // switches off the second.
                var squash = track.Devices.Where(d =>
                    d.Type == "compressor" && !d.Bypass && d.Sidechain is null
                    && (d.Param("ratio") ?? 4.0) >= StackedRatio
                    && (d.Param("threshold") ?? -18.0) <= StackedThresholdDb)
                    .ToList();
                if (squash.Count < 2) continue;
                // Only the first two matching compressors form the card. A third stays untouched
                // by both fixes, and each track yields at most one card because the id is per
                // track.
                var (outer, inner) = (squash[0], squash[1]);
                yield return new AutoMixFinding(
                    $"stacked:{track.Id}",
                    AutoMixFindingKind.Tone,
                    0.25,
                    T($"{track.Name} is compressed twice: {outer.Name ?? "Compressor"} and {inner.Name ?? "Compressor"}, both {outer.Param("ratio") ?? 4:0.#}:1 or more"),
                    "Two hard compressors in a row multiply: the second flattens what the first "
                    + "already flattened, and the part loses its life twice over.",
                    new[] { track.Id },
                    new[]
                    {
                        new AutoMixFix("bypass",
                            T($"Bypass {inner.Name ?? "the second compressor"}"),
                            "The first keeps the part in hand; the second is bypassed, not removed.",
                            new[] { new AutoMixBypassDevice(track.Id, inner.Id) }),
                        new AutoMixFix("ease",
                            T($"Ease both to {EasedStackRatio:0}:1, thresholds {StackEaseDb:0} dB higher"),
                            "Two gentle stages instead of two hard ones: the same control, more life.",
                            [.. Ease(outer), .. Ease(inner)]),
                    });

                // Local helper capturing track. The raised threshold is capped at 0 dB, so -30
                // becomes -24 but -3 becomes 0, not +3.
                AutoMixSetDeviceParam[] Ease(DeviceModel d) => new[]
                {
                    new AutoMixSetDeviceParam(track.Id, d.Id, "ratio", EasedStackRatio),
                    new AutoMixSetDeviceParam(track.Id, d.Id, "threshold",
                        Math.Min(0.0, (d.Param("threshold") ?? -18.0) + StackEaseDb)),
                };
            }
        }
    }
}
