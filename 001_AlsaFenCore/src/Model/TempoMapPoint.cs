namespace AlsaFen.Core.Model;

/// <summary>One point in the timeline's tempo map.</summary>
public sealed record TempoMapPoint(
  ulong Id,
  double Beat,
  double Bpm,
  /// <summary>How the segment that <em>begins</em> at this point eases into the next.</summary>
  TempoShape Shape = TempoShape.Step,
  /// <summary>The first Bezier control at the segment's first third, both axes, as fractions of the span.</summary>
  double Control1X = 1.0 / 3.0,
  double? Control1Bpm = null,
  /// <summary>The second control at the two-thirds mark. Both controls default to the straight line.</summary>
  double Control2X = 2.0 / 3.0,
  double? Control2Bpm = null)
{
  /// <summary>Both Bezier controls with defaults materialised against the segment's endpoints, so the curve function needs no null handling.</summary>
  public (double X1, double Bpm1, double X2, double Bpm2) Controls(double nextBpm) =>
      (Control1X, Control1Bpm ?? Bpm + (nextBpm - Bpm) / 3.0,
       Control2X, Control2Bpm ?? Bpm + 2.0 * (nextBpm - Bpm) / 3.0);
}
