using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;

namespace AlsaFen.App.Views;

/// <summary>Window construction, the top-bar panels, and input wiring.</summary>
public partial class MainWindow
{
    /// <summary>Pulls the arrangement panel back out of whichever zone stores it, restoring
    /// its original place in the Hybrid zone. The second window may have adopted it while
    /// this window was closed, so removal is checked before reinserting.</summary>
    internal void ReattachArrangement()
    {
        if (_arrangementHome is not { } home)
        {
            return;
        }
        // Cleared before the parent check, so a panel the second window has adopted is never
        // reinserted later from a stale home.
        _arrangementHome = null;
        // A panel that already has a parent cannot be added to a second one, so it is left where
        // it is.
        if (ArrangementZone.Parent != null)
        {
            return;
        }
        // Clamped to the current child count, because the home panel may have lost children since
        // the index was stored; with an index of 5 and 3 children left, the panel goes in at 3,
        // the end.
        home.Children.Insert(Math.Min(_arrangementIndex, home.Children.Count), ArrangementZone);
        // Clears only the Animation-priority value for IsVisible, so whatever set the visibility
        // at that priority no longer hides the panel, and values at other priorities are left
        // untouched.
        ArrangementZone.SetValue(IsVisibleProperty, AvaloniaProperty.UnsetValue, BindingPriority.Animation);
        if (ViewModel is { } vm)
        {
            // Turning Session off lets the arrangement show in the Hybrid zone again.
            vm.ShowSession = false;
        }
    }

    /// <summary>Routes a key event that reached the second window — its own shortcuts and
    /// arrangement-panel editing — through the same handler the keys use here.</summary>
    internal void HandleKeyFrom(TopLevel source, KeyEventArgs e)
    {
        // Keys go to whichever window is currently hosting the active view, not always to this
        // one.
        var host = HostWindow.ActiveView;
        // Keeps the real source window visible to the shared handler during the call; the finally
        // block resets it even if the handler throws, so later keys typed here are not credited to
        // the second window.
        host._keySource = source;
        try
        {
            host.OnWindowKeyDown(source, e);
        }
        finally
        {
            host._keySource = null;
        }
    }

    private void RestoreSecondWindow()
    {
        // Only the host window of a standalone project reopens the second window, and only when
        // the saved settings say it was open.
        if (_embeddedProject
            || HostWindow != this
            || ActiveViewModel is not { Settings: { SecondWindow.Open: true } })
        {
            return;
        }
        // Opened after the first layout.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => OpenSecondWindow(null, true), Avalonia.Threading.DispatcherPriority.Background);
    }

    private void CloseSecondWindowWithHost()
    {
        if (_secondWindow is not { } secondWindow)
        {
            return;
        }
        // Set before Close so the second window's close path can tell that its host is closing.
        _hostClosing = true;
        secondWindow.Close();
        // Saved after the close so the settings hold the state the close leaves behind.
        ActiveViewModel?.SaveSettings();
    }

    private void RegisterSectionLoudness(MainViewModel vm)
    {
        vm.RegisterUiOperation(
            "arrangement.measureLoudness",
            "Arrangement",
            "Measure Section Loudness",
            null,
            () => _ = MeasureSectionsAsync(vm));
        vm.RegisterUiOperation(
            "arrangement.compareReference",
            "Arrangement",
            "Compare Sections with Reference…",
            null,
            () => _ = CompareSectionsWithReferenceAsync(vm));
        vm.RegisterUiOperation(
            "arrangement.clearReference",
            "Arrangement",
            "Remove Section Reference",
            null,
            () => EnergyBar.ClearReferenceFile());
        vm.RegisterUiOperation(
            "arrangement.clearEnergyTargets",
            "Arrangement",
            "Clear Energy Targets",
            null,
            () =>
            {
                // Without id and target, arrangement.setEnergyTarget clears every section's own
                // target as one Undo step.
                if (vm.Execute("arrangement.setEnergyTarget", new System.Text.Json.Nodes.JsonObject()) is not null)
                    vm.MarkSectionEnergyDirty();
            });
        var profile = new MenuItem { Header = "Energy Profile", Name = "EnergyProfileMenu" };
        // Position 0 is "Off", which has no genre; every genre follows in enum order, so the menu
        // order and the check in Opening both use this one list.
        var options = new[] { ("Off", (ArrangeGenre?)null) }
            .Concat(Enum.GetValues<ArrangeGenre>()
                .Select(g => (AutoArranger.GenreName(g), (ArrangeGenre?)g)))
            .ToList();
        var optionItems = options.Select(item =>
        {
            var option = new MenuItem { Header = item.Item1, ToggleType = MenuItemToggleType.Radio };
            // A null genre turns the profile off; any other genre becomes the project's profile.
            option.Click += (_, _) => vm.SetEnergyProfile(item.Item2);
            return option;
        }).ToList();
        profile.ItemsSource = optionItems;
        MenuItem Operation(string header, string id)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => vm.Execute(id);
            return item;
        }
        var menu = new ContextMenu
        {
            ItemsSource = new object[]
            {
                Operation("Measure Loudness by Render", "arrangement.measureLoudness"),
                Operation("Compare with Reference…", "arrangement.compareReference"),
                Operation("Remove Reference", "arrangement.clearReference"),
                profile,
                Operation("Clear Energy Targets", "arrangement.clearEnergyTargets"),
                Operation("Arrangement Advice…", "arrangement.adviceWindow"),
            },
        };
        menu.Opening += (_, _) =>
        {
            // Off matches only when the profile has no genre; the entry of the project's profile
            // is checked.
            var selected = vm.Session.EnergyProfile;
            for (int i = 0; i < options.Count; i++)
            {
                optionItems[i].IsChecked = options[i].Item2 == selected;
            }
        };
        EnergyBar.ContextMenu = menu;
        EnergyBar.TargetDragging += (section, target) =>
            EnergyBar.StatusText = $"{section.Name}: target {(int)double.Round(target * 100)}%";
        EnergyBar.TargetChanged += (section, target) => vm.SetSectionEnergyTarget(section, target);
        EnergyBar.TargetCleared += section => vm.SetSectionEnergyTarget(section, null);
    }

    /// <summary>
    /// Renders the mix, measures each section and compares its loudness against the song with
    /// the same place of a reference track the user picks; the result goes to the status line.
    /// </summary>
    private async Task CompareSectionsWithReferenceAsync(MainViewModel vm)
    {
        var files = await HostWindow.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Reference Track",
            AllowMultiple = false,
            FileTypeFilter = [new Avalonia.Platform.Storage.FilePickerFileType("Audio") { Patterns = ["*.wav", "*.aif", "*.aiff", "*.flac", "*.mp3", "*.ogg"] }],
        });
        if (files is not [var file, ..] || Avalonia.Platform.Storage.StorageProviderExtensions.TryGetLocalPath(file) is not { } path) return;
        if (_measuringSections) return;
        _measuringSections = true;
        var session = vm.Session;
        try
        {
            vm.InfoText = "Comparing the sections with the reference (offline render)…";
            var analysis = await session.AnalyzeOfflineAsync(
                new DawSession.AnalysisOptions(null, null, null, false, true, false, false));
            var curve = await Task.Run(() => LoudnessCurve.FromFile(session.Samples, path, 200));
            if (session != vm.Session) return; // the project changed while rendering
            var comparison = DawSession.CompareSectionsWithReference(analysis, curve);
            EnergyBar.ReferenceFile = path;
            vm.InfoText = $"Sections against {comparison.Name}"
                + (double.IsFinite(comparison.Correlation) ? $": shape match {comparison.Correlation:0.00}." : ".")
                + (comparison.Notes.Count == 0 ? " The sections follow the reference." : " " + string.Join(" ", comparison.Notes));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or IOException or OperationCanceledException or UnauthorizedAccessException
            or Engine.EngineException)
        {
            vm.InfoText = "Could not compare the sections: " + ex.Message;
        }
        finally
        {
            _measuringSections = false;
        }
    }

    /// <summary>
    /// Renders the mix and measures each section's real loudness, then refreshes the
    /// advice — so arrangements are judged by measured level, not by amplitude envelopes.
    /// Returns whether loudness was actually measured.
    /// </summary>
    private async Task<bool> MeasureSectionsAsync(MainViewModel vm)
    {
        // Re-entry guard: while one render is running, a second request returns false without
        // starting another one.
        if (_measuringSections)
        {
            return false;
        }
        // Raised before the first await, so a second click made during the render already sees it.
        _measuringSections = true;
        // The session is captured now so that a project change made during the await can be
        // detected afterwards.
        var session = vm.Session;
        try
        {
            vm.InfoText = "Measuring the sections (offline render)…";
            var analysis = await session.AnalyzeOfflineAsync(
                new DawSession.AnalysisOptions(null, null, null, false, true, true, false));
            if (session != vm.Session)
            {
                return false; // the project changed while rendering; discard the measurement
            }
            // Reached only once the result belongs to the current session.
            vm.MarkSectionEnergyDirty();
            var notes = analysis.Sections
                .Where(s => s.Note != null)
                .Select(s => s.Note!)
                .ToList();
            // Non-finite LUFS values, such as silent sections, are left out; when no section is
            // finite, loudest is null and the message shows blanks for the name and level.
            var loudest = analysis.Sections
                .Where(s => double.IsFinite(s.Lufs))
                .OrderByDescending(s => s.Lufs)
                .FirstOrDefault();
            vm.InfoText = analysis.Sections.Count == 0
                ? "Add sections (markers with a length) to measure them."
                : $"Sections measured: the loudest is {loudest?.Name} at {loudest?.Lufs:0.0} LUFS."
                  + (notes.Count == 0 ? " Loudness follows the energy." : " " + string.Join(" ", notes));
            // A project with no sections counts as not measured, even though the render succeeded.
            return analysis.Sections.Count > 0;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or IOException or OperationCanceledException or UnauthorizedAccessException
            or Engine.EngineException)
        {
            // Only the listed failure kinds become a status message; any other exception still
            // propagates to the caller.
            vm.InfoText = "Could not measure the sections: " + ex.Message;
            return false;
        }
        finally
        {
            // Released on every path, including the discard and the caught failures, so measuring
            // can run again.
            _measuringSections = false;
        }
    }

    private void WireSession(MainViewModel vm)
    {
        void Refresh()
        {
            // The sections lane (MarkerLane), the ruler and the lanes draw from vm.Timeline and
            // the session and redraw on their changes; the energy bar's sections and the lanes'
            // tracks are bound. A view-model change beyond those redraws the sections lane and
            // the ruler here.
            SectionsLane.InvalidateVisual();
            Ruler.InvalidateVisual();
        }
        Refresh();
        // Every property change of the view model triggers a full refresh.
        vm.PropertyChanged += (_, e) => Refresh();
        // The hybrid panel stands at the right edge, so its handle widens it when dragged left.
        WireResizeHandle(HybridResizeHandle,
            () => -vm.HybridWidth, v => vm.HybridWidth = -v, -260, vm.SaveSettings);
        WireResizeHandle(TrackHeaderResizeHandle,
            () => vm.TrackHeaderWidth, v => vm.TrackHeaderWidth = v, 236, vm.SaveSettings);
        DragDrop.SetAllowDrop(SessionButton, true);
        SessionButton.AddHandler(DragDrop.DragOverEvent, (object? _, DragEventArgs e) =>
        {
            // Drags over the Session button are always shown as Copy; this handler does not look
            // at the data.
            e.DragEffects = DragDropEffects.Copy;
            e.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // The Session, DJ, Hybrid and Matrix buttons run their view operations
        // (MainWindow.OpenLayout.cs).
        MarkersButton.Click += (_, _) =>
        {
            SectionsLane.BringIntoView();
            SectionsLane.Focus();
        };
        // The sections lane is redrawn on scroll so it keeps in line with the scrolled content.
        HybridScroll.ScrollChanged += (_, _) => SectionsLane.InvalidateVisual();
    }

    /// <summary>
    /// Makes a handle on a workspace edge draggable. The pointer is captured so move
    /// events still arrive once the cursor has slipped off the handle.
    /// Double-clicking restores <paramref name="defaultWidth"/>.
    /// </summary>
    private void WireResizeHandle(Border handle, Func<double> get, Action<double> set,
        double defaultWidth, Action save)
    {
        double? resizeFrom = null;
        var startWidth = 0.0;
        handle.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed)
            {
                return;
            }
            // A double-click resets the size and saves it, without starting a drag.
            if (e.ClickCount == 2)
            {
                set(defaultWidth);
                save();
                e.Handled = true;
                return;
            }
            // Positions are measured against ArrangementGrid rather than the handle, because the
            // handle itself moves while it is being dragged.
            resizeFrom = e.GetPosition(ArrangementGrid).X;
            startWidth = get();
            e.Pointer.Capture(handle);
            e.Handled = true;
        };
        handle.PointerMoved += (_, e) =>
        {
            if (resizeFrom is not { } start)
            {
                return;
            }
            set(startWidth + e.GetPosition(ArrangementGrid).X - start);
            e.Handled = true;
        };
        handle.PointerReleased += (_, e) =>
        {
            if (resizeFrom == null)
            {
                return;
            }
            resizeFrom = null;
            // The capture is released and the result saved only for a drag that started with a
            // press on this handle.
            e.Pointer.Capture(null);
            save();
            e.Handled = true;
        };
        // When capture is lost, the drag ends without a save.
        handle.PointerCaptureLost += (_, _) => resizeFrom = null;
    }
    /// <summary>
    /// The clip right-click "Separate Stem" entry-point: a submenu of available stems, or a
    /// disabled entry explaining what is missing. Works from either window's clip menu.
    /// </summary>
    internal static MenuItem StemsMenu(MainViewModel vm, ulong trackId, ulong clipId)
    {
        var item = new MenuItem { Header = "Separate Stems" };
        // When separation is unavailable, the entry stays visible but disabled, and its tooltip
        // gives the reason.
        item.IsEnabled = vm.CanSeparateStems;
        if (!vm.CanSeparateStems)
        {
            ToolTip.SetTip(item, vm.Session.StemsUnavailableReason);
            return item;
        }
        // While a separation is running, the only choice offered is to cancel it.
        if (vm.IsSeparatingStems)
        {
            var cancel = new MenuItem { Header = "Cancel Stem Separation" };
            cancel.Click += (_, _) => vm.CancelStemSeparation();
            item.Items.Add(cancel);
            return item;
        }
        var all = new MenuItem { Header = "Drums, Bass, Other and Vocals" };
        // Null selects every stem; each entry below passes its own subset.
        all.Click += (_, _) => vm.SeparateStemsAsync(trackId, clipId, null);
        item.Items.Add(all);
        item.Items.Add(new Separator());
        foreach (var (label, stems) in new[]
        {
            ("Vocals Only", new[] { "Vocals" }),
            ("Without Vocals (Drums, Bass, Other)", new[] { "Drums", "Bass", "Other" }),
            ("Drums Only", new[] { "Drums" }),
            ("Bass Only", new[] { "Bass" }),
        })
        {
            var sub = new MenuItem { Header = label };
            sub.Click += (_, _) => vm.SeparateStemsAsync(trackId, clipId, stems);
            item.Items.Add(sub);
        }
        return item;
    }

    /// <summary>The clip right-click "Drums to Drum Rack" submenu — from a drums stem of the
    /// mix, from a clip that already is drums, each optionally on Kick Designer.</summary>
    internal static MenuItem DrumsMenu(MainViewModel vm, ulong trackId, ulong clipId)
    {
        var item = new MenuItem { Header = "Drums to Drum Rack" };
        var busy = vm.IsSeparatingStems;
        foreach (var (label, fromStem, kick) in new[]
        {
            ("From the Mix (separate the drums)", true, false),
            ("From the Mix, Kick to Kick Designer", true, true),
            ("Clip Is Drums", false, false),
            ("Clip Is Drums, Kick to Kick Designer", false, true),
        })
        {
            var sub = new MenuItem { Header = label };
            // Entries that work from the mix also need stem separation; every entry is disabled
            // while a separation runs.
            sub.IsEnabled = !busy && (!fromStem || vm.CanSeparateStems);
            if (fromStem && !vm.CanSeparateStems)
            {
                ToolTip.SetTip(sub, vm.Session.StemsUnavailableReason);
            }
            sub.Click += (_, _) => vm.DrumsToDrumRackAsync(trackId, clipId, fromStem, kick);
            item.Items.Add(sub);
            // The separator goes after the last entry that works from the mix, so the mix entries
            // and the clip entries form two groups.
            if (label == "From the Mix, Kick to Kick Designer")
            {
                item.Items.Add(new Separator());
            }
        }
        return item;
    }

    /// <summary>The clip right-click "Bass to MIDI" submenu — a bass stem of the mix, or a
    /// clip that already is bass.</summary>
    internal static MenuItem BassMenu(MainViewModel vm, ulong trackId, ulong clipId)
    {
        var item = new MenuItem { Header = "Bass to MIDI (Psy Bass)" };
        var busy = vm.IsSeparatingStems;
        foreach (var (label, fromStem) in new[]
        {
            ("From the Mix (separate the bass)", true),
            ("Clip Is Bass", false),
        })
        {
            var sub = new MenuItem { Header = label };
            sub.IsEnabled = !busy && (!fromStem || vm.CanSeparateStems);
            if (fromStem && !vm.CanSeparateStems)
            {
                ToolTip.SetTip(sub, vm.Session.StemsUnavailableReason);
            }
            // The final true is passed on every click; both entries pass the same value.
            sub.Click += (_, _) => vm.BassToMidiAsync(trackId, clipId, fromStem, true);
            item.Items.Add(sub);
        }
        return item;
    }

    /// <summary>"Deconstruct Track" — the whole decomposition in one menu item: stems plus
    /// drums, bass and lead routing, tempo, key and sections, undoable as one step.</summary>
    internal static MenuItem DeconstructItem(MainViewModel vm, ulong trackId, ulong clipId)
    {
        var item = new MenuItem { Header = "Deconstruct Track" };
        // It stays disabled during a running separation, but the tooltip then still describes the
        // action and does not explain why it is disabled.
        item.IsEnabled = vm.CanSeparateStems && !vm.IsSeparatingStems;
        if (!vm.CanSeparateStems)
        {
            ToolTip.SetTip(item, vm.Session.StemsUnavailableReason);
        }
        else
        {
            ToolTip.SetTip(item,
                "Stems, drums on a Drum Rack and Kick Designer, the bass on Psy Bass, the lead on a Synth, tempo, key and sections — one Undo step.");
        }
        item.Click += (_, _) => vm.DeconstructTrackAsync(trackId, clipId);
        return item;
    }

    /// <summary>The clip right-click "Chords to MIDI" submenu — extracts to the Chord Track
    /// chart.</summary>
    internal static MenuItem ChordsMenu(MainViewModel vm, ulong trackId, ulong clipId)
    {
        var item = new MenuItem { Header = "Chords to MIDI (Chord Track)" };
        var busy = vm.IsSeparatingStems;
        foreach (var (label, fromStem) in new[]
        {
            ("From the Mix (separate the harmony)", true),
            ("Clip Is Harmony", false),
        })
        {
            var sub = new MenuItem { Header = label };
            sub.IsEnabled = !busy && (!fromStem || vm.CanSeparateStems);
            if (fromStem && !vm.CanSeparateStems)
            {
                ToolTip.SetTip(sub, vm.Session.StemsUnavailableReason);
            }
            sub.Click += (_, _) => vm.ChordsToMidiAsync(trackId, clipId, fromStem);
            item.Items.Add(sub);
        }
        return item;
    }

    /// <summary>
    /// The flyout behind a track's colour swatch — the palette swatches, the current one
    /// marked with a check. Its swatches colour the selected track.
    /// </summary>
    public Flyout? TrackColorPalette => _trackColorFlyout;

    private void ShowTrackColorPalette(MainViewModel vm)
    {
        // Any open palette is hidden first, even when the new selection does not qualify for one.
        _trackColorFlyout?.Hide();
        var track = vm.SelectedTrack;
        if (track is not { IsTrack: true })
        {
            return;
        }
        // Hiding the previous palette first keeps an old one from acting on a newer
        // selection; the generation guards against a reloaded project.
        var generation = vm.Session.ProjectGeneration;
        var swatches = new WrapPanel
        {
            Width = 224,
            Orientation = Orientation.Horizontal,
        };
        var palette = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight,
            Content = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Track Color · " + track.Name,
                        MaxWidth = 224,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        FontSize = 11,
                    },
                    swatches,
                },
            },
        };
        // A separate reference for the identity checks, so a click or close on an older palette
        // cannot act on a newer one.
        Flyout flyout = palette;
        foreach (var color in TrackColors.Palette)
        {
            var swatch = new Button
            {
                Classes = { "tb" },
                Width = 24,
                Height = 24,
                Margin = new Thickness(2),
                Padding = new Thickness(0),
                Content = new Border
                {
                    Width = 20,
                    Height = 20,
                    CornerRadius = new CornerRadius(2),
                    Background = new SolidColorBrush(Color.Parse(color)),
                    // The current colour carries a black check mark.
                    Child = color == track.Color
                        ? Icons.Make(IconKind.Check, 12, Brushes.Black)
                        : null,
                },
            };
            ToolTip.SetTip(swatch, color);
            swatch.Click += (_, _) =>
            {
                // A colour is applied only while this palette is still the current one and its
                // track is still selected and present in the same, undisposed project; in every
                // case the click closes the palette.
                if (!_projectDisposed
                    && ReferenceEquals(_trackColorFlyout, flyout)
                    && vm.SelectedTrack?.Id == track.Id
                    && vm.Session.ProjectGeneration == generation
                    && vm.Session.Project.FindTrack(track.Id) != null)
                {
                    track.SetColor(color);
                }
                palette.Hide();
            };
            swatches.Children.Add(swatch);
        }
        // The flyout is transient: a change of the selected track or of the project hides it
        // rather than leaving it to recolour a later selection.
        System.ComponentModel.PropertyChangedEventHandler changed = (_, e) =>
        {
            // The generation is checked only when SelectedTrack changes, not on every property
            // change.
            if (e.PropertyName == nameof(MainViewModel.SelectedTrack)
                && (vm.SelectedTrack?.Id != track.Id
                    || vm.Session.ProjectGeneration != generation))
            {
                palette.Hide();
            }
        };
        vm.PropertyChanged += changed;
        palette.Closed += (_, _) =>
        {
            // Unsubscribed on close so that the view model does not keep the closed palette alive;
            // the field is cleared only if it still points to this palette.
            vm.PropertyChanged -= changed;
            if (ReferenceEquals(_trackColorFlyout, flyout))
            {
                _trackColorFlyout = null;
            }
        };
        _trackColorFlyout = palette;
        palette.ShowAt(TransportAnchor(TrackColorButton));
    }

    /// <summary>How many transport controls are currently collapsed.</summary>
    public int TransportCollapsedCount => _transportCollapsed;
}
