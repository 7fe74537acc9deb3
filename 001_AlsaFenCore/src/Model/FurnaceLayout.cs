namespace AlsaFen.Core.Model;

/// <summary>Parameter and output layout for the native Furnace multiband compressor.</summary>
public static class FurnaceLayout
{
    public const string Type = "furnace";
    public const int Stages = 3;
    /// <summary>
    /// Each stage's curve takes 33 consecutive output slots after the three meters.
    /// </summary>
    public const int CurvePoints = 33; // one transfer curve per stage for the UI samples.

    public const int InPeak = 0;
    public const int OutPeak = 1;
    public const int Reduction = 2;
    public const int Curves = 3;
    /// <summary>
    /// Three meters plus 3 × 33 curve points: 102 outputs.
    /// </summary>
    public const int OutputCount = Curves + Stages * CurvePoints;

    /// <summary>
    /// The exposed stage chain (0 = Single (one stage), 1 = Serial, 2 =
    /// Parallel, 3 = Multiband, 4 = Mid/Side) — how many of the stages it
    /// compiles run.
    /// </summary>
    public static int StagesUsed(int routing) => routing switch
    {
        0 => 1, // Single
        4 => 2, // Mid/Side — two stages on the M and S channels
        _ => Stages,
    };

    /// <summary>The routing menu's labels, in value order.</summary>
    public static readonly string[] Routings = ["Single", "Serial", "Parallel", "Multiband", "Mid/Side"];
}
