/*
 * Shows a mix's third-octave spectrum against a reference's on a log frequency axis from 20 Hz to
 * 20 kHz, over tinted columns per tone region that carry each region's dB offset. Show levels the
 * two spectra for display and stores the offsets and the reference spread. If the mix spectrum or
 * the reference is missing, it clears everything and Render shows a prompt instead. Render draws
 * the region tints, the reference spread bands, both curves, the frequency ticks and a legend at
 * the top right.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AlsaFen.App.Themes;
using AlsaFen.Core.AutoMix;

namespace AlsaFen.App.Controls;

/// <summary>
/// The mix and the reference as third-octave curves on one axis, levelled for
/// display, over tinted bands per tone region labelled with each region's offset.
/// </summary>
public sealed class AutoMixSpectrumView : Avalonia.Controls.Control
{
    private double[]? _mix;
    private double[]? _reference;
    private double[]? _offsets;
    private double[]? _spread;
    private bool _mastered;

    public bool HasData => _mix != null && _reference != null;

    internal IReadOnlyList<double> Offsets => _offsets!;
    private string _referenceName = "";

    public AutoMixSpectrumView() { Height = 200; ClipToBounds = true; }

    public void Show(AutoMixListening? listening)
    {
        if (listening?.MixSpectrumDb is { } mix && listening.Reference is { } reference)
        {
            // A mastered spectrum, when present, stands in for the raw mix in both levelling and
            // offsets. _mastered records this so the legend can say so.
            var mastered = listening.MasteredSpectrumDb ?? mix;
            (_mix, _reference) = AutoMixTone.Levelled(mastered, reference.SpectrumDb);
            _offsets = AutoMixTone.Offsets(mastered, reference.SpectrumDb);
            _spread = reference.ToneSpread;
            _referenceName = reference.Name;
            _mastered = listening.MasteredSpectrumDb is not null;
        }
        else
        {
            // Clearing the arrays sends Render to the prompt. _referenceName and _mastered keep
            // stale values but are only read when data is present.
            _mix = _reference = _offsets = _spread = null;
        }

        InvalidateVisual();
    }

    /// <summary>
    /// The frequency is clamped to 20 Hz–20 kHz, and each decade takes a third of the width. So 20
    /// Hz maps to 0, 200 Hz to a third, 2 kHz to two thirds and 20 kHz to the full width.
    /// </summary>
    private double X(double hz) => Math.Log(Math.Clamp(hz, LowHz, HighHz) / LowHz)
        / Math.Log(HighHz / LowHz) * Bounds.Width;

    private const double LowHz = 20;
    private const double HighHz = 20_000;

    public override void Render(DrawingContext ctx)
    {
        ctx.FillRectangle(Brush("Nd.Brush.Display"), new Rect(Bounds.Size), 0);
        var dim = Brush("Nd.Brush.TextDim");
        if (_mix == null || _reference == null)
        {
            Text(ctx, "Load a reference track into a Loudness Meter and analyze: the mix's spectrum against the reference's.",
                new Point(8, 8), dim);
            return;
        }

        var centers = Core.External.ThirdOctaveAnalyzer.Centers;
        // A band counts as empty only when both curves are at or below -85 dB. Only non-empty
        // bands set the top of the scale.
        var drawn = Enumerable.Range(0, _mix.Length).Where(i => _mix[i] > -85 || _reference[i] > -85).ToList();
        // The top is the loudest drawn band plus 3 dB, or 0 when nothing is drawn.
        var top = drawn.Count == 0 ? 0 : drawn.Max(i => Math.Max(_mix[i], _reference[i])) + 3;
        const double range = 54; // 54 dB down from the loudest band
        var bottom = top - range;

        // dB maps linearly onto the height inside 16-px margins, with values outside the 54 dB
        // window clamped. For example, top -10 gives bottom -64, so -37 dB lands midway.
        double Y(double db) => 16 + ((1 - Math.Clamp((db - bottom) / (top - bottom), 0, 1)) * (Bounds.Height - 32));

        // One tinted band per tone region, stronger where the offset exceeds the
        // reference's spread by 2 dB or more.
        var accent = Brush("Nd.Brush.Accent") as ISolidColorBrush;
        var accentCol = accent?.Color ?? Colors.SteelBlue;
        for (var r = 0; r < AutoMixTone.Regions.Length; r++)
        {
            var region = AutoMixTone.Regions[r];
            var left = X(region.Lo);
            var right = X(region.Hi);
            // A region with no offset gets NaN, which leaves it unflagged and labelled by name
            // only.
            var off = _offsets != null && r < _offsets.Length ? _offsets[r] : double.NaN;
            // A missing spread counts as 0. For example, an offset of -4.5 with spread 2 gives 2.5
            // ≥ 2, which is flagged.
            var flagged = double.IsFinite(off) && Math.Abs(off) - (_spread != null && r < _spread.Length ? _spread[r] : 0) >= 2;
            ctx.FillRectangle(
                new SolidColorBrush(accentCol, flagged ? .18 : .07),
                new Rect(left, 0, right - left, Bounds.Height));
            var label = double.IsFinite(off)
                ? $"{region.Name} {off.ToString("+0.0;−0.0;0.0", CultureInfo.InvariantCulture)} dB"
                : region.Name;
            Text(ctx, label, new Point(left + 2, Bounds.Height - 14), flagged ? Brush("Nd.Brush.Text") : dim);
        }

        // Each band's own reference spread: the tolerance the match allows there.
        if (_spread is { } spread)
            for (var i = 0; i < AutoMixTone.Regions.Length && i < spread.Length; i++)
            {
                var region = AutoMixTone.Regions[i];
                // These are the reference bands whose centre falls inside the region and that lie
                // above the -85 dB floor.
                var band = Enumerable.Range(0, _reference.Length)
                    .Where(j => centers[j] >= region.Lo && centers[j] <= region.Hi && _reference[j] > -85).ToList();
                if (band.Count == 0 || spread[i] <= 0)
                    continue;
                Point Upper(int j) => new(X(centers[j]), Y(_reference[j] + spread[i]));
                Point Lower(int j) => new(X(centers[j]), Y(_reference[j] - spread[i]));
                var geo = new StreamGeometry();
                using (var c = geo.Open())
                {
                    // The polygon runs along the upper edge left to right, then the lower edge
                    // right to left, so the closed figure outlines reference ± spread.
                    var pts = band.Select(Upper).Concat(band.AsEnumerable().Reverse().Select(Lower)).ToList();
                    c.BeginFigure(pts[0], true);
                    foreach (var pt in pts.Skip(1))
                        c.LineTo(pt, true);
                    c.EndFigure(true);
                }

                ctx.DrawGeometry(new SolidColorBrush(Colors.White, .12), null, geo);
            }

        // The reference is drawn first so the mix curve sits on top of it.
        Curve(ctx, _reference, centers, Y, new Pen(dim, 1.5));
        Curve(ctx, _mix, centers, Y, new Pen(new SolidColorBrush(accentCol), 2));
        foreach (var hz in new double[] { 100, 1000, 10000 })
            Text(ctx, hz >= 1000 ? $"{hz / 1000:0}k" : $"{hz:0}", new Point(X(hz) + 2, 2), dim);
        var mixTag = "— mix" + (_mastered ? " (through a limiter to the reference's loudness)" : "");
        // The mix tag is measured after translation, as Text will draw it, so the two tags line up
        // right-aligned with a gap between them.
        var mixWidth = new FormattedText(Infrastructure.Localization.T(mixTag), CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, Typography.Regular, 9, dim).Width;
        var refTag = "— " + _referenceName;
        var refWidth = new FormattedText(refTag, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typography.Regular, 9, dim).Width;
        Text(ctx, mixTag, new Point(Bounds.Width - mixWidth - refWidth - 18, 2), new SolidColorBrush(accentCol));
        Text(ctx, refTag, new Point(Bounds.Width - refWidth - 6, 2), dim);
    }

    private void Curve(DrawingContext ctx, double[] db, double[] centers, Func<double, double> y, Pen pen)
    {
        // last resets at every band at or below -85 dB, so silent bands leave gaps instead of
        // lines dropping to the floor.
        Point? last = null;
        for (var i = 0; i < db.Length && i < centers.Length; i++)
        {
            if (db[i] <= -85)
            {
                last = null;
                continue;
            }

            var p = new Point(X(centers[i]), y(db[i]));
            if (last is { } q)
                ctx.DrawLine(pen, q, p);
            last = p;
        }
    }

    private IBrush Brush(string key) => this.TryFindResource(key, ActualThemeVariant, out var o) && o is IBrush b ? b : Brushes.Gray;

    /// <summary>
    /// Every label passes through Localization.T and is drawn at 9 px.
    /// </summary>
    private static void Text(DrawingContext ctx, string text, Point at, IBrush brush)
        => ctx.DrawText(new FormattedText(
            Infrastructure.Localization.T(text), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typography.Regular, 9, brush), at);
}
