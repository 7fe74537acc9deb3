using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Persistence;

namespace AlsaFen.App.Views;

/// <summary>
/// The optional second window. A user can show any main-window zone in it, and the
/// target monitor is the user's choice. It talks to the session through its host:
/// keys it does not handle itself go over there, so the whole session UI keeps one
/// source. What it shows is remembered with the layout.
/// </summary>
public sealed class SecondWindow : Window
{
    private readonly MainWindow _host;
    private readonly Avalonia.Controls.ContentControl _content = new();
    private readonly Dictionary<string, Button> _tabs = new();
    private readonly DispatcherTimer _timer = new()
    { Interval = TimeSpan.FromMilliseconds(33) };
    private readonly Button _fullScreen;
    private SessionView? _session;
    private MainViewModel? _vm;
    private WindowState _beforeFullScreen = WindowState.Maximized;
    private string _view;

    /// <summary>The main window this one belongs to.</summary>
    public MainWindow Host => _host;
    /// <summary>Which main-window zone is currently shown here.</summary>
    public string View => _view;
    /// <summary>The session being shown.</summary>
    public MainViewModel? ViewModel => _vm;
    /// <summary>The zone being shown here, so key handling can tell which window focus is in.</summary>
    internal Control? ViewControl => _content.Content as Control;

    public SecondWindow(MainWindow host, MainViewModel vm, string view)
    {
        _host = host;
        _view = SecondWindowPreferences.NormalizeView(view);
        Width = 1200;
        Height = 760;
        MinWidth = 480;
        MinHeight = 320;
        this[!BackgroundProperty] = new DynamicResourceExtension("Nd.Brush.Background");
        Icon = host.Icon;

        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(8, 6) };
        foreach (var (target, text, hint) in new (string, string, string)[]
        {
            ("session", "Session", "The clip launcher (the main window keeps the Arrangement)."),
            ("arrangement", "Arrangement", "The Arrangement moves here; the main window shows the Session."),
            ("arrangementMixer", "Arrangement + Mixer", "The Arrangement with the mixer below it; the main window shows the Session."),
            ("mixer", "Mixer", "Every channel strip at full window height."),
            ("detail", "Clip / Devices", "The clip editor and devices; the main window hides its bottom panel."),
        })
        {
            var button = new Button { Content = text, Classes = { "liveTab" }, Height = 22, Padding = new Thickness(10, 0), Name = $"SecondView_{target}" };
            Hint.SetText(button, hint);
            string captured = target;
            button.Click += (_, _) => ShowView(captured);
            _tabs[target] = button;
            tabs.Children.Add(button);
        }
        _fullScreen = new Button
        {
            Content = Icons.Make(IconKind.FullScreen, 10),
            Classes = { "tb" },
            Width = 24,
            Height = 22,
            Padding = new Thickness(0),
            Name = "SecondFullScreen",
        };
        Hint.SetText(_fullScreen, "Full screen on this monitor (F11 while this window is in front).");
        _fullScreen.Click += (_, _) => ToggleFullScreen();

        var close = new Button
        {
            Content = Icons.Make(IconKind.Close, 9),
            Classes = { "tb" },
            Width = 24,
            Height = 22,
            Padding = new Thickness(0),
            Name = "SecondClose",
        };
        Hint.SetText(close, "Close the second window (Cmd/Ctrl+Shift+W).");
        close.Click += (_, _) => Close();
        var chrome = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(8, 6),
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { _fullScreen, close },
        };
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { tabs, chrome },
        };
        Grid.SetColumn(chrome, 1);
        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(new Border { Classes = { "zone" }, Margin = new Thickness(4, 0, 4, 4), Child = _content });

        // The same interface zoom the main window uses, so a track shown here is the
        // same size as in the main window.
        double interfaceScale = vm.InterfaceScalePercent / 100.0;
        Content = new Avalonia.Controls.LayoutTransformControl
        {
            LayoutTransform = new ScaleTransform(interfaceScale, interfaceScale),
            Child = root,
        };

        // About 30 refreshes per second, started on open and stopped on close so a closed window
        // does no work.
        _timer.Tick += (_, _) => _session?.RefreshPlayback();
        // Tunnel routing sees keys before the focused control does, so shortcuts are routed before
        // a child can consume them.
        AddHandler(InputElement.KeyDownEvent, OnKey, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        Opened += (_, _) => _timer.Start();
        Closed += (_, _) => { _timer.Stop(); ReleaseArrangement(); };

        Attach(vm);
    }

    /// <summary>The arrangement the Arrangement tabs have moved here, to give back to
    /// the main window's dock when this one closes or shows something else.</summary>
    private MainWindow? _arrangementOwner;
    private Border? _arrangementSlot;

    /// <summary>
    /// Binds this window to a (possibly new) session.
    /// </summary>
    public void Attach(MainViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        Title = $"{vm.Title} — Second Window";
        Build();
    }

    /// <summary>
    /// Shows one main-window zone, persists the choice in the settings, and lets the
    /// main window adjust its own layout to it.
    /// </summary>
    public void ShowView(string view)
    {
        _view = SecondWindowPreferences.NormalizeView(view);
        if (_vm is { } vm)
        {
            // The choice is saved at once, so it survives even if the app ends without closing
            // this window.
            vm.Settings.SecondWindow.View = _view;
            vm.SaveSettings();
        }
        Build();
        // The main window re-lays itself out after this window's content is rebuilt, since its own
        // zones depend on which one shows here.
        _host.ApplySecondWindowLayout();
    }

    private void Build()
    {
        foreach (var (target, button) in _tabs)
            button.Classes.Set("on", target == _view);

        // The old content and the session reference are cleared before the arrangement is
        // released, so the playback timer stops refreshing a view that is being torn down.
        _session = null;
        _content.Content = null;
        // Any arrangement held here is returned first, so switching between the two Arrangement
        // tabs detaches it again from the main window instead of from this window's old slot.
        ReleaseArrangement();
        _content.Content = _view switch
        {
            "arrangement" => ArrangementSlot(),
            "arrangementMixer" => ArrangementWithMixer(),
            "mixer" => Mixer(),
            "detail" => new DetailView { Name = "SecondDetail" },
            _ => _session = new SessionView { Name = "SecondSession" },
        };
    }

    /// <summary>Moves the main window's arrangement here.</summary>
    private Border ArrangementSlot()
    {
        // The owner is recorded at the moment of detaching, so the arrangement goes back to the
        // view it came from even if the main window's active view changes later.
        _arrangementOwner = _host.ActiveView;
        _arrangementSlot = new Border
        {
            Name = "SecondArrangement",
            Child = _arrangementOwner.DetachArrangement(),
        };
        return _arrangementSlot;
    }

    /// <summary>The Arrangement + Mixer tab: the arrangement over the mixer, the boundary
    /// draggable and both floored so neither gets squeezed away.</summary>
    private Control ArrangementWithMixer()
    {
        // The mixer row starts at 420 and is floored at 300, the arrangement floored at 160, so
        // dragging the 4-unit splitter cannot collapse either pane.
        var grid = new Grid { RowDefinitions = new RowDefinitions("*,4,420") };
        grid.RowDefinitions[2].MinHeight = 300;
        grid.RowDefinitions[0].MinHeight = 160;
        var arrangement = ArrangementSlot();
        var splitter = new GridSplitter { ResizeDirection = GridResizeDirection.Rows, Background = Brushes.Transparent };
        var mixerZone = new Border { Classes = { "zone" }, Child = Mixer() };
        Grid.SetRow(splitter, 1);
        Grid.SetRow(mixerZone, 2);
        grid.Children.Add(arrangement);
        grid.Children.Add(splitter);
        grid.Children.Add(mixerZone);
        return grid;
    }

    /// <summary>Puts the arrangement back in the main window's dock; called when this
    /// window closes and before any other view temporarily takes the same control.</summary>
    private void ReleaseArrangement()
    {
        if (_arrangementSlot is not null)
        {
            // The child is cleared and layout is run before the owner reattaches, so the
            // arrangement control is out of this visual tree before it is added to the main
            // window's; a control cannot have two parents.
            _arrangementSlot.Child = null;                 // off this tree without closing its views
            UpdateLayout();
        }
        _arrangementSlot = null;
        // This runs even when no slot exists, so any owner recorded is always given its
        // arrangement back and then forgotten.
        _arrangementOwner?.ReattachArrangement();
        _arrangementOwner = null;
    }

    /// <summary>Every channel strip, with the master as a strip of its own at the end.</summary>
    private static Control Mixer()
    {
        var tracks = new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(MainViewModel.Tracks)),
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal }),
            ItemTemplate = new FuncDataTemplate<TrackViewModel>((_, _) => new MixerStrip()),
        };
        var master = new MixerStrip
        {
            [!DataContextProperty] = new Binding(nameof(MainViewModel.Master)),
        };
        var scroller = new ScrollViewer
        {
            Name = "SecondMixer",
            Margin = new Thickness(6, 4),
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { tracks, new Border { Width = 6 }, master },
            },
        };
        return scroller;
    }

    /// <summary>F11-style toggle; also the window's full-screen button.</summary>
    public void ToggleFullScreen()
    {
        if (WindowState == WindowState.FullScreen)
        {
            // Leaving full screen returns to the state before it, which is Maximized unless the
            // window was toggled from another state.
            WindowState = _beforeFullScreen;
            return;
        }
        _beforeFullScreen = WindowState;
        WindowState = WindowState.FullScreen;
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        // Typing into a text box or numeric field must reach that control, so those keys are not
        // routed as shortcuts.
        if (_vm is null || FocusManager?.GetFocusedElement() is TextBox) return;
        if (NumericEntry.TakesKey(FocusManager?.GetFocusedElement(), e)) return;

        // Full screen is matched with every command allowed, so F11 toggles this window rather
        // than being forwarded to the main window.
        var fullScreen = _vm.KeyCommands.Match(e.Key, e.KeyModifiers, _ => true);
        if (fullScreen is not null && fullScreen.Id == "view.fullscreen")
        {
            ToggleFullScreen();
            e.Handled = true;
            return;
        }
        // Only commands that are not plain keys run here; plain keys go to the main window, which
        // decides by focus what they act on.
        var command = _vm.KeyCommands.Match(e.Key, e.KeyModifiers, text => !KeyCommands.IsPlain(text));
        if (command is not null)
        {
            command.Run();
            e.Handled = true;
        }
        else _host.HandleKeyFrom(this, e);
    }

    /// <summary>A screen other than the given window's own (the main window's, when opened
    /// from it), with the biggest one preferred. With only one screen it is the main window's.</summary>
    public static Screen OtherScreen(Window main)
    {
        var screens = main.Screens.All;
        var mine = main.Screens.ScreenFromWindow(main);
        // Area is multiplied as long so a very large working area cannot overflow int; when every
        // screen equals the main window's, the empty result falls back to that one.
        return screens.Where(s => !Equals(s, mine))
                      .OrderByDescending(s => (long)s.WorkingArea.Width * s.WorkingArea.Height)
                      .FirstOrDefault() ?? mine;
    }

    /// <summary>
    /// Restores where the window was: its own monitor when that is still connected,
    /// otherwise another one (sized down to fit when it is smaller). Always another one
    /// on first run, since the whole point is not to cover the main window.
    /// </summary>
    public void Place(SecondWindowPreferences saved, Window main)
    {
        var screens = main.Screens.All;
        if (saved.X is { } x && saved.Y is { } y
            && screens.Any(s => s.WorkingArea.Contains(new PixelPoint((int)x + 40, (int)y + 20))))
        {
            Position = new PixelPoint((int)x, (int)y);
            Width = Math.Max(MinWidth, saved.Width);
            Height = Math.Max(MinHeight, saved.Height);
        }
        else if (OtherScreen(main) is { } screen)
        {
            var area = screen.WorkingArea;
            // WorkingArea is in physical pixels while Width and Height are in device-independent
            // units, so the area is divided by Scaling before capping; at 200% a 3840-pixel-wide
            // area allows at most 1920 units.
            Width = Math.Min(saved.Width, area.Width / screen.Scaling);
            Height = Math.Min(saved.Height, area.Height / screen.Scaling);
            // Centring converts back to pixels: on a 1920-pixel area at scaling 1.5 with Width
            // 1200, the left offset is (1920 - 1800) / 2 = 60.
            Position = new PixelPoint(area.X + (int)((area.Width - Width * screen.Scaling) / 2),
                                      area.Y + (int)((area.Height - Height * screen.Scaling) / 2));
        }
        WindowStartupLocation = WindowStartupLocation.Manual;
    }

    /// <summary>Remembers what the user has now, for the next session.</summary>
    public void Remember(SecondWindowPreferences saved)
    {
        saved.View = _view;
        // A full-screen window that was maximized before is saved as maximized, so leaving full
        // screen next session restores the same state.
        saved.Maximized = WindowState == WindowState.Maximized || (WindowState == WindowState.FullScreen && _beforeFullScreen == WindowState.Maximized);
        saved.FullScreen = WindowState == WindowState.FullScreen;
        // Normal bounds when restored; the screen otherwise, so the next session still
        // finds its monitor.
        if (WindowState == WindowState.Normal)
        {
            saved.X = Position.X;
            saved.Y = Position.Y;
            saved.Width = Width;
            saved.Height = Height;
        }
        else if (Screens.ScreenFromWindow(this) is { } screen)
        {
            saved.X = screen.WorkingArea.X;
            saved.Y = screen.WorkingArea.Y;
        }
    }
}
