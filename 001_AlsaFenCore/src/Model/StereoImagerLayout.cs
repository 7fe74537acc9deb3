namespace AlsaFen.Core.Model;

/// <summary>Offsets into the stereoimager device's flat output vector.</summary>
public static class StereoImagerLayout
{
  /// <summary>Device type for a stereoimager rack device.</summary>
  public const string Type = "stereoimager";

  /// <summary>Number of frequency bands; there is always one fewer split point.</summary>
  public const int Bands = 4;
  /// <summary>Number of internal crossover points.</summary>
  public const int Splits = Bands - 1;

  /// <summary>Number of logarithmic spectrum bins, for Mid and for Side each.</summary>
  public const int SpectrumBins = 64;
  /// <summary>Samples per scope channel.</summary>
  public const int ScopePoints = 512;

  /// <summary>
  /// These are global readouts. Per-band blocks start at FirstBand.
  /// </summary>
  public const int Correlation = 0, Width = 1, Balance = 2, Level = 3, ScopeHead = 4;
  /// <summary>
  /// Each band takes four consecutive slots, ordered by the Band* offsets below.
  /// </summary>
  public const int BandCount = 5, FirstBand = 8, BandStride = 4;                    // per band: corr, width, balance, level
  public const int MidSpectrum = FirstBand + Bands * BandStride;                    // 24
  public const int SideSpectrum = MidSpectrum + SpectrumBins;                       // 88
  public const int Scope = SideSpectrum + SpectrumBins;                             // 152
  /// <summary>
  /// The two scope channels of 512 samples each fill the end of the vector.
  /// </summary>
  public const int OutputCount = Scope + 2 * ScopePoints;                           // 1176

  /// <summary>Offsets within a band's four outputs.</summary>
  public const int BandCorrelation = 0, BandWidth = 1, BandBalance = 2, BandLevel = 3;

  /// <summary>phase_mode param values.</summary>
  public const int MinPhase = 0, LinearPhase = 1;
  /// <summary>mode param values: per-band allpass or haas.</summary>
  public const int Allpass = 0, Haas = 1;

  /// <summary>
  /// The band number is 1-based. For example, band 1 correlation is 8 and band 4 level is 8 + 12 +
  /// 3 = 23.
  /// </summary>
  public static int BandOutput(int band, int field) => FirstBand + (band - 1) * BandStride + field;

  /// <summary>The control's identifier for a band's field, written as <c>bN_field</c>.</summary>
  public static string Param(int band, string field) => $"b{band}_{field}";
  /// <summary>A split point's frequency-control identifier, 1 through <see cref="Splits"/>.</summary>
  public static string Split(int split) => $"split{split}";

  /// <summary>Bin edge frequency, geometrically spaced from 20 Hz to 20 kHz.</summary>
  public static double SpectrumEdge(double bin) => 20.0 * Math.Pow(1000.0, bin / SpectrumBins);

  /// <summary>The bands the user asked for, clamped to 1 through <see cref="Bands"/>.</summary>
  public static int BandCountOf(double bandsParam) => Math.Clamp((int)Math.Round(bandsParam), 0, Bands - 1) + 1;

  /// <summary>Per-band editor fields.</summary>
  public static readonly IReadOnlyList<string> BandFields = ["width", "mono_safe", "mid", "side", "rotation",
                                                            "balance", "stereoize", "stereo_mode", "stereo_time", "solo", "mute"];
}
