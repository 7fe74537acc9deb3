/*
 * Draws a dial whose handle sets the `phase` parameter in degrees, with the phase and `delay`
 * readings under it. Two meters show signed live outputs, and a status line reflects the `align`
 * parameter. `Handles` and `Drag` map between angle and point in opposite directions, and `Render`
 * reuses `Handles` to place the needle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>A phase aligner's display: a dial with the phase handle and its readings, and
/// meters of the left/right and the vs-reference correlation.</summary>
public sealed class PhaseAlignDisplay : LiveDisplay
{
    public PhaseAlignDisplay(DeviceBoxViewModel box) : base(box, "phase", "delay", "align") => FollowsFrames = true;

    protected override string GestureLabel => "Set Phase";

    // Outputs: 0 L/R, 1 vs reference, 2 align progress, 3 delay, 4 phase, 6 strength.
    private double Out(int i) => i < Box.LiveOutputs.Count && double.IsFinite(Box.LiveOutputs[i]) ? Box.LiveOutputs[i] : double.NaN;
    /// <summary>
    /// The dial sits in a square as wide as the control is tall, raised 6 px to leave room for two
    /// text lines. At a height of 100 the centre is (50, 44) with radius 34, so the circle ends at
    /// 78 and the readings sit at 80 and 92.
    /// </summary>
    private Point Centre(Size size) => new(size.Height / 2, size.Height / 2 - 6);
    private double Radius(Size size) => size.Height / 2 - 16;

    protected override IReadOnlyList<Point> Handles(Size size)
    {
        // Zero degrees points up and angles grow clockwise, so x uses sine and y uses negative
        // cosine; 90° puts the handle right of centre.
        var angle = V("phase", 0) * Math.PI / 180;
        var c = Centre(size);
        var r = Radius(size);
        return [new Point(c.X + r * Math.Sin(angle), c.Y - r * Math.Cos(angle))];
    }

    protected override void Drag(int handle, Point position, Size size)
    {
        var c = Centre(size);
        // `Atan2(dx, -dy)` inverts `Handles` and yields −180..180, rounded to whole degrees; a
        // point straight below the centre gives 180.
        P("phase")?.SetValue(Math.Round(Math.Atan2(position.X - c.X, c.Y - position.Y) * 180 / Math.PI));
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        var centre = Centre(size);
        var radius = Radius(size);
        var active = Enabled;
        var line = new Pen(Brush("Nd.Brush.DisplayLine"));
        ctx.DrawEllipse(null, line, centre, radius, radius);
        // Short ticks, 4 px long, at the four quarter angles, drawn inward from the rim.
        foreach (var angle in new[] { 0, 90, 180, 270 })
        {
            var a = angle * Math.PI / 180;
            ctx.DrawLine(line, new Point(centre.X + (radius - 4) * Math.Sin(a), centre.Y - (radius - 4) * Math.Cos(a)),
                new Point(centre.X + radius * Math.Sin(a), centre.Y - radius * Math.Cos(a)));
        }

        var degrees = V("phase", 0);
        var handle = Handles(size)[0];
        ctx.DrawLine(new Pen(Brush(active ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale"), 2), centre, handle);
        Square(ctx, handle, active ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale", 5);
        var inv = CultureInfo.InvariantCulture;
        // The format signs non-zero values and leaves zero plain.
        Text(ctx, degrees.ToString("+0;-0;0", inv) + "°", new Point(centre.X, centre.Y + radius + 2), "Nd.Brush.DisplayTitle", 10, centre: true);
        Text(ctx, V("delay", 0).ToString("+0.00;-0.00;0.00", inv) + " ms", new Point(centre.X, centre.Y + radius + 14), "Nd.Brush.DisplayScale", 9, centre: true);

        // The two meters: bars off a centre line with signed readouts.
        var x0 = size.Height + 4;
        // The meters fill the width to the right of the dial square.
        var w = size.Width - x0 - 4;
        void Meter(double y, string label, double value)
        {
            Text(ctx, label, new Point(x0, y - 12), "Nd.Brush.DisplayScale", 9);
            ctx.DrawRectangle(Alpha("Nd.Brush.DisplayLine", 0.6), null, new Rect(x0, y, w, 6));
            var centreX = x0 + w / 2;
            ctx.DrawLine(line, new Point(centreX, y - 2), new Point(centreX, y + 8));
            // A missing or non-finite output leaves an empty meter with no readout.
            if (!double.IsFinite(value)) return;
            var v = Math.Clamp(value, -1.0, 1.0);
            var hue = v < 0 ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayAccent";
            ctx.DrawRectangle(Brush(active ? hue : "Nd.Brush.DisplayScale"), null,
                v >= 0 ? new Rect(centreX, y, w / 2 * v, 6) : new Rect(centreX + w / 2 * v, y, -w / 2 * v, 6));
            Text(ctx, v.ToString("0.00", inv), new Point(x0 + w, y - 12), "Nd.Brush.DisplayTitle", 9, right: true);
        }

        Meter(18, "L / R", Out(0));
        Meter(50, "vs Reference", Out(1));

        string status;
        var busy = Out(2);
        // While `align` is on, the line shows progress or a prompt; for example, busy 0.42 shows
        // "Aligning… 42%". Otherwise it shows the last delay and phase when output 6 is positive,
        // and nothing when it is not.
        if (V("align", 0) >= 0.5)
            status = busy > 0 ? "Aligning… " + (busy * 100).ToString("0", inv) + "%" : "Align: play with the reference";
        else if (double.IsFinite(Out(6)) && Out(6) > 0)
            status = "Last: " + Out(3).ToString("+0.00;-0.00", inv) + " ms · " + Out(4).ToString("+0;-0", inv) + "°";
        else status = "";
        if (status.Length > 0) Text(ctx, status, new Point(x0, size.Height - 14), "Nd.Brush.DisplayScale", 9);
    }
}
