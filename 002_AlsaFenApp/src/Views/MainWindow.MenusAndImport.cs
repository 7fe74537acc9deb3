/*
 * Builds the main window's menus and sends file imports to the right handler. Menu builders return
 * portable MenuNode trees. ToNative turns these into the global native menu and ToMenuItem into
 * Avalonia controls, and a null node stands for a separator in both. Most entries send a named
 * command with a JsonObject of arguments to the view model's Execute, treat a null result as
 * failure and report success through InfoText. Start-screen New, template and Open requests reuse
 * an untouched active tab found through PristineTab, while dropped or picked project files go by
 * extension or package test to their importer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Interchange;

namespace AlsaFen.App.Views;

public partial class MainWindow
{
    /// <summary>Song structures, then the entries that add to the project.</summary>
    private MenuNode StructureGroup(MainViewModel vm)
    {
        // The structures are read once when the group is built, so the entries show the state at
        // that moment.
        var structures = vm.Session.Structures.All();
        // ToArray is needed so that presets.Length can be tested below; each entry sends
        // structure.apply with the structure's Id.
        var presets = structures.Where(t => !t.IsFactory).Select(t => Item(t.Name, () =>
        {
            vm.Execute("structure.apply", new JsonObject { ["id"] = t.Id });
        })).ToArray();
        var factory = structures.Where(t => t.IsFactory).Select(t => Item(t.Name, () =>
        {
            vm.Execute("structure.apply", new JsonObject { ["id"] = t.Id });
        }));
        var inserts = new List<MenuNode>();
        inserts.AddRange(factory);
        // Factory structures come first, and a separator goes between them and the user presets
        // only when presets exist, so there is never a doubled separator.
        if (presets.Length > 0) inserts.Add(null!);
        inserts.AddRange(presets);
        // This separator always divides the structure list from the Arranger entry.
        inserts.Add(null!);
        inserts.Add(Item("Markers / Arranger…", () => ArrangerWindow.ShowFor(HostWindow, vm)));
        return Group("Insert Song Structure", inserts.ToArray());
    }

    /// <summary>The transition effects, each generated with a length in bars, and their addition to the structure.</summary>
    private MenuNode TransitionGroup(MainViewModel vm)
    {
        // The drops value of the returned node is the count shown in the status text.
        var toStructure = Item("Add Transitions to Structure", () =>
        {
            var node = vm.Execute("fx.addToStructure");
            if (node is not null) vm.InfoText = $"Risers and impacts added to {node["drops"]} drop(s)";
        });
        // There is one entry per TransitionFx.Names index, followed by a separator and the
        // structure entry; the kind index selects both the name and the default length.
        return Group("Generate Transition",
            Enumerable.Range(0, TransitionFx.Names.Length).Select(kind =>
                Item($"{TransitionFx.Names[kind]}…", async () =>
                {
                    // The default bar count is formatted with the invariant culture, so it parses
                    // back unchanged below whatever the system locale is.
                    var input = await TextPrompt.ShowAsync(HostWindow!,
                        $"Generate {TransitionFx.Names[kind]}",
                        "Length in bars:",
                        DefaultBars(kind).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    // A null input ends the action without any message.
                    if (input is null) return;
                    // Commas become dots before the invariant parse, so "7,5" and "7.5" both give
                    // 7.5 bars; "1,000" becomes "1.000" and gives 1; text such as "eight" fails
                    // and only the hint is shown.
                    if (!double.TryParse(input.Replace(',', '.'),
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var bars))
                    { vm.InfoText = "Enter the length in bars, e.g. 8."; return; }
                    // The status shows bars with at most two decimals, so 7.5 prints as 7.5 and
                    // 8.0 as 8.
                    if (vm.Execute("fx.generate", new JsonObject
                        {
                            ["kind"] = TransitionFx.Names[kind],
                            ["bars"] = bars
                        }) is not null)
                        vm.InfoText = $"{TransitionFx.Names[kind]} · {bars:0.##} bars — a Riser note on its track (edit the Riser to change the sound)";
                }))
            .Concat(new MenuNode?[] { null, toStructure })
            .ToArray()!);
    }

    /// <summary>
    /// A new, in-memory project on a project template: in a new tab of the workspace,
    /// otherwise in place of the open project once its changes may be discarded.
    /// </summary>
    private async Task NewFromTemplateAsync(string id)
    {
        var viewModel = ViewModel;
        // Nothing happens when no view model is attached.
        if (viewModel is null) return;
        var target = viewModel;
        // With a workspace the template goes into a fresh tab and the current project is
        // untouched; without one, the current project is replaced, so discarding must be confirmed
        // and its autosave cleared first.
        if (Workspace is { } tabs) target = tabs.NewProject().ViewModel;
        else
        {
            if (!await ConfirmDiscardAsync()) return;
            viewModel.Session.ClearAutosave();
        }
        // The same command runs on either the new tab's view model or the current one.
        target.Execute("template.newProject", new JsonObject { ["id"] = id });
    }

    /// <summary>
    /// The active tab when its project is untouched: no file, no changes.
    /// </summary>
    private ProjectTab? PristineTab
    {
        get
        {
            var tab = Workspace?.Active;
            var session = tab?.ViewModel.Session;
            // A tab counts as pristine only with no ProjectPath and no unsaved changes; a missing
            // workspace or active tab gives null.
            return session is { ProjectPath: null, IsDirty: false } ? tab : null;
        }
    }

    /// <summary>
    /// The start screen's New: an untouched project is kept; otherwise a new one is made.
    /// </summary>
    internal void StartNewProject()
    {
        // Nothing happens when the active tab is already untouched, so repeated New clicks do not
        // pile up empty tabs.
        if (PristineTab is null) _ = ActiveView.NewProjectAsync();
    }

    /// <summary>The start screen's From Template — <see cref="NewFromTemplateAsync"/>.</summary>
    internal void StartFromTemplate(string id)
    {
        // An untouched tab receives the template directly, with no discard prompt and no extra
        // tab; otherwise the regular NewFromTemplateAsync path runs.
        if (PristineTab is { } tab)
            tab.ViewModel.Execute("template.newProject", new JsonObject { ["id"] = id });
        else _ = ActiveView.NewFromTemplateAsync(id);
    }

    /// <summary>
    /// The start screen's Open: the project opens in the active view, an Ableton Live set or a
    /// DAWproject is imported as a drop is; the empty tab it leaves behind is closed.
    /// </summary>
    internal async Task OpenFromStartAsync(string path)
    {
        // The pristine tab is captured before opening, because opening can change which tab is
        // active.
        var pristine = PristineTab;
        // The extension decides: .als goes to the Ableton importer, .dawproject to the DAWproject
        // importer, and anything else opens as a native project.
        await (IsAbletonSet(path) ? ActiveView.ImportAbletonAsync(path)
            : IsDawProject(path) ? ActiveView.ImportDawProjectAsync(path) : ActiveView.OpenProjectAsync(path));
        // The earlier empty tab is closed only if it still exists, is no longer active and is
        // still untouched; if the open reused that tab or left it active, it stays.
        if (pristine is not null && Workspace is { } tabs
                                 && tabs.Projects.Contains(pristine) && tabs.Active != pristine
                                 && pristine.ViewModel.Session is { ProjectPath: null, IsDirty: false })
            await tabs.CloseAsync(pristine);
    }

    private async Task SaveProjectTemplateAsync(MainViewModel vm)
    {
        var choice = await TemplateSaveDialog.ShowAsync(HostWindow!, "Save as Project Template",
            vm.Session.ProjectName, project: true);
        // A null choice ends without saving.
        if (choice is null) return;
        // A null result from template.saveProject means nothing was saved, so neither the status
        // nor the menu changes.
        if (vm.Execute("template.saveProject", new JsonObject
            {
                ["name"] = choice.Name,
                ["includeClips"] = choice.IncludeClips,
                ["makeDefault"] = choice.MakeDefault
            }) is null) return;
        vm.InfoText = $"Saved project template “{choice.Name}”";
        // The project menu is rebuilt only after a successful save.
        RebuildProjectMenu();
    }

    /// <summary>
    /// This is true only when keyboard focus is on a PianoRoll; a missing FocusManager gives false.
    /// </summary>
    private bool RollFocused => HostWindow.FocusManager?.GetFocusedElement() is PianoRoll;

    /// <summary>
    /// Native text-edit commands: on a focused text box they go to it, otherwise the app.
    /// </summary>
    private Action TextOr(Action<TextBox> text, Action action) => () =>
    {
        // Focus is checked when the action runs, not when the menu is built, so the target follows
        // the current focus.
        if (HostWindow.FocusManager?.GetFocusedElement() is TextBox box)
            text(box);
        else
            action();
    };

    /// <summary>
    /// The arrangement's context menu.
    /// </summary>
    public ContextMenu ArrangementMenu(MainViewModel vm, TrackViewModel? track)
    {
        // These are disabled items with the menuTitle class, used as section headings inside the
        // menu.
        MenuItem Title(string text) => new()
        {
            Header = text,
            IsEnabled = false,
            Classes = { "menuTitle" }
        };

        // This is a horizontal row that holds a set of grid tab buttons.
        StackPanel Row() => new()
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 3
        };

        var keys = vm.KeyCommands;
        // This single action target, bound to this window and view model, serves the entries
        // below.
        var actions = new MenuActions { window = this, vm = vm };
        var timeline = vm.Timeline;
        var menu = new ContextMenu();
        menu.Items.Add(Item("Add Audio Track", actions.CreateAudioTrack));
        menu.Items.Add(Item("Add MIDI Track", actions.CreateMidiTrack));
        var selection = vm.Session.TimeSelection;
        // This entry is shown only for a MIDI track that is part of the time selection; the clip
        // spans the selection, so From 8 and To 12 give start 8 and length 4.
        if (selection is not null && track is { IsMidi: true } && selection.TrackIds.Contains(track.Id))
            menu.Items.Add(Item("Create MIDI Clip in Selection",
                () => vm.Execute("clip.create", new JsonObject { ["trackId"] = track!.Id, ["start"] = selection.From, ["length"] = selection.To - selection.From })));
        if (track is { IsMidi: true })
        {
            // The selection counts only when it includes this track.
            var onTrack = vm.Session.TimeSelection is { } patternSelection
                          && patternSelection.TrackIds.Contains(track.Id)
                          ? patternSelection : null;
            // Without such a selection the pattern starts at the start marker and is one bar long,
            // for example 4 in 4/4; with one, it fills the selection.
            var start = onTrack?.From ?? vm.Session.StartMarker;
            var length = onTrack is null ? vm.Timeline.Signature.BeatsPerBar
                                         : onTrack.To - onTrack.From;
            menu.Items.Add(Item("Insert Pattern Clip",
                () => vm.Execute("pattern.create", new JsonObject { ["trackId"] = track.Id, ["start"] = start, ["length"] = length })));
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Cut Time", actions.CutTime, false, "edit.cutTime"));
        menu.Items.Add(Item("Copy Time", actions.CopyRange, false, "edit.copyRange"));
        menu.Items.Add(Item("Paste Time", actions.PasteTime, false, "edit.pasteTime"));
        menu.Items.Add(Item("Duplicate Time", actions.DuplicateTime, false, "edit.duplicateTime"));
        menu.Items.Add(Item("Delete Time", actions.DeleteTime, false, "edit.deleteTime"));
        if (track is not null)
            menu.Items.Add(Item("Consolidate", actions.Consolidate, false, "clip.consolidate"));
        menu.Items.Add(new Separator());
        // The header flips with the loop state as it was when the menu was built.
        menu.Items.Add(Item(timeline.Loop.Enabled ? "Deactivate Loop" : "Activate Loop",
            actions.ToggleLoop, false, "transport.loop"));
        // This entry is shown checked only when looping is on and skip is set.
        menu.Items.Add(Item("Skip Loop Region", actions.ToggleLoopSkip,
            timeline.Loop.Enabled && timeline.Loop.Skip, "transport.skipLoop"));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Snap to Grid", () => timeline.SnapToGrid = !timeline.SnapToGrid,
            timeline.SnapToGrid, "grid.snap"));
        menu.Items.Add(Item("Snap to Zero Crossing", () => timeline.SnapToZeroCrossing = !timeline.SnapToZeroCrossing,
            timeline.SnapToZeroCrossing, "grid.zeroCrossing"));
        menu.Items.Add(Title("Adaptive Grid:"));
        var adaptiveRow = Row();
        // There is one tab per adaptive level, and a tab is active only when the grid is adaptive
        // and set to that level.
        for (var level = 0; level < TimelineState.AdaptiveNames.Length; level++)
        {
            // The level is copied on each pass so that each click handler sets its own level;
            // capturing the shared for-loop variable would give every handler the final value.
            var l = level;
            adaptiveRow.Children.Add(SnapTab(TimelineState.AdaptiveNames[l], $"AdaptiveGrid{l}",
                timeline.AdaptiveGrid && timeline.AdaptiveLevel == l, 0, () => timeline.AdaptiveLevel = l));
        }
        menu.Items.Add(new MenuItem { Header = adaptiveRow, Name = "AdaptiveGridButtons", Padding = new Avalonia.Thickness(8, 2) });
        menu.Items.Add(Title("Fixed Grid:"));
        var fixedRow = Row();
        var fixedGrid = new Avalonia.Controls.StackPanel { Spacing = 3, Margin = new Avalonia.Thickness(0, 2) };
        for (var i = 0; i < TimelineState.FixedChoices.Length; i++)
        {
            var (name, beats) = TimelineState.FixedChoices[i];
            // A new row starts where a positive Beats value follows a negative one, so Beats -2
            // followed by 1 splits the tabs into two rows at that point.
            if (i > 0 && beats > 0 && TimelineState.FixedChoices[i - 1].Beats < 0)
            {
                fixedGrid.Children.Add(fixedRow);
                fixedRow = Row();
            }
            var index = i;
            // A fixed tab is active only when the adaptive grid is off; tabs with negative Beats
            // are 52 wide, the others 40.
            fixedRow.Children.Add(SnapTab(name, $"FixedGrid{index}",
                !timeline.AdaptiveGrid && timeline.FixedIndex == index,
                beats < 0 ? 52 : 40, () => timeline.FixedIndex = index));
        }
        // The last row is added after the loop, because inside it a row is added only when a break
        // is found.
        fixedGrid.Children.Add(fixedRow);
        menu.Items.Add(new MenuItem { Header = fixedGrid, Name = "FixedGridButtons", Padding = new Avalonia.Thickness(8, 0) });
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Narrow Grid", timeline.NarrowGrid, false, "grid.narrow"));
        menu.Items.Add(Item("Widen Grid", timeline.WidenGrid, false, "grid.widen"));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Triplet Grid", () => timeline.TripletGrid = !timeline.TripletGrid,
            timeline.TripletGrid, "grid.triplet"));
        return menu;
    }

    private void ZoomHorizontal(MainViewModel vm, double factor)
    {
        // In the detail view the shortcuts zoom the opened clip; otherwise the project zoom.
        if (_detailFocused && Detail.ZoomClip(factor)) return;
        // A focused detail view that can zoom its clip takes the shortcut instead, so the project
        // zoom below is skipped.
        var width = Lanes.Bounds.Width;
        var pivot = vm.Timeline.X(vm.Timeline.PlayheadBeat);
        // If the playhead is outside the lanes, the middle is used instead, so a width of 800 with
        // the playhead at -50 zooms around 400.
        if (pivot < 0 || pivot > width) pivot = width / 2;
        vm.Timeline.ZoomAround(pivot, factor);
    }

    private void ZoomFull(MainViewModel vm)
    {
        // A clip open in a focused detail view gets the fit instead; otherwise the whole project
        // is fitted.
        if (_detailFocused && Detail.ZoomClip(1, true)) return;
        // This is the end of the last clip, or 0 when there are no clips.
        var end = vm.Session.Project.Tracks
            .SelectMany(t => t.Clips).Select(c => c.End).DefaultIfEmpty(0).Max();
        // The whole arrangement, the loop and at least four bars, with a 5% margin.
        if (vm.Timeline.Loop.Enabled) end = Math.Max(end, vm.Timeline.Loop.End);
        // This enforces at least four bars, which is 16 beats in 4/4.
        end = Math.Max(end, 4 * vm.Timeline.Signature.BeatsPerBar);
        // A lane width of 0 or less would give a zero or negative zoom, so nothing changes.
        if (Lanes.Bounds.Width <= 0) return;
        // For example, an end of 100 beats and a width of 1050 give 1050 / 105 = 10 pixels per
        // beat, leaving 5 beats of room at the right.
        vm.Timeline.PixelsPerBeat = Lanes.Bounds.Width / (end * 1.05);
        // The view scrolls back so that the fit begins at beat 0.
        vm.Timeline.OffsetBeats = 0;
    }

    /// <summary>A portable menu node as a native menu item (macOS global menu).</summary>
    private static NativeMenuItemBase ToNative(MenuNode node, KeyCommands keys)
    {
        // A null node stands for a separator.
        if (node is null) return new NativeMenuItemSeparator();
        // The header is localized here, while ToMenuItem uses it as given.
        var item = new NativeMenuItem(Localization.T(node.Header))
        {
            // Render-only: Avalonia's KeyResolver matches a NativeMenuItem's
            // Gesture in the window's InputRoot KeyDown handler, so assigning the
            // editable binding would fire every command — including ones bound to
            // plain keys — once per native menu while that window is focused.
            Gesture = node.CommandId is { } id ? keys.GestureText(id) is { } text
                                                && KeyCommands.HasCommandModifier(text)
                ? KeyCommands.ToKeyGesture(text) : null : null
        };
        // A node with children becomes a submenu and its action is ignored; a leaf gets its action
        // on Click.
        if (node.Children is { } children)
        {
            item.Menu = new NativeMenu();
            foreach (var child in children) item.Menu.Items.Add(ToNative(child, keys));
        }
        else if (node.Action is { } action)
            item.Click += (_, _) => action();
        return item;
    }

    /// <summary>A portable menu node as an Avalonia menu control.</summary>
    private static Control ToMenuItem(MenuNode node, KeyCommands keys)
    {
        if (node is null) return new Separator();
        // Here the gesture is assigned for any node with a command id, with no modifier check as
        // on the native path.
        var item = new MenuItem { Header = node.Header, InputGesture = node.CommandId is { } id ? keys.Gesture(id) : null };
        if (node.Children is { } children)
            foreach (var child in children) item.Items.Add(ToMenuItem(child, keys));
        else if (node.Action is { } action)
            item.Click += (_, _) => action();
        return item;
    }

    private static void SetTheme(MainViewModel vm, string theme) =>
        vm.Execute("preferences.setTheme", new JsonObject { ["theme"] = theme });

    /// <summary>"Smart Tempo": tempo detection and the two directions of adaptation.</summary>
    private static MenuItem SmartTempoMenu(MainViewModel vm, ulong trackId, ulong clipId, bool reversed)
    {
        MenuItem Entry(string header, Action action)
        {
            var entry = new MenuItem { Header = header };
            entry.Click += (_, _) => action();
            return entry;
        }
        // The whole submenu is disabled for a reversed clip.
        var item = new MenuItem { Header = "Smart Tempo", IsEnabled = !reversed };
        item.Items.Add(Entry("Detect Tempo", () =>
        {
            // Any result that is not a JsonObject, including null, is reported as no steady beat.
            var node = vm.Execute("clip.detectTempo", new JsonObject
            {
                ["trackId"] = trackId,
                ["clipId"] = clipId
            }) as JsonObject;
            if (node is null)
            {
                vm.InfoText = "Smart Tempo: no steady beat in this clip.";
                return;
            }
            // The reads assume the result carries segments, bpm, confidence and varies. Confidence
            // is a fraction, so 0.87 shows as 87%, and segment tempos are listed only when varies
            // is true, for example "120 → 128".
            var segments = node["segments"]!.AsArray();
            vm.InfoText = $"Smart Tempo: {(double)node["bpm"]!:0.##} BPM, confidence {(double)node["confidence"]! * 100:0}%"
                + ((bool)node["varies"]!
                    ? $", {segments.Count} tempo segments ({string.Join(" → ", segments.Select(
                        s => ((double)s!["bpm"]!).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)))})"
                    : "");
        }));
        item.Items.Add(Entry("Adapt Project Tempo to Clip", () =>
        {
            // Mode "project" makes the project follow the clip; the status mentions a tempo map
            // when varies is true.
            var node = vm.Execute("clip.smartTempo", new JsonObject
            {
                ["trackId"] = trackId,
                ["clipId"] = clipId,
                ["mode"] = "project"
            });
            if (node is not null)
                vm.InfoText = $"Project follows the clip: {(double)node["bpm"]!:0.##} BPM{((bool)node["varies"]! ? " with a tempo map" : "")}";
        }));
        item.Items.Add(Entry("Adapt Clip to Project Tempo", () =>
        {
            // Mode "audio" warps the clip to the project, and the status reports the bpm returned
            // for the clip.
            var node = vm.Execute("clip.smartTempo", new JsonObject
            {
                ["trackId"] = trackId,
                ["clipId"] = clipId,
                ["mode"] = "audio"
            });
            if (node is not null)
                vm.InfoText = $"Clip warped to the project from {(double)node["bpm"]!:0.##} BPM";
        }));
        ToolTip.SetTip(item, "Detect the clip's tempo and beats; the project follows the clip (tempo or tempo map) or the clip follows the project (warp markers on the beats).");
        return item;
    }

    /// <summary>A new project: a new tab in the workspace, otherwise in place of the open project.</summary>
    private async Task NewProjectAsync()
    {
        // With a workspace a new tab opens and the current project is left as it is.
        if (Workspace is { } tabs) { tabs.NewProject(); return; }
        var viewModel = ViewModel;
        // Without a workspace the open project is replaced, so discarding must be confirmed and
        // its autosave cleared before project.new runs.
        if (viewModel is null || !await ConfirmDiscardAsync()) return;
        viewModel.Session.ClearAutosave();
        viewModel.Execute("project.new");
    }

    /// <summary>
    /// A file drop onto the window: a project from another DAW is imported; other files
    /// come onto the lanes at the drop position.
    /// </summary>
    private Task DropFilesAsync(MainViewModel vm, IReadOnlyList<string> files, TrackViewModel? track, double beat)
    {
        // The checks run in this order and only one file, the first of the first matching kind, is
        // imported; dropping a .als and a .wav imports only the set.
        if (files.FirstOrDefault(IsAbletonSet) is { } set) return ImportAbletonAsync(set);
        if (files.FirstOrDefault(IsDawProject) is { } daw) return ImportDawProjectAsync(daw);
        if (files.FirstOrDefault(LogicProjectReader.IsPackagePath) is { } logic) return ImportLogicProjectAsync(logic, false);
        if (files.FirstOrDefault(BitwigProjectReader.IsProjectFile) is { } bitwig) return ImportBitwigAsync(bitwig);
        // All files are placed at the drop track and beat only when none of them is a recognised
        // project.
        return vm.ImportFilesAsync(files, track, beat);
    }

    public static bool IsAbletonSet(string path) =>
        path.EndsWith(".als", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The project an Ableton drop or pick points at: the file itself, or — dropping an
    /// Ableton project folder — its most recently saved Set.
    /// </summary>
    public static string? AbletonSetIn(string path)
    {
        // A .als path is returned only if the file exists; a folder yields its .als file with the
        // latest write time, or null when it has none.
        if (IsAbletonSet(path)) return File.Exists(path) ? path : null;
        if (!Directory.Exists(path)) return null;
        // Only the folder itself is searched, and the Where keeps just names that really end in
        // .als, which the search pattern alone may not guarantee.
        return Directory.EnumerateFiles(path, "*.als")
            .Where(IsAbletonSet)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    public static bool IsDawProject(string path) =>
        path.EndsWith(".dawproject", StringComparison.OrdinalIgnoreCase);

    /// <summary>The interchange menu item.</summary>
    private Task ImportDawProjectAsync(string? path = null) => ImportProjectFileAsync(path,
        "Import DAWproject", "DAWproject", "*.dawproject",
        "project.importDawProject");

    /// <summary>
    /// The confirmed flag is passed through unchanged to the shared importer.
    /// </summary>
    private Task ImportBitwigAsync(string? path = null, bool confirmed = false) => ImportProjectFileAsync(path,
        "Import Bitwig Project", "Bitwig Project", "*.bwproject",
        "project.importBitwig", confirmed);

    public static bool IsCubaseProject(string path) =>
        path.EndsWith(".cpr", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Besides the usual arguments, this call passes a note, as a named argument, about reaching
    /// the same content through DAWproject.
    /// </summary>
    private Task ImportCubaseAsync(string? path = null, bool confirmed = false) => ImportProjectFileAsync(path,
        "Import Cubase Project", "Cubase Project", "*.cpr",
        "project.importCubase", confirmed: confirmed,
        note: "Cubase 14 and later can also export DAWproject (File → Export → DAWproject). File → Import DAWproject reads it; compare the two when something is missing here.");
}
