namespace AlsaFen.Core.Model;

/// <summary>Named indexes in spacer's flat 64-value output.</summary>
public static class SpacerLayout
{
  /// <summary>Device type for the spectral sidechain passthrough.</summary>
  public const string Type = "spacer";
  /// <summary>Number of analysed bands, 20 Hz through 20 kHz.</summary>
  public const int Bands = 32;
  /// <summary>
  /// The bands run from 20 Hz to 20 kHz; with the 32 bands this is a 1000x span.
  /// </summary>
  public const double LowestHz = 20.0;
  public const double HighestHz = 20_000.0;
  public const double MaxDepthDb = 24.0;
  /// <summary>
  /// Levels at or below FloorDb give no reduction and levels at or above FullDb give full depth.
  /// For example, -30 dB at amount 1 is halfway, giving -12 dB.
  /// </summary>
  public const double FloorDb = -54.0;
  public const double FullDb = -6.0;
  /// <summary>
  /// Reductions use outputs 0 to 31 and levels use 32 to 63, so OutputCount is 64.
  /// </summary>
  public const int FirstReduction = 0, FirstLevel = FirstReduction + Bands;
  public const int OutputCount = FirstLevel + Bands;

  /// <summary>Signed gain of a reduction band.</summary>
  public static double ReductionDb(double levelDb, double amount)
      => -Math.Clamp(amount, 0.0, 1.0) * MaxDepthDb *
          Math.Clamp((levelDb - FloorDb) / (FullDb - FloorDb), 0.0, 1.0);
  public static int ReductionOutput(int band) => FirstReduction + band;
  public static int LevelOutput(int band) => FirstLevel + band;
  /// <summary>
  /// Band 0 is 20 Hz and band 31 is 20 kHz, and each band is 1000^(1/31) times the one below.
  /// </summary>
  public static double BandFrequency(int band) => LowestHz * Math.Pow(HighestHz / LowestHz, band / (Bands - 1.0));

  /// <summary>spacer's listening modes.</summary>
  public static readonly IReadOnlyList<string> StereoModes = ["Stereo", "Mid", "Side", "Left", "Right"];
}
