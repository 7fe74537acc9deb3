using AlsaFen.Core.Model;

namespace AlsaFen.Core;

/// <summary>Tracks down the rows, sections across the columns, each cell what that track does in that section. Each cell's
/// profile splits its section into <see cref="Bins"/> equal time slots.</summary>
public static class ArrangementMatrix
{
    public const int Bins = 16;
    internal const double Eps = 1e-9;

    /// <summary>A track earns a row when it has clips and is not hidden.</summary>
    public static bool IsRow(TrackModel track) => track.HasClips && !track.Hidden;

    /// <summary>Compute the matrix: one column per section, one row and one list of cells per track that earns a row.</summary>
    public static ArrangementMatrixData Compute(Project project, Func<TrackModel, TrackRole> roleOf,
        IReadOnlyList<SectionEnergy>? energy = null)
    {
        var sections = EnergyTargets.Sections(project);
        // The caller's energy figures when handed them, else each section computed now, so the answer stands on its own.
        energy ??= ArrangementEnergy.Compute(project, roleOf);
        // ToDictionary throws on a duplicate MarkerId, so the energy list must hold one entry per
        // section.
        var byMarker = energy.ToDictionary(e => e.MarkerId);
        // The column's target on the loudness arc rides along (Target, TargetSource) from the same energy figures.
        var columns = sections.Select(m =>
        {
            var figures = byMarker.GetValueOrDefault(m.Id);
            return new MatrixColumn(m.Id, m.Name, AutoArranger.KindOf(m.Name), m.Start, m.Length, figures?.Energy ?? 0, figures?.Layers ?? 0)
                { Target = figures?.Target ?? -1, TargetSource = figures?.TargetSource ?? EnergyTargetSource.None,
                  // -1 marks "no figure": an unmeasured section's loudness does not ride along.
                  Loudness = figures is { Measured: true } ? figures.Loudness : -1 };
        }).ToList();
        var busses = project.Tracks.Where(t => t.IsGroup).ToDictionary(t => t.Id);
        var rows = new List<MatrixRow>();
        var cells = new List<IReadOnlyList<MatrixCell>>();
        foreach (var t in project.Tracks)
        {
            if (!IsRow(t))
            {
                continue;
            }
            var returns = 0;
            var busId = t.Output;
            string? first = null;
            // Walk the whole output path through group tracks, counting each hop and keeping the nearest one's name.
            while (returns < Bins && busses.TryGetValue(busId, out var bus))
            {
                first ??= bus.Name;
                returns++;
                busId = bus.Output;
            }
            rows.Add(new MatrixRow(t.Id, t.Name, t.Color, t.Type, returns, first, t.IsFrozen, t.Disabled));
            cells.Add(Row(t, sections));
        }
        return new ArrangementMatrixData(columns, rows, cells);
    }

    /// <summary>One track's cells, one per section: how much of the section its enabled clips cover, a time profile over
    /// <see cref="Bins"/> slots, whether automation points fall inside, whether a disabled clip touches it, and the note
    /// onsets counted there. MIDI onsets are rendered once per clip and cached.</summary>
    private static List<MatrixCell> Row(TrackModel track, List<ArrangementMarker> sections)
    {
        // Cache keyed by clip id, so a MIDI clip reaching into several sections renders its notes
        // only once for the whole row.
        var notes = new Dictionary<ulong, List<double>>();
        List<double> Onsets(MidiClipModel midi)
        {
            if (notes.TryGetValue(midi.Id, out var cached))
            {
                return cached;
            }
            var onsets = new List<double>();
            foreach (var n in (midi.Pattern is { } pattern ? pattern.Render(midi) : midi.Notes))
            {
                // Notes before the clip start or at or past its length are trimmed off and never
                // counted; kept onsets are absolute beats.
                if (n.Start >= 0 && n.Start < midi.Length)
                {
                    onsets.Add(midi.Start + n.Start);
                }
            }
            return notes[midi.Id] = onsets;
        }
        var automated = track.Automation.SelectMany(l => l.Points.Select(p => p.Beat)).ToList();
        var cells = new List<MatrixCell>(sections.Count);
        foreach (var section in sections)
        {
            var beats = 0.0;
            var disabled = false;
            var onsets = 0;
            var profile = new double[Bins];
            // Slot width in beats, e.g. a 32-beat section gives 2 beats per slot.
            var slot = section.Length / Bins;
            foreach (var clip in track.Clips)
            {
                // Eps keeps a clip that only touches the section edge (ends exactly at its start,
                // or starts exactly at its end) out of this cell.
                if (clip.Start >= section.End - Eps || clip.End <= section.Start + Eps)
                {
                    continue;
                }
                // A disabled clip only flags the cell; it adds no beats, onsets or profile.
                if (clip.Enabled == false)
                {
                    disabled = true;
                    continue;
                }
                var from = Math.Max(clip.Start, section.Start);
                var to = Math.Min(clip.End, section.End);
                beats += to - from;
                // MIDI counts its onsets into the slots they fall in; other clips spread their covered beats over the slots.
                if (clip is MidiClipModel midi)
                {
                    foreach (var p in Onsets(midi))
                    {
                        if (p < from || p >= to)
                        {
                            continue;
                        }
                        onsets++;
                        // Clamped because an onset just under the section end can round to slot
                        // 16; e.g. p - Start = 31.9999 over slot 2 gives 15.99 → 15.
                        profile[Math.Clamp((int)((p - section.Start) / slot), 0, Bins - 1)]++;
                    }
                }
                else
                {
                    // Start at the slot holding the clip's first audible beat and add the covered fraction of each slot.
                    for (var b = (int)Math.Max(0.0, Math.Floor((from - section.Start) / slot)); b < Bins; b++)
                    {
                        var binStart = section.Start + b * slot;
                        var binEnd = binStart + slot;
                        if (binStart >= to)
                        {
                            break;
                        }
                        // Partial overlap is a fraction: a 2-beat slot covered for 1 beat gets
                        // 0.5. Overlapping clips can sum above 1, hence the cap below.
                        profile[b] += Math.Max(0.0, Math.Min(binEnd, to) - Math.Max(binStart, from)) / slot;
                    }
                }
            }
            // Unfrozen MIDI slots hold onset counts, scaled by the slot width and capped at 1; other slots are coverage, capped at 1.
            for (var b = 0; b < Bins; b++)
            {
                // Onsets per beat halved: with 2-beat slots, 4 onsets give 4/2/2 = 1, the cap. Max
                // with Eps guards a zero-length section.
                profile[b] = track.Type == TrackType.Midi && !track.IsFrozen
                    ? Math.Min(1, profile[b] / Math.Max(Eps, slot) / 2)
                    : Math.Min(1, profile[b]);
            }
            // Half-open section range with Eps, so a point exactly on the next section's start
            // belongs to the next section.
            var target = automated.Any(p => p >= section.Start - Eps && p < section.End - Eps);
            // Overlapping clips can cover more beats than the section, so coverage is capped at 1.
            cells.Add(new MatrixCell(Math.Min(1, beats / section.Length), profile, target, disabled, onsets));
        }
        return cells;
    }

    /// <summary>Apply matrix edits in order, each through <see cref="ArrangementLayers.SetLayer"/>. An edit that cannot be
    /// applied is skipped and, when a list is given, recorded with its reason.</summary>
    public static Project Apply(Project project, IEnumerable<MatrixEdit> edits, Func<TrackModel, TrackRole> roleOf,
        List<(MatrixEdit Edit, string Why)>? skipped = null)
    {
        // Each edit sees the project as left by the ones before, so order matters.
        foreach (var edit in edits)
        {
            try
            {
                project = ArrangementLayers.SetLayer(project, edit.TrackId, edit.MarkerId, edit.On, roleOf);
            }
            catch (ArgumentException error)
            {
                skipped?.Add((edit, error.Message));
            }
        }
        return project;
    }
}
