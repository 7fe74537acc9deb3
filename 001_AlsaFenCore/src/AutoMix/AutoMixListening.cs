namespace AlsaFen.Core.AutoMix;

/// <summary>Everything AutoMix learned from listening to a session - the mix, the stems (when they
/// can be had), and whether any of those were estimated rather than read. <c>Estimation</c> owns the
/// logic that produces this and <c>Profile</c> turns it into settings; neither parses or renders.</summary>
public sealed record AutoMixListening(
    object[] Fingerprint,
    AutoMixMixStats Mix,
    IReadOnlyList<AutoMixStem> Stems,
    IReadOnlyList<AutoMixSkipped> Skipped,
    IReadOnlyDictionary<ulong, AutoMixRoleGuess> Guesses)
{
    /// <summary>Every track's print keyed by a hash of its filename, so a later render can spot the
    /// same take and carry its stem (or its estimate) over instead of guessing again.</summary>
    public IReadOnlyDictionary<ulong, object[]> TrackPrints { get; init; } = new Dictionary<ulong, object[]>();

    /// <summary>True when the stems were synthesised (split mix or summary model) rather than read
    /// from real per-stem files in the session.</summary>
    public bool MixEstimated { get; init; }

    /// <summary>True when there was no query stem at all - the reference was stripped out of the
    /// mixed query rather than subtracted from a real one.</summary>
    public bool StemsEstimated { get; init; }

    /// <summary>STFT hop in seconds - the time resolution of every per-frame array below.</summary>
    public double FrameSeconds { get; init; } = 0.08533333333333333;

    /// <summary>Time-averaged 0-1 summary spectrum of the full mix, log-spaced across the match.</summary>
    public double[] MixSpectrumDb { get; init; }

    /// <summary>The reference's part structure (Select) plus its own spectrum and energy envelope.</summary>
    public AutoMixReference? Reference { get; init; }

    /// <summary>
    /// Has no initializer, so it stays null unless the producer sets it; readers should check
    /// before indexing. Record equality compares this array by reference, not by contents.
    /// </summary>
    public double[] MasteredSpectrumDb { get; init; }

    /// <summary>Whole-mix measurements: loudness offset, RMS headroom and crest factor relative to
    /// the reference, the overall spectrum tilt.</summary>
    public StemFeatures? MixFeatures { get; init; }

    /// <summary>Pearson correlation of the reference with the full query mix, excess loudness removed - how similar the records simply are overall.</summary>
    public double MixCorrelation { get; init; } = double.NaN;

    /// <summary>Per-input-track raw level (dBFS) - the fixed pre-limit pad behind "given enough
    /// level". Keyed by input id. Stem peaks where split/analyzed, mix peak otherwise.</summary>
    public IReadOnlyDictionary<ulong, double> InputPeaks { get; init; }

    /// <summary>Per-group raw level (dBFS) - the dry group's natural peak, near full scale after a
    /// normalized separation. Keyed by group id.</summary>
    public IReadOnlyDictionary<ulong, double> GroupPeaks { get; init; }

    /// <summary>Frame-averaged 0-1 return spectrum per src stem, on the session spectrogram's
    /// bin grid - the read for a received body stem's album position. Keyed by song id.</summary>
    public IReadOnlyDictionary<ulong, double[]> ReturnSpectra { get; init; }

    /// <summary>Overlap bounds (seconds) the session was actually matched over, cropped to where both
    /// sides are still sounding - null when there was nothing to analyse. Frame arrays and part times
    /// are relative to this, so a late-start/early-finish reference reads as a common story, not a gap.</summary>
    public (double StartSeconds, double EndSeconds)? Range { get; init; }

    /// <summary>The reference's parts with the active Select scope applied; when a scope selects at
    /// all, the analysis was already cropped to exactly these.</summary>
    public IReadOnlyList<(double Start, double End)> Parts { get; init; }

    /// <summary>
    /// Also null unless set. A with-expression copies only the array reference, so a copy and its
    /// source share one array, and writing into it changes both.
    /// </summary>
    public double[] MixBandCorrelations { get; init; }
}
