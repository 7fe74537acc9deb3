/*
 * Describes a kick voice and renders it to samples. KickParams carries the settings with defaults,
 * and From and Values map them to and from string ids. Render builds each frame from a
 * pitch-swept, shaped and driven body oscillator plus a filtered click. Each call starts from
 * fixed state and a fixed noise seed, so equal inputs give equal output. Harmonics measures the
 * shaper's odd harmonics numerically, using the same shaping and drive formulas as Render.
 */
namespace AlsaFen.Core;

public sealed record KickParams
{
    public int Tune { get; init; } = 4;
    public double Pitch { get; init; } = 36;
    public double PitchDecay { get; init; } = 45;
    public double PitchCurve { get; init; } = .55;
    public double Attack { get; init; } = .3;
    public double Hold { get; init; } = 25;
    public double Decay { get; init; } = 260;
    public double DecayCurve { get; init; } = .35;
    public double Shape { get; init; }
    public double Click { get; init; } = .35;
    public double ClickDecay { get; init; } = 6;
    public double ClickTone { get; init; } = 3500;
    public int ClickType { get; init; }
    public double Drive { get; init; } = .25;
    public bool Clip { get; init; } = true;
    public double LevelDb { get; init; } = -3;

    /// The kit's design fundamental.
    public double TailHz => Model.KickLayout.NoteHz(24 + Tune);

    /// <summary>
    /// A null, NaN or infinite lookup falls back to the default record's value. Tune is rounded and
    /// clamped to 0..35, so 40.6 becomes 35. ClickType is clamped to 0..2, and clip is on when its
    /// value is at least .5, which makes a missing clip default to on.
    /// </summary>
    public static KickParams From(Func<string, double?> value)
    {
        var d = new KickParams();
        double V(string id, double fb)
        {
            var v = value(id);
            return v is double x && double.IsFinite(x) ? x : fb;
        }
        return new KickParams
        {
            Tune = (int)Math.Clamp(Math.Round(V("tune", d.Tune)), 0, 35),
            Pitch = V("pitch", d.Pitch),
            PitchDecay = V("pitch_decay", d.PitchDecay),
            PitchCurve = V("pitch_curve", d.PitchCurve),
            Attack = V("attack", d.Attack),
            Hold = V("hold", d.Hold),
            Decay = V("decay", d.Decay),
            DecayCurve = V("decay_curve", d.DecayCurve),
            Shape = V("shape", d.Shape),
            Click = V("click", d.Click),
            ClickDecay = V("click_decay", d.ClickDecay),
            ClickTone = V("click_tone", d.ClickTone),
            ClickType = (int)Math.Clamp(Math.Round(V("click_type", d.ClickType)), 0, 2),
            Drive = V("drive", d.Drive),
            Clip = V("clip", 1) >= .5,
            LevelDb = V("level", d.LevelDb),
        };
    }

    /// Canonical id/value pairs.
    public IReadOnlyList<(string Id, double Value)> Values() =>
    [
        ("tune", Tune), ("pitch", Pitch), ("pitch_decay", PitchDecay), ("pitch_curve", PitchCurve),
        ("attack", Attack), ("hold", Hold), ("decay", Decay), ("decay_curve", DecayCurve),
        ("shape", Shape), ("click", Click), ("click_decay", ClickDecay), ("click_tone", ClickTone),
        ("click_type", ClickType), ("drive", Drive), ("clip", Clip ? 1 : 0), ("level", LevelDb),
    ];
}

/// The kick synthesis model: body = pitch-swept sine/triangle oscillator +
/// tanh drive, click = noise/tick/sine through a state-variable filter.
public static class KickModel
{
    public const int Notes = 36;
    public const uint NoiseSeed = 19088743;

    /// Body pitch at t seconds.
    public static double BodyPitch(KickParams p, double t)
        => Model.KickLayout.BodyPitch(t, p.TailHz, p.Pitch, p.PitchDecay, p.PitchCurve);

    public static double Amp(KickParams p, double t)
        => Model.KickLayout.Amp(t, p.Attack, p.Hold, p.Decay, p.DecayCurve);

    /// <summary>
    /// Converts the millisecond stages to seconds: the defaults .3 + 25 + 260 give .2853 s.
    /// </summary>
    public static double Length(KickParams p) => (p.Attack + p.Hold + p.Decay) * .001;

    /// Render the voice at a sample rate. The piece toggles keep
    /// rendering the lanes separately.
    public static float[] Render(
        KickParams p, int rate, int frames, bool body = true, bool click = true, bool level = true)
    {
        var o = new float[frames];
        double ph = 0, t = 0;
        float clickAmp = 1;
        float clickPhase = 0, np1 = 0, np2 = 0;
        uint seed = NoiseSeed;
        double tail = p.TailHz;
        float dr = (float)p.Drive, ck = (float)p.Click;
        // Turns dB into linear gain, so -3 dB gives about .708. With level off, the gain is 1 and
        // clipping is skipped, leaving the lanes raw.
        float outGain = level ? MathF.Pow(10, (float)p.LevelDb / 20) : 1;
        bool clipOn = level && p.Clip;
        // Per-sample factor that makes the click fall by a factor of e every ClickDecay ms: 6 ms
        // at 48000 Hz is 288 samples, giving about .99653.
        float decayC = (float)Math.Exp(-1.0 / (p.ClickDecay * .001 * rate));
        // Caps the cutoff at .45 of the rate so the tangent stays finite below Nyquist. In the
        // coefficient below, 0.7142857142857143 (1/1.4) is the filter's damping term.
        double cg = Math.Tan(Math.PI * Math.Min(p.ClickTone, rate * .45) / rate);
        double gLp = 1 / (1 + cg * (cg + 0.7142857142857143));
        double clpA1 = cg * gLp, clpA2 = cg * clpA1;

        for (int i = 0; i < frames; i++)
        {
            double tt = t;
            float amp = (float)Model.KickLayout.Amp(tt, p.Attack, p.Hold, p.Decay, p.DecayCurve);
            float body_ = 0;
            if (body)
            {
                // Advances the phase by the current frequency over the rate and wraps it to [0,1),
                // which keeps the sine argument small over long renders.
                ph += Model.KickLayout.BodyPitch(tt, tail, p.Pitch, p.PitchDecay, p.PitchCurve) / rate;
                ph -= Math.Floor(ph);
                double s = Math.Sin(2 * Math.PI * ph);
                // asin(sin)·2/π is a triangle in [-1,1], so Shape 0 gives a sine, 1 gives a
                // triangle and values between blend them.
                float b = (float)(s + p.Shape * (Math.Asin(s) * 2 / Math.PI - s));
                if (dr > .0001f)
                {
                    // Dividing by tanh(drv) keeps a full-scale peak at ±1. The default drive .25
                    // gives drv = 3.75.
                    float drv = 1 + 11 * dr;
                    b = MathF.Tanh(b * drv) / MathF.Tanh(drv);
                }
                body_ = b * amp;
            }

            float ck_ = 0;
            if (click && ck > .0001f && clickAmp > .0001f)
            {
                float raw;
                switch (p.ClickType)
                {
                    // Type 1 is a single impulse on the first frame that the filter rings out.
                    // Type 2 is a sine starting at three times ClickTone and falling toward it as
                    // clickAmp decays. The default type is xorshift noise whose low 16 bits map to
                    // [-1,1).
                    case 1: raw = i == 0 ? 8f : 0; break;
                    case 2:
                        clickPhase += (float)(p.ClickTone * (1 + 2 * clickAmp) / rate);
                        clickPhase -= MathF.Floor(clickPhase);
                        raw = MathF.Sin(2 * MathF.PI * clickPhase);
                        break;
                    default:
                        seed ^= seed << 13; seed ^= seed >> 17; seed ^= seed << 5;
                        raw = ((seed & 0xFFFF) / 32768f) - 1;
                        break;
                }
                // One trapezoidal state-variable filter step in which np1 and np2 hold the
                // integrator states. Type 2 still steps the filter but outputs its raw sine.
                double hpo = raw - np2;
                double lpo = gLp * np1 + clpA1 * hpo;
                double bpo = np2 + clpA1 * np1 + clpA2 * hpo;
                np1 = (float)(2 * lpo - np1);
                np2 = (float)(2 * bpo - np2);
                float cout = p.ClickType == 2 ? raw : (float)(lpo * 0.7142857142857143);
                ck_ = ck * cout * clickAmp;
                clickAmp *= decayC;
            }

            t += 1.0 / rate;
            float vout = (body_ + ck_) * outGain;
            if (clipOn)
                vout = MathF.Tanh(vout * 1.2f) / MathF.Tanh(1.2f);
            // Non-finite samples become 0 and the rest are limited to ±4.
            o[i] = float.IsFinite(vout) ? Math.Clamp(vout, -4, 4) : 0;

            // Both voices finished (the body's envelope is over and the click
            // died).
            if (amp <= 0 && (clickAmp < .0001f || !click || ck <= .0001f) && tt > .01) break;
        }
        return o;
    }

    /// Third- and fifth-harmonic sine components of the shaped, driven
    /// waveform, relative to the fundamental.
    public static (double H2, double H3) Harmonics(double drive, double shape)
    {
        // Projects 256 midpoint samples of one cycle onto sin, sin 3x and sin 5x and returns the
        // 3rd and 5th coefficients over the fundamental, despite the H2 and H3 names. A pure
        // triangle (shape 1, no drive) gives about -1/9 and 1/25.
        double f0 = 0, f2 = 0, f3 = 0;
        double drv = 1 + 11 * drive;
        const int n = 256;
        for (int i = 0; i < n; i++)
        {
            double ph = 2 * Math.PI * (i + .5) / n;
            double s = Math.Sin(ph);
            double w = s + shape * (Math.Asin(s) * 2 / Math.PI - s);
            if (drive > .0001)
                w = Math.Tanh(w * drv) / Math.Tanh(drv);
            f0 += w * Math.Sin(ph);
            f2 += w * Math.Sin(3 * ph);
            f3 += w * Math.Sin(5 * ph);
        }
        return (f2 / f0, f3 / f0);
    }
}
