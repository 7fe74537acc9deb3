using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Persistence;

namespace AlsaFen.App.Views;

public partial class MainWindow : Window
{
    private void BuildMenu(MainViewModel vm)
    {
        // Registered only if absent, so calling BuildMenu again to rebuild the menu does not
        // register the same command id twice.
        if (vm.Commands.Find("device.captureThumbnail") is null)
            vm.Commands.Register(new CommandInfo(
                "device.captureThumbnail", "Refresh Plug-in Thumbnail",
                "Capture the currently open native editor into the compact Devices preview.",
                new[] { new CommandParameter("trackId", CommandParamType.Int, "Track id.", true), new CommandParameter("deviceId", CommandParamType.Int, "Device id;0 for instrument.", true) },
                "null", false) { AllowInScripts = false, Category = "Devices" },
                a => CaptureOpenEditorThumbnail((int)a.Get("trackId").AsInt(), (int)a.Get("deviceId").AsInt()));
        // Same guard as above, for the same reason.
        if (vm.Commands.Find("view.closePluginEditor") is null)
            vm.Commands.Register(new CommandInfo(
                "view.closePluginEditor", "Close Plug-in Editor",
                "Close the native editor for the specified device.",
                new[] { new CommandParameter("trackId", CommandParamType.Int, "Track id.", true), new CommandParameter("deviceId", CommandParamType.Int, "Device id;0 for instrument.", true) },
                "null", false) { AllowInScripts = false, Category = "Devices" },
                a => CloseDesktopEditor((int)a.Get("trackId").AsInt(), (int)a.Get("deviceId").AsInt()));
        var b = vm.KeyCommands;
        void Register(string id, string category, string label, string? folder, Action action)
        { vm.RegisterUiOperation(id, category, label, folder, action); }
        // Registers the operation under its id and returns a menu node that carries the id and
        // action. Nodes from Item have no id, so they get no catalog entry.
        MenuNode Operation(string id, string category, string label, string? gesture, Action action)
        { Register(id, category, label, gesture, action); return new(label, id, action, null); }
        // These two are registered for the command catalog and key bindings only. No menu node is
        // created for them.
        Register("edit.deleteSelection", "Edit", "Delete Selection", null, () => DeleteTrackOrClip(true));
        Register("view.followActions", "Session", "Edit Follow Actions", null, () => new FollowActionsWindow(vm).Show());

        // Builds the id from the tool name with its first letter upper-cased, e.g. "select" gives
        // "arrangement.toolSelect". The foreach variable is a fresh copy on each pass, so each
        // lambda keeps its own tool name.
        foreach (var id in new[] { "select", "draw", "scissors", "erase", "wand" })
            vm.RegisterUiOperation("arrangement.tool" + char.ToUpperInvariant(id[0]) + id.Substring(1), "Arrangement", id + " tool", null, () => vm.SetArrangementTool(id));

        // A null child is a separator between entries. It has no id and no action.
        var fileMenu = Group("File",
            Operation("file.new", "File", "New", "Mod+N", () => vm.Project.NewProject()), Operation("file.open", "File", "Open…", "Mod+O", () => OpenProjectAsync()),
            Operation("file.closeProject", "File", "Close Project Tab", "Mod+W", () => Projects.RequestCloseTab(Projects.ActiveIndex)), RecentGroup(vm), BackupGroup(vm), TemplateGroup(vm), Operation("file.startScreen", "File", "Start Screen…", null, () => new WelcomeWindow(vm, p => { Projects.OpenProjectPath(p); Activate(); }).Show()), Operation("file.importAbleton", "File", "Import Ableton Live Set…", null, () => new ImportWindow(vm).Show()), Operation("file.importDawProject", "File", "Import DAWproject…", null, () => ImportInterchangeAsync()), Operation("file.importLogic", "File", "Import Logic Project…", null, () => ImportInterchangeAsync(InterchangeFormat.ApplePackage)), Operation("file.importBitwig", "File", "Import Bitwig Project…", null, () => ImportInterchangeAsync(InterchangeFormat.Bitwig)), Operation("file.importCubase", "File", "Import Cubase Project…", null, () => ImportInterchangeAsync(InterchangeFormat.Cubase)), Operation("file.exportDawProject", "File", "Export DAWproject…", null, () => ExportDawProjectAsync()), null,
            Operation("file.save", "File", "Save", "Mod+S", () => SaveAsync(false)), Operation("file.saveAs", "File", "Save As…", "Mod+Shift+S", () => SaveAsync(true)),
            Operation("file.collectAndSave", "File", "Collect All and Save", null, () => vm.Project.CollectAndSave()),
            Operation("file.saveProjectTemplate", "File", "Save as Project Template…", null, () => SaveTemplateAsync("project", ((vm.Project.Project as DawProject)?.Session ?? vm.Session))), Operation("file.saveDefaultTemplate", "File", "Save as Default Template", null, () => SaveTemplateAsync("default", ((vm.Project.Project as DawProject)?.Session ?? vm.Session)!)),
            Operation("file.projectSamples", "File", "View Project Samples…", null, () => new ProjectSamplesWindow(vm).Show()), Operation("file.exportAudio", "File", "Export Audio…", "Mod+Shift+R", () => new ExportWindow(vm).Show()), null, Operation("file.preferences", "File", "Preferences…", "Mod+OemComma", () => new PreferencesWindow(vm).ShowDialog(this)), Operation("file.license", "File", "License…", null, () => new LicenseWindow(vm).ShowDialog(this)), Operation("file.keyCommands", "File", "Key Commands…", null, () => new CommandBrowserWindow(vm).Show()));

        var editMenu = Group("Edit",
            Operation("edit.undo", "Edit", "Undo", "Mod+Z", () => vm.Undo()), Operation("edit.redo", "Edit", "Redo", "Mod+Shift+Z", () => vm.Redo()), Operation("edit.toggleClips", "Edit", "Activate/Deactivate Clips", "D0", vm.ToggleSelectedClips), null,
            Operation("edit.cut", "Edit", "Cut", "Mod+X", TextOr(t => t.Cut(), () => vm.CutClip())), Operation("edit.copy", "Edit", "Copy", "Mod+C", TextOr(t => t.Copy(), vm.CopyClip)), Operation("edit.paste", "Edit", "Paste", "Mod+V", TextOr(t => t.Paste(), vm.PasteClip)),
            Group("Time", Operation("edit.cutTime", "Edit", "Cut Time", "Mod+Shift+X", vm.CutRangeToHost), Operation("edit.copyRange", "Edit", "Copy Time (Between Locators / Time Selection)", null, vm.CopyRange), Operation("edit.pasteTime", "Edit", "Paste Time", "Mod+Shift+V", () => vm.PasteRangeFromHost()), Operation("edit.duplicateTime", "Edit", "Duplicate Time", "Mod+Shift+D", vm.DuplicateRange), Operation("edit.deleteTime", "Edit", "Delete Time", "Mod+Shift+Back", vm.DeleteTimeRange), null, Operation("edit.insertSilence", "Edit", "Insert Silence (Loop Length)", null, vm.InsertLoopGap)), null,
            Operation("edit.duplicate", "Edit", "Duplicate", "Mod+D", vm.DuplicateClip), Operation("edit.split", "Edit", "Split", "Mod+E", vm.SplitClip), Operation("edit.reverseClip", "Edit", "Reverse Clip", "R", vm.ReverseSelectedClip),
            Operation("clip.consolidate", "Edit", "Consolidate", "Mod+J", vm.ConsolidateClips), Operation("edit.stripSilence", "Edit", "Strip Silence…", "Mod+Shift+U", vm.StripSilence), Operation("edit.matchClipLevels", "Edit", "Match Clip Levels (RMS)", null, vm.MatchClipLevels),
            Operation("edit.selectAllNotes", "Edit", "Select All Notes / Track Clips", "Mod+A", vm.SelectAll), Operation("edit.quantize", "Edit", "Quantize", "Mod+U", vm.QuantizeSelection), null, Operation("edit.delete", "Edit", "Delete", null, () => DeleteTrackOrClip(false)), null, Operation("track.deleteUnused", "Edit", "Delete Unused Tracks", null, vm.DeleteUnusedTracksCommand),
            Operation("track.autoNameTracks", "Edit", "Auto-Name Tracks…", null, () => new TrackNamingWindow(vm).Show()));

        var createMenu = Group("Create",
            Operation("create.audioTrack", "Create", "Insert Audio Track", "Mod+T", () => vm.AddTrack(TrackKind.Audio)), Operation("create.midiTrack", "Create", "Insert MIDI Track", "Mod+Shift+T", () => vm.AddTrack(TrackKind.Midi)), Operation("create.returnTrack", "Create", "Insert Return Track", "Mod+Alt+T", () => vm.AddTrack(TrackKind.Return)), Operation("track.deleteUnused", "Create", "Delete Unused Tracks", null, vm.DeleteUnusedTracksCommand), Operation("track.autoNameTracks", "Create", "Auto-Name Tracks…", null, () => new TrackNamingWindow(vm).Show()),
            Operation("create.midiClip", "Create", "Insert MIDI Clip", "Mod+Shift+M", vm.AddMidiClip), Operation("create.patternClip", "Create", "Insert Pattern Clip", null, vm.AddPatternClip),
            StructureGroup(vm),
            Operation("arrangement.autoArrangeWindow", "Create", "Auto-Arrange from Peak Section…", null, () => new AutoArrangeWindow(vm).Show()),
            Operation("arrangement.adviceWindow", "Create", "Arrangement Advice…", null, () => new AdviceWindow(vm).Show()), Operation("notes.window", "Create", "Notes…", null, () => new NotesWindow(vm).Show()), Operation("finish.window", "Create", "Finish Line…", null, () => new FinishLineWindow(vm).Show()), Operation("notes.addAtPlayhead", "Create", "Add Note at Playhead…", null, () => new NotesWindow(vm).Show()), TransitionGroup(vm), Operation("clip.convertToSampler", "Create", "Convert Audio Clip to Sampler", null, vm.ConvertAudioClipToSampler), null, Operation("track.group", "Create", "Group Tracks", "Mod+G", vm.GroupTracks), Operation("track.ungroup", "Create", "Ungroup Tracks", "Mod+Shift+G", vm.UngroupTracks));

        var zoomMenu = Group("Zoom",
            Operation("zoom.in", "Zoom", "Zoom In", "H", () => vm.ArrangementTimeZoomIn()), Operation("zoom.out", "Zoom", "Zoom Out", "G", () => vm.ArrangementTimeZoomOut()), Operation("zoom.full", "Zoom", "Zoom Full", "Shift+F", () => vm.ZoomFitAll()), null,
            Operation("zoom.tracksIn", "Zoom", "Zoom In Tracks", "Alt+Down", () => vm.ArrangementLaneZoomIn()), Operation("zoom.tracksOut", "Zoom", "Zoom Out Tracks", "Alt+Up", () => vm.ArrangementLaneZoomOut()),
            Operation("zoom.trackExclusive", "Zoom", "Enlarge / Shrink Selected Track", "Z", vm.MaximizeSelectedTrack), Operation("zoom.equalizeTracks", "Zoom", "Equalize Track Heights", "Alt+D0", vm.EqualizeTrackHeights),
            Operation("track.heightUp", "Zoom", "Increase Selected Track Height", "Alt+OemPlus", () => vm.AdjustSelectedTrackHeight(12)), Operation("track.heightDown", "Zoom", "Decrease Selected Track Height", "Alt+OemMinus", () => vm.AdjustSelectedTrackHeight(-12)));

        var viewMenu = Group("View",
            Operation("view.masterCapture", "View", "Megasampler (Master Capture)", null, () => new CaptureWindow(vm).Show()), Operation("view.trackCpu", "View", "Track CPU Meters", null, () => new TrackCpuWindow(vm).Show()), Operation("view.pluginPictures", "View", "Plug-ins as Pictures", null, vm.ResetPluginThumbnails), Operation("view.transportAtBottom", "View", "Transport at Bottom", null, vm.ToggleTransportStrip), Operation("view.projectTabs", "View", "Always Show Project Tabs", null, vm.ToggleProjectTabs), Operation("view.channelSettings", "View", "Selected Channel Settings", "C", vm.ToggleChannelStrip), Operation("view.instrumentEditor", "View", "Selected Instrument Editor", "V", vm.ToggleInstrumentEditor), Operation("view.session", "View", "Session / Arrangement", "Tab", vm.ToggleArrangement), Operation("view.secondWindow", "View", "Second Window", "Mod+Shift+W", ToggleSecond), Operation("view.secondWindowSession", "View", "Second Window: Session", null, () => ShowSecond(SecondViewMode.Session)), Operation("view.secondWindowArrangement", "View", "Second Window: Arrangement", null, () => ShowSecond(SecondViewMode.Arrangement)), Operation("view.secondWindowArrangementMixer", "View", "Second Window: Arrangement + Mixer", null, () => ShowSecond(SecondViewMode.ArrangementMixer)), Operation("view.secondWindowMixer", "View", "Second Window: Mixer", null, () => ShowSecond(SecondViewMode.Mixer)), Operation("view.secondWindowDetail", "View", "Second Window: Clip / Devices", null, () => ShowSecond(SecondViewMode.Detail)), Operation("view.nextProject", "View", "Next Project Tab", "Mod+Alt+Right", () => Projects.ActivateOffset(1)), Operation("view.previousProject", "View", "Previous Project Tab", "Mod+Alt+Left", () => Projects.ActivateOffset(-1)), Operation("view.fullscreen", "View", "Full Screen", "F11", ToggleFullScreen), Operation("view.hybrid", "View", "Hybrid", "Mod+Shift+H", () => vm.ApplyWindowPreferences("Hybrid")), Operation("view.matrix", "View", "Matrix", null, () => vm.ApplyWindowPreferences("Matrix")), Operation("view.leftZone", "View", "Left Zone (Browser)", "Mod+Alt+L", vm.ToggleLeftZone), Operation("view.searchBrowser", "View", "Search in Browser", "Mod+F", () => vm.SearchBrowserFromToolbar()),
            Operation("view.clipDevices", "View", "Toggle Clip / Devices", "Shift+Tab", vm.ToggleClipDevices), Operation("view.mixer", "View", "Mixer", "Mod+Alt+M", vm.ToggleMixer), Operation("view.groovePool", "View", "Groove Pool…", null, () => new GroovePoolWindow(vm).Show()),
            Operation("view.mixSpace", "View", "Mix Space…", null, () => new MixSpaceWindow(vm).Show()), Operation("mixspace.handControl", "View", "Mix Space Hand Control", null, () => new MixSpaceWindow(vm).Show()), Operation("view.masteringAssistant", "View", "Mastering Assistant…", null, () => new MasteringAssistantWindow(vm).Show()), Operation("view.masteringToReference", "View", "Master to the Reference…", null, () => new MasteringWindow(vm).Show()), Operation("view.autoMix", "View", "Auto Mix…", null, () => new AutoMixWindow(vm).Show()), Operation("view.explainChain", "View", "Explain Chain…", null, () => new ExplainChainWindow(vm).Show()), Operation("view.mixerWindow", "View", "Mixer (Separate Window)", "F3", () => vm.ToggleMixerWindow()), Operation("view.rightZone", "View", "Right Zone (Master Channel)", "Mod+Alt+R", vm.ToggleRightZone),
            Operation("view.automationMode", "View", "Automation Mode", "A", () => vm.SetAutomationMode(!vm.AutomationMode)), Operation("view.lastTouchedAutomation", "View", "Show Last Touched Automation", "Shift+A", vm.ShowLastTouchedAutomation), Operation("view.automationQuickMenu", "View", "Automation Quick Menu", "Alt+A", vm.ShowAutomationMenu), Operation("view.allAutomation", "View", "Show All Automation Lanes", null, vm.ShowAllAutomationLanes), Operation("view.trackVisibility", "View", "Track Visibility…", null, () => vm.TracksViewMode = "visible"), Operation("view.showDisabledTracks", "View", "Show / Hide Disabled Tracks", null, () => vm.TracksViewMode = vm.TracksViewMode == "mutedH" ? "visible" : "mutedH"), Operation("view.showAllTracks", "View", "Show All Tracks", null, () => vm.TracksViewMode = "visible"),
            Operation("view.computerKeyboard", "View", "Computer MIDI Keyboard", "M", () => new KeystepWindow(vm).Show()), null, zoomMenu,
            null, Operation("view.darkTheme", "View", "Dark Theme", null, () => ApplyTheme("Dark")), Operation("view.neutralTheme", "View", "Neutral Theme", null, () => ApplyTheme("Neutral")), Operation("view.lightTheme", "View", "Light Theme", null, () => ApplyTheme("Light")), Operation("view.cubaseStyleTheme", "View", "Cubase Style Theme", null, () => ApplyTheme("Cubase")), Operation("view.logicStyleTheme", "View", "Logic Style Theme", null, () => ApplyTheme("Logic")));

        // The collection expression spreads one extra item per entry of AuditionBarChoices after
        // the last separator. The label is singular only for 1, e.g. 1 gives "Audition Length 1
        // Bar" and 4 gives "Audition Length 4 Bars".
        var transportMenu = Group("Transport",
            Operation("transport.playStop", "Transport", "Play / Stop", "Space", vm.PlayPause), Operation("transport.continue", "Transport", "Continue Playback", "Shift+Space", vm.ContinuePlayback), Operation("transport.tempoMap", "Transport", "Tempo Map…", null, () => new TempoMapWindow(vm).Show()), Operation("transport.toggleTempoMap", "Transport", "Enable / Disable Tempo Map", null, vm.ToggleTempoMap), Operation("transport.captureMidi", "Transport", "Capture MIDI", "Mod+Shift+C", vm.CaptureMidi), Operation("transport.captureMidiPhrase", "Transport", "Capture Last MIDI Phrase / Detect Tempo", null, vm.CaptureMidiPhrase), Operation("transport.clearMidiCapture", "Transport", "Clear Captured MIDI", null, vm.ClearCapturedMidi), Operation("transport.record", "Transport", "Record", "F9", vm.ToggleRecord), null, Operation("transport.metronome", "Transport", "Metronome", "Alt+C", vm.ToggleMetronome),
            Operation("transport.loopSelection", "Transport", "Loop Selection", "Mod+L", vm.LoopSelection), Operation("transport.loopClips", "Transport", "Loop Selected Clips", "Mod+P", vm.LoopSelectedClips), Operation("transport.loop", "Transport", "Loop", "OemQuestion", vm.ToggleLoop), Operation("transport.skipLoop", "Transport", "Skip Loop Region (Inverse Loop)", "Alt+OemQuestion", vm.ToggleSkipLoop), null,
            Group("Audition Transitions", [Operation("transport.auditionTransitions", "Transport", "Audition Transitions", null, () => vm.StartAuditioningTransitions()), Operation("transport.auditionUnreviewed", "Transport", "Audition Unreviewed Transitions", null, () => vm.StartAuditioningTransitions("unreviewed")), Operation("transport.auditionWeak", "Transport", "Audition Weak Transitions", null, () => vm.StartAuditioningTransitions("weak")), Operation("transport.auditionDrops", "Transport", "Audition Transitions around Drops", null, () => vm.StartAuditioningTransitions("drops")), null, Operation("transport.auditionNext", "Transport", "Next Transition", null, () => vm.SeekToNextAuditionTransition()), Operation("transport.auditionPrevious", "Transport", "Previous Transition", null, () => vm.SeekToNextAuditionTransition(-1)), Operation("transport.auditionReplay", "Transport", "Replay Transition", null, () => vm.SeekToNextAuditionTransition(0)), Operation("transport.auditionMarkWeak", "Transport", "Mark Transition Weak", null, vm.MarkCurrentAuditionTransition), Operation("transport.auditionMarkOk", "Transport", "Mark Transition OK", null, vm.MarkCurrentAuditionTransition), Operation("transport.auditionGenerate", "Transport", "Generate Transition Here", null, vm.GenerateAuditionedTransition), Operation("transport.auditionStop", "Transport", "Stop Auditioning Transitions", null, vm.StopTransitionAudition), null, .. AlsaFen.Core.TransportSettings.AuditionBarChoices.Select(bars => Item($"Audition Length {bars} Bar{(bars==1?"":"s")}", () => vm.TransitionAuditionBars = bars))]));

        var optionsMenu = Group("Options",
            Operation("options.automationArm", "Options", "Automation Arm", null, vm.ToggleAutomationArm), Operation("options.automationFollowsTouched", "Options", "Automation Follows Last Touched", null, vm.ToggleAutomationFollowsTouched), Operation("options.reEnableAutomation", "Options", "Re-enable Automation", null, vm.ReEnableAutomation), Operation("options.midiMapMode", "Options", "MIDI Map Mode", "Mod+M", vm.ToggleMidiMapMode), Operation("view.keystep", "Options", "KeyStep 37 mk2…", null, () => new KeystepWindow(vm).Show()), Operation("view.cvRoutes", "Options", "CV Routes…", null, () => new CvRoutingWindow(vm).Show()), null, Operation("options.rescanPlugins", "Options", "Rescan Plug-ins", null, vm.ScanPlugins));

        // Narrow, widen and triplet each set a quantize value and also set GridDivision to "None".
        // Snap to Grid below sets only the quantize value and leaves the division as it is.
        Register("grid.narrow", "Grid", "Narrow Grid", "Mod+D1", () => { vm.Quantize = "1/16"; vm.GridDivision = "None"; });
        Register("grid.widen", "Grid", "Widen Grid", "Mod+D2", () => { vm.Quantize = "1/2"; vm.GridDivision = "None"; });
        Register("grid.triplet", "Grid", "Triplet Grid", "Mod+D3", () => { vm.Quantize = "1/16T"; vm.GridDivision = "None"; });
        Register("grid.snap", "Grid", "Snap to Grid", "Mod+D4", () => vm.Quantize = "1/16");
        Register("grid.zeroCrossing", "Grid", "Snap to Zero Crossing", "Alt+X", () => vm.GridDivision = "Zero");
        Register("grid.none", "Grid", "Fixed Grid: None", "Mod+D0", () => vm.GridDivision = "None");
        Register("grid.1bar", "Grid", "Fixed Grid: 1 Bar", "Mod+D9", () => vm.GridDivision = "Bar");
        Register("grid.1_4", "Grid", "Fixed Grid: 1/4", "Mod+D8", () => vm.GridDivision = "Quarter");
        Register("grid.1_8", "Grid", "Fixed Grid: 1/8", "Mod+D7", () => vm.GridDivision = "1/8");
        Register("grid.1_16", "Grid", "Fixed Grid: 1/16", "Mod+D6", () => vm.GridDivision = "1/16");
        // The submenu lists the action macros and user script commands that exist when BuildMenu
        // runs. Any added later appear only after the menu is rebuilt.
        var scriptsMenu = Group("Scripts",
            new[]{ Item("Open Script Editor", () => new ScriptEditorWindow(vm).Show()), Operation("view.actionMacros", "Action Macros", "Action Macros…", null, () => new ActionMacroWindow(vm).Show()),
                Group("Run Action Macro", vm.ActionMacros.Select(m => Item(m.Name, () => vm.RunActionMacro(m.Name))).ToArray()), Operation("actionMacros.stop", "Action Macros", "Stop Action Macro", null, vm.AbortActionMacro) }
                .Concat(vm.Scripts.Host.UserCommands.Select(n => Item(n, () => vm.SaveProject()))).ToArray());

        // Set before the Collaborate menu is built.
        vm.CreateJoinTarget = NewSession;
        var collaborateMenu = Group("Collaborate",
            Operation("view.collaboration.share", "Collaborate", "Share Project…", null, () => ShowShareDialog()), Operation("view.collaboration.inviteEditor", "Collaborate", "Invite Editor…", null, () => ShowInviteDialog(SessionRole.Editor)), Operation("view.collaboration.inviteViewer", "Collaborate", "Invite Viewer…", null, () => ShowInviteDialog(SessionRole.Viewer)), Operation("view.collaboration.accept", "Collaborate", "Accept Invitation…", null, () => ShowAcceptDialog()), null, Operation("view.collaboration", "Collaborate", "Participants…", null, () => new CollaborationWindow(vm).Show()), Operation("view.collaboration.leave", "Collaborate", "Leave Session", null, () => vm.Project.LeaveNetworkSession()));

        var helpMenu = Group("Help",
            Operation("help.about", "Help", "About GAS Music Studio…", null, () => new AboutWindow().ShowDialog(this)), Operation("help.whatsNew", "Help", "What's New…", null, () => new WhatsNewWindow().Show()), Operation("help.checkForUpdates", "Help", "Check for Updates…", null, () => SoftwareUpdate.OpenReleases()), Operation("help.crashReports", "Help", "Crash Reports…", null, () => new CrashReportsWindow().Show()));

        // This array fixes the top-level menu order on both platforms.
        var menu = new[] { fileMenu, editMenu, createMenu, viewMenu, transportMenu, scriptsMenu, collaborateMenu, optionsMenu, helpMenu };
        // Runs after every Register and Operation call above, so the refreshed catalog includes
        // all of them.
        vm.Scripts.RefreshCommandCatalog();
        if (IsMac)
        {
            // Reuses the menu already attached to HostWindow if there is one, and empties it. A
            // rebuild then replaces the items instead of adding a second copy.
            var native = NativeMenu.GetMenu(HostWindow) ?? new NativeMenu();
            native.Items.Clear();
            foreach (var node in menu) native.Items.Add(ToNative(node, b));
            // Attached only when no menu was found, since a reused menu is already in place.
            if (NativeMenu.GetMenu(HostWindow) is null) NativeMenu.SetMenu(HostWindow, native);
            // Hidden on macOS so the commands do not also appear in the in-window menu bar.
            WindowMenu.IsVisible = false;
        }
        else
        {
            // Cleared first so that rebuilding does not append the menus a second time.
            WindowMenu.Items.Clear();
            foreach (var node in menu) WindowMenu.Items.Add(ToMenuItem(node, b));
            WindowMenu.IsVisible = true;
        }
    }

    /// <summary>
    /// A plain entry with no command id, so it is not in the catalog and gets no shortcut.
    /// </summary>
    private static MenuNode Item(string header, Action action) => new(header, null, action, null);

    /// <summary>
    /// A submenu node with no id and no action. Its children may include null separators.
    /// </summary>
    private static MenuNode Group(string header, params MenuNode[] children) => new(header, null, null, children);

    private MenuNode RecentGroup(MainViewModel vm)
    {
        var items = vm.Settings.RecentProjects.Select(path =>
            Item(ProjectFile.DisplayName(path), () => OpenProjectAsync(path))).ToArray();
        // With no recent projects, shows one "(empty)" entry that does nothing, so the submenu is
        // never empty.
        return Group("Open Recent", items.Length != 0 ? items : new[] { Item("(empty)", () => { }) });
    }

    /// <summary>Factory/user templates.</summary>
    private MenuNode TemplateGroup(MainViewModel vm)
    {
        var templates = vm.Session.ListTemplates(TemplateKind.Project);
        // Falls back to "factory:default" when no default project template has been chosen.
        var defaultId = vm.Session.Templates.DefaultProjectTemplate ?? "factory:default";
        var factory = templates.Where(t => t.IsFactory).Select(t => TemplateItem(vm, t));
        var user = templates.Where(t => !t.IsFactory).Select(t => TemplateItem(vm, t)).ToArray();
        // Clears the chosen default template and saves the settings, so the built-in default set
        // is used for new projects.
        var builtIn = Item("Use Built-in Default Set for New Projects", () =>
        { vm.Session.Templates.DefaultProjectTemplate = null; vm.Settings.Save(); vm.SetStatus("Using built-in default"); });
        // The order is factory templates, then a separator and the user templates if there are
        // any, then a separator and the built-in entry. With 2 factory and 0 user templates this
        // gives f1, f2, separator, built-in. With 1 and 1 it gives f1, separator, u1, separator,
        // built-in.
        return Group("New from Template", factory.Concat(user.Length == 0 ? Array.Empty<MenuNode>() : new MenuNode?[] { null }.Concat(user)).Concat(new MenuNode?[] { null, builtIn }).ToArray());
    }
}
