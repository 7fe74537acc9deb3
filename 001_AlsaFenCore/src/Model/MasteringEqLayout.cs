namespace AlsaFen.Core.Model;

// The Mastering EQ's 386 outputs, one place:
//   0          Auto gain (dB)
//   1          Latency (samples)
//   2..129     Pre spectrum, 128 floats
//   130..257   Post spectrum, same encoding
//   258..385   Sidechain spectrum, same encoding
//
// 24 bands, each parameter named b{band}_{field}.
public static class MasteringEqLayout
{
    public const string Type = "masteringeq";
    public const int Bands = 24;

    public const int AutoGainOutput = 0;
    public const int LatencyOutput = 1;
    public const int PreSpectrumOutput = 2;
    /// <summary>
    /// These offsets depend on SpectrumBins declared below; C# resolves const initialisers
    /// regardless of order.
    /// </summary>
    public const int PostSpectrumOutput = PreSpectrumOutput + SpectrumBins;
    public const int SidechainSpectrumOutput = PreSpectrumOutput + 2 * SpectrumBins;
    public const int SpectrumBins = 128;
    /// <summary>
    /// 2 + 3·128 = 386, matching the table above.
    /// </summary>
    public const int OutputCount = PreSpectrumOutput + 3 * SpectrumBins;

    // Filter types.
    public const int Bell = 0;
    public const int LowShelf = 1;
    public const int HighShelf = 2;
    public const int LowCut = 3;
    public const int HighCut = 4;
    public const int Notch = 5;
    public const int BandPass = 6;
    public const int Tilt = 7;

    // Channel routing.
    public const int Stereo = 0;
    public const int Left = 1;
    public const int Right = 2;
    public const int Mid = 3;
    public const int Side = 4;

    // Phase modes.
    public const int ZeroLatency = 0;
    public const int Natural = 1;
    public const int Linear = 2;

    // Analyzer modes.
    public const int AnalyzerOff = 0;
    public const int AnalyzerPost = 1;
    public const int AnalyzerPrePost = 2;

    // The filter order for each cut slope setting.
    public static readonly int[] SlopeOrders = { 1, 2, 3, 4, 5, 6, 8, 10, 12, 16 };

    public static readonly double[] Scales = { 3, 6, 12, 30 };

    public static bool HasGain(int type) => type is Bell or LowShelf or HighShelf or Tilt;
    public static bool IsCut(int type) => type is LowCut or HighCut;

    /// <summary>
    /// For example Param(3, "gain") gives "b3_gain".
    /// </summary>
    public static string Param(int band, string field) => $"b{band}_{field}";
}
