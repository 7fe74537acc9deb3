using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

/// <summary>
/// The named choices the preset tables write into device parameters, and the row helpers of the
/// pitch-correction and vintage-compressor tables. Where a layout names a choice
/// (<see cref="MasteringEqLayout"/>, <see cref="MatchEqLayout"/>, <see cref="LoudnessMeterLayout.Targets"/>)
/// its value is used; the others follow the order of the device's choice list.
/// </summary>
public static partial class FactoryPresets
{
    private enum BandType
    {
        Bell = MasteringEqLayout.Bell,
        Lowshelf = MasteringEqLayout.LowShelf,
        Highshelf = MasteringEqLayout.HighShelf,
        Highpass = MasteringEqLayout.LowCut,
        Lowpass = MasteringEqLayout.HighCut,
        HumNotch = MasteringEqLayout.Notch,
        Bandpass = MasteringEqLayout.BandPass,
        Tilt = MasteringEqLayout.Tilt,
    }

    private enum BandChannel { Mid = MasteringEqLayout.Mid, Side = MasteringEqLayout.Side }

    private enum EqPhasePolicy
    {
        ZeroLatency = MasteringEqLayout.ZeroLatency,
        Natural = MasteringEqLayout.Natural,
        LinearMax = MasteringEqLayout.Linear,
    }

    private enum MatchChannelMode { LeftRight = MatchEqLayout.LeftRight, MidSide = MatchEqLayout.MidSide }

    /// <summary>Linear-phase filter length: the standard one is 0.</summary>
    private enum FilterResolution { Hi48 = 1, Hi96 = 2 }

    /// <summary>Match EQ smoothing: off, or the n-th step of <see cref="MatchEqLayout.Smoothings"/>.</summary>
    private enum SmoothingAmount { Off = 0, Amount2 = 2, Amount3 = 3, Amount4 = 4 }

    /// <summary>The loudness meter's target: an index into <see cref="LoudnessMeterLayout.Targets"/>.</summary>
    private enum MeterTarget { Streaming, AppleMusic, Podcast, LoudMaster, ClubPromo, BroadcastR128, BroadcastAtsc }

    /// <summary>The maximizer's mode, in the order of its panel (Transparent, Balanced, Loud, Punch).</summary>
    private enum MaximizerMode { Transparent, Streaming, Loudest, Punchy }

    /// <summary>True-peak oversampling: 1x, 2x, 4x, 8x.</summary>
    private enum TruePeakOversampling { X4 = 2, X8 = 3 }

    /// <summary>Output dither: off is 0.</summary>
    private enum DitherAmount { Bit16Shaped = 1 }

    /// <summary>Looper record quantization: off, or to the bar.</summary>
    private enum Quantize { Off, Bar }

    /// <summary>Looper record length: 0 records freely until stopped.</summary>
    private enum RecordTime { Beat1 = 1, Bar2, Bar4 }

    /// <summary>Looper control of the song transport: 0 leaves it alone.</summary>
    private enum SongControl { Start = 1, AllowStop }

    /// <summary>The pitch corrector's scope, passed by ref through its rows.</summary>
    private struct CorrectionScope
    {
        public Scope Device;
    }

    private static void AddCorrection(string category, string name, double speed, double humanize, double amount,
        double flex, double transpose, double formant, bool preserve, double mix, ref CorrectionScope scope)
        => scope.Device.Add(category, name, ("speed", speed), ("humanize", humanize), ("amount", amount), ("flex", flex),
            ("transpose", transpose), ("formant", formant), ("preserve", preserve ? 1 : 0), ("mix", mix));

    /// <summary>The vintage compressor's scope, passed by ref through its rows.</summary>
    private struct VintageRows
    {
        public Scope d;
    }

    /// <summary>One vintage-compressor preset: model (VCA, FET, Opto, Vari-Mu, Tube Opto), the
    /// dynamics, the times, the colour and the sidechain high-pass; All Buttons applies to FET.</summary>
    private static void AddVintageRow(string category, string name, int model, double threshold, double ratio,
        double attack, double release, bool autoRelease, double drive, double makeup, double mix, bool allButtons,
        double scHpf, ref VintageRows rows)
        => rows.d.Add(category, name, ("model", model), ("threshold", threshold), ("ratio", ratio), ("attack", attack),
            ("release", release), ("auto_release", autoRelease ? 1 : 0), ("drive", drive), ("makeup", makeup), ("mix", mix),
            ("all_buttons", allButtons ? 1 : 0), ("sc_hpf", scHpf));

    /// <summary>Strata's presets: each sets the four scenes A–D over the shared globals. The shipped
    /// one is the starting point, every scene at its default.</summary>
    private static void StrataPresets(Builder b)
    {
        var strata = b.Device(StrataLayout.Type);
        AddStrata(strata, "Basic", "Init", new(), new(), new(), new(), []);
    }
}
