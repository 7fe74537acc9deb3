/*
 * Wires the main window's layout to its view model once, and builds the context menu for a clip.
 * OpenLayout defines local helpers that size the browser, master, hybrid and track-header columns.
 * It subscribes them to view-model property changes and control events, then applies the starting
 * state; the pinned widths are locals captured by those closures, so they carry over between
 * toggles. ClipMenuItems fills a given menu with items that pack the track and clip ids into a
 * JsonObject and run a named command through the view model, with MIDI-only and audio-only items
 * placed ahead of the shared ones. AskCurve prompts for a percent and hands the fraction to the
 * caller's callback.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

public partial class MainWindow : Window
{
    /// <summary>Asks for a crossfade curve in percent and applies it.</summary>
    private async void AskCurve(MainViewModel vm, double curve, Action<double> apply)
    {
        // The current curve is shown in percent, so 0.25 appears as "25"; the invariant culture
        // keeps a dot as the decimal mark.
        var s = await TextPrompt.ShowAsync(HostWindow, "Crossfade Curve",
            "Curve-100..100% (0 is default):",
            (curve * 100).ToString("0.##", CultureInfo.InvariantCulture));
        // A null answer means the prompt was dismissed, so nothing is applied and no message is
        // shown.
        if (s is null) return;
        // Commas become dots so "12,5" parses under the invariant culture as 12.5, which reaches
        // apply as 0.125.
        if (double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            apply(v / 100);
        else vm.SetInfo("Enter a numeric curve between-100 and100%.");
    }

    /// <summary>Set once <see cref="OpenLayout"/> has wired this window's panels.</summary>
    private bool _layoutOpened;

    /// <summary>The layout's part of opening (called once, from <see cref="OnOpened"/> or a tab's
    /// <see cref="ResumeProject"/>): zone widths and the panels' wiring.</summary>
    private void OpenLayout()
    {
        // The flag makes repeat calls no-ops so no handler is subscribed twice; with no view model
        // it stays unset, so a later call can still do the wiring.
        if (_layoutOpened || ViewModel is not { } vm) return;
        _layoutOpened = true;
        // These remember a zone's last usable width while it is hidden; the ShowBrowser and
        // ShowMaster closures read and update them.
        double pinnedBrowserWidth = 0, pinnedMasterWidth = 0;
        // Holds the browser width from before it was widened for pictures; null whenever no such
        // widening is in effect.
        double? widthBeforePictures = null;
        void FitPictureWidth()
        {
            if (!vm.ShowBrowser) return;
            ColumnDefinition column = BodyGrid.ColumnDefinitions[0];
            if (vm.Browser.ShowPictures)
            {
                // The width is 40% of the window clamped to 250..500: a 1000-wide window gives
                // 400, a 500-wide one gives 250 rather than 200, and a 1500-wide one gives 500
                // rather than 600.
                double wanted = Math.Min(500, Math.Max(250, Bounds.Width * 0.4));
                if (column.Width.Value < wanted)
                {
                    // ??= keeps the first recorded width, so widening again never overwrites the
                    // width to return to.
                    widthBeforePictures ??= column.Width.Value;
                    column.Width = new GridLength(wanted);
                }
            }
            else if (widthBeforePictures is { } before)
            {
                // Hiding pictures restores the old width only if this helper had widened the
                // column.
                column.Width = new GridLength(before);
                widthBeforePictures = null;
            }
        }
        // Only the ShowPictures property triggers a refit; other browser changes are ignored here.
        vm.Browser.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(BrowserViewModel.ShowPictures)) FitPictureWidth();
        };
        void ShowBrowser()
        {
            if (vm.ShowBrowser)
            {
                // A pinned width below MinZoneAboveMixer, including the starting 0, counts as
                // unset, so the browser opens at 250.
                double open = pinnedBrowserWidth >= MinZoneAboveMixer ? pinnedBrowserWidth : 250;
                BodyGrid.ColumnDefinitions[0].Width = new GridLength(open);
            }
            else
            {
                // Only widths at or above the minimum are remembered, so a column dragged nearly
                // shut never reopens that narrow.
                if (BodyGrid.ColumnDefinitions[0].Width.Value
                    >= MinZoneAboveMixer)
                    pinnedBrowserWidth =
                        BodyGrid.ColumnDefinitions[0].Width.Value;
                BodyGrid.ColumnDefinitions[0].Width = new GridLength(0);
            }
            // The chained assignment shows or hides the zone, the browser and its splitter
            // together.
            BrowserZone.IsVisible = Browser.IsVisible = BrowserSplitter.IsVisible
                = vm.ShowBrowser;
        }
        void ShowMaster()
        {
            // The column bounds are reset on every call: the master zone may shrink to 0 but never
            // grow past 112.
            BodyGrid.ColumnDefinitions[4].MaxWidth = 112;
            BodyGrid.ColumnDefinitions[4].MinWidth = 0;
            if (vm.ShowMasterZone)
            {
                double open = pinnedMasterWidth >= MinZoneAboveMixer
                    ? pinnedMasterWidth : 112;
                // A remembered width above the cap is cut back, so a pinned 150 opens at 112.
                if (open > 112) open = 112;
                BodyGrid.ColumnDefinitions[4].Width = new GridLength(open);
            }
            else
            {
                if (BodyGrid.ColumnDefinitions[4].Width.Value
                    >= MinZoneAboveMixer)
                    pinnedMasterWidth = Math.Min(112,
                        BodyGrid.ColumnDefinitions[4].Width.Value);
                BodyGrid.ColumnDefinitions[4].Width = new GridLength(0);
            }
            MasterSplitter.IsVisible = MasterZone.IsVisible = vm.ShowMasterZone;
        }

        void OpenDialog(ulong track, ulong device)
        {
            ModularEditorWindow.ShowFor(HostWindow, vm, track, device);
        }

        void OpenNotes(ulong? note)
        {
            NotesWindow.ShowFor(HostWindow, vm, note);
        }

        void OpenRoomCorrection(ulong track, ulong device)
        {
            RoomCorrectionWindow.ShowFor(HostWindow, vm, track, device);
        }

        void OpenClipLevels(JsonObject report)
        {
            ClipLevelsWindow.ShowFor(HostWindow, report);
        }
        // Each time the view model raises ClipLevelsMatched, its report opens in its own window.
        vm.ClipLevelsMatched += OpenClipLevels;

        // One handler dispatches on the property name and refits only what depends on that
        // property; for BoldDevices it invalidates every visual in this window and its owned
        // windows so all of them redraw.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.ShowBrowser))
                ShowBrowser();
            else if (e.PropertyName == nameof(MainViewModel.TransportAtBottom))
                ApplyTransportPosition(vm);
            else if (e.PropertyName == nameof(MainViewModel.ShowMasterZone))
                ShowMaster();
            else if (e.PropertyName == nameof(MainViewModel.BoldDevices))
                foreach (Window w in OwnedWindows.Prepend(this))
                    foreach (Avalonia.Visual d
                        in w.GetVisualDescendants().OfType<Avalonia.Visual>())
                        d.InvalidateVisual();
            else if (e.PropertyName == nameof(MainViewModel.ShowMixer)
                || e.PropertyName == nameof(MainViewModel.MixerPanelHeight)
                || e.PropertyName is nameof(MainViewModel.ExpandedPanelHeight)
                    or nameof(MainViewModel.DetailPanelHeight))
                FitMixerPanel(vm);
            else if (e.PropertyName == nameof(MainViewModel.ExpandedDevice))
            {
                // The panel is given its new content before its visibility is set and the mixer is
                // refitted, so FitMixerPanel measures the new state.
                ExpandedDevicePanel.Show(vm.ExpandedDevice);
                ExpandedDevicePanel.IsVisible = vm.ExpandedDevice is not null;
                FitMixerPanel(vm);
            }
            else if (e.PropertyName is nameof(MainViewModel.ShowSession)
                or nameof(MainViewModel.ShowDj)
                or nameof(MainViewModel.InterfaceScalePercent))
            {
                // Session, DJ and scale changes refit the session area first and the detail panel
                // after it.
                FitSessionArea();
                FitDetailToDevices();
            }
        };
        // The zone widths start as the settings left them; the handler above follows changes.
        ShowBrowser();
        ShowMaster();
        // The detail panel opens when the clip editor is asked for (OpenDetailPanel is idempotent).
        vm.ClipEditorOpenRequested += (_, _) => OpenDetailPanel(vm);
        // Raising the panel straight to the mixer line is shutting it,
        // never sizing it; it reopens at the level it was left at.
        DetailSplitter.DragCompleted += (_, _) =>
        {
            // While the session or DJ view is showing, a finished drag stores nothing.
            if (vm.ShowSession || vm.ShowDj) return;
            RowDefinition row = MainArea.RowDefinitions[2];
            // A row under 160 px counts as shut: its height goes to _detailShut and not to
            // DetailPanelHeight, so the saved level stays for reopening.
            if (row.ActualHeight < 160)
            {
                _detailShut = row.ActualHeight;
                return;
            }
            _detailShut = null;
            // A row within half a pixel of a finite MaxHeight, while the saved height is larger,
            // reflects the cap rather than the user's drag; saving it would shrink the stored
            // height.
            if (double.IsFinite(row.MaxHeight)
                && row.ActualHeight >= row.MaxHeight - 0.5
                && vm.DetailPanelHeight > row.MaxHeight)
                return; // parked at the internal maximum, not a real reading
            // Only a real reading reaches the view model, and it is saved at once.
            vm.DetailPanelHeight = row.ActualHeight;
            vm.SaveSettings();
        };
        Detail.DevicesNaturalHeightChanged += (_, _) => FitDetailToDevices();

        MasterZone.SizeChanged += (_, _) => FitMixerPanel(vm);
        // The expanded panel is refitted only while a device is expanded.
        ExpandedDevicePanel.SizeChanged += (_, _) =>
        {
            if (vm.ExpandedDevice is not null)
                FitExpandedDevice(vm);
        };
        ExpandedDevicePanel.CloseRequested += (_, _) =>
        {
            vm.ExpandedDevice = null;
        };
        // The height follows the drag live; the settings are written only when the drag completes.
        ExpandedDevicePanel.HeightDragged += (_, height) =>
        {
            vm.ExpandedPanelHeight = height;
        };
        ExpandedDevicePanel.HeightDragCompleted += (_, _) => vm.SaveSettings();
        // When the device list changes, the expanded device is cleared unless some device still
        // has the same track id and device id; the match is by ids, not by reference, so a rebuilt
        // box for the same device keeps it open.
        vm.Device.Devices.CollectionChanged += (_, _) =>
        {
            DeviceBoxViewModel? shown = vm.ExpandedDevice;
            if (shown is not null && !System.Linq.Enumerable.Any(vm.Device.Devices,
                    (DeviceBoxViewModel d) => d.TrackId == shown.TrackId
                        && d.DeviceId == shown.DeviceId))
                vm.ExpandedDevice = null;
        };
        // The buttons only flip view-model flags; the property handler above does the resizing.
        BrowserButton.Click += (_, _) =>
            vm.ShowBrowser = !vm.ShowBrowser;
        MasterButton.Click += (_, _) =>
            vm.ShowMasterZone = !vm.ShowMasterZone;
        vm.Device.EditorRequested += (_, box) => OpenPluginEditor(vm, box);
        vm.Timeline.DevicesDeleted += (_, _) => CloseStaleEditors(vm);

        void UpdateHybridLayout()
        {
            // A hidden hybrid view collapses its column to width 0.
            GridLength width = vm.ShowHybrid ? new GridLength(vm.HybridWidth) : new GridLength(0);
            // The ruler is 48 high in hybrid view and 26 otherwise; the header row adds 48 for the
            // tempo lane and 26 for the chord lane, so hybrid with both lanes gives 48 + 48 + 26 =
            // 122.
            Ruler.Height = vm.ShowHybrid ? 48 : 26;
            ArrangementGrid.RowDefinitions[1].Height = new GridLength(Ruler.Height
                + (vm.ShowTempoLane ? 48 : 0) + (vm.ShowChordLane ? 26 : 0));
            // The same width goes to all three grids so their columns stay aligned.
            ArrangementGrid.ColumnDefinitions[1].Width = width;
            ArrangementTracksGrid.ColumnDefinitions[1].Width = width;
            MasterFooter.ColumnDefinitions[1].Width = width;
        }

        void UpdateTrackHeaderWidth()
        {
            GridLength width = new(vm.TrackHeaderWidth);
            ArrangementGrid.ColumnDefinitions[0].Width = width;
            ArrangementTracksGrid.ColumnDefinitions[0].Width = width;
            MasterFooter.ColumnDefinitions[0].Width = width;
        }

        // Splitter drags write back through these setters, and the change handler below then
        // applies the new widths.
        BindSplitterWidth(HybridSplitter, () => vm.HybridWidth, w => vm.HybridWidth = w);
        BindSplitterWidth(TrackHeaderGrip, () => vm.TrackHeaderWidth, w => vm.TrackHeaderWidth = w);

        SessionButton.Click += (_, _) => vm.Execute("view.session");
        DjButton.Click += (_, _) =>
            vm.Execute("view.dj");
        HybridButton.Click += (_, _) =>
            vm.Execute("view.hybrid");
        MatrixButton.Click += (_, _) =>
            vm.Execute("view.matrix");
        ArrangerEditButton.Click += (_, _) =>
            ArrangerWindow.ShowFor(HostWindow, vm);

        // The header follows only the horizontal scroll; its vertical offset is held at 0.
        HybridScroll.ScrollChanged += (_, _) =>
            HybridHeaderScroll.Offset = new Vector(HybridScroll.Offset.X, 0);

        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.ShowHybrid)
                || e.PropertyName == nameof(MainViewModel.ShowTempoLane)
                || e.PropertyName == nameof(MainViewModel.ShowChordLane)
                || e.PropertyName == nameof(MainViewModel.HybridWidth))
                UpdateHybridLayout();
            // This check runs on its own, not as an else-if, so it is evaluated whatever the
            // outcome of the hybrid check.
            if (e.PropertyName == nameof(MainViewModel.TrackHeaderWidth))
                UpdateTrackHeaderWidth();
        };

        // An arrangement clip dragged over the tracks opens the session view;
        // a session clip closes it.
        DragDrop.SetAllowDrop(ArrangementTracksGrid, true);
        // Data of any other format is left unhandled, so the event stays open for other handlers.
        ArrangementTracksGrid.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            if (e.DataTransfer.TryGetValue(DragFormats.ArrangementClip) is not null)
                vm.ShowSession = true;
            else if (e.DataTransfer.TryGetValue(DragFormats.SessionClip) is not null)
                vm.ShowSession = false;
            else
                return;
            // Copy is offered only for the two clip formats, and the event is marked handled.
            e.DragEffects = DragDropEffects.Copy;
            e.Handled = true;
        });

        // The hybrid layout is applied once at the end, from the current view-model values.
        UpdateHybridLayout();
    }

    /// <summary>
    /// Clip actions for a clip, over the commands the registry already has.
    /// </summary>
    private void ClipMenuItems(MainViewModel vm, ContextMenu menu,
        TrackViewModel track, ClipModel clip)
    {
        // Each call builds a fresh object, so keys one item adds never reach another item's
        // command.
        JsonObject Target() => new()
        {
            ["trackId"] = track.Id,
            ["clipId"] = clip.Id,
        };

        // Builds a menu item with the given header and attaches its click handler.
        MenuItem Item(string header, EventHandler<RoutedEventArgs> click)
        {
            MenuItem item = new() { Header = header };
            item.Click += click;
            return item;
        }

        // MIDI clips get one toggle whose label comes from whether a pattern already exists.
        if (clip is MidiClipModel midi)
        {
            menu.Items.Add(Item(midi.Pattern is null ? "Convert to Pattern" : "Convert to Notes", (_, _) =>
            {
                JsonObject o = Target();
                // True asks for conversion to a pattern and false for conversion back to notes,
                // matching the label shown.
                o["pattern"] = midi.Pattern is null;
                vm.Execute("pattern.convert", o);
                vm.ShowClipView();
            }));
            menu.Items.Add(new Separator());
        }

        if (clip is AudioClipModel audio)
        {
            // These checkboxes show the clip's state when the menu is built, and StaysOpenOnClick
            // keeps the menu open after a click.
            MenuItem stretch = new()
            {
                Header = "Time Stretch",
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = audio.Stretch,
                StaysOpenOnClick = true,
            };
            stretch.Click += (_, _) =>
            {
                JsonObject o = Target();
                // The new value is the negation of the clip's flag, read at click time.
                o["enabled"] = !audio.Stretch;
                vm.Execute("clip.setStretch", o);
            };
            menu.Items.Add(stretch);
            // Slicing to a sampler always uses transient mode from this menu.
            menu.Items.Add(Item(Localize("Slice to Sampler"), (_, _) => vm.Execute("clip.sliceToSampler", new JsonObject
            {
                ["trackId"] = track.Id,
                ["clipId"] = clip.Id,
                ["mode"] = "transients",
            })));
            // The two quick items shuffle directly; the last one opens a dialog that is given the
            // timeline's current grid step.
            menu.Items.Add(new MenuItem
            {
                Header = Localize("Shuffle Slices"),
                Items =
                {
                    Item(Localize("By Grid"), (_, _) => SliceShuffle(vm, track, clip, "grid")),
                    Item(Localize("At Transients"), (_, _) => SliceShuffle(vm, track, clip, "transients")),
                    Item(Localize("Shuffle Slices…"), (_, _) => SliceShuffleWindow.ShowFor(
                        HostWindow, vm, track.Id, clip.Id, clip.Name,
                        vm.Timeline.GridStep())),
                },
            });
            menu.Items.Add(Item("Strip Silence", (_, _) => StripSilenceWindow.ShowFor(HostWindow, vm, track.Id, clip.Id, clip.Name)));
            // These two act on the audio selection rather than on the clip passed in, and their
            // handlers await the task.
            menu.Items.Add(Item("Tune to C Reference...", async (_, _) => await vm.TuneAudioSelectionAsync()));
            menu.Items.Add(Item("Normalize to -1 dBFS", async (_, _) => await vm.NormalizeAudioSelectionAsync()));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item("Match Clip Levels (ARG 28)", (_, _) => vm.MatchSelectedClipLevelsAsync()));
            // The per-track variant passes the track id with false as its second argument.
            menu.Items.Add(Item($"Match Clip Levels on \"{track.Name}\"",
                (_, _) => vm.MatchClipLevelsOnTrackAsync(track.Id, false)));
            menu.Items.Add(new Separator());
            MenuItem repitch = new()
            {
                Header = "Pitch Changes Speed",
                [ToolTip.TipProperty] = "Resample instead of shifting: a semitone up is about 6 percent faster",
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = audio.Repitch,
                StaysOpenOnClick = true,
            };
            // The current semitone value is sent with the repitch flag flipped, so the pitch
            // itself stays the same.
            repitch.Click += (_, _) => vm.Execute("clip.setPitch", new JsonObject
            {
                ["trackId"] = track.Id,
                ["clipId"] = clip.Id,
                ["pitch"] = (double)audio.PitchSemitones,
                ["repitch"] = !audio.Repitch,
            });
            // The repitch toggle sits in a Pitch submenu instead of the top level.
            menu.Items.Add(new MenuItem
            {
                Header = "Pitch",
                Items = { repitch },
            });
            MenuItem formant = new()
            {
                Header = "Formant Warp",
                [ToolTip.TipProperty] = "Hold the spectral envelope of a pitch-shifted voice on the source curve",
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = audio.Formant,
                StaysOpenOnClick = true,
            };
            formant.Click += (_, _) =>
            {
                JsonObject o = Target();
                o["enabled"] = !audio.Formant;
                vm.Execute("clip.setFormant", o);
            };
            menu.Items.Add(formant);
            MenuItem reverse = new()
            {
                Header = "Reverse",
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = audio.Reverse,
                StaysOpenOnClick = true,
            };
            reverse.Click += (_, _) => vm.Execute("clip.setReverse", new JsonObject
            {
                ["trackId"] = track.Id,
                ["clipId"] = clip.Id,
                ["reverse"] = !audio.Reverse,
            });
            menu.Items.Add(reverse);
            // After converting, the devices panel is shown.
            menu.Items.Add(Item("Convert to Sampler", (_, _) =>
            {
                vm.Execute("clip.convertToSampler", new JsonObject
                {
                    ["trackId"] = track.Id, ["clipId"] = clip.Id,
                });
                vm.ShowDevices = true;
            }));
            menu.Items.Add(new Separator());
        }

        // The items from here on are added for every clip type.
        menu.Items.Add(Item(Localize("Duplicate"), (_, _) => vm.Execute("clip.duplicate", Target())));
        menu.Items.Add(Item(Localize("Split"), (_, _) => SplitSelectedClip(vm)));
        // Join sends only the track id, not the clip id.
        menu.Items.Add(Item(Localize("Join"), (_, _) => vm.Execute("clip.consolidate",
            new JsonObject { ["trackId"] = track.Id })));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(Localize("Delete"), (_, _) => vm.Execute("clip.delete", Target())));
        menu.Items.Add(Item("Default Color", (_, _) =>
        {
            JsonObject o = Target();
            o["color"] = "";
            vm.Execute("clip.setColor", o);
        }));
        // Resetting the envelope targets this clip by its track and clip ids.
        menu.Items.Add(Item("Reset Envelope", (_, _) => vm.Execute("clip.resetEnvelope", Target())));
    }
}
