/*
 * Lists every CV route from the session, with outputs first and then inputs, one row each. A row
 * holds the jack label, a live voltage text and one button per device using that jack. Rebuild
 * recreates all rows and the route-to-text list whenever the session reports a change.
 * UpdateVolts, driven by a 100 ms timer, rewrites only the voltage texts from the engine's current
 * values. The change subscription and the timer are active only between Opened and Closed.
 * Clicking a device selects its track, or the master strip, and turns on the device view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Engine;

namespace AlsaFen.App.Views;

/// <summary>The CV control map: a live list of which devices write each audio‑interface
/// OUTPUT and which devices read each INPUT, and what each one currently sits at. Values are
/// the engine’s voltages, read every 100 ms while the window is open; clicking a device
/// selects its track, or the master strip, and shows the devices.</summary>
public sealed class CvRoutesWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly StackPanel _rows = new() { Spacing = 3, Name = "CvRouteRows" };
    /// <summary>
    /// Pairs each displayed route with its voltage text. The list is cleared and refilled together
    /// with the rows, so UpdateVolts only touches controls that are on screen.
    /// </summary>
    private readonly List<(CvRoute Route, TextBlock Volt)> _volts = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// The handler is kept in a field so that Closed can remove the same delegate instance that
    /// Opened added.
    /// </summary>
    private readonly EventHandler _changed;

    private CvRoutesWindow(MainViewModel vm)
    {
        _vm = vm;
        Title = "CV Routes";
        Width = 620;
        Height = 520;
        MinWidth = 460;
        MinHeight = 240;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        // Post queues Rebuild on the UI thread, whatever thread raises Changed.
        _changed = (_, _) => Dispatcher.UIThread.Post(Rebuild);
        _timer.Tick += (_, _) => UpdateVolts();
        // Unsubscribing on Closed keeps the session's event from holding a reference to the closed
        // window and rebuilding it.
        Opened += (_, _) =>
        {
            vm.Session.Changed += _changed;
            _timer.Start();
        };
        Closed += (_, _) =>
        {
            vm.Session.Changed -= _changed;
            _timer.Stop();
        };

        var intro = new TextBlock
        {
            Text = "Which device writes each output of the audio interface and reads each input. "
                + "Voltages are live; click a device to show it.",
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap,
            Classes = { "sectionTitle" },
            Margin = new Thickness(0, 0, 0, 6),
        };
        var grid = new DockPanel { Margin = new Thickness(12) };
        grid.Children.Add(new Border { Child = intro, [DockPanel.DockProperty] = Dock.Top });
        grid.Children.Add(new ScrollViewer { Content = _rows });
        Content = grid;
        // The first build happens here, so the rows exist before the window opens and before the
        // first tick.
        Rebuild();
    }

    /// <summary>`owner` is the main window.</summary>
    public static CvRoutesWindow ShowFor(Window owner, MainViewModel vm)
    {
        var win = new CvRoutesWindow(vm);
        win.Show(owner);
        return win;
    }

    private void Rebuild()
    {
        _rows.Children.Clear();
        _volts.Clear();
        var routes = _vm.Session.CvRoutes();
        // Outputs come first. The Margin below gives only the Inputs heading a top gap to separate
        // the two groups.
        bool[] groups = [false, true];
        foreach (var input in groups)
        {
            _rows.Children.Add(new TextBlock
            {
                Text = input ? "Inputs" : "Outputs",
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, input ? 10 : 0, 0, 2),
            });
            // An empty group still gets its heading plus a placeholder line.
            var inGroup = routes.Where(r => r.Input == input).ToList();
            if (inGroup.Count == 0)
                _rows.Children.Add(new TextBlock
                {
                    Text = input ? "No device reads an input." : "No device writes an output.",
                    FontSize = 10,
                    Classes = { "sectionTitle" },
                });
            foreach (var route in inGroup) _rows.Children.Add(Row(route));
        }
        // Fills the voltages at once, so new rows don't show dashes until the next tick.
        UpdateVolts();
    }

    private Control Row(CvRoute route)
    {
        // Channel is treated as 1-based here and in UpdateVolts. Channel 3 becomes index 2.
        var jack = _vm.IoLabel(route.Input, route.Channel - 1, 1);
        var name = new TextBlock
        {
            Text = jack,
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Top,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var volt = new TextBlock
        {
            Text = "—",
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Right,
            Classes = { "sectionTitle" },
        };
        _volts.Add((route, volt));

        var uses = new StackPanel { Spacing = 1 };
        foreach (var use in route.Uses)
        {
            var reveal = new Button
            {
                Content = $"{use.Track} · {use.Device} · {use.Role}",
                FontSize = 10,
                Padding = new Thickness(4, 0),
                Classes = { "liveTab" },
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            reveal.Click += (_, _) => Reveal(use);
            uses.Children.Add(reveal);
        }
        // Shared takes precedence over OverMix, so at most one warning line appears per row.
        var note = route.Shared ? $"Shared: {route.Uses.Count} devices add up on this output"
            : route.OverMix ? "Also carries the master mix"
            : null;
        if (note != null)
            uses.Children.Add(new TextBlock { Text = note, FontSize = 10, Classes = { "error" }, Name = "CvRouteWarning" });

        // Columns: 150 px for the jack label, 70 px for the voltage, and the rest for the device
        // buttons.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("150,70,*"), ColumnSpacing = 8 };
        Grid.SetColumn(name, 0);
        Grid.SetColumn(volt, 1);
        Grid.SetColumn(uses, 2);
        grid.Children.Add(name);
        grid.Children.Add(volt);
        grid.Children.Add(uses);
        return new Border { Child = grid, Padding = new Thickness(6, 4), CornerRadius = new CornerRadius(3), Classes = { "liveSection" } };
    }

    private void UpdateVolts()
    {
        // Both arrays start empty. If the engine call throws, every row falls to the dash branch
        // below.
        float[] writes = [], reads = [];
        try { (writes, reads) = _vm.Session.Engine.GetCvVolts(); }
        catch (EngineException) { } // not running yet: the dashes stay until it is
        foreach (var (route, volt) in _volts)
        {
            var cache = route.Input ? reads : writes;
            // A missing index shows a dash. The format signs the value explicitly, so 1.25 gives
            // "+1.25 V", -0.5 gives "−0.50 V" and zero gives "0.00 V".
            volt.Text = route.Channel - 1 < cache.Length
                ? cache[route.Channel - 1].ToString("+0.00;−0.00;0.00", System.Globalization.CultureInfo.InvariantCulture) + " V"
                : "—";
        }
    }

    private void Reveal(CvRouteUse use)
    {
        // TrackId 0 means the master strip. If no track matches, nothing is selected, but the
        // device view still opens.
        if (use.TrackId == 0) _vm.Master.Select();
        else _vm.Tracks.FirstOrDefault(t => t.Id == use.TrackId)?.Select();
        _vm.ShowDevices = true;
    }
}
