using System;
using Avalonia;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

public partial class DetailView : UserControl
{
    public const double StandardDeviceHeight = 210;

    /// <summary>
    /// Both overflows stay null until set, and the collapsed counts below then read as zero.
    /// </summary>
    private ToolRowOverflow? _clipOverflow;
    private ToolRowOverflow? _audioOverflow;
    private ToolRowOverflow? _fieldsOverflow;
    private MainViewModel? _wiredViewModel;
    private DragEventArgs? _handledBrowserDrop;
    private IDisposable? _gesture;

    private static Action<object>? _sharedAction;

    /// <summary>Menu for choosing which MIDI tracks supply ghost notes.</summary>
    static ContextMenu GhostMenu(MainViewModel vm)
    {
        var menu = new ContextMenu();
        var e = vm.Editor;
        // Each entry is checked only when it matches the editor's current ghost source, and every
        // choice turns ghosts on.
        menu.Items.Add(Choice("All MIDI Tracks", e.GhostSource == GhostSource.AllMidi,
            () => vm.Execute("view.notes.setGhosts", new System.Text.Json.Nodes.JsonObject
            {
                ["enabled"] = true, ["source"] = "all",
            })));
        menu.Items.Add(Choice("Selected Tracks", e.GhostSource == GhostSource.Selected,
            () => vm.Execute("view.notes.setGhosts", new System.Text.Json.Nodes.JsonObject
            {
                ["enabled"] = true, ["source"] = "selected",
            })));
        // The Track submenu lists only MIDI tracks, so with none in the project it is still added
        // but empty.
        var trackSub = new MenuItem { Header = "Track" };
        foreach (var track in vm.Session.Project.Tracks
                     .Where(t => t.Type == TrackType.Midi))
            trackSub.Items.Add(Choice(track.Name,
                e.GhostSource == GhostSource.Track && e.GhostTrackId == track.Id,
                () => vm.Execute("view.notes.setGhosts", new System.Text.Json.Nodes.JsonObject
                {
                    ["enabled"] = true, ["source"] = "track", ["trackId"] = track.Id,
                })));
        menu.Items.Add(trackSub);
        return menu;
    }

    /// <summary>A checkable menu entry that runs <paramref name="pick"/> when chosen.</summary>
    static MenuItem Choice(string header, bool isChecked, Action pick)
    {
        var item = new MenuItem
        {
            Header = header,
            ToggleType = MenuItemToggleType.Radio,
            IsChecked = isChecked,
        };
        item.Click += (_, _) => pick();
        return item;
    }

    /// <summary>Width available to a tool row: the panel width minus the
    /// row's own left inset and the 6px breathing room on the right.</summary>
    private double RowWidth(Control row)
    {
        // TranslatePoint gives no point when the row shares no visual tree with this panel, and
        // the row then gets zero width rather than a guess.
        if (row.TranslatePoint(default, this) is not { } inset)
            return 0;
        // For example, a 500px wide panel with a row inset 40px leaves 500 - 40 - 6 = 454px for
        // the row's buttons.
        return Bounds.Width - inset.X - 6;
    }

    /// <summary>How many audio tool entries currently sit in the overflow.</summary>
    public int AudioToolsCollapsed => _audioOverflow?.Collapsed ?? 0;

    /// <summary>How many ClipTools entries currently sit in the overflow.</summary>
    public int ClipToolsCollapsed => _clipOverflow?.Collapsed ?? 0;

    public double DevicesNaturalHeight => _devicesHeight;

    public event EventHandler? DevicesNaturalHeightChanged;
}
