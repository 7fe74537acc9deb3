using AlsaFen.Core.Model;

namespace AlsaFen.Core;

/// <summary>
/// How hard each part of the song hits, per section — §4.6.
///
/// Per layer, the share of the section covered × its density (note events per beat for MIDI,
/// 1 for audio) × the role's weight. The result is one value 0..1 per section, optionally with a
/// relative loudness, and <see cref="LoudnessNotes"/> turns the comparison between those values
/// into findings.
///
/// This is arrangement energy — energy of the parts, in percent — not loudness of the song.
/// </summary>
public static class ArrangementEnergy
{
    /// <summary>How many LU a difference in loudness must exceed before it gets named.</summary>
    public const double ToleranceLu = 1.5;
    /// <summary>How much more energy a section must have than a louder one before the pair gets named.</summary>
    public const double EnergyStep = 0.25;

    /// <summary>The weight a part of the given role carries toward a section's energy.</summary>
    public static double Weight(TrackRole role) => role switch
    {
        TrackRole.Kick or TrackRole.Bass => 1.0,
        TrackRole.Drums or TrackRole.Loop => 0.9,
        TrackRole.Lead or TrackRole.Vocal => 0.8,
        TrackRole.Snare or TrackRole.Clap or TrackRole.Synth or TrackRole.Pluck => 0.6,
        TrackRole.Hats or TrackRole.Cymbal or TrackRole.Toms or TrackRole.Perc
            or TrackRole.Arp or TrackRole.Chords => 0.5,
        TrackRole.Keys or TrackRole.Guitar or TrackRole.Strings or TrackRole.Brass => 0.4,
        TrackRole.Pad or TrackRole.Fx => 0.3,
        TrackRole.Atmos => 0.2,
        _ => 0.5,
    };

    /// <summary>Notes starting per beat within [from, to), halved and capped at 1; audio clips count as fully dense.</summary>
    internal static double Density(ClipModel clip, double from, double to) => clip switch
    {
        MidiClipModel m => Math.Min(1.0,
            (m.Pattern?.Render(m) ?? m.Notes).Count(n => clip.Start + n.Start >= from && clip.Start + n.Start < to)
            / Math.Max(1e-9, to - from) / 2.0),
        _ => 1.0,
    };

    /// <summary>
    /// How hard a MIDI clip plays within [from, to): mean velocity normalised to 0..0.5, times the
    /// density <see cref="Density"/> reads off the same notes. A clip with a pattern is read from
    /// the rendered pattern, not only from its base notes.
    /// </summary>
    internal static double MidiAmplitude(MidiClipModel midi, double from, double to)
    {
        var notes = (midi.Pattern?.Render(midi) ?? midi.Notes)
            .Where(n => midi.Start + n.Start >= from && midi.Start + n.Start < to).ToList();
        // Velocity is divided by 127, so a full-velocity clip whose density caps at 1 gives at
        // most 0.5. For example, mean velocity 100 with density 0.8 gives 0.5 × 100/127 × 0.8 ≈
        // 0.31. Density re-renders the pattern on its own, so the notes are read twice.
        return notes.Count == 0 ? 0.0 : .5 * notes.Average(n => n.Velocity) / 127 * Density(midi, from, to);
    }

    /// <summary>
    /// What one layer contributes in <paramref name="section"/>: weight × coverage × (0.5 + 0.5 × density).
    /// A layer present for three bars of a sixteen-bar section plays three sixteenths of its energy,
    /// not all of it.
    /// </summary>
    public static double LayerEnergy(TrackModel track, TrackRole role, ArrangementMarker section) =>
        LayerEnergy(track.Clips.Where(c => c.Enabled && c.Start < section.End && c.End > section.Start).ToList(),
            role, section);

    private static double LayerEnergy(IReadOnlyList<ClipModel> clips, TrackRole role, ArrangementMarker section)
    {
        if (clips.Count == 0) return 0.0;
        // The span of each clip is clipped to the section before it is summed. Overlapping clips
        // on one track count twice, which is why coverage is capped at 1 on the next line.
        double covered = clips.Sum(c => Math.Min(c.End, section.End) - Math.Max(c.Start, section.Start));
        double coverage = Math.Min(1.0, covered / section.Length);
        // Density is averaged over the clips, weighted by how long each one plays inside the
        // section. Two bars at density 1 plus six bars at density 0.5 give (2 + 3) / 8 = 0.625.
        double density = clips.Sum(c => Density(c, Math.Max(c.Start, section.Start),
            Math.Min(c.End, section.End)) * (Math.Min(c.End, section.End) - Math.Max(c.Start, section.Start)))
            / Math.Max(1e-9, covered);
        // A layer that is present but sparse still contributes half its weight. For a bass (weight
        // 1) covering half the section at density 0, the value is 1 × 0.5 × 0.5 = 0.25.
        return Weight(role) * coverage * (0.5 + 0.5 * density);
    }

    /// <summary>The kinds of track that <em>are</em> the arrangement — §4.4's layers, with clips. Buses and playlists aren't parts of a song.</summary>
    public static bool IsLayer(TrackModel track) => track.Type is TrackType.Audio or TrackType.Midi
        && track.Clips.Count > 0;

    /// <summary>
    /// One value per section, scaled so the energiest is 1 (ties get the same value). Empty when
    /// there are no section markers. The role map is the caller's to provide. Without
    /// <paramref name="amplitudeOf"/> every section's loudness is -1.
    /// </summary>
    public static IReadOnlyList<SectionEnergy> Compute(Project project, Func<TrackModel, TrackRole> roleOf,
        Func<AudioClipModel, double>? amplitudeOf = null)
    {
        var sections = project.Markers.Where(m => m.IsSection).OrderBy(m => m.Start).ToList();
        if (sections.Count == 0) return Array.Empty<SectionEnergy>();
        var layers = project.Tracks.Where(IsLayer).Select(t => (t, roleOf(t))).ToList();

        var raw = new List<(ArrangementMarker s, double energy, double loudEnergy, int layers)>();
        foreach (var section in sections)
        {
            double energy = 0.0, loudEnergy = 0.0;
            int played = 0;
            foreach (var (t, role) in layers)
            {
                // This repeats the clip filter of the public LayerEnergy, so that the same clips
                // feed the layer count, the energy and the loudness.
                var clips = t.Clips.Where(c => c.Enabled && c.Start < section.End && c.End > section.Start).ToList();
                if (clips.Count == 0) continue;
                played++;
                energy += LayerEnergy(clips, role, section);
                // Muted tracks still add to the energy and the layer count, but they add nothing
                // to loudness.
                if (amplitudeOf != null && !t.Mute)
                {
                    float gain = Decibels.ToGain(t.VolumeDb);
                    foreach (var c in clips)
                    {
                        double from = Math.Max(c.Start, section.Start), to = Math.Min(c.End, section.End);
                        // Any clip that isn't audio is cast to MIDI, so a third kind of clip would
                        // throw here.
                        double a = c is AudioClipModel ac ? amplitudeOf(ac) : MidiAmplitude((MidiClipModel)c, from, to);
                        // This is power, so gain and amplitude are squared, weighted by the share
                        // of the section the clip covers. Compute takes the square root after
                        // normalising, which returns it to an amplitude ratio.
                        loudEnergy += gain * gain * a * a * (to - from) / section.Length;
                    }
                }
            }
            raw.Add((section, energy, loudEnergy, played));
        }
        // Sections is non-empty at this point, so Max never sees an empty sequence.
        double max = raw.Max(r => r.energy);
        // Second scale (§4.6): the loudest section's real amplitude gets 1. Both divisors zero
        // (no layers at all) stays zero rather than NaN — nothing played is nothing played.
        double loudest = raw.Max(r => r.loudEnergy);

        // Only the first 0 is returned when max is about zero, so a project whose sections are all
        // silent gets energy 0 everywhere instead of NaN.
        return raw.Select(r => new SectionEnergy(r.s.Id, r.s.Name, AutoArranger.KindOf(r.s.Name),
            r.s.Start, r.s.Length, max > 1e-9 ? r.energy / max : 0.0, r.layers)
        { Loudness = amplitudeOf == null ? -1.0 : loudest > 1e-12 ? Math.Sqrt(r.loudEnergy / loudest) : 0.0 }).ToList();
    }

    /// <summary>
    /// Findings about one loaded project's sections: a drop more than <see cref="ToleranceLu"/>
    /// quieter than the loudest section, a section that has at least <see cref="EnergyStep"/> more
    /// energy than another but is more than the tolerance quieter, and a section that isn't a drop
    /// but is louder than every drop by more than the tolerance. Sections without a finite
    /// loudness are skipped.
    /// </summary>
    public static IReadOnlyList<(int section, string message)> LoudnessNotes(
        IReadOnlyList<(string name, SectionKind kind, double energy, double loudness)> sections)
    {
        var notes = new List<(int, string)>();
        // The original index is kept, so findings point into the caller's list even after
        // non-finite loudness values are dropped.
        var levelled = sections.Select((s, i) => (s, i)).Where(x => double.IsFinite(x.s.loudness)).ToList();
        if (levelled.Count < 2) return notes;                   // one section (a loop) has nothing to compare with
        double loudest = levelled.Max(x => x.s.loudness);

        foreach (var (s, i) in levelled)
        {
            if (s.kind == SectionKind.Drop && s.loudness < loudest - ToleranceLu)
            {
                // This uses exact equality with the value Max returned, so it always finds the
                // section it came from. Ties resolve to the first one in order.
                string name = levelled.First(x => x.s.loudness == loudest).s.name;
                notes.Add((i, $"{s.name} is a drop but {loudest - s.loudness:0.0} LU quieter than {name}."));
            }
            else
            {   // a clearly lighter section that still plays louder — the one furthest above it
                // The comparison runs against sections at least EnergyStep lighter, for example
                // 0.8 against 0.55 or less, that are also more than 1.5 LU louder. The largest gap
                // is reported.
                var drop = levelled.Where(o => o.s.energy <= s.energy - EnergyStep
                                               && o.s.loudness > s.loudness + ToleranceLu)
                    .OrderByDescending(o => o.s.loudness - s.loudness).FirstOrDefault();
                // FirstOrDefault on a tuple yields a default tuple when nothing matches. The name
                // is then null, and that is what signals that there is no finding.
                string? name = drop.s.name;
                if (name != null)
                    notes.Add((i, $"{s.name} has more energy than {name} ({s.energy * 100:0}% against " +
                        $"{drop.s.energy * 100:0}%) but is {drop.s.loudness - s.loudness:0.0} LU quieter."));
            }
        }

        // A section that already has a finding is skipped, so each index gets at most one message
        // from this last pass.
        var drops = levelled.Where(x => x.s.kind == SectionKind.Drop).ToList();
        if (drops.Count > 0)
            foreach (var (s, i) in levelled.Where(x => x.s.kind != SectionKind.Drop
                         && x.s.loudness > drops.Max(d => d.s.loudness) + ToleranceLu))
                if (notes.All(n => n.Item1 != i))
                    notes.Add((i, $"{s.name} is louder than every drop by {s.loudness - drops.Max(d => d.s.loudness):0.0} LU."));
        return notes;
    }

    /// <summary>
    /// What a candidate template (§8.3) will carry: per section, the sum over the layers playing
    /// there of their weight × the share of the section they cover, normalised to the highest.
    /// </summary>
    public static IReadOnlyList<double> OfPlan(IReadOnlyList<AutoArrangeSection> sections,
        IReadOnlyList<AutoArrangeLayer> layers)
    {
        // Exit is clamped to the section length and the share is clamped to 0..1. A layer entering
        // at 4 and exiting at 20 in a 16-length section covers (16 − 4) / 16 = 0.75. Plays, Enter
        // and Exit are indexed by section position and must be at least as long as sections.
        var raw = sections.Select((s, i) => layers
            .Where(l => l.Plays[i])
            .Sum(l => Weight(l.Role) * Math.Clamp((Math.Min(l.Exit[i], s.Length) - l.Enter[i])
                / Math.Max(1e-9, s.Length), 0, 1))).ToList();
        // An empty plan gives an empty list, and a plan with no playing layers gives all zeros.
        double max = raw.Count == 0 ? 0 : raw.Max();
        return raw.Select(e => max > 1e-9 ? e / max : 0.0).ToList();
    }
}
