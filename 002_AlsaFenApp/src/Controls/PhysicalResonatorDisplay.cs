using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>A physical resonator's display: the body drawing — string, bar, plate, membrane,
/// tube or pipe — with its hit point and pickups, the partials' spectrum below, and the
/// model's name and pitch above.</summary>
public sealed class PhysicalResonatorDisplay : LiveDisplay
{
    public static readonly string[] Models =
        ["String", "Beam", "Marimba", "Plate", "Membrane", "Open Tube", "Closed Tube", "Pipe"];

    private const int Voices = 6;
    private const int Partials = 16;
    private const double Pad = 10;
    private const double BodyTop = 18;
    private const double BodyHeight = 34;
    private const double SpectrumTop = 58;
    // Seven octaves.
    private const double MaxRatio = 128;

    public PhysicalResonatorDisplay(DeviceBoxViewModel box) : base(box,
        "model", "tune", "freq", "fine", "hit", "listen", "spread", "inharm", "bright") => FollowsFrames = true;

    /// <summary>
    /// Rounded and clamped, so an out-of-range model value still picks a drawing and a name.
    /// </summary>
    private int Model => Math.Clamp((int)Math.Round(V("model", 0)), 0, Models.Length - 1);

    // A live output; NaN when missing or not finite.
    private double Output(int index) =>
        index < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[index]) ? Box.LiveOutputs[index] : double.NaN;

    private double BodyY => BodyTop + BodyHeight / 2;

    /// <summary>The hit and the pickups along the body — along the radius in the membrane.</summary>
    private double PositionX(double p, double width) =>
        Model is 4 ? width / 2 + Math.Clamp(p, 0, 1) * 29 : Pad + Math.Clamp(p, 0, 1) * (width - 2 * Pad);

    private double XPosition(double x, double width) =>
        Model is 4 ? (x - width / 2) / 29 : (x - Pad) / Math.Max(1, width - 2 * Pad);

    /// <summary>Where the two pickups sit — from <c>listen</c> and <c>spread</c>.</summary>
    private (double Left, double Right) Pickups()
    {
        var at = V("listen", 0.33);
        var spread = V("spread", 0.5);
        // The pickups sit 0.12 × spread either side of the listen point; listen 0.33 with spread
        // 0.5 puts them at 0.27 and 0.39.
        return (Math.Clamp(at - 0.12 * spread, 0, 1), Math.Clamp(at + 0.12 * spread, 0, 1));
    }

    protected override IReadOnlyList<Point> Handles(Size size)
    {
        var y = BodyY;
        return
        [
            // The hit above the body, the pickup below it.
            new Point(PositionX(V("hit", 0.17), size.Width), y - 9),
            new Point(PositionX(V("listen", 0.33), size.Width), y + 9),
        ];
    }

    protected override string GestureLabel => "Move Position";

    protected override void Drag(int handle, Point position, Size size) =>
        P(handle == 0 ? "hit" : "listen")?.SetValue(Math.Round(Math.Clamp(XPosition(position.X, size.Width), 0, 1) * 100) / 100);

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        ctx.DrawRectangle(Brush("Nd.Brush.Display"), null, new Rect(size));
        Title(ctx, size);
        Body(ctx, size);
        Spectrum(ctx, size);
    }

    /// <summary>The model's name at the left, the note the fundamental is — or the tuning's
    /// notes — at the right.</summary>
    private void Title(DrawingContext ctx, Size size)
    {
        Text(ctx, Models[Model], new Point(4, 2), "Nd.Brush.DisplayTitle", Pad);
        string note;
        // In tuned mode the pitch comes from the playing voices, outputs 1 to 6; voices reporting
        // no positive frequency are left out.
        if (V("tune", 0) >= 0.5)
        {
            var notes = Enumerable.Range(1, Voices).Select(Output).Where(hz => hz > 0)
                .Select(ResonatorSpectrumDisplay.NoteName).ToList();
            note = notes.Count == 0 ? "MIDI · no notes" : "MIDI · " + string.Join(" ", notes);
        }
        else
        {
            // Fine is in cents: +1200 doubles the frequency, so 220 Hz with +100 gives about 233.1
            // Hz.
            var hz = V("freq", 220) * Math.Pow(2, V("fine", 0) / 1200);
            note = Fmt.Num(hz, hz < 100 ? "0.0" : "0") + " Hz · " + ResonatorSpectrumDisplay.NoteName(hz);
        }
        Text(ctx, note, new Point(size.Width - 4, 2), "Nd.Brush.DisplayScale", 9, right: true);
    }

    private void Body(DrawingContext ctx, Size size)
    {
        var line = new Pen(Brush(Enabled ? "Nd.Brush.DisplayLine" : "Nd.Brush.DisplayScale"), 1.5);
        var fill = Alpha("Nd.Brush.DisplayFill", 0.9);
        const double left = Pad;
        var right = size.Width - Pad;
        var y = BodyY;
        switch (Model)
        {
            case 0: // the string: a line between two pins over its hump
                ctx.DrawLine(line, new Point(left, y), new Point(right, y));
                ctx.DrawLine(line, new Point(left, y - 5), new Point(left, y + 5));
                ctx.DrawLine(line, new Point(right, y - 5), new Point(right, y + 5));
                ctx.DrawGeometry(null, new Pen(Alpha("Nd.Brush.Range", 0.35)),
                    Polyline(Enumerable.Range(0, 41).Select(
                        i => new Point(left + (right - left) * i / 40, y - 6 * Math.Sin(Math.PI * i / 40))).ToList(), false));
                break;
            case 1 or 2: // a bar, or the marimba's bar with a resonator block under its middle
                ctx.DrawRectangle(fill, line, new Rect(left, y - 4, right - left, 8), 2, 2);
                if (Model == 2)
                    ctx.DrawRectangle(null, new Pen(Alpha("Nd.Brush.DisplayLine", 0.6)),
                        new Rect((left + right) / 2 - 6, y + 7, 12, 9));
                break;
            case 3: // the plate: a rectangle
                // The plate ignores BodyY and spans 20 to 50, the same as y ± 15.
                ctx.DrawRectangle(fill, line, new Rect(left, 20, right - left, 30), 1, 1);
                break;
            case 4: // the membrane: an ellipse with a radius to its rim
                const double radius = 29;
                // The radius matches the 29 used by PositionX, so the hit and pickups land on the
                // drawn radius.
                ctx.DrawEllipse(fill, line, new Point(size.Width / 2, y), radius, 16);
                ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayScale", 0.6)),
                    new Point(size.Width / 2, y), new Point(size.Width / 2 + radius, y));
                break;
            case 5 or 6: // a tube: two lines; the closed one plugged at the source end
                ctx.DrawLine(line, new Point(left, y - 7), new Point(right, y - 7));
                ctx.DrawLine(line, new Point(left, y + 7), new Point(right, y + 7));
                if (Model == 6)
                    ctx.DrawLine(new Pen(line.Brush, 3), new Point(left, y - 8), new Point(left, y + 8));
                break;
            default: // the pipe: the bore flaring towards the bell
                var outline = new StreamGeometry();
                using (var ssg = outline.Open())
                {
                    ssg.BeginFigure(new Point(left, y - 2), true);
                    ssg.LineTo(new Point(right, y - 12));
                    ssg.LineTo(new Point(right, y + 12));
                    ssg.LineTo(new Point(left, y + 2));
                    ssg.EndFigure(true);
                }
                ctx.DrawGeometry(fill, line, outline);
                break;
        }

        var (pickupLeft, pickupRight) = Pickups();
        var pickup = Enabled ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale";
        Square(ctx, new Point(PositionX(pickupLeft, size.Width), y + 9), pickup, 5);
        // When spread makes both pickups coincide, only one is drawn.
        if (Math.Abs(pickupRight - pickupLeft) > 0.005) Square(ctx, new Point(PositionX(pickupRight, size.Width), y + 9), pickup, 5);
        Ring(ctx, new Point(PositionX(V("hit", 0.17), size.Width), y - 9),
            Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale", 4.5);
    }

    // ---------------- The spectrum ----------------

    /// <summary>A log axis turns a ratio into a pixel.</summary>
    private static double RatioX(double ratio, double width) =>
        Pad + (width - 2 * Pad) * Math.Log(Math.Max(1, ratio)) / Math.Log(MaxRatio);

    private void Spectrum(DrawingContext ctx, Size size)
    {
        var bottom = size.Height - Pad - 2;
        var span = bottom - SpectrumTop;
        var grid = new Pen(Alpha("Nd.Brush.DisplayLine", 0.35));
        // The grid lines fall on octaves of the fundamental; Partials happens to equal 16 here.
        foreach (var ratio in new[] { 1, 2, 4, 8, Partials, 32, 64, 128 })
        {
            var x = Math.Round(RatioX(ratio, size.Width)) + 0.5;
            ctx.DrawLine(grid, new Point(x, SpectrumTop), new Point(x, bottom));
            Text(ctx, ratio.ToString(CultureInfo.InvariantCulture), new Point(x, bottom + 1), "Nd.Brush.DisplayScale", 9, centre: true);
        }

        // -48 dB at the bottom, 0 at the top; the first partial drawn bolder.
        var bar = new Pen(Brush(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale"), 1.5);
        var lead = new Pen(Brush(Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale"), 2);
        for (var partial = 0; partial < Partials; partial++)
        {
            // Outputs 7 to 22 hold the partial ratios and 23 to 38 their amplitudes.
            var ratio = Output(7 + partial);
            var amplitude = Output(7 + Partials + partial);
            // Written as a negated test so that NaN readings are skipped too.
            if (!(ratio >= 1 && amplitude >= 0) || ratio > MaxRatio) continue;
            var x = Math.Round(RatioX(ratio, size.Width)) + 0.5;
            // Amplitude 1 fills the span and 0.1 (−20 dB) reaches 28/48 of it; the floor keeps the
            // logarithm finite.
            var level = Math.Clamp((20 * Math.Log10(Math.Max(amplitude, 1e-4)) + 48) / 48, 0, 1);
            ctx.DrawLine(partial == 0 ? lead : bar, new Point(x, bottom),
                new Point(x, bottom - Math.Max(1, level * span)));
        }

        var limited = Output(0);
        // Output 0 is shown only when it is below −0.5 dB.
        if (limited < -0.5)
            Text(ctx, "LIM " + Fmt.Num(limited, "0.0") + " dB", new Point(size.Width - 4, SpectrumTop - 2),
                "Nd.Brush.DisplayAccent2", 9, right: true);
    }
}
