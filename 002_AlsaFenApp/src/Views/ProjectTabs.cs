/*
 * Hosts several projects as tabs inside one native window, each tab with its own DawSession,
 * AudioEngine and MainViewModel, while settings, plugins and autosave come from the active tab (or
 * the first window's view model), and external control and licence always come from that first
 * view model. The constructor turns the host's existing content into the first tab; NewProject
 * builds further sessions in holder windows whose content AddView moves into a TabItem. Activate
 * is the single switch point: it suspends the old view, retargets external control and resumes the
 * new one. Clips, tracks and whole projects move between tabs through per-tab workspace.*
 * commands, one window-wide clip snapshot and drag-and-drop onto tab headers. The _selecting flag
 * stops the strip's SelectionChanged handler from reacting while code changes the strip itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace AlsaFen.App.Views;

/// <summary>One native window with real project tabs. Tabs own DAWs, history and transport; settings/plugins/licence stay shared.</summary>
public sealed class ProjectTabs {
    public MainWindow Host { get; }
    public IReadOnlyList<ProjectTab> Projects => _projects;
    /// <summary>
    /// Null only briefly inside CloseAsync, between removing the active tab and activating another
    /// or creating a new one.
    /// </summary>
    public ProjectTab? Active { get; private set; }
    /// <summary>
    /// Clip snapshot shared by every tab of this window; workspace.copyClips sets it, and while it
    /// is null workspace.pasteClips falls back to the project's own edit.paste.
    /// </summary>
    private ClipTransfer? _clipClipboard;
    /// <summary>
    /// A random subfolder of the temp directory for this instance, so media captured with the
    /// snapshot stays apart from other instances; DisposeClipClipboard deletes it at Shutdown.
    /// </summary>
    private readonly string _clipboardFolder = Path.Combine(Path.GetTempPath(), "vibedaw-clipboard", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Uses selected Session slots only when the Session or Hybrid view is shown and no clip is
    /// selected; empty slots are skipped. Example: slots (2,1) and (2,2) selected, only (2,1)
    /// holding a clip, gives one key for track 2. Otherwise the session's clip selection is
    /// returned.
    /// </summary>
    private static IReadOnlyList<(ulong TrackId, ulong ClipId)> CopySelection(MainViewModel vm)
        => vm.SelectedSessionSlots.Count > 0 && (vm.ShowSession || vm.ShowHybrid) && vm.Session.SelectedClips.Count == 0
            ? vm.SelectedSessionSlots.Where(s => vm.Session.SessionClip(s.Track, s.Scene) is not null)
                .Select(s => (s.Track, vm.Session.SessionClip(s.Track, s.Scene)!.Clip.Id)).ToArray()
            : vm.Session.SelectedClips;
    /// <summary>
    /// Parses the raw JSON text with NumberStyles.None, so only a bare unsigned integer passes: 12
    /// gives 12, while "12" (quoted), -3, 1.5 and 0 all throw ArgumentException.
    /// </summary>
    private static ulong ClipId(JsonNode? value) => value is JsonValue && ulong.TryParse(value.ToJsonString(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var id) && id > 0 ? id : throw new ArgumentException("Clip and track ids must be positive integers.");
    /// <summary>
    /// Each array element must be an object with trackId and clipId; a null element or missing key
    /// reaches ClipId as null and throws.
    /// </summary>
    private static IReadOnlyList<(ulong TrackId, ulong ClipId)> ClipKeys(CommandArgs args) => args.Json("clips") is JsonArray clips ? clips.Select(c => (ClipId(c?["trackId"]), ClipId(c?["clipId"]))).ToArray() : throw new ArgumentException("Clips must be an array of trackId/clipId objects.");
    /// <summary>
    /// sceneId stays null for items pasted into the Arrangement.
    /// </summary>
    private static JsonObject TransferResult(IReadOnlyList<TransferredClip> pasted) => new() { ["clips"] = new JsonArray(pasted.Select(p => (JsonNode)new JsonObject { ["trackId"] = p.TrackId, ["clipId"] = p.ClipId, ["sceneId"] = p.SceneId }).ToArray()) };
    /// <summary>
    /// With a destination scene, the pasted slots become the Session selection: the first replaces
    /// it and the rest are added. This relies on every pasted item carrying a SceneId whenever
    /// sceneId is given.
    /// </summary>
    private static IReadOnlyList<TransferredClip> PasteTransfer(MainViewModel vm, ClipTransfer transfer, double beat, ulong? trackId, ulong? sceneId) {
        var pasted = vm.Session.PasteClipTransfer(transfer, beat, trackId, sceneId);
        if (sceneId.HasValue)
            foreach (var p in pasted)
                vm.SelectSessionSlot(p.TrackId, p.SceneId!.Value, p != pasted[0]);
        vm.InfoText = $"Pasted {pasted.Count} clip(s)";
        return pasted;
    }
    /// <summary>
    /// Registers three commands on this tab's registry; their handlers close over this tab's view
    /// model and share _clipClipboard with every other tab. None is allowed in scripts.
    /// </summary>
    private void RegisterClipboardCommands(ProjectTab tab) {
        var vm = tab.ViewModel; var c = vm.Commands;
        // Copy takes explicit keys or the current selection, snapshots them with media into the
        // clipboard folder, and replaces the shared snapshot. When the keys came from the
        // selection and every one resolves through FindTrack/FindClip, the session's own CopyClips
        // also runs, so the in-project clipboard holds the same clips.
        c.Register(new CommandInfo("workspace.copyClips", "Copy Clips Between Projects", "Snapshot selected Arrangement/Session clips into the window's shared clipboard.", [new("clips", CommandParamType.Json, "Explicit [{trackId,clipId}]; otherwise current clip selection.", false)], "{ count }", false) { AllowInScripts = false },
            a => { var keys = a.Has("clips") ? ClipKeys(a) : CopySelection(vm); var transfer = vm.Session.CaptureClipTransfer(keys, _clipboardFolder); if (!a.Has("clips") && keys.All(k => vm.Session.Project.FindTrack(k.TrackId).FindClip(k.ClipId) is not null)) vm.Session.CopyClips(); _clipClipboard = transfer; vm.InfoText = $"Copied {transfer.Items.Count} clip(s)"; return new JsonObject { ["count"] = transfer.Items.Count }; });
        // Scene choice, in order: explicit sceneId; none if a beat was given; the Session paste
        // target's scene, used only in Session/Hybrid with no clips selected; the project's first
        // scene when only the Session view shows; otherwise Arrangement. Track choice: explicit
        // trackId, then the target's track, then the selected track. Example: Session view, no
        // arguments, no target gives the first scene at the start marker.
        c.Register(new CommandInfo("workspace.pasteClips", "Paste Clips Between Projects", "Paste the shared clip snapshot into this project's Arrangement or Session.", [new("beat", CommandParamType.Number, "Arrangement beat; default insert marker.", false), new("trackId", CommandParamType.Integer, "First destination channel; incompatible/missing channels are created.", false), new("sceneId", CommandParamType.Integer, "Session destination scene; otherwise current Session selection or Arrangement.", false)], "{ clips }", false) { AllowInScripts = false },
            a => { if (_clipClipboard is null) return c.Execute("edit.paste", new JsonObject { ["beat"] = a.OptionalNumber("beat") ?? vm.Session.StartMarker, ["trackId"] = a.Has("trackId") ? a.Id("trackId") : vm.Session.SelectedTrackId }); var target = vm.ShowSession || vm.ShowHybrid ? vm.Session.SelectedClips.Count == 0 ? vm.SessionPasteTarget : null : null; var scene = (ulong?)(a.Has("sceneId") ? a.Id("sceneId") : a.Has("beat") ? null : target?.Item2 ?? (vm.ShowSession ? vm.Session.Project.Scenes.FirstOrDefault()?.Id : null)); return TransferResult(PasteTransfer(vm, _clipClipboard, a.OptionalNumber("beat") ?? vm.Session.StartMarker, a.Has("trackId") ? a.Id("trackId") : target?.Item1 ?? vm.Session.SelectedTrackId, scene)); });
        // Drag-and-drop entry point: captures the listed clips from the source tab's session and
        // pastes them here at the required beat. An unknown source id throws ArgumentException.
        // Unlike copyClips, it is allowed to run synchronously inside action macros.
        c.Register(new CommandInfo("workspace.transferClips", "Transfer Clips Between Projects", "Copy specified clips from an open project into this project; shared drag/drop handler.", [new("source", CommandParamType.String, "Source project tab id.", true), new("clips", CommandParamType.Json, "[{trackId,clipId}].", true), new("beat", CommandParamType.Number, "Arrangement destination beat.", true), new("trackId", CommandParamType.Integer, "Destination channel; otherwise new channels.", false), new("sceneId", CommandParamType.Integer, "Session scene; otherwise Arrangement.", false)], "{ clips }", false) { AllowInScripts = false, AllowSyncInActionMacros = true },
            a => { var source = _projects.FirstOrDefault(p => p.Id == a.String("source")) ?? throw new ArgumentException("Unknown source project tab."); var transfer = source.ViewModel.Session.CaptureClipTransfer(ClipKeys(a)); return TransferResult(PasteTransfer(vm, transfer, a.Number("beat"), a.Has("trackId") ? a.Id("trackId") : 0, a.Has("sceneId") ? a.Id("sceneId") : null)); });
    }
    /// <summary>
    /// Returns false without side effects if the drag is invalid, the target is not one of these
    /// tabs' view models, or the drag's source session is not open in a tab; otherwise it routes
    /// through workspace.transferClips and counts a non-null result as success.
    /// </summary>
    public bool ImportClips(MainViewModel target, ProjectClipDrag drag, double beat, ulong? trackId = null, ulong? sceneId = null) {
        if (!drag.IsValid || _projects.All(p => p.ViewModel != target) || _projects.FirstOrDefault(p => p.ViewModel.Session == drag.Source) is not { } source) return false;
        var args = new JsonObject { ["source"] = source.Id, ["beat"] = beat, ["clips"] = new JsonArray(drag.Clips.Select(c => (JsonNode)new JsonObject { ["trackId"] = c.Track, ["clipId"] = c.Clip }).ToArray()) };
        // Optional keys are added only when given, so the command's Has checks apply its own
        // defaults.
        if (trackId.HasValue) args["trackId"] = trackId.Value; if (sceneId.HasValue) args["sceneId"] = sceneId.Value;
        return target.Execute("workspace.transferClips", args) is not null;
    }
    /// <summary>
    /// Drops the snapshot but keeps its folder; later pastes fall back to edit.paste.
    /// </summary>
    internal void ClearSharedClipClipboard() => _clipClipboard = null;
    private void DisposeClipClipboard() {
        _clipClipboard = null;
        // Recursive delete; IO and permission errors are swallowed so shutdown goes on.
        try { if (Directory.Exists(_clipboardFolder)) Directory.Delete(_clipboardFolder, true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
    private readonly TabControl _tabs = new();
    /// <summary>
    /// Kept as the last item; selecting it creates a new project.
    /// </summary>
    private readonly TabItem _newTab = new() { Header = "+" };
    private readonly List<ProjectTab> _projects = [];
    /// <summary>
    /// Set while code changes the strip so the SelectionChanged handler does not create or activate
    /// projects in response.
    /// </summary>
    private bool _selecting;
    /// <summary>
    /// Prevents a second close confirmation from starting while one is awaiting the user.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// View model of the window the workspace was built from; it supplies External and License to
    /// every tab and is the fallback settings source when no tab is active.
    /// </summary>
    private MainViewModel _template;

    /// <summary>
    /// The template must be read from the host's DataContext before AddView detaches the host's
    /// content; only then is the tab control installed as the window content, and the first tab
    /// activated last so every handler is in place.
    /// </summary>
    internal ProjectTabs(MainWindow host) {
        Host = host;
        MacroDialogs = new StorageActionMacroDialogs(host);
        _template = (MainViewModel)host.DataContext!;
        _template.RelinquishExternalOwnership();
        AddView(host);
        _tabs.Padding = new(0); _tabs.Classes.Add("projects"); _tabs.Items.Add(_newTab);
        host.Content = _tabs;
        _tabs.SelectionChanged += (_, e) => {
            // SelectionChanged is a routed event, so the Source check ignores selection changes
            // bubbling from selectors inside tab content.
            if (_selecting || e.Source != _tabs) return;
            // NewProject activates the new tab, which moves the selection off "+".
            if (_tabs.SelectedItem == _newTab) NewProject();
            else if (_tabs.SelectedItem is TabItem item && _projects.FirstOrDefault(p => p.Item == item) is { } p) Activate(p);
        };
        Activate(_projects[0]);
    }

    /// <summary>
    /// Moves the window's content into a new TabItem and sets its DataContext explicitly, since it
    /// no longer sits under the window. The window is kept as the tab's View for its project
    /// lifecycle methods; all commands are registered before the tab joins _projects.
    /// </summary>
    private ProjectTab AddView(MainWindow view) {
        var vm = (MainViewModel)view.DataContext!;
        var content = (Control)view.Content!;
        view.Content = null;
        content.DataContext = vm;
        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MaxWidth = 180 };
        var close = new Button { Content = Icons.Make(IconKind.Close, 10), Padding = new(5, 0), Margin = new(6, 0, 0, 0) };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Children = { title, close } };
        // The transparent bottom border turns orange while an acceptable drag hovers over the
        // header.
        var dropBorder = new Border { Child = header, BorderThickness = new(0, 0, 0, 2), BorderBrush = Brushes.Transparent };
        var item = new TabItem { Header = dropBorder, Content = content };
        var tab = new ProjectTab(view, vm, item, content);
        RegisterCommands(tab);
        RegisterClipboardCommands(tab);
        RegisterMacroWorkspace(tab);
        _projects.Add(tab);
        // Header text is the project name plus " *" when dirty; the window title changes only when
        // this tab is active.
        void identity() { title.Text = vm.Session.ProjectName + (vm.Session.IsDirty ? " *" : ""); if (Active == tab) Host.Title = vm.Title; }
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.ProjectTabsMode)) UpdateStrip(); };
        UpdateStrip();
        // Inserting into the strip can change its selection, so the guard is raised; restoring the
        // previous value instead of false keeps an outer guard intact. Items go before "+" to keep
        // it last.
        var old = _selecting; _selecting = true;
        if (_tabs.Items.Contains(_newTab)) _tabs.Items.Insert(_tabs.Items.IndexOf(_newTab), item); else _tabs.Items.Add(item);
        _selecting = old;
        identity();
        // Stored on the tab so CloseAsync and Shutdown can unsubscribe it; it reruns on every
        // property change of the view model.
        tab.TitleHandler = (_, _) => identity();
        vm.PropertyChanged += tab.TitleHandler;
        close.Click += async (_, e) => { e.Handled = true; await CloseAsync(tab); };
        ToolTip.SetTip(title, "Drag onto another project tab to import all tracks (one Undo).");
        AttachTabDrag(title, tab);
        DragDrop.SetAllowDrop(header, true);
        // Unknown formats are left unhandled. Invalid clip drags and tab drags that CanImport
        // rejects show no effect; anything else shows Copy and the orange border. Hovering over an
        // inactive tab starts one 350 ms timer; Hovered blocks further timers, and the tab is
        // activated only if it is still hovered and still open, so the drop can continue into its
        // content.
        header.AddHandler(DragDrop.DragOverEvent, (_, e) => { if (!Accepts(e.DataTransfer)) return; var clips = e.DataTransfer.TryGetValue(DragFormats.ProjectClips); if (clips is not null && !clips.IsValid) { e.Handled = true; e.DragEffects = DragDropEffects.None; return; } var drag = e.DataTransfer.TryGetValue(DragFormats.ProjectTab); if (drag is not null && !CanImport(tab, drag)) { e.Handled = true; e.DragEffects = DragDropEffects.None; return; } e.Handled = true; e.DragEffects = DragDropEffects.Copy; dropBorder.BorderBrush = Brushes.Orange; if (Active != tab && !tab.Hovered) { tab.Hovered = true; DispatcherTimer.RunOnce(() => { if (tab.Hovered && _projects.Contains(tab)) Activate(tab); }, TimeSpan.FromMilliseconds(350)); } }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Clearing Hovered also cancels a pending timer's activation, since the timer checks the
        // flag.
        header.AddHandler(DragDrop.DragLeaveEvent, (_, _) => { tab.Hovered = false; dropBorder.BorderBrush = Brushes.Transparent; }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The target tab is activated only when the drop succeeded.
        header.AddHandler(DragDrop.DropEvent, (_, e) => { tab.Hovered = false; dropBorder.BorderBrush = Brushes.Transparent; if (DropOnTab(tab, e.DataTransfer)) { Activate(tab); e.Handled = true; } }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        return tab;
    }

    /// <summary>
    /// Commands registered here act on this tab as the destination; P resolves another tab by id or
    /// throws ArgumentException.
    /// </summary>
    private void RegisterCommands(ProjectTab tab) {
        var registry = tab.ViewModel.Commands;
        ProjectTab P(string id) => _projects.FirstOrDefault(p => p.Id == id) ?? throw new ArgumentException("Unknown project tab.");
        var text = CommandParamType.String; var id = CommandParamType.Integer;
        registry.Register(new CommandInfo("workspace.listProjects", "List Project Tabs", "List all open project tabs.", [], "[{ id, name, path, active, dirty }]", false) { AllowSyncInActionMacros = true },
            _ => new JsonArray(_projects.Select(p => (JsonNode)new JsonObject { ["id"] = p.Id, ["name"] = p.ViewModel.Session.ProjectName, ["path"] = p.ViewModel.Session.ProjectPath, ["active"] = Active == p, ["dirty"] = p.ViewModel.Session.IsDirty }).ToArray()));
        // New, open and activate carry the Project macro boundary; the destination resolver in
        // RegisterMacroWorkspace reads their id argument or result.
        registry.Register(new CommandInfo("workspace.newProject", "New Project Tab", "Create an independent project tab.", [], "{ id }", false) { MacroBoundary = ActionMacroBoundary.Project },
            _ => new JsonObject { ["id"] = NewProject().Id });
        registry.Register(new CommandInfo("workspace.openProject", "Open Project Tab", "Open a saved project in a tab.", [new("path", text, "Project path.", true)], "{ id }", false) { MacroBoundary = ActionMacroBoundary.Project },
            a => new JsonObject { ["id"] = NewProject(a.String("path")).Id });
        registry.Register(new CommandInfo("workspace.activateProject", "Activate Project Tab", "Select an open project.", [new("id", text, "Project tab id.", true)], "null", false) { MacroBoundary = ActionMacroBoundary.Project },
            a => { Activate(P(a.String("id"))); return null; });
        registry.Register(new CommandInfo("workspace.copyTrack", "Copy Track from Project", "Copy a track/group with instruments, effects, clips and collected media into this project.", [new("source", text, "Source tab id.", true), new("trackId", id, "Source track id.", true)], "{ trackId }", false) { AllowSyncInActionMacros = true },
            a => new JsonObject { ["trackId"] = tab.ViewModel.Session.CopyTrackFrom(P(a.String("source")).ViewModel.Session, a.Id("trackId")) });
        // Returns the ids of the tracks created in this project.
        registry.Register(new CommandInfo("workspace.importProjectTracks", "Import Project Tracks", "Import all tracks, groups, returns and Session scenes from an open project; keep its source and this project's Master/transport.", [new("source", text, "Source project tab id.", true)], "{ trackIds }", false) { AllowInScripts = false },
            a => new JsonObject { ["trackIds"] = new JsonArray(tab.ViewModel.Session.CopyProjectTracksFrom(P(a.String("source")).ViewModel.Session).Select(i => JsonValue.Create(i)).ToArray()) });
        // Absent toTrackId and sceneId pass null, which per the parameter text creates a track and
        // pastes into the Arrangement.
        registry.Register(new CommandInfo("workspace.copyClip", "Copy Clip from Project", "Copy an Arrangement/Session clip into this project.", [new("source", text, "Source tab id.", true), new("trackId", id, "Source track id.", true), new("clipId", id, "Source clip id.", true), new("beat", CommandParamType.Number, "Destination beat.", true), new("toTrackId", id, "Compatible destination track; otherwise create one.", false), new("sceneId", id, "Destination Session scene; otherwise Arrangement.", false)], "{ trackId, clipId }", false) { AllowSyncInActionMacros = true },
            a => { var pasted = tab.ViewModel.Session.CopyClipFrom(P(a.String("source")).ViewModel.Session, a.Id("trackId"), a.Id("clipId"), a.Number("beat"), a.Has("toTrackId") ? a.Id("toTrackId") : null, a.Has("sceneId") ? a.Id("sceneId") : null); return new JsonObject { ["trackId"] = pasted.TrackId, ["clipId"] = pasted.ClipId }; });
    }
    /// <summary>
    /// A path already open in a tab, compared after NormalizePath, only activates that tab.
    /// Otherwise a new engine and session are built with the autosave and channel presets of the
    /// active tab or template, and loading priority is recovery, then path, then the default
    /// template, else an empty session. Any failure disposes the session and rethrows.
    /// </summary>
    public ProjectTab NewProject(string? path = null, RecoveryCandidate? recovery = null) {
        if (path is not null) {
            var existing = _projects.FirstOrDefault(p => p.ViewModel.Session.ProjectPath == ProjectFile.NormalizePath(path));
            if (existing is not null) { Activate(existing); return existing; }
        }
        var source = Active?.ViewModel ?? _template;
        var session = new DawSession(new AudioEngine(), null, true, source.Session.Autosave, source.Session.ChannelPresets);
        // Set before opening, so samples load in the background and plugins load later instead of
        // blocking the open.
        session.Samples.BackgroundLoading = true;
        session.DeferPluginLoading = true;
        try {
            if (recovery is not null) session.Recover(recovery.AutosavePath, recovery.OriginalPath);
            else if (path is not null) session.Open(path);
            else if (session.Templates.DefaultProjectTemplate is not null) session.NewProject();
            var vm = new MainViewModel(session, source.Settings, source.SettingsStore, source.Plugins, _template.External, _template.License) { StartAudioOnOpen = source.StartAudioOnOpen };
            // The holder window only carries the content that AddView moves into the tab.
            var window = new MainWindow(true) { Workspace = this, DataContext = vm };
            var tab = AddView(window); Activate(tab); return tab;
        } catch { session.Dispose(); throw; }
    }

    /// <summary>
    /// Does nothing for unknown or already active tabs. On a real switch, owned windows are closed
    /// except application windows, message dialogs and busy windows, and the old project is
    /// suspended. The new one resumes only if the host is visible.
    /// </summary>
    public void Activate(ProjectTab tab) {
        if (!_projects.Contains(tab) || Active == tab) return;
        var old = Active;
        if (old is not null && old != tab) {
            foreach (var window in Host.OwnedWindows.ToArray()) if (window is not IApplicationWindow and not MessageDialog && window is not IBusyWindow { IsBusy: true }) window.Close();
            old.View.SuspendProject();
        }
        Active = tab;
        _template.External.SetTarget(tab.ViewModel);
        // Setting SelectedItem raises SelectionChanged, which would call Activate again without
        // the guard.
        _selecting = true; _tabs.SelectedItem = tab.Item; _selecting = false;
        ((AvaloniaObject)Host).ClearValue(MainWindow.TitleProperty); Host.Title = tab.ViewModel.Title;
        // The menu depends on the active project, so it is rebuilt per switch.
        tab.View.RebuildProjectMenu();
        if (Host.IsVisible) tab.View.ResumeProject();
        Host.OnProjectActivated(tab.ViewModel);
    }
    /// <summary>
    /// Wraps around in both directions: with three tabs, active index 0 and delta -1 gives (0 - 1 +
    /// 3) % 3 = 2.
    /// </summary>
    public void ActivateAdjacent(int delta) { if (_projects.Count > 0) Activate(_projects[(_projects.IndexOf(Active!) + delta + _projects.Count) % _projects.Count]); }

    /// <summary>
    /// Returns false if the tab is not open or the user keeps it. An active tab is suspended and
    /// Active cleared before removal, so the following Activate neither returns early nor suspends
    /// the removed tab. Closing the last tab creates a fresh project, so the window never stays
    /// empty.
    /// </summary>
    public async Task<bool> CloseAsync(ProjectTab tab) {
        if (!_projects.Contains(tab) || !await tab.View.ConfirmProjectDiscardAsync()) return false;
        var wasActive = Active == tab;
        if (wasActive) { tab.View.SuspendProject(); Active = null; }
        _selecting = true;
        _tabs.Items.Remove(tab.Item); _projects.Remove(tab);
        _selecting = false;
        tab.ViewModel.PropertyChanged -= tab.TitleHandler!;
        tab.View.ShutdownProject();
        if (_projects.Count == 0) NewProject();
        else if (wasActive) Activate(_projects[0]);
        UpdateStrip();
        return true;
    }

    /// <summary>
    /// The "single" class applies only with at most one project and the template's ProjectTabsMode
    /// set to "auto".
    /// </summary>
    private void UpdateStrip() => _tabs.Classes.Set("single", _projects.Count <= 1 && _template.ProjectTabsMode == "auto");

    /// <summary>
    /// Asks each project in turn and stops at the first refusal, leaving the window open; the host
    /// closes only after all have agreed. The list is copied because each confirmation awaits.
    /// </summary>
    internal async Task ConfirmCloseWindowAsync() {
        if (_closing) return;
        _closing = true;
        try {
            foreach (var project in _projects.ToArray()) if (!await project.View.ConfirmProjectDiscardAsync()) return;
            Host.CloseConfirmedWorkspace();
        } finally { _closing = false; }
    }

    /// <summary>
    /// External control is disposed first, then each project is unsubscribed and shut down, and the
    /// clipboard folder is removed.
    /// </summary>
    internal void Shutdown() {
        _template.External.Dispose();
        foreach (var p in _projects.ToArray()) { p.ViewModel.PropertyChanged -= p.TitleHandler!; p.View.ShutdownProject(); }
        _projects.Clear();
        DisposeClipClipboard();
    }

    /// <summary>
    /// Needs an open target, a different open source, and a source ProjectGeneration equal to the
    /// one recorded when the drag began, so a drag started before the source's project changed is
    /// rejected.
    /// </summary>
    private bool CanImport(ProjectTab target, ProjectTabDrag drag) => _projects.Contains(target) && _projects.FirstOrDefault(p => p.Id == drag.TabId) is { } source && source != target && source.ViewModel.Session.ProjectGeneration == drag.Generation;

    /// <summary>
    /// A single left press captures the pointer and records the start point and a payload; moving
    /// at least 6 pixels, measured as |dx| + |dy|, starts a ProjectTab drag. Example: moving by (4,
    /// 3) gives 7 and starts it. Release, lost capture or detach clear the state.
    /// </summary>
    private void AttachTabDrag(Control handle, ProjectTab tab) {
        IPointer? pointer = null;
        PointerPressedEventArgs? press = null;
        ProjectTabDrag? data = null;
        Point start = default;
        // Capture is released only if this handle still holds it.
        void Reset() { var captured = pointer; pointer = null; press = null; data = null; if (captured?.Captured == handle) captured.Capture(null); }
        handle.PointerPressed += (_, e) => {
            Reset();
            // Double clicks and other buttons never arm a drag.
            if (!e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed || e.ClickCount != 1) return;
            press = e; start = e.GetPosition(handle); pointer = e.Pointer;
            data = new(tab.Id, tab.ViewModel.Session.ProjectGeneration);
            pointer.Capture(handle);
        };
        handle.PointerReleased += (_, _) => Reset();
        // Capture is already gone here, so state is cleared without calling Capture.
        handle.PointerCaptureLost += (_, _) => { pointer = null; press = null; data = null; };
        handle.DetachedFromVisualTree += (_, _) => Reset();
        handle.PointerMoved += async (_, e) => {
            if (press is not { } original || data is not { } payload) return;
            // A move with the left button up abandons the pending drag.
            if (!e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed) { Reset(); return; }
            var delta = e.GetPosition(handle) - start;
            if (Math.Abs(delta.X) + Math.Abs(delta.Y) < 6) return;
            // State is cleared and capture released before the drag starts; the drag uses the
            // original press event.
            Reset();
            // Rechecked here because the tab may have closed or loaded another project since the
            // press.
            if (!_projects.Contains(tab) || tab.ViewModel.Session.ProjectGeneration != payload.Generation) return;
            try { await DragFormats.StartAsync(original, DragFormats.ProjectTab, payload); }
            catch (OperationCanceledException) { }
        };
    }

    public static bool Accepts(IDataTransfer data) => data.TryGetValue(DragFormats.ProjectClips) is not null || data.TryGetValue(DragFormats.ProjectTab) is not null || data.TryGetValue(DragFormats.ProjectTrack) is not null || data.TryGetValue(DragFormats.ArrangementClip) is not null || data.TryGetValue(DragFormats.SessionClip) is not null;

    /// <summary>
    /// Formats are tried in this order: project clips, whole tab, tracks, Arrangement clip, Session
    /// clip. A drop from the tab's own session returns false, clips land at the start marker, and
    /// the listed exception types become a failure message and false.
    /// </summary>
    public bool DropOnTab(ProjectTab tab, IDataTransfer data) {
        try {
            if (!_projects.Contains(tab)) return false;
            var session = tab.ViewModel.Session;
            if (data.TryGetValue(DragFormats.ProjectClips) is { } clips) {
                if (clips.Source == session) return false;
                return ImportClips(tab.ViewModel, clips, session.StartMarker);
            }
            if (data.TryGetValue(DragFormats.ProjectTab) is { } whole) {
                if (!CanImport(tab, whole)) return false;
                tab.ViewModel.Commands.Execute("workspace.importProjectTracks", new JsonObject { ["source"] = whole.TabId });
            } else if (data.TryGetValue(DragFormats.ProjectTrack) is { } track) {
                if (track.Source == session) return false;
                // One undo group for the whole drop. An id is skipped when it lies in the subtree
                // of another dragged id, since copying the parent already copies it. Example:
                // group 3 containing track 7, dragged as [3, 7], copies only 3.
                using (session.BeginUndoGroup("Copy Tracks from Project"))
                    foreach (var id in track.TrackIds.Where(id => !track.TrackIds.Any(parent => parent != id && track.Source.Project.Subtree(parent).Any(t => t.Id == id))))
                        session.CopyTrackFrom(track.Source, id);
            } else if (data.TryGetValue(DragFormats.ArrangementClip) is { Source: { } source } arrangement) {
                if (source == session) return false;
                session.CopyClipFrom(source, arrangement.TrackId, arrangement.ClipId, session.StartMarker);
            } else if (data.TryGetValue(DragFormats.SessionClip) is { Source: { } sessionSource } slot && sessionSource.SessionClip(slot.TrackId, slot.SceneId) is { } sessionClip) {
                // Reached only when the source slot still holds a clip; an empty slot falls
                // through to return false.
                if (sessionSource == session) return false;
                session.CopyClipFrom(sessionSource, slot.TrackId, sessionClip.Clip.Id, session.StartMarker);
            } else return false;
            tab.ViewModel.InfoText = "Copied from project"; return true;
        } catch (Exception e) when (e is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException or EngineException or CommandException) { tab.ViewModel.InfoText = "Project transfer failed: " + e.Message; return false; }
    }

    /// <summary>
    /// Every dialog.* command of every tab shows its dialog through this object.
    /// </summary>
    internal IActionMacroDialogs MacroDialogs { get; set; }
    /// <summary>
    /// Registers three asynchronous dialog commands that resolve to { path } or null, then attaches
    /// the macro workspace with two resolvers: one picks the tab a macro step lands in, the other
    /// maps a captured target back to its tab's view model by session identity.
    /// </summary>
    private void RegisterMacroWorkspace(ProjectTab tab) {
        var vm = tab.ViewModel;
        var hosted = new CommandParameter("title", CommandParamType.String, "Dialog title.", false);
        // Checked after trimming, so a title of only spaces throws.
        static string DialogTitle(CommandArgs a, string fallback) {
            var title = a.Has("title") ? a.String("title").Trim() : fallback;
            if (title.Length is < 1 or > 256) throw new ArgumentException("Dialog title must contain1..256 characters.");
            return title;
        }
        async Task<JsonNode?> ShowDialogAsync(ActionMacroDialogRequest request) {
            var path = await MacroDialogs.ShowAsync(request);
            return path is null ? null : new JsonObject { ["path"] = path };
        }
        vm.Commands.RegisterAsync(Info("dialog.openFile", "Choose Input File", hosted, new("filter", CommandParamType.String, "any, audio or midi.", false)), a => {
            var filter = a.Has("filter") ? a.String("filter") : "any";
            if (filter is not ("any" or "audio" or "midi")) throw new ArgumentException("Choose any, audio or midi.");
            return ShowDialogAsync(new(ActionMacroDialogType.OpenFile, DialogTitle(a, "Choose Input File"), filter, null, null));
        });
        vm.Commands.RegisterAsync(Info("dialog.selectFolder", "Choose Folder", hosted), a => ShowDialogAsync(new(ActionMacroDialogType.Folder, DialogTitle(a, "Choose Folder / Project"), "any", null, null)));
        // The extension must be 1 to 16 ASCII letters or digits. Without fileName the suggestion
        // is the project name plus extension, such as "Song.wav", and it must also be a plain 1 to
        // 240 character name without separators or null characters.
        vm.Commands.RegisterAsync(Info("dialog.saveFile", "Choose Output File", hosted, new("fileName", CommandParamType.String, "Suggested file name.", false), new("extension", CommandParamType.String, "Extension without dot; default wav.", false)), a => {
            var extension = a.Has("extension") ? a.String("extension") : "wav";
            if (extension.Length is < 1 or > 16 || extension.Any(c => !char.IsAsciiLetterOrDigit(c))) throw new ArgumentException("Extension must contain1..16 letters/digits without a dot.");
            var name = a.Has("fileName") ? a.String("fileName") : vm.Session.ProjectName + "." + extension;
            if (name.Length is < 1 or > 240 || name != Path.GetFileName(name) || name.IndexOfAny(['/', '\\', '\0']) >= 0) throw new ArgumentException("Suggested file name must be a plain name with1..240 characters.");
            return ShowDialogAsync(new(ActionMacroDialogType.SaveFile, DialogTitle(a, "Choose Output File"), "any", name, extension));
        });
        vm.AttachActionMacroWorkspace(tab.Id,
            (info, args, result) => {
                // For activateProject the destination is the requested id; for new or open project
                // it is the id in the command result; any other step goes to the active tab.
                var id = info.Id == "workspace.activateProject" ? args["id"]!.GetValue<string>() : result?["id"]?.GetValue<string>() ?? (Active ?? tab).Id;
                // Throws if the destination tab was closed after the step ran.
                var target = _projects.FirstOrDefault(p => p.Id == id) ?? throw new ArgumentException("The macro destination tab is no longer open.");
                return target.ViewModel.CaptureActionMacroTarget(target.Id);
            },
            target => _projects.FirstOrDefault(p => p.ViewModel.Session == target.Session)?.ViewModel ?? throw new ArgumentException("The macro project tab is no longer open."));
    }

    /// <summary>
    /// Metadata shared by the dialog commands: not allowed in scripts, Dialog macro boundary,
    /// Dialogs category.
    /// </summary>
    internal static CommandInfo Info(string id, string title, params CommandParameter[] parameters) => new(id, title, "Choose a local path; null cancels this macro. No model edits.", parameters, "{ path } or null", false) { AllowInScripts = false, MacroBoundary = ActionMacroBoundary.Dialog, Category = "Dialogs" };
}
