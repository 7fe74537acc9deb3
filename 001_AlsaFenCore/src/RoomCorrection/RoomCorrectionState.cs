namespace AlsaFen.Core.RoomCorrection;

using System.Collections.Immutable;
using System.Globalization;
using System.Text;

/// One grid point (shared by the target curve and the hand-entered calibration curve).
public sealed record RoomPoint(double Hz, double Db);

/// One imported measurement: its channel, rate and delay, plus its stored text line so the panel
/// can list what was measured.
public sealed record RoomMeasurement(int Channel, double Rate, double DelayMs, string Line);

/// The room-correction plugin's whole saved state, as plain data.
///
/// <para>The state is <b>persisted</b>: the per-channel measurements, the target curve and its
/// parameters, the hand-entered calibration response, and the cut table the engine applies. The
/// plugin's opaque plugin state carries the lot as one text blob.</para>
///
/// <para>Hand-editing the text: one command per line, <c>#</c> starts a comment, fields separated
/// by spaces:</para>
///
/// <list type="bullet">
///   <item><description><c>roomeq 1</c> — format version marker.</description></item>
///   <item><description><c>mode {peq|fir}</c> · <c>smooth {n}</c> · <c>range {lo} {hi}</c> ·
///   <c>limits {boost} {cut}</c> · <c>bands {n}</c> · <c>taps {n}</c> · <c>link {0|1}</c> ·
///   <c>auto {0|1}</c> · <c>target {flat|house|custom} {tilt-db-per-octave} {bass-db} {bass-hz}</c>.
///   </description></item>
///   <item><description><c>tp {hz} {db}</c> — a custom target point (the custom curve only).</description></item>
///   <item><description><c>cal {hz} {db}</c> — a hand-entered calibration-microphone response point
///   (absent lines mean "no calibration response entered").</description></item>
///   <item><description><c>calname {name, URI-escaped}</c> — the name a saved calibration profile
///   carries (<c>-</c> when none).</description></item>
///   <item><description><c>m {channel} {rate} …</c> — one measurement's record, kept verbatim.</description></item>
///   <item><description><c>peq {channel} {on} {hz} {gain} {q}</c> — one cut band.</description></item>
/// </list>
public sealed record RoomCorrectionState
{
    /// The engine device type key of the room-correction plugin.
    public const string DeviceType = "roomcorrection";

    /// <summary>
    /// Empty plugin state maps to this instance, which holds every property initializer's default.
    /// </summary>
    public static RoomCorrectionState Default { get; } = new();

    /// Smoothing choices offered in the panel (1/n octave).
    public static readonly int[] Smoothings = { 3, 6, 12, 24, 48 };

    /// FIR tap counts offered in the panel.
    public static readonly int[] FirLengths = { 4096, 8192, 16384, 32768 };

    /// <summary>
    /// This constant is not enforced by Parse, so a document may hold more measurements than this.
    /// </summary>
    public const int MaxMeasurements = 32;
    /// <summary>
    /// Parse does not enforce this limit either, and the bands line is read unchecked.
    /// </summary>
    public const int MaxBands = 20;

    /// Correction mode: "peq" (the cut filters) or "fir".
    public string Mode { get; init; } = "peq";

    /// Smoothing 1/n octave.
    public int Smoothing { get; init; } = 12;

    /// Correction range: cuts on [LowHz, HighHz].
    public double LowHz { get; init; } = 20;
    /// <summary>
    /// Together with LowHz, this makes a default correction range of 20–500 Hz.
    /// </summary>
    public double HighHz { get; init; } = 500;

    /// Limits: boost ceiling and cut ceiling (dB).
    public double MaxBoost { get; init; } = 6;
    /// <summary>
    /// A positive cut ceiling in dB, which is 18 by default.
    /// </summary>
    public double MaxCut { get; init; } = 18;

    /// The filter budgets — peaking bands (default 10) and FIR taps.
    public int Bands { get; init; } = 10;
    public int FirTaps { get; init; } = 8192;

    /// Link across channels: one shared correction.
    public bool Link { get; init; }

    /// Auto re-fit: re-fit after every imported measurement.
    public bool AutoFit { get; init; } = true;

    /// Target curve. The custom points live in <see cref="TargetPoints"/>.
    public string Target { get; init; } = "flat";
    public double Tilt { get; init; }
    public double BassDb { get; init; }
    public double BassHz { get; init; } = 120;
    /// <summary>
    /// These points are written out for every target, but the format describes them as meaningful
    /// for the custom curve only.
    /// </summary>
    public ImmutableList<RoomPoint> TargetPoints { get; init; } = ImmutableList<RoomPoint>.Empty;

    /// The calibration-microphone response entered in the panel (and its saved-profile name).
    public string CalibrationName { get; init; } = "";
    /// <summary>
    /// An empty list means no calibration response was entered, and ToText then writes no cal
    /// lines.
    /// </summary>
    public ImmutableList<RoomPoint> Calibration { get; init; } = ImmutableList<RoomPoint>.Empty;

    /// The imported measurements.
    public ImmutableList<RoomMeasurement> Measurements { get; init; } = ImmutableList<RoomMeasurement>.Empty;

    /// The fitted cuts, per channel. Persisted — reopening restores them without re-deriving.
    public ImmutableList<RoomBand> Peq { get; init; } = ImmutableList<RoomBand>.Empty;

    /// Build a state from the engine's opaque plugin state. Empty bytes (a freshly created
    /// instance) read as the defaults; a state that will not parse throws.
    public static RoomCorrectionState FromState(byte[]? state)
    {
        // Null and zero-length input both give the shared Default instance rather than a parse of
        // an empty string.
        if (state is null || state.Length == 0) return Default;
        return Parse(Encoding.UTF8.GetString(state));
    }

    /// Serialize to the opaque plugin-state form.
    public byte[] ToState() => Encoding.UTF8.GetBytes(ToText());

    /// Parse a (possibly hand-edited) document. Unknown or malformed <b>lines</b> throw
    /// <see cref="FormatException"/>; blank lines and <c>#</c> comments are skipped.
    public static RoomCorrectionState Parse(string text)
    {
        var state = new RoomCorrectionState();
        var targetPoints = ImmutableList.CreateBuilder<RoomPoint>();
        var calibration = ImmutableList.CreateBuilder<RoomPoint>();
        var measurements = ImmutableList.CreateBuilder<RoomMeasurement>();
        var peq = ImmutableList.CreateBuilder<RoomBand>();

        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            var t = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            double D(int i)
            {
                // A missing field is handled like an unparsable one, so a short line throws
                // instead of reading past the end. The invariant culture means "1.5" parses the
                // same in every locale.
                if (i >= t.Length || !double.TryParse(t[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    throw new FormatException($"Room correction state: bad number in “{line}”.");
                return v;
            }
            // Integer fields go through the double parser and are rounded, so "12.6" reads as 13.
            // Values beyond int range are not checked.
            int I(int i) => (int)Math.Round(D(i));

            if (t.Length == 0 || t[0].StartsWith('#')) continue;
            switch (t[0])
            {
                case "roomeq": break;   // version marker
                // Any word other than "fir", or no word at all, falls back to "peq", matching what
                // ToText writes.
                case "mode": state = state with { Mode = t.ElementAtOrDefault(1) == "fir" ? "fir" : "peq" }; break;
                case "smooth": state = state with { Smoothing = I(1) }; break;
                case "range": state = state with { LowHz = D(1), HighHz = D(2) }; break;
                case "limits": state = state with { MaxBoost = D(1), MaxCut = D(2) }; break;
                case "bands": state = state with { Bands = I(1) }; break;
                case "taps": state = state with { FirTaps = I(1) }; break;
                case "link": state = state with { Link = I(1) != 0 }; break;
                case "auto": state = state with { AutoFit = I(1) != 0 }; break;
                case "target":
                    // The target name is stored as written, even when it is unrecognized. ToText
                    // later writes any name except "house" or "custom" as "flat", so an unknown
                    // name does not survive a save.
                    state = state with { Target = t.ElementAtOrDefault(1) ?? "flat",
                        Tilt = D(2), BassDb = D(3), BassHz = D(4) };
                    break;
                case "tp": targetPoints.Add(new RoomPoint(D(1), D(2))); break;
                case "cal": calibration.Add(new RoomPoint(D(1), D(2))); break;
                case "calname":
                    // A lone "-" stands for no name. That is why ToText escapes real names: a name
                    // containing spaces or "-" alone still survives the space-split round trip.
                    state = state with { CalibrationName = t.Length > 1 && t[1] != "-"
                        ? Uri.UnescapeDataString(t[1]) : "" };
                    break;
                // Field 3 is never read, and the delay comes from field 4. The whole trimmed line
                // is kept so that ToText writes it back unchanged. A line with fewer than five
                // fields throws.
                case "m": measurements.Add(new RoomMeasurement(I(1), D(2), D(4), line)); break;
                case "peq":
                    peq.Add(new RoomBand(I(1), I(2) != 0, D(3), D(4), D(5)));
                    break;
                default:
                    throw new FormatException($"Room correction state: unknown line “{t[0]}”.");
            }
        }

        // The lists are gathered separately and attached once at the end, so tp, cal, m and peq
        // lines keep their file order wherever they appear.
        return state with
        {
            TargetPoints = targetPoints.ToImmutable(),
            Calibration = calibration.ToImmutable(),
            Measurements = measurements.ToImmutable(),
            Peq = peq.ToImmutable()
        };
    }

    /// Serialize to the text form.
    public string ToText()
    {
        // Numbers are written with at most three decimals, so a round trip rounds values, for
        // example 1.23456 becomes 1.235. Invariant culture keeps the decimal point a '.' that
        // Parse accepts.
        static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        var sb = new StringBuilder();
        sb.Append("roomeq 1\n");
        // Only "fir" or "peq" is ever written, which mirrors the normalization in Parse.
        sb.Append("mode ").Append(Mode == "fir" ? "fir" : "peq").Append('\n');
        sb.Append("smooth ").Append(Smoothing.ToString(CultureInfo.InvariantCulture)).Append('\n');
        sb.Append("range ").Append(N(LowHz)).Append(' ').Append(N(HighHz)).Append('\n');
        sb.Append("limits ").Append(N(MaxBoost)).Append(' ').Append(N(MaxCut)).Append('\n');
        sb.Append("bands ").Append(Bands.ToString(CultureInfo.InvariantCulture)).Append('\n');
        sb.Append("taps ").Append(FirTaps.ToString(CultureInfo.InvariantCulture)).Append('\n');
        sb.Append("link ").Append(Link ? 1 : 0).Append('\n');
        sb.Append("auto ").Append(AutoFit ? 1 : 0).Append('\n');
        sb.Append("target ").Append(Target is "house" or "custom" ? Target : "flat")
            .Append(' ').Append(N(Tilt)).Append(' ').Append(N(BassDb)).Append(' ').Append(N(BassHz)).Append('\n');
        foreach (var p in TargetPoints)
            sb.Append("tp ").Append(N(p.Hz)).Append(' ').Append(N(p.Db)).Append('\n');
        // "-" is written for an empty name so the line always has a field. Parse maps it back to
        // "".
        sb.Append("calname ").Append(CalibrationName.Length == 0 ? "-" : Uri.EscapeDataString(CalibrationName)).Append('\n');
        foreach (var p in Calibration)
            sb.Append("cal ").Append(N(p.Hz)).Append(' ').Append(N(p.Db)).Append('\n');
        // Measurement lines are emitted verbatim. A line that did not start with "m" would fail to
        // parse on reload.
        foreach (var m in Measurements)
            sb.Append(m.Line).Append('\n');
        foreach (var band in Peq)
            sb.Append("peq ").Append(band.Channel).Append(' ').Append(band.On ? 1 : 0).Append(' ')
              .Append(N(band.Hz)).Append(' ').Append(N(band.Gain)).Append(' ').Append(N(band.Q)).Append('\n');
        return sb.ToString();
    }

    /// <summary>A measurement file's curve: <c>&lt;Hz&gt; &lt;dB&gt;</c> lines (commas, semicolons
    /// and tabs are accepted separators; <c>#</c>/blank/unparsable lines are skipped). Returned
    /// sorted by frequency with duplicate frequencies removed (first wins).</summary>
    public static ImmutableList<RoomPoint> ParsePoints(string text)
    {
        var points = ImmutableList.CreateBuilder<RoomPoint>();
        foreach (var raw in text.Split('\n'))
        {
            // Treating commas as separators means a comma decimal such as "1,5" splits into two
            // fields rather than parsing as 1.5.
            var t = raw.Replace(',', ' ').Replace(';', ' ').Replace('\t', ' ')
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Non-positive frequencies and non-finite levels are dropped. Levels are clamped to
            // ±30 dB, so 42 becomes 30.
            if (t.Length >= 2
                && double.TryParse(t[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var hz)
                && double.TryParse(t[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var db)
                && hz > 0 && double.IsFinite(db))
                points.Add(new RoomPoint(hz, Math.Clamp(db, -30, 30)));
        }
        // OrderBy is a stable sort, so among equal frequencies DistinctBy keeps the line that came
        // first in the file. For example "100 3", "50 1", "100 -2" gives 50→1, 100→3.
        return points.ToImmutable().OrderBy(p => p.Hz).DistinctBy(p => p.Hz).ToImmutableList();
    }

    /// How many measurements are stored for one channel.
    public int Count(int channel) => Measurements.Count(m => m.Channel == channel);

    /// The cut table of one channel.
    public IEnumerable<RoomBand> BandsOf(int channel) => Peq.Where(b => b.Channel == channel);
}
