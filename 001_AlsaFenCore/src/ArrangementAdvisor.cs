namespace AlsaFen.Core;
using AlsaFen.Core.Model;

/// <summary>
/// Reads a project's arrangement and warns about what is off. Each section's energy
/// is held against the target the genre or the composer sets for it, and the advisor also
/// looks at how the sections relate: a drop that is no higher than the drop before it, a
/// break that gives the drop after it too little contrast, a section longer than its genre's
/// norm, a drop with nothing leading into it. Each warning names a bar and, where there is
/// one, an <see cref="AdviceFix"/> &#8212; a layer to bring in, a layer to set aside, a riser
/// to lay down, the section shortened to the norm.
/// <para>Deliberately a reading, not the automatic <see cref="AutoArranger"/>: nothing here
/// decides anything, and a fix is always a plan somebody runs, never a silent change to a
/// score.</para>
/// </summary>
public static class ArrangementAdvisor
{
    public const string EnergyBelow = "energy.below";
    public const string EnergyAbove = "energy.above";
    public const string DropNotHigher = "drop.notHigher";
    public const string BreakNoContrast = "break.noContrast";
    public const string LengthLong = "length.long";
    public const string TransitionMissing = "transition.missing";

    /// <summary>How much higher a drop has to sit than the break before it before that is
    /// contrast.</summary>
    public const double ContrastStep = 0.25;
    /// <summary>Past this factor over a section's norm it reads as one that has forgotten
    /// where it is going.</summary>
    public const double LongFactor = 1.5;
    /// <summary>The cap on a generated riser, in bars.</summary>
    public const double RiserBars = 8;

    private const double Eps = 1e-9;

    /// <summary>The identity a piece of advice keeps for as long as it applies.</summary>
    public static string AdviceId(string kind, ulong markerId) => kind + ":" + markerId;

    /// <summary>Reads the project's arrangement and returns what is there next to what it is
    /// asked for. Empty when the project has no sections.</summary>
    public static ArrangementAdviceReport Advise(Project project, Func<TrackModel, TrackRole> roleOf, ArrangeGenre? genre)
    {
        IReadOnlyList<SectionEnergy> energies = ArrangementEnergy.Compute(project, roleOf);
        IReadOnlyList<SectionTarget> targets = EnergyTargets.Compute(project, roleOf, genre);
        List<ArrangementMarker> sections = [.. EnergyTargets.Sections(project)];
        List<(int Order, ArrangementAdvice Advice)> advice = [];
        if (sections.Count == 0) return new ArrangementAdviceReport(genre, energies, targets, []);

        TimeSignature signature = project.TimeSignature;
        double beatsPerBar = signature.BeatsPerBar;
        List<SectionKind> kinds = [.. sections.Select(s => AutoArranger.KindOf(s.Name))];

        // Every layer's energy in each section, and the arrangement's loudest section
        // &#8212; the scale the targets are read against. A layer's share is how
        // much of that section's energy is its, so a fix can be sized by what it removes.
        List<(TrackModel Track, TrackRole Role)> layers = [.. project.Tracks.Where(ArrangementEnergy.IsLayer)
            .Select(t => (Track: t, Role: roleOf(t)))];
        List<double[]> share = [.. layers.Select(l => sections.Select(s => ArrangementEnergy.LayerEnergy(l.Track, l.Role, s)).ToArray())];
        // The largest per-section sum of layer energies; the targets and energies are fractions of
        // this, so multiplying a gap by scale turns it back into layer energy. DefaultIfEmpty
        // keeps Max from throwing when there are no layers.
        double scale = sections.Select((_, i) => share.Sum(row => row[i])).DefaultIfEmpty(0).Max();

        // With nothing playing anywhere there is no energy to read; only the length and
        // transition checks below still apply.
        if (scale > Eps)
        {
            for (int i = 0; i < sections.Count; i++)
            {
                if (targets[i].Target is not { } target) continue;
                double gap = energies[i].Energy - target;
                // Gaps within 0.15 of the target are tolerated; Eps keeps a gap of exactly 0.15
                // from warning through rounding.
                if (Math.Abs(gap) <= 0.15 + Eps) continue;

                // Which target is asking, say so &#8212; the two read differently, and a value the
                // composer set is not a floor the genre is being blamed for missing.
                string asked = targets[i].Source == EnergyTargetSource.Manual
                    ? "your target" : "the " + AutoArranger.GenreName(genre!.Value) + " profile";
                string Where() => $"{sections[i].Name} (bar {BarOf(sections[i].Start)}) is at {Pct(energies[i].Energy)} energy " +
                                  $"where {asked} asks for {Pct(target)}";
                if (gap < 0)
                {
                    // The shortfall in layer-energy units, e.g. a gap of -0.2 on a scale of 3 asks
                    // for a layer worth 0.6.
                    AdviceFix? fix = NeededLayer(i, -gap * scale);
                    // Severity reaches 1 at a gap of 0.5 and is clamped to 0..1 in Said.
                    Said(0, EnergyBelow, i, -gap / 0.5, Where() + (fix is null
                            ? " — add a layer."
                            : " — bring in " + TrackName(project, fix.TrackId) + "."), fix);
                }
                else
                {
                    AdviceFix? fix = ExcessLayer(i, gap * scale);
                    Said(0, EnergyAbove, i, gap / 0.5, Where() + (fix is null
                            ? " — thin it out."
                            : " — take out " + TrackName(project, fix.TrackId) + "."), fix);
                }
            }

            // The drops in the order they fall.
            List<int> drops = [.. Enumerable.Range(0, sections.Count).Where(i => kinds[i] == SectionKind.Drop)];

            // A drop that is no higher than the drop before it has nowhere left to go. Skipped
            // when the composer has set the drop's target themselves, and when the drop already
            // has a too-quiet finding, so the same point is not said twice.
            for (int n = 1; n < drops.Count; n++)
            {
                int previous = drops[n - 1];
                int drop = drops[n];
                // The 1e-6 margin means a drop must be measurably higher; equal energies still
                // warn.
                if (energies[drop].Energy > energies[previous].Energy + 1e-6) continue;
                if (targets[drop].Source == EnergyTargetSource.Manual) continue;
                // Relies on the energy pass having run first, so this loop must stay after it.
                if (SaidAlready(EnergyBelow, drop)) continue;
                AdviceFix? fix = NeededLayer(drop);
                Said(1, DropNotHigher, drop, 0.5,
                    $"{sections[drop].Name} (bar {BarOf(sections[drop].Start)}) is not higher than {sections[previous].Name} " +
                    $"({Pct(energies[drop].Energy)} against {Pct(energies[previous].Energy)})" +
                    (fix is null ? " — add a new layer, a lead for example." : " — bring in " + TrackName(project, fix.TrackId) + "."), fix);
            }

            // A break that sits too close to the drop it leads to, past any builds between them.
            // Skipped when the break already has a too-loud finding.
            for (int early = 0; early < sections.Count; early++)
            {
                // Relies on the energy pass having run first; a break already flagged as too loud
                // is not flagged again here.
                if (kinds[early] != SectionKind.Break || SaidAlready(EnergyAbove, early)) continue;
                int later = early + 1;
                while (later < sections.Count && kinds[later] == SectionKind.Build) later++;
                if (later >= sections.Count || kinds[later] != SectionKind.Drop) continue;

                double contrast = energies[later].Energy - energies[early].Energy;
                // Eps lets a contrast of exactly ContrastStep pass despite rounding.
                if (contrast >= ContrastStep - Eps) continue;
                // Asks for a layer worth the missing contrast, e.g. contrast 0.1 on scale 2 looks
                // for about 0.3, preferring rhythm layers.
                AdviceFix? fix = ExcessLayer(early, (ContrastStep - contrast) * scale, lowEnd: true);
                Said(2, BreakNoContrast, early, 0.6,
                    $"{sections[early].Name} (bar {BarOf(sections[early].Start)}) is at {Pct(energies[early].Energy)} and {sections[later].Name} after it at " +
                    $"{Pct(energies[later].Energy)}: little contrast" +
                    (fix is null ? " — thin the break out." : " — take out " + TrackName(project, fix.TrackId) + " in the break."), fix);
            }
        }

        // An intro or outro longer than its genre allows.
        if (genre is { } g)
        {
            for (int i = 0; i < sections.Count; i++)
            {
                SectionKind k = kinds[i];
                if (k is not (SectionKind.Intro or SectionKind.Outro)) continue;
                if (targets[i].NormBars is not { } norm) continue;
                double bars = sections[i].Length / beatsPerBar;
                // Only a section more than LongFactor times its norm warns, e.g. a norm of 8 bars
                // warns past 12.
                if (bars <= norm * LongFactor + Eps) continue;
                double target = norm * beatsPerBar;
                // An intro keeps its first norm bars and cuts the tail; an outro keeps its last
                // norm bars and cuts the head.
                double start = k == SectionKind.Intro ? sections[i].Start + target : sections[i].Start;
                double end = k == SectionKind.Intro ? sections[i].End : sections[i].End - target;
                // Severity reaches 1 when the section is four times its norm.
                Said(3, LengthLong, i, Math.Min(1, (bars / norm) / 4),
                    $"{sections[i].Name} (bar {BarOf(sections[i].Start)}) is {bars:0.##} bars where {norm:0.##} is the norm for {AutoArranger.GenreName(g)} " +
                    $"— shorten it to {norm:0.##} bars.",
                    new AdviceFix(AdviceFixKind.Shorten, $"Shorten to {norm:0.##} bars") { From = start, To = end, Bars = norm });
            }
        }

        // A drop nothing leads into, on a joint whose review is not already satisfied. Only the
        // drop is measured, because the generator has nothing to build before a verse or a break.
        foreach (TransitionJoint joint in TransitionAuditionPlan.Joints(project.Markers))
        {
            // Joints the review has marked Ok never warn, whatever is playing.
            if (joint.ToKind != SectionKind.Drop || joint.Review == TransitionReview.Ok) continue;
            if (HasLeadIn(project, roleOf, joint.Beat, beatsPerBar)) continue;
            int drop = sections.FindIndex(s => s.Id == joint.MarkerId);
            // A joint whose marker is not among the sections is skipped rather than indexed.
            if (drop < 0) continue;
            // How many bars of lead-in there is room for in the section before it: all of it,
            // up to a riser's cap, and never less than a quarter of a bar.
            double room = sections.Where(s => s.Start < joint.Beat - Eps).Select(s => s.Start).DefaultIfEmpty().Max();
            // The gap from the last section start before the joint to the joint, in bars, capped
            // at RiserBars and floored at ContrastStep (a quarter bar); with no earlier section,
            // room is 0 and the gap runs from the start of the song. Example: joint at beat 64,
            // previous section at 32, 4/4 gives 8 bars.
            double bars = Math.Clamp(Math.Min(RiserBars, (joint.Beat - room) / beatsPerBar), ContrastStep, 32);
            // A joint reviewed as Weak gets double the severity of an unreviewed one.
            bool strong = joint.Review == TransitionReview.Weak;
            Said(4, TransitionMissing, drop, strong ? 0.8 : 0.4,
                $"Nothing leads into {joint.To} at bar {BarOf(joint.Beat)}" +
                (strong ? " and the transition is marked weak" : "") + " — put a riser before it.",
                new AdviceFix(AdviceFixKind.Transition, "Generate Riser") { From = joint.Beat, Bars = bars });
        }

        // Sorted by the section's start beat, then by the check that produced it, so findings at
        // the same bar keep a fixed order.
        return new ArrangementAdviceReport(genre, energies, targets,
            [.. advice.OrderBy(a => a.Advice.Beat).ThenBy(a => a.Order).Select(a => a.Advice)]);

        int BarOf(double beat) => MusicalPosition.FromBeats(beat, signature).Bar;

        string Pct(double value) => $"{Math.Round(value * 100):0}%";

        // Every finding's id is kind plus marker id, so it stays the same across runs as long as
        // the section stays.
        void Said(int order, string kind, int section, double severity, string text, AdviceFix? fix) =>
            advice.Add((order, new ArrangementAdvice(AdviceId(kind, sections[section].Id), kind, sections[section].Id,
                sections[section].Name, sections[section].Start, BarOf(sections[section].Start),
                Math.Clamp(severity, 0, 1), text, fix)));

        bool SaidAlready(string kind, int section) =>
            advice.Any(a => a.Advice.Kind == kind && a.Advice.MarkerId == sections[section].Id);

        // The genre whose allowances apply to a section &#8212; none when the composer set
        // the section's target themselves.
        ArrangeGenre? GenreFor(int section) => targets[section].Source == EnergyTargetSource.Manual ? null : genre;

        // The layer to bring in: a muted one here, or one borrowed from the section where it
        // plays most, preferring layers the genre lets play in this kind of section.
        AdviceFix? NeededLayer(int section, double? needed = null)
        {
            ArrangementMarker m = sections[section];
            List<(int Layer, double Energy, ulong Donor)> candidates = [];
            for (int l = 0; l < layers.Count; l++)
            {
                TrackModel track = layers[l].Track;
                // Only layers silent in this section are candidates; riser and frozen tracks are
                // never proposed.
                if (!Editable(track) || share[l][section] > Eps) continue;
                // A layer with muted clips in this section is a mute that would return.
                List<ClipModel> muted = [.. track.Clips.Where(c => !c.Enabled && c.Start < m.End - Eps && c.End > m.Start + Eps)];
                if (muted.Count > 0)
                {
                    // The fraction of the section the muted clips cover, capped at 1 because
                    // overlapping clips can add past the section length.
                    double coverage = Math.Min(1, muted.Sum(c => Math.Min(c.End, m.End) - Math.Max(c.Start, m.Start)) / m.Length);
                    candidates.Add((l, ArrangementEnergy.Weight(layers[l].Role) * coverage, 0));
                }
                else if (Enumerable.Range(0, sections.Count).Where(i => i != section && share[l][i] > Eps)
                        .OrderByDescending(i => share[l][i]).ThenBy(i => i).FirstOrDefault(-1) is >= 0 and var from)
                {
                    // Borrowing records the donor section's id; a muted layer records 0, meaning
                    // no donor.
                    candidates.Add((l, share[l][from], sections[from].Id));
                }
            }
            ArrangeGenre? asked = GenreFor(section);
            if (asked is { } allowedBy)
            {
                List<(int Layer, double Energy, ulong Donor)>? fits =
                    [.. candidates.Where(c => AutoArranger.Plays(kinds[section], layers[c.Layer].Role, allowedBy))];
                // Genre-allowed layers are preferred but not required; with none allowed, every
                // candidate stays.
                if (fits is { Count: > 0 }) candidates = fits;
            }
            if (candidates.Count == 0) return null;
            // With a needed amount the closest-sized layer wins, ties going to the larger then the
            // lower index; without one the strongest wins.
            var best = needed is { } need
                ? candidates.OrderBy(c => Math.Abs(c.Energy - need)).ThenByDescending(c => c.Energy).ThenBy(c => c.Layer).First()
                : candidates.OrderByDescending(c => c.Energy).ThenBy(c => c.Layer).First();
            return new AdviceFix(AdviceFixKind.AddLayer, "Bring in " + layers[best.Layer].Track.Name)
                { TrackId = layers[best.Layer].Track.Id, DonorMarkerId = best.Donor, From = m.Start, To = m.End };
        }

        // The layer to set aside: one that carries real weight in the section, preferring a
        // rhythm layer in the low-end case, and otherwise one the genre does not ask for over
        // one it does.
        AdviceFix? ExcessLayer(int section, double excess, bool lowEnd = false)
        {
            ArrangementMarker m = sections[section];
            List<int> carrying = [.. Enumerable.Range(0, layers.Count).Where(l => share[l][section] > Eps)];
            // Counted before editability is checked, so a section with two playing layers, one
            // frozen, can still get a fix for the other.
            if (carrying.Count < 2) return null;   // setting the last layer aside is not a fix
            List<int> pool = [.. carrying.Where(l => Editable(layers[l].Track))];
            bool narrowed = false;
            if (lowEnd)
            {
                List<int> rhythmic = [.. pool.Where(l => AutoArranger.IsRhythmic(layers[l].Role))];
                if (rhythmic.Count > 0)
                {
                    pool = rhythmic;
                    narrowed = true;
                }
            }
            // The low-end rhythm preference, once it narrows the pool, overrides the genre
            // preference.
            if (!narrowed && GenreFor(section) is { } cutBy)
            {
                List<int> cut = [.. pool.Where(l => !AutoArranger.Plays(kinds[section], layers[l].Role, cutBy))];
                if (cut.Count > 0) pool = cut;
            }
            if (pool.Count == 0) return null;
            // The layer whose energy best matches the excess wins; ties go to the lighter role,
            // then the lower index.
            int pick = pool.OrderBy(l => Math.Abs(share[l][section] - excess)).ThenBy(l => ArrangementEnergy.Weight(layers[l].Role)).ThenBy(l => l).First();
            return new AdviceFix(AdviceFixKind.MuteLayer, "Mute " + layers[pick].Track.Name)
                { TrackId = layers[pick].Track.Id, From = m.Start, To = m.End };
        }
    }

    /// <summary>Whether a lead-in already sits before <paramref name="beat"/> &#8212;
    /// a riser or any effects track playing in the bar before it lands &#8212; so a joint the
    /// generator, or an editor, already mended no longer warns.</summary>
    public static bool HasLeadIn(Project project, Func<TrackModel, TrackRole> roleOf, double beat, double beatsPerBar) =>
        project.Tracks.Any(t => t.Clips.Any(c => c.Enabled && c.Start < beat - Eps && c.End > beat - beatsPerBar + Eps)
            && (t.Instrument?.Type == "riser" || roleOf(t) == TrackRole.Fx));

    /// <summary>
    /// Frozen tracks and risers are left out of fixes, because a fix changes the track's clips.
    /// </summary>
    private static bool Editable(TrackModel track) => track.Frozen is null && track.Instrument?.Type != "riser";

    /// <summary>The name a layer goes by in a warning &#8212; the composer's own words,
    /// falling back to a generic word when the track has no name or is not found.</summary>
    private static string TrackName(Project project, ulong trackId) => project.FindTrack(trackId)?.Name ?? "a layer";
}
