/*
 * Draws the whole clip across the control width: loop band, waveform, dimmed played region, sparse
 * bar ticks, cues, tempo markers and the playhead. XAt and BeatAt give the base class the same
 * linear scale from beat 0 at the left edge to Length at the right edge.
 */
using Avalonia;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;

namespace AlsaFen.App.Controls;

/// Whole-track overview ribbon with the playhead; click/drag to scrub.
public sealed class DjOverview : DjDeckDisplay
{
    /// <summary>
    /// A Length of zero or less puts every beat at x = 0 instead of dividing by zero.
    /// </summary>
    private double XOf(double beat) => Length <= 0 ? 0 : beat / Length * Bounds.Width;

    protected override double XAt(double beat) => XOf(beat);
    /// <summary>
    /// With a 400-wide control and Length 200, x = 100 maps to beat 50.
    /// </summary>
    protected override double BeatAt(double x) => x / Math.Max(1, Bounds.Width) * Length;

    public override void Render(DrawingContext ctx)
    {
        var b = Bounds.Size;
        ctx.FillRectangle(Res("Nd.Brush.Display", "#181818"), new Rect(b));
        var accent = DjTheme.Accent(this, Deck);
        if (Model?.Clip is { } clip && Length > 0)
        {
            if (Model.Loop && Model.LoopLength > 0)
                ctx.FillRectangle(DjTheme.Alpha(accent, 0.18),
                    new Rect(XOf(Model.LoopStart), 0, Math.Max(1, XOf(Model.LoopStart + Model.LoopLength) - XOf(Model.LoopStart)), b.Height));
            if (Waveform is { } wf)
                WaveformRenderer.Draw(ctx, wf, new Rect(0, 12, b.Width, b.Height - 13),
                    Math.Min(SourceSeconds(0), SourceSeconds(clip.Length)), Math.Abs(SourceSeconds(clip.Length) - SourceSeconds(0)) / Math.Max(1, b.Width),
                    clip.Reverse, 1f, DjTheme.Alpha(accent, 0.45), new SolidColorBrush(accent));
            var px = XOf(Position);
            // Darkens the already played part left of the playhead, leaving the top 12 pixels
            // clear.
            ctx.FillRectangle(DjTheme.Alpha(Colors.Black, 0.5), new Rect(0, 12, Math.Max(0, px), b.Height - 12));

            // faint bar grid
            var grid = Model.Grid;
            // Steps 16 grid units at a time, each mapped through grid.Clip, until the mapped
            // position passes Length.
            for (double bb = 0; grid.Clip(bb) <= Length; bb += 16)
                ctx.DrawLine(new Pen(Res("Nd.Brush.DisplayLine", "#2A2A2A")), new Point(Math.Round(XOf(grid.Clip(bb))) + 0.5, b.Height - 4),
                    new Point(Math.Round(XOf(grid.Clip(bb))) + 0.5, b.Height));

            DrawCues(ctx, XOf, b.Height);
            DrawTempoMarkers(ctx, XOf, b.Height);
            ctx.DrawLine(new Pen(Res("Nd.Brush.Playhead", "#F0F0F0"), 1.5), new Point(px, 0), new Point(px, b.Height));
        }
    }
}
