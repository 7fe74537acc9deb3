using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace AlsaFen.App.Views;

/// <summary>Small looks shared by the Auto Mix window's sliders.</summary>
internal static class AutoMixGlyphs
{
    /// <summary>A tick every decibel under the slider, half-decibel steps by key.</summary>
    public static void GiveTicks(Slider slider)
    {
        slider.TickFrequency = 1;
        slider.TickPlacement = TickPlacement.BottomRight;
        slider.SmallChange = 0.5;
        slider.LargeChange = 1;
    }
}
