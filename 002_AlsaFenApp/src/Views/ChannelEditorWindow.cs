using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

/// <summary>
/// Channel settings for one track: the pre section, gate, compressor, EQ,
/// saturation and limiter modules, an EQ curve and the track's mixer strip.
/// One editor per track, at most.
/// </summary>
public sealed class ChannelEditorWindow : Window
{
    /// <summary>
    /// One editor per track, ever: a request for a track already open
    /// raises that editor rather than creating another.
    /// </summary>
    static readonly Dictionary<(MainViewModel vm, ulong id), ChannelEditorWindow> Open = [];

    public static ChannelEditorWindow ShowFor(Window owner, MainViewModel vm, TrackViewModel track)
    {
        // The key includes the view model, so the same track id under two view models gets two
        // separate editors.
        if (Open.TryGetValue((vm, track.Id), out var existing))
        {
            existing.Activate();
            return existing;
        }

        var window = new ChannelEditorWindow(vm, track.Id);
        Open[(vm, track.Id)] = window;
        // Removing the entry on Closed lets the next ShowFor build a fresh window instead of
        // activating a closed one.
        window.Closed += (_, _) => Open.Remove((vm, track.Id));
        window.Show(owner);
        return window;
    }

    /// <summary>
    /// Closes its track's editor when one is open, opens one otherwise.
    /// </summary>
    public static void ToggleFor(Window owner, MainViewModel vm, TrackViewModel track)
    {
        if (Open.TryGetValue((vm, track.Id), out var existing))
        {
            existing.Close();
            return;
        }

        ShowFor(owner, vm, track);
    }

    readonly MainViewModel _vm;
    readonly ChannelSectionViewModel _pre;
    readonly ChannelSectionViewModel _strip;
    readonly EqCurve _curve;
    IDisposable? _gesture;

    public ulong TrackId { get; }

    public EqCurve Curve => _curve;

    public ChannelSectionViewModel Pre => _pre;

    public ChannelSectionViewModel Strip => _strip;

    public Button PresetsButton { get; }

    ChannelEditorWindow(MainViewModel vm, ulong trackId)
    {
        _vm = vm;
        TrackId = trackId;
        _pre = new(vm, trackId, ulong.MaxValue - 1);
        _strip = new(vm, trackId, ulong.MaxValue - 2);
        Width = 1340;
        Height = 560;
        MinWidth = 600;
        MinHeight = 360;
        this[!BackgroundProperty] = new DynamicResourceExtension("Nd.Brush.Background");

        // Track is looked up once here; the curve keeps that instance, and the bands are later set
        // through a fresh lookup.
        _curve = new EqCurve { Interactive = true, Height = 190, Range = 24, Track = Track };
        // Any gesture still open is ended before a new one begins, so two drags never stack into
        // one undo step.
        _curve.DragStarted += (_, _) => { _gesture?.Dispose(); _gesture = vm.BeginGesture("Edit EQ"); };
        // Cleared to null so the Closed handler does not dispose the same gesture again.
        _curve.DragCompleted += (_, _) => { _gesture?.Dispose(); _gesture = null; };
        _curve.BandChanging += (band, freq, gain) => Track?.SetEqBand(band, freq, gain);
        _curve.BandQChanging += (band, q) => Track?.SetEqQ(band, q);

        var ordered = new StackPanel
        {
            Name = "ChannelModules",
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        ordered.Children.Add(Module("PRE", _pre, null, ChannelStripLayout.Get("PRE").Params.ToArray(), 2));
        ordered.Children.Add(Module("GATE", _strip, "gate_on", ChannelStripLayout.Get("GATE").Params.ToArray(), 2));
        ordered.Children.Add(Module("COMPRESSOR", _strip, "comp_on", ChannelStripLayout.Get("COMPRESSOR").Params.ToArray(), 2));
        ordered.Children.Add(Module("EQ", _strip, "eq_on", ChannelStripLayout.Get("EQ").Params.ToArray(), 4, byColumn: true));
        var rightOfEq = new StackPanel { Spacing = 6 };
        rightOfEq.Children.Add(Module("SATURATION", _strip, "sat_on", ChannelStripLayout.Get("SATURATION").Params.ToArray(), 1));
        rightOfEq.Children.Add(Module("LIMITER", _strip, "lim_on", ChannelStripLayout.Get("LIMITER").Params.ToArray(), 1));
        ordered.Children.Add(rightOfEq);

        // The strip's own bypass (distinct from the module On buttons).
        var stripBypass = new Button { Content = "Bypass Strip" };
        stripBypass.Classes.Add("tb");
        stripBypass.Click += (_, _) => _strip.ToggleBypass();
        _strip.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ChannelSectionViewModel.Bypass))
                stripBypass.Classes.Set("on", _strip.Bypass);
        };

        var presets = new Button { Content = Icons.WithText(IconKind.ChevronDown, "Presets") };
        presets.Classes.Add("tb");
        presets.Click += (_, _) => ChannelPresetMenu.Build(this, vm, trackId).Open(presets);
        PresetsButton = presets;

        var reset = new Button { Content = "Reset" };
        reset.Classes.Add("tb");
        // One gesture over both sections.
        reset.Click += (_, _) =>
        {
            // Both resets fall inside one gesture, so a single undo restores both sections. The
            // using also ends the gesture if a Reset throws.
            using var _ = vm.BeginGesture("Reset Channel Strip");
            _pre.Reset();
            _strip.Reset();
        };

        // The mixer-style level fader, inserts always shown. DataContext is
        // set explicitly, not inherited from this window.
        var fader = new MixerStrip { Name = "ChannelMixer", AlwaysShowInserts = true, ChannelSettingsLayout = true, DataContext = Track, Width = 210, Margin = new(0, 4, 0, 0) };
        var right = new DockPanel { Width = 216, Margin = new(8, 0, 0, 0) };
        // Adds a send/return above the fader. Not for Master or return tracks.
        if (trackId != 0 && Track is { IsReturn: false })
        {
            var addSend = new Button { Name = "ChannelAddSend", Content = "+ Send / Return", HorizontalAlignment = HorizontalAlignment.Stretch };
            addSend.Click += (_, _) =>
            {
                using var _ = vm.BeginGesture("Add Channel Send");
                // The new return and the reselection share the gesture above, so one undo covers
                // them both.
                vm.Execute("track.create", new() { ["type"] = "return" });
                // Selection is set back to this editor's track after the return is created.
                vm.Session.SelectTrack(trackId);
            };
            right.Children.Add(Docked(addSend, Dock.Top));
        }
        right.Children.Add(fader);

        var root = new DockPanel { Margin = new(8) };
        root.Children.Add(Docked(right, Dock.Right));
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new(0, 0, 0, 6) };
        toolbar.Children.Add(presets);
        toolbar.Children.Add(stripBypass);
        toolbar.Children.Add(reset);
        root.Children.Add(Docked(toolbar, Dock.Top));
        root.Children.Add(Docked(_curve, Dock.Top));

        // Fit the whole strip on every window size: below its natural size
        // the modules shrink proportionally instead of clipping. The curve
        // stays outside the viewbox, so its drag geometry never scales.
        var scaled = new Viewbox
        {
            Name = "ChannelModulesFit",
            Margin = new(0, 6, 0, 0),
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Child = ordered,
        };
        root.Children.Add(scaled);
        Content = root;

        // The channel-settings key closes this window (so the same key both
        // opens and closes it), and so does Escape.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Text boxes and numeric fields get their keys before any shortcut is tried. Without
            // this, typing a space or a shortcut letter would trigger transport or close the
            // window.
            if (FocusManager?.GetFocusedElement() is TextBox) return;
            if (NumericEntry.TakesKey(FocusManager?.GetFocusedElement(), e))
                return;   // a numeric field keeps its keys
            // Matched with the IsPlain filter and checked before Escape, so the channel-settings
            // key closes this window instead of reopening it.
            var hit = vm.KeyCommands.Match(e.Key, e.KeyModifiers, KeyCommands.IsPlain);
            if (hit?.Id == "view.channelSettings")
            {
                Close();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
                return;
            }
            // Window shortcuts work wherever the host has focus: transport,
            // undo/redo, space-play.
            var command = vm.KeyCommands.Match(e.Key, e.KeyModifiers);
            // Only transport and undo/redo commands run from here; every other shortcut is left
            // unhandled.
            if (command != null && (command.Id.StartsWith("transport.")
                || command.Id is "edit.undo" or "edit.redo"))
            {
                command.Run();
                e.Handled = true;
                return;
            }
            // Bare Space toggles play only when no command matched above.
            if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Space)
            {
                vm.Execute("transport.togglePlay");
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble);

        // Follow session changes until the window closes.
        vm.Session.Changed += OnSessionChanged;
        // Unsubscribing keeps the session from calling into a closed window. A drag interrupted by
        // closing still gets its gesture ended here.
        Closed += (_, _) =>
        {
            vm.Session.Changed -= OnSessionChanged;
            _gesture?.Dispose();
        };

        // Fills the sections, curve and title before the first session change arrives.
        Refresh();
    }

    /// <summary>
    /// TrackId 0 means Master. Other tracks are found by id on every access, so this yields null
    /// once the track is gone.
    /// </summary>
    TrackViewModel? Track => TrackId != 0
        ? _vm.Tracks.FirstOrDefault(t => t.Id == TrackId)
        : _vm.Master;

    static Control Docked(Control control, Dock dock)
    {
        DockPanel.SetDock(control, dock);
        return control;
    }

    void OnSessionChanged(object? sender, EventArgs e)
    {
        // The edited track went away (deleted from the tracks panel): this
        // editor has nothing left to edit, so close once rather than
        // lingering on a detached ViewModel.
        if (TrackId != 0 && _vm.Session.Project.FindTrack(TrackId) == null)
        {
            // Returns so Refresh never runs for a track the project no longer holds.
            Close();
            return;
        }

        Refresh();
    }

    void Refresh()
    {
        // Refresh reloads both sections and the curve from the session on every change, not just
        // the parts that changed.
        var channel = _vm.Session.ChannelOf(TrackId);
        _pre.Update(channel.Pre);
        _strip.Update(channel.Strip);
        _curve.Channel = channel;
        var name = TrackId != 0
            ? _vm.Session.Project.FindTrack(TrackId)?.Name ?? ""
            : "Master";
        Title = "Channel Settings — " + name;
    }

    /// <summary>
    /// One strip module: a titled panel with an optional On toggle in the
    /// header and its parameters in a grid of columns.
    /// </summary>
    Control Module(string title, ChannelSectionViewModel section, string? onParam, string[] ids, int columns, bool byColumn = false)
    {
        var header = new DockPanel { Margin = new(0, 0, 0, 4) };
        if (onParam != null)
        {
            var param = section[onParam];
            var on = new Button { Content = "On", Width = 30 };
            on.Classes.Add("tb");
            void Sync() => on.Classes.Set("on", param.IsOn);
            // The handler stays attached to the parameter, so the button tracks changes made
            // anywhere, such as presets, reset or undo.
            param.PropertyChanged += (_, _) => Sync();
            // Called once up front so the button shows the current state before any change event.
            Sync();
            on.Click += (_, _) => param.Toggle();
            DockPanel.SetDock(on, Dock.Right);
            header.Children.Add(on);
        }

        header.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });

        var grid = new Grid();
        // Ceiling division, so a partial last row still gets a row. For example, 10 ids in 4
        // columns give 3 rows.
        var rows = (ids.Length + columns - 1) / columns;
        for (var c = 0; c < columns; c++)
            grid.ColumnDefinitions.Add(new(GridLength.Auto));
        for (var r = 0; r < rows; r++)
            grid.RowDefinitions.Add(new(GridLength.Auto));
        for (var i = 0; i < ids.Length; i++)
        {
            // Each cell binds to its own parameter. Tooltips use the parameter's Name, not the id.
            var cell = new ParamCell
            {
                DataContext = section[ids[i]],
                Width = 88,
                Margin = new(0, 0, 3, 4),
            };
            ToolTip.SetTip(cell, section[ids[i]].Name);
            // With byColumn the cells fill down each column before moving right. For example, with
            // 3 rows, i = 4 lands in column 1, row 1. Otherwise they fill across: with 4 columns,
            // i = 4 lands in column 0, row 1.
            Grid.SetColumn(cell, byColumn ? i / rows : i % columns);
            Grid.SetRow(cell, byColumn ? i % rows : i / columns);
            grid.Children.Add(cell);
        }

        var border = new Border { Padding = new(4), CornerRadius = new(3), BorderThickness = new(1) };
        border.Child = new StackPanel { Children = { header, grid } };
        border[!Border.BackgroundProperty] = new DynamicResourceExtension("Nd.Brush.Panel");
        border[!Border.BorderBrushProperty] = new DynamicResourceExtension("Nd.Brush.Border");
        return border;
    }
}
