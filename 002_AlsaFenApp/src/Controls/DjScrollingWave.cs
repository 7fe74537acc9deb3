/*
 * Draws a zoomed window of 2 × Span beats around the current position, so the playhead stays fixed
 * at mid-width while the waveform scrolls past it. It paints the loop band, beat and bar lines,
 * the visible waveform slice with the played part dimmed, cues and tempo markers, then the centre
 * playhead. With no clip loaded it shows a prompt naming the deck instead.
 */
using Avalonia;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// Zoomed-in, scrolling waveform ribbon: fixed playhead with `Span` beats of waveform behind it.
public sealed class DjScrollingWave : DjDeckDisplay
{
    public double Span { get; set; } = 8;

    /// <summary>
    /// Beat at the left edge; the window runs from here to Left + 2 × Span, which puts Position at
    /// the centre.
    /// </summary>
    private double Left => Position - Span;

    /// <summary>
    /// With Span 8 and Position 20, beat 12 maps to x = 0, beat 20 to mid-width and beat 28 to the
    /// right edge.
    /// </summary>
    private double XOf(double beat) => (beat - Left) / (2 * Span) * Bounds.Width;

    protected override double XAt(double beat) => XOf(beat);
    /// <summary>
    /// Inverse of XOf, with Math.Max guarding against a zero width.
    /// </summary>
    protected override double BeatAt(double x) => Left + x / Math.Max(1, Bounds.Width) * 2 * Span;

    public override void Render(DrawingContext ctx)
    {
        var b = Bounds.Size;
        ctx.FillRectangle(Res("Nd.Brush.Display", "#181818"), new Rect(b));
        var accent = DjTheme.Accent(this, Deck);
        var line = Res("Nd.Brush.DisplayLine", "#2A2A2A");
        if (Model?.Clip is { } clip && Length > 0)
        {
            if (Model.Loop && Model.LoopLength > 0)
                ctx.FillRectangle(DjTheme.Alpha(accent, 0.12),
                    new Rect(XOf(Model.LoopStart), 0,
                        Math.Max(1, XOf(Model.LoopStart + Model.LoopLength) - XOf(Model.LoopStart)), b.Height));

            var grid = Model.Grid;
            // Starts at the first whole grid beat at or after the visible left edge, clamped to 0;
            // subtracting 1e-9 keeps a value a hair above a whole number from rounding up past it.
            // The loop stops past the window's right edge or past Length.
            for (var beat = Math.Ceiling(grid.Music(Math.Max(0, Left)) - 1e-9); ; beat += 1)
            {
                var clipPos = grid.Clip(beat);
                if (clipPos > Left + 2 * Span || clipPos > Length) break;
                // Beats before the clip start are skipped while the scan continues.
                if (clipPos < 0) continue;
                var x = Math.Round(XOf(clipPos)) + 0.5;
                // Every fourth beat is a bar line drawn full height; the others cover only the
                // bottom 20 %.
                var bar = Math.Abs(Math.IEEERemainder(beat, 4)) < 1e-6;
                ctx.DrawLine(new Pen(bar ? Res("Nd.Brush.DisplayScale", "#5A5A5A") : line), new Point(x, bar ? 0 : b.Height * 0.8), new Point(x, b.Height));
            }

            if (Waveform is { } wf)
            {
                // Clamps the waveform slice to the clip, so near its start or end part of the
                // window stays blank.
                var from = Math.Max(0, Left);
                var to = Math.Min(Length, Left + 2 * Span);
                if (to > from)
                {
                    var x1 = XOf(from);
                    var x2 = XOf(to);
                    var s1 = SourceSeconds(from);
                    var s2 = SourceSeconds(to);
                    WaveformRenderer.Draw(ctx, wf, new Rect(x1, 2, Math.Max(1, x2 - x1), b.Height - 4),
                        Math.Min(s1, s2), Math.Abs(s2 - s1) / Math.Max(1, x2 - x1), clip.Reverse, 1f,
                        DjTheme.Alpha(accent, 0.45), new SolidColorBrush(accent));

                    var px = XOf(Position);
                    // Dimming covers only the played part inside the drawn slice.
                    if (px > x1) ctx.FillRectangle(DjTheme.Alpha(Colors.Black, 0.5), new Rect(x1, 0, px - x1, b.Height));
                }
            }
            DrawCues(ctx, XOf, b.Height);
            DrawTempoMarkers(ctx, XOf, b.Height);
        }

        // The playhead is always at the horizontal centre and is drawn even when no clip is
        // loaded.
        var cx = Math.Round(b.Width / 2) + 0.5;
        ctx.DrawLine(new Pen(Res("Nd.Brush.Playhead", "#F0F0F0"), 1.5), new Point(cx, 0), new Point(cx, b.Height));
        if (Model?.Clip is null)
            DjTheme.Text(ctx, this, Deck == 0 ? "Deck A — load a Session audio clip" : "Deck B — load a Session audio clip",
                new Point(b.Width / 2, b.Height / 2 - 6), Res("Nd.Brush.DisplayScale", "#6E6E6E"), 10);
    }
}
