namespace AlsaFen.Core.Model;

/// <summary>Decibel conversions between dB and linear gain.
/// A gain of 0 dB means unity (gain 1.0), and -70 dB is the lower limit.</summary>
public static class Decibels
{
    /// <summary>The lowest level the console displays; anything at or below this is true silence.</summary>
    public const double MinDb = -70.0;

    /// <summary>The console's top level.</summary>
    public const double MaxDb = 6.0;

    /// <summary>Converts a gain in decibels to a linear gain factor.</summary>
    public static float ToGain(double db) => db <= MinDb ? 0f : (float)Math.Pow(10.0, db / 20.0);

    /// <summary>Converts a linear gain factor to decibels, limited at the bottom only.</summary>
    public static double FromGainUnclamped(double gain) => gain <= 0 ? MinDb : Math.Max(MinDb, 20.0 * Math.Log10(gain));

    /// <summary>As <see cref="FromGainUnclamped"/> but also clamped at the top.</summary>
    public static double FromGain(double gain) => gain <= 0 ? MinDb : Math.Clamp(20.0 * Math.Log10(gain), MinDb, MaxDb);

    /// <summary>Fader travel: 0 at <see cref="MinDb"/>, 1 at <see cref="MaxDb"/>, with an equal distance per decade.</summary>
    public static double ToFaderPosition(double db) => db <= MinDb ? 0 : Math.Clamp(Math.Pow(10.0, (db - MaxDb) / 60.0), 0, 1);

    /// <summary>The dB reading at a fader position in [0, 1].</summary>
    public static double FromFaderPosition(double position) => position <= 0 ? MinDb : Math.Clamp(60.0 * Math.Log10(Math.Min(position, 1)) + MaxDb, MinDb, MaxDb);

    /// <summary>Clamps a reading to the faders' range; NaN is 0 dB.</summary>
    public static double Clamp(double db) => double.IsNaN(db) ? 0 : Math.Clamp(db, MinDb, MaxDb);

    /// <summary>A reading the way a meter shows it: <c>-inf dB</c> at silence, otherwise one decimal place.</summary>
    public static string Format(double db)
        => db <= MinDb ? "-inf dB" : $"{db.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} dB";
}
