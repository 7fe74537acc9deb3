using Avalonia.Controls;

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
}
