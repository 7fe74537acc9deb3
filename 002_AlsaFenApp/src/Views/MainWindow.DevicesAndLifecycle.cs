using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AlsaFen.App.ViewModels;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.App.Views;

public partial class MainWindow : Window
{
    /// <summary>Fires when <see cref="DataContext"/> is assigned.</summary>
    /// <param name="e">Event data.</param>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        var vm = ViewModel;
        if (vm is null)
        {
            return;
        }

        WireControlBar(vm);
        WireTimeline(vm);
        BuildMenu(vm);
        vm.KeyCommands.Changed += (_, _) =>
        {
            var activeModel = Workspace?.Active?.ViewModel;
            // Both handlers rebuild only when this model's project is the active tab, or when
            // there is no workspace yet, so a background tab never replaces the shared menu.
            if (activeModel is null || activeModel == vm) BuildMenu(vm);
        };
        vm.Scripts.UserCommandsChanged += (_, _) =>
        {
            var activeModel = Workspace?.Active?.ViewModel;
            if (activeModel is null || activeModel == vm) BuildMenu(vm);
        };
        WireDevices(vm);
        WireMidiMap(vm);
        WireSession(vm);
        // A new DataContext replaces the capture panel; the old one is disposed first.
        _masterCapturePanel?.Dispose();
        _masterCapturePanel = new MasterCapturePanel(vm);
        MasterCaptureHost.Child = _masterCapturePanel;

        if (!_embeddedProject && Workspace is null)
        {
            // The first DataContext gives a standalone window its models; the tab shell needs them.
            Workspace = new ProjectTabs(this);
        }
    }

    /// <summary>The MIDI-map overlay drawn over the interface.</summary>
    public MidiMapOverlay? MidiOverlay => _midiOverlay;

    private void WireMidiMap(MainViewModel vm)
    {
        _midiOverlay = new MidiMapOverlay(InterfaceRoot);
        MidiMapButton.Click += (_, _) => vm.ToggleMidiMapMode();
        vm.Session.Changed += (_, _) =>
            Dispatcher.UIThread.Post(RefreshMidiOverlay, DispatcherPriority.Background);
    }

    /// <summary>Refreshes toolbar MIDI bindings.</summary>
    public void RefreshMidiOverlay()
    {
        if (ViewModel is { } vm)
        {
            _midiOverlay?.Update(vm.Session);
        }
    }

    private void OnWindowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // In the standalone shell, presses reach whichever project view is active, so the active
        // view handles them with its own state.
        if (!_embeddedProject && Workspace?.Active.View is { } active && !ReferenceEquals(active, this))
        {
            active.OnWindowPointerPressed(sender, e);
            return;
        }

        _deviceFocused = e.Source is Visual source &&
            (source is DeviceBox || source.FindAncestorOfType<DeviceBox>() is not null);
        _detailFocused = e.Source is Visual detailSource &&
            (detailSource == Detail || detailSource.GetVisualAncestors().Contains(Detail));
        // Focus flags are updated on every press; mapping selection happens only in MIDI-map mode
        // and only when a mappable control was hit.
        if (ViewModel is not { MidiMapMode: true } root) return;
        if (MidiMap.FindMappable(e.Source as Visual) is not { } target) return;
        MidiMap.Select(target, root);
        e.Handled = true;
    }

    private void WireDevices(MainViewModel vm)
    {
        ApplyTransportPosition(vm);
        vm.ModularEditorRequested += (trackId, instrumentId) =>
            ModularEditorWindow.ShowFor(HostWindow, vm, trackId, instrumentId);
        vm.NotesWindowRequested += performerId =>
            NotesWindow.ShowFor(HostWindow, vm, performerId);
        vm.RoomCorrectionEditorRequested += (trackId, deviceId) =>
            RoomCorrectionWindow.ShowFor(HostWindow, vm, trackId, deviceId);
        // Matched clips have new gains: the lanes redraw their waveforms at the new levels.
        vm.ClipLevelsMatched += _ => { Lanes.InvalidateVisual(); MasterLanes.InvalidateVisual(); };
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.MidiMapMode)) RefreshMidiOverlay();
        };

        void ApplyLayout()
        {
            // The browser fills its zone, whose width the splitter and the settings set.
            BrowserColumn.MaxWidth = vm.ShowBrowser ? double.PositiveInfinity : 0;
            BrowserSplitter.Width = vm.ShowBrowser ? 5 : 0;
            // The Right Zone holds the master channel strip.
            MasterDeviceColumn.MinWidth = MasterDeviceColumn.MaxWidth = vm.ShowMasterZone ? 100 : 0;
            MasterDeviceSplitter.Width = vm.ShowMasterZone ? 5 : 0;
        }
        ApplyLayout();

        // The Browser panel can close its side list itself; the layout follows.
        vm.Browser.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(vm.Browser.ShowPictures)) ApplyLayout();
        };

        // Layout changes also refit the floating mixer.
        void ApplyLayoutAndMixerFit()
        {
            ApplyLayout();
            FitMixerPanel(vm);
        }
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(vm.ShowBrowser) ||
                e.PropertyName == nameof(vm.ShowMixer) ||
                e.PropertyName == nameof(vm.ShowMasterZone) ||
                e.PropertyName == nameof(vm.SelectedTrack) ||
                e.PropertyName == nameof(vm.ExpandedDevice))
            {
                ApplyLayoutAndMixerFit();
            }
            if (e.PropertyName == nameof(vm.ShowTrackCpu))
            {
                FitMixerPanel(vm);
            }
            // The metronome rows show only outside the Session view.
            if (e.PropertyName == nameof(vm.ShowMetronome))
            {
                (MainArea.RowDefinitions[1].Height, MainArea.RowDefinitions[3].Height) =
                    vm.ShowSession ? (new GridLength(0), new GridLength(0))
                    : vm.ShowMetronome ? (new GridLength(11), new GridLength(4))
                    : (new GridLength(0), new GridLength(0));
                FitSessionArea();
                FitDetailToDevices();
            }
            if (e.PropertyName == nameof(vm.MasterControlsWide))
            {
                FitMixerPanel(vm);
                FitDetailToDevices();
            }
            if (e.PropertyName == nameof(vm.ShowSession) ||
                e.PropertyName == nameof(vm.ShowMetronome) ||
                (e.PropertyName == nameof(vm.ShowDj) && vm.ShowSession))
            {
                FitSessionArea();
            }
        };

        // A stored height below the minimum means the detail panel was left shut.
        if (vm.DetailPanelHeight < 160) _detailShut = vm.DetailPanelHeight;
        // A shut height, when present, wins over the stored height; 160 is the smallest height
        // treated as an open panel.
        MainArea.RowDefinitions[2].Height = new GridLength(_detailShut ?? vm.DetailPanelHeight);
        vm.ClipEditorOpenRequested += (_, _) => OpenDetailPanel(vm);
        DetailSplitter.DragCompleted += (_, _) =>
        {
            double h = MainArea.RowDefinitions[2].ActualHeight;
            // Only heights at or above the minimum are persisted, so a shut drag never overwrites
            // the open height the panel reopens at.
            if (h >= 160)
            {
                vm.DetailPanelHeight = h;
                _detailShut = null;
                vm.SaveSettings();
            }
            else
            {
                // Dragged below the minimum: the panel stays shut at that height.
                _detailShut = h;
                vm.DisplayClipEditor = false;
            }
        };

        // Detail adopts a new natural height when the selected device list settles.
        Detail.DevicesNaturalHeightChanged += (_, _) =>
        {
            // A deliberate shut stays shut until the detail panel itself is reopened.
            if (_detailShut is null) FitDetailToDevices();
        };

        MainArea.SizeChanged += (_, _) =>
        {
            FitDetailToDevices();
            FitSessionArea();
        };
        ((Layoutable)Detail).LayoutUpdated += (_, _) => FitDetailToDevices();

        ExpandedDevicePanel.CloseRequested += (_, _) => vm.ExpandedDevice = null;

        // Dragging its height only changes the panel's own MaxHeight, kept within the zone.
        ExpandedDevicePanel.HeightDragged += (_, h) =>
        {
            double availableHeight = MainArea.Bounds.Height;
            // Without a measured area height the dragged height is applied unclamped.
            double maximumHeight = availableHeight > 0
                ? Math.Min(h, Math.Max(160, availableHeight - MinZoneAboveMixer))
                : h;
            ExpandedDevicePanel.MaxHeight = maximumHeight;
        };

        // Heights persist on the final drag release only.
        ExpandedDevicePanel.HeightDragCompleted += (_, _) =>
            vm.ExpandedPanelHeight = ExpandedDevicePanel.MaxHeight;

        vm.Device.Devices.CollectionChanged += (_, _) => FitMixerPanel(vm);
        FitMixerPanel(vm);

        // The zone buttons open the clip editor.
        LeftZoneButton.Click += (_, _) => vm.OpenClipEditor();
        RightZoneButton.Click += (_, _) => vm.OpenClipEditor();

        // A device box's editor request opens its plug-in window.
        vm.Device.EditorRequested += (_, device) => OpenPluginEditor(vm, device);

        // A session change may have removed the device whose editor is open.
        vm.Session.Changed += (_, _) => CloseStaleEditors(vm);
    }

    /// <summary>Opens the detail panel at its stored height, or raises the detached window.</summary>
    internal void OpenDetailPanel(MainViewModel vm)
    {
        // While the detail panel is detached, opening it only raises the second window; the row
        // height and stored height are left alone.
        if (_detailDetached) { Second?.Activate(); return; }
        _detailShut = null;
        // A stored height below the minimum falls back to 260 so the panel never reopens at a shut
        // height.
        double h = vm.DetailPanelHeight >= 160 ? vm.DetailPanelHeight : 260;
        // Persist the height the panel opens at.
        if (Math.Abs(h - vm.DetailPanelHeight) > 0.5)
        {
            vm.DetailPanelHeight = h;
            vm.SaveSettings();
        }
        RowDefinition detailRow = MainArea.RowDefinitions[2];
        // Session shares MainArea's height with the lane area above it
        if (vm.ShowSession && MainArea.Bounds.Height > 0)
        {
            // With Session shown the row is held to MainArea's height less 304, but never below
            // 120; for a 700 px area a stored 500 becomes 396.
            h = Math.Min(h, Math.Max(120, MainArea.Bounds.Height - 304));
        }
        detailRow.Height = new GridLength(h);
    }

    /// <summary>Caps the Detail row at its devices' natural height.</summary>
    private void FitDetailToDevices()
    {
        if (_detailDetached)
        {
            // A MaxHeight of zero collapses the row while its content lives in the detached
            // window.
            MainArea.RowDefinitions[2].MaxHeight = 0;
            return;
        }

        // The Session and DJ views size the row themselves.
        if (ViewModel is not { ShowSession: false, ShowDj: false } root)
        {
            MainArea.RowDefinitions[2].MaxHeight = double.PositiveInfinity;
            return;
        }

        RowDefinition row = MainArea.RowDefinitions[2];
        double natural = Detail.DevicesNaturalHeight;
        // A non-finite natural height means no cap, rather than a MaxHeight of NaN or infinity
        // from the measure.
        row.MaxHeight = double.IsFinite(natural) ? natural : double.PositiveInfinity;
    }

    /// <summary>The Session area claims what the Detail side leaves, and hands it back when it closes.</summary>
    private void FitSessionArea()
    {
        // Before the first layout pass the bounds are zero, and the clamps below would produce
        // meaningless heights.
        if (ViewModel is not { } vm || MainArea.Bounds.Height <= 0) return;
        RowDefinition detailRow = MainArea.RowDefinitions[2];

        // The DJ view takes the whole area; the detail height is kept until it closes.
        if (vm.ShowDj)
        {
            // The height is captured only on the first DJ pass; ??= keeps a later pass from
            // overwriting it with the zero set below.
            _djDetailHeight ??= detailRow.Height.IsAbsolute ? detailRow.Height.Value : detailRow.ActualHeight;
            detailRow.Height = new GridLength(0);
            MainArea.RowDefinitions[1].Height = new GridLength(0);
            return;
        }

        // Leaving DJ restores the captured height and row 1's 4 px gap, then clears the capture so
        // the restore happens once.
        if (_djDetailHeight is double djHeight)
        {
            _djDetailHeight = null;
            detailRow.Height = new GridLength(djHeight);
            MainArea.RowDefinitions[1].Height = new GridLength(4);
        }

        if (vm.ShowSession)
        {
            _sessionDetailHeight ??= detailRow.Height.IsAbsolute ? detailRow.Height.Value : detailRow.ActualHeight;
            // Session keeps the row at no more than MainArea's height less 304 and no less than
            // 64, and remembers the height it replaced so closing Session restores it exactly
            // once.
            detailRow.Height = new GridLength(Math.Min(
                _sessionDetailHeight.Value,
                Math.Max(64, MainArea.Bounds.Height - 304)));
        }
        else if (_sessionDetailHeight is double saved)
        {
            _sessionDetailHeight = null;
            detailRow.Height = new GridLength(saved);
        }
    }

    /// <summary>Fits the mixer and expanded device panels to the available height.</summary>
    private void FitMixerPanel(MainViewModel vm)
    {
        double availableHeight = MainArea.RowDefinitions[0].ActualHeight;
        // The mixer keeps MinZoneAboveMixer free above it but is never shorter than 160; with no
        // measured height yet the stored height is used as is.
        double mixerHeight = availableHeight > 0
            ? Math.Min(vm.MixerPanelHeight, Math.Max(160, availableHeight - MinZoneAboveMixer))
            : vm.MixerPanelHeight;
        // Updates go through a 0.5 tolerance so repeated fits from LayoutUpdated and SizeChanged
        // do not reassign equal values and retrigger layout.
        if (Math.Abs(MixerPanel.Height - mixerHeight) > 0.5 || double.IsNaN(MixerPanel.Height))
        {
            MixerPanel.Height = mixerHeight;
        }

        double expandedHeight = availableHeight > 0
            ? Math.Min(vm.ExpandedPanelHeight, Math.Max(160, availableHeight - MinZoneAboveMixer))
            : vm.ExpandedPanelHeight;
        if (Math.Abs(ExpandedDevicePanel.MaxHeight - expandedHeight) > 0.5)
        {
            ExpandedDevicePanel.MaxHeight = expandedHeight;
        }

        FitExpandedDevice(vm);

        // Keep the zone clear of the floating mixer while no expanded device is shown.
        double bottomMargin = vm.ShowMixer && vm.ExpandedDevice is null
            ? mixerHeight + MixerPanel.Margin.Bottom
            : 0;
        if (Math.Abs(ZoneArea.Margin.Bottom - bottomMargin) > 0.5)
        {
            ZoneArea.Margin = new Avalonia.Thickness(0, 0, 0, bottomMargin);
        }
    }

    /// <summary>Aligns the expanded device panel with its device box.</summary>
    private void FitExpandedDevice(MainViewModel vm)
    {
        DeviceBoxViewModel? device = vm.ExpandedDevice;
        if (device is null) return;

        double availableWidth = MainArea.Bounds.Width;
        if (availableWidth <= 0) return;

        DeviceBox? box = Detail.GetVisualDescendants().OfType<DeviceBox>()
            .FirstOrDefault(b => ReferenceEquals(b.DataContext, device) && b.IsEffectivelyVisible);
        Point? boxLocation = box?.TranslatePoint(new Point(), MainArea);

        // Width is at least MinExpandedWidth and at most the area width less 8; a missing or
        // hidden box falls back to the minimum.
        double width = Math.Min(Math.Max(box?.Bounds.Width ?? MinExpandedWidth, MinExpandedWidth), availableWidth - 8);
        // The left edge follows the box but stays 4 px inside both sides; Math.Max keeps the upper
        // bound from falling under the lower when the panel is as wide as the area.
        double leftMargin = Math.Clamp(
            boxLocation?.X ?? 4, 4, Math.Max(4, availableWidth - width - 4));

        if (Math.Abs(ExpandedDevicePanel.Width - width) > 0.5 || double.IsNaN(ExpandedDevicePanel.Width))
        {
            ExpandedDevicePanel.Width = width;
        }

        if (Math.Abs(ExpandedDevicePanel.Margin.Left - leftMargin) > 0.5)
        {
            ExpandedDevicePanel.Margin = new Avalonia.Thickness(leftMargin, 0, 0, 2);
        }
    }

    /// <summary>
    /// Opens a device's plug-in editor window, or raises the one already open. Windows are keyed
    /// by track and device id.
    /// </summary>
    private void OpenPluginEditor(MainViewModel vm, DeviceBoxViewModel box)
    {
        var key = (box.TrackId, box.DeviceId);
        if (_editors.TryGetValue(key, out var existing))
        {
            existing.Activate();
            return;
        }

        var trackName = vm.Session.Project.FindTrack(box.TrackId)?.Name ?? "";

        var window = new PluginEditorWindow(
            vm.Session, box.TrackId, box.DeviceId, box.Type, trackName + " / " + box.Name);
        // The generation is captured at open so later callbacks can tell whether the project was
        // reloaded since.
        long generation = vm.Session.ProjectGeneration;
        window.PreviewCaptured += png =>
        {
            // Previews are shared across projects; thumbnails belong to this project generation.
            PluginPreviewLibrary.Shared.Store(box.Type, png);
            // The shared preview is stored regardless; project thumbnails are stored and devices
            // refreshed only while the generation matches and Store accepts it.
            if (vm.Session.ProjectGeneration != generation || !vm.PluginThumbnails.Store(
                generation, box.TrackId, box.DeviceId, box.Type, png)) return;
            foreach (var device in vm.Device.Devices) device.RefreshThumbnail();
        };

        // The instrument-editor shortcut closes an instrument's window again.
        window.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, (_, e) =>
        {
            // Typing into a text box inside the plug-in window must not trigger the shortcut.
            if (window.FocusManager?.GetFocusedElement() is TextBox) return;
            if (vm.KeyCommands.Match(e.Key, e.KeyModifiers, KeyCommands.IsPlain)?.Id ==
                    "view.instrumentEditor" && box.IsInstrument)
            {
                vm.Execute("view.closePluginEditor", new JsonObject
                {
                    ["trackId"] = box.TrackId,
                    ["deviceId"] = box.DeviceId,
                });
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);

        window.Closed += (_, _) =>
        {
            _editors.Remove(key);

            // Refresh the box's values once the window is gone, unless the project moved on.
            Dispatcher.UIThread.Post(() =>
            {
                // The posted refresh may run after shutdown, a reload or a tab switch, so each is
                // checked before touching the devices.
                if (!_projectDisposed && vm.Session.ProjectGeneration == generation && ReferenceEquals(ViewModel, vm))
                {
                    vm.Device.Devices.FirstOrDefault(d =>
                        d.TrackId == box.TrackId && d.DeviceId == box.DeviceId)?.RefreshValues();
                }
            }, DispatcherPriority.Background);
        };
        // The window is registered before Show so a second request during showing activates it
        // rather than opening a duplicate.
        _editors[key] = window;

        try
        {
            window.Show(HostWindow);
        }
        catch (InvalidOperationException e)
        {
            // The window could not be shown: drop it and report why.
            _editors.Remove(key);
            // Closing a window that never showed can throw again; that failure is ignored since
            // the entry is already removed.
            try { window.Close(); }
            catch (InvalidOperationException) { }
            vm.InfoText = "The plug-in window could not be opened: " + e.Message;
            return;
        }

        // The window may have opened without its plug-in view.
        string? error = window.Error;
        if (error is not null)
        {
            vm.InfoText = "The plug-in window could not be opened: " + error;
        }
    }

    /// <summary>Closes editors that point at gone devices or reloaded plug-in sessions.</summary>
    private void CloseStaleEditors(MainViewModel vm)
    {
        // The values are copied because CloseDetached may remove entries from _editors through the
        // Closed handler.
        foreach (var window in _editors.Values.ToList())
        {
            var track = vm.Session.Project.FindTrack(window.TrackId);
            // Track id 0 addresses the master; device id 0 on a regular track addresses the
            // track's instrument rather than a device.
            var device = window.TrackId == 0 ? vm.Session.Project.Master.FindDevice(window.DeviceId)
                : window.DeviceId == 0 ? null : track?.FindDevice(window.DeviceId);
            string? type = window.DeviceId != 0 ? device?.Type : track?.Instrument?.Type;
            bool isolated = window.DeviceId != 0 ? device?.RunsIsolated == true : track?.Instrument?.RunsIsolated == true;
            // A window stays while its device is unchanged, hosted in-process and still in a slot.
            if (window.Generation == vm.Session.ProjectGeneration && type == window.Type && !isolated &&
                vm.Session.DeviceSlot(window.TrackId, window.DeviceId) is not null) continue;
            window.CloseDetached();
        }
    }

    /// <inheritdoc />
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        OpenLayout();

        if (ViewModel is null)
        {
            return;
        }

        if (ViewModel.StartAudioOnOpen)
        {
            ViewModel.StartAudio();
            ViewModel.ApplyMidiSettings();
        }

        _uiTimer.Start();
        _autosaveTimer.Start();
        _scriptTimer.Start();

        // Only the root window starts the external control service.
        if (!_embeddedProject)
        {
            ViewModel.External.EnsureStartedAsync();
        }

        RestoreSecondWindow();

        // Offer recovery once the first frame has been drawn.
        Dispatcher.UIThread.Post(
            () => OfferRecoveryAsync(), DispatcherPriority.Background);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // Closing the root closes every project; any unsaved one asks first.
        if (!_embeddedProject && Workspace is { } tabs)
        {
            // The prompt runs asynchronously, so the close is cancelled now and the tab shell
            // closes again after confirmation.
            if (!_closeConfirmed && tabs.Projects.Any(p => p.ViewModel.Session.IsDirty))
            {
                e.Cancel = true;
                tabs.ConfirmCloseWindowAsync();
            }
            return;
        }

        if (!_closeConfirmed && ViewModel is { Session.IsDirty: true })
        {
            e.Cancel = true;
            ConfirmCloseAsync();
        }
    }

    /// <inheritdoc />
    protected override void OnClosed(EventArgs e)
    {
        // The root takes its project windows down with it.
        if (!_embeddedProject && Workspace is { } tabs)
        {
            CloseSecondWindowWithHost();
            tabs.Shutdown();
            base.OnClosed(e);
            return;
        }

        ShutdownProject();
        base.OnClosed(e);
    }

    /// <summary>
    /// Stops everything this window runs outside its own visual tree: timers, plug-in editor
    /// windows, the capture panel, audio, and the persisted session. Idempotent.
    /// </summary>
    internal void ShutdownProject()
    {
        // The flag is set before any teardown so re-entry through Close, editor Closed handlers or
        // posted callbacks returns at once.
        if (_projectDisposed) return;
        _trackColorFlyout?.Hide();
        _projectDisposed = true;

        foreach (var editor in _editors.Values.ToList())
        {
            editor.Close();
        }

        if (ViewModel is { } viewModel)
        {
            ModularEditorWindow.CloseFor(viewModel.Session);
            RoomCorrectionWindow.CloseFor(viewModel.Session);
        }

        _masterCapturePanel?.Dispose();
        _uiTimer.Stop();
        _autosaveTimer.Stop();
        _scriptTimer.Stop();
        if (ViewModel is { } vm)
        {
            vm.Session.ClearAutosave();
            // Autosave is cleared before settings are saved and the model disposed, since disposal
            // leaves the session unusable.
            vm.SaveSettings();
            vm.Dispose();
        }

        // An embedded project window closes, but the host window keeps running.
        if (_embeddedProject)
        {
            // Setting the flag first keeps OnClosing from prompting again for a project already
            // shut down.
            _closeConfirmed = true;
            Close();
        }
    }

    /// <summary>The dirty check and Save/Discard/Cancel prompt for a close the tab shell drives.</summary>
    internal Task<bool> ConfirmProjectDiscardAsync() => ConfirmDiscardAsync();

    /// <summary>Closes a project window whose close was already confirmed.</summary>
    internal void CloseConfirmedWorkspace()
    {
        _closeConfirmed = true;
        Close();
    }

    /// <summary>Rebuilds the menu for this window's project.</summary>
    internal void RebuildProjectMenu()
    {
        if (ViewModel is { } vm) BuildMenu(vm);
    }

    /// <summary>Pauses this project while another one is shown.</summary>
    internal void SuspendProject()
    {
        _trackColorFlyout?.Hide();
        _uiTimer.Stop();
        // The UI timer and gesture stop even for a disposed project, so a hidden tab never keeps
        // running them.
        _gesture?.Dispose();
        _gesture = null;
        if (_projectDisposed || ViewModel is not { } vm)
            return;

        // Release audio and MIDI input for the project taking over.
        vm.Session.Stop();
        vm.Session.Engine.StopAudio();
        vm.Session.Engine.Panic();
        vm.Session.Controllers.ReleaseAll();
        foreach (var input in vm.Session.Engine.ListMidiInputs())
        {
            vm.Session.Engine.SetMidiInputEnabled(input.Id, false);
        }
        vm.KeyboardMidi.ReleaseAll();
    }

    internal void ApplyTransportPosition(MainViewModel vm)
    {
        if (TransportBar.Parent is not DockPanel dock)
        {
            return;
        }

        bool bottom = vm.TransportAtBottom;
        // The bar is removed and reinserted because DockPanel docks children in order; it goes
        // right after the status bar at the bottom or right after the menu at the top.
        dock.Children.Remove(TransportBar);
        DockPanel.SetDock(TransportBar, bottom ? Dock.Bottom : Dock.Top);
        TransportBar.Margin = bottom
            ? new Thickness(0, 2, 0, 2)
            : new Thickness(0, 0, 0, 2);
        dock.Children.Insert(bottom ? dock.Children.IndexOf(StatusBar) + 1 : dock.Children.IndexOf(WindowMenu) + 1, TransportBar);
    }

    /// <summary>Restarts a workspace project after <see cref="SuspendProject"/>.</summary>
    internal void ResumeProject()
    {
        if (_projectDisposed || ViewModel is not { } vm)
            return;

        // A tab's window is never opened itself, so its layout is wired on its first resume.
        OpenLayout();
        ApplyTransportPosition(vm);
        // Re-enable the MIDI inputs the settings allow.
        if (vm.StartAudioOnOpen)
        {
            vm.StartAudio();
            foreach (var input in vm.Session.Engine.ListMidiInputs())
            {
                // Inputs are re-enabled from settings because SuspendProject disabled every one of
                // them.
                vm.Session.Engine.SetMidiInputEnabled(input.Id, !vm.Settings.DisabledMidiInputs.Contains(input.Id));
            }
            vm.ApplyMidiSettings();
        }
        _uiTimer.Start();
        _autosaveTimer.Start();
        _scriptTimer.Start();
    }
}
