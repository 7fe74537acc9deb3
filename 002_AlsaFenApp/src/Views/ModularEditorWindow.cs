/*
 * Edits one modular patch, which belongs to a track's instrument or to one effect device, on a
 * zoomable canvas. The static registry allows one editor per session, track and device. Each edit
 * is sent through the view model as a named command, with the track and device ids added. When the
 * session reports a change, Reload fetches the patch again and rebuilds the module cards, unless
 * the patch text and the card count are unchanged. During drags and knob turns the local patch
 * copy is updated ahead of the engine, so the cables redraw at once. The nested card, cable and
 * grid classes read this window's fields directly, and a 60 ms timer polls live parameter values
 * and output levels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.Themes;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;
using AlsaFen.Core.Modular;
using AlsaFen.Engine;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;

namespace AlsaFen.App.Views;

/// <summary>
/// The module canvas for a modular instrument track or modular effect.
///
/// Modules come from the browser or the Add menu, cables are dragged from one port to another,
/// and every change goes straight to the engine as an undoable command. A deleted module takes
/// its cables with it.
/// </summary>
public sealed class ModularEditorWindow : Window
{
    /// <summary>
    /// Maps each open editor by session, track id and device id. ShowFor reuses an entry and the
    /// Closed handler removes it. The session is compared with == on object, which is reference
    /// equality.
    /// </summary>
    static readonly Dictionary<(object Session, ulong Track, ulong Device), ModularEditorWindow> Open = new();

    readonly MainViewModel _vm;
    /// <summary>
    /// Zero means the master: DeviceName and ShowAutomation treat track 0 as the master rather than
    /// a numbered track.
    /// </summary>
    readonly ulong _track;
    /// <summary>
    /// Zero means the track's instrument and any other value means an effect device. Offered and
    /// PatchMenu decide which modules and patches to show from this.
    /// </summary>
    readonly ulong _device;
    readonly Canvas _canvas;
    /// <summary>
    /// Drawn above the module cards but not hit-testable, so presses reach the cards. Cable and
    /// port picking is done with geometry in HitTest and PortAt.
    /// </summary>
    readonly CableLayer _cables;
    /// <summary>
    /// Drawn beneath the canvas, so the grid lines sit behind the cards.
    /// </summary>
    readonly GridLayer _grid;

    /// <summary>The canvas grid is shown and modules snap to it; hold Alt while dragging to work free.</summary>
    static bool s_snap = true;

    /// <summary>
    /// Reads the static flag, so every open editor reports the same value.
    /// </summary>
    public bool SnapToGrid => s_snap;

    /// <summary>The canvas zoom limits.</summary>
    public const double MinZoom = 0.25;
    /// <summary>
    /// ApplyZoom clamps every zoom request into MinZoom..MaxZoom.
    /// </summary>
    public const double MaxZoom = 3;

    /// <summary>
    /// Assigned in the constructor. ApplyZoom writes the rounded percentage into it after each zoom
    /// change.
    /// </summary>
    Button? _zoomLabel;

    /// <summary>
    /// Builds a list before closing anything, because each window's Closed handler removes its
    /// entry from Open and would otherwise change the dictionary while it is being enumerated.
    /// </summary>
    public static void CloseFor(object session)
    {
        foreach (var window in Open.Where(p => p.Key.Session == session).Select(p => p.Value).ToList())
            window.Close();
    }

    /// <summary>Closes the editor of one device, if it is open.</summary>
    public static void CloseFor(object session, ulong track, ulong device)
    {
        // Close runs the Closed handler, which removes the entry from Open.
        if (Open.TryGetValue((session, track, device), out var window)) window.Close();
    }

    /// <summary>
    /// Card per module id. Reload rebuilds it, and selection, group drags and port lookups read
    /// from it.
    /// </summary>
    readonly Dictionary<int, ModuleView> _views = new();
    /// <summary>
    /// Shows the module and cable counts. Reload sets the text every time, even when the canvas is
    /// left as it is.
    /// </summary>
    readonly TextBlock _status = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        FontSize = 10,
        Margin = new Thickness(10, 0),
    };

    /// <summary>
    /// Local copy of the engine's patch. It starts empty until Reload runs. SetParam, MoveModule,
    /// EndGroupDrag and the cable amount editor change it right away, and the next Reload replaces
    /// it.
    /// </summary>
    ModularPatch _patch = ModularPatch.Empty;

    public IReadOnlyCollection<int> Selection => _selection;
    public double Zoom => _zoom;
    public ulong TrackId => _track;
    public ulong DeviceId => _device;
    /// <summary>
    /// Null until the constructor assigns it. Zoom and placement code checks it, or falls back to a
    /// zero offset.
    /// </summary>
    ScrollViewer? _scroll;
    /// <summary>
    /// Counts browser additions. AddVisible uses it to stagger successive modules.
    /// </summary>
    int _added;
    /// <summary>
    /// Selected cable, found again by its four endpoints through Same, so a reloaded patch object
    /// still matches it.
    /// </summary>
    ModularCable? _selectedCable;
    readonly HashSet<int> _selection = new();
    /// <summary>Band origin / current corner in canvas units while the rubber band is dragged.</summary>
    Point? _bandStart, _bandEnd;
    /// <summary>
    /// Replaced in the constructor by the host that holds the canvas layers.
    /// </summary>
    LayoutTransformControl _zoomHost = new();
    double _zoom = 1.0;
    /// <summary>
    /// Drives UpdateLights. It is started in the constructor and stopped when the window closes.
    /// </summary>
    readonly DispatcherTimer _lights = new() { Interval = TimeSpan.FromMilliseconds(60) };

    /// <summary>
    /// Output lamps keyed by module id and output port index. Ports register their lamps through
    /// RegisterLed while cards are built, and Reload clears the map before rebuilding.
    /// </summary>
    readonly Dictionary<(int, int), Ellipse> _leds = new();

    /// <summary>Clipboard shared by every open modular editor: modules and cables in patch text,
    /// pasted offset — like copying one effect and pasting it into another device's editor.</summary>
    static ModularPatch? s_clipboard;

    /// <summary>
    /// The floating cable amount editor, which exists only while a cable is selected. It is a child
    /// of the canvas.
    /// </summary>
    DragNumberBox? _amountBox;
    /// <summary>
    /// Open undo group for a drag. While it is set, UpdateLights stops pushing live values into
    /// knobs, and the Closed handler disposes it.
    /// </summary>
    IDisposable? _gesture;

    /// <summary>The port a cable is being dragged from, and the pointer's current canvas position.</summary>
    (int Module, bool Output, int Port)? _dragFrom;
    /// <summary>
    /// Pointer position in canvas units. CableLayer draws the dashed cable being dragged out to
    /// this point.
    /// </summary>
    Point _dragPoint;

    /// <summary>
    /// Timer tick count. UpdateLights refreshes the MIDI overlay on every eighth tick, about every
    /// 480 ms.
    /// </summary>
    int _tick;

    /// <summary>
    /// Canvas position of each selected module with a card, taken when a title drag starts.
    /// _dragAnchor is the module that was grabbed, and SnapDelta snaps its position.
    /// </summary>
    readonly Dictionary<int, Point> _dragOrigins = new();
    int _dragAnchor;

    /// <summary>How many channels of the audio interface are enabled for input, or how many CV
    /// outputs the engine offers.</summary>
    internal int InterfaceChannels(bool input)
    {
        // When the engine throws, the chooser assumes no enabled inputs and two outputs.
        try { return input ? _vm.Session.Engine.GetAudioStatus().InputChannels : _vm.Session.Engine.CvOutputs; }
        catch (EngineException) { return input ? 0 : 2; }
    }

    public ModularPatch Patch => _patch;

    internal Canvas PatchCanvas => _canvas;

    /// <summary>
    /// Returns the existing editor, brought to the front, when one is already open for this device.
    /// Otherwise it builds a window, shows it (owned by owner when one is given) and registers it
    /// in Open.
    /// </summary>
    public static ModularEditorWindow ShowFor(Window? owner, MainViewModel vm, ulong trackId, ulong deviceId)
    {
        if (Open.TryGetValue((vm.Session, trackId, deviceId), out var open))
        {
            open.Activate();
            return open;
        }

        var window = new ModularEditorWindow(vm, trackId, deviceId);
        if (owner != null) window.Show(owner);
        else window.Show();
        Open[(vm.Session, trackId, deviceId)] = window;
        return window;
    }

    ModularEditorWindow(MainViewModel vm, ulong trackId, ulong deviceId)
    {
        _vm = vm;
        _track = trackId;
        _device = deviceId;
        // Starting canvas size. Reload enlarges it to fit modules placed far out.
        _canvas = new Canvas { Width = 1800, Height = 1100 };
        _cables = new CableLayer(this);
        // The grid is only drawn. Clicks on empty space go to the canvas, whose transparent
        // background makes it hit-testable.
        _grid = new GridLayer(this) { IsHitTestVisible = false };

        Width = 1100;
        Height = 680;
        MinWidth = 480;
        MinHeight = 320;
        // Binds the background to the theme's device chain brush, so it follows theme changes.
        this[!BackgroundProperty] = ModularTheme.Dyn(ModularTheme.DeviceChain);
        Focusable = true;

        var add = new Button
        {
            Content = Icons.WithText(IconKind.ChevronDown, "Add Module", size: 8),
            Classes = { "tb" },
            Height = 22,
            Padding = new Thickness(8, 0),
        };
        // x is 60 + (children × 4 mod 200): with 15 children, 60 mod 200 = 60, so x = 120. y stays
        // at 60. The count includes the amount editor when one is shown.
        add.Click += (_, _) => AddMenu(new Point(60 + _canvas.Children.Count * 4 % 200, 60)).ShowAt(add);
        Hint.SetText(add, "Add a module to the patch (or right-click the canvas).");

        var patches = new Button
        {
            Content = Icons.WithText(IconKind.ChevronDown, "Patches", size: 8),
            Classes = { "tb" },
            Height = 22,
            Padding = new Thickness(8, 0),
        };
        patches.Click += (_, _) => PatchMenu().ShowAt(patches);
        Hint.SetText(patches, "Load a factory patch (replaces the current one; Undo restores it).");

        var zoomOut = new Button { Content = Icons.Make(IconKind.Minus, 9), Classes = { "tb" }, Width = 22, Height = 22, Padding = new Thickness(0) };
        var zoomIn = new Button { Content = Icons.Make(IconKind.Plus, 9), Classes = { "tb" }, Width = 22, Height = 22, Padding = new Thickness(0) };
        var zoomLabel = new Button { Content = "100%", Classes = { "tb" }, Height = 22, MinWidth = 46, Padding = new Thickness(6, 0), Name = "ZoomReset", HorizontalContentAlignment = HorizontalAlignment.Center };
        var zoomFit = new Button { Content = "Fit", Classes = { "tb" }, Height = 22, Padding = new Thickness(8, 0), Name = "ZoomFit" };
        // Zoom steps by a factor of 1.25, for example 1.0, then 1.25, then 1.5625. ApplyZoom
        // clamps the result.
        zoomOut.Click += (_, _) => SetZoom(_zoom / 1.25);
        zoomIn.Click += (_, _) => SetZoom(_zoom * 1.25);
        zoomLabel.Click += (_, _) => SetZoom(1.0);
        zoomFit.Click += (_, _) => ZoomToFit();
        Hint.SetText(zoomOut, "Zoom out (Cmd/Ctrl + −, Cmd/Ctrl + wheel or pinch).");
        Hint.SetText(zoomIn, "Zoom in (Cmd/Ctrl + =, Cmd/Ctrl + wheel or pinch).");
        Hint.SetText(zoomLabel, "The zoom; click for 100 % (Cmd/Ctrl + 0).");
        Hint.SetText(zoomFit, "Zoom to show every module (F).");
        _zoomLabel = zoomLabel;

        var grid = new Button { Content = "Grid", Classes = { "liveToggle" }, Height = 22, Padding = new Thickness(8, 0), Name = "GridToggle" };
        grid.Classes.Set("on", s_snap);
        // The snap flag is static, so this toggles snapping for every editor, but only this
        // window's grid is redrawn here.
        grid.Click += (_, _) => { s_snap = !s_snap; grid.Classes.Set("on", s_snap); _grid.InvalidateVisual(); };
        Hint.SetText(grid, "Show the grid and snap modules to it. Hold Alt while dragging to place a module freely.");

        var snap = new Button { Content = "Snap to Grid", Classes = { "tb" }, Height = 22, Padding = new Thickness(8, 0), Name = "SnapToGridButton" };
        // Asks the engine to snap the selected modules, or sends no ids when nothing is selected.
        snap.Click += (_, _) => SnapModulesToGrid();
        Hint.SetText(snap, "Move the selected modules (or all of them) onto the grid.");

        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(8, 6),
            Children = { add, patches, grid, snap, zoomOut, zoomLabel, zoomIn, zoomFit, _status },
        };

        // Order is grid behind, then the canvas with the cards, then cables on top, all in one
        // panel so they share coordinates.
        var content = new Panel { Children = { _grid, _canvas, _cables } };
        _cables.IsHitTestVisible = false;
        // A LayoutTransform rather than a render transform, so the scroll extent grows and shrinks
        // with the zoom.
        _zoomHost = new LayoutTransformControl
        {
            LayoutTransform = new ScaleTransform(1, 1),
            Child = content,
        };
        var scroll = new ScrollViewer
        {
            Content = _zoomHost,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        };
        // Handled on the tunnel route so it runs before the ScrollViewer scrolls. Only Ctrl or Cmd
        // zooms. The factor is 1.1 raised to the wheel delta clamped to ±3: a delta of 1 gives
        // ×1.1, and a delta of 5 is clamped to 3, giving ×1.331.
        scroll.AddHandler(PointerWheelChangedEvent, (s, e) =>
        {
            if (!(e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))) return;
            ZoomAround(_zoom * Math.Pow(1.1, Math.Clamp(e.Delta.Y, -3, 3)), e.GetPosition(scroll));
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        // A pinch zooms by 1 + delta, with delta clamped to ±0.5, so one event scales by at most
        // ×1.5 or ×0.5.
        scroll.AddHandler(PointerTouchPadGestureMagnifyEvent, (s, e) =>
        {
            ZoomAround(_zoom * (1 + Math.Clamp(e.Delta.X, -0.5, 0.5)), e.GetPosition(scroll));
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        _scroll = scroll;

        var host = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(toolbar, Dock.Top);
        var browser = ModuleBrowser();
        DockPanel.SetDock(browser, Dock.Left);
        host.Children.Add(toolbar);
        host.Children.Add(browser);
        host.Children.Add(scroll);

        // Modules dragged from the browser are dropped onto the canvas where the pointer is.
        DragDrop.SetAllowDrop(_canvas, true);
        // Offers a copy effect only when the drag carries a modular module type, so other drags
        // show as refused.
        _canvas.AddHandler(DragDrop.DragOverEvent, (_, e) =>
            e.DragEffects = e.DataTransfer.TryGetValue(DragFormats.ModularModule) != null
                ? DragDropEffects.Copy : DragDropEffects.None, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Sends the new module with its origin placed 60 units left of and 12 above the drop
        // point, so the card lands roughly under the pointer. Place snaps or rounds the position.
        _canvas.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            if (e.DataTransfer.TryGetValue(DragFormats.ModularModule) is not { } type) return;
            var point = e.GetPosition(_canvas);
            Run("modular.addModule", new JsonObject
            {
                ["type"] = type,
                ["x"] = Place(point.X - 60),
                ["y"] = Place(point.Y - 12),
            });
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Scales the whole window content by the interface scale setting, for example 125 gives
        // 1.25.
        var dialScale = vm.InterfaceScalePercent / 100.0;
        var rootHost = new LayoutTransformControl
        {
            LayoutTransform = new ScaleTransform(dialScale, dialScale),
            Child = host,
        };
        Content = rootHost;
        _midiOverlay = new MidiMapOverlay(host);
        // Handled on the tunnel route so that, in MIDI map mode, a click on a mappable control
        // selects it for mapping instead of operating it. Marking the event handled keeps the
        // control from seeing it.
        AddHandler(PointerPressedEvent, (_, e) =>
        {
            if (!_vm.MidiMapMode) return;
            if (MidiMap.FindMappable(e.Source as Avalonia.Visual) is not { } control) return;
            MidiMap.Select(control, _vm);
            RefreshMidiOverlay();
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        _canvas.Background = Brushes.Transparent;
        _canvas.PointerPressed += CanvasPressed;
        _canvas.PointerMoved += CanvasMoved;
        _canvas.PointerReleased += CanvasReleased;
        KeyDown += OnKey;

        // The Closed handler undoes this subscription, drops the registry entry, disposes any open
        // undo group and stops the timer.
        _vm.Session.Changed += OnSessionChanged;
        Closed += (_, _) =>
        {
            _vm.Session.Changed -= OnSessionChanged;
            Open.Remove((_vm.Session, _track, _device));
            _gesture?.Dispose();
            _lights.Stop();
        };
        _lights.Tick += (_, _) => UpdateLights();
        _lights.Start();
        // Port centres depend on layout, so the cables are redrawn after every layout pass.
        LayoutUpdated += (_, _) => _cables.InvalidateVisual();

        // Builds the cards for the current patch.
        Reload();
    }

    /// <summary>The open editor's instrument or effect, named for the window's title.</summary>
    string DeviceName()
    {
        // Device 0 gives the track instrument's display name. Otherwise track 0 looks the device
        // up on the master and any other track looks it up on that track. "Modular" is the
        // fallback when nothing is found.
        var track = _vm.Session.Project.FindTrack(_track);
        return (_device != 0 ? (_track != 0 ? track?.FindDevice(_device)
            : _vm.Session.Project.Master.FindDevice(_device))?.Name : track?.Instrument?.DisplayName)
            ?? "Modular";
    }

    /// <summary>
    /// Posts the work to the UI thread, and reloads only while the window is visible.
    /// </summary>
    void OnSessionChanged(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        if (IsVisible) { Reload(); RefreshMidiOverlay(); }
    });

    public MidiMapOverlay MidiOverlay => _midiOverlay;

    readonly MidiMapOverlay _midiOverlay;

    public void RefreshMidiOverlay() => _midiOverlay.Update(_vm.Session);

    /// <summary>
    /// Replaces the canvas contents with new cards for the engine's patch. It keeps the selection
    /// ids that still exist and recreates the lamps, the live readbacks and the amount editor.
    /// </summary>
    void Reload()
    {
        ModularPatch patch;
        // An ArgumentException from the session means the device or its patch is gone, so the
        // editor closes itself.
        try { patch = _vm.Session.ModularPatchOf(_track, _device); }
        catch (ArgumentException) { Close(); return; }

        Title = "GAS Music Studio — " + DeviceName() + " — Patch";
        _status.Text = $"{patch.Modules.Count} modules · {patch.Cables.Count} cables";
        // When the text and the card count both match, nothing structural changed, so the cards
        // are kept (along with any drag in progress) and only the cables redraw.
        if (patch.ToText() == _patch.ToText() && _views.Count == patch.Modules.Count)
        {
            _cables.InvalidateVisual();
            return;
        }

        _patch = patch;
        /// A selected cable is identified by its four endpoints, which a reload may have removed.
        if (_selectedCable is { } sel && !patch.Cables.Any(c => Same(c, sel))) _selectedCable = null;
        // Drops the ids of modules that no longer exist, so later commands never send them.
        _selection.RemoveWhere(id => patch.Find(id) == null);
        _canvas.Children.Clear();
        _views.Clear();
        _leds.Clear();
        // Knobs register their live readback while being built, so old entries would update
        // controls that no longer exist.
        _live.Clear();
        // Children.Clear already removed the box from the canvas. ShowAmountEditor below makes a
        // new one when a cable is still selected.
        _amountBox = null;
        foreach (var module in patch.Modules)
        {
            var view = new ModuleView(this, module);
            _views[module.Id] = view;
            Canvas.SetLeft(view, module.X);
            Canvas.SetTop(view, module.Y);
            _canvas.Children.Add(view);
        }

        // Keeps a 420-unit margin past the furthest module, with a minimum of 1800 by 1100. A
        // module at X 1500 makes the canvas 1920 wide.
        _canvas.Width = Math.Max(1800, patch.Modules.Select(m => m.X + 420).DefaultIfEmpty(0).Max());
        _canvas.Height = Math.Max(1100, patch.Modules.Select(m => m.Y + 420).DefaultIfEmpty(0).Max());
        _grid.InvalidateVisual();
        UpdateSelection();
        ShowAmountEditor();
        _cables.InvalidateVisual();
    }

    /// <summary>
    /// Cable identity ignores Amount, so a cable whose amount changed is still the same cable.
    /// </summary>
    static bool Same(ModularCable a, ModularCable b) =>
        a.From == b.From && a.Output == b.Output && a.To == b.To && a.Input == b.Input;

    /// <summary>
    /// Adds the track and device ids to the given object and returns that same object.
    /// </summary>
    JsonObject Args(JsonObject extra)
    {
        extra["trackId"] = _track;
        extra["deviceId"] = _device;
        return extra;
    }

    /// <summary>
    /// Returns whatever the view model returns for the command, which callers such as Expose read.
    /// </summary>
    JsonNode? Run(string command, JsonObject args) => _vm.Execute(command, Args(args));

    /// <summary>Per-voice modules have no place in an effect, and the audio input module exists
    /// only in an effect.</summary>
    bool Offered(ModularModuleSpec spec)
    {
        // Effects (device ≠ 0) refuse note and voice modules. Instruments (device 0) refuse
        // audioin. Every other type is offered in both.
        if (_device != 0 && spec.Type is "note" or "voice") return false;
        return _device != 0 || spec.Type != "audioin";
    }

    /// <summary>
    /// Builds the searchable module list. The items mix string category headings with ModuleEntry
    /// rows, and the template draws each kind differently.
    /// </summary>
    Control ModuleBrowser()
    {
        var search = new TextBox { PlaceholderText = "Search modules…", Name = "ModuleSearch", Height = 24, FontSize = 11, Margin = new Thickness(6, 0, 6, 6) };
        var list = new ListBox { Name = "ModuleList", FontSize = 11, Background = Brushes.Transparent };
        list.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<object?>((item, _) =>
        {
            // Headings are not hit-testable, so clicking a heading does not select it.
            if (item is string heading)
                return new TextBlock { Text = heading, FontSize = 9, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 6, 0, 1), IsHitTestVisible = false, [!TextBlock.ForegroundProperty] = ModularTheme.Dyn(ModularTheme.TextDim) };
            if (item is not ModuleEntry entry) return new TextBlock();
            var name = new TextBlock { Text = entry.Spec.Name, FontSize = 11 };
            ToolTip.SetTip(name, entry.Spec.Hint);
            // Starts the drag only on a single left press. Double clicks fall through to
            // DoubleTapped, which adds the module instead.
            name.PointerPressed += async (_, e) =>
            {
                if (!e.GetCurrentPoint(name).Properties.IsLeftButtonPressed || e.ClickCount > 1) return;
                await DragFormats.StartAsync(e, DragFormats.ModularModule, entry.Spec.Type);
            };
            return name;
        });
        // Matches the query case-insensitively against name, type, hint and category name, where
        // an empty query matches everything. Modules are grouped by category in key order, and
        // each group is preceded by its heading string.
        void Refresh()
        {
            var query = search.Text?.Trim() ?? "";
            var items = new List<object>();
            foreach (var group in ModularCatalog.Modules.Where(Offered)
                .Where(m => query.Length == 0 || m.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || m.Type.Contains(query, StringComparison.OrdinalIgnoreCase) || m.Hint.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || ModularCatalog.CategoryName(m.Category).Contains(query, StringComparison.OrdinalIgnoreCase))
                .GroupBy(m => m.Category).OrderBy(g => g.Key))
            {
                items.Add(ModularCatalog.CategoryName(group.Key));
                items.AddRange(group.Select(m => new ModuleEntry(m) as object));
            }
            list.ItemsSource = items;
        }
        search.TextChanged += (_, _) => Refresh();
        list.DoubleTapped += (_, _) => { if (list.SelectedItem is ModuleEntry m) AddVisible(m.Spec.Type); };
        list.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && list.SelectedItem is ModuleEntry m) { AddVisible(m.Spec.Type); e.Handled = true; }
        };
        search.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            // Enter in the search box adds the first matching module. The key is marked handled
            // even when nothing matches.
            if (list.ItemsSource?.OfType<ModuleEntry>().FirstOrDefault() is { } first) AddVisible(first.Spec.Type);
            e.Handled = true;
        };
        Refresh();
        Hint.SetText(list, "Modules: double-click (or Enter) adds one in view; drag one onto the canvas to place it.");

        var panel = new DockPanel { Width = 190, Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(search, Dock.Top);
        panel.Children.Add(search);
        panel.Children.Add(list);
        return new Border { Child = panel, BorderThickness = new Thickness(0, 0, 1, 0), [!Border.BorderBrushProperty] = ModularTheme.Dyn(ModularTheme.ControlFrame) };
    }

    /// <summary>A module added from the browser appears where the user is looking, staggered so
    /// successive ones do not stack exactly on top of each other.</summary>
    internal void AddVisible(string type)
    {
        // Dividing the scroll offset by the zoom turns the viewport's top-left corner into canvas
        // units. The stagger is (count mod 8) × 40, giving 0, 40 … 280 and then starting over.
        // With an offset of (400, 200) at zoom 2 and a stagger of 80, the module goes to
        // Place(340), Place(220).
        var origin = (_scroll?.Offset ?? default) / _zoom;
        var stagger = _added++ % 8 * 2 * 20;
        Run("modular.addModule", new JsonObject
        {
            ["type"] = type,
            ["x"] = Place(origin.X + 60 + stagger),
            ["y"] = Place(origin.Y + 40 + stagger),
        });
    }

    /// <summary>
    /// When snapping is on and free is not set, the value goes through ModularGrid.Snap. Otherwise
    /// it is rounded and clamped to at least 0, so −12.4 becomes 0.
    /// </summary>
    internal double Place(double value, bool free = false) => s_snap && !free
        ? ModularGrid.Snap(value) : Math.Max(0, Math.Round(value));

    public void SnapModulesToGrid()
    {
        // With nothing selected the command gets no moduleIds at all. Otherwise it gets the
        // selected ids as a JSON array.
        Run("modular.snapToGrid", _selection.Count == 0 ? new JsonObject()
            : new JsonObject { ["moduleIds"] = new JsonArray(_selection.Select(i => (JsonNode)i).ToArray()) });
    }

    /// <summary>
    /// Builds a submenu per catalogue category in catalogue order, unlike the browser, which sorts
    /// categories. Every item adds its module at the given canvas point.
    /// </summary>
    MenuFlyout AddMenu(Point at)
    {
        var menu = new MenuFlyout();
        foreach (var group in ModularCatalog.Modules.GroupBy(m => m.Category))
        {
            var submenu = new MenuItem { Header = ModularCatalog.CategoryName(group.Key) };
            foreach (var spec in group)
            {
                if (!Offered(spec)) continue;
                var item = new MenuItem { Header = spec.Name };
                ToolTip.SetTip(item, spec.Hint);
                // Copied into a local so each click handler keeps its own type.
                var type = spec.Type;
                item.Click += (_, _) => Run("modular.addModule", new JsonObject
                {
                    ["type"] = type,
                    ["x"] = Place(at.X),
                    ["y"] = Place(at.Y),
                });
                submenu.Items.Add(item);
            }
            menu.Items.Add(submenu);
        }

        return menu;
    }

    MenuFlyout PatchMenu()
    {
        var menu = new MenuFlyout();
        // Device 0 is an instrument. Only instruments get the Generate submenu, and factory and
        // library patches are filtered to match the kind of device.
        var effect = _device != 0;
        if (!effect)
        {
            var generate = new MenuItem { Header = "Generate", Name = "ModularGenerateMenu" };
            ModularGenerateMenu.Fill(generate, _vm, _track, _device);
            menu.Items.Add(generate);
            menu.Items.Add(new Separator());
        }
        menu.Items.Add(new MenuItem { Header = "Factory", IsEnabled = false });
        foreach (var factory in ModularCatalog.Patches.Where(p => p.Effect == effect))
        {
            // Copied per iteration so each menu item loads its own patch.
            var name = factory.Name;
            menu.Items.Add(Item(name, () => Run("modular.loadFactoryPatch", new JsonObject { ["name"] = name })));
        }

        var library = _vm.Session.ModularLibrary.List(effect);
        if (library.Count > 0)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem { Header = "Your Patches", IsEnabled = false });
            foreach (var entry in library)
            {
                var path = entry.Path;
                menu.Items.Add(Item(entry.Name, () =>
                    Run("modular.loadPatchFile", new JsonObject { ["path"] = path })));
            }
        }

        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Save Patch As…", async () =>
        {
            // Suggests the device name. A cancelled prompt (null) or an empty name sends nothing.
            var name = await TextPrompt.ShowAsync(this, "Save Patch", "Patch name", DeviceName());
            if (name is not null && name.Length > 0)
                Run("modular.savePatch", new JsonObject { ["name"] = name });
        }, "SavePatchItem"));
        menu.Items.Add(Item("Import Patch…", async () =>
        {
            var files = await StorageProvider.OpenFilePickerAsync(new()
            {
                Title = "Import Modular Patch",
                AllowMultiple = false,
                FileTypeFilter = [new("GAS Music Studio Modular patch") { Patterns = ["*.vdpatch"] }],
            });
            if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
                Run("modular.loadPatchFile", new JsonObject { ["path"] = path });
        }));
        menu.Items.Add(Item("Import Nord Modular G1 Patch…", async () =>
        {
            var files = await StorageProvider.OpenFilePickerAsync(new()
            {
                Title = "Import Nord Modular G1 Patch",
                AllowMultiple = false,
                FileTypeFilter = [new("Nord Modular patch") { Patterns = ["*.pch"] }],
            });
            if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;
            // Calls Execute directly instead of Run so the returned report can be read. Its
            // summary is shown only when a JSON object comes back.
            if (_vm.Execute("modular.importNordModular", Args(new JsonObject { ["path"] = path })) is JsonObject report)
                await MessageDialog.ShowAsync(this, "Nord Modular Import", (string?)report["summary"] ?? "");
        }, "ImportNordModularItem"));
        menu.Items.Add(Item("Import Nord Modular G2 Patch…", async () =>
        {
            var files = await StorageProvider.OpenFilePickerAsync(new()
            {
                Title = "Import Nord Modular G2 Patch or Performance",
                AllowMultiple = false,
                FileTypeFilter = [new("Nord Modular G2 patch or performance") { Patterns = ["*.pch2", "*.prf2"] }],
            });
            if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;
            if (_vm.Execute("modular.importNordModularG2", Args(new JsonObject { ["path"] = path })) is JsonObject report)
                await MessageDialog.ShowAsync(this, "Nord Modular G2 Import", (string?)report["summary"] ?? "");
        }, "ImportNordModularG2Item"));
        menu.Items.Add(Item("Export Patch…", async () =>
        {
            var file = await StorageProvider.SaveFilePickerAsync(new()
            {
                Title = "Export Modular Patch",
                SuggestedFileName = DeviceName() + ".vdpatch",
                DefaultExtension = "vdpatch",
                FileTypeChoices = [new("GAS Music Studio Modular patch") { Patterns = ["*.vdpatch"] }],
            });
            // Only files with a local path can be exported. A cancelled picker returns null and
            // nothing is sent.
            if (file?.TryGetLocalPath() is { } path)
                Run("modular.exportPatch", new JsonObject { ["path"] = path });
        }));
        return menu;
    }

    /// <summary>
    /// Menu item helper that runs the action on click and optionally sets a control name.
    /// </summary>
    static MenuItem Item(string header, Action action, string? name = null)
    {
        var item = new MenuItem { Header = header, Name = name };
        item.Click += (_, _) => action();
        return item;
    }

    public void SetZoom(double zoom) => ZoomAround(zoom, null);

    /// <summary>
    /// Keeps the canvas point under viewportPoint fixed while zooming. That point is the viewport
    /// centre when none is given. It returns early when clamping left the zoom unchanged.
    /// </summary>
    public void ZoomAround(double zoom, Point? viewportPoint)
    {
        var old = _zoom;
        ApplyZoom(zoom);
        if (_scroll is not { } scroll || Math.Abs(old - _zoom) < 1e-9) return;

        var point = viewportPoint ?? new Point(scroll.Viewport.Width / 2, scroll.Viewport.Height / 2);

        // Converts the viewport point into canvas units at the old zoom. With offset (100, 0),
        // point (200, 150) and old zoom 1, the result is (300, 150). At zoom 1.25 the new offset
        // becomes (175, 37.5).
        var logical = (scroll.Offset + (Vector)point) / old;
        // Lays out first so the scroll extent reflects the new zoom. Otherwise the offset would be
        // limited to the old extent.
        scroll.UpdateLayout();
        scroll.Offset = new Vector(
            Math.Max(0, logical.X * _zoom - point.X),
            Math.Max(0, logical.Y * _zoom - point.Y));
    }

    /// <summary>Zoom until the whole patch fits the viewport, never beyond 150 %.</summary>
    public void ZoomToFit()
    {
        // With no cards or an unmeasured viewport there is nothing to fit, so the zoom simply
        // returns to 100 %.
        if (_scroll is not { } scroll || _views.Count == 0 || scroll.Viewport.Width < 1 || scroll.Viewport.Height < 1)
        {
            SetZoom(1.0);
            return;
        }

        // Unions the cards' rectangles and adds a 40-unit margin on each side. The fit zoom is the
        // smaller of the two viewport-to-bounds ratios, capped at 1.5 and then clamped by
        // ApplyZoom. For bounds of 1000×500 in an 800×600 viewport it is min(0.8, 1.2) = 0.8.
        var bounds = _views.Values.Select(v => new Rect(Canvas.GetLeft(v), Canvas.GetTop(v),
            v.Bounds.Width, v.Bounds.Height)).Aggregate((a, b) => a.Union(b)).Inflate(40);
        ApplyZoom(Math.Min(1.5, Math.Min(scroll.Viewport.Width / bounds.Width, scroll.Viewport.Height / bounds.Height)));
        scroll.UpdateLayout();
        // Scrolls so the top-left of the bounds sits at the viewport corner. When the margin
        // reaches past the canvas edge, the offset is clamped to 0.
        scroll.Offset = new Vector(Math.Max(0, bounds.X * _zoom), Math.Max(0, bounds.Y * _zoom));
    }

    void ApplyZoom(double zoom)
    {
        // Clamps to 0.25..3. The label shows the rounded percentage, so 1.5625 shows as 156%. The
        // grid redraws because its pen width depends on the zoom.
        _zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        _zoomHost.LayoutTransform = new ScaleTransform(_zoom, _zoom);
        if (_zoomLabel is not null) _zoomLabel.Content = Math.Round(_zoom * 100) + "%";
        _grid.InvalidateVisual();
        _cables.InvalidateVisual();
    }

    /// <summary>
    /// Selecting modules clears any cable selection, which also removes the amount editor.
    /// </summary>
    public void SelectAll()
    {
        _selection.Clear();
        foreach (var module in _patch.Modules) _selection.Add(module.Id);
        _selectedCable = null;
        ShowAmountEditor();
        UpdateSelection();
    }

    public void CopySelection()
    {
        // The clipboard is static, so a selection copied here can be pasted into any other open
        // editor.
        if (_selection.Count > 0) s_clipboard = _patch.Extract(_selection);
    }

    /// <summary>Paste the shared clipboard offset into the visible canvas area, like pasting an
    /// object in a drawing program: the copy lands where the user is looking, not where the
    /// original sits, and is selected for placement and editing.</summary>
    public void PasteClipboard()
    {
        var patch = s_clipboard;
        // Returns when the clipboard is null (null != false is true) or holds no modules.
        if (patch?.Modules.IsEmpty != false) return;
        var origin = _scroll?.Offset ?? default;
        var minX = patch.Modules.Min(m => m.X);
        var minY = patch.Modules.Min(m => m.Y);
        // Moves the copy so its top-left lands at least 40 units right of and below the original,
        // and no further up or left than 60/40 units inside the visible area. With the clipboard's
        // minX at 100, scrolled to 0 at zoom 1, x is Place(max(60, 140)) = Place(140), so dx is 40
        // when snapping is off.
        var dx = Place(Math.Max(origin.X / _zoom + 60, minX + 40)) - minX;
        var dy = Place(Math.Max(origin.Y / _zoom + 40, minY + 40)) - minY;
        var result = _vm.Execute("modular.paste", Args(new JsonObject
        {
            ["text"] = patch.ToText(), ["dx"] = Math.Round(dx), ["dy"] = Math.Round(dy),
        }));
        // The command's returned ids become the new selection.
        SelectCreated(result);
    }

    public void DuplicateSelection()
    {
        if (_selection.Count == 0) return;
        var result = _vm.Execute("modular.duplicate", Args(new JsonObject
        {
            ["moduleIds"] = new JsonArray(_selection.Select(i => (JsonNode)i).ToArray()),
        }));
        SelectCreated(result);
    }

    public void DeleteSelection()
    {
        if (_selection.Count == 0) return;
        // The ids are copied and the selection is cleared before the command runs, so no later
        // action sends ids of modules that were removed.
        var ids = _selection.ToArray();
        _selection.Clear();
        Run("modular.removeModules", new JsonObject
        {
            ["moduleIds"] = new JsonArray(ids.Select(i => (JsonNode)i).ToArray()),
        });
    }

    /// <summary>
    /// Reloads right away, before the posted session change arrives, so the new modules already
    /// have cards when UpdateSelection marks them selected.
    /// </summary>
    void SelectCreated(JsonNode? result)
    {
        if (result?["moduleIds"] is not JsonArray ids) return;
        Reload();
        _selection.Clear();
        foreach (var n in ids) _selection.Add(n!.GetValue<int>());
        UpdateSelection();
    }

    /// <summary>
    /// Runs on every timer tick while the window is visible. It pushes live parameter values into
    /// exposed controls, refreshes the MIDI overlay now and then, and sets the output lamps from
    /// the engine's levels.
    /// </summary>
    internal void UpdateLights()
    {
        if (!IsVisible) return;
        /// Exposed knobs follow the engine's live value while automation, MIDI or a modulator
        /// moves the parameter, except while the user is dragging.
        if (_gesture is null) foreach (var (id, show) in _live)
        {
            // An ArgumentException means the parameter no longer exists, and that control is
            // skipped for this tick.
            try { show(_vm.Session.LiveDeviceParam(_track, _device, id)); }
            catch (ArgumentException) { }
        }
        if (_vm.MidiMapMode && ++_tick % 8 == 0) RefreshMidiOverlay();
        if (_leds.Count == 0) return;

        IReadOnlyList<(uint Module, uint Port, float Db)> levels;
        try
        {
            // Without a slot for the device the engine cannot be asked for levels. An engine error
            // also just skips this tick.
            if (_vm.Session.DeviceSlot(_track, _device) is not { } slot) return;
            levels = _vm.Session.Engine.ReadModularLevels(_track, slot);
        }
        catch (EngineException) { return; }

        foreach (var (module, port, db) in levels)
        {
            if (!_leds.TryGetValue(((int)module, (int)port), out var led)) continue;
            // Opacity is (20·log10(level) + 60) / 60, clamped to 0.15..1, and a level ≤ 0.0001
            // turns the lamp off. A level of 1 gives 1, 0.1 gives 0.667, and 0.001 gives 0, which
            // is raised to 0.15.
            led.Opacity = db <= 0.0001f ? 0 : Math.Clamp((20 * Math.Log10(db) + 60) / 60, 0.15, 1);
        }
    }

    /// <summary>The lamps belong to ports, which a reload recreates, so they register as they are made.</summary>
    internal void RegisterLed(int module, int port, Ellipse led) => _leds[(module, port)] = led;

    Point CanvasPoint(PointerEventArgs e) => e.GetPosition(_canvas);

    /// <summary>Start a cable from a port control (called by ModuleView on pointer-down).</summary>
    internal void StartCable(int module, bool output, int port, PointerPressedEventArgs e)
    {
        _dragFrom = (module, output, port);
        _dragPoint = CanvasPoint(e);
        e.Pointer.Capture(_canvas);
        e.Handled = true;
        _cables.InvalidateVisual();
    }

    void CanvasPressed(object? sender, PointerPressedEventArgs e)
    {
        // Takes keyboard focus so shortcuts reach OnKey after a click on the canvas.
        Focus();
        var point = CanvasPoint(e);
        /// Right-click opens the Add Module menu at the cursor.
        if (e.GetCurrentPoint(_canvas).Properties.IsRightButtonPressed)
        {
            // The press point is in canvas units and becomes the new module's position.
            AddMenu(point).ShowAt(_canvas, showAtPointer: true);
            e.Handled = true;
            return;
        }
        /// Pressed on the bare canvas: select a cable under the pointer, or start a band selection.
        if (!ReferenceEquals(e.Source, _canvas)) return;
        // A cable within 6 units of the press is selected and clears the module selection.
        // Otherwise a band starts, and the module selection is kept only when Shift, Cmd or Ctrl
        // is held.
        _selectedCable = _cables.HitTest(point);
        if (_selectedCable == null)
        {
            if (!e.KeyModifiers.HasFlag(KeyModifiers.Shift)
                && !e.KeyModifiers.HasFlag(KeyModifiers.Meta)
                && !e.KeyModifiers.HasFlag(KeyModifiers.Control))
                _selection.Clear();
            _bandStart = _bandEnd = point;
            e.Pointer.Capture(_canvas);
        }
        else _selection.Clear();
        UpdateSelection();
        ShowAmountEditor();
        _cables.InvalidateVisual();
    }

    void CanvasMoved(object? sender, PointerEventArgs e)
    {
        // A band selection takes priority over a cable drag.
        if (_bandStart is not null)
        {
            _bandEnd = CanvasPoint(e);
            _cables.InvalidateVisual();
            return;
        }

        if (_dragFrom is null) return;
        _dragPoint = CanvasPoint(e);
        _cables.InvalidateVisual();
    }

    /// <summary>The rubber band's rectangle while dragging, in canvas logical units.</summary>
    internal Rect? Band => _bandStart is { } start && _bandEnd is { } end
        ? new Rect(start, end).Normalize() : null;

    void CanvasReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (Band is { } band)
        {
            _bandStart = _bandEnd = null;
            e.Pointer.Capture(null);
            // A band no more than 3 units in either direction counts as a click and adds nothing.
            // Larger bands add every card whose rectangle touches them and never remove any.
            if (band.Width > 3 || band.Height > 3)
                foreach (var (id, view) in _views)
                {
                    var rect = new Rect(Canvas.GetLeft(view), Canvas.GetTop(view),
                        view.Bounds.Width, view.Bounds.Height);
                    if (rect.Intersects(band)) _selection.Add(id);
                }
            UpdateSelection();
            _cables.InvalidateVisual();
            return;
        }

        if (_dragFrom is not { } from) return;
        _dragFrom = null;
        e.Pointer.Capture(null);
        // Looks for a port within 9 units of the release point. A release elsewhere, or on a port
        // of the same direction, just ends the drag.
        var target = _cables.PortAt(CanvasPoint(e));
        _cables.InvalidateVisual();
        if (target is not { } to || to.Output == from.Output) return;
        // Orders the ends so the output is always the source, whichever end the drag started from.
        var (src, dst) = from.Output ? (from, to) : (to, from);
        Run("modular.connect", new JsonObject
        {
            ["from"] = src.Module,
            ["output"] = src.Port.ToString(CultureInfo.InvariantCulture),
            ["to"] = dst.Module,
            ["input"] = dst.Port.ToString(CultureInfo.InvariantCulture),
        });
    }

    /// <summary>
    /// Ctrl and Cmd both count as the command modifier. Keys that are not used return early, so
    /// they are left unhandled for other controls.
    /// </summary>
    void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.Source is TextBox) return; // Cmd+A / cursor keys belong to the text field.
        var cmd = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        switch (e.Key)
        {
            case Key.A:
                if (!cmd) return;
                SelectAll();
                break;
            case Key.C:
                if (!cmd) return;
                CopySelection();
                break;
            case Key.V:
                if (!cmd) return;
                PasteClipboard();
                break;
            case Key.D:
                if (!cmd) return;
                DuplicateSelection();
                break;
            case Key.OemPlus:
            case Key.Add:
                if (!cmd) return;
                SetZoom(_zoom * 1.25);
                break;
            case Key.OemMinus:
            case Key.Subtract:
                if (!cmd) return;
                SetZoom(_zoom / 1.25);
                break;
            case Key.D0:
            case Key.NumPad0:
                if (!cmd) return;
                SetZoom(1.0);
                break;
            case Key.F:
                // F zooms to fit only when no modifier is held.
                if (e.KeyModifiers != KeyModifiers.None) return;
                ZoomToFit();
                break;
            case Key.Escape:
                _selection.Clear();
                _selectedCable = null;
                ShowAmountEditor();
                UpdateSelection();
                _cables.InvalidateVisual();
                break;
            case Key.Back:
            case Key.Delete:
                // A selected cable is removed before any modules. With nothing selected, Delete is
                // left unhandled.
                if (_selectedCable is { } cable)
                    Run("modular.disconnect", new JsonObject
                    {
                        ["from"] = cable.From,
                        ["output"] = cable.Output.ToString(CultureInfo.InvariantCulture),
                        ["to"] = cable.To,
                        ["input"] = cable.Input.ToString(CultureInfo.InvariantCulture),
                    });
                else if (_selection.Count > 0)
                    DeleteSelection();
                else return;
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Additive mode toggles the module. Plain mode replaces the selection only when the module is
    /// not already in it, so pressing one card of a selected group keeps the whole group for
    /// dragging.
    /// </summary>
    internal void SelectModule(int id, bool additive = false)
    {
        if (additive)
        {
            if (!_selection.Add(id)) _selection.Remove(id);
        }
        else if (!_selection.Contains(id))
        {
            _selection.Clear();
            _selection.Add(id);
        }

        _selectedCable = null;
        ShowAmountEditor();
        UpdateSelection();
        _cables.InvalidateVisual();
    }

    void UpdateSelection()
    {
        // Marks each card with the "selected" class so styles can highlight it.
        foreach (var (id, view) in _views) view.Classes.Set("selected", _selection.Contains(id));
    }

    /// <summary>
    /// Records where each selected card sits now. DragGroup and SnapDelta measure every move from
    /// these origins.
    /// </summary>
    internal void BeginGroupDrag(int anchor)
    {
        _dragOrigins.Clear();
        _dragAnchor = anchor;
        foreach (var id in _selection)
            if (_views.TryGetValue(id, out var view))
                _dragOrigins[id] = new Point(Canvas.GetLeft(view), Canvas.GetTop(view));
    }

    /// <summary>The snapped delta stops one module jumping a whole grid cell ahead while the rest
    /// glide smoothly: they all move by what the anchor module is allowed to.</summary>
    internal Vector SnapDelta(Vector delta, bool free)
    {
        // With snapping off, Alt held or the anchor missing, the delta is only rounded, so (12.6,
        // −3.4) becomes (13, −3). Otherwise the delta is Snap(anchor origin + delta) − anchor
        // origin on each axis.
        if (!s_snap || free || !_dragOrigins.TryGetValue(_dragAnchor, out var origin))
            return new Vector(Math.Round(delta.X), Math.Round(delta.Y));
        return new Vector(ModularGrid.Snap(origin.X + delta.X) - origin.X,
            ModularGrid.Snap(origin.Y + delta.Y) - origin.Y);
    }

    /// <summary>Visual drag only; the position is committed when the gesture ends. Cables attach
    /// to each port's centre, so they follow on every move.</summary>
    internal void DragGroup(Vector delta)
    {
        foreach (var (id, origin) in _dragOrigins)
            if (_views.TryGetValue(id, out var view))
            {
                Canvas.SetLeft(view, Math.Max(0, origin.X + delta.X));
                Canvas.SetTop(view, Math.Max(0, origin.Y + delta.Y));
            }
        _cables.InvalidateVisual();
    }

    internal void EndGroupDrag(Vector delta)
    {
        // A movement under half a unit on both axes counts as a click, so nothing is sent.
        if (_dragOrigins.Count == 0 || (Math.Abs(delta.X) < 0.5 && Math.Abs(delta.Y) < 0.5))
        {
            _dragOrigins.Clear();
            return;
        }

        var ids = _dragOrigins.Keys.ToArray();
        _dragOrigins.Clear();
        foreach (var id in ids)
        {
            var module = _patch.Find(id);
            if (module == null) continue;
            // Updates the local patch with the same rounded, clamped positions before the command,
            // so the cables drawn from _patch agree with the moved cards.
            _patch = _patch.MoveModule(id,
                Math.Max(0, module.X + Math.Round(delta.X)),
                Math.Max(0, module.Y + Math.Round(delta.Y)));
        }

        Run("modular.moveModules", new JsonObject
        {
            ["moduleIds"] = new JsonArray(ids.Select(i => (JsonNode)i).ToArray()),
            ["dx"] = Math.Round(delta.X),
            ["dy"] = Math.Round(delta.Y),
        });
    }

    /// <summary>Exposed parameters' controls, refreshed from the engine on each tick.</summary>
    readonly Dictionary<string, Action<double>> _live = new();

    /// <summary>
    /// Returns the first macro assignment for this module parameter, or null.
    /// </summary>
    internal ModularAssign? AssignOf(int module, string param) =>
        _patch.Assigns.FirstOrDefault(a => a.Module == module && a.Param == param);

    internal ModularExposed? ExposedOf(int module, string param) => _patch.FindExposed(module, param);

    /// <summary>The macro range flyout last opened from a knob's menu.</summary>
    internal Avalonia.Controls.Flyout? RangeFlyoutShown { get; set; }

    /// <summary>Registers how an exposed parameter's control shows the engine's live value.</summary>
    internal void RegisterLive(string paramId, Action<double> show) => _live[paramId] = show;

    /// <summary>
    /// Reads the session's device parameter, which knobs convert back with FromPosition.
    /// </summary>
    internal double ParamPosition(string paramId) => _vm.Session.GetDeviceParam(_track, _device, paramId);

    /// <summary>Expose a catalogue parameter at the end of its device, returning the new parameter's
    /// id so the knob can be pointed at it.</summary>
    internal string? Expose(int module, string param) =>
        (Run("modular.expose", new JsonObject { ["moduleId"] = module, ["param"] = param })?["paramId"])?.GetValue<string>();

    internal void Unexpose(int module, string param) =>
        Run("modular.unexpose", new JsonObject { ["moduleId"] = module, ["param"] = param });

    internal void ShowAutomation(string paramId)
    {
        // Track 0 shows the master lane. An unknown track does nothing. Otherwise automation mode
        // turns on and the lane for this device parameter is shown.
        var from = _track == 0 ? _vm.Master : _vm.Tracks.FirstOrDefault(t => t.Id == _track);
        if (from == null) return;
        _vm.AutomationMode = true;
        from.ShownTarget = AutomationTarget.Device(_device, paramId);
    }

    internal void LearnMidi(string paramId)
    {
        _vm.StartMidiLearn(_track, MidiMapTarget.Device(_device, paramId));
        RefreshMidiOverlay();
    }

    /// <summary>
    /// Uses Execute directly because the command needs separate source and target track and device
    /// keys instead of Args' pair.
    /// </summary>
    internal void MapToMacroRack(ulong rackTrack, ulong rack, int macro, string paramId) =>
        _vm.Execute("macro.map", new JsonObject
        {
            ["sourceTrackId"] = rackTrack, ["sourceDeviceId"] = rack, ["macro"] = macro,
            ["targetTrackId"] = _track, ["targetDeviceId"] = _device, ["param"] = paramId,
        });

    internal void AddModulation(ulong sourceTrack, ulong source, string paramId) =>
        _vm.Execute("modulation.map", new JsonObject
        {
            ["sourceTrackId"] = sourceTrack, ["sourceDeviceId"] = source,
            ["targetTrackId"] = _track, ["targetDeviceId"] = _device, ["param"] = paramId,
        });

    /// <summary>
    /// Lists matching devices on every track and then on the master (track id 0), labelled "Track:
    /// Device" or "Master: Device".
    /// </summary>
    internal IReadOnlyList<(ulong Track, ulong Device, string Name)> ProjectDevices(Func<string, bool> type)
    {
        var project = _vm.Session.Project;
        var result = new List<(ulong, ulong, string)>();
        foreach (var track in project.Tracks)
            foreach (var device in track.Devices.Where(d => type(d.Type)))
                result.Add((track.Id, device.Id, track.Name + ": " + device.Name));
        foreach (var device in project.Master.Devices.Where(d => type(d.Type)))
            result.Add((0UL, device.Id, "Master: " + device.Name));
        return result;
    }

    /// <summary>
    /// Min and max are sent only when given, so assigning without a range leaves it to the command.
    /// </summary>
    internal void AssignMacro(int module, string param, int macro, double? min = null, double? max = null)
    {
        var args = new JsonObject { ["moduleId"] = module, ["param"] = param, ["macro"] = macro };
        if (min != null) args["min"] = min.Value;
        if (max != null) args["max"] = max.Value;
        Run("modular.assignMacro", args);
    }

    internal void UnassignMacro(int module, string param) =>
        Run("modular.unassignMacro", new JsonObject { ["moduleId"] = module, ["param"] = param });

    internal void SetFile(int module, string path) =>
        Run("modular.setFile", new JsonObject { ["moduleId"] = module, ["path"] = path });

    internal void SetVocoderRouting(int module, string preset) =>
        Run("modular.vocoderRouting", new JsonObject { ["moduleId"] = module, ["preset"] = preset });

    /// <summary>Move an instrument module into or out of every voice's chain (right-click a title).</summary>
    internal void SetPost(int module, bool post) =>
        Run("modular.setPost", new JsonObject { ["moduleId"] = module, ["post"] = post });

    internal async Task PickFile(int module)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new()
        {
            Title = "Load Sample",
            AllowMultiple = false,
            FileTypeFilter = [new("Audio") { Patterns = ["*.wav", "*.aif", "*.aiff", "*.flac", "*.mp3", "*.ogg"] }],
        });
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
            SetFile(module, path);
    }

    /// <summary>
    /// Always removes any existing box first. A new box is made only when a cable is selected and
    /// its middle can be found, and it is centred there: 64 × 18, so offset by −32 and −9.
    /// </summary>
    void ShowAmountEditor()
    {
        if (_amountBox is not null)
        {
            _canvas.Children.Remove(_amountBox);
            _amountBox = null;
        }

        if (_selectedCable is not { } cable || _cables.Middle(cable) is not { } mid) return;
        // Tracks the cable's latest amount between changes. The endpoints in each connect command
        // never change.
        ModularCable captured = cable;

        /// The selected cable's amount sits on the cable's middle.
        var box = new DragNumberBox
        {
            Minimum = -100, Maximum = 100, Step = 0.05, FineStep = 0.01, DefaultValue = 1,
            Value = cable.Amount, Width = 64, Height = 18,
            Formatter = v => "×" + v.ToString("0.###", CultureInfo.InvariantCulture),
            Name = "CableAmount",
            Parser = text => NumericInput.Parse(text.Replace("×", "").Trim(), "", null),
        };
        box.Classes.Add("field");
        Hint.SetText(box, "Cable amount: the source is multiplied by it before it is added to the input. "
            + "Drag, click to type, Alt-click: ×1; Delete removes the cable.");
        // Opens one undo group for the whole drag, shared through _gesture with knob gestures.
        box.DragStarted += (_, _) => _gesture ??= _vm.Session.BeginUndoGroup("Cable Amount");
        box.DragCompleted += (_, _) => { _gesture?.Dispose(); _gesture = null; };
        box.ValueChanging += (_, e) =>
        {
            box.Value = e.Value;
            var edited = captured with { Amount = e.Value };
            // Updates the local patch and the selected cable at once, so the ×label and the
            // selection stay current before the engine's reload arrives.
            _patch = _patch.Connect(edited.From, edited.Output, edited.To, edited.Input, edited.Amount);
            _selectedCable = edited;
            Run("modular.connect", new JsonObject
            {
                ["from"] = captured.From,
                ["output"] = captured.Output.ToString(CultureInfo.InvariantCulture),
                ["to"] = captured.To,
                ["input"] = captured.Input.ToString(CultureInfo.InvariantCulture),
                ["amount"] = e.Value,
            });
            captured = edited;
        };

        Canvas.SetLeft(box, mid.X - 32);
        Canvas.SetTop(box, mid.Y - 9);
        _canvas.Children.Add(box);
        _amountBox = box;
    }

    /// <summary>A drag groups its parameter changes into one undoable step.</summary>
    internal void BeginGesture(string label) => _gesture ??= _vm.Session.BeginUndoGroup(label);
    /// <summary>
    /// Closing the group also lets UpdateLights push live values into knobs again.
    /// </summary>
    internal void EndGesture() { _gesture?.Dispose(); _gesture = null; }

    internal void SetParam(int module, string param, double value)
    {
        /// An exposed parameter's value lives in the device parameter, not in the local patch;
        /// its knob follows the engine's readback instead.
        if (ExposedOf(module, param) is null) _patch = _patch.SetParam(module, param, value);
        // The command is sent whether or not the local patch was updated.
        Run("modular.setParam", new JsonObject { ["moduleId"] = module, ["param"] = param, ["value"] = value });
    }

    internal void MoveModule(int module, double x, double y)
    {
        // The local patch keeps the clamped position unrounded, while the command sends it
        // rounded.
        _patch = _patch.MoveModule(module, Math.Max(0, x), Math.Max(0, y));
        Run("modular.moveModule", new JsonObject { ["moduleId"] = module, ["x"] = Math.Round(Math.Max(0, x)), ["y"] = Math.Round(Math.Max(0, y)) });
    }

    internal void RemoveModule(int module) =>
        Run("modular.removeModule", new JsonObject { ["moduleId"] = module });

    /// <summary>
    /// Checks the local patch. Port dots use it to choose their fill when a card is built.
    /// </summary>
    internal bool IsConnected(int module, bool output, int port) =>
        _patch.Cables.Any(c => output ? c.From == module && c.Output == port : c.To == module && c.Input == port);

    /// <summary>
    /// Null when the module has no card or the index is out of range. Cable drawing then skips that
    /// cable.
    /// </summary>
    internal Ellipse? PortControl(int module, bool output, int port) =>
        _views.TryGetValue(module, out var view) ? view.Port(output, port) : null;

    internal void ModuleMoved() => _cables.InvalidateVisual();

    /// <summary>Every module wears one uniform card — a drag handle on top, inputs on the left,
    /// controls in the middle and outputs on the right.</summary>
    sealed class ModuleView : Border
    {
        /// <summary>
        /// The editor that owns this card. The card calls its methods for every edit and reads its
        /// selection and canvas.
        /// </summary>
        readonly ModularEditorWindow _owner;
        readonly ModularModule _module;
        readonly List<Ellipse> _inputs = new(), _outputs = new();
        /// <summary>
        /// Pointer position on the canvas when a title drag starts. It is null when no drag is in
        /// progress.
        /// </summary>
        Point? _grab;
        Point _origin;

        public ModuleView(ModularEditorWindow owner, ModularModule module)
        {
            _owner = owner;
            _module = module;
            Classes.Add("liveSection");
            Classes.Add("modularModule");
            // Each card gets a unique control name built from its module id.
            Name = "Module" + module.Id;
            CornerRadius = new CornerRadius(6);
            Padding = new Thickness(0, 0, 0, 6);
            MinWidth = 120;
            this[!BackgroundProperty] = ModularTheme.Dyn(ModularTheme.DeviceSurface);
            this[!BorderBrushProperty] = ModularTheme.Dyn(ModularTheme.ControlFrame);
            BorderThickness = new Thickness(1);

            var spec = module.Spec;
            ToolTip.SetTip(this, spec.Hint);

            var title = new Border
            {
                Classes = { "deviceTitle" },
                Padding = new Thickness(8, 3, 4, 3),
                CornerRadius = new CornerRadius(6, 6, 0, 0),
                Cursor = new Cursor(StandardCursorType.SizeAll),
            };

            /// A visible delete button on the title bar.
            var remove = new Button
            {
                Content = Icons.Make(IconKind.Close, 8),
                Classes = { "tb" },
                Width = 16, MinWidth = 16, Height = 16,
                Padding = new Thickness(0), FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            Hint.SetText(remove, "Delete the module and its cables.");
            // Removes only this module, whatever is selected.
            remove.Click += (_, _) => owner.RemoveModule(module.Id);

            var titleText = new TextBlock
            {
                Text = spec.Name,
                FontWeight = FontWeight.SemiBold,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
            };

            var titleBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { titleText } };
            // Post modules show a "ONCE" chip next to the title.
            if (module.Post)
            {
                var chip = new TextBlock
                {
                    Text = "ONCE", FontSize = 9, FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center, Name = "PostTag" + module.Id,
                    [!TextBlock.ForegroundProperty] = ModularTheme.Dyn(ModularTheme.ControlOn),
                };
                Hint.SetText(chip, "Runs once for all voices, like everything after Voice Mix. "
                    + "Right-click the title to change.");
                titleBar.Children.Add(chip);
            }
            title.Child = new Grid { ColumnDefinitions = new("*,Auto"), Children = { titleBar, remove } };
            Grid.SetColumn(remove, 1);

            // Only the title bar starts drags and the right-click menu, so knobs in the body keep
            // their own pointer handling.
            title.PointerPressed += TitlePressed;
            title.PointerMoved += TitleMoved;
            title.PointerReleased += TitleReleased;

            var leftPorts = new StackPanel { Spacing = 4, Margin = new Thickness(0, 4, 6, 0) };
            // Ports are added in spec order, so the list index is the port number that cables
            // refer to.
            for (var i = 0; i < spec.Inputs.Count; i++)
                leftPorts.Children.Add(PortRow(spec.Inputs[i], output: false, index: i));

            var rightPorts = new StackPanel { Spacing = 4, Margin = new Thickness(6, 4, 0, 0) };
            for (var i = 0; i < spec.Outputs.Count; i++)
                rightPorts.Children.Add(PortRow(spec.Outputs[i], output: true, index: i));

            /// Bounded so a wide row of knobs wraps instead of pushing the card wider.
            var knobs = new WrapPanel { Orientation = Orientation.Horizontal, MaxWidth = 150, Margin = new Thickness(2, 4, 2, 0) };
            foreach (var p in spec.Params) knobs.Children.Add(Knob(p));

            /// A sample player's file is chosen from the module itself, or dropped onto it.
            if (module.Type == "sample")
            {
                var load = new Button
                {
                    Content = module.File is { } file ? System.IO.Path.GetFileName(file) : "Load Sample…",
                    Classes = { "liveChooser" },
                    Width = 144, Height = 18, FontSize = 9, Padding = new Thickness(4, 0),
                    Name = "SampleFile" + module.Id,
                };
                Hint.SetText(load, "Choose the audio file, or drop one from the browser or Finder onto the module.");
                load.Click += async (_, _) => await owner.PickFile(module.Id);
                knobs.Children.Add(load);
                DragDrop.SetAllowDrop(this, true);
                // Takes the first audio path in the dropped data. Drops without one are ignored.
                AddHandler(DragDrop.DropEvent, (_, e) =>
                {
                    if (DragFormats.AudioPaths(e.DataTransfer).FirstOrDefault() is { } path) owner.SetFile(module.Id, path);
                }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            }

            var body = new Grid
            {
                ColumnDefinitions = new("Auto,*,Auto"),
                Children = { leftPorts, knobs, rightPorts },
            };
            Grid.SetColumn(knobs, 1);
            Grid.SetColumn(rightPorts, 2);

            var stack = new StackPanel();
            stack.Children.Add(title);
            stack.Children.Add(body);
            Child = stack;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var size = base.MeasureOverride(availableSize);
            // Passes both measured dimensions through ModularGrid.Ceil, the same grid helper used
            // for positions.
            return new Size(ModularGrid.Ceil(size.Width), ModularGrid.Ceil(size.Height));
        }

        public Ellipse? Port(bool output, int index)
        {
            var list = output ? _outputs : _inputs;
            // Returns null for an index outside the port list.
            return index >= 0 && index < list.Count ? list[index] : null;
        }

        /// <summary>A port row: the dot a cable leaves or ends in, its label, and for an output a
        /// lamp showing the signal level.</summary>
        Control PortRow(string label, bool output, int index)
        {
            // Connection state is read once, when the port is built. A change to the patch text
            // makes Reload rebuild the card, and with it the fill.
            var connected = _owner.IsConnected(_module.Id, output, index);
            var port = new Ellipse
            {
                Width = 11, Height = 11, StrokeThickness = 2, Cursor = new Cursor(StandardCursorType.Hand),
                Name = $"{(output ? "Out" : "In")}{_module.Id}_{index}",
                [!Shape.FillProperty] = ModularTheme.Dyn(connected ? ModularTheme.ControlOn : ModularTheme.ControlTextBack),
                [!Shape.StrokeProperty] = ModularTheme.Dyn(ModularTheme.ControlOn),
            };
            Hint.SetText(port, output ? $"Output “{label}”: drag to an input to connect."
                : $"Input “{label}”: drag to an output to connect; several cables are summed.");
            port.PointerPressed += (_, e) =>
            {
                // Only a left press starts a cable. StartCable marks the event handled, so the
                // title and canvas handlers do not act on it.
                if (e.GetCurrentPoint(port).Properties.IsLeftButtonPressed)
                    _owner.StartCable(_module.Id, output, index, e);
            };
            (output ? _outputs : _inputs).Add(port);

            var text = new TextBlock { Text = label, FontSize = 9, VerticalAlignment = VerticalAlignment.Center, [!TextBlock.ForegroundProperty] = ModularTheme.Dyn(ModularTheme.DeviceText) };
            Control dot = port;
            if (output)
            {
                /// A lamp lit by the signal present on this output.
                var led = new Ellipse
                {
                    Width = 5, Height = 5, IsHitTestVisible = false, Opacity = 0,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    [!Shape.FillProperty] = ModularTheme.Dyn(ModularTheme.DeviceText),
                };
                _owner.RegisterLed(_module.Id, index, led);
                // The lamp shares the dot's 11×11 panel, so it sits centred on the port. It is not
                // hit-testable, so presses still reach the dot.
                dot = new Panel { Width = 11, Height = 11, Children = { port, led } };
            }

            // The −6 margin on the outer side pushes the dot out onto the card's edge.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(output ? 0 : -6, 0, output ? -6 : 0, 0) };
            if (output) { row.Children.Add(text); row.Children.Add(dot); row.HorizontalAlignment = HorizontalAlignment.Right; }
            else { row.Children.Add(dot); row.Children.Add(text); }
            return row;
        }

        /// <summary>A parameter's control above its label: a channel or choice chooser, or a
        /// 30 px drag dial for a continuous value.</summary>
        Control Knob(ModularParamSpec p)
        {
            // The module's stored value, or, for an exposed parameter, the device parameter
            // converted back with FromPosition.
            var value = _module.Param(p.Id);
            var assign = _owner.AssignOf(_module.Id, p.Id);
            var exposed = _owner.ExposedOf(_module.Id, p.Id);
            /// An exposed knob shows the device parameter's current value.
            if (exposed is not null) value = p.FromPosition(_owner.ParamPosition(exposed.ParamId));

            // Exposed parameters show their device slot as "P" and macro-assigned ones show the
            // macro as "M", each in its own colour.
            var label = new TextBlock
            {
                Text = exposed is not null ? $"{p.Name} · P{exposed.Slot}"
                    : assign is not null ? $"{p.Name} · M{assign.Macro}" : p.Name,
                FontSize = 9, HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 48,
                Name = $"KnobLabel{_module.Id}_{p.Id}",
                [!TextBlock.ForegroundProperty] = ModularTheme.Dyn(exposed is not null ? ModularTheme.Automation : assign is not null ? ModularTheme.ControlOn : ModularTheme.DeviceText),
            };

            Control input;
            if (p.IsChannel)
            {
                var input_ = p.Unit == "in";
                var chooser = new Button
                {
                    Content = ChannelText(p, value, input_),
                    Classes = { "liveChooser" },
                    Width = 48, Height = 18, FontSize = 9, Padding = new Thickness(2, 0),
                    Name = $"Choice{_module.Id}_{p.Id}",
                };
                Hint.SetText(chooser, input_
                    ? "Interface input (DC-coupled) read as volts. Enable inputs and name them in Preferences → Audio."
                    : "Interface output (DC-coupled) for CV, gates or pitch. Enable outputs and name them in Preferences → Audio.");
                chooser.Click += (_, _) =>
                {
                    // In MIDI map mode a click selects the control for mapping, so no menu opens.
                    if (_owner._vm.MidiMapMode) return;
                    var menu = new MenuFlyout();
                    // Read from the module snapshot this card was built with. Reload rebuilds the
                    // card after a change.
                    var current = (int)Math.Round(_module.Param(p.Id));
                    var available = _owner.InterfaceChannels(input_);
                    void Add(string header, int channel, bool open = true)
                    {
                        var item = new MenuItem
                        {
                            Header = header,
                            Icon = channel == current ? Icons.Check() : null,
                            Opacity = open ? 1 : 0.5,
                            Name = $"Channel{_module.Id}_{p.Id}_{channel}",
                        };
                        item.Click += (_, _) =>
                        {
                            chooser.Content = ChannelText(p, channel, input_);
                            _owner.SetParam(_module.Id, p.Id, channel);
                        };
                        menu.Items.Add(item);
                    }
                    /// Off first, then the interface's channels; channels not yet enabled are dimmed.
                    Add("Off", 0);
                    menu.Items.Add(new Separator());
                    // Lists channels 1..min(p.Max, max(available, 8)). With 2 enabled channels and
                    // Max 16 the menu shows 1–8, with 3–8 dimmed. With 12 enabled it shows 1–12,
                    // all active.
                    for (var channel = 1; channel <= Math.Min((int)p.Max, Math.Max(available, 8)); channel++)
                    {
                        var name = ChannelText(p, channel, input_);
                        Add(channel <= available ? name : name + " (enable in Preferences)", channel, channel <= available);
                    }
                    menu.ShowAt(chooser);
                };
                if (exposed is not null) _owner.RegisterLive(exposed.ParamId, position =>
                    chooser.Content = ChannelText(p, p.FromPosition(position), input_));
                input = chooser;
            }
            else if (p.IsChoice)
            {
                var chooser = new Button
                {
                    Content = p.Format(value),
                    Classes = { "liveChooser" },
                    Width = 48, Height = 18, FontSize = 9, Padding = new Thickness(2, 0),
                    Name = $"Choice{_module.Id}_{p.Id}",
                };
                chooser.Click += (_, _) =>
                {
                    if (_owner._vm.MidiMapMode) return;
                    var menu = new MenuFlyout();
                    for (var i = 0; i < p.Labels.Count; i++)
                    {
                        // Choices are numbered from p.Min, so the label at index i sets the value
                        // p.Min + i.
                        var choice = p.Min + i;
                        var item = new MenuItem { Header = p.Labels[i] };
                        item.Click += (_, _) =>
                        {
                            chooser.Content = p.Format(choice);
                            _owner.SetParam(_module.Id, p.Id, choice);
                        };
                        menu.Items.Add(item);
                    }
                    menu.ShowAt(chooser);
                };
                if (exposed is not null) _owner.RegisterLive(exposed.ParamId, position =>
                    chooser.Content = p.Format(p.FromPosition(position)));
                input = chooser;
            }
            else
            {
                // Works on a normalized position from 0 to 1 and converts through the spec. When
                // the range spans zero, the dial's origin is placed at zero's position so it draws
                // from the centre.
                var knob = new DragNumberBox
                {
                    IsDial = true, DialSize = 30, Height = 42, Width = 48,
                    Minimum = 0, Maximum = 1, Step = 0.01, FineStep = 0.001,
                    Value = p.ToPosition(value),
                    DefaultValue = p.ToPosition(p.Default),
                    Origin = p.Min < 0 && p.Max > 0 ? p.ToPosition(0) : 0,
                    Formatter = position => p.Format(p.FromPosition(position)),
                    Name = $"Knob{_module.Id}_{p.Id}",
                };
                Hint.SetText(knob, p.Name + ". Drag (Shift: fine), double-click, Enter or a digit types, Alt-click or Delete resets.");
                // The undo group is labelled with the parameter name only for exposed parameters.
                knob.DragStarted += (_, _) => _owner.BeginGesture(exposed is null
                    ? "Change Module Parameter" : "Change " + p.Name);
                knob.DragCompleted += (_, _) => _owner.EndGesture();
                knob.ValueChanging += (_, e) =>
                {
                    // Sets Value itself before sending the converted value to SetParam.
                    knob.Value = e.Value;
                    _owner.SetParam(_module.Id, p.Id, p.FromPosition(e.Value));
                };
                if (exposed is not null) _owner.RegisterLive(exposed.ParamId, position => knob.Value = position);
                input = knob;
            }

            var cell = new StackPanel { Spacing = 1, Margin = new Thickness(1, 0), Children = { input, label }, Name = $"KnobCell{_module.Id}_{p.Id}" };

            /// Context menu: automation, MIDI learn, macro and modulation actions for this control.
            cell.ContextFlyout = KnobMenu(cell, p, assign, exposed);
            MidiMap.SetControl(cell, "modular");
            // Carries the ids the MIDI map needs, plus a callback that exposes the parameter when
            // a mapping requires a device parameter id.
            cell.DataContext = new ModularKnobRef(_owner._track, _owner._device, _module.Id, p.Id, exposed?.ParamId,
                () => _owner.Expose(_module.Id, p.Id)!);
            if (assign is not null)
                Hint.SetText(cell, $"{p.Name} follows Macro {assign.Macro} "
                    + $"({p.Format(assign.Min)} → {p.Format(assign.Max)}, on the knob's scale). Right-click to change the range.");
            else if (exposed is not null)
                Hint.SetText(cell, $"{p.Name} is device parameter P{exposed.Slot}: automation, MIDI, Macro Rack and modulators move it. Right-click for more.");
            return cell;
        }

        /// <summary>An interface channel option: its number and, when the interface channel has
        /// a name, that name.</summary>
        string ChannelText(ModularParamSpec p, double value, bool input)
        {
            // Rounds to a channel number, and anything ≤ 0 is "Off". Channel 3 with an interface
            // name gives "3" followed by that name, otherwise p.Format(3). Names are looked up
            // with a zero-based index, so channel 3 asks for index 2.
            var channel = (int)Math.Round(value);
            if (channel <= 0) return "Off";
            var name = IoNames.Name(_owner._vm.CurrentAudioIo, input, channel - 1, 1);
            return name.Length > 0 ? $"{channel} {name}" : p.Format(channel);
        }

        MenuFlyout KnobMenu(Control cell, ModularParamSpec p, ModularAssign? assign, ModularExposed? exposed)
        {
            var menu = new MenuFlyout();
            // Rebuilds the items every time the menu opens, so the macro racks and modulators
            // listed follow the current project.
            menu.Opening += (_, _) => { menu.Items.Clear(); FillKnobMenu(menu, cell, p, assign, exposed); };
            FillKnobMenu(menu, cell, p, assign, exposed);
            return menu;
        }

        /// <summary>A macro assignment's range: Min/Max in value units and a flip.</summary>
        internal Avalonia.Controls.Flyout RangeFlyout(ModularParamSpec p, ModularAssign assign)
        {
            static TextBlock Caption(string text) => new()
                { Text = text, FontSize = 9, VerticalAlignment = VerticalAlignment.Center, Width = 30 };
            var key = $"{_module.Id}_{p.Id}";
            var min = assign.Min;
            var max = assign.Max;

            DragNumberBox Field(string name, double value, Action<double> set)
            {
                var box = new DragNumberBox
                {
                    Minimum = 0, Maximum = 1, Step = 0.01, FineStep = 0.001,
                    Value = p.ToPosition(value), DefaultValue = p.ToPosition(value),
                    Width = 72, Height = 18,
                    Formatter = position => p.Format(p.FromPosition(position)),
                };
                box.Classes.Add("field");
                box.Name = name;
                box.DragStarted += (_, _) => _owner.BeginGesture("Set Macro Range");
                box.DragCompleted += (_, _) => _owner.EndGesture();
                box.ValueChanging += (_, e) =>
                {
                    box.Value = e.Value;
                    set(p.FromPosition(e.Value));
                };
                return box;
            }

            void Commit() => _owner.AssignMacro(_module.Id, p.Id, assign.Macro, min, max);

            var minBox = Field("MacroMin" + key, min, v => { min = v; Commit(); });
            var maxBox = Field("MacroMax" + key, max, v => { max = v; Commit(); });

            var invert = new Button
            {
                Content = "Invert", Classes = { "liveTab" }, Height = 18, Padding = new Thickness(6, 0),
                Name = "MacroInvert" + key,
            };
            // Swaps min and max, moves both boxes to their new positions and commits the swapped
            // range.
            invert.Click += (_, _) =>
            {
                (max, min) = (min, max);
                minBox.Value = p.ToPosition(min);
                maxBox.Value = p.ToPosition(max);
                Commit();
            };

            var menu = new StackPanel { Spacing = 4, Margin = new Thickness(8), Children =
            {
                new TextBlock { Text = $"{p.Name} on Macro {assign.Macro}", FontSize = 11, FontWeight = FontWeight.SemiBold },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { Caption("Min"), minBox } },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { Caption("Max"), maxBox } },
                invert,
            } };
            return new Avalonia.Controls.Flyout { Content = menu };
        }

        void FillKnobMenu(MenuFlyout menu, Control cell, ModularParamSpec p, ModularAssign? assign, ModularExposed? exposed)
        {
            var key = $"{_module.Id}_{p.Id}";
            if (assign is not null)
            {
                // A macro-assigned knob's automation and MIDI act on the macro's own "macro{n}"
                // parameter instead of this module's.
                var modulated = "macro" + assign.Macro;
                menu.Items.Add(Item("Show Macro " + assign.Macro + " Automation", () => _owner.ShowAutomation(modulated), "ShowAutomation" + key));
                menu.Items.Add(Item("Map Macro " + assign.Macro + " to MIDI", () => _owner.LearnMidi(modulated), "MapMidi" + key));
                menu.Items.Add(Item("Macro Range…", () =>
                {
                    var flyout = RangeFlyout(p, assign);
                    _owner.RangeFlyoutShown = flyout;
                    flyout.ShowAt(cell);
                }, "MacroRange" + key));
            }
            else
            {
                // Exposes the parameter first to get a device parameter id, then runs the action.
                // Nothing happens when exposing returns no id.
                void WithParam(Action<string> act)
                {
                    if (_owner.Expose(_module.Id, p.Id) is { } id) act(id);
                }
                menu.Items.Add(Item("Show Automation", () => WithParam(_owner.ShowAutomation), "ShowAutomation" + key));
                menu.Items.Add(Item("Map to MIDI", () => WithParam(_owner.LearnMidi), "MapMidi" + key));

                var macroRack = new MenuItem { Header = "Map to Macro Rack", Name = "MapMacroRack" + key };
                foreach (var (track, device, name) in _owner.ProjectDevices(t => t == "macros"))
                {
                    var rack = new MenuItem { Header = name };
                    // Each macro rack offers macros 1 to 8.
                    for (var macro = 1; macro <= 8; macro++)
                    {
                        var m = macro;
                        rack.Items.Add(Item("Macro " + m, () => WithParam(id => _owner.MapToMacroRack(track, device, m, id))));
                    }
                    macroRack.Items.Add(rack);
                }
                if (macroRack.Items.Count == 0)
                    macroRack.Items.Add(new MenuItem { Header = "No Macro Rack in the project", IsEnabled = false });
                menu.Items.Add(macroRack);

                /// Modulators already placed in the project.
                var modRack = new MenuItem { Header = "Add Modulation", Name = "AddModulation" + key };
                // Lists modulator devices other than macro racks, which have their own submenu
                // above.
                foreach (var (track, device, name) in _owner.ProjectDevices(t => DeviceTypes.IsModulator(t) && t != "macros"))
                {
                    modRack.Items.Add(Item(name, () => WithParam(id => _owner.AddModulation(track, device, id))));
                }
                if (modRack.Items.Count == 0)
                    modRack.Items.Add(new MenuItem { Header = "No modulator in the project", IsEnabled = false });
                menu.Items.Add(modRack);
            }

            menu.Items.Add(new Separator());
            // An exposed parameter can only be returned to the patch. The macro assignment items
            // appear only while it is not exposed.
            if (exposed is not null)
                menu.Items.Add(Item("Return to Patch", () => _owner.Unexpose(_module.Id, p.Id), "Unexpose" + key));
            else
            {
                for (var macro = 1; macro <= 8; macro++)
                {
                    var m = macro;
                    var item = new MenuItem
                    {
                        Header = $"Assign to Macro {m}",
                        Icon = assign?.Macro == m ? Icons.Make(IconKind.Check, 9) : null,
                    };
                    // Reassigning to another macro keeps the existing range, or sends none when
                    // there was no assignment.
                    item.Click += (_, _) => _owner.AssignMacro(_module.Id, p.Id, m, assign?.Min, assign?.Max);
                    menu.Items.Add(item);
                }
                if (assign is not null)
                {
                    menu.Items.Add(new Separator());
                    menu.Items.Add(Item("Remove Macro Assignment", () => _owner.UnassignMacro(_module.Id, p.Id)));
                }
            }
        }

        void TitlePressed(object? sender, PointerPressedEventArgs e)
        {
            var point = e.GetCurrentPoint(this).Properties;
            if (e.Source is Button) return; // The delete button owns its own click.

            /// A right-click on a module first selects it (keeping a multi-selection when it is
            /// already part of one), then offers actions for the selection.
            if (point.IsRightButtonPressed)
            {
                // Right-clicking a module outside the selection selects only that module, so the
                // menu acts on what was clicked.
                if (!_owner._selection.Contains(_module.Id)) _owner.SelectModule(_module.Id);
                var menu = new MenuFlyout();
                menu.Items.Add(Item("Duplicate", _owner.DuplicateSelection));
                menu.Items.Add(Item("Copy", _owner.CopySelection));
                menu.Items.Add(Item("Delete", _owner.DeleteSelection));

                if (_module.Type == "vocoder")
                {
                    var routing = new MenuItem { Header = "Band Routing", Name = $"VocoderRouting{_module.Id}" };
                    foreach (var preset in ModularCatalog.VocoderRoutings)
                        routing.Items.Add(Item(preset, () => _owner.SetVocoderRouting(_module.Id, preset)));
                    menu.Items.Add(new Separator());
                    menu.Items.Add(routing);
                }

                /// In an instrument, a module can run once for all voices instead of per voice.
                if (_owner._device == 0)
                {
                    menu.Items.Add(new Separator());
                    var post = new MenuItem
                    {
                        Header = "Run Once for All Voices",
                        Icon = _module.Post ? Icons.Make(IconKind.Check, 9) : null,
                        Name = $"PostItem{_module.Id}"
                    };
                    post.Click += (_, _) => _owner.SetPost(_module.Id, !_module.Post);
                    menu.Items.Add(post);
                }

                menu.ShowAt(this, showAtPointer: true);
                e.Handled = true;
                return;
            }

            if (!point.IsLeftButtonPressed) return;
            // Shift, Cmd or Ctrl makes the click toggle the module instead of replacing the
            // selection.
            var additive = e.KeyModifiers.HasFlag(KeyModifiers.Shift)
                || e.KeyModifiers.HasFlag(KeyModifiers.Meta) || e.KeyModifiers.HasFlag(KeyModifiers.Control);
            _owner.SelectModule(_module.Id, additive);
            /// A module toggled off does not drag.
            if (!_owner._selection.Contains(_module.Id)) { e.Handled = true; return; }
            _grab = e.GetPosition(_owner._canvas);
            _origin = new Point(Canvas.GetLeft(this), Canvas.GetTop(this));
            _owner.BeginGroupDrag(_module.Id);
            // Captures the pointer on the title so moves keep arriving even when the pointer
            // leaves the card.
            e.Pointer.Capture((Control)sender!);
            e.Handled = true;
        }

        void TitleMoved(object? sender, PointerEventArgs e)
        {
            if (_grab is not { } grab) return;
            // Measures the delta from the grab point on the canvas. Alt turns snapping off for
            // this move.
            _owner.DragGroup(_owner.SnapDelta(e.GetPosition(_owner._canvas) - grab, e.KeyModifiers.HasFlag(KeyModifiers.Alt)));
        }

        void TitleReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (_grab is not { } grab) return;
            /// The committed delta is recomputed at release and snapped like the preview.
            _grab = null;
            e.Pointer.Capture(null);
            // Clears the grab before committing, so a late move event does not drag again.
            _owner.EndGroupDrag(_owner.SnapDelta(e.GetPosition(_owner._canvas) - grab, e.KeyModifiers.HasFlag(KeyModifiers.Alt)));
        }
    }

    /// <summary>Faint square grid lines, every fifth line stronger, shown only while snapping is on.</summary>
    sealed class GridLayer(ModularEditorWindow owner) : Control
    {
        /// <summary>
        /// Looks up the theme brush "Nd.Brush." + name for the current theme variant, falling back
        /// to gray when it is missing.
        /// </summary>
        IBrush Brush(string name) =>
            this.TryFindResource("Nd.Brush." + name, ActualThemeVariant, out var value) && value is IBrush b ? b : Brushes.Gray;

        public override void Render(DrawingContext context)
        {
            var size = Bounds.Size;
            // Fills the background even with snapping off, when no lines are drawn.
            context.FillRectangle(Brush("DeviceChain"), new Rect(size));
            if (!s_snap) return;
            /// The line weight stays one pixel whatever the zoom.
            var color = Brush("DeviceText");
            // Pen width is 1 divided by the zoom, so lines stay one screen pixel wide after
            // scaling. At zoom 2 the width is 0.5 units.
            var minor = new Pen(color, 1.0 / owner._zoom);
            var major = new Pen(color, 1.0 / owner._zoom);
            using (context.PushOpacity(.06)) Lines(minor, false);
            using (context.PushOpacity(.13)) Lines(major, true);

            void Lines(Pen pen, bool majors)
            {
                // Lines are 20 units apart. The check reads as (x mod 5 == 0) == majors, so every
                // fifth line (x = 5 at 100 units) is drawn in the stronger pass and the others in
                // the faint one.
                for (var x = 1; x * 20.0 < size.Width; x++)
                    if (x % 5 == 0 == majors)
                        context.DrawLine(pen, new Point(x * 20.0, 0), new Point(x * 20.0, size.Height));
                for (var y = 1; y * 20.0 < size.Height; y++)
                    if (y % 5 == 0 == majors)
                        context.DrawLine(pen, new Point(0, y * 20.0), new Point(size.Width, y * 20.0));
            }
        }
    }

    /// <summary>Cables drawn over the module views. Redrawn whenever a module moves or the patch reloads.</summary>
    sealed class CableLayer(ModularEditorWindow owner) : Control
    {
        /// <summary>
        /// Looks up the theme brush "Nd.Brush." + name, falling back to gray.
        /// </summary>
        IBrush Brush(string name) =>
            this.TryFindResource("Nd.Brush." + name, ActualThemeVariant, out var value) && value is IBrush b ? b : Brushes.Gray;

        /// A port's centre in canvas coordinates.
        public Point? Center(int module, bool output, int port)
        {
            // Converts the centre of the dot to canvas coordinates. It is null when the card or
            // port is missing, or when the dot cannot be mapped to the canvas.
            if (owner.PortControl(module, output, port) is not { } dot)
                return null;
            return dot.TranslatePoint(new Point(dot.Bounds.Width / 2, dot.Bounds.Height / 2), owner._canvas);
        }

        /// The point halfway along a cable's curve.
        public Point? Middle(ModularCable cable)
        {
            if (Ends(cable) is not { } ends) return null;
            return Bezier(ends.From, ends.To, .5);
        }

        /// <summary>
        /// Uses the same control points as Draw, so hit tests and the amount editor match the drawn
        /// curve. From (0, 0) to (200, 100) the handles are 100 long, and the point at t = 0.5 is
        /// (100, 50).
        /// </summary>
        static Point Bezier(Point from, Point to, double t)
        {
            // Horizontal handles at least 40 long make short or backward cables bow out instead of
            // folding flat.
            var control = Math.Max(40, Math.Abs(to.X - from.X) / 2);
            var a = new Point(from.X + control, from.Y);
            var b = new Point(to.X - control, to.Y);
            var u = 1 - t;
            return from * (u * u * u) + a * (3 * u * u * t) + b * (3 * u * t * t) + to * (t * t * t);
        }

        (Point From, Point To)? Ends(ModularCable c)
        {
            if (Center(c.From, true, c.Output) is not { } from || Center(c.To, false, c.Input) is not { } to) return null;
            return (from, to);
        }

        /// The cable lying under a press, if any — clicking a wire selects it.
        public ModularCable? HitTest(Point p, double tolerance = 6)
        {
            // Samples 41 points along every cable and keeps the sample closest to the press if it
            // is under 6 units away. Strict less-than means the earlier cable wins a tie.
            ModularCable? best = null;
            var bestDistance = tolerance;
            foreach (var cable in owner._patch.Cables)
            {
                if (Ends(cable) is not { } ends) continue;
                for (var i = 0; i <= 40; i++)
                {
                    var point = Bezier(ends.From, ends.To, i / 40d);
                    var distance = Point.Distance(point, p);
                    if (distance < bestDistance) { bestDistance = distance; best = cable; }
                }
            }
            return best;
        }

        public (int Module, bool Output, int Port)? PortAt(Point p)
        {
            // Returns the first port within 9 units, checking each module's inputs before its
            // outputs.
            foreach (var module in owner._patch.Modules)
                foreach (var output in new[] { false, true })
                {
                    var count = output ? module.Spec.Outputs.Count : module.Spec.Inputs.Count;
                    for (var port = 0; port < count; port++)
                        if (Center(module.Id, output, port) is { } point && Point.Distance(point, p) <= 9)
                            return (module.Id, output, port);
                }
            return null;
        }

        public override void Render(DrawingContext context)
        {
            var idle = Brush("ControlOn");
            var audio = Brush("DisplayAccent2");
            var modulation = Brush("Modulation");
            var highlight = Brush("DeviceText");
            foreach (var cable in owner._patch.Cables)
            {
                if (Ends(cable) is not { } ends) continue;
                var (from, to) = ends;

                /// The cable's colour follows the kind of signal its source port carries.
                var signal = owner._patch.Find(cable.From) is { } source
                    ? ModularCatalog.Signal(source.Type, cable.Output) : ModularSignal.Audio;
                var selected = owner._selectedCable is { } sel && Same(sel, cable);
                var tint = signal == ModularSignal.Control ? modulation
                    : signal == ModularSignal.Gate ? audio : idle;
                // A selected cable gets a 5-unit highlight beneath a 3-unit coloured line.
                if (selected)
                    Draw(context, from, to, new Pen(highlight, 5) { LineCap = PenLineCap.Round });
                Draw(context, from, to, new Pen(tint, selected ? 3 : 2) { LineCap = PenLineCap.Round });

                /// A cable's amount other than ×1 is written at its middle.
                if (Math.Abs(cable.Amount - 1) > 1e-9 && !selected)
                {
                    var middle = Bezier(from, to, 0.5);
                    var text = new FormattedText("×" + cable.Amount.ToString("0.##", CultureInfo.InvariantCulture),
                        CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typography.Regular, 9, highlight);
                    context.DrawText(text, new Point(middle.X - text.Width / 2, middle.Y - text.Height - 2));
                }
            }

            if (owner._dragFrom is { } drag && Center(drag.Module, drag.Output, drag.Port) is { } a)
            {
                var b = owner._dragPoint;
                var pen = new Pen(highlight, 2, new DashStyle([3, 3], 0)) { LineCap = PenLineCap.Round };
                // Always draws from the output end to the input end, so the dashed preview bends
                // the same way the finished cable will.
                Draw(context, drag.Output ? a : b, drag.Output ? b : a, pen);
            }

            /// The selection rectangle, drawn over the cables and modules alike.
            if (owner.Band is { } band)
            {
                // Uses a 6 % white fill and a dashed outline in the text brush.
                context.DrawRectangle(new SolidColorBrush(Colors.White, .06),
                    new Pen(highlight, 1, new DashStyle([3, 3], 0)), band);
            }
        }

        static void Draw(DrawingContext context, Point from, Point to, Pen pen)
        {
            // Builds an open cubic curve whose handles match Bezier. It is stroked only, never
            // filled.
            var control = Math.Max(40, Math.Abs(to.X - from.X) / 2);
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                ctx.BeginFigure(from, false);
                ctx.CubicBezierTo(new Point(from.X + control, from.Y), new Point(to.X - control, to.Y), to, true);
                ctx.EndFigure(false);
            }
            context.DrawGeometry(null, pen, geometry);
        }
    }

    /// <summary>
    /// A browser row for one module spec. It is kept apart from the string headings so the template
    /// and the Enter and double-click handlers can tell the two apart.
    /// </summary>
    sealed record ModuleEntry(ModularModuleSpec Spec)
    {
        /// <summary>
        /// Returns the module's name wherever the entry is shown as text.
        /// </summary>
        public override string ToString() => Spec.Name;
    }
}
