/*
 * Builds complete sequencer parameter maps for six fixed factory presets. Parameters rejects any
 * other name, writes the global values every preset shares, changes a few of them per preset, and
 * then writes the on, pitch, velocity and mod values for each of the sixteen steps.
 */
using System.Collections.Immutable;

namespace AlsaFen.Core.Model;

/// <summary>Built-in sequences that set every step.</summary>
public static class StepPresets
{
  /// <summary>The fixed factory presets.</summary>
  public static IReadOnlyList<string> Names { get; } =
      ["Up Arp", "Octave Arp", "Bass Sequence", "Chord Pulse", "Mod Ramp", "Mod Alternating"];

  /// <summary>Complete replacement values for a named factory preset.</summary>
  public static ImmutableDictionary<string, double> Parameters(string name)
  {
    if (!Names.Contains(name)) throw new ArgumentException("Unknown sequencer preset.");
    var b = ImmutableDictionary.CreateBuilder<string, double>();
    // The "Mod" prefix gives mode 2 to both Mod presets, Bass Sequence gets 1, and the rest get 0.
    b["mode"] = name.StartsWith("Mod", StringComparison.Ordinal) ? 2 : name == "Bass Sequence" ? 1 : 0;
    b["rate"] = 3; b["direction"] = name == "Chord Pulse" ? 5 : 0;
    b["octaves"] = name == "Octave Arp" ? 2 : 1; b["length"] = 16; b["gate"] = 0.65; b["swing"] = 0;
    b["latch"] = 0; b["ratchet"] = 1; b["root"] = name == "Bass Sequence" ? 36 : 60; b["scale"] = 0;
    b["transpose"] = 0; b["amount"] = 1;
    int[] bassPattern = [0, 0, 12, 0, 7, 0, 10, 12, 0, 0, 12, 7, 5, 7, 10, 12];
    for (int i = 0; i < 16; i++)
    {
      // Chord Pulse turns off the even-numbered steps (s2, s4 and so on), because i is zero-based.
      b[$"s{i + 1}_on"] = name == "Chord Pulse" && i % 2 == 1 ? 0 : 1;
      b[$"s{i + 1}_pitch"] = name == "Bass Sequence" ? bassPattern[i] : 0;
      b[$"s{i + 1}_velocity"] = i % 4 == 0 ? 110 : 85;
      // The default is a linear ramp: step 1 gets -1, step 16 gets 1, and step 8 (i = 7) gets
      // about -0.067.
      b[$"s{i + 1}_mod"] = name == "Mod Alternating" ? (i % 2 == 0 ? -1 : 1) : (i / 15.0) * 2 - 1;
    }
    return b.ToImmutable();
  }
}
