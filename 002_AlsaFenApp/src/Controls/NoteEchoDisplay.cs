using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>
/// The note echo's train: the played note, then one block per repeat, each shifted by the
/// pitch step and fading by the decay; block width follows the note length.
/// </summary>
public sealed class NoteEchoDisplay : LiveDisplay
{
    public NoteEchoDisplay(DeviceBoxViewModel box) : base(box, "time", "repeats", "pitch", "decay", "length", "dry") { }

    public override void Render(DrawingContext ctx)
    {
        var s = Bounds.Size;
        int repeats = Math.Clamp((int)Math.Round(V("repeats", 3)), 0, 16);
        double pitch = V("pitch", 0), decay = Math.Clamp(V("decay", .5), 0, 1), length = Math.Clamp(V("length", .5), .05, 1);
        bool dry = V("dry", 1) >= .5;
        var grid = new Pen(Alpha("Nd.Brush.DisplayLine", .8));
        for (int i = 1; i < 4; i++) { double y = Math.Round(s.Height * i / 4) + .5; ctx.DrawLine(grid, new(0, y), new(s.Width, y)); }
        // One column per note; the pitch range shown spans the whole train, at least an octave.
        double step = (s.Width - 8) / (repeats + 1);
        double span = Math.Max(12, Math.Abs(pitch) * repeats);
        double mid = s.Height / 2;
        for (int n = 0; n <= repeats; n++)
        {
            double level = Math.Pow(decay, n);
            double semis = pitch * n;
            double y = mid - semis / span * (s.Height / 2 - 8);
            var rect = new Rect(4 + n * step, y - 3, Math.Max(2, step * length - 1), 6);
            var brush = n == 0
                ? (dry ? Brush("Nd.Brush.DisplayTitle") : Alpha("Nd.Brush.DisplayScale", .4))
                : Alpha(Enabled ? "Nd.Brush.Range" : "Nd.Brush.DisplayScale", .25 + .75 * level);
            ctx.DrawRectangle(brush, null, rect, 1.5, 1.5);
        }
        Text(ctx, $"{repeats} repeats  {Fmt.Signed(pitch, "0")} st", new(3, 2), "Nd.Brush.DisplayTitle", 9);
    }
}
