/*
 * Plots a kick and a bass spectrum as 64 bins each, fills where they overlap, and prints an
 * overlap and phase verdict above and the detected pitches below. Every value comes from
 * `Box.LiveOutputs`: index 0 holds the overlap, 1 the phase, 2 the bass frequency, 3 the kick
 * frequency, 5–68 the kick bins and 69–132 the bass bins. A hint to pick a kick source is shown
 * when the box has no sidechain.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// <summary>The kick overlaid on the bass's spectrum, drawn from Kick and Bass Check's readout ports:
/// the curves and the verdict.</summary>
public sealed class KickBassCheckDisplay : LiveDisplay {
    private const double Header = 14, Footer = 14;

    public KickBassCheckDisplay(DeviceBoxViewModel box)
        : base(box, ["split", "duck"]) { FollowsFrames = true; }

    /// <summary>
    /// An index past the end or a non-finite value reads as 0, so a short or empty output list
    /// draws flat curves and zero readings.
    /// </summary>
    private double Out(int index) =>
        Box.LiveOutputs.Count > index && double.IsFinite(Box.LiveOutputs[index]) ? Box.LiveOutputs[index] : 0;

    public override void Render(DrawingContext ctx) {
        var size = Bounds.Size;
        // Below 80 × 50 px, nothing is drawn.
        if (size.Width < 80 || size.Height < 50) return;
        var stroke = Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale";
        var kickBrush = Enabled ? "Nd.Brush.DisplayAccent2" : "Nd.Brush.DisplayScale";
        var plot = new Rect(2, Header, size.Width - 4, size.Height - Header - Footer);
        // Grid: quarters, louder at the bars so the low end reads like a scope's graticule.
        for (var i = 0; i <= 4; i++) {
            var x = plot.X + plot.Width * i / 4;
            // Lines at i = 0 and i = 4, the plot's edges, are drawn at 0.6 alpha; the three inner
            // lines are drawn at 0.3.
            ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayLine", i % 4 == 0 ? .6 : .3)),
                new Point(x, plot.Top), new Point(x, plot.Bottom));
        }
        if (Box.Sidechain == null)
            Text(ctx, "Choose the kick track in Audio From", new Point(size.Width / 2, plot.Y + plot.Height / 2 - 6),
                "Nd.Brush.DisplayTitle", 9, centre: true);
        const int bins = 64;
        // X sits at the centre of a bin (bin 0 at 0.5/64 of the width), and the level is clamped
        // to 0–1 before mapping to height.
        Point At(int bin, double level) => new(
            plot.X + plot.Width * (bin + .5) / bins,
            plot.Bottom - plot.Height * Math.Clamp(level, 0, 1));
        // Where kick and bass overlap, filled — the region the readout's 'overlap' names.
        for (var bin = 0; bin < bins; bin++) {
            // Overlap in a bin is the lower of the two levels; bins at 0.02 or below are left
            // unfilled.
            var shared = Math.Min(Out(5 + bin), Out(5 + bins + bin));
            if (shared <= .02) continue;
            var x = plot.Width / bins;
            ctx.FillRectangle(Alpha("Nd.Brush.DisplayTitle", .18),
                new Rect(plot.X + bin * x, plot.Bottom - plot.Height * shared, x, plot.Height * shared));
        }
        var kick = new StreamGeometry();
        using (var g = kick.Open()) {
            // The kick figure starts and ends on the baseline and is closed, so it draws as a
            // filled area; the bass is an open line.
            g.BeginFigure(new Point(plot.X, plot.Bottom), true);
            for (var bin = 0; bin < bins; bin++) g.LineTo(At(bin, Out(5 + bin)), true);
            g.LineTo(new Point(plot.Right, plot.Bottom), true);
            g.EndFigure(true);
        }
        ctx.DrawGeometry(Alpha(kickBrush, .45), new Pen(Brush(kickBrush)), kick);
        var bass = new StreamGeometry();
        using (var g = bass.Open()) {
            g.BeginFigure(At(0, Out(5 + bins)), false);
            for (var bin = 1; bin < bins; bin++) g.LineTo(At(bin, Out(5 + bins + bin)), true);
            g.EndFigure(false);
        }
        ctx.DrawGeometry(null, new Pen(Brush(stroke), 1.5), bass);
        // Frequencies of 15 Hz or less count as no detected pitch and show a dash.
        static string Describe(double hz) => hz <= 15 ? "—" :
            AlsaFen.Core.Model.KickBassCheckLayout.Note(hz).Item1 + " " + hz.ToString("0.0", CultureInfo.InvariantCulture) + " Hz";
        // Header: the verdict — 0..1 overlap and the phase; the footer gives where each instrument's note sits.
        var overlap = Out(0); var phase = Out(1);
        // Overlap above 0.4 is drawn in the kick colour as a warning.
        Text(ctx, "Overlap " + (overlap * 100).ToString("0", CultureInfo.InvariantCulture) + "%",
            new Point(3, 0), overlap > .4 ? kickBrush : "Nd.Brush.DisplayTitle", 9);
        // With no overlap, phase is not reported. Otherwise, below −0.2 reads as cancelling, above
        // 0.2 as adding, and anything between as mixed.
        Text(ctx, overlap <= 0 ? "Phase —" :
            "Phase " + phase.ToString("+0.00;−0.00", CultureInfo.InvariantCulture) + " " +
            (phase < -.2 ? "cancelling" : phase > .2 ? "adding" : "mixed"),
            new Point(size.Width - 3, 0), phase < -.2 ? kickBrush : "Nd.Brush.DisplayTitle", 9, right: true);
        Text(ctx, "kick", new Point(plot.Right - 56, plot.Y + 1), kickBrush, 9);
        Text(ctx, "bass", new Point(plot.Right - 28, plot.Y + 1), stroke, 9);
        var bassHz = Out(2); var kickHz = Out(3);
        var tuning = "";
        if (kickHz > 15 && bassHz > 15) {
            var interval = KickBassCheckLayout.Interval(bassHz, kickHz);
            // An interval of −5 or 7 is labelled a fifth and 0 in tune; any other shows signed,
            // for example "bass +3 st".
            tuning = interval is -5 or 7 ? " · a fifth"
                : interval == 0 ? " · in tune" : " · bass " + interval.ToString("+0;−0", CultureInfo.InvariantCulture) + " st";
        }
        Text(ctx, $"Kick {Describe(kickHz)}   Bass {Describe(bassHz)}{tuning}",
            new Point(3, size.Height - Footer + 1), "Nd.Brush.DisplayScale", 9);
    }
}
