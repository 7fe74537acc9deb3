namespace AlsaFen.Core.Editing;

/// <summary>A detected tempo: beats per minute, the first beat's position in seconds and the detection confidence.</summary>
public sealed record BeatGrid(double Bpm, double FirstBeatSeconds, double Confidence);

/// <summary>
/// A tempo that applies from StartSeconds on.
/// </summary>
public sealed record TempoSegment(double StartSeconds, double Bpm);

/// <summary>
/// A track's detected rhythm: the tempo (<see cref="Grid"/>) and the tempo segments (<see cref="Segments"/>).
/// </summary>
public sealed record BeatAnalysis(BeatGrid Grid, IReadOnlyList<TempoSegment> Segments);
