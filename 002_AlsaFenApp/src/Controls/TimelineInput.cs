using System;
using Avalonia.Input;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Controls;

/// <summary>
/// The wheel over a timeline: Ctrl/Cmd zooms around the pointer, Shift (or a sideways trackpad
/// swipe) scrolls in time; a plain wheel is left to the vertical scroller.
/// </summary>
public static class TimelineInput
{
    /// <summary>Scroll per wheel notch, in pixels.</summary>
    private const double ScrollPixels = 60;

    public static void HandleWheel(TimelineState? state, PointerWheelEventArgs e, double x)
    {
        if (state is null || e.Handled) return;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
        {
            state.ZoomAround(x, Math.Pow(1.2, e.Delta.Y));
            e.Handled = true;
            return;
        }
        double sideways = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? e.Delta.Y : e.Delta.X;
        if (sideways == 0) return;
        state.OffsetBeats -= sideways * ScrollPixels / state.PixelsPerBeat;
        e.Handled = true;
    }
}
