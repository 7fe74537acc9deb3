namespace AlsaFen.Core.AutoMix;

/// <summary>
/// Plans an automatic mix: where each stem sits and how loud it is.
///
/// Three decisions, each independently reviewable and independently testable.
///
///  1. *What sits where* (<see cref="AutoMixStage"/>): a plane per voice and a
///     place in each plane.
///  2. *What it sounds like when it gets there* (<see cref="Build"/>): the levels
///     from the role targets, then the kick over the bass, then the loudness of
///     the whole mix, and only then places moved apart where they conflict.
///  3. *Whether that was the right answer* (<see cref="Refine"/>): after a
///     render, the levels are corrected by what the mix and each track
///     actually measured.
///
/// Everything here is pure and deterministic.
/// </summary>
public static class AutoMixPlanner
{
    /// <summary>
    /// How much of each track's deviation from the mean of its role is kept.
    /// A track that measured 6 LU over its role's mean sits 3 over it.
    /// </summary>
    public const double RoleSpreadKept = 0.5;

    /// <summary>
    /// The deepest the de-masking may cut a track, in dB.
    /// </summary>
    public const double MaxMixDropDb = 6.0;

    /// <summary>
    /// How far the less anchored of two conflicting voices is moved off the
    /// other, in degrees.
    /// </summary>
    public const double ConflictShiftDegrees = 12.0;

    /// <summary>
    /// The conflict score at which a place is moved after its levels are set.
    /// </summary>
    public const double ConflictMoveScore = 0.3;

    /// <summary>
    /// Within this much of the target a track is not written at all, so planning
    /// an already planned mix changes nothing.
    /// </summary>
    public const double Tolerance = 0.5;

    /// <summary>
    /// How far, in dB, a track's level may be offset along its volume
    /// automation lane, up or down.
    /// </summary>
    public const double MaxLaneOffsetDb = 24.0;

    /// <summary>
    /// Whether a role's place is the balance's to keep. These do not move to
    /// make room for other voices; everything else does.
    /// </summary>
    internal static bool Anchored(AutoMixRole role) => role is AutoMixRole.Lead or AutoMixRole.Kick
        or AutoMixRole.Bass or AutoMixRole.Vocal;

    /// <summary>
    /// The full plan: levels, places, and where each track may move.
    ///
    /// <paramref name="chosenPlanes"/> are planes already chosen for some
    /// tracks, passed on to <see cref="AutoMixStage.Assign"/>.
    /// </summary>
    public static AutoMixPlan Build(
        IReadOnlyList<AutoMixStem> stems,
        IReadOnlyDictionary<ulong, AutoMixRole> roles,
        AutoMixTemplate template,
        Func<ulong, AutoMixPlace> placeNow,
        IReadOnlyDictionary<ulong, AutoMixPlane>? chosenPlanes = null)
    {
        var planes = AutoMixStage.Assign(stems, roles, template, placeNow, chosenPlanes);

        // ---------------------------------------------------------------
        // 1. Levels within each role: mean, plus a fraction of each track's
        //    offset from it. A track that measured 6 LU over its role's mean
        //    sits 3 over it.
        // ---------------------------------------------------------------
        var wanted = new Dictionary<ulong, double>();
        foreach (var group in stems.GroupBy(s => roles[s.TrackId]))
        {
            var free = group.ToList();
            if (free.Count == 0) continue;
            var mean = free.Average(s => s.LevelLufs);
            var levels = free.ToDictionary(s => s.TrackId,
                s => mean + RoleSpreadKept * (s.LevelLufs - mean));

            // 2. The group's level is the power sum of its tracks plus the
            //    correction for their playing together; every track then moves
            //    by what the role's level still needs.
            var offsets = levels.ToDictionary(p => p.Key,
                p => p.Value - free.First(s => s.TrackId == p.Key).LevelLufs);
            var grown = PowerSum(levels.Values)
                + TogetherCorrection(free
                    .Select(s => (s.Features, s.ParentGainDb + offsets.GetValueOrDefault(s.TrackId)))
                    .ToList());
            // What the whole role still has to move by. With a role target of −18 and a group
            // estimated at −15, every track in the role goes down 3.
            var level = template.Roles[group.Key].Level - grown;
            foreach (var (id, lufs) in levels)
            {
                // Plane distance and the grown group level are applied once, here.
                wanted[id] = lufs + level + ((int)template.Roles[group.Key].Plane - (int)planes[id].Plane) * 3.0;
            }
        }

        // 3. The kick's peak must stand over the bass's: where it does not, the
        //    bass is taken down. `wanted` is changed in place and the amount
        //    taken is returned.
        double bassDown = BassUnderKick(stems, roles, wanted, template.Style.KickOverBassPeakDb);

        // 4. The whole mix, estimated the same way, and the offset that brings
        //    it to the template's loudness.
        var mixLufs = PowerSum(stems.Select(s => wanted.TryGetValue(s.TrackId, out var w) ? w : s.LevelLufs))
            + TogetherCorrection(stems
                .Select(s => (s.Features, s.ParentGainDb + (wanted.TryGetValue(s.TrackId, out var w) ? w - s.LevelLufs : 0.0)))
                .ToList());
        // The same offset is applied to every planned track, so the balance between roles is kept.
        var offset = template.MixLufs - mixLufs;

        // No fader is pushed past +6 dB: the mix backs off by what the furthest
        // one would need, by at most 6 dB.
        var over = stems.Where(s => wanted.ContainsKey(s.TrackId) && !s.FaderAutomated)
            .Select(s => s.FaderDb + wanted[s.TrackId] + offset - s.LevelLufs - 6.0)
            .DefaultIfEmpty(0.0).Max();
        // A negative overshoot means no fader would pass +6 dB, so nothing is backed off. The cap
        // means the mix may still end up short of its loudness.
        offset -= Math.Clamp(over, 0.0, 6.0);

        // 5. Where each track is placed.
        var places = Places(stems, roles, template, planes);

        // 6. What each track will be heard at.
        var targets = stems.ToDictionary(s => s.TrackId,
            s => wanted.TryGetValue(s.TrackId, out var w) ? w + offset : s.LevelLufs);

        // 7. De-masking — positions, after the levels they are conflicts between.
        var shifted = SeparateConflicts(stems, roles, places, targets);

        var moves = stems.Select(s =>
        {
            var target = targets[s.TrackId];
            var role = roles[s.TrackId];
            var spec = template.Roles[role];
            var place = places[s.TrackId];
            var (plane, planeReason) = planes[s.TrackId];
            // A track that already carries a fader automation lane keeps its
            // ride: a static write here would overwrite it, so the fader is left
            // alone and the same decision is recorded as a lane offset.
            var laned = s.FaderAutomated;
            // The fader can move between −70 and +6 dB. When the clamp cuts the value, the track
            // will not reach its target, and the line at 167 says so.
            var fader = laned ? null
                : (double?)Math.Clamp(s.FaderDb + target - s.LevelLufs, -70.0, 6.0);
            // For an automated fader the same change goes onto its volume lane,
            // in dB.
            var offsetChange = laned
                ? (double?)Math.Clamp(target - s.LevelLufs, -MaxLaneOffsetDb, MaxLaneOffsetDb)
                : null;
            var levelLane = laned
                ? Text($"The fader is automated: its envelope moves by {offsetChange:+0.#;-0.#;0} dB and keeps its ride. ")
                : "";
            var why = levelLane
                + Text($"{AutoMixRoles.Name(role)} in {template.Name}: {spec.Level:0.#} LU in the balance.")
                + (bassDown > 0 && role == AutoMixRole.Bass
                    ? Text($" {bassDown:0.#} dB down, so the kick's peak stands {template.Style.KickOverBassPeakDb:0} dB over it.") : "")
                + (fader.HasValue && Math.Abs(s.FaderDb + target - s.LevelLufs - fader.Value) > .05
                    ? Text($" The fader stops at {fader.Value:0.#} dB.") : "");
            var where = Text($"{AutoMixRoles.Name(role)}: {place.Azimuth:0}°, ")
                      + Text($"{place.Distance:0.#} m, height {place.Height:0.#} m, width {place.Width * 100:0} %.");
            if (shifted.TryGetValue(s.TrackId, out var against)) where += $" Moved aside from {against}.";
            var before = placeNow(s.TrackId);
            if (s.FaderAutomated || s.PanAutomated)
                where += " Its automation moves with the place and keeps its ride.";
            return new AutoMixMove(
                s.TrackId, s.Name, role,
                s.LevelLufs, target,
                s.FaderDb, fader,
                before, place,
                why, where, plane, $"{plane} plane, {AutoMixStage.Describe(plane)}. {planeReason}",
                AutoMixStage.Room(role, plane, template.Style))
            { VolumeLaneOffset = offsetChange };
        }).ToList();

        return new AutoMixPlan(template.Id, template.MixLufs, template.HeadroomDb, moves) { Style = template.Style };
    }

    /// <summary>
    /// Takes the bass down until the loudest kick's peak stands
    /// <paramref name="overDb"/> over the loudest bass's peak, and returns how
    /// far it went down. The kick keeps its level.
    /// </summary>
    private static double BassUnderKick(IReadOnlyList<AutoMixStem> stems,
        IReadOnlyDictionary<ulong, AutoMixRole> roles,
        Dictionary<ulong, double> wanted, double overDb)
    {
        var kicks = stems.Where(s => roles[s.TrackId] == AutoMixRole.Kick).ToList();
        var basses = stems.Where(s => roles[s.TrackId] == AutoMixRole.Bass).ToList();
        // A mix without a bass or a kick has nothing to separate; overDb ≤ 0
        // turns this off.
        if (overDb <= 0 || kicks.Count == 0 || basses.Count == 0) return 0;
        double Peak(AutoMixStem s) =>
            s.Features.PeakDb + s.ParentGainDb + (wanted.TryGetValue(s.TrackId, out var w) ? w - s.LevelLufs : 0);
        // The loudest kick against the loudest bass.
        var kickPeak = Peak(kicks.MaxBy(Peak)!);
        // With overDb = 6, a kick peak of −3 and a bass peak of −5, the shortfall is 4 and every
        // bass goes down 4 dB.
        var delta = overDb - (kickPeak - basses.Max(Peak));
        if (delta <= 0) return 0;
        foreach (var b in basses.Where(s => wanted.ContainsKey(s.TrackId))) wanted[b.TrackId] -= delta;
        return delta;
    }

    /// <summary>
    /// Invariant culture keeps the decimal point and signs the same whatever the user's locale.
    /// </summary>
    private static string Text(FormattableString s) => s.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The change, in dB between −12 and 0, to add to the power sum of several
    /// sounds heard together. Each member's band energies at its gain are
    /// averaged over the bands where it is significant (over a tenth of its
    /// mean and over −70 dB), and these are summed; that is set against the
    /// energy of all members in every band any of them is significant in, per
    /// such band. Fewer than two members, or no bands, need no correction.
    /// </summary>
    public static double TogetherCorrection(
        IReadOnlyList<(StemFeatures Features, double Gain)> members)
    {
        if (members.Count < 2) return 0;
        // Each band is five consecutive frames, and the band count comes from the shortest channel
        // of any member, so every member is read over the same bands. With 23 frames in the
        // shortest channel there are 4 bands and the last 3 frames are not read. A member with no
        // channels makes the count 0, and then no correction is made.
        var bandCount = members.Min(m => m.Features.BandFrames.Length > 0
            ? m.Features.BandFrames.Min(b => b.Length) : 0) / 5;
        if (bandCount == 0) return 0;
        var energy = new double[members.Count][];
        var significant = new bool[members.Count][];
        double together = 0;
        for (int i = 0; i < members.Count; i++)
        {
            var (f, gain) = members[i];
            var sums = energy[i] = new double[bandCount];
            // Turns the member's gain in dB into a power factor: +3 dB is about ×2 and −10 dB is
            // ×0.1.
            var scale = Math.Pow(10, gain / 10);
            for (int b = 0; b < bandCount; b++)
            {
                double e = 0;
                foreach (var ch in f.BandFrames)
                    for (int t = b * 5; t < (b + 1) * 5; t++)
                        e += Math.Pow(10, ch[t] / 10.0);
                // The mean power of the band's five frames, summed over channels and scaled by the
                // gain.
                sums[b] = e / 5 * scale;
            }
            // The −70 dB floor is scaled by the gain, so a quiet member is held to the same
            // relative floor.
            var floor = Math.Pow(10, -70.0 / 10) * scale;
            // A band counts as significant above a tenth of the mean of the member's bands that
            // are over the floor, and never at or below the floor itself. If no band is over the
            // floor, the floor alone is the threshold.
            var threshold = Math.Max(floor,
                sums.Where(v => v > floor).DefaultIfEmpty(0).Average() / 10);
            var on = significant[i] = sums.Select(v => v > threshold && v > 0).ToArray();
            int usedBands = on.Count(x => x);
            if (usedBands > 0)
                together += Enumerable.Range(0, bandCount).Where(t => on[t]).Sum(t => sums[t]) / usedBands;
        }
        double separate = 0;
        int used = 0;
        for (int b = 0; b < bandCount; b++)
        {
            // A band counts once if any member is significant in it, and then every member's
            // energy in that band is added, including members that are not significant there.
            if (significant.Any(a => a[b]))
            {
                used++;
                for (int i = 0; i < members.Count; i++)
                    separate += energy[i][b];
            }
        }
        if (used == 0 || together <= 0 || separate <= 0) return 0;
        // With the energy spread over the shared bands and set against the members' own means,
        // overlapping members give a ratio below 1, which is a negative dB change. Clamping keeps
        // the change between −12 and 0, so the correction never raises the estimate.
        return Math.Clamp(10 * Math.Log10(separate / used / together), -12, 0);
    }

    /// <summary>
    /// The combined level of sounds whose levels are already measured: power
    /// sum.
    /// </summary>
    public static double PowerSum(IEnumerable<double> levels)
    {
        var e = levels.Sum(l => Math.Pow(10, l / 10));
        // With no levels, or only −∞ levels, the sum is −∞ and not a log of zero. Two tracks at
        // −20 LUFS give about −17.
        return e > 0 ? 10 * Math.Log10(e) : double.NegativeInfinity;
    }

    /// <summary>
    /// Where each track is placed: a role with one track sits at the role's
    /// azimuth, several are spread evenly across the role's spread. Distance
    /// comes from the track's plane, height and width from the role.
    /// </summary>
    private static Dictionary<ulong, AutoMixPlace> Places(IReadOnlyList<AutoMixStem> stems,
        IReadOnlyDictionary<ulong, AutoMixRole> roles, AutoMixTemplate template,
        IReadOnlyDictionary<ulong, (AutoMixPlane Plane, string Reason)> planes)
    {
        var places = new Dictionary<ulong, AutoMixPlace>();
        foreach (var group in stems.GroupBy(s => roles[s.TrackId]))
        {
            var spec = template.Roles[group.Key];
            var members = group.ToList();
            for (int i = 0; i < members.Count; i++)
            {
                var azimuth = members.Count == 1
                    ? spec.Azimuth
                    : -spec.Spread + 2 * spec.Spread * i / (members.Count - 1);
                // The distance is the plane's.
                var plane = planes[members[i].TrackId].Plane;
                places[members[i].TrackId] = new AutoMixPlace(
                    azimuth, AutoMixStage.Rules[plane].Distance,
                    AutoMixStage.Height(members[i], spec.Height), spec.Width);
            }
        }
        return places;
    }

    /// <summary>
    /// Separates the places that would mask each other — by <b>moving the less
    /// anchored of a conflicting pair</b>, never by cutting a stem's level.
    ///
    /// For every conflict from band 2 up that scores at least
    /// <see cref="ConflictMoveScore"/>, each track of the pair whose role is not
    /// anchored is moved <see cref="ConflictShiftDegrees"/> away from the other.
    /// A track is moved at most once. Levels stay what they were set to.
    /// </summary>
    private static Dictionary<ulong, string> SeparateConflicts(
        IReadOnlyList<AutoMixStem> stems,
        IReadOnlyDictionary<ulong, AutoMixRole> roles,
        Dictionary<ulong, AutoMixPlace> places,
        IReadOnlyDictionary<ulong, double> targets)
    {
        var shifted = new Dictionary<ulong, string>();
        foreach (var c in AutoMixConflicts.Find(stems,
            id => places[id], id => targets[id]))
        {
            // Only conflicts from band 2 up that score high enough are handled. A pair is skipped
            // if either track has already moved, so each track moves at most once, in the order
            // the conflicts are found.
            if (c.Band < 2 || c.Score < ConflictMoveScore
                || shifted.ContainsKey(c.A) || shifted.ContainsKey(c.B)) continue;
            var a = places[c.A]; var b = places[c.B];
            // The voice on the left goes further left and the other goes right. When both sit at
            // the same azimuth, the lower id goes left, so the result is the same on every run.
            int direction = a.Azimuth < b.Azimuth || a.Azimuth == b.Azimuth && c.A < c.B ? -1 : 1;
            var aMovable = !Anchored(roles[c.A]);
            var bMovable = !Anchored(roles[c.B]);
            if (aMovable)
            {
                places[c.A] = a with
                {
                    Azimuth = Math.Clamp(a.Azimuth + direction * ConflictShiftDegrees, -90, 90),
                };
                shifted[c.A] = c.NameB;
            }
            if (bMovable)
            {
                places[c.B] = b with
                {
                    Azimuth = Math.Clamp(b.Azimuth - direction * ConflictShiftDegrees, -90, 90),
                };
                shifted[c.B] = c.NameA;
            }
        }
        return shifted;
    }

    /// <summary>
    /// Roles as they measure after the moves: every track's level power-summed
    /// within its role, against the level the mix meant that role to be.
    /// </summary>
    public static List<AutoMixRoleLevel> RoleLevels(
        IReadOnlyList<AutoMixMove> moves,
        Func<AutoMixMove, double> level, Func<AutoMixMove, double> target)
        => moves.GroupBy(m => m.Role).OrderBy(g => g.Key)
            .Select(g => new AutoMixRoleLevel(g.Key,
                PowerSum(g.Select(level)), PowerSum(g.Select(target))))
            .ToList();

    /// <summary>
    /// Gain still needed to bring the measured mix to its target. The headroom
    /// ceiling is the binding constraint, not a tolerance: a mix that measures
    /// even a fraction of a decibel over it is reduced by that exact amount.
    /// </summary>
    public static double MixTrim(AutoMixPlan plan, AutoMixMixStats mix)
    {
        var trim = plan.MixLufs - mix.Lufs;
        // The trim is limited so the true peak stays at or under −HeadroomDb. With a target of
        // −14, a measured −16, a true peak of −2 and 1 dB of headroom, the trim of +2 becomes +1.
        return mix.TruePeakDb + trim > -plan.HeadroomDb ? -plan.HeadroomDb - mix.TruePeakDb : trim;
    }

    /// <summary>
    /// Corrects the plan by how the rendered mix measured. The mix trim is
    /// applied only when every track whose level the plan moves is in
    /// <paramref name="levelTracks"/>, and a raise stops where a fader would pass
    /// +6 dB. Within <see cref="Tolerance"/> nothing is applied. A track not in
    /// <paramref name="levelTracks"/>, or not measured, is left as it is.
    /// Converged when no correction was needed and every corrected track sits
    /// within <see cref="Tolerance"/> of what it measured.
    /// </summary>
    public static (AutoMixPlan Plan, bool Converged) Refine(
        AutoMixPlan plan, AutoMixMixStats mix,
        IReadOnlyDictionary<ulong, double> measured,
        IReadOnlySet<ulong> levelTracks)
    {
        // The mix trim is applied only when every level-moving track can be corrected. Otherwise
        // some tracks would take the trim and others would not, which would change the balance
        // between them.
        double correction = plan.Moves.Any(m => m.MovesLevel)
            && plan.Moves.Where(m => m.MovesLevel).All(m => levelTracks.Contains(m.TrackId))
            ? MixTrim(plan, mix) : 0.0;
        var room = plan.Moves
            .Where(m => levelTracks.Contains(m.TrackId))
            .Where(m => m.Fader.HasValue && measured.ContainsKey(m.TrackId))
            .Select(m => 6.0 - (m.Fader!.Value + m.LevelTarget - measured[m.TrackId]))
            .DefaultIfEmpty(double.PositiveInfinity).Min();
        // Only a raise is limited by the fader room; a cut is applied in full.
        if (correction > 0)
            correction = Math.Min(correction, Math.Max(room, 0));
        // A trim within Tolerance is treated as no trim. Even then, a track that is off its own
        // measurement clears `converged` below.
        var converged = Math.Abs(correction) <= Tolerance;
        var applied = converged ? 0.0 : correction;

        var moves = plan.Moves.Select(m =>
        {
            if (!m.MovesLevel || !levelTracks.Contains(m.TrackId)
                || !measured.TryGetValue(m.TrackId, out var got)) return m;
            // Every corrected track takes the same trim on its target, and then its fader or lane
            // closes the gap between that target and what it measured.
            var level = m.LevelTarget + applied;
            if (Math.Abs(level - got) > Tolerance) converged = false;
            // A fader takes the rest of the correction; an automated fader takes
            // it on its volume lane offset.
            return m.Fader is { } f
                ? m with { LevelTarget = level,
                           Fader = Math.Clamp(f + level - got, -70.0, 6.0) }
                : (m with { LevelTarget = level })
                    with { VolumeLaneOffset = Math.Clamp(m.VolumeLaneOffset!.Value + level - got,
                        -MaxLaneOffsetDb, MaxLaneOffsetDb) };
        }).ToList();
        return (plan with { Moves = moves }, converged);
    }
}
