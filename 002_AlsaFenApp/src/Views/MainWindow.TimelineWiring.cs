/*
 * Connects the arrangement timeline to the main view model: the ruler, the track lanes, the master
 * lanes and the scroll viewer around them. Most lane gestures become a named command passed to
 * vm.Execute, with a JSON payload of track id, clip id and the new values; a few gestures call
 * view-model or session methods directly. Two window fields carry state between handlers: _gesture
 * holds the open loop-edit gesture, and _clipFocused records whether a clip is the current focus.
 * Every call adds handlers with +=, so WireTimeline should run once per view model.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;
using AlsaFen.App.Views;

namespace AlsaFen.App.Views;

public partial class MainWindow : Window {
    // ===== Phase 4: unified timeline (ruler + tracks share one scroll) =====
    private void WireTimeline(MainViewModel vm) {
        // The ruler is the shared time surface: it locates the playhead and edits the loop.
        Ruler.LocateRequested += b => vm.Execute("transport.locate",
            new System.Text.Json.Nodes.JsonObject { ["beat"] = b });
        // Any unfinished gesture is disposed before a new one opens. The SetLoop calls made while
        // dragging then fall under this one "Set Loop" gesture until completion disposes it.
        Ruler.LoopEditStarted += () => { _gesture?.Dispose(); _gesture = vm.BeginGesture("Set Loop"); };
        Ruler.LoopEditing += vm.SetLoop;
        Ruler.LoopEditCompleted += () => { _gesture?.Dispose(); _gesture = null; };

        // Empty lane content clears the clip selection, selects the track and locates there.
        Lanes.LaneClicked += (track, beat) => {
            // Passing null for both arguments clears the clip selection before the track is
            // selected.
            vm.Session.SelectClip(null, null);
            // The track can be null here, so selecting it is skipped in that case, but clip focus
            // is still dropped.
            track?.Select(); _clipFocused = false;
            vm.Execute("transport.locate", new System.Text.Json.Nodes.JsonObject { ["beat"] = beat });
        };

        Lanes.CreateClipRequested += (track, beat, length) => {
            // Create empty; the clip's own grid opens for drawing the pattern right away.
            vm.Execute("clip.create", new System.Text.Json.Nodes.JsonObject { ["trackId"] = track.Id, ["start"] = beat, ["length"] = length });
            // The new clip gets focus at once, so the clip view opens on it.
            _clipFocused = true; vm.ShowClipView();
        };
        // Order of steps: select the track, select the clip, move the playhead to the clicked
        // beat, then show the clip view.
        Lanes.ClipSelected += (track, clip, beat) => {
            track.Select();
            vm.Execute("clip.select", new System.Text.Json.Nodes.JsonObject { ["trackId"] = track.Id, ["clipId"] = clip.Id });
            vm.Execute("transport.locate", new System.Text.Json.Nodes.JsonObject { ["beat"] = beat });
            _clipFocused = true; vm.ShowClipView();
        };
        Lanes.ClipOpenRequested += (_, _) => { _clipFocused = true; vm.OpenClipEditor(); };
        Lanes.ClipMoved += (track, clip, start, target) => {
            var o = new System.Text.Json.Nodes.JsonObject { ["trackId"] = track.Id, ["clipId"] = clip.Id, ["start"] = start };
            // toTrackId is sent only for a move between tracks; a move within one track leaves it
            // out.
            if (target.Id != track.Id) o["toTrackId"] = target.Id;
            vm.Execute("clip.move", o);
        };
        Lanes.ClipsMoved += moves => {
            // Nothing is sent for an empty batch. Nothing is sent either when every clip keeps its
            // start and track, such as a click on three selected clips with no drag.
            if (moves.Count == 0) return;
            if (!moves.Any(m => m.start != m.clip.Start || m.target.Id != m.track.Id)) return;
            // Once any clip has moved, all moves, unchanged ones too, go out as one array in a
            // single clips.move command.
            var arr = new System.Text.Json.Nodes.JsonArray(moves.Select(m => {
                var o = new System.Text.Json.Nodes.JsonObject { ["trackId"] = m.track.Id, ["clipId"] = m.clip.Id, ["start"] = m.start };
                if (m.target.Id != m.track.Id) o["toTrackId"] = m.target.Id;
                return (System.Text.Json.Nodes.JsonNode)o;
            }).ToArray());
            vm.Execute("clips.move", new System.Text.Json.Nodes.JsonObject { ["moves"] = arr });
        };
        Lanes.ClipResized += (track, clip, length) => vm.Execute("clip.resize",
            new System.Text.Json.Nodes.JsonObject { ["trackId"] = track.Id, ["clipId"] = clip.Id, ["length"] = length });
        Lanes.ClipPitchChanged += (track, clip, pitch) => vm.Execute("clip.setPitch",
            new System.Text.Json.Nodes.JsonObject { ["trackId"] = track.Id, ["clipId"] = clip.Id, ["pitch"] = pitch });
        // Clip gain: live value while dragging; reset is one undo step.
        Lanes.ClipGainChanged += (track, clip, db) => vm.SetArrangementClipGain(track.Id, clip.Id, db, false);
        // A reset always writes 0 dB with true, while live drags pass false.
        Lanes.ClipGainReset += (track, clip) => vm.SetArrangementClipGain(track.Id, clip.Id, 0, true);
        Lanes.ClipRangeGainChanged += (track, clip, from, to, db) => vm.Execute("clip.setRangeGain",
            new System.Text.Json.Nodes.JsonObject { ["trackId"] = track.Id, ["clipId"] = clip.Id, ["from"] = from, ["to"] = to, ["db"] = db });
        Lanes.ClipSlipped += (track, clip, delta) => vm.Execute("clip.slip",
            new System.Text.Json.Nodes.JsonObject { ["trackId"] = track.Id, ["clipId"] = clip.Id, ["beats"] = delta });
        Lanes.ClipStartTrimmed += (track, clip, start) => vm.Execute("clip.trimStart",
            new System.Text.Json.Nodes.JsonObject { ["trackId"] = track.Id, ["clipId"] = clip.Id, ["start"] = start });
        // Both context menus open anchored on the Lanes control.
        Lanes.ClipContextRequested += (t, c, _) => ClipMenu(vm, t, c).Open(Lanes);
        Lanes.LaneContextRequested += (t, _) => ArrangementMenu(vm, t).Open(Lanes);

        Lanes.Waveforms = vm.Waveforms;
        Lanes.RootMismatch = vm.AudioRootMismatch;
        // The lanes query the session for this limit per track and clip each time they need it.
        Lanes.MaxClipLength = (track, clip) => vm.Session.MaxClipLength(track.Id, clip.Id);
        Lanes.ClipFadesChanged += (track, clip, fadeIn, fadeOut) => {
            // Phase 4 review: fades apply uniformly to the selection, matching
            // gain/pitch. The dragged clip joins it if it isn't already selected.
            var targets = vm.Session.SelectedClips.Contains((track.Id, clip.Id))
                ? vm.Session.SelectedClips.ToList() : [(track.Id, clip.Id)];
            // Each target is encoded as a two-element array of [trackId, clipId].
            var o = new System.Text.Json.Nodes.JsonObject
            {
                ["clips"] = new System.Text.Json.Nodes.JsonArray(targets.Select(k =>
                    (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonArray(k.Item1, k.Item2)).ToArray()),
            };
            // A fade that is null is left out of the payload. Only the values that were given are
            // sent.
            if (fadeIn is { } fi) o["fadeIn"] = fi;
            if (fadeOut is { } fo) o["fadeOut"] = fo;
            vm.Execute("clips.setFades", o);
        };
        Lanes.ClipSelectionToggled += (track, clip) => {
            // add = true extends the current selection instead of replacing it.
            vm.Execute("clip.select", new System.Text.Json.Nodes.JsonObject { ["trackId"] = track.Id, ["clipId"] = clip.Id, ["add"] = true });
            _clipFocused = true;
        };
        Lanes.FilesDropped += (files, track, beat) => DropFilesAsync(vm, files, track, beat);
        Lanes.DeviceDropped += vm.DropBrowserDevice;
        MasterLanes.DeviceDropped += vm.DropBrowserDevice;
        MasterLanes.FilesDropped += (files, track, beat) => DropFilesAsync(vm, files, track, beat);
        // Master lane clicks select track id 0 and locate through the session directly, not
        // through Execute.
        MasterLanes.LaneClicked += (_, beat) => { vm.Session.SelectTrack(0UL); vm.Session.Locate(beat); };
        MasterLanes.LaneContextRequested += (t, _) => ArrangementMenu(vm, t).Open(MasterLanes);
        // Right-click in the empty area below the lanes opens the arrangement menu.
        TracksScroll.AddHandler(InputElement.PointerPressedEvent, (_, e) => {
            var p = e.GetCurrentPoint(TracksScroll);
            // The menu opens only for a right press whose Y, in Lanes coordinates, is at or below
            // the bottom of the lanes and whose X is inside the viewport width.
            if (!p.Properties.IsRightButtonPressed || e.GetPosition(Lanes).Y < Lanes.Bounds.Height || p.Position.X >= TracksScroll.Viewport.Width) return;
            var menu = ArrangementMenu(vm, null);
            // The menu is cleared on close only if it is still the one assigned, so a newer menu
            // is not removed by an older menu closing.
            menu.Closed += (_, _) => { if (TracksScroll.ContextMenu == menu) TracksScroll.ContextMenu = null; };
            TracksScroll.ContextMenu = menu;
            menu.Open(TracksScroll);
            e.Handled = true;
        }, RoutingStrategies.Tunnel | RoutingStrategies.Direct);

        DragDrop.SetAllowDrop(TracksScroll, true);
        // Tunnel routing lets the scroll viewer see the drag before its child controls do.
        TracksScroll.AddHandler(DragDrop.DragOverEvent, (_, e) => {
            // Copy is offered when the lanes accept a clip at the pointer or the data comes from
            // the browser. Otherwise the event stays unhandled.
            if (Lanes.CanDropClip(e.DataTransfer, e.GetPosition(Lanes)) || ArrangementLanes.AcceptsBrowserData(e.DataTransfer)) {
                e.DragEffects = DragDropEffects.Copy; e.Handled = true;
            }
        }, RoutingStrategies.Tunnel | RoutingStrategies.Direct);
        // Clip data is tried first. Browser data is tried only if that fails, and the result sets
        // Handled.
        TracksScroll.AddHandler(DragDrop.DropEvent, (_, e) =>
            e.Handled = Lanes.DropClipData(e.DataTransfer, e.GetPosition(Lanes)) || Lanes.DropBrowserData(e.DataTransfer, e.GetPosition(Lanes)),
            RoutingStrategies.Tunnel | RoutingStrategies.Direct);
        // The scroll bar is refreshed only when the offset or the zoom changes.
        vm.Timeline.PropertyChanged += (_, e) => {
            if (e.PropertyName is nameof(AlsaFen.App.ViewModels.TimelineState.OffsetBeats)
                or nameof(AlsaFen.App.ViewModels.TimelineState.PixelsPerBeat)) UpdateScrollBar(vm);
        };
        // A change in lane size also changes the visible range, so the scroll bar is recomputed.
        Lanes.SizeChanged += (_, _) => UpdateScrollBar(vm);
    }
}
