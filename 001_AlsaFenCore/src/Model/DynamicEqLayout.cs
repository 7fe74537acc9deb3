using System.Collections.Immutable;

namespace AlsaFen.Core.Model;

/// <summary>
/// Parameter and output wire layout for the native Dynamic EQ. Dynamic EQ is
/// MONO→MONO: one stem's filter, copied per lane; linked sidechain survives the
/// copy as the SCLINK input — the lane's own signal by default, the sidechain wire when
/// connected.
/// </summary>
public static class DynamicEqLayout
{
    /// <summary>Maximum bands in the native processor's stable parameter/output layout. The
    /// UI may show fewer bands; unused native bands stay disabled and compute nothing.</summary>
    public const int Bands = 8;

    /// <summary>
    /// Per-band gain in dB, for the owner's UI spectrum and the EQ's own display.
    /// </summary>
    public const int GainOutput = 0;
    /// <summary>
    /// Per-band DETECTOR level in dB.
    /// </summary>
    public const int LevelOutput = Bands;
    /// <summary>Default de-esser min-max limiter reduction meter, in dB.</summary>
    public const int DeEssReductionOutput = Bands * 2;
    /// <summary>Combined de-esser side level for the three compact meters, in dB.</summary>
    public const int DeEssLevelOutput = Bands * 2 + 1;
    /// <summary>128-bin GUI/helper spectrum, in dB.</summary>
    public const int SpectrumOutput = Bands * 2 + 2;
    /// <summary>
    /// Spectrum takes the last 128 output slots, after the two de-esser meters.
    /// </summary>
    public const int SpectrumBins = 128;
    /// <summary>
    /// Total is 8 + 8 + 2 + 128 = 146 outputs.
    /// </summary>
    public const int OutputCount = SpectrumOutput + SpectrumBins;

    /// <summary>Band shapes.</summary>
    public const int LowCut = 0;
    /// <summary>
    /// Shape values 1..3 are the ones IsDynamicShape accepts; renumbering shapes must update it.
    /// </summary>
    public const int LowShelf = 1;
    public const int Bell = 2;
    public const int HighShelf = 3;
    public const int HighCut = 4;

    /// <summary>Band channel scalar (static).</summary>
    public const int Stereo = 0;
    /// <summary>
    /// Channel values are stored per band, so their numbers must stay fixed.
    /// </summary>
    public const int Left = 1;
    public const int Right = 2;
    public const int Mid = 3;
    public const int Side = 4;

    /// <summary>Engine selector (static): 0 = Dynamic EQ stem, 1 = de-esser utility.</summary>
    public const int EqMode = 0;
    /// <summary>
    /// Engine selector values; EqMode and DeEsserMode share the 0/1 space used by the static
    /// selector.
    /// </summary>
    public const int DeEsserMode = 1;

    /// <summary>Whether a band shape can move its gain dynamically: the shelves and the
    /// bell, not the cuts.</summary>
    public static bool IsDynamicShape(int type) => type is 1 or 2 or 3;

    /// <summary>One band's parameter name (<c>b{band}_{field}</c>), matching the
    /// <c>add_controls</c> joins below.</summary>
    public static string Param(int band, string field) => $"b{band}_{field}";
}

/// <summary>
/// The exciter's Auto-Set pass: a fixed target tilt compared with the learned
/// spectrum. The maths lives here, testable by value (no engine); the caller applies the
/// result through <c>World.ApplyParameters</c>.
/// </summary>
public static class ExciterAutoSet
{
    /// <summary>The target tilt slope in dB per octave: warm -5.5, bright -3.5,
    /// balanced -4.5.</summary>
    public static double TargetSlope(int target) => target switch
    {
        ExciterLayout.TargetWarm => -5.5, ExciterLayout.TargetBright => -3.5, _ => -4.5,
    };

    /// <summary>
    /// Derives a full exciter control set from the learned spectrum and per-band crest
    /// factors: a target tilt anchored to the measured 300 Hz..2 kHz level, per-bin
    /// deficits against it, crossovers placed by where the highs fall short, and per-band
    /// modes, drives and blends weighted by those deficits.
    /// </summary>
    public static Result Compute(IReadOnlyList<double> learnedDb, IReadOnlyList<double> crestDb, int target)
    {
        // Both inputs must match the native sizes exactly; shorter lists would misalign bins with
        // BinHz.
        if (learnedDb.Count != ExciterLayout.Bins)
            throw new ArgumentException($"Expected {ExciterLayout.Bins} spectrum bins.", nameof(learnedDb));
        if (crestDb.Count != ExciterLayout.Bands)
            throw new ArgumentException($"Expected {ExciterLayout.Bands} crest factors.", nameof(crestDb));
        // Bin centres: the sink's own log spacing (ExciterLayout.BinHz), so the math and the
        // panel agree.
        var hz = Enumerable.Range(0, ExciterLayout.Bins).Select(ExciterLayout.BinHz).ToArray();

        // The measured curve, smoothed over each bin and its two neighbours.
        var raw = learnedDb.Select(v => double.IsFinite(v) ? Math.Max(v, -200) : -200d).ToArray();
        // Edge bins average over only two values because out-of-range neighbours are dropped.
        double Smooth(int b) => Enumerable.Range(b - 1, 3).Where(i => i >= 0 && i < ExciterLayout.Bins).Average(i => raw[i]);
        var measured = Enumerable.Range(0, ExciterLayout.Bins).Select(Smooth).ToArray();

        // One offset makes the target's own shape — tilt slope anchored by a single
        // least-squares constant — the wanted headroom over what the room already puts
        // there, measured across 300 Hz..2 kHz (the populated span; an eyeballed
        // low-point offset drifts with the slope and whatever the band filter passes).
        var slope = TargetSlope(target);
        // Target tilt relative to 1 kHz: at 2 kHz and -4.5 dB per octave it is -4.5 dB, at 500 Hz
        // +4.5 dB.
        double V(int b) => slope * Math.Log2(hz[b] / 1000.0);
        // With 64 log bins over 20 Hz..20 kHz this span holds several bins, so the average below
        // never runs on an empty set.
        var populated = Enumerable.Range(0, ExciterLayout.Bins).Where(b => hz[b] is >= 300 and <= 2000).ToArray();
        // Mean gap between measurement and tilt over the span, so the anchored target meets the
        // source there on average.
        var offset = populated.Average(b => measured[b] - V(b));

        // The per-bin deficit against the anchored target.
        double Believed(int b) => V(b) + offset;
        // Positive deficit means the source falls below the target at that bin; negative means it
        // is already brighter.
        var deficit = Enumerable.Range(0, ExciterLayout.Bins).Select(b => Believed(b) - measured[b]).ToArray();

        // The top cut sits just below the first sustained deficit of 4 dB or more between
        // 3 and 12 kHz (8 kHz when there is none); the low-mid split two octaves under it.
        var xover3 = 8000d;
        // Needs two adjacent bins at 4 dB or more, so a single dull bin never moves the crossover;
        // stopping at Bins - 1 keeps b + 1 in range.
        for (var b = 0; b + 1 < ExciterLayout.Bins; b++)
            if (hz[b] is >= 3000 and <= 12000 && deficit[b] >= 4 && deficit[b + 1] >= 4)
            {
                // Sits 20% below the first short bin, so the air band starts before the dull
                // region; a hit at 3 kHz would give 2.4 kHz, lifted to the 2.5 kHz floor.
                xover3 = Math.Clamp(hz[b] * 0.8, 2500, 12000);
                break;
            }
        // Two octaves under the top cut: 8 kHz gives 2 kHz, while 12 kHz would give 3 kHz and 2.5
        // kHz gives the 800 Hz floor.
        var xover2 = Math.Clamp(xover3 / 4, 800, 3000);

        // Tier-averaged deficits (each tier the bins inside its band) drive both
        // the drives and the smart modes.
        double Tier(double lo, double hi)
        {
            // Half-open ranges: a bin exactly on a crossover counts in the upper tier only.
            var bins = Enumerable.Range(0, ExciterLayout.Bins).Where(b => hz[b] >= lo && hz[b] < hi).ToArray();
            // A tier with no bins reads as zero deficit, leaving its band at the base drive and
            // blend.
            return bins.Length == 0 ? 0 : bins.Average(b => deficit[b]);
        }
        var low = Tier(40, 160);
        var mid = Tier(160, xover2);
        var high = Tier(xover2, xover3);
        var air = Tier(xover3, 16000);

        var presence = Tier(2500, 6000);
        // Non-finite crest factors fall back to 10 dB, the neutral point of the adaptive formula
        // below.
        var crest = crestDb.Select(c => double.IsFinite(c) ? c : 10d).ToArray();

        var values = ImmutableDictionary.CreateBuilder<string, double>();
        void Set(int band, int mode, double drive, double blend)
        {
            // Mode is an index into ExciterLayout.ModeNames; the summary later casts it back to
            // look up the name.
            values[ExciterLayout.Param(band, "mode")] = mode;
            values[ExciterLayout.Param(band, "drive")] = Math.Round(drive, 1);
            values[ExciterLayout.Param(band, "blend")] = Math.Round(blend, 2);
            values[ExciterLayout.Param(band, "on")] = 1;
            values[ExciterLayout.Param(band, "solo")] = 0;
        }

        // Harmonics placed where measurement is weak, each band's drive and blend weighted
        // by its deficit.
        Set(1, 2, Math.Clamp(2 + 0.5 * low, 0, 6), 0.20);
        Set(2, mid > 1 ? 0 : 1, Math.Clamp(2 + 0.8 * mid, 0, 8), Math.Clamp(0.2 + 0.03 * mid, 0.1, 0.4));
        // High crest picks Tape; otherwise Triode for a clear deficit, else Warm. With high = 5
        // drive is 9 dB and blend 0.5.
        Set(3, crest[2] >= 14 ? 1 : high > 3 ? 3 : 0, Math.Clamp(4 + high, 0, 14), Math.Clamp(0.3 + 0.04 * high, 0.15, 0.6));
        // Harsh presence forces Warm even on dull air; air 8 dB gives Retro, drive 14.6 dB and
        // blend 0.75.
        Set(4, crest[3] >= 16 ? 1 : presence < -2 ? 0 : air > 6 ? 5 : 3, Math.Clamp(5 + 1.2 * air, 0, 18), Math.Clamp(0.35 + 0.05 * air, 0.15, 0.75));

        values["xover1"] = 160;
        values["xover2"] = Math.Round(xover2);
        values["xover3"] = Math.Round(xover3);
        values["bands"] = 3;
        // Only harsh presence raises soften: presence -6 dB gives 0.1 + 0.5 = 0.6.
        values["soften"] = Math.Round(Math.Clamp(0.1 + Math.Max(0, -presence) / 12, 0.1, 0.7), 2);
        // Crest 10 dB gives 0.3; each 2 dB more adds 0.1, capped at 0.9.
        values["adaptive"] = Math.Round(Math.Clamp(0.3 + (Math.Max(crest[2], crest[3]) - 10) / 20, 0.2, 0.9), 2);
        values["autogain"] = 1;
        // Writes learn back as off, so applying the result also ends the learn pass.
        values["learn"] = 0;

        // The concise reasons line: what the source needed, where, and which modes
        // answered — plus the presence relief when the source had a harsh top.
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        // Invariant culture keeps the decimal point a dot regardless of user locale.
        var need = air >= 1 ? $"highs {air.ToString("0.#", culture)} dB dull above {(xover3 / 1000).ToString("0.#", culture)} kHz"
            : air <= -1 ? $"highs already {(-air).ToString("0.#", culture)} dB bright"
            : "highs on target";
        var summary = $"{need}; air {values[ExciterLayout.Param(4, "drive")].ToString("0.#", culture)} dB {ExciterLayout.ModeNames[(int)values[ExciterLayout.Param(4, "mode")]]}"
            + (presence < -2 ? ", harsh presence softened" : "");
        return new Result(values.ToImmutable(), summary);
    }

    /// <summary>The pass's answer: a full control set plus one reasons line for
    /// the caller's note.</summary>
    public sealed record Result(
        System.Collections.Immutable.ImmutableDictionary<string, double> Values,
        string Summary);
}

/// <summary>Parameter contract for the native Exciter processor.</summary>
public static class ExciterLayout
{
    public const string Type = "exciter";
    public const int Bands = 4;
    /// <summary>The GUI's display bins, log-spaced across the display span
    /// (see <see cref="BinHz"/>); the audio path's band filters are untouched.</summary>
    public const int Bins = 64;

    /// <summary>The display span shared by the exciter's spectrum views.</summary>
    public const double SpectrumLowHz = 20;
    public const double SpectrumHighHz = 20000;

    /// <summary>The fixed duration of the learn pass in seconds, whatever the
    /// project's frame rate, so the learnt shape is tempo- and fps-invariant.</summary>
    public const double LearnTargetSeconds = 6;
    /// <summary>The consumed GUI display-data contract (parameter-contract.json
    /// <c>"inputs"</c>/<c>"outputs"</c>): the shared spectrum shapes, and the learned
    /// spectrum + its per-band crest factors the "Auto-Set…" pass reads.</summary>
    public const int InputSpectrum = 0, HarmonicSpectrum = 64, AdaptiveOutput = 128,
        AutoGainOutput = 132, BandHarmonics = 136, LearnProgress = 140,
        Learned = 141, LearnedCrest = 205, LearnSeconds = 209, OutputCount = 210;

    /// <summary>
    /// These values index ModeNames, which must keep the same order.
    /// </summary>
    public const int Warm = 0, Tape = 1, Tube = 2, Triode = 3, PushPull = 4, Retro = 5;

    /// <summary>Auto-Set's target tilt: warm, balanced or bright — the smart modes adapt
    /// either way, against the learned floor.</summary>
    public const int TargetWarm = 0, TargetBalanced = 1, TargetBright = 2;

    /// <summary>
    /// Exciter uses band{n}_, unlike Dynamic EQ's b{n}_; the two name schemes must not be mixed.
    /// </summary>
    public static string Param(int band, string field) => $"band{band}_{field}";

    /// <summary>Display-bin centre frequency: the <see cref="SpectrumLowHz"/>..<see cref="SpectrumHighHz"/>
    /// span split into <see cref="Bins"/> equal logarithmic pieces. Every exciter window joins
    /// native bin values by centre frequency through this one function.
    /// </summary>
    public static double BinHz(int bin) => SpectrumLowHz * Math.Pow(SpectrumHighHz / SpectrumLowHz, (bin + 0.5) / Bins);

    /// <summary>Harmonic mode names in audible-menu order.</summary>
    public static readonly string[] ModeNames = ["Warm", "Tape", "Tube", "Triode", "Push-Pull", "Retro"];
}

/// <summary>
/// Until is optional; a null leaves the mark without a date.
/// </summary>
public sealed record FinishMark(FinishMarkKind Kind, DateOnly? Until = null);

/// <summary>
/// The finish line: per-project facets of a project's finish — per-key marks — plus the
/// deadline and target percentage.
/// </summary>
public sealed record FinishLineState
{
    public const int DefaultTarget = 100;

    /// <summary>The finish line state no stored state means: no marks, no deadline, the
    /// default target.</summary>
    public static readonly FinishLineState Empty = new();

    public FinishLineState()
    {
        // Ordinal keys give a culture-independent, stable mark order.
        Marks = ImmutableSortedDictionary.Create<string, FinishMark>(StringComparer.Ordinal);
    }

    public ImmutableSortedDictionary<string, FinishMark> Marks { get; init; }
    public DateOnly? Deadline { get; init; }
    public int TargetPercent { get; init; } = DefaultTarget;
    /// <summary>
    /// True for the default state even when built separately from Empty, since it compares values.
    /// </summary>
    public bool IsEmpty => Marks.Count == 0 && Deadline is null && TargetPercent == DefaultTarget;

    /// <summary>Order-insensitive value equality: the marks compare by value,
    /// where <see cref="ImmutableSortedDictionary{TKey,TValue}"/>'s own equality is
    /// reference-based.</summary>
    public bool Equals(FinishLineState? other)
        => other is not null && Deadline == other.Deadline && TargetPercent == other.TargetPercent
           && Marks.Count == other.Marks.Count
           && Marks.All(m => other.Marks.TryGetValue(m.Key, out var o) && o == m.Value);

    /// <summary>
    /// Hashes only the mark count, not contents, so it stays consistent with the order-insensitive
    /// Equals; states differing only in marks collide.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Deadline, TargetPercent, Marks.Count);
}
