/*
 * Builds the main window's menu tree and registers each command it triggers, so menus and key
 * bindings reach the same actions by id. BuildMenu registers two device commands and several
 * menu-less operations, then assembles the top-level groups from MenuNode values made by
 * Operation, Item and Group. Operation registers an id with the view model and returns a node
 * carrying that id; Item and Group make id-less nodes. The finished tree is converted once, into
 * the platform's native menu on macOS or into the in-window menu elsewhere. RenderQueueAsync and
 * the Recent and Template submenus supply entries whose contents are read from project and
 * settings state while the menu is built.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Persistence;

namespace AlsaFen.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds every menu from the current view-model state and replaces whatever menu was shown
    /// before. Submenus such as Open Recent, New from Template and Run Action Macro are filled
    /// eagerly here, so they only change when this method runs again.
    /// </summary>
    private void BuildMenu(MainViewModel vm)
    {
        // The menu's handlers (MenuActions) act on this window and view model.
        var actions = new MenuActions { window = this, vm = vm };
        // Registering only when Find returns null lets BuildMenu run again without adding a second
        // command under the same id. Both device commands take a track id and a device id (0
        // selects the instrument), are kept out of scripts and are shown under the Devices
        // category.
        if (vm.Commands.Find("device.captureThumbnail") is null)
            vm.Commands.Register(new CommandInfo(
                "device.captureThumbnail", "Refresh Plug-in Thumbnail",
                "Capture the currently open native editor into the compact Devices preview.",
                new[] { new CommandParameter("trackId", CommandParamType.Integer, "Track id.", true), new CommandParameter("deviceId", CommandParamType.Integer, "Device id;0 for instrument.", true) },
                "null", false) { AllowInScripts = false, Category = "Devices" },
                actions.CapturePreview);
        if (vm.Commands.Find("view.closePluginEditor") is null)
            vm.Commands.Register(new CommandInfo(
                "view.closePluginEditor", "Close Plug-in Editor",
                "Close the native editor for the specified device.",
                new[] { new CommandParameter("trackId", CommandParamType.Integer, "Track id.", true), new CommandParameter("deviceId", CommandParamType.Integer, "Device id;0 for instrument.", true) },
                "null", false) { AllowInScripts = false, Category = "Devices" },
                actions.CloseEditor);
        // The key-command table is handed to each node conversion below, together with the node.
        var b = vm.KeyCommands;
        // Forwards to RegisterUiOperation. Operation passes its gesture string into the fourth
        // argument, and the Grid registrations further down do the same.
        void Register(string id, string category, string label, string? folder, Action action)
        { vm.RegisterUiOperation(id, category, label, folder, action); }
        // Registers the id and returns a leaf node that keeps both the id and the action. Item
        // leaves carry no id.
        MenuNode Operation(string id, string category, string label, string? gesture, Action action)
        { Register(id, category, label, gesture, action); return new(label, id, action, null); }
        // These two operations get no menu node. They are only reachable through their ids, for
        // example from key commands or the command catalog.
        Register("edit.deleteSelection", "Edit", "Delete Selection", null, actions.DeleteSelected);
        Register("view.followActions", "Session", "Edit Follow Actions", null, actions.EditFollowActions);

        // One operation is made per tool name, with the first letter capitalised into the id. For
        // example "scissors" gives the id "arrangement.toolScissors" and the label "scissors
        // tool", and it runs arrangement.setTool with {"tool":"scissors"}. Each lambda captures
        // its own loop value, so each tool sends its own name.
        foreach (var id in new[] { "select", "draw", "scissors", "erase", "wand" })
            vm.RegisterUiOperation("arrangement.tool" + char.ToUpperInvariant(id[0]) + id.Substring(1), "Arrangement", id + " tool", null, () => vm.Execute("arrangement.setTool", new JsonObject { ["tool"] = id }));

        // Null entries among a group's children sit between runs of items as separators. The
        // Recent, Backup and Template groups are computed at this point, while the File menu is
        // being built.
        var fileMenu = Group("File",
            Operation("file.new", "File", "New", "Mod+N", actions.NewProject), Operation("file.open", "File", "Open…", "Mod+O", () => OpenProjectAsync()),
            Operation("file.closeProject", "File", "Close Project Tab", "Mod+W", actions.CloseProject), RecentGroup(vm), BackupGroup(vm), TemplateGroup(vm), Operation("file.startScreen", "File", "Start Screen…", null, actions.ShowStart), Operation("file.importAbleton", "File", "Import Ableton Live Set…", null, actions.ImportAbleton), Operation("file.importDawProject", "File", "Import DAWproject…", null, actions.ImportDawProject), Operation("file.importLogic", "File", "Import Logic Project…", null, actions.ImportLogic), Operation("file.importBitwig", "File", "Import Bitwig Project…", null, actions.ImportBitwig), Operation("file.importCubase", "File", "Import Cubase Project…", null, actions.ImportCubase), Operation("file.exportDawProject", "File", "Export DAWproject…", null, () => ExportDawProjectAsync()), null,
            Operation("file.save", "File", "Save", "Mod+S", () => SaveAsync(false)), Operation("file.saveAs", "File", "Save As…", "Mod+Shift+S", () => SaveAsync(true)),
            Operation("file.collectAndSave", "File", "Collect All and Save", null, actions.CollectAndSave),
            Operation("file.saveProjectTemplate", "File", "Save as Project Template…", null, actions.SaveTemplate), Operation("file.saveDefaultTemplate", "File", "Save as Default Template", null, actions.SaveDefaultTemplate),
            Operation("file.projectSamples", "File", "View Project Samples…", null, () => new ProjectSamplesWindow(vm).Show()), Operation("file.exportAudio", "File", "Export Audio…", "Mod+Shift+R", actions.ExportAudio), Operation("file.renderQueue", "File", "Render Queue…", null, () => RenderQueueAsync(vm)), null, Operation("file.preferences", "File", "Preferences…", "Mod+OemComma", actions.ShowPreferences), Operation("file.license", "File", "License…", null, actions.ShowLicense), Operation("file.keyCommands", "File", "Key Commands…", null, actions.ShowKeyCommands));

        // Cut, Copy and Paste are built with TextOr, which combines a text-control call with the
        // matching project action. The Time entries form a nested group inside Edit.
        var editMenu = Group("Edit",
            Operation("edit.undo", "Edit", "Undo", "Mod+Z", actions.Undo), Operation("edit.redo", "Edit", "Redo", "Mod+Shift+Z", actions.Redo), Operation("edit.toggleClips", "Edit", "Activate/Deactivate Clips", "D0", vm.ToggleSelectedClips), null,
            Operation("edit.cut", "Edit", "Cut", "Mod+X", TextOr(t => t.Cut(), actions.Cut)), Operation("edit.copy", "Edit", "Copy", "Mod+C", TextOr(t => t.Copy(), actions.Copy)), Operation("edit.paste", "Edit", "Paste", "Mod+V", TextOr(t => t.Paste(), actions.Paste)),
            Group("Time", Operation("edit.cutTime", "Edit", "Cut Time", "Mod+Shift+X", actions.CutTime), Operation("edit.copyRange", "Edit", "Copy Time (Between Locators / Time Selection)", null, actions.CopyRange), Operation("edit.pasteTime", "Edit", "Paste Time", "Mod+Shift+V", actions.PasteTime), Operation("edit.duplicateTime", "Edit", "Duplicate Time", "Mod+Shift+D", actions.DuplicateTime), Operation("edit.deleteTime", "Edit", "Delete Time", "Mod+Shift+Back", actions.DeleteTime), null, Operation("edit.insertSilence", "Edit", "Insert Silence (Loop Length)", null, actions.InsertSilence)), null,
            Operation("edit.duplicate", "Edit", "Duplicate", "Mod+D", actions.Duplicate), Operation("edit.split", "Edit", "Split", "Mod+E", actions.Split), Operation("edit.reverseClip", "Edit", "Reverse Clip", "R", actions.Reverse),
            Operation("clip.consolidate", "Edit", "Consolidate", "Mod+J", actions.Consolidate), Operation("edit.stripSilence", "Edit", "Strip Silence…", "Mod+Shift+U", actions.StripSilence), Operation("edit.matchClipLevels", "Edit", "Match Clip Levels (RMS)", null, actions.MatchLevels),
            Operation("edit.selectAllNotes", "Edit", "Select All Notes / Track Clips", "Mod+A", actions.SelectAll), Operation("edit.quantize", "Edit", "Quantize", "Mod+U", actions.Quantize), null, Operation("edit.delete", "Edit", "Delete", null, actions.Delete), null, Operation("track.deleteUnused", "Edit", "Delete Unused Tracks", null, actions.DeleteUnusedTracks),
            Operation("track.autoNameTracks", "Edit", "Auto-Name Tracks…", null, actions.AutoName));

        // track.deleteUnused and track.autoNameTracks were already registered under Edit with
        // other handlers. Here they are registered again with the track-menu handlers, and
        // RegisterUiOperation decides which handler a later lookup by that id reaches.
        var createMenu = Group("Create",
            Operation("create.audioTrack", "Create", "Insert Audio Track", "Mod+T", actions.CreateAudioTrack), Operation("create.midiTrack", "Create", "Insert MIDI Track", "Mod+Shift+T", actions.CreateMidiTrack), Operation("create.returnTrack", "Create", "Insert Return Track", "Mod+Alt+T", actions.CreateReturnTrack), Operation("track.deleteUnused", "Create", "Delete Unused Tracks", null, actions.DeleteUnusedTracksFromTrackMenu), Operation("track.autoNameTracks", "Create", "Auto-Name Tracks…", null, actions.AutoNameFromTrackMenu),
            Operation("create.midiClip", "Create", "Insert MIDI Clip", "Mod+Shift+M", actions.InsertMidiClip), Operation("create.patternClip", "Create", "Insert Pattern Clip", null, actions.InsertMidiClipAlternate),
            StructureGroup(vm),
            Operation("arrangement.autoArrangeWindow", "Create", "Auto-Arrange from Peak Section…", null, () => new AutoArrangeWindow(vm).Show()),
            Operation("arrangement.adviceWindow", "Create", "Arrangement Advice…", null, actions.ShowArrangementAdvice), Operation("notes.window", "Create", "Notes…", null, actions.ShowNotes), Operation("finish.window", "Create", "Finish Line…", null, actions.ShowFinishLine), Operation("notes.addAtPlayhead", "Create", "Add Note at Playhead…", null, actions.AddNoteHere), TransitionGroup(vm), Operation("clip.convertToSampler", "Create", "Convert Audio Clip to Sampler", null, actions.ConvertToSampler), null, Operation("track.group", "Create", "Group Tracks", "Mod+G", actions.Group), Operation("track.ungroup", "Create", "Ungroup Tracks", "Mod+Shift+G", actions.Ungroup));

        // The Zoom group is not a top-level menu. It is built before View because View places it
        // as a submenu after a separator.
        var zoomMenu = Group("Zoom",
            Operation("zoom.in", "Zoom", "Zoom In", "H", actions.ZoomIn), Operation("zoom.out", "Zoom", "Zoom Out", "G", actions.ZoomOut), Operation("zoom.full", "Zoom", "Zoom Full", "Shift+F", actions.ZoomToFit), null,
            Operation("zoom.tracksIn", "Zoom", "Zoom In Tracks", "Alt+Down", actions.TallerTracks), Operation("zoom.tracksOut", "Zoom", "Zoom Out Tracks", "Alt+Up", actions.ShorterTracks),
            Operation("zoom.trackExclusive", "Zoom", "Enlarge / Shrink Selected Track", "Z", actions.ToggleExclusiveTrackZoom), Operation("zoom.equalizeTracks", "Zoom", "Equalize Track Heights", "Alt+D0", actions.EqualizeTrackHeights),
            Operation("track.heightUp", "Zoom", "Increase Selected Track Height", "Alt+OemPlus", actions.StepTrackHeightUp), Operation("track.heightDown", "Zoom", "Decrease Selected Track Height", "Alt+OemMinus", actions.StepTrackHeightDown));

        // Every View entry registers its id, even the window-opening ones, so each can be bound to
        // a key. Full Screen calls this window's ToggleFullScreen directly rather than a
        // MenuActions handler.
        var viewMenu = Group("View",
            Operation("view.masterCapture", "View", "Megasampler (Master Capture)", null, actions.ShowMasterCapture), Operation("view.trackCpu", "View", "Track CPU Meters", null, actions.ToggleTrackCpu), Operation("view.pluginPictures", "View", "Plug-ins as Pictures", null, actions.TogglePluginPictures), Operation("view.transportAtBottom", "View", "Transport at Bottom", null, actions.ToggleTransportAtBottom), Operation("view.projectTabs", "View", "Always Show Project Tabs", null, actions.ToggleProjectTabs), Operation("view.channelSettings", "View", "Selected Channel Settings", "C", actions.ToggleChannelEditor), Operation("view.instrumentEditor", "View", "Selected Instrument Editor", "V", actions.ToggleInstrumentEditor), Operation("view.session", "View", "Session / Arrangement", "Tab", actions.ToggleSession), Operation("view.secondWindow", "View", "Second Window", "Mod+Shift+W", actions.ToggleSecondWindow), Operation("view.secondWindowSession", "View", "Second Window: Session", null, actions.OpenSessionWindow), Operation("view.secondWindowArrangement", "View", "Second Window: Arrangement", null, actions.OpenArrangementWindow), Operation("view.secondWindowArrangementMixer", "View", "Second Window: Arrangement + Mixer", null, actions.OpenArrangementMixerWindow), Operation("view.secondWindowMixer", "View", "Second Window: Mixer", null, actions.OpenMixerWindow), Operation("view.secondWindowDetail", "View", "Second Window: Clip / Devices", null, actions.OpenDetailWindow), Operation("view.nextProject", "View", "Next Project Tab", "Mod+Alt+Right", actions.NextProject), Operation("view.previousProject", "View", "Previous Project Tab", "Mod+Alt+Left", actions.PreviousProject), Operation("view.fullscreen", "View", "Full Screen", "F11", ToggleFullScreen), Operation("view.hybrid", "View", "Hybrid", "Mod+Shift+H", actions.ToggleHybrid), Operation("view.matrix", "View", "Matrix", null, actions.ToggleMatrix), Operation("view.leftZone", "View", "Left Zone (Browser)", "Mod+Alt+L", actions.ToggleBrowser), Operation("view.searchBrowser", "View", "Search in Browser", "Mod+F", actions.SearchBrowser),
            Operation("view.clipDevices", "View", "Toggle Clip / Devices", "Shift+Tab", actions.ToggleDevices), Operation("view.mixer", "View", "Mixer", "Mod+Alt+M", actions.ToggleMixer), Operation("view.groovePool", "View", "Groove Pool…", null, actions.ShowGroovePool),
            Operation("view.mixSpace", "View", "Mix Space…", null, actions.ShowMixSpace), Operation("mixspace.handControl", "View", "Mix Space Hand Control", null, actions.ToggleHandControl), Operation("view.masteringAssistant", "View", "Mastering Assistant…", null, actions.ShowMasteringAssistant), Operation("view.masteringToReference", "View", "Master to the Reference…", null, actions.ShowMasteringAssistantAlternate), Operation("view.autoMix", "View", "Auto Mix…", null, actions.ShowAutoMix), Operation("view.explainChain", "View", "Explain Chain…", null, actions.ExplainMasterChain), Operation("view.mixerWindow", "View", "Mixer (Separate Window)", "F3", actions.ToggleMixerWindow), Operation("view.rightZone", "View", "Right Zone (Master Channel)", "Mod+Alt+R", actions.ToggleMasterZone),
            Operation("view.automationMode", "View", "Automation Mode", "A", actions.ToggleAutomationMode), Operation("view.lastTouchedAutomation", "View", "Show Last Touched Automation", "Shift+A", actions.ShowLastTouchedAutomation), Operation("view.automationQuickMenu", "View", "Automation Quick Menu", "Alt+A", actions.OpenAutomationQuickMenu), Operation("view.allAutomation", "View", "Show All Automation Lanes", null, actions.ToggleAllAutomation), Operation("view.trackVisibility", "View", "Track Visibility…", null, actions.ShowTrackVisibility), Operation("view.showDisabledTracks", "View", "Show / Hide Disabled Tracks", null, actions.ToggleDisabledTracks), Operation("view.showAllTracks", "View", "Show All Tracks", null, actions.ShowAllTracks),
            Operation("view.computerKeyboard", "View", "Computer MIDI Keyboard", "M", actions.ToggleComputerKeyboard), null, zoomMenu,
            null, Operation("view.darkTheme", "View", "Dark Theme", null, actions.DarkTheme), Operation("view.neutralTheme", "View", "Neutral Theme", null, actions.NeutralTheme), Operation("view.lightTheme", "View", "Light Theme", null, actions.LightTheme), Operation("view.cubaseStyleTheme", "View", "Cubase Style Theme", null, actions.CubaseTheme), Operation("view.logicStyleTheme", "View", "Logic Style Theme", null, actions.LogicTheme));

        // The Audition Transitions submenu is a collection expression. After its fixed entries and
        // a separator, the spread appends one node per value in
        // TransportSettings.AuditionBarChoices, each made by actions.AuditionBarsItem.
        var transportMenu = Group("Transport",
            Operation("transport.playStop", "Transport", "Play / Stop", "Space", actions.TogglePlay), Operation("transport.continue", "Transport", "Continue Playback", "Shift+Space", actions.Continue), Operation("transport.tempoMap", "Transport", "Tempo Map…", null, actions.ShowTempoMap), Operation("transport.toggleTempoMap", "Transport", "Enable / Disable Tempo Map", null, vm.ToggleTempoMap), Operation("transport.captureMidi", "Transport", "Capture MIDI", "Mod+Shift+C", vm.CaptureMidi), Operation("transport.captureMidiPhrase", "Transport", "Capture Last MIDI Phrase / Detect Tempo", null, vm.CaptureMidiPhrase), Operation("transport.clearMidiCapture", "Transport", "Clear Captured MIDI", null, actions.ClearCapturedMidi), Operation("transport.record", "Transport", "Record", "F9", actions.ToggleRecord), null, Operation("transport.metronome", "Transport", "Metronome", "Alt+C", actions.ToggleMetronome),
            Operation("transport.loopSelection", "Transport", "Loop Selection", "Mod+L", vm.LoopSelection), Operation("transport.loopClips", "Transport", "Loop Selected Clips", "Mod+P", vm.LoopSelectedClips), Operation("transport.loop", "Transport", "Loop", "OemQuestion", actions.ToggleLoop), Operation("transport.skipLoop", "Transport", "Skip Loop Region (Inverse Loop)", "Alt+OemQuestion", actions.ToggleLoopSkip), null,
            Group("Audition Transitions", [Operation("transport.auditionTransitions", "Transport", "Audition Transitions", null, actions.AuditionAll), Operation("transport.auditionUnreviewed", "Transport", "Audition Unreviewed Transitions", null, actions.AuditionUnreviewed), Operation("transport.auditionWeak", "Transport", "Audition Weak Transitions", null, actions.AuditionWeak), Operation("transport.auditionDrops", "Transport", "Audition Transitions around Drops", null, actions.AuditionDrops), null, Operation("transport.auditionNext", "Transport", "Next Transition", null, actions.AuditionNext), Operation("transport.auditionPrevious", "Transport", "Previous Transition", null, actions.AuditionPrevious), Operation("transport.auditionReplay", "Transport", "Replay Transition", null, actions.AuditionReplay), Operation("transport.auditionMarkWeak", "Transport", "Mark Transition Weak", null, actions.MarkWeak), Operation("transport.auditionMarkOk", "Transport", "Mark Transition OK", null, actions.MarkGood), Operation("transport.auditionGenerate", "Transport", "Generate Transition Here", null, vm.GenerateAuditionedTransition), Operation("transport.auditionStop", "Transport", "Stop Auditioning Transitions", null, actions.AuditionStop), null, .. AlsaFen.Core.TransportSettings.AuditionBarChoices.Select(actions.AuditionBarsItem)]));

        // Rescan reports "started" only when plugin.scan returns an object whose "started" field
        // is true. A null result, a missing field or false all lead to the second message.
        var optionsMenu = Group("Options",
            Operation("options.automationArm", "Options", "Automation Arm", null, vm.ToggleAutomationArm), Operation("options.automationFollowsTouched", "Options", "Automation Follows Last Touched", null, actions.ToggleAutomationFollowsTouched), Operation("options.reEnableAutomation", "Options", "Re-enable Automation", null, vm.ReEnableAutomation), Operation("options.midiMapMode", "Options", "MIDI Map Mode", "Mod+M", vm.ToggleMidiMapMode), Operation("view.keystep", "Options", "KeyStep 37 mk2…", null, () => KeyStepWindow.ShowFor(HostWindow, vm)), Operation("view.cvRoutes", "Options", "CV Routes…", null, () => CvRoutesWindow.ShowFor(HostWindow, vm)), null, Operation("options.rescanPlugins", "Options", "Rescan Plug-ins", null, () => vm.InfoText = (bool?)vm.Execute("plugin.scan")?["started"] == true ? "Scanning the plug-in folders…" : "No plug-in scan started: there is no plug-in scanner, or a scan is already running."));

        // The Grid operations get no menu node and can only be reached by id. Narrow and Widen
        // call the timeline directly, while Triplet and Snap flip the current boolean.
        Register("grid.narrow", "Grid", "Narrow Grid", "Mod+D1", vm.Timeline.NarrowGrid);
        Register("grid.widen", "Grid", "Widen Grid", "Mod+D2", vm.Timeline.WidenGrid);
        Register("grid.triplet", "Grid", "Triplet Grid", "Mod+D3", () => vm.Timeline.TripletGrid = !vm.Timeline.TripletGrid);
        Register("grid.snap", "Grid", "Snap to Grid", "Mod+D4", () => vm.Timeline.SnapToGrid = !vm.Timeline.SnapToGrid);
        // After toggling zero-crossing snap on the timeline, the new value is copied to the
        // session, so both hold the same setting.
        Register("grid.zeroCrossing", "Grid", "Snap to Zero Crossing", "Alt+X", () => { vm.Timeline.ToggleSnapToZeroCrossing(); vm.Session.SnapToZeroCrossing = vm.Timeline.SnapToZeroCrossing; });
        // Fixed Grid: None only clears SnapToGrid and leaves the current grid size unchanged.
        Register("grid.none", "Grid", "Fixed Grid: None", "Mod+D0", () => vm.Timeline.SnapToGrid = false);
        // These four entries pass a fixed grid index with false as the second argument. The index
        // meaning is defined by SetFixedGrid.
        Register("grid.1bar", "Grid", "Fixed Grid: 1 Bar", "Mod+D9", () => vm.Timeline.SetFixedGrid(3, false));
        Register("grid.1_4", "Grid", "Fixed Grid: 1/4", "Mod+D8", () => vm.Timeline.SetFixedGrid(5, false));
        Register("grid.1_8", "Grid", "Fixed Grid: 1/8", "Mod+D7", () => vm.Timeline.SetFixedGrid(6, false));
        Register("grid.1_16", "Grid", "Fixed Grid: 1/16", "Mod+D6", () => vm.Timeline.SetFixedGrid(7, false));
        // Open Script Editor is a plain Item, so it registers no id. Run Action Macro gets one
        // item per macro present now, each running actionMacros.runAsync with that macro's Id.
        // User script commands are appended after Stop Action Macro, one item each, invoked by
        // name.
        var scriptsMenu = Group("Scripts",
            new[]{ Item("Open Script Editor", () => vm.Execute("view.showScripts")), Operation("view.actionMacros", "Action Macros", "Action Macros…", null, () => ActionMacrosWindow.ShowFor(HostWindow, vm)),
                Group("Run Action Macro", vm.ActionMacros.Select(m => Item(m.Name, () => vm.Execute("actionMacros.runAsync", new JsonObject { ["id"] = m.Id }))).ToArray()), Operation("actionMacros.stop", "Action Macros", "Stop Action Macro", null, () => vm.Execute("actionMacros.stop")) }
                .Concat(vm.Scripts.Host.UserCommands.Select(n => Item(n, () => vm.Scripts.Host.InvokeUserCommand(n)))).ToArray());

        // Joining a shared project needs a fresh tab: the delegate opens a new project in the
        // workspace and returns its session. With no workspace it throws, and the exception text
        // tells the user what to do.
        vm.CreateJoinTarget = () => (Workspace ?? throw new InvalidOperationException("Open a new project tab (File → New) to join a shared project.")).NewProject().ViewModel.Session;
        // All five sharing and participant entries open the same CollaborationWindow. Only Leave
        // Session runs a command, collab.leave.
        var collaborateMenu = Group("Collaborate",
            Operation("view.collaboration.share", "Collaborate", "Share Project…", null, () => CollaborationWindow.ShowFor(HostWindow, vm)), Operation("view.collaboration.inviteEditor", "Collaborate", "Invite Editor…", null, () => CollaborationWindow.ShowFor(HostWindow, vm)), Operation("view.collaboration.inviteViewer", "Collaborate", "Invite Viewer…", null, () => CollaborationWindow.ShowFor(HostWindow, vm)), Operation("view.collaboration.accept", "Collaborate", "Accept Invitation…", null, () => CollaborationWindow.ShowFor(HostWindow, vm)), null, Operation("view.collaboration", "Collaborate", "Participants…", null, () => CollaborationWindow.ShowFor(HostWindow, vm)), Operation("view.collaboration.leave", "Collaborate", "Leave Session", null, () => vm.Execute("collab.leave")));

        // Each Help entry opens its window owned by HostWindow, and the update check is started as
        // a manual (non-automatic) check.
        var helpMenu = Group("Help",
            Operation("help.about", "Help", "About GAS Music Studio…", null, () => new AboutWindow().ShowDialog(HostWindow)), Operation("help.whatsNew", "Help", "What's New…", null, () => WhatsNewWindow.ShowHistory(HostWindow)), Operation("help.checkForUpdates", "Help", "Check for Updates…", null, () => UpdateWindow.CheckAndShowAsync(HostWindow, vm, automatic: false)), Operation("help.crashReports", "Help", "Crash Reports…", null, () => CrashReportWindow.ShowFor(HostWindow, vm)));

        // This array sets the top-level menu order; Zoom is absent because it lives inside View.
        var menu = new[] { fileMenu, editMenu, createMenu, viewMenu, transportMenu, scriptsMenu, collaborateMenu, optionsMenu, helpMenu };
        // The script command catalog is refreshed after all registrations above, so it can see
        // every id registered in this call.
        vm.Scripts.RefreshCommandCatalog();
        if (IsMac)
        {
            // On macOS the menu already attached to the host window is reused when present. Its
            // items are cleared so a rebuild replaces the old entries instead of adding to them.
            var native = NativeMenu.GetMenu(HostWindow) ?? new NativeMenu();
            native.Items.Clear();
            foreach (var node in menu) native.Items.Add(ToNative(node, b));
            // The menu is attached only when none was attached before, since a reused menu is
            // already in place. The in-window menu is then hidden so the menu is not shown twice.
            if (NativeMenu.GetMenu(HostWindow) is null) NativeMenu.SetMenu(HostWindow, native);
            WindowMenu.IsVisible = false;
        }
        else
        {
            // On other platforms the in-window menu is emptied and refilled, which also makes
            // repeated builds replace rather than append.
            WindowMenu.Items.Clear();
            foreach (var node in menu) WindowMenu.Items.Add(ToMenuItem(node, b));
            WindowMenu.IsVisible = true;
        }
    }

    /// <summary>
    /// File ▸ Render Queue: renders the queue's enabled jobs (render.run) into a chosen folder and
    /// says on the status line which files it wrote, or that the queue is empty.
    /// </summary>
    private async Task RenderQueueAsync(MainViewModel vm)
    {
        // Enabled jobs are checked before any folder prompt. That way an empty queue and a queue
        // with every job disabled each get their own message without asking for a folder.
        var queue = vm.Session.Project.RenderQueue;
        if (!queue.Any(j => j.Enabled))
        {
            vm.InfoText = queue.Count == 0 ? "The render queue is empty: add versions from Auto Mix ▸ Deliverables." : "No job in the render queue is enabled.";
            return;
        }
        var folders = await HostWindow.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Render Queue: choose a folder" });
        // A cancelled picker returns no folders, and a folder without a local path can't be passed
        // to render.run. Both cases end silently.
        if (folders.Count == 0 || folders[0].TryGetLocalPath() is not { } folder) return;
        vm.InfoText = "Rendering the render queue…";
        // A null result from render.run ends the method here.
        if (await vm.ExecuteAsync("render.run", new JsonObject { ["folder"] = folder }) is not { } result) return;
        // Every job result's "files" array is flattened into one list of bare file names. For
        // example, results holding "out/a/mix.wav" and "out/b/stem.wav" give the list "mix.wav",
        // "stem.wav".
        var files = result["results"]!.AsArray().SelectMany(r => r!["files"]!.AsArray()).Select(f => Path.GetFileName((string)f!)).ToList();
        // With those two names the status reads "Rendered 2 files into <folder>: mix.wav,
        // stem.wav". A count of 1 drops the plural "s".
        vm.InfoText = $"Rendered {files.Count} file{(files.Count == 1 ? "" : "s")} into {folder}: {string.Join(", ", files)}";
    }

    /// <summary>
    /// A leaf with an action but no id, so it is not registered or bindable.
    /// </summary>
    private static MenuNode Item(string header, Action action) => new(header, null, action, null);

    /// <summary>
    /// A branch node with no action; its children may include nulls as separators.
    /// </summary>
    private static MenuNode Group(string header, params MenuNode[] children) => new(header, null, null, children);

    private MenuNode RecentGroup(MainViewModel vm)
    {
        // One item per stored recent path, labelled with ProjectFile.DisplayName and opening that
        // exact path.
        var items = vm.Settings.RecentProjects.Select(path =>
            Item(ProjectFile.DisplayName(path), () => OpenProjectAsync(path))).ToArray();
        // With no recent projects, a single "(empty)" item with a no-op action keeps the submenu
        // from being blank.
        return Group("Open Recent", items.Length != 0 ? items : new[] { Item("(empty)", () => { }) });
    }

    /// <summary>Factory/user templates.</summary>
    private MenuNode TemplateGroup(MainViewModel vm)
    {
        // Templates are listed for the project kind and split into factory and user lists, each
        // keeping the order ListTemplates returned.
        var templates = vm.Session.ListTemplates(TemplateKind.Project);
        var defaultId = vm.Session.Templates.DefaultProjectTemplate ?? "factory:default";
        var factory = templates.Where(t => t.IsFactory).Select(t => Item(t.Name, () => StartFromTemplate(t.Id)));
        var user = templates.Where(t => !t.IsFactory).Select(t => Item(t.Name, () => StartFromTemplate(t.Id))).ToArray();
        // Choosing this clears the stored default template, saves settings and reports the change
        // on the status line.
        var builtIn = Item("Use Built-in Default Set for New Projects", () =>
        { vm.Session.Templates.DefaultProjectTemplate = null; vm.SaveSettings(); vm.SetInfo("Using built-in default"); });
        // Factory templates come first, then a separator and the user templates only if there are
        // any, then a separator and the built-in item. For example, two factory and no user
        // templates give [f1, f2, separator, built-in]. Adding one user template gives [f1, f2,
        // separator, u1, separator, built-in].
        return Group("New from Template", factory.Concat(user.Length == 0 ? Array.Empty<MenuNode>() : new MenuNode?[] { null }.Concat(user)).Concat(new MenuNode?[] { null, builtIn }).ToArray());
    }
}
