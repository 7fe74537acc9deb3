/*
 * Immutable records for a device's sidechain input and a built-in device entry.
 */
namespace AlsaFen.Core.Model;

public sealed record SidechainModel(ulong SourceTrackId, SidechainPoint Point = SidechainPoint.PostFx, double GainDb = 0)
{
  /// <summary>
  /// GainDb limits in decibels; this record does not clamp GainDb to them.
  /// </summary>
  public const double MinGainDb = -24, MaxGainDb = 24;
}

public sealed record BuiltInDevice(string Type, string Name, DeviceCategory Category);
