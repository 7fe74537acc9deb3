using System.Globalization;
using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;


/// <summary>
/// A looper's strip, once per value frame: the recorded phrase's magnitudes,
/// its bar lines, the playhead walking it, the state and the one waiting to
/// follow it, the extent, the position and the playback speed.
///
/// The live outputs are read as: 0 state, 1 waiting state, 2 progress,
/// 3 length, 4 phrase in beats, 5 undo count, 6 speed, and from 12 on the
/// phrase's 128 magnitudes.
/// </summary>
public sealed class LooperDisplay : LiveDisplay
{
    /// <summary>
    /// One frame's published state, handed to the callback whenever it
    /// changes.
    /// </summary>
    public readonly record struct Frame(
        LooperState State,
        LooperState? Waiting,
        int Undo,
        bool Blink
    );

    /// <summary>
    /// Optional, so a looper strip can be built with nothing listening for frame changes.
    /// </summary>
    private readonly Action<Frame>? _frame;
    private int _ticks;
    /// <summary>
    /// Undo starts at -1, which a rounded output is not expected to give, so the first tick always
    /// differs and publishes a frame.
    /// </summary>
    private Frame _shown = new(LooperState.Empty, null, -1, false);

    public LooperDisplay(DeviceBoxViewModel box, Action<Frame>? frame = null)
        : base(
            box,
            "speed",
            "reverse"
        )
    {
        FollowsFrames = true;
        _frame = frame;
    }

    /// <summary>
    /// An output past the end of the list, NaN or infinite reads as the fallback, so a device that
    /// has not published yet draws as idle.
    /// </summary>
    private double Out(int index, double fallback = 0.0)
    {
        if (index >= Box.LiveOutputs.Count)
        {
            return fallback;
        }
        var v = Box.LiveOutputs[index];
        return double.IsFinite(v) ? v : fallback;
    }

    /// <summary>
    /// Rounded and clamped to 0..4, so a stray or in-between value still names one of the five
    /// states.
    /// </summary>
    private LooperState State => (LooperState)Math.Clamp((int)Math.Round(Out(0)), 0, 4);

    private LooperState? Waiting
    {
        get
        {
            // A missing output reads as -1 and anything outside 0..4 means nothing is waiting.
            var w = (int)Math.Round(Out(1, -1.0));
            return w is >= 0 and <= 4 ? (LooperState)w : null;
        }
    }

    protected override void Tick()
    {
        _ticks++;
        var next = new Frame(
            State,
            Waiting,
            (int)Math.Round(Out(5)),
            // The blink phase flips every eight ticks.
            _ticks / 8 % 2 == 0
        );
        // The callback fires only on change, so the blink costs one call every eight ticks rather
        // than one per tick.
        if (next == _shown)
        {
            return;
        }
        _shown = next;
        _frame?.Invoke(next);
    }

    private static string StateName(LooperState state) =>
        state switch
        {
            LooperState.Recording => "Record",
            LooperState.Playing => "Play",
            LooperState.Overdubbing => "Overdub",
            LooperState.Stopped => "Stop",
            _ => "Empty",
        };

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        // Below 60 by 40 there is no room for the labels and the wave together, so nothing is
        // drawn.
        if (size.Width < 60 || size.Height < 40)
        {
            return;
        }
        var state = State;
        var waiting = Waiting;
        var recording = state == LooperState.Recording;

        // Recording is the state that must be seen, not read: the whole
        // canvas washes in the arm colour.
        if (recording)
        {
            ctx.FillRectangle(Alpha("Nd.Brush.Arm", Enabled ? 0.55 : 0.25), new Rect(size));
        }

        // 14 pixels are kept above for the state line and 13 below for the position line.
        var wave = new Rect(2, 14, size.Width - 4, size.Height - 14 - 13);
        var center = wave.Y + wave.Height / 2;
        ctx.DrawLine(
            new Pen(Alpha("Nd.Brush.DisplayLine", 0.9), 1),
            new Point(wave.X, center),
            new Point(wave.Right, center)
        );

        var length = Out(3);
        var phrase = Out(4);
        var progress = Math.Clamp(Out(2), 0.0, 1.0);
        var numerator = 4;
        try
        {
            // A numerator of zero would divide by zero in the bar arithmetic, so it is held at 1
            // or more.
            numerator = Math.Max(1, Box.Owner.Session.GetTransportState().Numerator);
        }
        catch (InvalidOperationException)
        {
            // No session yet — the strip is about the recording, not the bar.
        }

        // A phrase's bar lines: every four bars on a long phrase, every bar
        // on a shorter one, every beat within a single bar. Downbeats draw
        // at full strength.
        if (phrase > 0 && !recording)
        {
            var bars = phrase / numerator;
            // With 4/4 and a 96-beat phrase, bars is 24, so a line falls every 16 beats; an 8-beat
            // phrase gets one every 4, and a 3-beat phrase one per beat.
            var every = bars > 16 ? numerator * 4.0 : bars > 1 ? numerator : 1.0;
            // The tolerance keeps a line off the very end of the phrase when floating error leaves
            // gap a hair below it.
            for (double gap = every; gap < phrase - 1e-6; gap += every)
            {
                var x = wave.X + wave.Width * gap / phrase;
                ctx.DrawLine(
                    new Pen(
                        Alpha(
                            "Nd.Brush.DisplayLine",
                            Math.Abs(gap % numerator) < 1e-6 ? 1.0 : 0.5
                        )
                    ),
                    new Point(x, wave.Top),
                    new Point(x, wave.Bottom)
                );
            }
        }

        var brush = !Enabled ? "Nd.Brush.DisplayScale"
            : state == LooperState.Overdubbing ? "Nd.Brush.DisplayAccent2"
            : recording ? "Nd.Brush.DisplayTitle"
            : "Nd.Brush.DisplayAccent";
        if (length > 0)
        {
            const int lanes = 128;
            var step = wave.Width / lanes;
            var fill = Alpha(brush, 0.9);
            var past = Alpha(brush, 0.55);
            for (var i = 0; i < lanes; i++)
            {
                // Output 12 + i is lane i of the phrase's 128 magnitudes.
                var magnitude = Math.Clamp(Out(12 + i), 0.0, 1.0);
                if (magnitude <= 0.002)
                {
                    continue;
                }
                // The square root lifts quiet lanes: a magnitude of 0.25 fills half the
                // half-height, not a quarter. At least one pixel keeps any audible lane visible.
                var half = Math.Max(1, wave.Height / 2 * Math.Sqrt(magnitude));
                var x = wave.X + i * step;
                // Lanes up to the playhead draw brighter; while recording
                // every lane draws dim.
                var ahead = !recording && (i + 0.5) / lanes <= progress;
                ctx.FillRectangle(
                    ahead ? fill : past,
                    new Rect(x, center - half, Math.Max(1, step - 0.5), 2 * half)
                );
            }
        }

        // The playhead, while the loop plays or overdubs.
        if (length > 0 && !recording && state is LooperState.Playing or LooperState.Overdubbing)
        {
            var x = wave.X + wave.Width * progress;
            ctx.DrawLine(
                new Pen(Brush(Enabled ? "Nd.Brush.DisplayTitle" : "Nd.Brush.DisplayScale"), 1.5),
                new Point(x, wave.Top),
                new Point(x, wave.Bottom)
            );
        }

        // State — and a pending one says what it changes to, blinking.
        var stateText = state == LooperState.Empty
            ? "Press to record"
            : StateName(state);
        // Uses the same eight-tick phase as the frame's Blink, so the text and the published frame
        // blink together.
        if (waiting is { } next && _ticks / 8 % 2 == 0)
        {
            stateText += "  → " + StateName(next) + " on the grid";
        }
        Text(
            ctx,
            stateText,
            new Point(3, 0),
            recording ? "Nd.Brush.DisplayTitle" : state == LooperState.Overdubbing ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayTitle"
        );

        // The extent, and where "here" is: bar and beat when the phrase has
        // beats, seconds otherwise.
        if (length > 0)
        {
            Text(
                ctx,
                LooperLayout.Length(length, recording ? 0 : phrase, numerator),
                new Point(size.Width - 3, 0),
                "Nd.Brush.DisplayTitle",
                right: true
            );
        }
        if (length > 0 && !recording)
        {
            string where;
            if (phrase > 0)
            {
                // A progress of 0.5 through a 16-beat phrase in 4/4 is beat 8, shown as 3.1.
                var beat = progress * phrase;
                where = (int)(beat / numerator) + 1 + "." + ((int)(beat % numerator) + 1);
            }
            else
            {
                where = (progress * length).ToString("0.0", CultureInfo.InvariantCulture) + " s";
            }
            Text(ctx, where, new Point(3, size.Height - 13 + 1), "Nd.Brush.DisplayScale");
        }

        // Direction and speed, shown only when they differ from plain playback.
        var speed = Out(6, 1);
        // Any reverse speed shows, even at exactly one; a forward speed shows only if it is more
        // than 0.005 away from one.
        if (Math.Abs(Math.Abs(speed) - 1.0) > 0.005 || speed < 0)
        {
            Text(
                ctx,
                (speed < 0 ? "Rev " : "") + "×" + Math.Abs(speed).ToString("0.00", CultureInfo.InvariantCulture),
                new Point(size.Width - 3, size.Height - 13 + 1),
                "Nd.Brush.DisplayScale",
                right: true
            );
        }
    }
}
