/*
 * Lists every track of the project as a check box and turns each toggle into a track.setHidden
 * command. Fill rebuilds all rows from the project. It runs at construction, after Show All, and
 * whenever the session reports a change, and the _filling flag keeps a rebuild from re-entering
 * itself or from sending commands.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

/// <summary>
/// View ▸ Track Visibility: every track with a Visible switch (<c>track.setHidden</c>) and Show All
/// (<c>track.showAll</c>); the list follows the project.
/// </summary>
public sealed class TrackVisibilityWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly StackPanel _rows = new() { Spacing = 2 };
    private bool _filling;

    private TrackVisibilityWindow(MainViewModel vm)
    {
        _vm = vm;
        Title = "Track Visibility";
        Width = 320;
        Height = 420;
        var showAll = new Button { Content = "Show All", HorizontalAlignment = HorizontalAlignment.Right };
        showAll.Click += (_, _) => { _vm.Execute("track.showAll"); Fill(); };
        var dock = new DockPanel { Margin = new Thickness(10) };
        DockPanel.SetDock(showAll, Dock.Bottom);
        dock.Children.Add(showAll);
        dock.Children.Add(new ScrollViewer { Content = _rows });
        Content = dock;
        vm.Session.Changed += OnChanged;
        Closed += (_, _) => vm.Session.Changed -= OnChanged;
        Fill();
    }

    public static TrackVisibilityWindow ShowFor(Window owner, MainViewModel vm)
    {
        var window = new TrackVisibilityWindow(vm);
        window.Show(owner);
        return window;
    }

    /// <summary>
    /// The rebuild is posted to the UI thread rather than done inside the Changed notification.
    /// </summary>
    private void OnChanged(object? sender, System.EventArgs e) => Avalonia.Threading.Dispatcher.UIThread.Post(Fill);

    private void Fill()
    {
        if (_filling) return;
        _filling = true;
        _rows.Children.Clear();
        foreach (var track in _vm.Session.Project.Tracks)
        {
            // Copied per row, so each handler sends its own track's id.
            var id = track.Id;
            // IsChecked is set before the handler is attached, so building a row sends nothing.
            var box = new CheckBox { Content = track.Name, IsChecked = !track.Hidden };
            box.IsCheckedChanged += (_, _) =>
            {
                if (_filling) return;
                // An unchecked or indeterminate box counts as hidden.
                _vm.Execute("track.setHidden", new JsonObject { ["trackId"] = id, ["hidden"] = box.IsChecked != true });
            };
            _rows.Children.Add(box);
        }
        _filling = false;
    }
}
