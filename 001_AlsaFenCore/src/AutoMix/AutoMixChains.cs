namespace AlsaFen.Core.AutoMix;

using AlsaFen.Core.External;
using System.Globalization;

// The turn from findings to action (docs/auto-mix.md §6). One EQ8 per track carries everything
// the EQ rules decided, the way the 8-band EQ serves as the native multiband processor; beside it
// a track gets at most a mono-lows imager, a transient shaper, a compressor, and the ducks and
// dips the conflicts allocated to it.
//
// EQ8 band roles: 1 low cut, 3 low mid bell, 4 presence, 7 high shelf (material above 6 kHz);
// the other bands stay off. The bass's low cut is read against the kick's fundamental, not assumed.
//
// Group and shared role chains are not written: chains go on the member tracks only.

public static class AutoMixChains
{
    public const string RackName = "Auto Mix";
    public const string EqName = "Auto Mix EQ";
    public const string CompressorName = "Auto Mix Compressor";
    public const string TransientName = "Auto Mix Transient";
    public const string MonoLowsName = "Auto Mix Mono Lows";

    // Trim ceiling in dB (docs/auto-mix.md §6.2).
    public const double MaxTrimDb = 12;

    // Allocation caps (§6.4, docs/auto-mix.md §3.3).
    public const double MaxBellCutDb = 4;
    public const double MinBellOverDb = 1.5;     // below this the bell is not worth an action
    public const double ShelfHz = 6000;
    public const double MaxShelfCutDb = 5;       // the air shelf never carves deeper than this
    public const double PresenceFloorDb = -18;   // stage template: presence / 2-6 kHz peak
    public const double MinPresenceUnderDb = 3;  // a near-plane voice must fall at least this far under the floor...
    public const double MaxPresenceUnderDb = 20; // ...and at most this far (beyond it the EQ is not mixing)
    public const double MaxPresenceLiftDb = 2.5; // the lift stays under the 1.5-3 dB-per-action limit

    // Transients (§6.5): crest and onset density.
    public const double MinTransientCrestDb = 10;
    public const double MinTransientHits = 0.5;  // onsets per second: hits, not a sustained wind

    // Section ducking (§6.4).
    public const double DuckToleranceDb = 1;     // within this of a rule's depth the duck is not refitted
    public const double MaxDuckStepDb = 6;       // one fit never deepens a threshold reduction by more than this

    // Bass keeping its body (§6.6).
    public const double BassCutOverKick = 1.25;  // the low cut sits 25 % above the kick's fundamental
    public const double BassMainOverCut = 1.2;   // ...and the bass's fundamental is at least 20 % above it

    // Width below the crossover: only where the stem actually sits low and is not mono (§6.6).
    public const double MinMonoLowShare = 0.05;

    // Anti-masking allocations per track. A track collecting more cuts is being patched rather than mixed.
    public const int MaxDipsPerTrack = 2;

    /// <summary>
    /// How many dB quieter <paramref name="target"/> is, in its level summed over the low bands when <paramref name="lows"/>
    /// is set and over all six bands otherwise, while <paramref name="key"/> bursts than while it does not. A burst frame is
    /// one where the key's level exceeds a tenth of its mean over its non-silent frames; the target's silent frames are
    /// skipped. NaN when either side has no frame left (auto-mix.md §6.4). It is what the injector measures before it
    /// writes a threshold.
    /// </summary>
    internal static double DuckedBy(StemFeatures target, StemFeatures key, bool lows)
    {
        var bands = lows ? new[] { 0, 1 } : Enumerable.Range(0, 6).ToArray();
        int n = Math.Min(target.BandFrames.Min(b => b.Length), key.BandFrames.Min(b => b.Length));
        // With the constant at 10, Pow(10, dB/10) turns each band's dB into power, so the bands
        // add as energy rather than as dB.
        double Crest(StemFeatures f, int i) => bands.Sum(b => Math.Pow(MinTransientCrestDb, f.BandFrames[b][i] / MinTransientCrestDb));
        var crest = Enumerable.Range(0, n).Select(i => Crest(key, i)).ToArray();
        // This is the mean over the key's non-silent frames only. If every frame is silent the
        // mean is 0, and the 1e-7 floor below keeps the burst test meaningful.
        double peak = crest.Where(p => p > 1e-7).DefaultIfEmpty(0).Average();
        // A burst is a key frame above a tenth of that mean power, which is 10 dB under it.
        double floor = Math.Max(1e-7, peak / MinTransientCrestDb);
        double at = 0, burst = 0; int na = 0, nb = 0;
        for (int i = 0; i < n; i++) {
            double r = Crest(target, i);
            // Frames where the target is silent count on neither side, so gaps in the target do
            // not inflate the difference.
            if (r <= 1e-9) continue;
            if (crest[i] > floor) { burst += r; nb++; } else { at += r; na++; }
        }
        // 10·log10 of quiet-side mean over burst-side mean. A positive result means the target
        // drops while the key bursts.
        return na > 0 && nb > 0
            ? MinTransientCrestDb * Math.Log10(at / na / (burst / nb))
            : double.NaN;
    }

    /// <summary>
    /// The change that makes the duckers close <paramref name="achieved"/> of the <paramref name="duck"/>'s intended
    /// <see cref="AutoMixAddDevice.DepthDb"/> instead of falling short of a shape its source never reached (auto-mix.md §6.4:
    /// ducking lands inside a tolerance of the rule's 4 to 6 dB, and the device must say what the level actually shows).
    /// A threshold-relative gate ducks by the full gap between its threshold and the arriving signal's blocks, so
    /// <paramref name="achieved"/> is the mean driver crest minus the mean receiver crest, in the same dB.
    /// </summary>
    internal static AutoMixAddDevice FitDuck(AutoMixAddDevice duck, double achieved)
    {
        // Returns null, which means keep the device as it is, for a non-compressor, a duck without
        // a depth, a NaN or infinite measurement, or a result already within 1 dB of the target.
        if (duck.Type != "compressor" || duck.DepthDb is not { } wanted || !double.IsFinite(achieved) || Math.Abs(wanted - achieved) <= DuckToleranceDb)
            return null;
        const string Threshold = "threshold", Ratio = "ratio";
        const double MinThreshold = -60;
        // A ratio of 1 or less would make the step formula divide by zero or flip its sign, so
        // such a duck is left alone.
        if (!duck.Params.TryGetValue(Threshold, out double threshold) || !duck.Params.TryGetValue(Ratio, out double ratio) || ratio <= 1)
            return null;
        // Moving the threshold by d changes the reduction by d·(ratio−1)/ratio, so the gap is
        // scaled back up. For example, wanted 5, achieved 3 and ratio 4 give a step of 2·4/3 ≈
        // 2.67 dB, taking −20 to −22.67. The clamp limits one fit to ±6 dB.
        double step = Math.Clamp((wanted - achieved) * ratio / (ratio - 1), -MaxDuckStepDb, MaxDuckStepDb);
        var set = duck.Params.ToDictionary(p => p.Key, p => p.Value);
        set[Threshold] = Math.Round(Math.Clamp(threshold - step, MinThreshold, 0), 2);
        // The params are copied before the threshold is set, so the caller's dictionary is never
        // changed. When rounding and clamping leave the threshold where it was, null reports that
        // nothing changed.
        return set[Threshold] != threshold ? duck with { Params = set } : null;
    }

    /// <summary>Whether <paramref name="name"/> is one of the device names the auto mix writes.</summary>
    public static bool IsOwnDevice(string name) => name is EqName or CompressorName or TransientName or MonoLowsName
        or "Auto Mix Duck" or "Auto Mix Dip" or "Auto Mix Low Cut" or "Auto Mix Shelf";

    // Report strings format numbers with the invariant culture: the culture of the machine the plan
    // ran on would write "-21.3 dB" on one and "-21,3 dB" on another, and a localised comma reads as a
    // range elsewhere in the line. The minus sign is U+2212 throughout (CATALOG.md).
    private static string T(FormattableString s) => s.ToString(CultureInfo.InvariantCulture).Replace('-', '−');

    /// <summary>
    /// The findings turned into one chain per track: mono lows, EQ, transient shaping and compression,
    /// then the ducks and dips the conflicts allocated, each with its reason.
    /// </summary>
    public static List<AutoMixChain> Build(
        IReadOnlyList<AutoMixStem> stems,
        IReadOnlyDictionary<ulong, AutoMixRole> roles,
        AutoMixPlan plan,
        IReadOnlyList<AutoMixConflict> conflicts)
    {
        // ToDictionary throws on a duplicate TrackId. The indexers on roles below throw for a stem
        // or conflict track that has no role.
        var byId = stems.ToDictionary(s => s.TrackId);
        var style = plan.Style ?? AutoMixTemplates.Find(plan.TemplateId)?.Style ?? AutoMixStyle.Common;
        // Only spectrum centers up to 100 Hz count for a kick, and the loudest kick fundamental
        // wins. The value is 0 when there is no kick, which turns off the bass low cut in Eq.
        double kickHz = stems.Where(s => roles[s.TrackId] == AutoMixRole.Kick).Select(s => Fundamental(s, 100)).Where(hz => hz > 0).DefaultIfEmpty(0).Max();
        bool hasLowRole = roles.Values.Any(r => r is AutoMixRole.Kick or AutoMixRole.Bass);

        var dips = new Dictionary<ulong, int>();
        var ducked = new HashSet<ulong>();
        var giving = stems.ToDictionary(s => s.TrackId, _ => new List<AutoMixAddDevice>());
        var why = stems.ToDictionary(s => s.TrackId, _ => new List<string>());

        // Anti-masking chains, worst finding first, so a track's two allocations are its two worst.
        foreach (var c in conflicts.OrderByDescending(c => c.Score))
        {
            // Only a clash in the two lowest bands between two low roles becomes a duck.
            // Everything else becomes a dip.
            bool low = c.Band <= 1 && AutoMixFindings.LowRoles.Contains(roles[c.A])
                                   && AutoMixFindings.LowRoles.Contains(roles[c.B]);
            // Low collisions act from a score of 0.3 and other clashes from 0.35.
            if (c.Score < (low ? 0.3 : 0.35)) continue;
            var (key, target) = AutoMixFindings.KeyAndTarget(c, byId, roles);
            double depth = AutoMixFindings.Depth(c.Score);
            if (low)
            {
                // Low collisions become a section duck: the target moves out of the way
                // exactly while the key sounds.
                if (!ducked.Add(target.TrackId)) continue;
                bool byLows = AutoMixFindings.DucksLows(roles[key.TrackId], roles[target.TrackId], style);
                // This overwrites depth only so the reason line reports the style's kick–bass
                // depth. DuckLows takes its depth from the style itself.
                if (byLows) depth = style.KickBassDuckDb;  // docs/auto-mix.md §8.1: kick against bass is ducked by the style's depth
                giving[target.TrackId].Add((AutoMixAddDevice)(byLows ? AutoMixFindings.DuckLows(key, target, style) : AutoMixFindings.Duck(key, target, depth, 500)).Actions[0]);
                why[target.TrackId].Add(T($"Ducks {depth:0} dB when {key.Name} hits."));
            }
            else
            {
                // The dip is skipped only when the role low cut could apply. Eq also requires the
                // stem's low share to reach the style's threshold, so a dip may be skipped without
                // a cut.
                if (c.Band <= 1 && hasLowRole && style.LowCutHz.ContainsKey(roles[target.TrackId])) continue;  // the low cut already says this
                // With MaxDipsPerTrack at 2, a third dip is dropped. Ducks do not count toward
                // this cap.
                if (dips.GetValueOrDefault(target.TrackId) >= AutoMixChains.MaxDipsPerTrack) continue;
                dips[target.TrackId] = dips.GetValueOrDefault(target.TrackId) + 1;
                giving[target.TrackId].Add((AutoMixAddDevice)AutoMixFindings.Dip(key, target, c.Band, depth).Actions[0]);
                why[target.TrackId].Add(T($"Dips {depth:0} dB in {c.BandName} while {key.Name} sounds."));
            }
        }

        // Leads and music not ducked yet are ducked under the kick, so it stays in front.
        if (style.MelodicDuckDb > 0 && stems.FirstOrDefault(s => roles[s.TrackId] == AutoMixRole.Kick) is { } kick)
            foreach (var hook in stems.Where(s => roles[s.TrackId] is AutoMixRole.Lead or AutoMixRole.Music)
                                      .Where(s => !ducked.Contains(s.TrackId)))
            {
                ducked.Add(hook.TrackId);
                giving[hook.TrackId].Add((AutoMixAddDevice)AutoMixFindings.Duck(kick, hook, style.MelodicDuckDb, 200).Actions[0]);
                why[hook.TrackId].Add(T($"Ducks {style.MelodicDuckDb:0} dB when {kick.Name} hits, so the kick stays in front."));
            }

        return stems.Select(stem =>
        {
            var role = roles[stem.TrackId];
            var entry = Table[role];
            var move = plan.Move(stem.TrackId);
            var plane = move?.Plane ?? AutoMixPlane.Middle;
            var devices = new List<AutoMixAddDevice>();
            var reasons = new List<string>();

            // The order of adds fixes the chain order: imager, EQ, transient shaper, compressor,
            // then the allocated ducks and dips.
            var mono = MonoLows(stem, role, style, reasons);
            if (mono is not null) devices.Add(mono);

            var eq = Eq(stem, role, plane, entry, style, hasLowRole, kickHz, reasons);
            if (eq is not null) devices.Add(eq);

            var transient = Transient(stem, plane, reasons);
            if (transient is not null) devices.Add(transient);

            var comp = Compressor(stem, plane, entry.Compression, reasons);
            if (comp is not null) devices.Add(comp);

            devices.AddRange(giving[stem.TrackId]);
            reasons.AddRange(why[stem.TrackId]);
            // A move's own room overrides the stage room for the role and plane.
            return new AutoMixChain(stem.TrackId, stem.Name, devices, move?.Room ?? AutoMixStage.Room(role, plane, style), 0, reasons);
        }).ToList();
    }

    /// <summary>The EQ8: role chain first, then the bass's measured low cut, then the measured bells against the ceilings.</summary>
    private static AutoMixAddDevice Eq(
        AutoMixStem stem, AutoMixRole role, AutoMixPlane plane, RoleChain entry,
        AutoMixStyle style, bool hasLowRole, double kickHz, List<string> reasons)
    {
        var set = new Dictionary<string, double>();

        void Bell(int eqBand, int band, double ceiling, string name)
        {
            // A ceiling of 0 or above means the role has none. The Other role sets 0 for both
            // ceilings, so it never gets a bell.
            if (ceiling >= 0) return;                                  // no ceiling for this role
            double share = stem.Features.BandShares[band];
            if (share <= 0) return;
            // Example: a share of 0.2 is −7 dB. Against a −12 dB ceiling that is 5 dB over, so the
            // cut is 2.5 dB. A cut of 4 dB needs 8 dB or more over.
            double over = MinTransientCrestDb * Math.Log10(share) - ceiling;
            if (over < MinBellOverDb) return;                          // under the bell's own threshold: not an action
            double cut = Math.Min(over / 2, MaxBellCutDb);             // docs/auto-mix.md §6.2: half, max 4 dB
            double freq = Strongest(stem, band);
            set[$"b{eqBand}_on"] = 1; set[$"b{eqBand}_type"] = 3; set[$"b{eqBand}_freq"] = freq;
            set[$"b{eqBand}_gain"] = -cut; set[$"b{eqBand}_q"] = 1.2;
            reasons.Add(T($"{name} {over:0.0} dB over the role's ceiling: −{cut:0.0} dB at {freq:0} Hz."));
        }

        // 1. Role-driven low cut (docs/auto-mix.md §6.1.2).
        if (hasLowRole && style.LowCutHz.TryGetValue(role, out double lowCut) && stem.Features.Low >= style.LowCutShare)
        {
            set["b1_on"] = 1; set["b1_type"] = 0; set["b1_freq"] = lowCut;
            reasons.Add(T($"Low cut at {lowCut:0} Hz: {stem.Features.Low * 100:0} % of its energy was below 250 Hz."));
        }

        // 2. The bass's low cut is read, not assumed: its fundamental must clear the kick's,
        //    and its spectral peak must still be there after the cut (docs/auto-mix.md §6.1.2).
        if (style.BassLeavesSub && role == AutoMixRole.Bass && kickHz > 0)
        {
            // Example: a kick at 50 Hz puts the cut at 62.5 Hz, so the bass fundamental must reach
            // 75 Hz. The cut always stays between 40 and 90 Hz.
            double cutAt = Math.Clamp(kickHz * BassCutOverKick, 40, 90);
            if (Fundamental(stem, 20000) >= cutAt * BassMainOverCut)
            {
                // This writes band 1 again, replacing any role low cut from step 1. The earlier
                // reason line stays in the list.
                set["b1_on"] = 1; set["b1_type"] = 0; set["b1_freq"] = cutAt;
                reasons.Add(T($"Low cut at {cutAt:0} Hz: the kick's fundamental is at {kickHz:0} Hz, and the kick owns the sub."));
            }
        }

        // 3. Measured bells against the entry's ceilings.
        Bell(3, 2, entry.LowMidCeilingDb, "Low mid");
        Bell(4, 4, entry.PresenceCeilingDb, "Presence");

        // 4. Near plane: fill a presence gap only when it exists (docs/auto-mix.md §6.2).
        if (plane == AutoMixPlane.Near && role is AutoMixRole.Snare or AutoMixRole.Lead or AutoMixRole.Vocal
            && stem.Features.BandShares[4] > 0)
        {
            // Example: a share of 0.005 is −23 dB, 5 dB under −18, which gives a 2.5 dB lift. A
            // share of 0.01 is −20 dB, only 2 dB under, so no lift.
            double under = PresenceFloorDb - MinTransientCrestDb * Math.Log10(stem.Features.BandShares[4]);
            if (under >= MinPresenceUnderDb && under <= MaxPresenceUnderDb)
            {
                double lift = Math.Min(under / 2, MaxPresenceLiftDb);
                double freq = Strongest(stem, 4);
                // This shares band 4 with the presence bell, so a lift here replaces a cut made in
                // step 3.
                set["b4_on"] = 1; set["b4_type"] = 3; set["b4_freq"] = freq;
                set["b4_gain"] = lift; set["b4_q"] = 0.9;
                reasons.Add(T($"Near plane: presence {under:0.0} dB under what a voice in front needs: +{lift:0.0} dB at {freq:0} Hz."));
            }
        }

        // 5. Air shelf: material above 6 kHz over the plane's ceiling (docs/auto-mix.md §6.1.2),
        //    skipped for hats outside the far plane, where air is the point.
        var shelf = Shelf(stem, role, plane);
        if (shelf is (double over, double cut2))
        {
            set["b7_on"] = 1; set["b7_type"] = 5; set["b7_freq"] = ShelfHz; set["b7_gain"] = -cut2; set["b7_q"] = 0.71;
            reasons.Add(T($"{plane} plane: the top end {over:0.0} dB over its ceiling: −{cut2:0.0} dB above {ShelfHz / 1000:0} kHz."));
        }

        // Null when no rule fired, so the chain carries no empty EQ.
        return set.Count == 0 ? null : new AutoMixAddDevice(stem.TrackId, "eq8", EqName, set);
    }

    /// Half the share's dB over the ceiling, under MaxShelfCutDb: the same heuristic sizing docs/auto-mix.md §8.2 names as open.
    internal static (double Over, double Cut)? Shelf(AutoMixStem stem, AutoMixRole role, AutoMixPlane plane)
    {
        double air = AutoMixStage.Rules[plane].AirCeilingDb;
        double share = stem.Features.BandShares[5];              // above 6 kHz (docs/auto-mix.md §6.1.2)
        // An air ceiling of 0 or above means the plane sets no limit.
        if (air >= 0 || share <= 0 || (role == AutoMixRole.Hats && plane != AutoMixPlane.Far)) return null;
        double over = MinTransientCrestDb * Math.Log10(share) - air;
        // As with the bells, anything under 1.5 dB over is not an action. The cut is half the
        // excess and never more than 5 dB.
        return over >= MinBellOverDb ? (over, Math.Min(over / 2, MaxShelfCutDb)) : null;
    }

    /// <summary>The transient shaper per plane: the plane's attack, nothing where the plane sets none.</summary>
    private static AutoMixAddDevice Transient(AutoMixStem stem, AutoMixPlane plane, List<string> reasons)
    {
        double attack = AutoMixStage.Rules[plane].TransientAttack;
        // The shaper needs both a crest of at least 10 dB and at least 0.5 onsets per second.
        if (attack == 0 || stem.Features.CrestDb < MinTransientCrestDb || stem.Features.OnsetsPerSecond < MinTransientHits) return null;
        reasons.Add(T($"{plane} plane: softer attack, {attack * 100:0} %: crest {stem.Features.CrestDb:0} dB."));
        return new AutoMixAddDevice(stem.TrackId, "transient", TransientName, new Dictionary<string, double> { ["attack"] = attack });
    }

    /// The third-octave center carrying the stem's most energy at or below <paramref name="upTo"/> (0 without one).
    private static double Fundamental(AutoMixStem stem, double upTo)
    {
        double best = double.NegativeInfinity, hz = 0;
        var centers = ThirdOctaveAnalyzer.Centers;
        // A strict greater-than keeps the lowest center on ties. The loop stops at the shorter of
        // the two arrays.
        for (int i = 0; i < centers.Length && i < stem.Audio.SpectrumDb.Length && centers[i] <= upTo; i++)
            if (stem.Audio.SpectrumDb[i] > best) { best = stem.Audio.SpectrumDb[i]; hz = centers[i]; }
        return hz;
    }

    /// Where the stem's energy sits inside a module band: the strongest center when there is one,
    /// else the band's geometric midpoint (a band below the lowest center is common for a bass stem).
    private static double Strongest(AutoMixStem stem, int band)
    {
        // Band must be at least 1, since its lower edge is Edges[band − 1]. The last band is
        // closed at 16 kHz.
        double lo = AutoMixBands.Edges[band - 1], hi = band < AutoMixBands.Edges.Length ? AutoMixBands.Edges[band] : 1.6e4;
        double hz = Math.Sqrt(lo * hi);
        double best = double.NegativeInfinity;
        var centers = ThirdOctaveAnalyzer.Centers;
        for (int i = 0; i < centers.Length && i < stem.Audio.SpectrumDb.Length; i++)
            if (centers[i] >= lo && centers[i] < hi && stem.Audio.SpectrumDb[i] > best) { best = stem.Audio.SpectrumDb[i]; hz = centers[i]; }
        return hz;
    }

    /// <summary>The role's compression, its release sized to the stem's measured onset rate (docs/auto-mix.md §6.5).</summary>
    private static AutoMixAddDevice Compressor(AutoMixStem stem, AutoMixPlane plane, Compression c, List<string> reasons)
    {
        double rate = stem.Features.OnsetsPerSecond;
        // A plane that does not compress hits leaves a stem made of hits alone.
        if (c.DepthDb <= 0 || stem.Features.CrestDb < c.MinCrestDb || (!AutoMixStage.Rules[plane].CompressHits && rate >= MinTransientHits)) return null;
        // Release follows the grid: half the time between onsets, at least 40 ms, at most the role's release.
        double release = rate > 0
            ? Math.Min(c.ReleaseMs, Math.Max(500 / rate, 40))
            : c.ReleaseMs;
        // Threshold from the stem's active level and half its crest, lowered so the peaks lose about the role's depth.
        double threshold = Math.Clamp(stem.Features.ActiveRmsDb - stem.FaderDb + stem.Features.CrestDb / 2
            - c.DepthDb * c.Ratio / (c.Ratio - 1), -60, 0);
        reasons.Add(T($"Compressor {c.Ratio:0.#}:1, about {c.DepthDb:0.#} dB: crest {stem.Features.CrestDb:0} dB."));
        return new AutoMixAddDevice(stem.TrackId, "compressor", CompressorName, new Dictionary<string, double>
        {
            ["threshold"] = threshold,
            ["ratio"] = c.Ratio, ["attack"] = c.AttackMs, ["release"] = release,
        });
    }

    /// <summary>Mono below the crossover: only where the stem actually sits low and its lows are not mono already.</summary>
    private static AutoMixAddDevice MonoLows(AutoMixStem stem, AutoMixRole role, AutoMixStyle style, List<string> reasons)
    {
        // The imager is added only when the style names a crossover for the role, the low
        // correlation is under the style's limit, and at least 5 % of the energy is low.
        if (!style.MonoBelowHz.TryGetValue(role, out double hz) || stem.Audio.LowCorrelation >= style.LowCorrelation || stem.Features.Low < MinMonoLowShare) return null;
        reasons.Add(T($"Mono below {hz:0} Hz: low correlation {stem.Audio.LowCorrelation:0.00}. Above that it keeps its width."));
        return MonoLowsDevice(stem.TrackId, hz);
    }

    /// <summary>One stereo imager with its below-crossover mono band (`mono_bass`) on at <paramref name="hz"/>.</summary>
    internal static AutoMixAddDevice MonoLowsDevice(ulong track, double hz) => new(track, "stereoimager", MonoLowsName,
        new Dictionary<string, double> { ["bands"] = 0, ["mono_bass"] = 1, ["mono_freq"] = hz });

    // No compression for the role.
    private static readonly Compression None = new Compression(1, 10, 100, 0, 0);

    // Per-role ceilings and compression: low mid ceiling, presence ceiling, wet, compression
    // (ratio, attack ms, release ms, depth dB, minimum crest dB).
    public static readonly IReadOnlyDictionary<AutoMixRole, RoleChain> Table = new Dictionary<AutoMixRole, RoleChain>
    {
        [AutoMixRole.Kick] = new RoleChain(-12, -14, 0.3, new Compression(3, 15, 80, 2, 8)),
        [AutoMixRole.Bass] = new RoleChain(-8, -22, 0.2, new Compression(4, 10, 120, 3, 8)),
        [AutoMixRole.Snare] = new RoleChain(-4, -6, 1, new Compression(3, 15, 120, 3, 8)),
        [AutoMixRole.Hats] = new RoleChain(-20, -2, 0.6, None),
        [AutoMixRole.Percussion] = new RoleChain(-6, -6, 1, new Compression(2.5, 10, 100, 2, 8)),
        [AutoMixRole.Drums] = new RoleChain(-8, -10, 0.5, new Compression(3, 20, 150, 3, 9)),
        [AutoMixRole.Lead] = new RoleChain(-6, -5, 1, new Compression(3, 15, 150, 3, 8)),
        [AutoMixRole.Vocal] = new RoleChain(-7, -6, 1, new Compression(3.5, 8, 120, 4, 8)),
        [AutoMixRole.Music] = new RoleChain(-4, -8, 1, new Compression(2.5, 20, 200, 2, 10)),
        [AutoMixRole.Pad] = new RoleChain(-5, -10, 1, new Compression(2, 30, 200, 1.5, 6)),
        [AutoMixRole.Atmos] = new RoleChain(-6, -8, 1, new Compression(2, 30, 200, 1.5, 6)),
        [AutoMixRole.FX] = new RoleChain(-6, -6, 1, None),
        [AutoMixRole.Other] = new RoleChain(0, 0, 1, new Compression(2, 15, 150, 1.5, 10)),
    };

    /// <summary>
    /// Ratio must be above 1 whenever DepthDb is above 0, because the threshold formula divides by
    /// Ratio − 1.
    /// </summary>
    public sealed record Compression(double Ratio, double AttackMs, double ReleaseMs, double DepthDb, double MinCrestDb);

    public sealed record RoleChain(double LowMidCeilingDb, double PresenceCeilingDb, double Wet, Compression Compression);
}
