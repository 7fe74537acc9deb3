using System;
using Avalonia.Input;

namespace AlsaFen.App.Controls;

/// <summary>
/// The wheel over a piano roll (or its keyboard): Ctrl/Cmd zooms time around the pointer,
/// Alt zooms the key height, Shift (or a sideways swipe) scrolls time, a plain wheel scrolls
/// the keys.
/// </summary>
public static class PianoRollInput
{
    public static void HandleWheel(PianoRollState view, PointerWheelEventArgs e, double x)
    {
        if (e.Handled) return;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
            view.ZoomAround(x, Math.Pow(1.2, e.Delta.Y));
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Alt))
            view.KeyHeight *= Math.Pow(1.15, e.Delta.Y);
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) || e.Delta.X != 0)
            view.OffsetBeats -= (e.Delta.X != 0 ? e.Delta.X : e.Delta.Y) * 60 / view.PixelsPerBeat;
        else
            view.TopPitch += e.Delta.Y * 3;
        e.Handled = true;
    }
}
