using AlsaFen.Core.Model;

namespace AlsaFen.Core;

/// <summary>
/// Per-section energy targets for the auto-arranger, still purely AUTHORED:
/// numbers written into the project, never read from the audio. Two layers
/// produce them:
/// • a per-genre set derived from the arranger's own plan for that genre, and
/// • an optional manual per-section override the producer drags to taste.
/// </summary>
public sealed record SectionTarget(
    ulong MarkerId,
    double? Target,
    EnergyTargetSource Source,
    double? NormBars);

public static class EnergyTargets
{
    public const double Tolerance = 0.15;

    /// Profiles the CLI/MCP accept by name. Anything else that names a style
    /// falls back to the detection the arranger itself uses, so a genre can be
    /// given in free form. Null means "off".
    public const string ProfileNames = "off, psytrance, techno, house, trance, bass, song or ambient";

    public static ArrangeGenre? ParseProfile(string? text)
    {
        var t = (text ?? "").Trim().ToLowerInvariant();
        // Null, blank, "off" and "none" all switch the profile off.
        if (t.Length == 0 || t == "off" || t == "none") return null;
        foreach (var g in Enum.GetValues<ArrangeGenre>())
            if (t == ProfileName(g)) return g;
        var guessed = AutoArranger.GenreOf(t);
        // Genre detection falls back to Psytrance for text it does not recognise, so a Psytrance
        // result without "psy" or "goa" in the text is treated as an unknown name rather than a
        // genre.
        if (guessed == ArrangeGenre.Psytrance && !t.Contains("psy") && !t.Contains("goa"))
            throw new ArgumentException(
                "Energy profile must be off, psytrance, techno, house, trance, bass, song or ambient.");
        return guessed;
    }

    public static string ProfileName(ArrangeGenre? genre) => genre switch
    {
        null => "off",
        ArrangeGenre.BassMusic => "bass",
        { } g => g.ToString().ToLowerInvariant(),
    };

    /// Per-section targets from the arranger's own plan for the genre: which
    /// layers play in each section and how they are staggered.
    public static IReadOnlyList<double> OfGenre(
        Project project, Func<TrackModel, TrackRole> roleOf, ArrangeGenre genre)
    {
        var sections = Sections(project);
        // With no sections there is nothing to stagger, and an empty list keeps the indexing in
        // Compute aligned with the section count.
        if (sections.Count == 0) return [];
        var bpb = project.TimeSignature.BeatsPerBar;
        var parts = sections.Select(m => new AutoArrangeSection(
            m.Name, AutoArranger.KindOf(m.Name), m.Start, m.Length)).ToList();
        var tracks = project.Tracks.Where(ArrangementEnergy.IsLayer)
            .Select(t => (Track: t, Role: roleOf(t))).ToList();
        var plays = tracks.Select(t => parts.Select(s =>
            AutoArranger.Plays(s.Kind, t.Role, genre)).ToArray()).ToList();
        // Every part's own envelope, through the same stagger the arranger uses.
        var enter = tracks.Select(_ => new double[parts.Count]).ToList();
        var exit = tracks.Select(_ => new double[parts.Count]).ToList();
        // Each section is staggered separately with all layers passed in, so enter and exit hold
        // one time per track for every section, in section order.
        for (int s = 0; s < parts.Count; s++)
        {
            var kind = parts[s].Kind;
            var bars = parts[s].Length;
            var inPart = new List<(int I, TrackRole Role, bool Plays)>();
            inPart.AddRange(tracks.Select((t, i) => (i, t.Role, plays[i][s])));
            var (inTime, outTime) = AutoArranger.Staggering(kind, bars, inPart, bpb, progressive: true, genre: genre);
            for (int i = 0; i < tracks.Count; i++)
            { enter[i][s] = inTime[i]; exit[i][s] = outTime[i]; }
        }
        // Layers take their role from the roleOf callback, yet are marked as name-sourced for the
        // plan.
        var layers = tracks.Select((t, i) => new AutoArrangeLayer(
            t.Track.Id, t.Track.Name, t.Role, TrackRoleSource.Name,
            plays[i], enter[i], exit[i])).ToList();
        return ArrangementEnergy.OfPlan(parts, layers);
    }

    /// How long a genre's sections run, in bars — the Norm Dur column.
    /// Stated authored data (the bundled structures), never measured: the
    /// longest section of the kind across the genre's structures, or null when
    /// none of them has that kind.
    public static double? NormBars(SectionKind kind, ArrangeGenre genre)
    {
        var bars = SongStructures.Factory
            .Where(s => StructureGenre(s.Genre) == genre)
            .SelectMany(s => s.Parts).Where(p => AutoArranger.KindOf(p.Name) == kind)
            .Select(p => (double)p.Bars).ToList();
        // The longest matching part is taken, so a genre with 8-bar and 16-bar intros gives 16.
        return bars.Count == 0 ? null : bars.Max();
    }

    private static ArrangeGenre? StructureGenre(string genre)
    {
        var g = AutoArranger.GenreOf(genre);
        // The same Psytrance fallback applies to structure genres: a structure whose genre text
        // lacks "psy" belongs to no genre, so it never widens the Psytrance norms.
        return g != ArrangeGenre.Psytrance || genre.Contains("psy", StringComparison.OrdinalIgnoreCase)
            ? g : null;
    }

    /// Targets for every section of the project. A manual marker value wins
    /// over the genre; with neither, the section has no target.
    public static IReadOnlyList<SectionTarget> Compute(
        Project project, Func<TrackModel, TrackRole> roleOf, ArrangeGenre? genre)
    {
        var sections = Sections(project);
        // The genre list is built from the same ordered Sections as below, so byGenre[i] belongs
        // to the i-th section.
        var byGenre = genre is { } g ? OfGenre(project, roleOf, g) : null;
        return sections.Select((m, i) =>
        {
            var kind = AutoArranger.KindOf(m.Name);
            // The Norm Dur column is a GENRE fact — a manual marker value says
            // nothing about how long a genre's section runs.
            double? norm = genre is { } ng && kind is SectionKind.Intro or SectionKind.Outro
                ? NormBars(kind, ng) : null;
            if (m.EnergyTarget is { } manual)
                return new SectionTarget(m.Id, Math.Clamp(manual, 0, 1), EnergyTargetSource.Manual, norm);
            return byGenre != null
                ? new SectionTarget(m.Id, byGenre[i], EnergyTargetSource.Genre, norm)
                : new SectionTarget(m.Id, null, EnergyTargetSource.None, norm);
        }).ToList();
    }

    /// <summary>
    /// Only section markers count, sorted by start, which fixes the index order shared by OfGenre
    /// and Compute.
    /// </summary>
    internal static List<ArrangementMarker> Sections(Project project) =>
        [.. project.Markers.Where(m => m.IsSection).OrderBy(m => m.Start)];
}
