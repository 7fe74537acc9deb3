using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;

namespace AlsaFen.App.Controls;

/// <summary>
/// Two octaves of piano keys with the scale's notes lit: the root brighter, the other scale notes softer.
/// Clicking a key makes it the root (or, in User Scale mode, reports the note to add or remove).
/// </summary>
public sealed class KeyStepScaleKeyboard : KeyStepControl
{
    /// <summary>
    /// With no Show call yet, all twelve pitch classes count as scale notes.
    /// </summary>
    private int[] _steps = [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11];
    private int? _root;
    private bool[]? _user;

    public KeyStepScaleKeyboard(string name)
    {
        Name = name;
        Cursor = new Cursor(StandardCursorType.Hand);
        Hint.SetText(this, "Scale notes from the root. Click a key to set the root (with User Scale: to add or remove the note).");
    }

    /// <summary>A scale key was clicked in the Scale mode: its pitch class from C.</summary>
    public event Action<int>? RootClicked;

    /// <summary>A key was clicked in User Scale mode: its pitch class from the current root.</summary>
    public event Action<int>? UserStepClicked;

    /// <summary>
    /// Passing a user array switches to User Scale mode for both drawing and clicks; it needs at
    /// least 12 entries, indexed by pitch class from the root.
    /// </summary>
    public void Show(int[] steps, int? root, bool[]? user = null)
    {
        _steps = steps;
        _root = root;
        _user = user;
        InvalidateVisual();
    }

    /// <summary>
    /// The width is limited to 308 but shrinks with the space given; keys scale to it.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(Math.Min(availableSize.Width, 308), 64);

    private bool InScale(int note)
    {
        // The double modulo keeps the result in 0..11 even when the note lies below the root.
        var relative = ((note - (_root ?? 0)) % 12 + 12) % 12;
        return _user is null ? _steps.Contains(relative) : _user[relative];
    }

    public override void Render(DrawingContext context)
    {
        var width = Bounds.Width / 14;                 // two octaves C..B
        var whiteSteps = new[] { 0, 2, 4, 5, 7, 9, 11 };
        var mark = Brush("Nd.Brush.DisplayAccent");
        var markSoft = Alpha("Nd.Brush.DisplayAccent", .45);

        // The fourteen white keys.
        for (var i = 0; i < 14; i++)
        {
            // Notes count from the left C: white key 8 is the D of the second octave, note 14.
            var note = i / 7 * 12 + whiteSteps[i % 7];
            var rect = new Rect(i * width, 0, width - 1, Bounds.Height);
            context.DrawRectangle(Brush("Nd.Brush.PianoWhite"), null, rect, 2, 2);
            Mark(context, note, new Rect(rect.X + 3, rect.Bottom - 16, rect.Width - 6, 12), mark, markSoft);
        }
        // Black keys between every white pair but E–F and B–C.
        for (var i = 0; i < 14; i++)
        {
            var step = whiteSteps[i % 7];
            // E and B have no black key to their right.
            if (step == 4 || step == 11) continue;
            var note = i / 7 * 12 + whiteSteps[i % 7] + 1;
            // A black key is centred on the line between white key i and i + 1, 60% of a white key
            // wide.
            var rect = new Rect((i + 1) * width - width * .3, 0, width * .6, Bounds.Height * .58);
            context.DrawRectangle(Brush("Nd.Brush.PianoBlack"), null, rect, 1, 1);
            Mark(context, note, new Rect(rect.X + 2, rect.Bottom - 12, rect.Width - 4, 9), mark, markSoft);
        }
    }

    private void Mark(DrawingContext context, int note, Rect rect, IBrush root, IBrush scale)
    {
        // The root is checked first so it stays bright even when it also counts as a scale note.
        if (_root is { } r && note % 12 == r)
            context.DrawRectangle(root, null, rect, 2, 2);
        else if (InScale(note))
            context.DrawRectangle(scale, null, rect, 2, 2);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!IsEffectivelyEnabled) return;
        var point = e.GetPosition(this);
        var width = Bounds.Width / 14;
        var whiteSteps = new[] { 0, 2, 4, 5, 7, 9, 11 };
        int? pitch = null;
        // Black keys win where they overlap, since they are drawn (and lie) on top of the whites.
        if (point.Y < Bounds.Height * .58)
            for (var i = 0; i < 14 && pitch is null; i++)
            {
                var step = whiteSteps[i % 7];
                if (step == 4 || step == 11) continue;
                if (Math.Abs(point.X - (i + 1) * width) < width * .3) pitch = whiteSteps[i % 7] + 1;
            }
        // Clicks below the black keys, or between them, fall to the white key under the point; the
        // clamp keeps a click on the right edge on the last key.
        pitch ??= whiteSteps[Math.Clamp((int)(point.X / width), 0, 13) % 7];
        // Both octaves give the same pitch class, so a click reports 0..11 in either mode.
        if (_user is not null) UserStepClicked?.Invoke(((pitch.Value - (_root ?? 0)) % 12 + 12) % 12);
        else RootClicked?.Invoke(pitch.Value % 12);
        e.Handled = true;
    }
}
