namespace AlsaFen.Core.Stems {

/// <summary>One drum onset: its time, its drum piece, and its level.</summary>
public sealed record DrumHit(double Seconds, DrumPiece Piece, double LevelDb);

/// <summary>
/// One drum sound found in a song: a run of hits on <paramref name="Pad"/>,
/// with its start, its length and its hit count.
/// </summary>
public sealed record DrumSound(
    DrumPiece Piece, int Pad, double Start, double Length, int Hits, bool Overlapped = false);

/// <summary>One drum analysis of a song: every onset found, and the sounds they join into.</summary>
public sealed record DrumKitAnalysis(IReadOnlyList<AlsaFen.Core.Stems.DrumHit> Hits, IReadOnlyList<DrumSound> Sounds);
}
