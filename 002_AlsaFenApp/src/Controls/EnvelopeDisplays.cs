/*
 * Draws four device displays: a kick envelope with one drag handle for decay and start pitch, a
 * bass step pattern with kick-lock text, a modulator waveform, and a limiter gain-reduction trace
 * beside a peak meter. The kick, bass and limiter views derive from LiveDisplay, read parameters
 * through V and P, and set FollowsFrames. The limiter also writes one reduction value per Tick
 * into a ring buffer, which Render then reads oldest-first. LfoDisplay is a plain Control that
 * moves its ModulationFrame subscription to whichever box its Box property holds, and redraws on
 * each frame. Live numbers come from the box's LiveOutputs by index, with NaN or a fallback when
 * an index is absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// The Kick's drum-envelope curve: the tail waveform, the body pitch sweep and a reference sample,
/// with one drag handle for the decay time (horizontal) and the start pitch (vertical).
public sealed class KickDisplay : LiveDisplay
{
        /// <summary>
        /// Header is the pixel band kept for the title text at the top. Seconds is the time span
        /// the full width covers, so X maps 0.6 s to the right edge.
        /// </summary>
        const double Header = 13, Seconds = 0.6;

        public KickDisplay(DeviceBoxViewModel box)
            : base(box, "tune", "pitch", "pitch_decay", "pitch_curve",
                   "attack", "hold", "decay", "decay_curve", "shape", "drive", "click",
                   "reference", "ref_start")
        {
            FollowsFrames = true;
        }

        /// <summary>
        /// Reduces the reference sample to a min/max pair per pixel column, over Seconds starting
        /// at ref_start milliseconds, and divides by the clip's peak so the hollow spans about ±1.
        /// Returns null when there is no reference wave, fewer than two columns, a start past the
        /// clip, under two samples left, or a silent clip. Example: at 48000 Hz, ref_start 10 gives
        /// start 480, and 400 columns give a span of 72 samples per column.
        /// </summary>
        internal (float[] Top, float[] Bottom)? ReferenceColumns(int columns)
        {
            if (Box.KickReferenceWave is not var (wave, rate) || columns < 2)
                return null;
            // Converts ref_start from milliseconds to a sample index. end is capped at the clip
            // length, so a late start shortens the window instead of reading past the clip.
            int start = (int)Math.Round(V("ref_start") * 0.001 * rate);
            int end = Math.Min(wave.Length, start + (int)(Seconds * rate));
            if (start < 0 || end - start < 2) return null;
            float peak = 0f;
            // The peak is taken from start to the end of the whole clip, not only over the drawn
            // window.
            for (int i = start; i < wave.Length; i++) peak = Math.Max(peak, Math.Abs(wave[i]));
            if (peak <= 0f) return null; // silent clip: draw no hollow

            var top = new float[columns]; var bottom = new float[columns];
            var span = Seconds * rate / columns;
            for (int x = 0; x < columns; x++)
            {
                // Each column reads one sample past its own span, so neighbouring columns share an
                // edge sample; to never passes end. Columns that start at or past end are left at
                // zero, which draws them on the baseline.
                int from = start + (int)(x * span), to = Math.Min(end, start + (int)((x + 1) * span) + 1);
                if (from >= end) break;
                var min = float.MaxValue;
                var max = float.MinValue;
                for (int i = from; i < to; i++) { min = Math.Min(min, wave[i]); max = Math.Max(max, wave[i]); }
                top[x] = min / peak; bottom[x] = max / peak;
            }
            return (top, bottom);
        }

        protected override string GestureLabel => "Set Kick Decay and Pitch";

        /// <summary>
        /// Maps a time in seconds to a pixel X, clamped to the drawing width.
        /// </summary>
        double X(double seconds, double width) => Math.Clamp(seconds / Seconds, 0, 1) * width;

        /// <summary>
        /// The single handle sits at attack plus hold plus decay, converted from ms to seconds. Its
        /// height puts pitch 0 at the bottom and 60 semitones at the top of the area below the
        /// header. With the defaults, 0.3 + 25 + 260 ms = 0.2853 s places it at about 48% of the
        /// width.
        /// </summary>
        protected override IReadOnlyList<Point> Handles(Size size)
        {
            var endX = (V("attack", 0.3) + V("hold", 25) + V("decay", 260)) * 0.001;
            return
            [
                new(X(endX, size.Width), Header + (1 - V("pitch", 36) / 60) * (size.Height - Header - 4)),
            ];
        }

        /// <summary>
        /// Inverts Handles. The horizontal position becomes a total time; attack and hold are
        /// subtracted from it to give decay, clamped to 20–2000 ms. The vertical position becomes a
        /// whole number of semitones clamped to 0–60. Example: dropping the handle at half width
        /// gives 300 ms, so decay becomes 300 − 0.3 − 25 = 274.7 ms with default attack and hold.
        /// </summary>
        protected override void Drag(int handle, Point position, Size size)
        {
            var x = Math.Clamp(position.X / size.Width, 0, 1) * Seconds;
            P("decay")?.SetValue(Math.Clamp(x * 1000 - V("attack", 0.3) - V("hold", 25), 20, 2000));
            P("pitch")?.SetValue(Math.Clamp(Math.Round((1 - (position.Y - Header) / (size.Height - Header - 4)) * 60), 0, 60));
        }

        public override void Render(DrawingContext ctx)
        {
            var size = Bounds.Size;
            // Under 40 pixels in either direction nothing is drawn. The brush keys fall back to
            // the scale color while the device is disabled.
            if (size.Width < 40 || size.Height < 40) return;
            var key = Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale";
            var key2 = Enabled ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale";
            // Samples the tail at four points per pixel, and never fewer than 64, so the fast body
            // oscillation stays visible.
            int count = Math.Max(64, (int)size.Width * 4);
            // The tail path is exactly the waveform the voice synthesizes.
            var tail = KickLayout.Render(key => V(key), count, Seconds);

            // baseline is the vertical middle of the area below the header. amp leaves a 3-pixel
            // margin so a full-scale sample stays inside.
            double baseline = Header + (size.Height - Header) / 2, amp = (size.Height - Header) / 2 - 3;
            ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayScale", 0.4)), new Point(0, baseline), new Point(size.Width, baseline));
            bool playingReference = V("reference") >= 0.5;
            // The hollow is one closed shape: it runs along the column maxima left to right, then
            // back along the minima right to left, offset one pixel so a flat stretch still has
            // thickness. When there is nothing to draw, playingReference is cleared, so the tail
            // is not dimmed and the header does not say Sample.
            if (ReferenceColumns((int)size.Width) is var (top, bottom))
            {
                var hollow = new StreamGeometry();
                using (var g = hollow.Open())
                {
                    g.BeginFigure(new Point(0, baseline - bottom[0] * amp), true);
                    for (int i = 1; i < bottom.Length; i++)
                        g.LineTo(new Point(i, baseline - bottom[i] * amp), true);
                    for (int i = top.Length - 1; i >= 0; i--)
                        g.LineTo(new Point(i, baseline - top[i] * amp + 1), true);
                    g.EndFigure(true);
                }
                ctx.DrawGeometry(Alpha(playingReference ? key : "Nd.Brush.DisplayScale",
                    playingReference ? 0.8 : 0.55), null, hollow);
            }
            else playingReference = false;
            // The tail is an open polyline starting at the baseline and drawn as a stroke only; it
            // is dimmed while the reference sample plays.
            var wave = new StreamGeometry();
            using (var g = wave.Open())
            {
                g.BeginFigure(new Point(0, baseline), false);
                for (int i = 0; i < count; i++) g.LineTo(new Point(i * size.Width / count, baseline - tail[i] * amp), true);
            }
            ctx.DrawGeometry(null, new Pen(playingReference ? Alpha(key, 0.45) : Brush(key), 1), wave);

            // The body note is MIDI note 24 plus the rounded tune value, turned into Hz by
            // KickLayout.NoteHz.
            var body = KickLayout.NoteHz(24 + Math.Round(V("tune", 4)));
            var pitch = new StreamGeometry();
            using (var g = pitch.Open())
            {
                // Samples the pitch sweep at 121 evenly spaced times across Seconds. The vertical
                // scale spans five octaves above the body note, which matches the handle's 0–60
                // semitone range.
                for (int i = 0; i <= 120; i++)
                {
                    double seconds = i / 120d * Seconds;
                    // Body pitch: start pitch down to the body note, in octaves above it.
                    var octaves = Math.Log2(KickLayout.BodyPitch(seconds, body, V("pitch", 36), V("pitch_decay", 45), V("pitch_curve", 0.55)) / body);
                    var point = new Point(X(seconds, size.Width), Header + (1 - octaves / 5) * (size.Height - Header - 4));
                    if (i == 0) g.BeginFigure(point, false); else g.LineTo(point, true);
                }
            }
            ctx.DrawGeometry(null, new Pen(Alpha(key2, 0.85), 1.2), pitch);
            // The click draws a 2-pixel bar at the left edge; its opacity grows from 0.5 toward 1
            // as the click amount rises.
            if (V("click", 0.35) > 0.01)
                ctx.FillRectangle(Alpha(key2, 0.5 + 0.5 * V("click")), new Rect(0, Header, 2, size.Height - Header));
            foreach (var p in Handles(size)) Ring(ctx, p, key);

            string[] names = ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];
            // boxed is the same note number as the body. The octave follows the convention where
            // note 60 is C4, so tune 4 gives note 28, which is shown as E1.
            int boxed = 24 + (int)Math.Round(V("tune", 4));
            Text(ctx, $"Tail {names[boxed % 12]}{boxed / 12 - 1} · {body.ToString("0.0", CultureInfo.InvariantCulture)} Hz",
                new Point(3, 0), "Nd.Brush.DisplayTitle", 9);
            // The right-hand header shows the start pitch in semitones, or Sample while the
            // reference plays.
            Text(ctx, playingReference ? "Sample" : $"+{V("pitch", 36):0} st",
                new Point(size.Width - 3, 0), playingReference ? "Nd.Brush.DisplayTitle" : "Nd.Brush.DisplayScale",
                9, right: true);
        }
}

/// The Psy Bass step pattern: one cell per step, lit or dim, with the current kick step picked
/// out. `x` draws a bar, `-` a short outline; an empty pattern shows the notes playing as written.
/// The header shows the kick lock state.
public sealed class PsyBassDisplay : LiveDisplay
{
        /// The lock line from the device's live outputs, or null when `lock` is off.
        public string? KickLockText()
        {
            // Out returns NaN for any output index the device has not published, so later checks
            // can treat a missing value like an unknown one.
            double Out(int index) => Box.LiveOutputs.Count > index ? Box.LiveOutputs[index] : double.NaN;
            if (V("lock") < 0.5) return null;
            if (Box.Sidechain is null) return "Lock: no Audio From";
            // Output 3 is the gap in milliseconds. A missing or negative value returns plain Lock
            // text, without the phase part.
            var gap = Out(3);
            if (!double.IsFinite(gap) || gap < 0) return "Lock";
            string text = V("lock_gap") >= 0.5 ? "Gap " + gap.ToString("0.0", CultureInfo.InvariantCulture) + " ms" : "Lock";
            // Output 5 is the phase in degrees. Example: gap 3.2 and phase 87.6 with both options
            // on give "Gap 3.2 ms · 88°".
            var phase = Out(5);
            if (V("lock_phase") >= 0.5)
                text += double.IsFinite(phase) ? " · " + phase.ToString("0", CultureInfo.InvariantCulture) + "°" : " · no tail";
            return text;
        }

        public PsyBassDisplay(DeviceBoxViewModel box) : base(box, "pattern", "gate", "accent", "lock", "lock_gap", "lock_phase")
        {
            FollowsFrames = true;
        }

        public override void Render(DrawingContext ctx)
        {
            var size = Bounds.Size;
            if (size.Width < 40 || size.Height < 30) return;
            var key = Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale";
            var key2 = Enabled ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale";

            // The rounded pattern value is clamped to a valid index, so an out-of-range value
            // shows the first or the last pattern.
            int index = Math.Clamp((int)Math.Round(V("pattern", 1)), 0, PsyBassLayout.PatternSteps.Length - 1);
            string pattern = PsyBassLayout.PatternSteps[index];
            Text(ctx, PsyBassLayout.PatternLabels[index], new Point(3, 0), "Nd.Brush.DisplayTitle", 9);
            var lockText = KickLockText();
            if (lockText is not null) Text(ctx, lockText, new Point(size.Width - 3, 0), key2, 9, right: true);

            // An empty pattern string skips the grid entirely.
            if (pattern.Length == 0)
            {
                Text(ctx, "Notes play as written", new Point(size.Width / 2, size.Height / 2 - 6), "Nd.Brush.DisplayScale", 9, center: true);
                return;
            }

            // The playing step is LiveOutputs[0]; it is picked out only while LiveOutputs[1] is up.
            var outputs = Box.LiveOutputs;
            double kickBeats = outputs.Count > 0 ? outputs[0] : double.NaN, disc = outputs.Count > 1 ? outputs[1] : 0;
            // A NaN step, or a second output at or below 0.01, leaves playing at -1, which matches
            // no cell. Example: output 0 at 3.7 picks cell 3, the fourth.
            int playing = double.IsFinite(kickBeats) && disc > 0.01 ? (int)Math.Floor(kickBeats) : -1;

            // Cells share the width left after a 4-pixel margin on each side. Each rect starts 2
            // pixels into its cell and its width scales with gate, so gate 0.6 on a 40-pixel cell
            // gives 24 pixels. Vertically it leaves 16 pixels for the header and 16 for the step
            // numbers.
            double cell = (size.Width - 8) / pattern.Length;
            for (int i = 0; i < pattern.Length; i++)
            {
                var rect = new Rect(4 + i * cell + 2, 16, cell * V("gate", 0.6) - 4 + 4, size.Height - 16 - 16);
                if (pattern[i] == 'x')
                {
                    // A lit cell after a `-` step draws full height; others are lowered by the accent depth.
                    bool accenting = i > 0 && pattern[i - 1] == '-';
                    var height = rect.Height * (accenting ? 1.0 : 1 - 0.4 * V("accent", 0.3));
                    // Bars are at least 3 pixels wide, so a small gate still shows.
                    var bar = new Rect(rect.X, rect.Bottom - height, Math.Max(3, rect.Width), height);
                    // The playing cell fills solid; the others are lit but dim.
                    ctx.FillRectangle(i == playing ? Brush(key) : Alpha(key, 0.55), bar, 2);
                }
                else ctx.DrawRectangle(null, new Pen(Alpha("Nd.Brush.DisplayScale", 0.5)),
                    new Rect(rect.X, rect.Bottom - 6, Math.Max(3, rect.Width), 6), 2, 2);

                // A rest on the first step is labelled kick in the second accent color; every
                // other step shows its 1-based number.
                Text(ctx, i == 0 && pattern[i] == '-' ? "kick" : (i + 1).ToString(CultureInfo.InvariantCulture),
                    new Point(4 + i * cell + cell / 2, size.Height - 13),
                    i == 0 && pattern[i] == '-' ? key2 : "Nd.Brush.DisplayScale", 9, center: true);
            }
        }
}

/// The modulator's waveform — the drawn shape for an LFO, else the last cycles of sampled
/// output — with the output marker.
public sealed class LfoDisplay : Control
{
        /// <summary>
        /// Setting Box triggers a redraw through AffectsRender and moves the frame subscription in
        /// OnPropertyChanged.
        /// </summary>
        public static readonly StyledProperty<DeviceBoxViewModel?> BoxProperty =
            AvaloniaProperty.Register<LfoDisplay, DeviceBoxViewModel?>(nameof(Box));

        public DeviceBoxViewModel? Box
        {
            get => GetValue(BoxProperty);
            set => SetValue(BoxProperty, value);
        }

        /// <summary>
        /// The number of cycles drawn across the width; vertical grid lines divide them.
        /// </summary>
        const int Cycles = 2;

        static LfoDisplay() => AffectsRender<LfoDisplay>(BoxProperty);

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property != BoxProperty) return;
            // Detaching from the old box before attaching to the new one stops a replaced box from
            // still invalidating this control.
            if (change.OldValue is DeviceBoxViewModel old) old.ModulationFrame -= OnFrame;
            if (change.NewValue is DeviceBoxViewModel box) box.ModulationFrame += OnFrame;
        }

        void OnFrame(object? sender, EventArgs e) => InvalidateVisual();

        /// <summary>
        /// Maps a shape index and a phase in 0..1 to a value between -1 and 1. Indices 1–4 and 7–14
        /// have their own formulas, and any other index falls back to a sine. Example: shape 10 has
        /// eight levels, so phase 0.5 gives 2·4/7 − 1 ≈ 0.14.
        /// </summary>
        public static double Wave(int shape, double phase) => shape switch
        {
            1 => phase < 0.5 ? 4 * phase - 1 : 3 - 4 * phase,
            2 => 2 * phase - 1,
            3 => 1 - 2 * phase,
            4 => phase < 0.5 ? 1 : -1,
            7 => 2 * (1 - Math.Exp(-5 * phase)) / (1 - Math.Exp(-5)) - 1,
            8 => phase < 0.2 ? Math.Cos(Math.PI * phase / 0.2) : -1,
            9 => 1 - 2 * (phase * 4 % 1),
            10 => 2 * Math.Floor(phase * 8) / 7 - 1,
            11 => 2 * Math.Abs(Math.Sin(Math.PI * phase * 4)) * (1 - phase) - 1,
            12 => 0.5 * Math.Sin(2 * Math.PI * phase) + 0.3 * Math.Sin(7 * 2 * Math.PI * phase)
                + 0.2 * Math.Sin(13 * 2 * Math.PI * phase),
            13 => Math.Sin(2 * Math.PI * (phase + 0.12 * Math.Sin(3 * 2 * Math.PI * phase))),
            14 => 2 * Math.Pow(1 - phase * 8 % 1, 3) - 1,
            _ => Math.Sin(2 * Math.PI * phase),
        };

        /// The shape bend, in cycle phase: step quantization first, then the skew turn point.
        public static double ShapePhase(double phase, double skew, int steps)
        {
            // Steps of 2 or more round the phase down to the start of its step, so 4 steps turn
            // 0.6 into 0.5. Skew then moves the cycle's midpoint from 0.5 to turn, between 0.05
            // and 0.95, and stretches each half to fit. Example: skew 1 gives turn 0.95, so phase
            // 0.475 maps to 0.25.
            if (steps >= 2) phase = Math.Floor(phase * steps) / steps;
            if (skew != 0)
            {
                double turn = 0.5 + 0.45 * Math.Clamp(skew, -1, 1);
                phase = phase < turn ? 0.5 * phase / turn : 0.5 + 0.5 * (phase - turn) / (1 - turn);
            }
            return phase;
        }

        /// Whether the shape has a cycle this display can draw itself.
        public static bool HasShape(int shape) => shape is >= 7 and <= 14 or >= 0 and <= 4;

        public override void Render(DrawingContext context)
        {
            var bounds = new Rect(Bounds.Size);
            context.FillRectangle(Brush("Nd.Brush.Display"), bounds);
            var box = Box;
            // The background is filled before this check, so a missing box or a size under 8
            // pixels still shows an empty panel.
            if (box is null || bounds.Width < 8 || bounds.Height < 8) return;

            var grid = new Pen(Brush("Nd.Brush.DisplayLine"));
            var tracePen = new Pen(Brush("Nd.Brush.Range"), 1.5);
            bool isLfo = box.Type == "lfo";
            // For any other box type bipolar is false, so its values are drawn on the 0..1 scale.
            bool audioFromCv = isLfo || box.Type == "cvin"; // both read amount/bipolar/offset

            // Bipolar values map through (v+1)/2 and the center line is output 0; unipolar
            // values are drawn as they are.
            bool bipolar = audioFromCv && (box.Param("bipolar")?.Value ?? 1) >= 0.5;
            double amount = box.Param("amount")?.Value ?? 1;
            bool unipolarScale = !bipolar;

            // Y leaves a 3-pixel margin at the top and bottom, and values out of range pin to the
            // edge. Y(0) is the middle line in bipolar mode and the bottom line in unipolar mode.
            double Y(double y) => bounds.Height - 3 - Math.Clamp(unipolarScale ? y : (y + 1) / 2, 0, 1) * (bounds.Height - 6);
            context.DrawLine(grid, new Point(0, Y(0)), new Point(bounds.Width, Y(0)));
            for (int t = 1; t < Cycles; t++)
                context.DrawLine(grid, new Point(bounds.Width * t / (double)Cycles, 0), new Point(bounds.Width * t / (double)Cycles, bounds.Height));

            // The LFO's own shape, mapped through amount, bipolar and offset and bent by steps
            // then skew, drawn over two cycles with the marker at the live phase.
            int shape = (int)Math.Round(box.Param("shape")?.Value ?? 0);
            // Only an LFO whose shape is 0–4 or 7–14 is drawn from its formula. Other shapes and
            // other box types fall through to the sampled history.
            if (isLfo && HasShape(shape))
            {
                double skew = box.Param("skew")?.Value ?? 0;
                int steps = (int)Math.Round(box.Param("steps")?.Value ?? 0);
                double offset = box.Param("offset")?.Value ?? 0;
                double Value(double phase)
                {
                    double raw = Wave(shape, ShapePhase(phase, skew, steps));
                    // Unipolar output maps the raw −1..1 shape onto 0..1 before amount and offset
                    // are applied, then clamps to −1..1. Example: raw 0, amount 1 and offset 0.2
                    // in unipolar mode give 0.7.
                    return Math.Clamp(amount * (bipolar ? raw : (raw + 1) / 2) + offset, -1, 1);
                }
                var curve = new StreamGeometry();
                using (var g = curve.Open())
                {
                    // Uses one segment per pixel, and at least 32. The phase i/n·Cycles wraps
                    // modulo 1, so the same cycle repeats across each part of the width.
                    int n = (int)Math.Max(32, bounds.Width);
                    for (int i = 0; i <= n; i++)
                    {
                        var p = new Point(bounds.Width * i / n, Y(Value((double)i / n * Cycles % 1)));
                        if (i == 0) g.BeginFigure(p, false); else g.LineTo(p);
                    }
                    g.EndFigure(false);
                }
                context.DrawGeometry(null, tracePen, curve);
                // X is ModulatorPhase divided by Cycles, so a phase of 0.5 lands at a quarter of
                // the width. A NaN phase hides the marker.
                if (!double.IsNaN(box.ModulatorPhase))
                {
                    var marker = new Point(bounds.Width * box.ModulatorPhase / Cycles, Y(box.ModulatorOutput));
                    context.DrawEllipse(Brush("Nd.Brush.Display"), new Pen(Brush("Nd.Brush.DisplayAccent"), 1.5), marker, 3.5, 3.5);
                }
                return;
            }

            // The last cycles as they were sampled, with the current output at the right edge.
            var history = box.OutputHistory;
            // OutputHistory is read as a ring starting at OutputHistoryStart, so the oldest sample
            // is drawn at the left and the newest at the right.
            int count = history.Length;
            var wave = new StreamGeometry();
            using (var g = wave.Open())
            {
                for (int i = 0; i < count; i++)
                {
                    float sample = history[(box.OutputHistoryStart + i) % count];
                    var point = new Point(bounds.Width * i / (count - 1), Y(sample));
                    if (i == 0) g.BeginFigure(point, false); else g.LineTo(point);
                }
                g.EndFigure(false);
            }

            context.DrawGeometry(null, tracePen, wave);
            // The marker shows the current output at the right edge, where the newest history
            // sample ends.
            context.DrawEllipse(Brush("Nd.Brush.Display"), new Pen(Brush("Nd.Brush.DisplayAccent"), 1.5), new Point(bounds.Width - 3, Y(box.ModulatorOutput)), 3.5, 3.5);
        }

        /// <summary>
        /// Looks the key up for the current theme variant, and uses gray when the key is missing or
        /// is not a brush.
        /// </summary>
        IBrush Brush(string key) =>
            this.TryFindResource(key, ActualThemeVariant, out var r) && r is IBrush b ? b : Brushes.Gray;
}

/// The limiter's monitor: a gain-reduction trace (it rises when the limiter bites) and the current
/// and running-maximum TRUE PEAK level against the ceiling.
public sealed class LimiterDisplay : LiveDisplay
{
        const int Length = 160; // the trace keeps one value a frame
        /// <summary>
        /// MaxReductionDb is the full height of the trace. The meter runs from +3 dB at the top to
        /// −24 dB at the bottom.
        /// </summary>
        const double MaxReductionDb = 24, MeterTopDb = 3, MeterBottomDb = -24, MeterWidth = 14;

        /// <summary>
        /// _head is the next slot Tick writes, which is also the oldest entry, so Render draws from
        /// _head to show oldest through newest, left to right.
        /// </summary>
        int _head;
        readonly double[] _history = new double[Length];

        /// Maximum TRUE PEAK since reset. Negative infinity means no signal yet.
        public double MaxTruePeakDb { get; private set; } = double.NegativeInfinity;

        public LimiterDisplay(DeviceBoxViewModel box)
            : base(box, "ceiling", "gain", "true_peak", "oversampling")
        { FollowsFrames = true; }

        /// <summary>
        /// Returns fallback for a missing or non-finite output. Output 2 is the true-peak level in
        /// dB; output 3 is the reduction, with negative values raised to 0.
        /// </summary>
        double Out(int i, double fallback) =>
            i < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[i]) ? Box.LiveOutputs[i] : fallback;

        /// The newest TRUE PEAK read, or silence at the graph floor.
        public double TruePeakDb => Out(2, -120);
        public double ReductionDb => Math.Max(0, Out(3, 0));
        public bool TruePeakMode => V("true_peak") >= 0.5;

        /// Resets the held maximum, as a click on the meter column does.
        public void ResetMax() { MaxTruePeakDb = double.NegativeInfinity; InvalidateVisual(); }

        /// <summary>
        /// Only readings above −119 dB update the maximum, so the −120 silence fallback never sets
        /// it.
        /// </summary>
        protected override void Tick()
        {
            _history[_head] = ReductionDb;
            _head = (_head + 1) % Length;
            if (TruePeakDb > -119) MaxTruePeakDb = Math.Max(MaxTruePeakDb, TruePeakDb);
        }

        /// <summary>
        /// Converts dB to pixels from the top: +3 dB maps to 0 and −24 dB maps to height. Example:
        /// −10.5 dB on a 270-pixel meter lands at 135.
        /// </summary>
        static double MeterY(double db, double height) =>
            height * (MeterTopDb - Math.Clamp(db, MeterBottomDb, MeterTopDb)) / (MeterTopDb - MeterBottomDb);

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            // A click on the meter column resets the maximum.
            if (e.GetPosition(this).X >= Bounds.Width - MeterWidth - 4) { ResetMax(); e.Handled = true; return; }
            base.OnPointerPressed(e);
        }

        public override void Render(DrawingContext ctx)
        {
            var size = Bounds.Size;
            var accent = Brush(Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale");
            // meters is the meter column's left edge. The trace stops 4 pixels before it and is
            // never narrower than 1 pixel.
            var meters = size.Width - MeterWidth - 2;
            var traceWidth = Math.Max(1, meters - 4);

            // Reduction in dB downward from the top, 3 dB lines.
            var grid = new Pen(Alpha("Nd.Brush.DisplayLine", 0.8));
            // Grid lines fall every 3 dB from 3 to 21 dB. The half-pixel offset keeps each 1-pixel
            // line crisp.
            for (int d = 3; d < MaxReductionDb; d += 3)
            {
                var y = Math.Round(size.Height * d / MaxReductionDb) + 0.5;
                ctx.DrawLine(grid, new Point(0, y), new Point(traceWidth, y));
            }
            // Each history value hangs as a bar from the top, in proportion up to 24 dB, so 6 dB
            // fills a quarter of the height. Values below 0.01 dB draw nothing.
            double barWidth = traceWidth / Length;
            for (int i = 0; i < Length; i++)
            {
                var value = _history[(_head + i) % Length];
                if (value >= 0.01)
                    ctx.DrawRectangle(accent, null,
                        new Rect(i * barWidth, 0, Math.Max(1, barWidth), size.Height * Math.Min(1, value / MaxReductionDb)));
            }

            // The meter: current TRUE PEAK level filling up from the bottom (hot near the
            // ceiling), the held maximum as a line (clip color when over the ceiling), and the
            // ceiling as a dashed line.
            var h = size.Height;
            ctx.DrawRectangle(Alpha("Nd.Brush.DisplayLine", 0.5), null, new Rect(meters, 0, MeterWidth, h));
            double ceiling = V("ceiling", -0.3), current = TruePeakDb;
            if (current > MeterBottomDb)
            {
                var top = MeterY(current, h);
                // The part of the fill above 6 dB under the ceiling uses the hot brush. Example:
                // with a ceiling of −0.3, a reading of −3 dB draws normal up to −6.3 and hot from
                // −6.3 to −3. A reading below −6.3 has no hot part.
                double split = Math.Max(top, MeterY(ceiling - 6, h));
                ctx.DrawRectangle(Brush("Nd.Brush.Meter"), null, new Rect(meters, split, MeterWidth, h - split));
                if (split > top) ctx.DrawRectangle(Brush("Nd.Brush.MeterHot"), null, new Rect(meters, top, MeterWidth, split - top));
            }
            if (MaxTruePeakDb > MeterBottomDb)
            {
                var y = Math.Round(MeterY(MaxTruePeakDb, h)) + 0.5;
                // The held line turns the clip color once the maximum passes the ceiling by more
                // than 0.05 dB.
                bool over = MaxTruePeakDb > ceiling + 0.05;
                ctx.DrawLine(new Pen(Brush(over ? "Nd.Brush.MeterClip" : "Nd.Brush.DisplayTitle")),
                    new Point(meters, y), new Point(meters + MeterWidth, y));
            }
            // The dashed ceiling line reaches 3 pixels left of the meter, into the gap beside the
            // trace.
            var ceilingY = Math.Round(MeterY(ceiling, h)) + 0.5;
            ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayAccent2", 0.9), 1, new DashStyle([2, 2], 0)),
                new Point(meters - 3, ceilingY), new Point(meters + MeterWidth, ceilingY));

            // Corner readouts: reduction depth, the maximum and the ceiling in the metering unit.
            string unit = TruePeakMode ? "dBTP" : "dB";
            // The ceiling label switches to dBTP only in true-peak mode, while the maximum is
            // always labelled dBTP. A null reduction text prints as empty.
            var maxText = double.IsFinite(MaxTruePeakDb) ? MaxTruePeakDb.ToString("0.0", CultureInfo.InvariantCulture) : "-inf";
            Text(ctx, GainReductionText.Format(ReductionDb) ?? "", new Point(3, h - 26), "Nd.Brush.DisplayTitle", 9);
            Text(ctx, "TP max " + maxText + " dBTP", new Point(3, h - 13), "Nd.Brush.DisplayScale", 9);
            Text(ctx, "Ceiling " + ceiling.ToString("0.0", CultureInfo.InvariantCulture) + " " + unit,
                new Point(3, 2), "Nd.Brush.DisplayScale", 9);
        }
}
