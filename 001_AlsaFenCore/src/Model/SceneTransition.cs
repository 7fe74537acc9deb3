namespace AlsaFen.Core.Model;

/// <summary>A per-scene launch boundary: how its phrase length is counted.</summary>
/// <param name="Style">How the launch boundary is counted.</param>
/// <param name="Bars">Length of the boundary in bars, if any.</param>
public sealed record SceneTransition(
  SceneTransitionStyle Style,
  double? Bars = null)
{
  /// <summary>The transition with the Off style and no bar length.</summary>
  public static readonly SceneTransition Off = new(SceneTransitionStyle.Off);
}
