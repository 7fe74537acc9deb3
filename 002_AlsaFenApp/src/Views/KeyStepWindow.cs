/*
 * Builds a three-page editor window for a step-sequencer keyboard controller and keeps it in step
 * with the session's copy of the device. Every user action becomes a named command with JSON
 * arguments, sent through the main view model. Synchronous commands go through Execute and long
 * device transfers go through ExecuteAsync, which sets a busy flag that disables the settings
 * views until the call ends. After any change, UpdateAll repaints the status line, the global
 * settings, the sync toggles and the current pattern from session state. The set of pattern
 * indices edited locally drives the picker's markers and the "Send Changed" action.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core;
using AlsaFen.Core.KeyStep;
using AlsaFen.Core.Model;
using AlsaFen.App.ViewModels;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Text.Json.Nodes;
using Panel = Avalonia.Controls.Panel;

namespace AlsaFen.App.Views;

/// <summary>
/// An editor for the KeyStep 37 mk2: Live has its clock sync, transport and knob control;
/// the sequencer has its 64 patterns, their notes and per-pattern settings; the device page
/// has the global settings, which can also be exported and imported.
/// </summary>
public sealed class KeyStepWindow : Window
{
    /// <summary>
    /// At most one window exists at a time; ShowFor reuses it or replaces it, and the Closed
    /// handler clears it.
    /// </summary>
    private static KeyStepWindow? _open;

    private readonly MainViewModel _vm;
    private readonly TextBlock _status;
    private readonly ToggleButton _liveTab, _seqTab, _deviceTab;
    private readonly ContentControl _page;
    private readonly Control _livePage, _sequencerPage, _devicePage;

    private readonly KeyStepLiveView _liveView;
    /// <summary>
    /// True while an async device command is running; UpdateAll shows it as a trailing ellipsis in
    /// the status and uses it to disable the global views and CC banks.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// The pattern index chosen in the picker; every sequencer command uses it unless an explicit
    /// index is passed.
    /// </summary>
    public int Pattern => _picker.Pattern;

    public KeyStepStepGrid StepGrid => _grid;
    public KeyStepLiveView LiveView => _liveView;
    public IReadOnlySet<int> Modified => _modified;
    private readonly KeyStepPatternPicker _picker = new();
    /// <summary>
    /// Used both as the grid's minimum height and in the sequencer page's Fit calculation, so the
    /// two stay consistent.
    /// </summary>
    public const double StepGridMinHeight = 180;
    private readonly KeyStepStepGrid _grid = new() { MinHeight = StepGridMinHeight };
    private readonly KeyStepCcBanks _ccBanks = new();
    private readonly List<KeyStepParamView> _globalViews = [], _patternViews = [];
    private readonly KeyStepSyncDiagram _sync = new();
    private readonly KeyStepScaleKeyboard _globalScale = new("KeyStep.GlobalScaleKeys"), _patternScale = new("KeyStep.PatternScaleKeys");

    /// <summary>
    /// The sync, transport and knob toggles are built by Tab, so they share the tab look; UpdateAll
    /// sets their checked state from the session rather than trusting the click.
    /// </summary>
    private readonly ToggleButton _syncOff = Tab("Off", "KeyStepSyncOff"),
        _syncLead = Tab("DAW leads", "KeyStepSyncLead"),
        _syncFollow = Tab("KeyStep leads", "KeyStepSyncFollow"),
        _transport = Tab("Start/Stop from KeyStep", "KeyStepFollowTransport"),
        _knobs = Tab("Knobs control device", "KeyStepKnobs");
    private readonly TextBlock _knobDevice = new()
    {
        FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Name = "KeyStepKnobDevice", Margin = new Thickness(6, 0),
    };
    /// <summary>
    /// Pattern indices edited here (steps, settings, clear, clip import, file load) that have not
    /// since been read from or written to the device.
    /// </summary>
    private readonly HashSet<int> _modified = [];
    /// <summary>
    /// Repaints the live view at 50 ms intervals (20 times a second), but only while the live page
    /// is shown.
    /// </summary>
    private readonly DispatcherTimer _timer;

    /// <summary>
    /// A second call for the same view model only brings the existing window forward. A call for a
    /// different view model closes the old window first, so two windows never edit through
    /// different sessions.
    /// </summary>
    public static KeyStepWindow ShowFor(Window? owner, MainViewModel vm)
    {
        if (_open is { } open && ReferenceEquals(open._vm, vm))
        {
            open.Activate();
            return open;
        }
        // Closing fires the old window's Closed handler, which only clears _open if it still
        // points at that window; the new window is stored right after.
        _open?.Close();
        var window = new KeyStepWindow(vm);
        _open = window;
        if (owner is not null) window.Show(owner); else window.Show();
        return window;
    }

    /// <summary>
    /// Sync toggles and page tabs share this factory; the Name lets each control be found by name.
    /// </summary>
    private static ToggleButton Tab(string text, string name) => new()
    {
        Content = text,
        Classes = { "liveTab" },
        Name = name,
        MinWidth = 84,
    };

    private KeyStepWindow(MainViewModel vm)
    {
        _vm = vm;
        Title = "KeyStep 37 mk2";
        Width = 1180; Height = 760; MinWidth = 820; MinHeight = 560;
        // Binding to a dynamic resource lets the background follow theme resource changes instead
        // of being fixed at construction.
        this[!BackgroundProperty] = new DynamicResourceExtension("Nd.Brush.DeviceChain");

        _status = new TextBlock { FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Name = "KeyStepStatus", TextTrimming = TextTrimming.CharacterEllipsis };
        _liveTab = Tab("Live", "KeyStepTabLive");
        _seqTab = Tab("Sequencer", "KeyStepTabSequencer");
        _deviceTab = Tab("Device", "KeyStepTabDevice");

        // Detect runs synchronously through Run, which refreshes the whole window afterwards.
        var detect = Button("Detect", "KeyStepDetect", "Look for the KeyStep MIDI port now.",
            () => Run("keystep.detect"));
        _liveTab.Click += (_, _) => ShowPage(0);
        _seqTab.Click += (_, _) => ShowPage(1);
        _deviceTab.Click += (_, _) => ShowPage(2);

        // All three pages are built once; a tab switch only swaps which one is shown.
        var header = new DockPanel { Margin = new Thickness(8, 6), LastChildFill = true };
        // The tab strip is docked left and LastChildFill lets the status text take the remaining
        // width, where it trims with an ellipsis.
        header.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 4,
            Children = { _liveTab, _seqTab, _deviceTab, Gap(), detect },
        });
        header.Children.Add(_status);
        DockPanel.SetDock(header.Children[0], Dock.Left);
        _status.Margin = new Thickness(12, 0, 0, 0);

        // The pages must be built after the live view exists and after the fields they attach to,
        // since BuildLive adds _liveView to its panel.
        _liveView = new KeyStepLiveView { Live = vm.Session.KeyStepLive };
        _livePage = BuildLive();
        _sequencerPage = BuildSequencer();
        _devicePage = BuildDevice();

        _page = new ContentControl();
        Content = new DockPanel { Children = { header, _page } };
        DockPanel.SetDock(header, Dock.Top);

        // The picker asks PatternState for each index to draw its exists/modified/sounding
        // markers.
        _picker.State = PatternState;
        _picker.Selected += _ => ShowPattern();
        _grid.StepEdited += (step, notes) => EditStep(step, notes);
        // The grid reports a step count, but the length parameter takes one less: a 16-step grid
        // sends index 15.
        _grid.LengthEdited += length => SetPatternParam(KeyStepParameters.FindPattern("length"), length - 1);
        vm.Session.KeyStepChanged += OnKeyStepChanged;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _timer.Tick += (_, _) => { if (_page.Content == _livePage) _liveView.Refresh(); };
        _timer.Start();
        // Unsubscribing from the session event keeps a closed window from being reached by later
        // device changes.
        Closed += (_, _) =>
        {
            _timer.Stop();
            vm.Session.KeyStepChanged -= OnKeyStepChanged;
            if (_open == this) _open = null;
        };
        // Opens on the sequencer when the device is connected, otherwise on the device page, where
        // the status explains what is missing.
        ShowPage(vm.Session.KeyStep.Connected ? 1 : 2);
        UpdateAll();
        // Settings are read automatically only on first open with a connected device and an empty
        // settings cache; later opens reuse what is cached.
        Opened += async (_, _) => { if (vm.Session.KeyStep.Connected && vm.Session.KeyStep.Settings.Count == 0) await ReadSettings(); };
    }

    /// <summary>
    /// Only one tab is checked at a time; any value other than 0 or 1 falls through to the device
    /// page.
    /// </summary>
    public void ShowPage(int page)
    {
        _liveTab.IsChecked = page == 0;
        _seqTab.IsChecked = page == 1;
        _deviceTab.IsChecked = page == 2;
        _page.Content = page switch { 0 => _livePage, 1 => _sequencerPage, _ => _devicePage };
    }

    // -------------------------------------------------------------------- live page

    private Control BuildLive()
    {
        // Hints are attached here rather than in Tab because only these toggles carry explanations
        // of sync behaviour.
        Hint.SetText(_syncOff, "No MIDI Clock between GAS Music Studio and the KeyStep.");
        Hint.SetText(_syncLead, "GAS Music Studio sends MIDI Clock, Start/Stop and Song Position to the KeyStep: its sequencer and arpeggiator follow the project tempo. Set Clock Receive on the KeyStep to USB or Auto.");
        Hint.SetText(_syncFollow, "The KeyStep's MIDI Clock sets the project tempo (Clock Send on the KeyStep).");
        Hint.SetText(_transport, "Play / Stop on the KeyStep start and stop the transport (not while the DAW leads).");
        Hint.SetText(_knobs, "Knobs 1–4 control parameters 1–4 of the first device on the selected track; Banks B–D give parameters 5–16. Their CCs then do not reach the tracks.");

        // Each mode button sends its mode, then SaveSync reads the resulting session state back
        // and repaints, so the checked toggle always reflects what the session accepted.
        _syncOff.Click += (_, _) => SetSync("off");
        _syncLead.Click += (_, _) => SetSync("lead");
        _syncFollow.Click += (_, _) => SetSync("follow");
        // The toggle has already flipped when Click fires, so IsChecked is the new requested
        // state.
        _transport.Click += (_, _) =>
        {
            Run("keystep.setSync", new JsonObject { ["transport"] = _transport.IsChecked == true });
            SaveSync();
        };
        _knobs.Click += (_, _) =>
        {
            Run("keystep.setKnobs", new JsonObject { ["enabled"] = _knobs.IsChecked == true });
            SaveSync();
        };

        var sync = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(8, 2, 8, 4),
            Children =
            {
                new TextBlock { Text = "MIDI Clock", FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) },
                _syncOff, _syncLead, _syncFollow,
                Gap(),
                _transport,
                Gap(),
                _knobs,
                _knobDevice,
            },
        };
        var page = new DockPanel { Children = { sync, _liveView } };
        DockPanel.SetDock(sync, Dock.Top);
        return page;
    }

    /// <summary>
    /// Sends the sync mode, then persists it.
    /// </summary>
    private void SetSync(string mode)
    {
        Run("keystep.setSync", new JsonObject { ["mode"] = mode });
        SaveSync();
    }

    /// <summary>
    /// Persists the session's current sync state, not the requested one, into the app settings. The
    /// sync enum name is stored in lower case, so Follow becomes "follow". It ends with UpdateAll
    /// so the toggles match what was saved.
    /// </summary>
    private void SaveSync()
    {
        var s = _vm.Session;
        _vm.Settings.KeyStep.Sync = s.KeyStepSync.ToString().ToLowerInvariant();
        _vm.Settings.KeyStep.FollowTransport = s.KeyStepFollowTransport;
        _vm.Settings.KeyStep.Knobs = s.KeyStepKnobs;
        _vm.SaveSettings();
        UpdateAll();
    }

    // ------------------------------------------------------------- sequencer page

    private Control BuildSequencer()
    {
        // The toolbar wraps beside the picker; the edit settings below it wrap
        // within the page width.
        var toolbar = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(12, 0, 0, 0),
            Children =
        {
            Button("Read", "KeyStepReadPattern", "Read this pattern from the KeyStep.",
                () => _ = ReadPattern(Pattern)),
            Button("Send", "KeyStepSendPattern", "Send this pattern to the KeyStep (overwrites it there).",
                () => _ = SendPattern(Pattern)),
            Button("Read All", "KeyStepReadAll", "Read all 64 patterns (about two minutes).",
                () => _ = ReadAll()),
            Button("Send Changed", "KeyStepSendChanged", "Send every pattern changed here.",
                () => _ = SendChanged()),
            Button("To Clip", "KeyStepToClip",
                "Make a MIDI clip of this pattern: in the selected Session slot, else on the selected MIDI track at the insert marker.",
                ToClip),
            Button("From Clip", "KeyStepFromClip", "Fill this pattern from the selected MIDI clip (not sent until Send).",
                FromClip),
            Button("Clear", "KeyStepClearPattern", "Remove all notes from this pattern (not sent until Send).",
                () => Run("keystep.clearSequence", PatternArgs())),
            Button("Open…", "KeyStepOpenPatterns", "Load patterns from a .kspattern file.",
                () => _ = OpenPatterns()),
            Button("Save…", "KeyStepSavePatterns", "Save the patterns read or edited here to a .kspattern file.",
                () => _ = SavePatterns()),
        },
        };
        // The picker is docked left and the toolbar fills the rest, wrapping beside it when the
        // window is narrow.
        var top = new DockPanel { Margin = new Thickness(8, 4) };
        top.Children.Add(_picker);
        top.Children.Add(toolbar);
        DockPanel.SetDock(_picker, Dock.Left);

        var settings = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
        // PatternSections is enumerated only here; enumerating it again would subscribe its scale
        // handlers a second time and add duplicate views to _patternViews.
        foreach (var (heading, parameters) in PatternSections())
            settings.Children.Add(Section(heading, parameters));
        // Horizontal scrolling is disabled so the settings WrapPanel wraps to the page width
        // instead of growing sideways.
        var bottom = new ScrollViewer
        {
            Name = "KeyStepPatternSettings",
            Content = settings,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };
        var grid = new Border
        {
            Child = _grid,
            Margin = new Thickness(8, 0),
            BorderThickness = new Thickness(1),
        };
        grid[!Border.BorderBrushProperty] = new DynamicResourceExtension("Nd.Brush.Border");
        var page = new DockPanel { Children = { top, bottom, grid } };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);

        // The vertical space belongs to the step grid: every settings section wraps
        // inside the page width, and only the grid grows with the window. Once its
        // minimum rows no longer fit, the bottom becomes scrollable.
        void Fit()
        {
            // The settings area gets whatever height remains after the toolbar, the grid's minimum
            // and the grid border. For example, a 700 px page with a 40 px toolbar and 1 px
            // borders leaves 700 − 40 − 180 − 2 = 478 px. Max(0, …) keeps it from going negative
            // on tiny windows.
            var free = Math.Max(0,
                page.Bounds.Height - top.Bounds.Height
                - StepGridMinHeight - grid.BorderThickness.Top - grid.BorderThickness.Bottom);
            // Skips updates before the first layout (zero height) and changes under half a pixel,
            // so setting MaxHeight does not keep retriggering layout.
            if (page.Bounds.Height > 0 && Math.Abs(bottom.MaxHeight - free) > 0.5)
                bottom.MaxHeight = free;
        }
        // Both the page and the toolbar can change height, since the toolbar wraps, so either one
        // refits the bottom area.
        page.SizeChanged += (_, _) => Fit();
        top.SizeChanged += (_, _) => Fit();

        return page;
    }

    /// <summary>Every settings section of the pattern page, with the layout chosen for each setting.</summary>
    private IEnumerable<(string Heading, IEnumerable<Control> Controls)> PatternSections()
    {
        // The pattern keyboard's root click goes through the same path as the root stepper;
        // user-scale step clicks toggle a per-degree setting.
        _patternScale.RootClicked += root => SetPatternParam(KeyStepParameters.FindPattern("root"), root);
        _patternScale.UserStepClicked += UserStepClicked;

        // Each KeyStepParam call both builds a view and registers it in _patternViews; because
        // this is an iterator, that happens only as the caller enumerates.
        yield return ("Timing", new Control[]
        {
            KeyStepParam("tempo"), KeyStepParam("swing"),
            KeyStepParam("timeDivision", KeyStepStyle.Grid, 8),
        });
        yield return ("Seq Settings", new Control[]
        {
            KeyStepParam("gate"), KeyStepParam("spice"), KeyStepParam("length"),
        });
        yield return ("Pattern Scale", new Control[]
        {
            KeyStepParam("scale", KeyStepStyle.Stepper),
            KeyStepParam("root", KeyStepStyle.Stepper),
            _patternScale,
        });
        yield return ("Pattern Chord", new Control[]
        {
            KeyStepParam("chord.preset", KeyStepStyle.Grid, 7),
            KeyStepParam("chord.spread", KeyStepStyle.Stepper),
            KeyStepParam("chord.strumMs"),
            KeyStepParam("chord.strumSync", KeyStepStyle.Stepper),
            KeyStepParam("chord.strumType", KeyStepStyle.Segments),
            KeyStepParam("chord.voicing", KeyStepStyle.Segments),
        });
        yield return ("Program Change", new Control[]
        {
            KeyStepParam("bankMsb"), KeyStepParam("bankLsb"), KeyStepParam("program"),
        });
    }

    // ---------------------------------------------------------------- device page

    private Control BuildDevice()
    {
        // How each global setting is shown; settings not listed here use the default
        // view, and those the catalogue does not name yet appear under "Other".
        var styles = new Dictionary<string, (KeyStepStyle Style, int Columns)>
        {
            // The second value is the column count for Grid style; styles that ignore columns use
            // 0.
            ["midi.outputChannel"] = (KeyStepStyle.Grid, 8),
            ["midi.inputChannel"] = (KeyStepStyle.Grid, 9),
            ["midi.keyboardChannel"] = (KeyStepStyle.Grid, 9),
            ["sync.inType"] = (KeyStepStyle.Pulses, 0),
            ["sync.outType"] = (KeyStepStyle.Pulses, 0),
            ["sync.clockReceive"] = (KeyStepStyle.Segments, 0),
            ["cv.pitchReference"] = (KeyStepStyle.PitchRef, 0),
            ["cv.gateFormat"] = (KeyStepStyle.GateShape, 0),
            ["cv.mod1Source"] = (KeyStepStyle.Grid, 4),
            ["cv.mod2Source"] = (KeyStepStyle.Grid, 4),
            ["cv.mod1MaxVolt"] = (KeyStepStyle.Volts, 0),
            ["cv.mod2MaxVolt"] = (KeyStepStyle.Volts, 0),
            ["controls.velocityCurve"] = (KeyStepStyle.Curve, 0),
            ["controls.aftertouchCurve"] = (KeyStepStyle.Curve, 0),
            ["controls.aftertouchSensitivity"] = (KeyStepStyle.Levels, 0),
            ["misc.ledIntensity"] = (KeyStepStyle.Levels, 0),
            ["scale.globalScale"] = (KeyStepStyle.Stepper, 0),
            ["scale.globalRoot"] = (KeyStepStyle.Stepper, 0),
        };

        var page = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(8, 4),
            Children =
            {
                Button("Read Settings", "KeyStepReadSettings", "Read all device settings from the KeyStep.",
                    async () => await ReadSettings()),
                Button("Export…", "KeyStepExportSettings", "Save the device settings as a MIDI Control Center file (.keystep2_ds).",
                    async () => await ExportSettings()),
                Button("Import…", "KeyStepImportSettings", "Send a MIDI Control Center settings file (.keystep2_ds) to the KeyStep.",
                    async () => await ImportSettings()),
                new TextBlock { Text = "Changes are sent to the KeyStep at once.",
                    FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0) },
            },
        };

        // CC bank edits arrive by parameter id and are matched against the global catalogue by
        // that id.
        _ccBanks.Changed += (id, cc) =>
            SetGlobal(KeyStepParameters.Global.First(p => p.Id == id), cc);
        _sync.ReceiveClicked += index => SetGlobal(KeyStepParameters.FindGlobal("sync.clockReceive"), index);
        _globalScale.RootClicked += root => SetGlobal(KeyStepParameters.FindGlobal("scale.globalRoot"), root);

        // Sections appear in catalogue order; each becomes one bordered block in the wrapping
        // page.
        foreach (var section in KeyStepParameters.GlobalSections)
        {
            // All CC bank sections share one view, shown in place of the first.
            if (section.StartsWith("CC Bank ", StringComparison.Ordinal))
            {
                // Only the "CC Bank A" section adds the shared bank view, so it appears once,
                // where the first bank would have been; the other bank sections add nothing.
                if (section == "CC Bank A") page.Children.Add(Section("CC Banks", [_ccBanks]));
                continue;
            }
            var controls = new List<Control>();
            // The Sync section starts with the diagram, and the Scale section ends with the
            // keyboard, around the ordinary parameter views.
            if (section == "Sync") controls.Add(_sync);
            foreach (var p in KeyStepParameters.Global.Where(p => p.Section == section))
            {
                // Keys missing from the styles table get the default tuple: the enum's default
                // style and 0 columns.
                var (style, columns) = styles.GetValueOrDefault(p.Key);
                var view = new KeyStepParamView(p, style, columns);
                view.Changed += index => SetGlobal(view.Param, index);
                _globalViews.Add(view);
                controls.Add(view);
            }
            if (section == "Scale") controls.Add(_globalScale);
            // The "Other" section is renamed only in its heading; its parameters are still those
            // whose Section is "Other".
            page.Children.Add(Section(section is "Other" ? "Other (unnamed)" : section, controls));
        }

        // Same anatomy as the sequencer page: a Header (the toolbar, full size at the top)
        // and the Control area below it.
        var device = new DockPanel();
        device.Children.Add(header);
        device.Children.Add(new ScrollViewer { Content = page, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        DockPanel.SetDock(header, Dock.Top);
        return device;
    }

    /// <summary>
    /// Wraps controls in a titled, rounded block; it overwrites each control's Margin, so any
    /// margin set earlier is lost.
    /// </summary>
    private static Control Section(string title, IEnumerable<Control> controls)
    {
        var inner = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var control in controls)
        {
            control.Margin = new Thickness(6, 4, 10, 6);
            inner.Children.Add(control);
        }
        var border = new Border
        {
            Margin = new Thickness(4),
            Padding = new Thickness(8, 6),
            CornerRadius = new CornerRadius(4),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = title, FontSize = 12, FontWeight = FontWeight.SemiBold,
                        Margin = new Thickness(6, 0, 0, 4) },
                    inner,
                },
            },
        };
        border[!Border.BackgroundProperty] = new DynamicResourceExtension("Nd.Brush.DeviceSection");
        return border;
    }

    // ------------------------------------------------------------------- shared

    private void OnKeyStepChanged(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(UpdateAll);

    /// <summary>
    /// Can run on any change, so it only reads session state and writes it into controls. Since it
    /// ends by calling ShowPattern, the current pattern is also redrawn.
    /// </summary>
    public void UpdateAll()
    {
        var k = _vm.Session.KeyStep;
        var settings = k.Settings;
        // Looks up a global setting by key and gives null when the device has not reported it, so
        // views show it as unknown.
        int? G(string key) =>
            settings.TryGetValue(KeyStepParameters.FindGlobal(key).Id, out var i) ? i : null;

        // Three cases in priority order: the device held by another project tab, connected (port,
        // status, and an ellipsis while busy), or not connected.
        _status.Text = _vm.Session.KeyStepInOtherTab
            ? "KeyStep is used by another project tab."
            : k.Connected
                ? $"{k.Port}: {k.Status}{(_busy ? " …" : "")}"
                : "KeyStep 37 mk2 not connected — plug it in over USB.";

        foreach (var view in _globalViews)
        {
            view.Value = settings.TryGetValue(view.Param.Id, out var i) ? i : null;
            // Global edits go straight to the device, so their views are disabled while
            // disconnected or while a command is running.
            view.IsEnabled = k.Connected && !_busy;
        }
        // The bank view receives the sixteen ids 0x6008 through 0x6017; an id not yet read shows
        // as null.
        for (var id = 0x6008; id < 0x6018; id++)
            _ccBanks.SetValue(id, settings.TryGetValue(id, out var cc) ? cc : null);
        _ccBanks.IsEnabled = k.Connected && !_busy;
        _sync.Show(G("sync.clockReceive"), G("sync.clockSend"), G("sync.transportSend"), G("sync.transportReceive"));
        // An unread global scale falls back to ScaleSteps[0]; the root may still be null.
        _globalScale.Show(KeyStepParameters.ScaleSteps[G("scale.globalScale") ?? 0], G("scale.globalRoot"), null);

        var mode = _vm.Session.KeyStepSync;
        _syncOff.IsChecked = mode == KeyStepSyncMode.Off;
        _syncLead.IsChecked = mode == KeyStepSyncMode.Lead;
        _syncFollow.IsChecked = mode == KeyStepSyncMode.Follow;
        _transport.IsChecked = _vm.Session.KeyStepFollowTransport;
        _knobs.IsChecked = _vm.Session.KeyStepKnobs;
        // Names the target device only while knob control is on and a device type is known;
        // otherwise the label is empty.
        _knobDevice.Text = _vm.Session.KeyStepKnobs && _vm.Session.KeyStepKnobDeviceType is { } t ? $"→ {t}" : "";

        ShowPattern();
    }

    /// <summary>
    /// Null when this pattern has not been read, edited or loaded here yet.
    /// </summary>
    private KeyStepPattern? CurrentPattern() => _vm.Session.KeyStep.Pattern(Pattern);

    /// <summary>
    /// With no pattern, the grid gets null and every pattern view shows no value; the scale
    /// keyboard keeps its previous drawing.
    /// </summary>
    private void ShowPattern()
    {
        var pattern = CurrentPattern();
        _grid.Pattern = pattern;
        foreach (var view in _patternViews)
            view.Value = pattern?.Settings.TryGetValue(view.Param.Id, out var i) == true ? i : null;
        if (pattern is not null)
        {
            // Missing values default to choice 1 and degree 0.
            var choice = pattern.Settings.GetValueOrDefault(0x4000, 1);
            var degree = pattern.Settings.GetValueOrDefault(0x4001);
            // Choice 0 maps to ScaleSteps[0]. Choice 1 uses the device's global setting 0x0A000 as
            // the index. Choice 17 uses no fixed steps. Any other choice is shifted down by one,
            // so choice 5 shows ScaleSteps[4].
            var steps = choice switch
            {
                0 => KeyStepParameters.ScaleSteps[0],
                1 => KeyStepParameters.ScaleSteps[_vm.Session.KeyStep.Settings.GetValueOrDefault(0x0A000)],
                17 => Array.Empty<int>(),                                                     // the user's own scale
                _ => KeyStepParameters.ScaleSteps[choice - 1],
            };
            // For choice 17, each of the twelve degrees is on unless its setting (0x4002 plus the
            // degree) is present and not 1. Settings not yet read therefore show as on.
            bool[]? user = choice == 17
                ? Enumerable.Range(0, 12)
                    .Select(i => pattern.Settings.GetValueOrDefault(0x4002 + i, 1) == 1)
                    .ToArray()
                : null;
            _patternScale.Show(steps, degree, user);
        }
        // Redraws the picker so its markers reflect changes made since the last paint.
        _picker.InvalidateVisual();
    }

    /// <summary>Whether a pattern exists, is modified here and holds any notes.</summary>
    private (bool Exists, bool Modified, bool Sounding) PatternState(int index)
    {
        // Sounding scans only steps 0 to Length − 1, so notes beyond the pattern length do not
        // count.
        var pattern = _vm.Session.KeyStep.Pattern(index);
        return (pattern is not null, _modified.Contains(index),
            pattern is not null && Enumerable.Range(0, pattern.Length).Any(s => pattern.Notes(s).Count > 0));
    }

    /// <summary>
    /// Uses the picked pattern unless an index is given, as ReadAll and SendChanged do.
    /// </summary>
    private JsonObject PatternArgs(int? index = null) => new() { ["pattern"] = index ?? Pattern };

    /// <summary>
    /// Runs a command synchronously and always refreshes the window afterwards, whether or not it
    /// succeeded.
    /// </summary>
    private void Run(string command, JsonObject? args = null)
    {
        // A null result means failure and the view model's info text is copied to the status. A
        // successful clear marks the current pattern modified, since the clear is only local until
        // sent.
        if (_vm.Execute(command, args) is null) _status.Text = _vm.InfoText;
        else if (command == "keystep.clearSequence") _modified.Add(Pattern);
        UpdateAll();
    }

    /// <summary>
    /// Sets _busy around an awaited command. An exception is caught and its message shown, and null
    /// is returned, so callers treat a throw the same as a failed command. The finally block clears
    /// _busy even on failure.
    /// </summary>
    private async Task<System.Text.Json.Nodes.JsonNode?> RunAsync(string command, JsonObject? args = null)
    {
        _busy = true;
        UpdateAll();   // shows the busy state
        try
        {
            var result = await _vm.ExecuteAsync(command, args);
            // For setSetting this is left to SetGlobal, which writes the info text after the
            // finally's UpdateAll has run.
            if (result is null && command != "keystep.setSetting") _status.Text = _vm.InfoText;
            return result;
        }
        catch (Exception ex) { _status.Text = ex.Message; return null; }
        finally
        {
            _busy = false;
            UpdateAll();   // lifts the busy state whether it succeeded or not
        }
    }

    private async Task ReadSettings() => await RunAsync("keystep.readSettings");

    /// <summary>
    /// async void because it is called straight from view Changed events; all failures are caught
    /// in RunAsync, so nothing escapes the await.
    /// </summary>
    private async void SetGlobal(KeyStepParam param, int index)
    {
        // Options and raw parameters send the index; all others the device value.
        JsonNode value = param.Options is not null || param.Raw
            ? JsonValue.Create(index)
            : JsonValue.Create(param.ValueOf(index));
        // Written after RunAsync has returned, and so after its UpdateAll, so the message is not
        // replaced by the refreshed status.
        if (await RunAsync("keystep.setSetting", new JsonObject { ["name"] = param.Key, ["value"] = value }) is null)
            _status.Text = _vm.InfoText;
    }

    /// <summary>
    /// Pattern settings change only the session copy, synchronously; nothing reaches the device
    /// until the pattern is sent. The value follows the same index-or-device-value rule as
    /// SetGlobal.
    /// </summary>
    private void SetPatternParam(KeyStepParam param, int index)
    {
        JsonNode value = param.Options is not null || param.Raw
            ? JsonValue.Create(index)
            : JsonValue.Create(param.ValueOf(index));
        _vm.Execute("keystep.setSequenceParam", new JsonObject
        {
            ["pattern"] = Pattern, ["name"] = param.Key, ["value"] = value,
        });
        // Marks the pattern for Send Changed and redraws it so dependent views, such as the scale
        // keyboard, update.
        _modified.Add(Pattern);
        ShowPattern();
    }

    /// <summary>
    /// Replaces all notes of one step with the grid's list; an empty list clears the step.
    /// </summary>
    private void EditStep(int step, IReadOnlyList<KeyStepNote> notes)
    {
        var all = new JsonArray(notes.Select(n => (JsonNode)new JsonObject
        {
            ["pitch"] = n.Pitch, ["velocity"] = n.Velocity, ["length"] = n.Length,
        }).ToArray());
        _vm.Execute("keystep.setStep", new JsonObject
        {
            ["pattern"] = Pattern, ["step"] = step, ["notes"] = all,
        });
        // The grid already shows the edit, so only the modified mark and the picker need updating
        // here.
        _modified.Add(Pattern);
        // Repaints the picker so its markers for this pattern reflect the edit.
        _picker.InvalidateVisual();
    }

    // ---------------------------------------------------------- sequencer actions

    private async Task ReadPattern(int index)
    {
        // A successful read makes the session copy match the device, so the pattern is no longer
        // modified. FitPitches then runs whether or not the read succeeded.
        if (await RunAsync("keystep.readSequence", PatternArgs(index)) is not null) _modified.Remove(index);
        // Fit the step grid to the notes read.
        _grid.FitPitches();
    }

    private async Task SendPattern(int index)
    {
        // Nothing to send when the session holds no copy of this pattern.
        if (CurrentPattern() is null) { _status.Text = "Read or edit the pattern first."; return; }
        if (await RunAsync("keystep.writeSequence", PatternArgs(index)) is not null) _modified.Remove(index);
    }

    private async Task ReadAll()
    {
        // Reads the 64 patterns one at a time, in order, and stops at the first failure; patterns
        // already read stay read and cleared from _modified.
        for (var i = 0; i < 64; i++)
        {
            _status.Text = $"Reading pattern {KeyStepFiles.Slot(i)} of 4-16…";
            // A failed read ends the loop, so later patterns keep their earlier state and modified
            // marks.
            if (await RunAsync("keystep.readSequence", PatternArgs(i)) is null) return;
            _modified.Remove(i);
        }
    }

    private async Task SendChanged()
    {
        // Sends in ascending index order over a snapshot, because the loop removes entries from
        // the set it walks.
        foreach (var index in _modified.Order().ToList())
        {
            // Stops at the first failed write; that pattern and every later one stay marked so a
            // retry sends them.
            if (await RunAsync("keystep.writeSequence", PatternArgs(index)) is null) break;
            _modified.Remove(index);
        }
    }

    private void ToClip()
    {
        var s = _vm.Session;
        JsonObject args;
        // An empty selected Session slot is preferred. If the selected slot already holds a clip,
        // the pattern goes to the selected track instead, at StartMarker.
        if (_vm.SelectedSessionSlot is { } slot && s.SessionClip(slot.Track, slot.Scene) is null)
        {
            // An empty selected Session slot takes the pattern.
            args = new JsonObject { ["pattern"] = Pattern, ["trackId"] = slot.Track, ["sceneId"] = slot.Scene };
        }
        else if (s.SelectedTrackId is { } track)
        {
            // No empty slot selected: the pattern lands as an Arrangement clip on the selected
            // MIDI track, at the insert marker.
            args = new JsonObject { ["pattern"] = Pattern, ["trackId"] = track, ["start"] = s.StartMarker };
        }
        else { _status.Text = "Select a MIDI track or an empty Session slot first."; return; }

        // A successful conversion does not change the pattern, so _modified is left as it is.
        if (_vm.Execute("keystep.sequenceToClip", args) is null) _status.Text = _vm.InfoText;
        else _status.Text = $"Pattern {KeyStepFiles.Slot(Pattern)} is now a MIDI clip.";
    }

    private void FromClip()
    {
        var s = _vm.Session;
        // A selected Session slot that holds a clip is preferred over the general clip selection;
        // both give a track and clip id.
        var clip = _vm.SelectedSessionSlot is { } slot && s.SessionClip(slot.Track, slot.Scene) is not null
            ? (slot.Track, s.SessionClip(slot.Track, slot.Scene)!.Clip.Id)
            : s.SelectedClip;
        // Also covers the case where neither a filled slot nor a clip is selected.
        if (clip is not { } selected) { _status.Text = "Select a MIDI clip first."; return; }
        if (_vm.Execute("keystep.clipToSequence", new JsonObject
        {
            ["trackId"] = selected.Track, ["clipId"] = selected.Clip, ["pattern"] = Pattern,
        }) is null) _status.Text = _vm.InfoText;
        else _modified.Add(Pattern);
        _grid.FitPitches();
        UpdateAll();  // The step grid is a snapshot: show the notes moved in
    }

    /// <summary>
    /// Does nothing if the dialog is cancelled or the chosen file has no local path.
    /// </summary>
    private async Task SavePatterns()
    {
        // Saves the session's patterns to the chosen path through a synchronous command, which
        // refreshes the window afterwards.
        if (await this.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save KeyStep Patterns",
            SuggestedFileName = "KeyStep patterns.kspattern",
            DefaultExtension = ".kspattern",
            FileTypeChoices = [new FilePickerFileType("KeyStep patterns") { Patterns = ["*.kspattern"] }],
        }) is { } file && file.TryGetLocalPath() is { } path)
            Run("keystep.saveSequences", new JsonObject { ["path"] = path });
    }

    private async Task OpenPatterns()
    {
        if (await Pick("Open KeyStep Patterns", "*.kspattern") is not { } path) return;
        // The command returns the slot names it filled; a failed command yields an empty array, so
        // nothing is marked modified.
        var loaded = _vm.Execute("keystep.loadSequences", new JsonObject { ["path"] = path, ["pattern"] = Pattern })?["patterns"]?.AsArray()
            ?? new JsonArray();
        // Each loaded slot name is turned back into an index and marked modified, since loaded
        // patterns differ from the device until sent.
        foreach (var item in loaded)
            if (item?.GetValue<string>() is { } slot) _modified.Add(KeyStepFiles.ParseSlot(slot));
        _grid.FitPitches();
        UpdateAll();
    }

    private async Task ExportSettings()
    {
        if (await this.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export KeyStep Settings",
            SuggestedFileName = "KeyStep settings.keystep2_ds",
            DefaultExtension = ".keystep2_ds",
            FileTypeChoices = [new FilePickerFileType("KeyStep device settings") { Patterns = ["*.keystep2_ds"] }],
        }) is { } file && file.TryGetLocalPath() is { } path)
            Run("keystep.exportSettings", new JsonObject { ["path"] = path });
    }

    private async Task ImportSettings()
    {
        if (await Pick("Import KeyStep Settings", "*.keystep2_ds") is { } path)
            await RunAsync("keystep.importSettings", new JsonObject { ["path"] = path });
    }

    /// <summary>
    /// The filter list also offers all files, so files with other extensions can still be picked.
    /// </summary>
    private async Task<string?> Pick(string title, string pattern)
    {
        var files = await this.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(title) { Patterns = [pattern] }, FilePickerFileTypes.All],
        });
        // Null when the dialog is cancelled or the picked file has no local path.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    /// <summary>
    /// Builds a toolbar button with the tab style, a name and a hover hint; the click ignores its
    /// event arguments and calls the action.
    /// </summary>
    private static Button Button(string text, string name, string hint, Action click)
    {
        var b = new Button { Content = text, Classes = { "liveTab" }, Name = name, Margin = new Thickness(0, 0, 4, 4) };
        b.Click += (_, _) => click();
        Hint.SetText(b, hint);
        return b;
    }

    /// <summary>
    /// A fixed 12-pixel spacer between groups in horizontal panels.
    /// </summary>
    private static Control Gap() => new Border { Width = 12 };

    /// <summary>
    /// Looks up a pattern parameter by key, wires its edits to SetPatternParam and registers it so
    /// ShowPattern fills its value.
    /// </summary>
    private KeyStepParamView KeyStepParam(string key, KeyStepStyle style = KeyStepStyle.Auto, int columns = 0)
    {
        var view = new KeyStepParamView(KeyStepParameters.FindPattern(key), style, columns);
        view.Changed += index => SetPatternParam(view.Param, index);
        _patternViews.Add(view);
        return view;
    }

    /// <summary>
    /// Toggles one degree of the pattern's user scale by flipping its setting between 1 and 0.
    /// </summary>
    private void UserStepClicked(int degree)
    {
        var param = KeyStepParameters.FindPattern($"userScale.{degree}");
        // A missing setting or missing pattern counts as on (1), matching ShowPattern, so the
        // first click on an unread degree turns it off.
        var on = (CurrentPattern()?.Settings.GetValueOrDefault(param.Id, 1) ?? 1) == 1;
        SetPatternParam(param, on ? 0 : 1);
    }
}
