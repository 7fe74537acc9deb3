namespace AlsaFen.Core;

/// <summary>One block in a song's shape, <see cref="Bars"/> long.</summary>
/// <remarks>
/// <see cref="Bars"/> is allowed to be fractional, because a song rarely divides exactly.
/// </remarks>
public sealed record StructurePart(string Name, double Bars);

/// <summary>A song's shape as a name and bar counts, with the genre and tempo it is meant for.</summary>
public sealed record SongStructure(string Id, string Name, string Genre, double Tempo,
                                   IReadOnlyList<StructurePart> Parts, bool IsFactory = true)
{
    /// <summary>
    /// With no parts this is 0. Fractional bars add as they are, e.g. 8 + 4.5 gives 12.5.
    /// </summary>
    public double TotalBars => Parts.Sum(p => p.Bars);

    /// <summary>"A 8 · A 8 · B 8 · A 8", for a row of the picker to show after the name.</summary>
    public string Summary => string.Join(" · ", Parts.Select(p => $"{p.Name} {p.Bars:0.##}"));
}
