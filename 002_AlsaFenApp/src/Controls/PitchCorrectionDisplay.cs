using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// <summary>
/// Pitch correction at work: an octave of keys with the notes of the chosen scale lit, the
/// sung note, the note it is pulled to and where the output sits now, and whether a correction
/// is being applied (the live outputs of <see cref="PitchCorrectionLayout"/>).
/// </summary>
public sealed class PitchCorrectionDisplay : LiveDisplay
{
    public PitchCorrectionDisplay(DeviceBoxViewModel box) : base(box, "key", "root", "scale", "speed", "amount")
    { FollowsFrames = true; }

    private double Live(int index) =>
        Box.LiveOutputs.Count > index && double.IsFinite(Box.LiveOutputs[index]) ? Box.LiveOutputs[index] : double.NaN;

    // Chromatic lights every key; Custom rotates the chosen scale's mask to its root. The project
    // key is applied by the engine, so it is drawn chromatic here.
    private ushort Mask()
    {
        int key = (int)Math.Round(V("key", 0));
        if (key != PitchCorrectionLayout.CustomKey) return PitchCorrectionLayout.ScaleMasks[^1];
        int scale = Math.Clamp((int)Math.Round(V("scale", 0)), 0, PitchCorrectionLayout.ScaleMasks.Length - 1);
        int root = ((int)Math.Round(V("root", 0)) % 12 + 12) % 12;
        int mask = PitchCorrectionLayout.ScaleMasks[scale];
        return (ushort)(((mask << root) | (mask >> (12 - root))) & 0xFFF);
    }

    public override void Render(DrawingContext ctx)
    {
        var s = Bounds.Size;
        double top = 14, keyWidth = s.Width / 12, keyHeight = s.Height - top - 16;
        ushort mask = Mask();
        for (int pc = 0; pc < 12; pc++)
        {
            bool inScale = (mask >> pc & 1) == 1;
            bool black = pc is 1 or 3 or 6 or 8 or 10;
            var rect = new Rect(pc * keyWidth + 1, top, keyWidth - 2, keyHeight);
            ctx.DrawRectangle(inScale ? Alpha("Nd.Brush.Range", black ? .35 : .55) : Alpha("Nd.Brush.DisplayScale", black ? .1 : .2), null, rect, 1.5, 1.5);
            Text(ctx, PitchCorrectionLayout.NoteNames[pc], new(rect.Center.X, s.Height - 12), "Nd.Brush.DisplayScale", 8, center: true);
        }
        // A note's x: its pitch class plus the cents within the key.
        double X(double note) => ((note % 12 + 12) % 12 + .5) * keyWidth;
        double input = Live(PitchCorrectionLayout.InputNote), target = Live(PitchCorrectionLayout.TargetNote), output = Live(PitchCorrectionLayout.OutputNote);
        if (double.IsFinite(target))
            ctx.DrawRectangle(null, new Pen(Brush("Nd.Brush.DisplayAccent"), 1.5), new Rect(X(Math.Round(target)) - keyWidth / 2 + 1, top, keyWidth - 2, keyHeight), 1.5, 1.5);
        if (double.IsFinite(input))
            ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayTitle", .6), 1, new DashStyle([2, 2], 0)), new(X(input), top), new(X(input), top + keyHeight));
        if (double.IsFinite(output))
            ctx.DrawLine(new Pen(Brush(Enabled ? "Nd.Brush.DisplayTitle" : "Nd.Brush.DisplayScale"), 2), new(X(output), top), new(X(output), top + keyHeight));
        bool correcting = Live(PitchCorrectionLayout.Correction) >= .5;
        string note = double.IsFinite(input) ? PitchCorrectionLayout.NoteName((int)Math.Round(input)) : "–";
        Text(ctx, $"{note}{(correcting ? "  correcting" : "")}", new(3, 1), "Nd.Brush.DisplayTitle", 9);
    }
}
