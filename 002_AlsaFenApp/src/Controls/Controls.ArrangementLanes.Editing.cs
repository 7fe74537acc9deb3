/*
 * Turns pointer moves, releases, wheel turns and capture loss over the arrangement lanes into clip
 * edits, and lays out the inline MIDI keyboard. The drag fields (_drag, _dragClip, _dragTrack, the
 * anchors and _dragGroup) describe the gesture in progress. OnPointerMoved only fills the _preview
 * fields and repaints. OnPointerReleased reads those previews once, clears the drag state and
 * raises a single event such as ClipMoved or ClipGainChanged, so the model change happens outside
 * the control. The wand, take, crossfade, automation, inline MIDI and time-selection handlers are
 * tried first, and each can claim the event by returning true; capture loss and detaching clear
 * the same state without committing anything.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;
using System.Linq;

namespace AlsaFen.App.Controls;

/// <summary>Clip editing gestures and the inline MIDI keyboard geometry of the arrangement lanes.</summary>
public sealed partial class ArrangementLanes
{
    /// <summary>
    /// The method is async void only so it can await the OS file drag. The order of the handler
    /// checks is deliberate: specialised gestures claim the move first, then hover feedback runs,
    /// then the generic clip drag.
    /// </summary>
    protected override async void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (State is not { } state) return;
        if (WandMoved(e, state) || TakeMoved(e, state) || CrossfadeMoved(e, state)) return;
        // Hovering a take row advertises comping.
        if (_drag == DragMode.None && HitTake(e.GetPosition(this)) is { } inspect)
        { Cursor = CrossCursor; Hint.SetText(this, $"{inspect.Item2.Name}: drag a range and release to comp it. Alt disables the grid."); return; }
        if (AutomationMoved(e, state) || InlineMoved(e, state)) return;
        var point = e.GetPosition(this);
        if (MoveTimeSelection(e, state, point) || MoveMidiCreation(e, state, point)) return;
        // Dragging a clip past the arrangement edge turns into an OS file drag.
        if (_drag == DragMode.Move) _lastDragMove = e;
        // Leaving the arrangement during a clip move hands the clip to the system drag. Item2 is
        // passed as the triggering pointer event and Item1 as the drag data, offered as a copy.
        if (_drag == DragMode.Move && OutsideArrangement(e, point)
            && ExportDraggedClip(e) is { } export)
        { await DragDrop.DoDragDropAsync(export.Item2, export.Item1, DragDropEffects.Copy); return; }
        if (state.AutomationMode)
        {
            var (_, area, atRow) = HitAutomationLane(point.Y);
            // A point index of -1 means no envelope point is hit, which is also the result when
            // the pointer is over no automation row.
            int pointIndex = atRow is null ? -1 : HitPoint(state, atRow, area, point);
            Cursor = pointIndex >= 0 ? MoveCursor : CrossCursor;
            if (atRow is { } hintRow)
            {
                // Hover readout: the point's value, else the value under the cursor.
                double value = pointIndex >= 0 ? hintRow.Lane.Points[pointIndex].Value
                                               : hintRow.FromPosition(EnvelopePosition(area, point.Y));
                Hint.SetText(this, $"{hintRow.Name}: {hintRow.Format(value)}. Click or drag to edit; Alt-drag the line to bend it.");
            }
            return;
        }
        // With no clip drag running, this branch only sets the cursor and hint for whatever lies
        // under the pointer.
        if (_drag == DragMode.None || _dragClip is null)
        {
            if (state.ScissorsTool || state.EraseTool || state.DrawTool)
            {
                SetGainHover(null);
                Cursor = state.ScissorsTool ? AppCursors.Scissors : (state.DrawTool ? AppCursors.Pencil : CrossCursor);
                Hint.SetText(this, state.ScissorsTool ? "Scissors: click to split; Alt bypasses the grid."
                    : state.EraseTool ? "Erase: click to delete a clip; Undo restores it."
                    : "Draw: click or drag a MIDI clip range.");
                return;
            }
            // Not dragging: show the right cursor for what the pointer is over.
            var (track, laneBounds) = HitLane(point.Y);
            var hoveredClip = track is null ? null : HitClip(track, state.Beat(point.X));
            // The gain modifier is Alt together with Ctrl or Meta (Cmd). It selects slipping
            // instead of the gain handle.
            bool gainModifier = e.KeyModifiers.HasFlag(KeyModifiers.Alt) && (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta));
            // Only the header of an audio clip under the pointer shows the gain handle.
            bool inHeader = track is not null && point.Y < laneBounds.Top + track.BaseHeight;
            SetGainHover(inHeader && hoveredClip is AudioClipModel ? (track!.Id, hoveredClip.Id) : null);
            // The gain handle wins only when the gain modifier is not held. Otherwise, a pointer
            // within 5 pixels of a clip's start or end shows the resize cursor.
            if (inHeader && !gainModifier && HitGainHandle(state, track!, laneBounds.WithHeight(track!.BaseHeight), point) is { } handleHit)
            {
                Cursor = VerticalCursor;
                Hint.SetText(this, $"Clip Volume {Decibels.Format(handleHit.GainDb)}: drag up or down (Shift: fine), double-click or Alt-click: 0 dB, Cmd/Ctrl-click: type a value. Separate from the track fader.");
            }
            else if (hoveredClip is AudioClipModel && gainModifier)
            {
                Cursor = ResizeCursor;
                Hint.SetText(this, "Slip audio (Cmd/Ctrl+Alt-drag or Alt+wheel): scroll audio content inside clip.");
            }
            else Cursor = hoveredClip is not null && (Math.Abs(point.X - state.X(hoveredClip.Start)) <= 5 || Math.Abs(point.X - state.X(hoveredClip.End)) <= 5)
                ? ResizeCursor : Cursor.Default;
            return;
        }
        // Holding Alt bypasses grid snapping for every drag mode below.
        bool noSnap = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
        double Snap(double value) => noSnap ? value : SnapToGrid(state, value);
        double beat = state.Beat(point.X);
        // The length cap exists only when a drag track is set and MaxClipLength is assigned;
        // otherwise it stays null and resizing is unbounded.
        var maxLength = _dragTrack is { } maxTrack ? MaxClipLength?.Invoke(maxTrack, _dragClip) : null;
        switch (_drag)
        {
            case DragMode.Pitch when _dragClip is AudioClipModel pitched:
                _dragMoved |= Math.Abs(point.Y - _dragAnchorY) > 2;
                double grid = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? .1 : 1;
                // Every pixel of upward motion adds 0.1 semitone. The value is rounded to whole
                // semitones, or to 0.1 with Shift, and then clamped to ±24. Example: starting at 0
                // and dragging 35 px up gives 3.5, which rounds to 4 without Shift and stays 3.5
                // with Shift.
                _previewPitch = Math.Clamp(Math.Round((pitched.PitchSemitones + (_dragAnchorY - point.Y) * .1) / grid) * grid, -24, 24);
                // For repitched clips, the upward shift is capped at the point where Length
                // divided by 2^(shift/12) reaches 1/16 beat. For a 1-beat clip, the cap is 48
                // semitones above the current pitch, so the ±24 clamp is what actually limits it.
                if (pitched.Repitch) _previewPitch = Math.Min(_previewPitch, pitched.PitchSemitones + 12 * Math.Log2(pitched.Length / .0625));
                _previewLength = pitched.WithPitch(_previewPitch).Length;
                break;
            case DragMode.FadeIn when _dragClip is AudioClipModel fadeIn:
                // The fade-in cannot run into the fade-out. Example: on a 4-beat clip with a
                // 1-beat fade-out, dragging 4.5 beats past the start gives a fade-in of 3.
                _previewFadeIn = Math.Clamp(beat - _dragClip.Start, 0, _dragClip.Length - fadeIn.FadeOut);
                break;
            case DragMode.FadeOut when _dragClip is AudioClipModel fadeOut:
                _previewFadeOut = Math.Clamp(_dragClip.End - beat, 0, _dragClip.Length - fadeOut.FadeIn);
                break;
            case DragMode.Move when _dragGroup.Count > 1:
            {
                double requested = Snap(_dragClip.Start + beat - _dragAnchorBeat) - _dragClip.Start;
                if (_dragGroup.Min(pair => pair.C.Start) + requested < 0) requested = -_dragGroup.Min(pair => pair.C.Start);
                _previewStart = _dragClip.Start + requested; _previewLength = _dragClip.Length;
                // Move the selected clips together in every selected audio and MIDI track.
                var hoveredTrack = HitLane(point.Y).Item1;
                // GroupTrackDelta gives the row offset for the hovered lane. The preview track is
                // the drag track shifted by that many rows in the track list.
                int delta = GroupTrackDelta(hoveredTrack);
                if (delta != 0 && Tracks is { Count: > 0 } tracks)
                    _previewTrack = tracks[TrackIndexOf(tracks, _dragTrack!) + delta];
                else _previewTrack = _dragTrack;
                break;
            }
            case DragMode.Move:
                _previewStart = Math.Max(0, Snap(_dragClip.Start + beat - _dragAnchorBeat)); _previewLength = _dragClip.Length;
                // Only a track of the same type takes the clip: audio clips cannot become MIDI and vice versa.
                var candidate = HitLane(point.Y).Item1;
                // A pointer outside every lane yields null, which never matches the drag track's
                // type, so the last valid preview track is kept.
                if (candidate?.Type == _dragTrack?.Type) _previewTrack = candidate;
                break;
            case DragMode.ResizeEnd:
                // A resized clip is never shorter than 1/16 beat and never longer than the
                // MaxClipLength cap, when one exists.
                _previewStart = _dragClip.Start; _previewLength = Math.Max(.0625, Snap(beat) - _dragClip.Start);
                if (maxLength is { } maxVisibleLength) _previewLength = Math.Min(_previewLength, maxVisibleLength);
                break;
            case DragMode.ClipGain when _dragClip is AudioClipModel:
            {
                double sensitivity = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? FineGainDbPerPixel : GainDbPerPixel;
                // Gain moves relative to the previous pointer position, and moving up raises it.
                // _gainRaw keeps the unrounded value so that small fine steps still add up, and
                // only the preview is rounded to 0.1 dB. The early return skips the horizontal
                // movement test at the end, because this mode marks movement vertically.
                _gainRaw = Math.Clamp(_gainRaw - (point.Y - _gainLastY) * sensitivity, -70, 24);
                _gainLastY = point.Y;
                _previewGainDb = Math.Round(_gainRaw, 1);
                Hint.SetText(this, $"Clip Volume: {Decibels.Format(_previewGainDb)}" + (_gainGroup.Count > 0 ? $", {_gainGroup.Count + 1} selected clips change together" : "") + " (separate from the track fader)");
                _dragMoved |= Math.Abs(point.Y - _dragAnchorY) > 2;
                InvalidateVisual();
                return;
            }
            case DragMode.RangeSelect:
                // Clamped to the clip's own extent: the range lives within one clip.
                var selectionEnd = Math.Clamp(beat, _dragClip.Start, _dragClip.End);
                var selectionStart = Math.Clamp(_dragAnchorBeat, _dragClip.Start, _dragClip.End);
                // Min and max let the range be dragged in either direction from the anchor.
                _range = (_dragTrack!.Id, _dragClip.Id, Math.Min(selectionStart, selectionEnd), Math.Max(selectionStart, selectionEnd));
                _dragMoved = true;
                InvalidateVisual();
                return;
            case DragMode.RangeGain:
                // Range gain is absolute from the anchor, not incremental, and moving up gives
                // positive decibels.
                _previewRangeDb = Math.Round(-(point.Y - _dragAnchorY) * GainDbPerPixel, 1);
                _dragMoved |= Math.Abs(point.Y - _dragAnchorY) > 2;
                InvalidateVisual();
                return;
            case DragMode.Slip:
                // The slip offset is the raw, unsnapped beat distance from the anchor.
                _previewStart = _dragClip.Start; _previewLength = _dragClip.Length; _previewSlip = beat - _dragAnchorBeat;
                break;
            case DragMode.TrimStart:
                // The new start is kept at least 1/16 beat before the clip end. TrimStart uses the
                // tempo to work out the resulting start and length.
                var trim = _dragClip.TrimStart(Math.Min(Snap(beat), _dragClip.End - .0625), state.Tempo);
                _previewStart = trim.Start; _previewLength = trim.Length;
                break;
        }
        // A drag counts as moved once it spans more than 2 pixels horizontally or changes track.
        // At 40 pixels per beat, 0.05 beat (2 px) is not yet a move.
        _dragMoved |= Math.Abs(beat - _dragAnchorBeat) * state.PixelsPerBeat > 2 || _previewTrack != _dragTrack;
        InvalidateVisual();
    }

    /// <summary>
    /// Specialised gestures finish first. For a clip drag, the state is copied into locals and
    /// reset before any event is raised, so the commit works only from the copies.
    /// </summary>
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (WandReleased(e) || TakeReleased(e) || FinishTimeSelection(e)
            || CrossfadeReleased(e) || FinishMidiCreation(e) || InlineReleased(e) || AutomationReleased()) return;
        if (_drag == DragMode.None) return;
        var mode = _drag; var track = _dragTrack; var clip = _dragClip; bool moved = _dragMoved;
        var group = _dragGroup.ToList();
        bool pending = _pendingDeselectOthers; // capture before the reset
        _drag = DragMode.None; _dragGroup.Clear(); _gainGroup.Clear(); _pendingDeselectOthers = false;
        CancelInlineDrag();
        e.Pointer.Capture(null);
        InvalidateVisual();
        // A press that never moved is treated as a click, which only affects selection.
        if (!moved)
        {
            // The click is complete: now apply the deferred "select only this clip" from a mouse-down on
            // one clip of a multiple selection, which kept the group intact until here.
            if (pending && track is not null && clip is not null)
            { ClipSelected?.Invoke(track, clip, State?.Beat(e.GetPosition(this).X) ?? clip.Start); return; }
            // Single gain swatch click: select same as a move click would have (mouse-down deferred it).
            if (mode == DragMode.ClipGain && track is not null && clip is not null && !track.IsClipSelected(clip.Id))
                ClipSelected?.Invoke(track, clip, State?.Beat(e.GetPosition(this).X) ?? clip.Start);
            return;
        }
        if (track is null || clip is null) return; // drag with no target clip — nothing to commit
        switch (mode)
        {
            // Every grouped clip is shifted by the same beat delta and floored at 0. Its target
            // track is its own index plus the row offset; when that index falls outside the list,
            // the clip stays on its source track.
            case DragMode.Move when group.Count > 1 && Tracks is { Count: > 0 } tracksList:
                // Move the whole group, preserving relative positions and track offsets; no clip starts below zero.
                double delta = _previewStart - clip.Start;
                int trackDelta = GroupTrackDelta(_previewTrack);
                var steps = new List<(TrackViewModel From, ClipModel Clip, double NewStart, TrackViewModel To)>();
                foreach (var (sourceTrack, sourceClip) in group)
                {
                    int target = TrackIndexOf(tracksList, sourceTrack) + trackDelta;
                    var destination = target >= 0 && target < tracksList.Count ? tracksList[target] : sourceTrack;
                    steps.Add((sourceTrack, sourceClip, Math.Max(0, sourceClip.Start + delta), destination));
                }
                ClipsMoved?.Invoke(steps);
                break;
            // A single-clip move is committed only when the start or the track actually changed.
            case DragMode.Move when _previewStart != clip.Start || _previewTrack != track:
                // Move may land on any track of the same type.
                ClipMoved?.Invoke(track, clip, _previewStart, _previewTrack ?? track);
                break;
            case DragMode.ResizeEnd when _previewLength != clip.Length:
                ClipResized?.Invoke(track, clip, _previewLength); break;
            case DragMode.TrimStart when _previewStart != clip.Start:
                ClipStartTrimmed?.Invoke(track, clip, _previewStart); break;
            case DragMode.Pitch when clip is AudioClipModel p && _previewPitch != p.PitchSemitones:
                ClipPitchChanged?.Invoke(track, clip, _previewPitch); break;
            case DragMode.ClipGain when clip is AudioClipModel a && _previewGainDb != a.GainDb:
                ClipGainChanged?.Invoke(track, clip, _previewGainDb); break;
            case DragMode.RangeSelect when _range is { } r && r.To - r.From < 1e-6:
                // A click with no drag leaves a zero-length range; drop it.
                _range = null; break;
            // Range gain is committed only for an existing range and a nonzero change.
            case DragMode.RangeGain when _range is { } r && _previewRangeDb != 0:
                ClipRangeGainChanged?.Invoke(track, clip, r.From, r.To, _previewRangeDb); break;
            case DragMode.Slip when _previewSlip != 0:
                ClipSlipped?.Invoke(track, clip, _previewSlip); break;
            // Only the dragged fade is passed, and the other one is null. This event is raised
            // even when the value did not change.
            case DragMode.FadeIn or DragMode.FadeOut:
                ClipFadesChanged?.Invoke(track, clip, mode == DragMode.FadeIn ? _previewFadeIn : null, mode == DragMode.FadeOut ? _previewFadeOut : null); break;
        }
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // A gain drag keeps its handle shown until it ends.
        if (_drag != DragMode.ClipGain) SetGainHover(null);
    }

    /// <summary>
    /// Lost capture abandons every gesture without raising any commit event.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        _wand = null;
        CancelCrossfade();
        _takeTrack = null; _takePointer = null; _createMidiTrack = null;
        _timeAnchorTrack = null; _timePreview = null;
        _drag = DragMode.None; _dragGroup.Clear(); _gainGroup.Clear(); _pendingDeselectOthers = false;
        CancelInlineDrag();
        FinishAutomationGesture();
        InvalidateVisual();
    }

    /// <summary>
    /// The window key handler is removed and every pending gesture is cancelled before the base
    /// detach runs.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        TopLevel.GetTopLevel(this)?.RemoveHandler(KeyDownEvent, OnWindowKey);
        CancelTakeDrag();
        CancelCrossfade();
        _timeAnchorTrack = null; _timePreview = null;
        FinishAutomationGesture();
        CancelInlineDrag();
        CancelMidiCreation();
        CancelWand();
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// Yields the track's selected audio clips in the order they appear in its clip list.
    /// </summary>
    private static IEnumerable<AudioClipModel> SelectedAudioClips(TrackViewModel track) =>
        track.Clips.OfType<AudioClipModel>().Where(c => track.IsClipSelected(c.Id));

    /// <summary>
    /// Wheel handling runs in priority order: Alt slips an audio clip, Shift scrolls an inline
    /// keyboard, and anything else goes to timeline scrolling. Automation mode and take rows skip
    /// the first two.
    /// </summary>
    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        var point = e.GetPosition(this);
        // Alt+wheel over an audio clip slips its content (Shift: fine).
        if (State?.AutomationMode != true && HitTake(point) is null)
        {
            var (track, _) = HitLane(point.Y);
            double beat = State?.Beat(point.X) ?? 0;
            if (track is not null && HitClip(track, beat) is AudioClipModel clip && e.KeyModifiers.HasFlag(KeyModifiers.Alt))
            {
                // A horizontal-only wheel, as some trackpads produce, is used when there is no
                // vertical delta. The slip amount is the negated delta times the per-pixel gain
                // constants.
                double wheel = e.Delta.Y != 0 ? e.Delta.Y : e.Delta.X;
                double step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? FineGainDbPerPixel : GainDbPerPixel;
                ClipSlipped?.Invoke(track, clip, -wheel * step);
                e.Handled = true;
                return;
            }
        }
        // Shift+wheel over an inline MIDI editor scrolls its keyboard.
        if (State?.AutomationMode != true && HitTake(point) is null && e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            var (track, _) = HitLane(point.Y);
            if (track is { InlineMidiEditing: true })
            {
                // Each wheel unit moves the top pitch by 3 rows, and wheeling up raises it.
                track.InlineTopPitch += (int)Math.Round(e.Delta.Y * 3);
                e.Handled = true;
                return;
            }
        }
        TimelineInput.HandleWheel(State, e, point.X);
    }

    /// <summary>
    /// Any theme key that is missing, or that does not resolve to a brush, falls back to gray.
    /// </summary>
    private IBrush Brush(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush ? brush : Brushes.Gray;

    public bool InlineKeyboardActive => State?.AutomationMode != true && (_inlineTrack?.InlineMidiEditing ?? false);

    /// <summary>
    /// The inline body always shows 18 pitch rows, and a row is never thinner than 1 pixel.
    /// </summary>
    private static double InlineRowHeight(Rect body) => Math.Max(1, body.Height / 18);

    /// <summary>
    /// Counts whole rows down from the top pitch and clamps to the MIDI range 0–127. Example: top
    /// pitch 72 and a 180-px body give 10-px rows, so y = 25 px below the body top gives row 2,
    /// which is pitch 70.
    /// </summary>
    private static int InlinePitch(TrackViewModel track, Rect body, double y) =>
        Math.Clamp(track.InlineTopPitch - (int)Math.Floor((y - body.Top) / InlineRowHeight(body)), 0, 127);

    /// <summary>
    /// The body starts 2 px below the clip header and leaves 2 px at the bottom, with a minimum
    /// height of 1.
    /// </summary>
    private static Rect InlineBody(Rect lane) =>
        new(lane.X, lane.Top + ClipHeaderHeight + 2, lane.Width, Math.Max(1, lane.Height - ClipHeaderHeight - 4));

    /// <summary>
    /// The note is placed relative to the clip start, or to `at` during a drag preview. It is at
    /// least 3 px wide, and a 1-px gap above and below separates neighbouring rows.
    /// </summary>
    private static Rect InlineRect(TimelineState state, TrackViewModel track, MidiClipModel clip, NoteModel note, Rect body, double? at = null) =>
        new(state.X((at ?? clip.Start) + note.Start),
            body.Top + (track.InlineTopPitch - note.Pitch) * InlineRowHeight(body) + 1,
            Math.Max(3, note.Duration * state.PixelsPerBeat),
            Math.Max(1, InlineRowHeight(body) - 2));

    /// <summary>
    /// Walks the tracks, adding up their heights to find the lane top. The lane rect uses
    /// BaseHeight, while the next lane starts after Height. Returns null when there is no state or
    /// the track, clip or note is not found.
    /// </summary>
    public Rect? InlineNoteBounds(ulong trackId, ulong clipId, int noteId)
    {
        if (State is not { } state) return null;
        double top = 0;
        foreach (var track in Tracks ?? [])
        {
            if (track.Id == trackId
                && track.Clips.OfType<MidiClipModel>().FirstOrDefault(c => c.Id == clipId) is { } clip
                && clip.FindNote(noteId) is { } note)
                return InlineRect(state, track, clip, note, InlineBody(new Rect(0, top, Bounds.Width, track.BaseHeight)));
            top += track.Height;
        }
        return null;
    }
}
