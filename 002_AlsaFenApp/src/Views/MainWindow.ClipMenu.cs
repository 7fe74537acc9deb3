/*
 * Builds the right-click menus for arrangement clips and the automation quick menu, and sends
 * keyboard-command actions such as duplicate, split, delete, strip silence and MIDI clip insertion
 * to whichever editor has focus. It also keeps the horizontal scroll bar in line with the
 * timeline. Most actions end in vm.Execute with a command name and a JsonObject carrying track and
 * clip ids. Menu handlers capture the track and clip they were built for. The command helpers
 * choose their target by checking focus fields such as _clipFocused, _detailFocused and
 * _deviceFocused in a fixed priority order.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Layout;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;
using System.Collections.Immutable;
using System.Text.Json.Nodes;

namespace AlsaFen.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a new menu on each call, with items that depend on the clip's runtime type. Every
    /// clip gets the common edit items. A MidiClipModel adds pattern conversion, and an
    /// AudioClipModel adds the audio processing items. Track render items, the explain item and
    /// Delete always come last.
    /// </summary>
    public ContextMenu ClipMenu(MainViewModel vm, TrackViewModel track, ClipModel clip)
    {
        // Holds owner, view model, track and clip for handlers that need more than one Execute
        // call, such as rename, color choice and fades.
        var actions = new ClipMenuActions { owner = this, vm = vm, track = track, clip = clip };
        var rename = new MenuItem { Header = "Rename…" };
        rename.Click += (_, _) => actions.RenameClip();
        var duplicate = new MenuItem { Header = "Duplicate", InputGesture = new KeyGesture(Key.D, CommandKey) };
        duplicate.Click += (_, _) => vm.Execute("clip.duplicate", new JsonObject { ["trackId"] = track.Id, ["clipId"] = clip.Id });
        var split = new MenuItem { Header = "Split at Insert Marker", InputGesture = new KeyGesture(Key.E, CommandKey) };
        // The lambda reads vm.Session.StartMarker when it is clicked, not when the menu is built,
        // so the split uses the marker's position at click time.
        split.Click += (_, _) => vm.Execute("clip.split", new JsonObject { ["trackId"] = track.Id, ["clipId"] = clip.Id, ["beat"] = vm.Session.StartMarker });
        var consolidate = new MenuItem { Header = "Consolidate", InputGesture = new KeyGesture(Key.J, CommandKey) };
        consolidate.Click += (_, _) => vm.Execute("clip.consolidateRange", new JsonObject { ["trackId"] = track.Id, ["clipId"] = clip.Id });
        var delete = new MenuItem { Header = "Delete", InputGesture = new KeyGesture(Key.Delete) };
        delete.Click += (_, _) => vm.Execute("clip.delete", new JsonObject { ["trackId"] = track.Id, ["clipId"] = clip.Id });
        var color = new MenuItem { Header = "Color" };
        var sameColor = new MenuItem { Header = "Track Color" };
        // A null color marks the Track Color entry and sets it apart from the palette entries
        // below.
        sameColor.Click += new ClipColorItem { color = null, menu = actions }.OnClick;
        color.Items.Add(sameColor);
        foreach (var choice in TrackColors.Palette)
        {
            var item = new MenuItem { Header = choice };
            // Each palette string serves as both the header and the parsed brush color, so every
            // entry must be a string Color.Parse accepts, or building the menu throws.
            item.Icon = new Border { Width = 14, Height = 14, Background = new SolidColorBrush(Color.Parse(choice)) };
            item.Click += new ClipColorItem { color = choice, menu = actions }.OnClick;
            color.Items.Add(item);
        }
        var items = new ContextMenu { Items = { rename, duplicate, split, consolidate, color } };
        var midi = clip as MidiClipModel;
        if (midi is not null)
        {
            // The header and the "pattern" flag both come from whether the clip has a Pattern when
            // the menu is built. True asks for conversion to a pattern, and false asks for
            // conversion back to plain MIDI.
            var pattern = new MenuItem { Header = midi.Pattern is null ? "Convert to Pattern (Quantize)" : "Convert Pattern to MIDI" };
            pattern.Click += (_, _) => vm.Execute("pattern.convert", new JsonObject { ["trackId"] = track.Id, ["clipId"] = clip.Id, ["pattern"] = midi.Pattern is null });
            items.Items.Add(pattern);
        }
        var copy = new MenuItem { Header = "Copy to Session" };
        // Adds one submenu item per scene. With no scenes, Copy to Session is still added but has
        // no children.
        foreach (var scene in vm.Session.Scenes)
        {
            var item = new MenuItem { Header = scene.Name };
            item.Click += (_, _) => vm.Execute("session.fromArrangement", new JsonObject { ["trackId"] = track.Id, ["clipId"] = clip.Id, ["sceneId"] = scene.Id });
            copy.Items.Add(item);
        }
        items.Items.Add(copy);
        // The property pattern limits this item to audio clips whose GainEnvelope has at least one
        // entry.
        if (clip is AudioClipModel { GainEnvelope.Count: > 0 })
        {
            var reset = new MenuItem { Header = "Reset Range Volumes" };
            reset.Click += (_, _) => vm.Execute("clip.resetGainEnvelope", new JsonObject { ["trackId"] = track.Id, ["clipId"] = clip.Id });
            items.Items.Add(reset);
        }
        var audioMode = clip as AudioClipModel;
        if (audioMode is not null)
        {
            AddCrossfadeMenu(items, vm, track, audioMode);
            var sampler = new MenuItem { Header = "Convert to Sampler" };
            sampler.Click += (_, _) => vm.Execute("clip.toSampler", new JsonObject { ["trackId"] = track.Id, ["clipId"] = clip.Id });
            items.Items.Add(sampler);
            items.Items.Add(DeconstructItem(vm, track.Id, clip.Id));
            items.Items.Add(StemsMenu(vm, track.Id, clip.Id));
            items.Items.Add(DrumsMenu(vm, track.Id, clip.Id));
            items.Items.Add(BassMenu(vm, track.Id, clip.Id));
            items.Items.Add(ChordsMenu(vm, track.Id, clip.Id));
            // Each toggle shows the model's state at build time. Its click sends the negation of
            // the property read at click time. setPitch resends the current PitchSemitones so that
            // only the repitch flag changes.
            var repitch = new MenuItem { Header = "Repitch (pitch changes duration)", ToggleType = MenuItemToggleType.CheckBox, IsChecked = audioMode.Repitch };
            repitch.Click += (_, _) => vm.Execute("clip.setPitch", new JsonObject { ["trackId"] = track.Id, ["clipId"] = clip.Id, ["pitch"] = audioMode.PitchSemitones, ["repitch"] = !audioMode.Repitch });
            var stretch = new MenuItem { Header = "Stretch (resize without changing pitch)", ToggleType = MenuItemToggleType.CheckBox, IsChecked = audioMode.Stretch };
            stretch.Click += (_, _) => vm.Execute("clip.setStretch", new JsonObject { ["trackId"] = track.Id, ["clipId"] = clip.Id, ["enabled"] = !audioMode.Stretch });
            // Formant is enabled only when neither VariAudio nor Repitch is on. For example, with
            // Repitch true the item is shown but disabled.
            var preservesPitch = !audioMode.VariAudio && !audioMode.Repitch;
            var formant = new MenuItem { Header = "Formant (keep timbre when transposing)", ToggleType = MenuItemToggleType.CheckBox, IsChecked = audioMode.FormantPreserved, IsEnabled = preservesPitch };
            formant.Click += (_, _) => vm.Execute("clip.setFormant", new JsonObject { ["trackId"] = track.Id, ["clipId"] = clip.Id, ["enabled"] = !audioMode.FormantPreserved });
            // On an Avalonia MenuItem, InputGesture only shows the shortcut text. It does not bind
            // the key.
            var reverse = new MenuItem { Header = "Reverse Clip", InputGesture = new KeyGesture(Key.R, KeyModifiers.None), ToggleType = MenuItemToggleType.CheckBox, IsChecked = audioMode.Reverse };
            reverse.Click += (_, _) => vm.Execute("clip.setReverse", new JsonObject { ["trackId"] = track.Id, ["clipId"] = clip.Id, ["reverse"] = !audioMode.Reverse });
            items.Items.Add(repitch);
            items.Items.Add(stretch);
            items.Items.Add(formant);
            items.Items.Add(reverse);
            items.Items.Add(SmartTempoMenu(vm, track.Id, clip.Id, audioMode.Reverse));
            var fades = new MenuItem { Header = "Set Fades…" };
            fades.Click += (_, _) => actions.SetFades();
            items.Items.Add(fades);
            var tuneSelected = new MenuItem { Header = "Tune Selected Audio to Root", IsEnabled = vm.CanEditAudio };
            // The returned task is discarded, so the menu closes at once and nothing here observes
            // the task's completion or failure.
            tuneSelected.Click += (_, _) => _ = vm.TuneAudioSelectionAsync();
            var matchSelected = new MenuItem { Header = "Match Selected Audio RMS", IsEnabled = vm.CanEditAudio };
            matchSelected.Click += (_, _) => _ = vm.MatchSelectedClipLevelsAsync();
            items.Items.Add(tuneSelected);
            items.Items.Add(matchSelected);
            // SelectedClips holds (track id, clip id) tuples. This extra item appears only when
            // two or more clips are selected and the clicked clip is one of them.
            if (vm.Session.SelectedClips.Count > 1 && vm.Session.SelectedClips.Contains((track.Id, clip.Id)))
            {
                var matchSelectedClips = new MenuItem { Header = "Match Selected Clip Levels (RMS)", IsEnabled = vm.CanEditAudio };
                matchSelectedClips.Click += (_, _) => _ = vm.MatchSelectedClipLevelsAsync();
                items.Items.Add(matchSelectedClips);
            }
            // Disabled on frozen tracks as well as when audio editing is unavailable.
            var matchTrack = new MenuItem { Header = "Match Clip Levels on Track (RMS)", IsEnabled = vm.CanEditAudio && !track.IsFrozen };
            matchTrack.Click += (_, _) => _ = vm.MatchClipLevelsOnTrackAsync(track.Id);
            items.Items.Add(matchTrack);
            var sliceShuffle = new MenuItem { Header = "Slice and Shuffle" };
            // The label shows the grid at build time. SliceShuffle reads GridStep again at click
            // time.
            var sliceGrid = new MenuItem { Header = "By Grid (" + vm.Timeline.GridLabel + ")" };
            sliceGrid.Click += (_, _) => SliceShuffle(vm, track, clip, "grid");
            var sliceTransients = new MenuItem { Header = "By Transients" };
            sliceTransients.Click += (_, _) => SliceShuffle(vm, track, clip, "transients");
            sliceShuffle.Items.Add(sliceGrid);
            sliceShuffle.Items.Add(sliceTransients);
            sliceShuffle.Items.Add(new Separator());
            var sliceOptions = new MenuItem { Header = "Options…" };
            // GridStep() is evaluated inside the lambda, so the options window opens with the grid
            // that is current when it is clicked.
            sliceOptions.Click += (_, _) => SliceShuffleWindow.ShowFor(HostWindow, vm, track.Id, clip.Id, clip.Name, vm.Timeline.GridStep());
            var sliceToSampler = new MenuItem { Header = "Slice to Sampler" };
            sliceToSampler.Click += (_, _) => vm.Execute("clip.sliceToSampler", new JsonObject { ["trackId"] = track.Id, ["clipId"] = clip.Id });
            sliceShuffle.Items.Add(sliceOptions);
            sliceShuffle.Items.Add(sliceToSampler);
            items.Items.Add(sliceShuffle);
            var strip = new MenuItem { Header = "Strip Silence…" };
            strip.Click += (_, _) => StripSilenceWindow.ShowFor(HostWindow, vm, track.Id, clip.Id, clip.Name);
            items.Items.Add(strip);
        }
        items.Items.Add(new Separator());
        // Track-level render items and the explain item are appended to every clip menu, after a
        // separator.
        foreach (var item in TrackHeaderView.RenderItems(track))
            items.Items.Add(item);
        items.Items.Add(TrackHeaderView.ExplainItem(track));
        items.Items.Add(new Separator());
        items.Items.Add(delete);
        return items;
    }
    /// <summary>
    /// Mode is "grid" or "transients" as called from ClipMenu. The current grid step is sent in
    /// both modes.
    /// </summary>
    static void SliceShuffle(MainViewModel vm, TrackViewModel track, ClipModel clip, string mode)
    {
        var args = new JsonObject
        {
            ["trackId"] = track.Id,
            ["clipId"] = clip.Id,
            ["mode"] = mode,
            ["grid"] = vm.Timeline.GridStep(),
        };
        vm.Execute("clip.sliceShuffle", args);
    }
    /// <summary>
    /// False when the window has no FocusManager, so the arrangement handlers below then take over.
    /// </summary>
    bool PianoRollFocused => HostWindow.FocusManager?.GetFocusedElement() is PianoRoll;
    void DuplicateSelection(MainViewModel vm)
    {
        // Piano roll focus takes priority. Without it, the selected arrangement clip is
        // duplicated. With neither, nothing happens.
        if (PianoRollFocused) { vm.Editor.DuplicateSelected(); return; }
        if (vm.Session.SelectedClip is { } sel)
            vm.Execute("clip.duplicate", new JsonObject { ["trackId"] = sel.Track, ["clipId"] = sel.Clip });
    }
    void SplitSelectedClip(MainViewModel vm)
    {
        // The audio editor's own split is used only when the detail view has focus, the clip view
        // is showing and the editor holds a clip. Otherwise the selected clip is split at the
        // start marker.
        if (_detailFocused && vm.ShowClip && vm.AudioEditor.HasClip) { vm.AudioEditor.Split(); return; }
        if (vm.Session.SelectedClip is { } sel)
            vm.Execute("clip.split", new JsonObject { ["trackId"] = sel.Track, ["clipId"] = sel.Clip, ["beat"] = vm.Session.StartMarker });
    }
    /// <summary>
    /// Lists at most eight recently touched automation targets first, then the selected track's
    /// choices grouped into submenus. If both sections are empty, it sets an info message and
    /// returns the menu without opening it.
    /// </summary>
    internal ContextMenu OpenAutomationQuickMenu(MainViewModel vm)
    {
        var menu = new ContextMenu { Placement = PlacementMode.Pointer };
        var recent = vm.TouchedChoices();
        foreach (var (trackId, target, label) in recent.Take(8))
        {
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => vm.ShowAutomation(trackId, target);
            menu.Items.Add(item);
        }
        var track = vm.SelectedTrack;
        if (track is not null)
        {
            // The separator is added only when recent entries exist above it.
            if (recent.Count > 0) menu.Items.Add(new Separator());
            foreach (var group in track.AutomationChoices().GroupBy(c => c.Group))
            {
                var groupItem = new MenuItem { Header = group.Key };
                foreach (var choice in group)
                {
                    var item = new MenuItem { Header = choice.Label };
                    item.Click += (_, _) => vm.ShowAutomation(track.Id, choice.Target);
                    groupItem.Items.Add(item);
                }
                menu.Items.Add(groupItem);
            }
        }
        // Count includes separators, but a separator is only added after at least one recent item,
        // so zero here means both sections are empty.
        if (menu.Items.Count == 0) { vm.InfoText = "Select a track or move a control first."; return menu; }
        menu.Open(HostWindow);
        return menu;
    }
    void StripSelectedSilence(MainViewModel vm)
    {
        // The null-conditional chain makes a missing track or clip, or a non-audio clip, fall
        // through to the info message.
        if (vm.Session.SelectedClip is { } sel && vm.Session.Project.FindTrack(sel.Track)?.FindClip(sel.Clip) is AudioClipModel clip)
            StripSilenceWindow.ShowFor(HostWindow, vm, sel.Track, sel.Clip, clip.Name);
        else vm.InfoText = "Select an audio clip in the Arrangement to strip its silence.";
    }
    static void ToggleSelectedClipReverse(MainViewModel vm) => vm.ToggleAudioReverse();
    /// <summary>
    /// Resolves the delete target in priority order: step grid, device, time selection, piano roll,
    /// session slot, multiple clips, single clip, and finally the selected track.
    /// </summary>
    void DeleteSelection(MainViewModel vm)
    {
        if (HostWindow.FocusManager?.GetFocusedElement() is PatternStepGrid stepGrid)
        {
            stepGrid.DeleteSelection();
            return;
        }
        if (_deviceFocused && vm.Device.DeleteSelected()) return;
        // With a time selection outside the piano roll, this branch always returns. It deletes the
        // selected clips if there are any, and otherwise does nothing rather than falling through
        // to delete the track.
        if (vm.Session.TimeSelection is not null && !PianoRollFocused)
        {
            if (vm.Session.SelectedClips.Count > 0) vm.Execute("clips.delete", null);
            return;
        }
        if (PianoRollFocused) { vm.Editor.DeleteSelected(); return; }
        if (vm.SelectedSessionSlot is not null) { vm.DeleteSessionSelection(); return; }
        // Several selected clips go through the batch command with null arguments. Only a single
        // selection sends explicit ids.
        if (_clipFocused && vm.Session.SelectedClips.Count > 1) { vm.Execute("clips.delete", null); return; }
        if (_clipFocused && vm.Session.SelectedClip is { } sel)
            vm.Execute("clip.delete", new JsonObject { ["trackId"] = sel.Track, ["clipId"] = sel.Clip });
        else vm.SelectedTrack?.Delete();
    }
    void InsertMidiClip(MainViewModel vm, bool pattern = false)
    {
        var track = vm.SelectedTrack;
        if (track is null || !track.IsMidi)
        {
            vm.InfoText = "Select a MIDI track to insert a MIDI clip.";
            return;
        }
        // In Session view a pattern goes into the selected slot, which is then selected and opened
        // in the clip view.
        if (pattern && vm.ShowSession)
        {
            if (vm.SelectedSessionSlot is not { } selectedSlot) { vm.InfoText = "Select an empty MIDI Session slot to insert a pattern."; return; }
            vm.Execute("pattern.create", new JsonObject { ["trackId"] = selectedSlot.Item1, ["sceneId"] = selectedSlot.Item2 });
            vm.SelectSessionSlot(selectedSlot.Item1, selectedSlot.Item2);
            vm.ShowClipView();
            return;
        }
        // In the arrangement, a time selection that includes this track sets both start and
        // length. For example, a selection from 8 to 16 gives start 8 and length 8. Without one,
        // in 4/4 the clip starts at the start marker and lasts 4 beats.
        vm.Execute(pattern ? "pattern.create" : "clip.create", new JsonObject
        {
            ["trackId"] = track.Id,
            ["start"] = vm.Session.TimeSelection is { } range && range.TrackIds.Contains(track.Id) ? range.From : vm.Session.StartMarker,
            ["length"] = vm.Session.TimeSelection is { } span && span.TrackIds.Contains(track.Id) ? span.To - span.From : vm.Timeline.Signature.BeatsPerBar,
        });
        // Setting clip focus makes later delete and duplicate commands act on the new clip rather
        // than the track.
        _clipFocused = true;
        vm.ShowClipView();
    }
    void ToggleComputerKeyboard(MainViewModel vm)
    {
        vm.ComputerKeyboard = !vm.ComputerKeyboard;
        // Turning the keyboard off sends a noteOff for every pitch ReleaseAll returns, so no note
        // is left sounding.
        if (!vm.ComputerKeyboard)
            foreach (var pitch in vm.KeyboardMidi.ReleaseAll())
                vm.Execute("midi.noteOff", new JsonObject { ["pitch"] = pitch });
        vm.InfoText = vm.ComputerKeyboard ? vm.KeyboardMidi.Status : "Computer MIDI keyboard off";
    }
    /// <summary>
    /// Scroll bar units are beats. The visible span is the lane width divided by pixels per beat.
    /// Content is the largest of loop end, playhead and 64 bars.
    /// </summary>
    void UpdateScrollBar(MainViewModel vm)
    {
        var timeline = vm.Timeline;
        var visible = Lanes.Bounds.Width / timeline.PixelsPerBeat;
        var content = Math.Max(Math.Max(timeline.Loop.End, timeline.PlayheadBeat), 64 * timeline.Signature.BeatsPerBar);
        // The flag stays true only while these properties are assigned, so code that checks it can
        // tell these updates apart from user scrolling.
        _updatingScrollBar = true;
        // The maximum lets the view scroll half a viewport past the content or the current offset.
        // For example, with 800 px at 20 px per beat, visible is 40. In 4/4 with a 256-beat
        // minimum content and offset 0, the maximum is 256 − 20 = 236.
        HorizontalBar.Maximum = Math.Max(0, Math.Max(content, timeline.OffsetBeats + visible) - visible * 0.5);
        HorizontalBar.ViewportSize = visible;
        HorizontalBar.LargeChange = visible * 0.8;
        HorizontalBar.SmallChange = timeline.Signature.BeatsPerBar;
        HorizontalBar.Value = timeline.OffsetBeats;
        _updatingScrollBar = false;
    }
}
