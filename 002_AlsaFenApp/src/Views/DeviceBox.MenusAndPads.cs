using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

/// <summary>
/// One plugin as a box in a rack: its name, on/off and remove, over a hand-made editor or the automatic parameter UI.
/// The box claims no drag, pointer or keyboard of its own, so plugins decide those for themselves as ever.
/// </summary>
public partial class DeviceBox : UserControl
{
    private void WireModulator()
    {
        StepNotesPageButton.Click += (_, _) => { if (Box is { } b) b.StepPage = 0; };
        StepTimingPageButton.Click += (_, _) => { if (Box is { } b) b.StepPage = 1; };
        StepPresetsButton.Click += (_, _) =>
        {
            var menu = new ContextMenu();
            foreach (var name in StepPresets.Names)
            {
                var item = new MenuItem { Header = name };
                item.Click += (_, _) => Box?.ApplyStepPreset(name);
                menu.Items.Add(item);
            }
            menu.Open(StepPresetsButton);
        };
        LfoPresetsButton.Click += (_, _) =>
        {
            if (Box is not { IsLfo: true } m || TopLevel.GetTopLevel(this) is not Window window) return;
            LfoPresetWindow.ShowFor(window, m);
        };
        MapButton.Click += (_, _) => Box?.ToggleMap();
        AddMappingButton.Click += (_, _) => { if (Box is { } b) TargetMenu(b).Open(AddMappingButton); };

        // An existing mapping has the parameter's own UI in its slot; this panel supplies the two things every row
        // shares - reading a slider's drag (once as a gesture, so a drag is one undo step) and going away when its × is clicked.
        ModulatorPanel.AddHandler(Button.ClickEvent, (_, e) =>
        {
            // Only a button with the removeMapping class whose data context is a mapping row is
            // taken. Every other button click in the panel passes through unhandled.
            if (e.Source is Button { Classes: var c } && c.Contains("removeMapping") && (e.Source as StyledElement)?.DataContext is ModulationRowViewModel row)
            {
                row.Remove();
                e.Handled = true;
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // One slider faces both ways: its own value is the modulation depth, and the two ends of its range are the
        // operating point the modulation swings about.
        ModulatorPanel.AddHandler(DragNumberBox.ValueChangingEvent, (_, e) =>
        {
            if (e.Source is not DragNumberBox { DataContext: ModulationRowViewModel row } box) return;
            // The macroMin and macroMax sliders set the ends of the range. Any other slider in a
            // mapping row sets the depth.
            if (box.Classes.Contains("macroMin")) row.SetRange(minimum: true, e.Value);
            else if (box.Classes.Contains("macroMax")) row.SetRange(minimum: false, e.Value);
            else row.SetDepth(e.Value);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // One bracketed step across the whole drag, so grabbing a slider again later is a new edit rather than
        // something merged into the last one.
        ModulatorPanel.AddHandler(DragNumberBox.DragStartedEvent, (_, e) =>
        {
            if (e.Source is DragNumberBox { DataContext: ModulationRowViewModel row })
            {
                // A drag that started without a matching completion would otherwise leave its
                // gesture open. Disposing it before opening a new one keeps only one gesture open
                // at a time.
                _depthGesture?.Dispose();
                _depthGesture = row.BeginGesture();
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ModulatorPanel.AddHandler(DragNumberBox.DragCompletedEvent, (_, _) =>
        {
            _depthGesture?.Dispose();
            _depthGesture = null;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>The menu of what this modifier can be aimed at, grouped by the device it belongs to.</summary>
    /// <remarks>
    /// Public so the rack chip of a macro can offer the same list as the button on its window: one place decides what
    /// is a legal target, and two surfaces that each carried their own copy of that decision would drift.
    /// </remarks>
    public static ContextMenu TargetMenu(DeviceBoxViewModel box)
    {
        var session = box.Owner.Session;
        var menu = new ContextMenu();
        foreach (var (trackId, trackName, track) in session.Project.Tracks.Select(t => (t.Id, t.Name, t)).Append((0ul, "Master", null)))
        {
            // An instrument appears first, ahead of the track's effects.
            var isInstrument = track?.Instrument is not null;
            // Only a track with an instrument puts one extra entry, with id 0, ahead of its effect
            // chain; the Master entry (id 0, null track) falls back to the master chain.
            var chain = (isInstrument ? new[] { ((ulong)0, track!.Instrument!.DisplayName) } : [])
                .Concat((track?.EngineChain ?? session.Project.Master.EngineChain).Select(d => (d.Id, d.Name)));
            var group = new MenuItem { Header = trackName };
            foreach (var (deviceId, deviceName) in chain)
            {
                // Skips this box's own device unless it is a macro rack. Both ids must match,
                // because device id 0 repeats across tracks for each instrument.
                if (trackId == box.TrackId && deviceId == box.DeviceId && !box.IsMacroRack) continue; // only a rack may target itself (its macros)
                IReadOnlyList<Engine.DeviceParamInfo> allParams;
                // A device that DeviceParameters or WithMacroNames rejects with ArgumentException
                // is left out of the menu, so one bad device does not stop the whole list.
                try { allParams = session.WithMacroNames(trackId, deviceId, session.DeviceParameters(trackId, deviceId)); }
                catch (ArgumentException) { continue; }
                // A device with no parameters gets no submenu, and a track left with no device
                // gets no group (see the check after the loop), so the menu never shows empty
                // headers.
                if (allParams.Count == 0) continue;
                var deviceItem = new MenuItem { Header = deviceName };
                foreach (var param in allParams)
                {
                    // A macro never targets its own output: one that feeds back into a parameter it reads cannot be evaluated
                    // in any order. Excluded by the parameter rather than by this pair, so renaming the rack or a macro cannot reopen it.
                    if (trackId == box.TrackId && deviceId == box.DeviceId && box.IsMacroRack
                        && MacroDependencies.OutputOf(param.Id) == box.SelectedMacro) continue;
                    var item = new MenuItem { Header = param.Name };
                    // Copied into locals here so the click handler keeps this row's ids, not
                    // whatever the loop variables hold later.
                    var (tId, dId, pId) = (trackId, deviceId, param.Id);
                    item.Click += (_, _) => box.MapTo(tId, dId, pId);
                    deviceItem.Items.Add(item);
                }
                group.Items.Add(deviceItem);
            }
            if (group.Items.Count > 0) menu.Items.Add(group);
        }
        return menu;
    }

    private static PadViewModel? PadOf(object? source)
        => (source as StyledElement)?.DataContext as PadViewModel;

    /// <summary>
    /// Drumsynth's pad interactions, on the grid as a whole rather than on any one pad (which an edit kills the instant
    /// it rebuilds). A press selects a pad and auditions it through the instrument under edit, stopped the moment the
    /// button is up or the pointer moves; a movement past the drag threshold moves the pad as a gesture of its own;
    /// a right press opens what can be done with a pad.
    /// </summary>
    private void WirePads()
    {
        PadGrid.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (PadOf(e.Source) is not { } pad) return;
            // Selection first, so the menu acts on the pad the user pressed.
            var point = e.GetCurrentPoint(PadGrid);
            // Selection is set before the button check, so a right press and a left press both
            // select. Any other button selects and then stops there.
            pad.Rack.SelectedPad = pad.Index;
            if (point.Properties.IsRightButtonPressed)
            {
                PadMenu(pad).Open(PadGrid);
                e.Handled = true;
                return;
            }
            if (!point.Properties.IsLeftButtonPressed) return;
            // The press event and its point are kept so the move handler can measure the threshold
            // and start the drag from the original press.
            _pressedPad = pad;
            _padPress = e;
            _padPoint = point.Position;
            // A press starts the audition and the release is what stops it.
            if (pad.HasContent) pad.Rack!.Audition(pad.Index, on: true);
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        PadGrid.AddHandler(InputElement.PointerMovedEvent, (_, e) =>
        {
            var pad = _pressedPad;
            if (pad is not { HasContent: true } || _padPress is not { } press) return;
            var position = e.GetPosition(PadGrid);
            // Manhattan distance with a 6-pixel threshold. For example, a move of 3 px across and
            // 2 px down (5) still counts as a press, while 4 and 3 (7) starts a drag.
            if (Math.Abs(position.X - _padPoint.X) + Math.Abs(position.Y - _padPoint.Y) < 6) return;
            // A drag turns the sound off the instant it begins.
            pad.Rack!.Audition(pad.Index, on: false);
            // Clearing the press first means later moves and the release find nothing to audition
            // or drag again.
            _pressedPad = null;
            _padPress = null;
            // Fire-and-forget: this handler does not wait for the drag to finish, and the sound
            // was already stopped above.
            _ = DragFormats.StartAsync(press, DragFormats.Pad, pad);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        PadGrid.AddHandler(InputElement.PointerReleasedEvent, (_, _) =>
        {
            // Only a pad with content was auditioned on press, so only that kind is stopped here.
            if (_pressedPad is { HasContent: true } pad) pad.Rack!.Audition(pad.Index, on: false);
            // Duplicate delivery finds the press already cleared, so cancelling twice is safe.
            _pressedPad = null;
            _padPress = null;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        PadGrid.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            var pad = PadOf(e.Source);
            // The order matters: audio files, then a drumsynth browser item, then a pad from this
            // same rack. Drop takes the same branches in the same order, so the effect shown here
            // matches what the drop does.
            e.DragEffects = pad is null ? DragDropEffects.None
                : DragFormats.AudioPaths(e.DataTransfer).Count > 0 ? DragDropEffects.Copy
                : e.DataTransfer.TryGetValue(DragFormats.BrowserItem) is { TypeId: "drumsynth" } ? DragDropEffects.Copy
                : e.DataTransfer.TryGetValue(DragFormats.Pad) is { } source && ReferenceEquals(source.Rack, pad.Rack) ? DragDropEffects.Move
                : DragDropEffects.None;   // another rack's pad is not this device's business
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        PadGrid.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            var pad = PadOf(e.Source);
            if (pad is null) return;
            e.Handled = true;
            // Files fill this and the pads after it, which is what someone gets when they drag a folder across.
            if (DragFormats.AudioPaths(e.DataTransfer) is { Count: > 0 } paths)
            {
                var index = pad.Index;
                // All files load as one undo step. If Box is null, using a null resource is legal
                // and the loads go ahead without grouping.
                using (Box?.BeginGesture("Load Pads"))
                    foreach (var path in paths)
                    {
                        // Loading stops at the last pad: dropping 5 files on index 13 fills 13, 14
                        // and 15 and ignores the other two.
                        if (index >= 16) break;
                        pad.Rack!.LoadPad(index++, path);
                    }
                // The pad that was dropped on is selected, not the last one filled.
                pad.Rack!.SelectedPad = pad.Index;
                return;
            }
            // A Devices-browser drumsynth becomes a synth of its preset dropped on this pad.
            if (e.DataTransfer.TryGetValue(DragFormats.BrowserItem) is { TypeId: "drumsynth" } synth)
            {
                pad.Rack!.SetPadSynth(pad.Index, null, synth.Preset);
                return;
            }
            if (e.DataTransfer.TryGetValue(DragFormats.Pad) is { } source && ReferenceEquals(source.Rack, pad.Rack))
            {
                pad.Rack!.MovePad(source.Index, pad.Index);
                pad.Rack.SelectedPad = pad.Index;
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// What can be done with a pad, as one menu rather than many buttons a small pad has not the area to carry.
    /// Shared for the same reason as <see cref="TargetMenu"/>: a second copy of this menu elsewhere
    /// would be the drift that one decision exists to prevent.
    /// </summary>
    internal static ContextMenu PadMenu(PadViewModel pad)
    {
        var menu = new ContextMenu();
        // Tags are the 1-based pad number plus the lowercased header, so Mute on pad 0 is tagged
        // "p1_mute".
        var prefix = $"p{pad.Index + 1}_";
        void item(string header, bool enabled, Action run)
            => menu.Items.Add(new MenuItem { Header = header, IsEnabled = enabled, Tag = prefix + header.ToLowerInvariant() }.Also(it => it.Click += (_, _) => run()));

        item(pad.Mute ? "Unmute" : "Mute", true, () => pad.ToggleMute());
        item(pad.Solo ? "Unsolo" : "Solo", true, () => pad.ToggleSolo());
        menu.Items.Add(new Separator());
        var changeSynth = new MenuItem
        {
            Header = pad.Synth is null ? "Add Drum Synth" : "Change Drum Synth",
            Name = "PadAddDrumSynth",
        };
        foreach (var kind in DrumSynthLayout.Kinds)
        {
            var sub = new MenuItem { Header = DrumSynthLayout.KindName(kind) };
            foreach (var model in DrumSynthLayout.Of(kind))
                sub.Items.Add(new MenuItem { Header = model.Name }.Also(it => it.Click += (_, _) => pad.SetSynth(model.Name)));
            changeSynth.Items.Add(sub);
        }
        menu.Items.Add(changeSynth);
        menu.Items.Add(new Separator());
        // Only a rack's own sample: a chain's pads are inserts on different source tracks, and a search over
        // them would offer nothing that acts on them.
        item("Find Samples That Fit", pad is { HasSample: true, Rack.DeviceId: 0 }, () => pad.FindSamples());
        item("Clear Pad", pad.HasContent, () => pad.ClearPad());
        return menu;
    }

    private DeviceBoxViewModel? Box => DataContext as DeviceBoxViewModel;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        var box = Box;
        // A plugin with hand-made controls shows those; everything else gets the automatic parameter UI.
        CustomPanel.Content = box is { HasCustomLayout: true } ? DevicePanels.Build(box) : null;
        var modulator = box is { HasCustomLayout: true, IsModulator: true };
        DockPanel.SetDock(ModulatorColumn, modulator ? Dock.Left : Dock.Top);
        // NaN width lets the column size itself again when the box goes from a modulator to
        // something else.
        ModulatorColumn.Width = modulator ? 190 : double.NaN;
        // Mapping rows carry ranges and their sources, which a modulator needs the room for; a non-modulator's
        // one row keeps the strip thin simply because that is all it has.
        MappingsScroll.MaxHeight = modulator ? 96 : 38;
    }

    /// <summary>A title press selects (Cubase's rules), opens a menu on the right button, begins a move on a drag.</summary>
    private void OnTitlePressed(object? sender, PointerPressedEventArgs e)
    {
        if (Box is not { } box) return;
        // The strip this press hit: a first click on the collapsed strip restores rather than drags.
        var surface = sender as Control ?? TitleBar;
        var point = e.GetCurrentPoint(surface);

        if (point.Properties.IsRightButtonPressed)
        {
            // A right press on an unselected device selects only it. A right press on a selected
            // one keeps the multi-selection the menu acts on.
            if (!box.IsSelected) box.Select(false, false);
            ContextMenuFor(box).Open(TitleBar);
            e.Handled = true;
            return;
        }
        if (!point.Properties.IsLeftButtonPressed) return;

        // The second click of an unfolding double-click, arriving after the restore landed on this bar: it does not
        // fold the device away again.
        if (e.ClickCount == 2 && DateTime.UtcNow - _unfoldedByClick < TimeSpan.FromMilliseconds(600)) { e.Handled = true; return; }

        // Only a plain single click on the folded strip counts as a restore click. A move past the
        // threshold clears it.
        _collapsedClick = ReferenceEquals(surface, CollapsedBar)
            && e.KeyModifiers == KeyModifiers.None && e.ClickCount == 1;
        // Control and Meta are treated the same, so the toggle modifier works whichever key the
        // platform uses.
        box.Select(e.KeyModifiers.HasFlag(KeyModifiers.Shift),
            (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0);

        // A title bar doubles as the collapse control: double-clicking it folds the device to its strip.
        if (e.ClickCount == 2)
        {
            box.ToggleCollapsed();
            e.Handled = true;
            return;
        }

        // An instrument never moves: it is the chain's point of reference and stays where it was built. Its strip
        // still takes this press, though - the selection above must not depend on which kind of device that is.
        _press = box.IsInstrument ? null : e;
        _pressSurface = surface;
        _pressPoint = point.Position;
    }

    private async void OnTitleMoved(object? sender, PointerEventArgs e)
    {
        if (_press is not { } press || Box is not { } box) return;
        // Threshold against the surface that took the press: the folded strip is shorter than the threshold itself.
        var point = e.GetPosition(_pressSurface ?? TitleBar);
        // The same 6-pixel Manhattan threshold as the pads, measured in the press surface's own
        // coordinates.
        if (Math.Abs(point.X - _pressPoint.X) + Math.Abs(point.Y - _pressPoint.Y) < 6) return;
        // The press is cleared before the await, so moves that arrive while the drag runs cannot
        // start a second drag.
        _press = null;   // consumed by the gesture; nothing must act on this press once it is dragging
        _collapsedClick = false;
        await DragFormats.StartAsync(press, DragFormats.Device, box);
    }

    /// <summary>Everything a device can be asked. Public so the rack chip's menu is this menu, not an
    /// echo of it that has to be kept in step by hand.</summary>
    public static ContextMenu ContextMenuFor(DeviceBoxViewModel box)
    {
        var menu = new ContextMenu();
        // The project this menu was built over: a click arriving after the project has changed acts on nothing.
        var generation = box.Owner.Session.ProjectGeneration;
        void item(string header, bool enabled, Action run)
        {
            var menuItem = new MenuItem { Header = header, IsEnabled = enabled };
            menuItem.Click += (_, _) => { if (box.Owner.Session.ProjectGeneration == generation) run(); };
            menu.Items.Add(menuItem);
        }

        if (box.IsRackController)   // an expand/collapse control is a sibling of the rack's boxes, not a member of them
        {
            item(box.RackExpanded ? "Collapse Rack" : "Expand Rack", true, () => box.RackExpanded = !box.RackExpanded);
            item("Rename Rack…", true, () => _ = RenameRackAsync(box));
            item(box.Rack!.IsParallel ? "Convert to Serial (merge FX)" : "Make Parallel Rack",
                !box.Rack.IsInstrument || !box.Rack.IsParallel, () => box.RackCommand("rack.setParallel", new System.Text.Json.Nodes.JsonObject { ["parallel"] = !box.Rack!.IsParallel }));
            item("Ungroup Rack", !box.Rack.IsParallel || !box.Rack.IsInstrument,
                () => box.RackCommand("rack.ungroup"));
        }
        item(box.IsCollapsed ? "Expand Device" : "Collapse Device", true, box.ToggleCollapsed);
        item("Group Selected Devices into Rack", true, box.GroupSelected);
        item("Add Note Here…", !box.IsMissing, () => _ = AddNoteAsync(box));
        // An existing rack rebuilds in place rather than grouping again; a missing device cannot be built on.
        item(box.IsMacroRack ? "Rebuild Smart Macros" : "Build Smart Macros",
            !box.IsMissing && (box.IsMacroRack || !box.IsModulator), () => box.Owner.BuildSmartMacros(box.TrackId, box.DeviceId));
        // A kick designer can deconstruct a kick drum sample into this layer's editable parameters.
        if (box.IsKickDesigner)
        {
            menu.Items.Add(new Separator());
            item("Deconstruct Kick from Sample…", !box.IsMissing, () => _ = DeconstructKickPickAsync(box));
            item("Tune Kick to Key", !box.IsMissing, box.TuneKickToKey);
            item("Remove Reference Sample", box.KickReferencePath is not null, box.ClearKickReference);
        }
        item("Explain Chain…", !box.IsMissing, () =>
        {
            if (OwnerWindow() is { } owner) ExplainChainWindow.ShowFor(owner, box.Owner, box.TrackId, explain: true);
        });
        menu.Items.Add(new Separator());
        item("Open Plug-in Window", box.HasEditor, box.OpenEditor);
        if (box.CanIsolate)
            item(box.IsIsolated ? "Run Inside GAS Music Studio" : "Run in Separate Process", true, box.ToggleIsolation);
        if (box.IsIsolated)
            item("Restart Plug-in Process", true, box.RestartIsolation);
        if (box.CanIsolate)
            item(box.IsTrusted ? "Untrust Plug-in (new instances in a separate process)" : "Trust Plug-in (new instances inside GAS Music Studio)",
                true, box.ToggleTrusted);
        if (box.HasEditor)
            item("Refresh Editor Preview (window open)", true, () => box.Owner.Execute("device.captureThumbnail",
            new System.Text.Json.Nodes.JsonObject { ["trackId"] = box.TrackId, ["deviceId"] = box.DeviceId }));
        if (box.CanToggleParameters)
            item(box.ShowParameters ? "Hide Parameters" : "Show Parameters", true, box.ToggleParameters);
        if (box.CanBypass)
            item(box.Bypass ? "Activate" : "Deactivate", true, box.ToggleBypass);
        item("Move Left", box.CanMoveLeft, () => box.MoveBy(-1));
        item("Move Right", box.CanMoveRight, () => box.MoveBy(1));
        menu.Items.Add(new Separator());
        item("Delete", true, box.Remove);
        return menu;
    }

    /// <summary>
    /// Points the capture's scale at the room the open editor has. Only while the preview owns the slot.
    /// </summary>
    private void FitPreview()
    {
        // Sizing happens only while the preview is showing and the parameter UI is not, because
        // that is the only time the preview fills the slot.
        if (Box is not { ShowPluginPreview: true, ShowParameters: false } box) return;
        if (PluginPreviewButton.Parent is not DockPanel panel) return;
        // The space left is the panel height below the button's top and its bottom margin. For
        // example, 300 - 40 - 4 gives 256.
        box.SetPreviewSpace(panel.Bounds.Height - PluginPreviewButton.Bounds.Y - PluginPreviewButton.Margin.Bottom);
    }

    /// <summary>The application's main window, owner of the prompts the device menu opens.</summary>
    static Window? OwnerWindow() =>
        (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
            ?.Windows.FirstOrDefault(w => w.IsActive)
        ?? (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    /// <summary>Asks for the rack's new name and renames it (rack.rename).</summary>
    static async System.Threading.Tasks.Task RenameRackAsync(DeviceBoxViewModel box)
    {
        if (OwnerWindow() is not { } owner || box.Rack is not { } rack) return;
        var name = await TextPrompt.ShowAsync(owner, "Rename Rack", "Name", rack.Name);
        if (string.IsNullOrWhiteSpace(name)) return;
        box.RackCommand("rack.rename", new System.Text.Json.Nodes.JsonObject { ["name"] = name.Trim() });
    }

    /// <summary>Asks for a note's text and pins it to this device (notes.add).</summary>
    static async System.Threading.Tasks.Task AddNoteAsync(DeviceBoxViewModel box)
    {
        if (OwnerWindow() is not { } owner) return;
        var text = await TextPrompt.ShowAsync(owner, "Add Note", $"Note on {box.Name}");
        if (string.IsNullOrWhiteSpace(text)) return;
        box.Owner.AddNote(text.Trim(), trackId: box.TrackId, deviceId: box.DeviceId);
    }

    /// <summary>Picks a kick drum sample and deconstructs it into the kick designer's parameters.</summary>
    static async System.Threading.Tasks.Task DeconstructKickPickAsync(DeviceBoxViewModel box)
    {
        if (OwnerWindow() is not { } owner) return;
        var files = await owner.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Deconstruct Kick from Sample",
            AllowMultiple = false,
            FileTypeFilter = [new Avalonia.Platform.Storage.FilePickerFileType("Audio") { Patterns = ["*.wav", "*.aif", "*.aiff", "*.flac", "*.mp3", "*.ogg"] }],
        });
        if (files is [{ } file] && Avalonia.Platform.Storage.StorageProviderExtensions.TryGetLocalPath(file) is { } path)
            await box.DeconstructKickAsync(path);
    }
}
