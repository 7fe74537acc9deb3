namespace AlsaFen.App.Views;

using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;

/// <summary>
/// The live mixer (Bitwig's Project Mixer, non-modal): every track of the project, in the arrange
/// order. Section toggles (`I-O`/`S`/`R`/`M`) show or hide the In/Out, Sends and Mixer sections on
/// every strip and the Return strips. F3 closes it, Esc leaves full screen or closes it, and
/// transport keys keep working while it has focus.
/// </summary>
public sealed class MixerWindow : Window
{
    public static readonly StyledProperty<bool> ShowInOutProperty =
        AvaloniaProperty.Register<MixerWindow, bool>(nameof(ShowInOut), true);
    public bool ShowInOut { get => GetValue(ShowInOutProperty); set => SetValue(ShowInOutProperty, value); }

    public static readonly StyledProperty<bool> ShowSendsProperty =
        AvaloniaProperty.Register<MixerWindow, bool>(nameof(ShowSends), true);
    public bool ShowSends { get => GetValue(ShowSendsProperty); set => SetValue(ShowSendsProperty, value); }

    public static readonly StyledProperty<bool> ShowReturnsProperty =
        AvaloniaProperty.Register<MixerWindow, bool>(nameof(ShowReturns), true);
    public bool ShowReturns { get => GetValue(ShowReturnsProperty); set => SetValue(ShowReturnsProperty, value); }

    public static readonly StyledProperty<bool> ShowMixerProperty =
        AvaloniaProperty.Register<MixerWindow, bool>(nameof(ShowMixer), true);
    public bool ShowMixer { get => GetValue(ShowMixerProperty); set => SetValue(ShowMixerProperty, value); }

    /// <summary>At most one mixer per view model. <see cref="ShowFor"/> registers the window here and
    /// its Closed handler removes it again.</summary>
    private static readonly Dictionary<MainViewModel, MixerWindow> Open = [];

    public static MixerWindow ShowFor(Window? owner, MainViewModel vm)
    {
        // A second request for the same view model brings the existing window to the front instead
        // of opening a duplicate.
        if (Open.TryGetValue(vm, out var existing)) { existing.Activate(); return existing; }
        var window = new MixerWindow(vm);
        Open[vm] = window;
        // The entry is removed when the window closes, so a later ShowFor or ToggleFor opens a
        // fresh window.
        window.Closed += (_, _) => Open.Remove(vm);
        if (owner is not null) window.Show(owner); else window.Show();
        return window;
    }

    /// <summary>Shows the mixer, or closes it if it's already open for <paramref name="vm"/>.</summary>
    public static void ToggleFor(Window? owner, MainViewModel vm)
    {
        if (Open.TryGetValue(vm, out var existing)) { existing.Close(); return; }
        ShowFor(owner, vm);
    }

    public ItemsControl TrackStrips { get; }
    public ItemsControl ReturnStrips { get; }
    public LiveMixerStrip MasterStrip { get; }
    public Button InOutToggle { get; }
    public Button SendsToggle { get; }
    public Button ReturnsToggle { get; }
    public Button MixerToggle { get; }
    public Button FullScreenToggle { get; }

    /// <summary>The pinned right block: the Return strips and the Master strip, kept visible while the
    /// track strips scroll.</summary>
    private readonly ScrollViewer _pinnedScroll;

    private readonly ObservableCollection<TrackViewModel> _tracks = [];
    private readonly ObservableCollection<TrackViewModel> _returns = [];

    /// <summary>The window state before entering full screen, restored on leaving it.</summary>
    private WindowState _previousState;

    public MixerWindow(MainViewModel vm)
    {
        _vm = vm;
        // Strips in both ItemsControls take their item as DataContext. The Master strip overrides
        // its own DataContext just below.
        DataContext = vm; // per-strip Descriptor bindings inherit from here
        Title = "Mixer";
        Width = 1180; Height = 620;
        // A bounded floor, so a stray drag can't collapse the mixer.
        MinWidth = 420; MinHeight = 360;
        this[!BackgroundProperty] = new DynamicResourceExtension("Nd.Brush.Background");

        TrackStrips = new ItemsControl
        {
            ItemsSource = _tracks,
            ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel { Orientation = Orientation.Horizontal }),
            ItemTemplate = new FuncDataTemplate<TrackViewModel>((_, _) => CreateStrip()),
            VerticalAlignment = VerticalAlignment.Stretch, Margin = new Thickness(6, 6, 0, 6),
        };
        ReturnStrips = new ItemsControl
        {
            ItemsSource = _returns,
            ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel { Orientation = Orientation.Horizontal }),
            ItemTemplate = new FuncDataTemplate<TrackViewModel>((_, _) => CreateStrip()),
            VerticalAlignment = VerticalAlignment.Stretch,
            [!Visual.IsVisibleProperty] = this[!ShowReturnsProperty],
        };
        // The Master strip is built outside the ItemsControls, but CreateStrip still binds it to
        // the same section toggles as every other strip.
        MasterStrip = CreateStrip();
        MasterStrip.DataContext = vm.Master; // the strip host inherits this; its Descriptor resolves master targets
        MasterStrip.Margin = new Thickness(0);

        // Track strips scroll horizontally behind the pinned right block (Return strips + Master) and the
        // right-edge toggle rail, which all sit outside this scroller.
        var trackScroll = new ScrollViewer
        {
            Content = TrackStrips,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        var pinned = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 6, 6, 6) };
        pinned.Children.Add(ReturnStrips);
        pinned.Children.Add(MasterStrip);
        _pinnedScroll = new ScrollViewer
        {
            Content = pinned,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };

        InOutToggle = SectionToggle("I-O", ShowInOutProperty, "Show or hide the In/Out section (Audio From, Monitor, Audio To).");
        SendsToggle = SectionToggle("S", ShowSendsProperty, "Show or hide the Sends section.");
        ReturnsToggle = SectionToggle("R", ShowReturnsProperty, "Show or hide the Return tracks.");
        MixerToggle = SectionToggle("M", ShowMixerProperty, "Show or hide the Mixer section (pan, activator, solo, arm, volume).");
        FullScreenToggle = new Button
        {
            Content = Icons.Make(IconKind.FullScreen, 10), Classes = { "tb" },
            Width = 24, MinWidth = 24, Height = 22, Padding = new Thickness(0),
        };
        Hint.SetText(FullScreenToggle, "Full Screen (F11). Esc leaves full screen.");
        FullScreenToggle.Click += (_, _) => ToggleFullScreen();

        // The right-edge rail: the toggles column, then the full-screen button at the very bottom.
        var toggles = new StackPanel { Spacing = 3 };
        foreach (var b in new[] { InOutToggle, SendsToggle, ReturnsToggle, MixerToggle })
            toggles.Children.Add(b);
        DockPanel.SetDock(toggles, Dock.Top);
        // LastChildFill is false so the full-screen button keeps its own height at the bottom
        // instead of stretching over the rail.
        var toggleRail = new DockPanel { Width = 30, Margin = new Thickness(0, 6, 4, 6), LastChildFill = false };
        toggleRail.Children.Add(toggles);
        DockPanel.SetDock(FullScreenToggle, Dock.Bottom);
        toggleRail.Children.Add(FullScreenToggle);
        var toggleRailHost = new Border
        {
            Child = toggleRail,
            BorderThickness = new Thickness(1, 0, 0, 0),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("Nd.Brush.Border"),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("Nd.Brush.Panel"),
        };

        // The track scroller stays in column 0 and takes the "*" width. The pinned block and the
        // rail size to their content on the right.
        Grid.SetColumn(_pinnedScroll, 1);
        Grid.SetColumn(toggleRailHost, 2);
        Content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Children =
            {
                trackScroll,
                _pinnedScroll,
                toggleRailHost,
            },
        };
        // The pinned area may take half the window, but always at least one strip's width.
        ((Control)Content).SizeChanged += (_, e) =>
            _pinnedScroll.MaxWidth = Math.Max(SessionWidth(1), e.NewSize.Width / 2);
        SyncTracks();
        // The view model outlives this window, so the handler is detached in Closed. Otherwise a
        // closed window would keep syncing and stay reachable from the view model.
        vm.Tracks.CollectionChanged += OnTracksChanged;
        Closed += (_, _) => vm.Tracks.CollectionChanged -= OnTracksChanged;
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>The width of <paramref name="strips"/> strips plus the pinned area's margin.</summary>
    private static double SessionWidth(int strips) => strips * 114.0 + 16;

    private LiveMixerStrip CreateStrip()
    {
        var strip = new LiveMixerStrip();
        // Each binding follows the window's property live, so flipping a toggle updates every
        // strip, including ones created later.
        strip.Bind(LiveMixerStrip.ShowInOutProperty, this.GetObservable(ShowInOutProperty));
        strip.Bind(LiveMixerStrip.ShowSendsProperty, this.GetObservable(ShowSendsProperty));
        strip.Bind(LiveMixerStrip.ShowMixerProperty, this.GetObservable(ShowMixerProperty));
        return strip;
    }

    private Button SectionToggle(string label, StyledProperty<bool> property, string hint)
    {
        var button = new Button
        {
            Content = label, Classes = { "tb" }, Width = 24, MinWidth = 24, Height = 22,
            Padding = new Thickness(0), FontSize = 9,
        };
        Hint.SetText(button, hint);
        // Each click flips the window's property, and the strips and the ReturnStrips visibility
        // follow through their bindings.
        button.Click += (_, _) => SetValue(property, !GetValue(property));
        // A pressed toggle stays visibly "on": the `on` class follows the property's value.
        this.GetObservable(property).Subscribe(new ClassObserver(button));
        return button;
    }

    private readonly MainViewModel _vm;

    /// <summary>Keeps this window's strips in sync with the session's tracks; Return tracks get their
    /// own pinned row.</summary>
    private void OnTracksChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => SyncTracks();

    private void SyncTracks()
    {
        // Both lists keep the session's order, so each row follows the arrange order within its
        // own kind.
        var tracks = _vm.Tracks.Where(t => !t.IsReturn).ToList();
        var returns = _vm.Tracks.Where(t => t.IsReturn).ToList();
        Sync(_tracks, tracks);
        Sync(_returns, returns);
    }

    private static void Sync(ObservableCollection<TrackViewModel> target, List<TrackViewModel> desired)
    {
        // Removal runs back to front so RemoveAt never shifts an index that the loop has still to
        // visit. Only strips whose track is no longer in the session are dropped, and the strips
        // that remain keep their containers.
        for (var i = target.Count - 1; i >= 0; i--)
            if (!desired.Contains(target[i])) target.RemoveAt(i);
        // After the removals, every entry in target also appears in desired. Walking forward
        // therefore leaves slots 0..i-1 matching desired, and each step only inserts or moves. A
        // reorder raises Move, not a remove and re-add, so the existing strip controls survive.
        for (var i = 0; i < desired.Count; i++)
        {
            var current = target.IndexOf(desired[i]);
            if (current < 0) target.Insert(i, desired[i]);
            else if (current != i) target.Move(current, i);
        }
    }

    /// <summary>Tunnelling key handler: a focused TextBox or numeric entry keeps its keys. F3 closes the
    /// mixer, F11 toggles full screen, Esc leaves full screen or closes, and transport, undo/redo and
    /// the mixer command run from here; Space toggles playback.</summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // The handler tunnels, so it sees keys before the focused control does. Returning here
        // leaves typing in text and numeric fields untouched, Space and Esc included.
        if (FocusManager?.GetFocusedElement() is TextBox) return;
        if (NumericEntry.TakesKey(FocusManager?.GetFocusedElement(), e)) return;

        if (e.Key == Key.F3) { Close(); e.Handled = true; return; }
        // F11 full screen works in any state: enter full screen / return to windowed.
        if (e.Key == Key.F11) { ToggleFullScreen(); e.Handled = true; return; }
        // Esc leaves full screen before it closes.
        if (e.Key == Key.Escape)
        {
            // This is the same restore as ToggleFullScreen, so _previousState has to be the state
            // saved when full screen was entered.
            if (WindowState == WindowState.FullScreen) WindowState = _previousState; else Close();
            e.Handled = true;
            return;
        }

        // Transport commands, undo/redo and the mixer command itself run from here while the mixer has focus.
        var command = _vm.KeyCommands.Match(e.Key, e.KeyModifiers);
        if (command is not null)
        {
            // Only this subset of the main window's shortcuts works here. Any other match falls
            // through, so Space can still reach the fallback below.
            if (command.Id.StartsWith("transport.") || command.Id is "edit.undo" or "edit.redo" or "view.mixerWindow")
            {
                // The mixer shortcut always closes this window rather than running the command.
                // Running the toggle would reach the same window through Open, so the result is
                // that it closes.
                if (command.Id == "view.mixerWindow") Close();
                else command.Run();
                e.Handled = true;
                return;
            }
        }

        // Space is checked only after the command table. A binding that matches Space and falls in
        // the allowed subset wins over this fallback.
        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Space)
        {
            _vm.Execute("transport.togglePlay");
            e.Handled = true;
        }
    }

    /// <summary>Toggles full screen, restoring the previous window state on exit.</summary>
    public void ToggleFullScreen()
    {
        // _previousState is written only on entry. Leaving restores the state from before full
        // screen, so maximized stays maximized.
        if (WindowState == WindowState.FullScreen) { WindowState = _previousState; return; }
        _previousState = WindowState;
        WindowState = WindowState.FullScreen;
    }

    /// <summary>Sets the `on` class of a section toggle from the section's visibility.</summary>
    private sealed class ClassObserver : IObserver<bool>
    {
        private readonly Button _button;

        public ClassObserver(Button button)
        {
            _button = button;
        }

        /// <summary>
        /// The class is added when value is true and removed when false, matching the section's
        /// current visibility.
        /// </summary>
        public void OnNext(bool value) => _button.Classes.Set("on", value);

        public void OnCompleted() { }

        public void OnError(Exception error) { }
    }
}
