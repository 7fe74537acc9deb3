namespace AlsaFen.Core.Model;

/// <summary>A labelled, colourable scene — a unit of the song's structure.</summary>
public sealed record SceneModel(ulong Id, string Name)
{
  /// <summary>An optional per-scene tempo, bpm.</summary>
  public double? Tempo { init; get; }

  /// <summary>An optional pad colour.</summary>
  public string? Color { init; get; }

  /// <summary>How the scene's launch boundary is counted.</summary>
  public SceneTransition? Transition { init; get; }
}
