using System.Collections.Immutable;

namespace AlsaFen.Core.Model;

/// <summary>
/// A take lane: an alternative set of clips with its own tempo and tempo map.
/// </summary>
public sealed record TakeLaneModel(
    ulong Id,
    string Name,
    ImmutableList<ClipModel> Clips,
    double Tempo,
    TempoMapModel TempoMap)
{
  /// <summary>The earliest clip start, or 0 for an empty lane.</summary>
  public double Start => Clips.Count != 0 ? Clips.Min(c => c.Start) : 0.0;

  /// <summary>The latest clip end, or 0 for an empty lane.</summary>
  public double End => Clips.Count != 0 ? Clips.Max(c => c.End) : 0.0;
}
