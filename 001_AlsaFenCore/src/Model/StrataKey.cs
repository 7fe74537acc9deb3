/*
 * Sets Strata's key and scale to the project's root note and scale. Each overload wraps the one
 * below it: a parameter map, then an instrument, then the whole project. At project level, tracks
 * and the project are reused when no reference changed.
 */
using System.Collections.Immutable;
using System.Linq;

namespace AlsaFen.Core.Model;

/// <summary>Follows the project's key and scale while Strata's own follow switch is on.</summary>
public static class StrataKey
{
  /// <summary>
  /// A map without key_follow counts as following.
  /// </summary>
  public static bool Follows(ImmutableDictionary<string, double> values)
      => !values.TryGetValue("key_follow", out double follow) || follow >= 0.5;

  /// <summary>
  /// The root is clamped rather than wrapped, so 14 becomes 11. The scale is stored as the enum's
  /// integer value.
  /// </summary>
  public static ImmutableDictionary<string, double> Follow(
      ImmutableDictionary<string, double> values, int root, MusicalScaleKind scale) =>
      Follows(values)
          ? values.SetItem("key", Math.Clamp(root, 0, 11)).SetItem("scale", (int)scale)
          : values;

  public static InstrumentModel? Follow(InstrumentModel? instrument, Project project) => instrument is { Type: "strata" } strata
      ? strata with { Params = Follow(strata.Params, project.RootNote, project.Scale) } : instrument;

  /// <summary>Applies the same rule to every Strata instrument and device source in the project.</summary>
  public static Project Follow(Project project)
  {
    var tracks = project.Tracks.Select(t =>
    {
      var instrument = Follow(t.Instrument, project);
      var devices = t.Devices.Any(d => d.Source is { Type: "strata" }) ? t.Devices
          .Select(d => d.Source is { Type: "strata" } ? d with { Source = Follow(d.Source, project) } : d).ToImmutableList() : t.Devices;
      // The == test compares list references. It is true only when no device had a Strata source,
      // because Select always builds a new list.
      return ReferenceEquals(instrument, t.Instrument) && devices == t.Devices ? t : t with { Instrument = instrument, Devices = devices };
    }).ToImmutableList();
    // Returns the original project when every track is the same instance as before.
    return tracks.SequenceEqual(project.Tracks, ReferenceEqualityComparer.Instance) ? project : project with { Tracks = tracks };
  }
}
