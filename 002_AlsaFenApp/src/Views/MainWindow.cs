/*
 * Sets up the main window: the constructor loads the XAML, wires the five arrangement tool buttons
 * to view-model commands, and hooks three timers to UI refresh, autosave and script ticks.
 * Window-level key and pointer handlers run in the tunnel phase, so they see input before the
 * focused control does. Every key, press, move or wheel event also marks work-time activity. The
 * bottom scrollbar writes its value into the timeline offset unless the sync flag is set.
 */
using System;
using System.IO.Compression;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Engine;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AlsaFen.App.Infrastructure;

namespace AlsaFen.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// A 33 ms interval calls OnUiTick about 30 times per second.
    /// </summary>
    private readonly DispatcherTimer _uiTimer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private readonly DispatcherTimer _autosaveTimer = new() { Interval = AutosaveInterval };
    /// <summary>
    /// Ticks the script host once per second, but does nothing after the project is disposed.
    /// </summary>
    private readonly DispatcherTimer _scriptTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private IDisposable? _gesture;
    private bool _closeConfirmed;
    private bool _clipFocused;
    private bool _deviceFocused;
    private bool _detailFocused;
    private int _tickCount;
    private int _audioAnalysisRevision = -1;
    private int _audioRoot = -1;
    // Suppresses the bottom scrollbar ⇄ Timeline feedback loop while the
    // scrollbar range is being synced from the current zoom/bars.
    private bool _updatingScrollBar;
    private AlsaFen.App.Infrastructure.MidiMapOverlay? _midiOverlay;
    private MasterCapturePanel? _masterCapturePanel;
    private readonly bool _embeddedProject;
    private bool _projectDisposed;
    /// <summary>
    /// Keyed by the track and device pair, so the dictionary holds at most one editor window per
    /// device.
    /// </summary>
    private readonly Dictionary<(ulong track, ulong device), PluginEditorWindow>
        _editors = new();
    private double? _detailShut;
    public const double MixerHeight = 470;
    private double? _sessionDetailHeight;
    private double? _djDetailHeight;
    private const double MinZoneAboveMixer = 60;
    private const double MinExpandedWidth = 380;
    private WindowState _beforeFullScreen = WindowState.Normal;
    private const int MaxLogicChoices = 5;
    private bool _autosaving;
    private readonly Stopwatch _autosaveClock = Stopwatch.StartNew();
    private readonly AutosaveSchedule _autosaveSchedule = new();
    private DawSession? _autosaveSession;
    private long _autosaveProjectGeneration = -1;
    private SecondWindow? _secondWindow;
    private bool _detailDetached;
    private bool _hostClosing;
    private static System.Action<object?>? fpc;
    private Panel? _arrangementHome;
    private int _arrangementIndex;
    private TopLevel? _keySource;
    private bool _measuringSections;
    private Flyout? _trackColorFlyout;
    private const double TransportSpacing = 4;
    private const double TransportMoreWidth = 30;
    private Control[] _transportSecondary = Array.Empty<Control>();
    private readonly Dictionary<Control, (Panel Home, Control[] Siblings)>
        _transportHomes = new();
    private readonly Dictionary<Control, double> _transportWidths = new();
    /// <summary>
    /// Uses TransportSpacing for both item and line spacing, so it matches the gaps in the
    /// transport bar.
    /// </summary>
    private readonly WrapPanel _transportOverflow = new()
        { Name = "TransportOverflow", ItemSpacing = TransportSpacing,
          LineSpacing = TransportSpacing, MaxWidth = 300, Margin = new Thickness(2) };
    private int _transportCollapsed;

    private void ShowMasterCapture(MainViewModel vm)
    {
        // Toggles the capture panel by sending the negation of the current flag. If the flag reads
        // true afterwards, the session view is turned off, so the two are not shown together.
        vm.Execute("view.setMegasampler", new JsonObject { ["enabled"] = !vm.ShowMasterCapture });
        if (vm.ShowMasterCapture)
            vm.ShowSession = false;
    }

    /// <summary>
    /// Creates a standalone window by passing embeddedProject as false.
    /// </summary>
    public MainWindow() : this(embeddedProject: false) { }

    internal MainWindow(bool embeddedProject)
    {
        _embeddedProject = embeddedProject;
        InitializeComponent(loadXaml: true);
        // Each button runs the command id it is paired with. ViewModel is read when the click
        // happens, so the click uses whatever DataContext is current then, and does nothing if
        // there is none.
        foreach (var (id, b) in new (string, Button)[] { ("arrangement.toolSelect", SelectToolButton), ("arrangement.toolDraw", DrawToolButton), ("arrangement.toolScissors", ScissorsToolButton), ("arrangement.toolErase", EraseToolButton), ("arrangement.toolWand", WandToolButton) })
        {
            var toolId = id;
            b.Click += (_, _) => ViewModel?.Execute(toolId);
        }
        // Refits the session area whenever the main area is resized.
        MainArea.SizeChanged += (_, _) => FitSessionArea();
        _uiTimer.Tick += (_, _) => OnUiTick();
        _autosaveTimer.Tick += (_, _) => Autosave();
        _scriptTimer.Tick += (_, _) => { if (!_projectDisposed) ViewModel?.Scripts.Host.Tick(); };
        // Tunnel, not bubble: hotkeys handled at the focused control would
        // otherwise never raise KeyDown here.
        AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, OnWindowKeyUp, RoutingStrategies.Tunnel);
        // handledEventsToo lets this handler see pointer moves even after a child control has
        // marked them handled.
        AddHandler(PointerMovedEvent, OnWindowPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(PointerPressedEvent, OnWindowPointerPressed, RoutingStrategies.Tunnel);
        // Real user input marks session activity for the work timer —
        // keyboard, pointer, or wheel use counts. Tunnel and do not handle.
        EventHandler<RoutedEventArgs> noteInput = (_, _) => ViewModel?.Session.WorkTime.NoteActivity();
        foreach (var inputEvent in new RoutedEvent[] { KeyDownEvent, PointerPressedEvent, PointerMovedEvent, PointerWheelChangedEvent })
            AddHandler(inputEvent, noteInput, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Scrolling sets the timeline's OffsetBeats. While _updatingScrollBar is true, the change
        // comes from code syncing the range, so it is ignored to break the loop.
        HorizontalBar.ValueChanged += (_, e) => { if (!_updatingScrollBar) { var vm = ViewModel; if (vm is not null) vm.Timeline.OffsetBeats = e.NewValue; } };
    }

    /// <summary>
    /// Null whenever DataContext is not a MainViewModel, which is why the handlers above use
    /// null-conditional calls.
    /// </summary>
    private MainViewModel? ViewModel => DataContext as MainViewModel;

    internal ProjectTabs? Workspace { get; set; }
    /// <summary>The workspace tab strip; null standalone.</summary>
    public ProjectTabs? Projects => Workspace;
    /// <summary>
    /// When the window sits in a workspace, this resolves to the workspace's host window; otherwise
    /// it is this window.
    /// </summary>
    private MainWindow HostWindow => Workspace?.Host ?? this;
    private static bool IsMac => OperatingSystem.IsMacOS();
    /// <summary>
    /// Shortcuts use Meta on macOS and Control on other platforms.
    /// </summary>
    private static KeyModifiers CommandKey => IsMac ? KeyModifiers.Meta : KeyModifiers.Control;
}
