/*
 * Handlers behind the main window's menus, the clip context menu and the registered UI operations.
 * Most handlers do one of three things: send a named command with JSON arguments through the view
 * model's Execute, open a tool window owned by the host window, or flip a view-model flag.
 * MenuActions reads its window and vm fields through the null-forgiving operator, so both must be
 * set before any handler runs. Op registers an action as a UI operation and returns the menu node
 * for it, so the menu entry and the operation share one id. When a project workspace exists, Copy
 * and Paste switch to workspace-level commands, and the time and range clipboard commands empty
 * the workspace's shared clip clipboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.App.Views;

public partial class MainWindow : Window
{
    private sealed partial class ClipMenuActions
    {
        internal async void SetFades()
        {
            // The default text is the clip's current fades formatted invariantly with up to two
            // decimals, e.g. FadeIn 0.25 and FadeOut 1.0 give "0.25, 1".
            string? input = await TextPrompt.ShowAsync(owner.HostWindow, "Set Fades",
                "Fade In, Fade Out (beats, e.g. 0.25, 0.5):", FormattableString.Invariant($"{audioMode.FadeIn:0.##}, {audioMode.FadeOut:0.##}"));
            // A cancelled prompt returns null and leaves the fades untouched.
            if (input is null)
            {
                return;
            }

            // Commas and spaces both separate values and empty pieces are dropped, so "0.25, 0.5",
            // "0.25,0.5" and "0.25 0.5" all give two parts; parts after the second are ignored.
            string[] parts = input.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries);
            // Invariant culture means the decimal point is always '.'; an empty or unparsable
            // first value aborts without sending anything.
            if (parts.Length == 0 || !double.TryParse(parts[0],
                    System.Globalization.CultureInfo.InvariantCulture, out double fadeIn))
            {
                return;
            }

            // The fade out is optional: with input "0.25" or "0.25, x", fadeOut stays null and
            // only the fade in is sent.
            double? fadeOut = parts.Length > 1
                && double.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out double parsedFadeOut)
                    ? parsedFadeOut
                    : null;
            // A multi-selection gets the same fades; a clip outside it is
            // set alone.
            List<(ulong Track, ulong Clip)> targets = vm.Session.SelectedClips.Contains((track.Id, clip.Id))
                ? [.. vm.Session.SelectedClips]
                : [(track.Id, clip.Id)];
            // Each target becomes a two-element array, e.g. two clips on track 3 give "clips":
            // [[3,7],[3,9]].
            JsonObject args = new()
            {
                ["clips"] = new JsonArray(
                    [.. targets.Select(target => (JsonNode)new JsonArray(target.Track, target.Clip))]),
                ["fadeIn"] = fadeIn,
            };
            // The fadeOut key is added only when a second number parsed, so a single value never
            // sends a fade out.
            if (fadeOut is not null)
            {
                args["fadeOut"] = fadeOut.Value;
            }

            vm.Execute("clips.setFades", args);
        }

        internal async void RenameClip()
        {
            // The prompt starts with the current name; only a cancel (null) skips the command, so
            // an empty string is still sent as the new name.
            string? name = await TextPrompt.ShowAsync(owner.HostWindow,
                "Rename Clip", "Name:", clip.Name);
            if (name is not null)
            {
                // ClipArgs gives the base arguments for this clip, and the new name is added to
                // that object.
                JsonObject args = ClipArgs();
                args["name"] = name;
                vm.Execute("clip.rename", args);
            }
        }
    }

    /// <summary>
    /// Carries one colour choice for a clip menu item; both fields must be set before OnClick runs.
    /// </summary>
    private sealed class ClipColorItem
    {
        public string? color;
        public ClipMenuActions? menu;

        internal void OnClick(object? sender, RoutedEventArgs e)
        {
            JsonObject args = menu!.ClipArgs();
            // A null colour is written as a JSON null under "color".
            args["color"] = color;
            menu.vm.Execute("clip.setColor", args);
        }
    }

    /// <summary>
    /// Carries one scene choice for a clip menu item; the scene and the menu must be set before
    /// OnClick runs.
    /// </summary>
    private sealed class SceneItem
    {
        public SceneModel? scene;
        public ClipMenuActions? menu;

        /// <summary>
        /// Sends the menu's track and clip ids together with the chosen scene's id.
        /// </summary>
        internal void OnClick(object? sender, RoutedEventArgs e) => menu!.vm.Execute("session.fromArrangement",
            new JsonObject
            {
                ["trackId"] = menu.track.Id,
                ["clipId"] = menu.clip.Id,
                ["sceneId"] = scene!.Id,
            });
    }

    private sealed partial class MenuActions
    {
        /// <summary>
        /// Both fields must be assigned before any handler runs; every member dereferences them
        /// with the null-forgiving operator.
        /// </summary>
        public MainWindow? window;
        public MainViewModel? vm;

        /// <summary>
        /// Returns {"captured": false} when no editor window is open for the track and device pair;
        /// the &amp;&amp; short-circuits, so RefreshPreview runs only on a found editor and its
        /// result becomes the value.
        /// </summary>
        internal JsonNode? CapturePreview(CommandArgs args) => new JsonObject
        {
            ["captured"] = window!._editors.TryGetValue(
                    (args.Id("trackId"), args.Id("deviceId")), out PluginEditorWindow? editor) && editor.RefreshPreview(),
        };

        /// <summary>
        /// Looks up the editor by the same (trackId, deviceId) key as CapturePreview; with no open
        /// editor it does nothing, and it returns null in both cases.
        /// </summary>
        internal JsonNode? CloseEditor(CommandArgs args)
        {
            if (window!._editors.TryGetValue((args.Id("trackId"), args.Id("deviceId")),
                out PluginEditorWindow? editor))
            {
                editor.Close();
            }

            return null;
        }

        /// <summary>
        /// The operation is registered under the header with trailing ellipsis characters removed,
        /// e.g. "Export Audio…" is listed as "Export Audio", while the menu node keeps the
        /// ellipsis.
        /// </summary>
        internal MenuNode Op(string id, string category, string header, string gesture, Action action)
        {
            vm!.RegisterUiOperation(id, category, header.TrimEnd('…'), gesture, action);
            return new(header, id, action);
        }

        /// <summary>
        /// Registers an operation without building a menu node, for actions reached only through
        /// gestures or the operation list.
        /// </summary>
        internal void Register(string id, string category, string name, string gesture, Action action) =>
            vm!.RegisterUiOperation(id, category, name, gesture, action);

        internal void DeleteSelected()
        {
            // Same path as Delete below.
            window!.DeleteSelection(vm!);
        }

        internal void EditFollowActions()
        {
            (ulong Track, ulong Clip)? slot = vm!.SelectedSessionSlot;
            // The selected slot must still resolve to a Session clip; an empty slot or no
            // selection falls through to the hint text.
            if (slot is not null
                && vm.Session.SessionClip(slot.Value.Track, slot.Value.Clip) is not null)
            {
                FollowActionWindow.ShowFor(window!.HostWindow, vm,
                    slot.Value.Track, slot.Value.Clip);
            }
            else
            {
                vm!.InfoText = "Select a Session clip to edit its Follow Actions.";
            }
        }

        internal void NewProject()
        {
            window!.NewProjectAsync();
        }

        internal void OpenProject()
        {
            window!.OpenProjectAsync();
        }

        internal void CloseProject()
        {
            // Does nothing when there is no workspace; otherwise closes its active project.
            window!.Workspace?.CloseAsync(window.Workspace.Active);
        }

        internal void ShowStart()
        {
            StartWindow.ShowFor(window!.HostWindow, vm!);
        }

        internal void ImportAbleton()
        {
            window!.ImportAbletonAsync();
        }

        internal void ImportDawProject()
        {
            window!.ImportDawProjectAsync();
        }

        internal void ImportLogic()
        {
            window!.ImportLogicProjectAsync(null, false);
        }

        internal void ImportBitwig()
        {
            window!.ImportBitwigAsync();
        }

        internal void ImportCubase()
        {
            window!.ImportCubaseAsync();
        }

        internal void ExportDawProject()
        {
            window!.ExportDawProjectAsync();
        }

        internal void Save()
        {
            // The flag chooses the save mode: false here for Save, true in SaveAs.
            window!.SaveAsync(false);
        }

        internal void SaveAs()
        {
            window!.SaveAsync(true);
        }

        internal void CollectAndSave()
        {
            window!.CollectAndSaveAsync();
        }

        internal void SaveTemplate()
        {
            window!.SaveProjectTemplateAsync(vm!);
        }

        internal void SaveDefaultTemplate()
        {
            // Saves the current project as the template named "Default" and marks it as the
            // default; a non-null result is treated as success.
            if (vm!.Execute("template.saveProject", new JsonObject
            {
                ["name"] = "Default",
                ["makeDefault"] = true,
            }) is not null)
            {
                vm.InfoText = "New projects start from this one";
                // Rebuilds the project menu after the template is saved.
                window!.RebuildProjectMenu();
            }
        }

        internal void ShowProjectSamples()
        {
            ProjectSamplesWindow.ShowFor(window!.HostWindow, vm!);
        }

        internal void ExportAudio()
        {
            AudioExportWindow.ShowFor(window!.HostWindow, vm!);
        }

        internal void ShowPreferences()
        {
            window!.ShowPreferencesAsync();
        }

        internal void ShowLicense()
        {
            LicenseWindow.ShowFor(window!.HostWindow, vm!);
        }

        internal void ShowKeyCommands()
        {
            KeyCommandsWindow.ShowFor(window!.HostWindow, vm!);
        }

        internal void Undo()
        {
            vm!.Execute("edit.undo");
        }

        internal void Redo()
        {
            vm!.Execute("edit.redo");
        }

        internal void Cut()
        {
            vm!.Execute("edit.cut");
            // With a workspace, Copy and Paste use the workspace clip commands, but Cut runs the
            // project-level edit.cut and then empties the shared clip clipboard.
            window!.Workspace?.ClearSharedClipClipboard();
        }

        internal void Copy()
        {
            // Without a workspace the project-level edit.copy is used; with one, clips are copied
            // to the workspace clipboard.
            vm!.Execute(window!.Workspace is null ? "edit.copy" : "workspace.copyClips");
        }

        internal void Paste()
        {
            vm!.Execute(window!.Workspace is null ? "edit.paste" : "workspace.pasteClips");
        }

        internal void CutTime()
        {
            vm!.Execute("edit.cutTime");
            // Cutting time also empties the shared clip clipboard, as Cut does.
            window!.Workspace?.ClearSharedClipClipboard();
        }

        internal void CopyRange()
        {
            vm!.Execute("edit.copyRange");
            // A range copy also empties the shared clip clipboard.
            window!.Workspace?.ClearSharedClipClipboard();
        }

        internal void PasteTime()
        {
            vm!.Execute("edit.pasteTime");
        }

        internal void DuplicateTime()
        {
            vm!.Execute("edit.duplicateTime");
        }

        internal void DeleteTime()
        {
            vm!.Execute("edit.deleteTime");
        }

        internal void InsertSilence()
        {
            vm!.Execute("edit.insertSilence");
        }

        internal void Duplicate()
        {
            window!.DuplicateSelection(vm!);
        }

        internal void Split()
        {
            window!.SplitSelectedClip(vm!);
        }

        internal void Reverse()
        {
            ToggleSelectedClipReverse(vm!);
        }

        internal void Consolidate()
        {
            TrackViewModel? track = vm!.SelectedTrack;
            // Needs a selected track; its id is the only argument sent.
            if (track is not null)
            {
                vm.Execute("clip.consolidate", new JsonObject { ["trackId"] = track.Id });
            }
        }

        internal void StripSilence()
        {
            window!.StripSelectedSilence(vm!);
        }

        internal void MatchLevels()
        {
            vm!.MatchClipLevelsForSelectionAsync();
        }

        internal void SelectAll()
        {
            // The checks run in priority order: inline keyboard editing in the focused lanes
            // first, then the piano roll, then the selected MIDI track's clips.
            ArrangementLanes? lanes = window!.HostWindow.FocusManager
                ?.GetFocusedElement() as ArrangementLanes;
            if (lanes is not null && lanes.InlineKeyboardActive)
            {
                window!.Lanes.SelectInlineAll();
            }
            else if (window!.PianoRollFocused)
            {
                vm!.Editor.SelectAll();
            }
            else if (vm!.SelectedTrack is TrackViewModel track && track.IsMidi)
            {
                vm.Session.SelectClips(vm.Session.Project.FindTrack(track.Id).Clips.OfType<MidiClipModel>()
                    .Select(midiClip => (track.Id, midiClip.Id)));
                window._clipFocused = true;
                vm.ShowClipView();
            }
        }

        internal void Quantize()
        {
            vm!.Editor.Quantize();
        }

        internal void Delete()
        {
            window!.DeleteSelection(vm!);
        }

        internal void DeleteUnusedTracks()
        {
            int deleted = vm!.Session.DeleteUnusedTracks();
            // The count drives the message, e.g. 2 gives "Deleted 2 unused track(s)." and 0 gives
            // "No unused tracks found."
            vm.InfoText = deleted > 0 ? $"Deleted {deleted} unused track(s)." : "No unused tracks found.";
        }

        internal void AutoName()
        {
            AutoNameWindow.ShowFor(window!.HostWindow, vm!);
        }

        internal void CreateAudioTrack()
        {
            // The three Create handlers differ only in the "type" string sent with track.create.
            vm!.Execute("track.create", new JsonObject { ["type"] = "audio" });
        }

        internal void CreateMidiTrack()
        {
            vm!.Execute("track.create", new JsonObject { ["type"] = "midi" });
        }

        internal void CreateReturnTrack()
        {
            vm!.Execute("track.create", new JsonObject { ["type"] = "return" });
        }

        internal void DeleteUnusedTracksFromTrackMenu()
        {
            // Same steps and messages as DeleteUnusedTracks, reached from the track menu.
            int deleted = vm!.Session.DeleteUnusedTracks();
            vm.InfoText = deleted > 0 ? $"Deleted {deleted} unused track(s)." : "No unused tracks found.";
        }

        internal void AutoNameFromTrackMenu()
        {
            AutoNameWindow.ShowFor(window!.HostWindow, vm!);
        }

        internal void InsertMidiClip()
        {
            window!.InsertMidiClip(vm!);
        }

        internal void InsertMidiClipAlternate()
        {
            // Same as InsertMidiClip with the extra flag set to true.
            window!.InsertMidiClip(vm!, true);
        }

        internal void ShowAutoArrange()
        {
            AutoArrangeWindow.ShowFor(window!.HostWindow, vm!);
        }

        internal void ShowArrangementAdvice()
        {
            ArrangementAdviceWindow.ShowFor(window!.HostWindow, vm!);
        }

        internal void ShowNotes()
        {
            NotesWindow.ShowFor(window!.HostWindow, vm!);
        }

        internal void ShowFinishLine()
        {
            FinishLineWindow.ShowFor(window!.HostWindow, vm!);
        }

        internal void AddNoteHere()
        {
            // The note is placed at the transport's current beat.
            NotesWindow.AddHereAsync(window!.HostWindow, vm!,
                beat: vm.Session.GetTransportState().Beat,
                trackId: vm.Session.SelectedTrackId is { } selectedId and not 0 ? selectedId : null, deviceId: null);
        }

        internal void ConvertToSampler()
        {
            vm!.Execute("clip.convertToSampler");
            // The device view is turned on after the conversion.
            vm!.ShowDevices = true;
        }

        internal void Group()
        {
            // Device grouping wins when the device view is shown and at least one device is
            // selected; otherwise the selected tracks are grouped.
            if (vm!.ShowDevices && vm.Device.Devices.Any(device => device.IsSelected))
            {
                vm.Device.GroupSelected();
                return;
            }

            vm.GroupSelectedTracks();
        }

        internal void Ungroup()
        {
            // In the device view the first selected rack controller is ungrouped; if none is
            // selected, control falls through to ungrouping the selected track.
            if (vm!.ShowDevices)
            {
                DeviceBoxViewModel? rack = vm.Device.Devices
                       .FirstOrDefault(device => device.IsSelected && device.IsRackController);
                if (rack is not null)
                {
                    rack.RackCommand("rack.ungroup");
                    return;
                }
            }

            vm!.UngroupSelectedTrack();
        }

        internal void ZoomIn()
        {
            // Zoom in multiplies by 1.5 and zoom out by 1/1.5 (about 0.667), so one step in and
            // one out use reciprocal factors.
            window!.ZoomHorizontal(vm!, 1.5);
        }

        internal void ZoomOut()
        {
            window!.ZoomHorizontal(vm!, 1 / 1.5);
        }

        internal void ZoomToFit()
        {
            window!.ZoomFull(vm!);
        }

        internal void TallerTracks()
        {
            // Track height steps use 1.25 up and 1/1.25 (0.8) down.
            vm!.ZoomTracks(1.25);
        }

        internal void ShorterTracks()
        {
            vm!.ZoomTracks(1 / 1.25);
        }

        internal void ToggleExclusiveTrackZoom()
        {
            // Passes the visible height of the track scroll viewport.
            vm!.ToggleTrackZoomExclusive(window!.TracksScroll.Viewport.Height);
        }

        internal void EqualizeTrackHeights()
        {
            vm!.EqualizeTrackHeights();
        }

        internal void StepTrackHeightUp()
        {
            vm!.StepSelectedTrackHeight(1);
        }

        internal void StepTrackHeightDown()
        {
            vm!.StepSelectedTrackHeight(-1);
        }

        internal void ShowMasterCapture()
        {
            window!.ShowMasterCapture(vm!);
        }

        internal void ToggleTrackCpu()
        {
            // The handler sends the negation of the current flag rather than a toggle command,
            // e.g. ShowTrackCpu true sends enabled false.
            vm!.Execute("view.setTrackCpu",
                new JsonObject { ["enabled"] = !vm.ShowTrackCpu });
        }

        internal void TogglePluginPictures()
        {
            // The new value is computed before the command, so the browser is opened only when
            // pictures are being turned on; turning them off leaves the browser as it is.
            bool enabled = !vm!.Browser.PluginPictures;
            vm.Execute("view.setPluginPictures", new JsonObject { ["enabled"] = enabled });
            if (enabled)
            {
                // When pictures are turned on, the browser is also shown and switched to the
                // Plugins category.
                vm.ShowBrowser = true;
                vm.Browser.Category = BrowserCategory.Plugins;
            }
        }

        internal void ToggleTransportAtBottom()
        {
            vm!.Execute("preferences.setTransportAtBottom",
                new JsonObject { ["enabled"] = !vm.TransportAtBottom });
        }

        internal void ToggleProjectTabs()
        {
            // "auto" becomes "always"; any other mode, "always" included, becomes "auto".
            vm!.Execute("preferences.setProjectTabs",
                new JsonObject { ["mode"] = vm.ProjectTabsMode == "auto" ? "always" : "auto" });
        }

        internal void ToggleChannelEditor()
        {
            // A selected id of 0 targets the master strip; otherwise the selected track is used,
            // and with neither available nothing opens.
            if ((vm!.Session.SelectedTrackId == 0
                ? vm.Master
                : vm.SelectedTrack) is { } track)
            {
                ChannelEditorWindow.ToggleFor(window!.HostWindow, vm, track);
            }
        }

        internal void ToggleInstrumentEditor()
        {
            // A selected instrument is preferred; failing that, the first instrument in the chain
            // is used.
            DeviceBoxViewModel? instrument = vm!.Device.Devices
                                   .FirstOrDefault(device => device.IsInstrument && device.IsSelected)
                               ?? vm.Device.Devices.FirstOrDefault(device => device.IsInstrument);
            if (instrument is not null)
            {
                if (instrument.HasEditor)
                {
                    // Plugin editors are tracked per (track, device) pair, so an open one is
                    // closed and a closed one is opened with the device view shown.
                    if (window!._editors.TryGetValue((instrument.TrackId, instrument.DeviceId), out PluginEditorWindow? editor))
                    {
                        editor.Close();
                    }
                    else
                    {
                        vm.ShowDevices = true;
                        instrument.OpenEditor();
                    }
                }
                else
                {
                    // Without a plugin editor the parameter panel is toggled instead; it counts as
                    // open only if the device view is also shown, so with the device view hidden
                    // and ShowParameters true, the result is ShowParameters true and the "opened"
                    // message.
                    bool wasOpen = vm.ShowDevices && instrument.ShowParameters;
                    vm.ShowDevices = true;
                    instrument.ShowParameters = !wasOpen;
                    vm.InfoText = instrument.Name + ": instrument parameters " +
                                  (wasOpen ? "closed" : "opened");
                }
            }
            else
            {
                vm.InfoText = "The selected channel has no instrument.";
            }
        }

        internal void ToggleSession()
        {
            // While the Arrangement is detached to the second window, the Session toggle is
            // refused with a message.
            if (window!.ArrangementDetached)
            {
                vm!.InfoText = "The Arrangement is in the second window.";
                return;
            }

            vm!.ShowSession = !vm.ShowSession;
        }

        internal void ToggleSecondWindow()
        {
            window!.ToggleSecondWindow();
        }

        internal void OpenSessionWindow()
        {
            // The string passed to OpenSecondWindow names the view to show in the second window.
            window!.OpenSecondWindow("session");
        }

        internal void OpenArrangementWindow()
        {
            window!.OpenSecondWindow("arrangement");
        }

        internal void OpenArrangementMixerWindow()
        {
            window!.OpenSecondWindow("arrangementMixer");
        }

        internal void OpenMixerWindow()
        {
            window!.OpenSecondWindow("mixer");
        }

        internal void OpenDetailWindow()
        {
            window!.OpenSecondWindow("detail");
        }

        internal void NextProject()
        {
            // Steps the workspace's active project by +1 or -1; with no workspace nothing happens.
            window!.Workspace?.ActivateAdjacent(1);
        }

        internal void PreviousProject()
        {
            window!.Workspace?.ActivateAdjacent(-1);
        }

        internal void ToggleHybrid()
        {
            vm!.ShowHybrid = !vm.ShowHybrid;
        }

        internal void ToggleMatrix()
        {
            vm!.ShowMatrix = !vm.ShowMatrix;
        }

        internal void ToggleBrowser()
        {
            vm!.ShowBrowser = !vm.ShowBrowser;
        }

        internal void SearchBrowser()
        {
            // The browser is shown before its search box is focused.
            vm!.ShowBrowser = true;
            window!.Browser.FocusSearch();
        }

        internal void ToggleDevices()
        {
            vm!.ShowDevices = !vm.ShowDevices;
        }

        internal void ToggleMixer()
        {
            vm!.ShowMixer = !vm.ShowMixer;
        }

        internal void ShowGroovePool()
        {
            GroovePoolWindow.ShowFor(window!.HostWindow, vm!);
        }

        internal void ShowMixSpace()
        {
            MixSpaceWindow.ShowFor(window!.HostWindow, vm!);
        }

        internal void ToggleHandControl()
        {
            // ShowFor returns the Mix Space window, and its hand control is set to the opposite of
            // its current state.
            MixSpaceWindow mixSpace = MixSpaceWindow.ShowFor(window!.HostWindow, vm!);
            mixSpace.SetHandControl(!mixSpace.HandControl);
        }

        internal void ShowMasteringAssistant()
        {
            MasteringAssistantWindow.ShowFor(window!.HostWindow, vm!);
        }

        internal void ShowMasteringAssistantAlternate()
        {
            // Same window, with the extra flag set to true.
            MasteringAssistantWindow.ShowFor(window!.HostWindow, vm!, true);
        }

        internal void ShowAutoMix()
        {
            AutoMixWindow.ShowFor(window!.HostWindow, vm!);
        }

        internal void ExplainMasterChain()
        {
            ExplainChainWindow.ShowFor(window!.HostWindow, vm!,
                trackId: vm.Session.SelectedTrackId.GetValueOrDefault(), explain: true);
        }

        internal void ToggleMixerWindow()
        {
            MixerWindow.ToggleFor(window!.HostWindow, vm!);
        }

        internal void ToggleMasterZone()
        {
            vm!.ShowMasterZone = !vm.ShowMasterZone;
        }

        internal void ToggleAutomationMode()
        {
            vm!.AutomationMode = !vm.AutomationMode;
        }

        internal void ShowLastTouchedAutomation()
        {
            vm!.ShowLastTouchedAutomation();
        }

        internal void OpenAutomationQuickMenu()
        {
            window!.OpenAutomationQuickMenu(vm!);
        }

        internal void ToggleAllAutomation()
        {
            vm!.Execute("view.setAllAutomation",
                new JsonObject { ["enabled"] = !vm.AllAutomationVisible });
        }

        internal void ShowTrackVisibility()
        {
            TrackVisibilityWindow.ShowFor(window!.HostWindow, vm!);
        }

        internal void ToggleDisabledTracks()
        {
            vm!.ShowDisabledTracks = !vm.ShowDisabledTracks;
        }

        internal void ShowAllTracks()
        {
            vm!.Execute("track.showAll");
        }

        internal void ToggleComputerKeyboard()
        {
            window!.ToggleComputerKeyboard(vm!);
        }

        internal void DarkTheme()
        {
            SetTheme(vm!, "dark");
        }

        internal void NeutralTheme()
        {
            SetTheme(vm!, "neutral");
        }

        internal void LightTheme()
        {
            SetTheme(vm!, "light");
        }

        internal void CubaseTheme()
        {
            SetTheme(vm!, "cubase");
        }

        internal void LogicTheme()
        {
            SetTheme(vm!, "logic");
        }

        internal void TogglePlay()
        {
            vm!.Execute("transport.togglePlay");
        }

        internal void Continue()
        {
            vm!.Execute("transport.continue");
        }

        internal void ShowTempoMap()
        {
            TempoMapWindow.ShowFor(window!.HostWindow, vm!);
        }

        internal void ClearCapturedMidi()
        {
            vm!.Execute("capture.clearMidi");
            // The view model ticks right after the clear command.
            vm.Tick();
        }

        internal void ToggleRecord()
        {
            vm!.Execute("transport.toggleRecord");
        }

        internal void ToggleMetronome()
        {
            vm!.Execute("metronome.toggle");
        }

        internal void ToggleLoop()
        {
            vm!.Execute("song.toggleLoop");
        }

        internal void ToggleLoopSkip()
        {
            // Sends the opposite of the project's current loop skip setting.
            vm!.Execute("song.setLoopSkip",
                new JsonObject { ["skip"] = !vm.Session.Project.Loop.Skip });
        }

        internal void AuditionAll()
        {
            // The string names which transitions the audition covers.
            vm!.AuditionTransitions("all");
        }

        internal void AuditionUnreviewed()
        {
            vm!.AuditionTransitions("unreviewed");
        }

        internal void AuditionWeak()
        {
            vm!.AuditionTransitions("weak");
        }

        internal void AuditionDrops()
        {
            vm!.AuditionTransitions("drops");
        }

        internal void AuditionNext()
        {
            vm!.Execute("transport.auditionNext");
            // Each step through the audition list is followed by a refresh of the view model's
            // audition state, as is AuditionStop.
            vm.RefreshTransitionAudition();
        }

        internal void AuditionPrevious()
        {
            vm!.Execute("transport.auditionPrevious");
            vm.RefreshTransitionAudition();
        }

        internal void AuditionReplay()
        {
            vm!.Execute("transport.auditionReplay");
        }

        internal void MarkGood()
        {
            // Marks the transition being auditioned with a review value.
            vm!.MarkAuditionedTransition(TransitionReview.Ok);
        }

        internal void MarkWeak()
        {
            vm!.MarkAuditionedTransition(TransitionReview.Weak);
        }

        internal void AuditionStop()
        {
            vm!.Execute("transport.auditionStop");
            vm.RefreshTransitionAudition();
        }

        /// <summary>
        /// The label follows the count, e.g. 1 gives "1 Bar Before and After" and 4 gives "4 Bars
        /// Before and After".
        /// </summary>
        internal MenuNode AuditionBarsItem(int bars) => Item(
            bars == 1 ? "1 Bar Before and After" : $"{bars} Bars Before and After",
            () =>
            {
                // The confirmation appears only when Execute returns null and the transport
                // settings now hold the requested bar count.
                if (vm!.Execute("transport.setAuditionBars",
                        new JsonObject { ["bars"] = bars }) is null
                    && vm.Session.TransportSettings.AuditionBars == bars)
                {
                    vm.InfoText =
                        $"Audition Transitions plays {bars} {(bars == 1 ? "bar" : "bars")} " +
                        "before and after every section boundary.";
                }
            });

        internal void ToggleAutomationFollowsTouched()
        {
            vm!.Execute("preferences.setAutomationFollowsTouched",
                new JsonObject { ["enabled"] = !vm.AutomationFollowsTouched });
            // The message is read after the command, so it describes the setting as it stands once
            // the command has run.
            vm.InfoText = vm.AutomationFollowsTouched
                ? "Automation Mode follows the parameter you touch."
                : "Automation Mode stays on the chosen envelope.";
        }
    }
}
