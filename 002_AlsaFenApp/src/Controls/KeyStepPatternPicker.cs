using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;

namespace AlsaFen.App.Controls;

/// <summary>
/// The whole grid in one picture: four banks by sixteen patterns, the selected one lit, the loaded ones
/// filled, and a dot on the ones changed here but not sent to the device. Clicking a pad selects that slot.
/// </summary>
public sealed class KeyStepPatternPicker : KeyStepControl
{
    private int _selected;
    /// <summary>
    /// Asked per slot 0..63 on every render; when null every pad draws empty.
    /// </summary>
    private Func<int, (bool Loaded, bool Changed, bool Edited)>? _state;

    public KeyStepPatternPicker()
    {
        Name = "KeyStep.PatternPicker";
        Cursor = new Cursor(StandardCursorType.Hand);
        Hint.SetText(this, "Banks 1–4 × patterns 1–16. Filled: read from the KeyStep or edited here; dot: changed, not sent yet.");
    }

    /// <summary>Fires with the 0–63 slot after the user picks a pad.</summary>
    public event Action<int>? Selected;

    public int Pattern
    {
        get => _selected;
        set
        {
            // Out-of-range values are clamped to 0..63, and setting it raises no Selected event.
            _selected = Math.Clamp(value, 0, 63);
            InvalidateVisual();
        }
    }

    /// <summary>Loaded, changed, edited: the picker's three reads in one call.</summary>
    public Func<int, (bool Loaded, bool Changed, bool Edited)>? State
    {
        get => _state;
        set
        {
            _state = value;
            InvalidateVisual();
        }
    }

    protected override Size MeasureOverride(Size availableSize) => new(374, 88);

    /// <summary>
    /// Slot i is pattern i % 16 + 1 of bank i / 16 + 1; slot 37 is bank 3, pattern 6 at (132, 44).
    /// The 22-pixel left margin holds the bank numbers.
    /// </summary>
    private static Rect Pad(int index) => new(22 + index % 16 * 22, index / 16 * 22, 21, 21);

    public override void Render(DrawingContext context)
    {
        for (var bank = 0; bank < 4; bank++)
            CenterText(context, (bank + 1).ToString(CultureInfo.InvariantCulture), new Rect(0, bank * 22, 18, 21), 10, Brush("Nd.Brush.DeviceText"), true);
        for (var i = 0; i < 64; i++)
        {
            var rect = Pad(i).Deflate(1);
            var (loaded, changed, edited) = _state?.Invoke(i) ?? (false, false, false);
            // The selected slot's fill hides its loaded and edited state; the changed dot is still
            // drawn.
            var fill = i == _selected ? Brush("Nd.Brush.ControlOn")
                : loaded && edited ? Alpha("Nd.Brush.DisplayAccent", .35)
                : loaded ? Brush("Nd.Brush.DisplayFill")
                : Brush("Nd.Brush.ControlBg");
            context.DrawRectangle(fill, PenOf("Nd.Brush.ControlFrame"), rect, 2, 2);
            CenterText(context, (i % 16 + 1).ToString(CultureInfo.InvariantCulture), rect, 9,
                i == _selected ? Brush("Nd.Brush.ControlOnText") : Brush("Nd.Brush.DeviceText"));
            if (changed)
                context.DrawEllipse(Brush("Nd.Brush.DisplayAccent"), null,
                    new Point(rect.Right - 4, rect.Y + 4), 2.5, 2.5);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetPosition(this);
        for (var i = 0; i < 64; i++)
            if (Pad(i).Contains(point))
            {
                // The pad is shown as selected before listeners hear of it, so a listener that
                // sets Pattern again overrides this.
                Pattern = i;
                Selected?.Invoke(i);
                e.Handled = true;
                return;
            }
    }
}
