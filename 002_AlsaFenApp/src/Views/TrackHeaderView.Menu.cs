using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace AlsaFen.App.Views;

public partial class TrackHeaderView
{
    /// <summary>
    /// The track menu on the close gestures that have no drag to collide with: middle-click, and
    /// on macOS Ctrl-click, open it at the header, as a right click does (from the constructor).
    /// Elsewhere Ctrl-click adds the track to the selection.
    /// </summary>
    private void WireSubscriptions()
    {
        AddHandler(PointerReleasedEvent, (_, e) =>
        {
            if ((e.InitialPressMouseButton == MouseButton.Left && e.KeyModifiers.HasFlag(KeyModifiers.Control) && OperatingSystem.IsMacOS()) ||
                e.InitialPressMouseButton == MouseButton.Middle)
            {
                if (BuildTrackMenu() is { } menu)
                {
                    menu.Open(this);
                    e.Handled = true;
                }
            }
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }
}
