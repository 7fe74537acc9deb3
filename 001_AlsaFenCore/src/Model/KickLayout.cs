namespace AlsaFen.Core.Model;

/// The Kick instrument's parameters and its curve law (ls 0927 Stage A2).
/// <c>Render</c> stays as the reference the audio core's formulas are
/// checked against (ls 0880).
public static class KickLayout
{
    public const string Type = "kick";

    /// C1 = MIDI 24: the kick's base note; "tune" offsets it in semitones.
    public const int FirstNote = 24;

    /// Amp · Pitch · Tail (ls 0928 D1).
    public const int OutputCount = 3;
    public const int OutputAmp = 0;
    public const int OutputPitch = 1;
    public const int OutputTail = 2;

    /// t clamped to [0,1], bent by an exponential of strength 7 · curve
    /// (0 linear, negative bends the other way).
    public static double Tension(double t, double curve)
    {
        double k = 7.0 * curve;
        t = Math.Clamp(t, 0.0, 1.0);
        // Near curve 0 the exponential form divides about 0 by 0, so it falls back to linear.
        return Math.Abs(k) < 1e-4
            ? t
            : (1.0 - Math.Exp(-k * t)) / (1.0 - Math.Exp(-k));
    }

    public static double NoteHz(double note) => 440.0 * Math.Pow(2.0, (note - 69.0) / 12.0);

    public static double BodyPitch(double t, double tailHz, double semitones, double decayMs, double curve)
        => tailHz * Math.Pow(2.0, semitones * (1.0 - Tension(t / Math.Max(decayMs * 1e-3, 1e-4), curve)) / 12.0);

    public static double Amp(double t, double attackMs, double holdMs, double decayMs, double curve)
    {
        double attack = attackMs * 1e-3, hold = holdMs * 1e-3, decay = Math.Max(decayMs * 1e-3, 1e-4);
        // Reached only when t < attack, so attack is above zero and the division is defined.
        if (t < attack) return t / attack;
        if (t < attack + hold) return 1.0;
        double u = (t - attack - hold) / decay;
        // After the decay ends the amplitude stays at 0, whatever the curve.
        return u >= 1.0 ? 0.0 : 1.0 - Tension(u, curve);
    }

    /// Render `count` samples over `seconds` of one hit; `v` reads the
    /// instrument's parameters by name.
    public static float[] Render(Func<string, double> v, int count, double seconds)
    {
        // Tune is rounded to whole semitones above the base note 24.
        double frequency = NoteHz(24 + Math.Round(v("tune")));
        // dt is the sample rate in samples per second, so i / dt is time in seconds.
        double dt = count / seconds;
        var output = new float[count];
        double phase = 0;
        double drive = v("drive"), shape = v("shape");
        for (int i = 0; i < count; i++)
        {
            double t = i / dt;
            // Pitch is added up as phase per sample, so sweeps stay continuous instead of jumping.
            phase += BodyPitch(t, frequency, v("pitch"), v("pitch_decay"), v("pitch_curve")) / dt;
            double sample = Math.Sin(2 * Math.PI * phase);
            // shape 0 is a pure sine, and shape 1 becomes a triangle through asin.
            sample += shape * (Math.Asin(sample) * 2 / Math.PI - sample);
            if (drive > 1e-4)                       // drive 0 bypasses the saturator
            {
                double gain = 1.0 + 11.0 * drive;   // drive 1 is 12× pregain into tanh
                // Dividing by tanh(gain) keeps a full-scale peak at 1 for every drive.
                sample = Math.Tanh(sample * gain) / Math.Tanh(gain);
            }
            output[i] = (float)(sample * Amp(t, v("attack"), v("hold"), v("decay"), v("decay_curve")));
        }
        return output;
    }
}
