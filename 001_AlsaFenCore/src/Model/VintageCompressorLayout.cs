namespace AlsaFen.Core.Model;

/// <summary>
/// Shared output indices and model names for the vintage compressor.
/// </summary>
public static class VintageCompressorLayout
{
    /// <summary>Plugin type key.</summary>
    public const string Type = "vintagecomp";

    // Outputs
    public const int GainReduction = 0;
    /// <summary>
    /// Each output index must stay below OutputCount, and the indices have to stay distinct.
    /// </summary>
    public const int InputLevel = 1;
    public const int OutputLevel = 2;
    public const int OptoMemory = 3;
    /// <summary>Number of output values.</summary>
    public const int OutputCount = 4;

    // Models
    public const int Vca = 0;
    public const int Fet = 1;
    public const int Opto = 2;
    public const int VariMu = 3;
    public const int TubeOpto = 4;

    /// <summary>
    /// Indexed by the model constants above, so the order here has to match Vca through TubeOpto.
    /// </summary>
    public static readonly string[] ModelNames =
    [
        "VCA", "FET", "Opto", "Vari-Mu", "Tube Opto"
    ];
}
