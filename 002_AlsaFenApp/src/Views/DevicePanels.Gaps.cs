using Avalonia.Controls;
using AlsaFen.App.Controls;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

public static partial class DevicePanels
{
    /// <summary>Lights tab <paramref name="index"/> of a tab row and darkens the others.</summary>
    private static void HighlightTab(Control tabs, int index)
    {
        // The tab rows are panels of buttons (PanelBuilder.Tabs); anything else has no tabs to light.
        if (tabs is not Panel row) return;
        for (var i = 0; i < row.Children.Count; i++) row.Children[i].Classes.Set("on", i == index);
    }

    /// <summary>
    /// A looper button is lit in its state, and blinks while the looper waits to enter it (on
    /// the next boundary).
    /// </summary>
    private static bool Lit(LooperState state, LooperDisplay.Frame frame) =>
        frame.State == state || (frame.Waiting == state && frame.Blink);
}
