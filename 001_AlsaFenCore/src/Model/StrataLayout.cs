/*
 * Names Strata's output-vector offsets and its per-scene parameter ids. It also provides helpers
 * for the X/Y pad's scene weights, the orbit shapes and value folding.
 */
namespace AlsaFen.Core.Model;

/// <summary>Named offsets into Strata's flat output vector.</summary>
public static class StrataLayout
{
  /// <summary>The device's <c>params["type"]</c> string.</summary>
  public const string Type = "strata";

  public const int Partials = 64;
  public static readonly string[] Scenes = ["a", "b", "c", "d"];
  public static readonly string[] SceneParams =
  [
    "partials", "cloud", "res", "unison", "bright", "stretch", "inharm", "shape",
    "motion", "density", "size", "scatter", "ring", "detune", "cutoff", "space",
  ];

  /// <summary>
  /// For example, scene 1 with "cutoff" gives "b_cutoff".
  /// </summary>
  public static string SceneId(int scene, string param) => Scenes[scene] + "_" + param;

  public const int X = 0, Y = X + 1, Voices = Y + 1, Frozen = Voices + 1, Grains = Frozen + 1, Lfo1 = Grains + 1, Lfo2 = Lfo1 + 1;
  /// <summary>
  /// Adding 2 leaves index 7 unnamed, so Ratios spans 8 to 71 and Levels spans 72 to 135.
  /// </summary>
  public const int Ratios = Lfo2 + 2;
  public const int Levels = Ratios + Partials;
  /// <summary>
  /// This gives 136 outputs in total.
  /// </summary>
  public const int OutputCount = Levels + Partials;

  /// <summary>The X/Y pad's weights in order A, B, C, D.</summary>
  public static (double A, double B, double C, double D) Weights(double x, double y) =>
      ((1 - x) * y, x * y, (1 - x) * (1 - y), x * (1 - y));

  /// <summary>Signed shape position before any LFO offset.</summary>
  public static (double X, double Y) OrbitPoint(int shape, double phase)
  {
    // A phase from 0 to 1 traces one full cycle of the shape.
    double t = 2 * Math.PI * phase;
    // Shape 1 is a circle, and shapes 2 and 3 are Lissajous-style figures. Any other shape stays
    // at the origin.
    return shape switch
    {
      1 => (Math.Cos(t), Math.Sin(t)),
      2 => (Math.Sin(t), 0.7 * Math.Sin(2 * t)),
      3 => (Math.Cos(3 * t), Math.Sin(2 * t)),
      _ => (0.0, 0.0),
    };
  }

  public static double Fold(double v)
  {
    // Folds any value into the range 0 to 1 as a triangle wave. For example, 1.3 gives 0.7 and
    // -2.4 gives 0.4.
    v = Math.Abs(v) % 2.0;
    return v <= 1.0 ? v : 2.0 - v;
  }
}
