/*
 * Handles keyboard shortcuts and pointer presses for the arrangement lanes, turning them into tool
 * commands, selection events and the start of drag gestures. OnKeyDown lets Escape cancel one
 * gesture per press, in priority order. Other keys then go to inline editing and, in automation
 * mode, to point deletion. OnPointerPressed runs a chain of hit tests, and each one can consume
 * the press and return early: wand, automation, take, edit tool, crossfade, inline, volume
 * handles, fade handles, clip body, then the empty lane. Presses that start a drag record the drag
 * fields (_drag, _dragTrack, _dragClip, preview values, _dragMoved) and capture the pointer;
 * PreviewFades reads those fields back.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;
using System.Text.Json.Nodes;

namespace AlsaFen.App.Controls;

public sealed partial class ArrangementLanes : Control
{
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // The wand is checked first, so an active wand wins Escape over every other pending
        // gesture.
        if (e.Key == Key.Escape && _wand is not null)
        {
            CancelWand();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.W && e.KeyModifiers == KeyModifiers.None
            && DataContext is MainViewModel k)
        {
            // Sends "select" while the wand tool is on and "wand" otherwise, so W flips the tool;
            // a null State counts as off and picks "wand".
            k.Execute("arrangement.setTool",
                new JsonObject { ["tool"] = State?.WandTool == true ? "select" : "wand" });
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape && _crossfadeTrack is not null)
        {
            CancelCrossfade();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape && _takeTrack is not null)
        {
            CancelTakeDrag();
            e.Handled = true;
            return;
        }
        // Escape clears a time selection whether only a local anchor exists or the session already
        // holds one, and both local preview fields are reset as well.
        if (e.Key == Key.Escape && (_timeAnchorTrack.HasValue
            || (DataContext as MainViewModel)?.Session.TimeSelection is not null))
        {
            _timeAnchorTrack = null;
            _timePreview = null;
            (DataContext as MainViewModel)?.Execute("selection.clearTime");
            InvalidateVisual();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape && _createMidiTrack is not null)
        {
            CancelMidiCreation();
            e.Handled = true;
            return;
        }
        // InlineKeyDown returns true when it consumed the key; only then are the automation keys
        // below skipped.
        if (InlineKeyDown(e))
            return;
        // Automation keys act only in automation mode and only with no modifier held.
        if (State?.AutomationMode != true || e.KeyModifiers != KeyModifiers.None)
            return;
        if (e.Key is Key.Delete or Key.Back)
        {
            // Any running automation gesture is finished first. The selected point is removed only
            // if its index is still inside the shown lane's point list, and the selection is
            // cleared either way.
            FinishAutomationGesture();
            if (_selectedAutoTrack?.ShownLane is { } lane && _selectedAutoIndex >= 0
                && _selectedAutoIndex < lane.Points.Count)
                _selectedAutoTrack.RemoveAutomationPoint(_selectedAutoIndex);
            ClearAutomationSelection();
            InvalidateVisual();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            FinishAutomationGesture();
            ClearAutomationSelection();
            InvalidateVisual();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Uses half-open ranges [Start, End) and LastOrDefault, so the later clip in list order wins
    /// on overlap. With clips 0–4 and 2–6, beat 3 hits the second clip and beat 6 hits nothing.
    /// </summary>
    private static ClipModel? HitClip(TrackViewModel track, double beat)
        => track.Clips.LastOrDefault(c => beat >= c.Start && beat < c.End);

    /// <summary>
    /// Once a drag has moved, the dragged fade is clamped so that it plus the opposite fade never
    /// exceeds the clip length. For example, with length 8, fade-out 3 and preview fade-in 7, the
    /// fade-in becomes 5. In every other case the stored fades are returned.
    /// </summary>
    private (double FadeIn, double FadeOut) PreviewFades(AudioClipModel clip) =>
        _dragMoved && _dragClip is not null ? _drag switch
        {
            DragMode.FadeIn => (Math.Clamp(_previewFadeIn, 0, clip.Length - clip.FadeOut), clip.FadeOut),
            DragMode.FadeOut => (clip.FadeIn, Math.Clamp(_previewFadeOut, 0, clip.Length - clip.FadeIn)),
            _ => (clip.FadeIn, clip.FadeOut),
        } : (clip.FadeIn, clip.FadeOut);

    // The square at the top corner of a clip: fade-in handle on the left, fade-out on the right.
    private DragMode HitFadeHandle(TimelineState state, TrackViewModel track,
        ClipModel clip, Rect lane, Point p)
    {
        // Only selected audio clips show fade handles.
        if (clip is not AudioClipModel audio || !track.IsClipSelected(clip.Id)) return DragMode.None;
        var top = lane.Top + 1 + ClipHeaderHeight + 1;
        // Both handles are inflated by 2 px for an easier hit. Fade-in is tested first, so it wins
        // where the two handles overlap on short clips or long fades.
        var fadeIn = FadeHandle(state.X(clip.Start + audio.FadeIn), top, fadeIn: true).Inflate(2);
        if (fadeIn.Contains(p)) return DragMode.FadeIn;
        var fadeOut = FadeHandle(state.X(clip.End - audio.FadeOut), top, fadeIn: false).Inflate(2);
        return fadeOut.Contains(p) ? DragMode.FadeOut : DragMode.None;
    }

    /// <summary>
    /// Returns true when the press was consumed. It checks, in order: the pitch handle on selected
    /// audio clips, the gain handle, the range-gain handle, then Shift+Alt to start a range.
    /// </summary>
    bool VolumePressed(PointerPressedEventArgs e, TimelineState state, TrackViewModel track,
        Rect lane, Point p, double rawBeat)
    {
        foreach (var clip in SelectedAudioClips(track))
        {
            var body = ClipBody(state, clip, lane);
            // The pitch handle is only offered on bodies wider than 50 px and taller than 18 px.
            if (body.Width <= 50 || body.Height <= 18) continue;
            var handle = PitchHandle(body);
            if (!handle.Contains(p)) continue;
            return BeginDrag(DragMode.Pitch, p, track, clip);
        }
        var gainClip = HitGainHandle(state, track, lane, p);
        if (gainClip is not null)
        {
            // Because && binds tighter than ||, a double-click always resets the gain, while a
            // reset-click resets only without Shift.
            if (e.ClickCount == 2 || NumericEntry.IsResetClick(e)
                && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                ClipGainReset?.Invoke(track, gainClip);
                e.Handled = true;
                return true;
            }
            if (NumericEntry.IsCommandClick(e))
            {
                var handle = GainHandle(state, gainClip.Start, gainClip.Length,
                    ClipBody(state, gainClip, lane));
                // Prefills the gain with one decimal in invariant culture (-6 shows as "-6.0"), in
                // a 72×20 box centred on the handle.
                NumericEntry.Open(this, new NumericField(gainClip.GainDb.ToString("0.0",
                    System.Globalization.CultureInfo.InvariantCulture), NumericInput.Decibels,
                    v => ClipGainNumericPreview?.Invoke(track, gainClip, v),
                    "Clip Volume"), at: new Rect(handle.Center.X - 36, handle.Y, 72, 20));
                e.Handled = true;
                return true;
            }
            // The BeginDrag result is ignored here; the gain drag is seeded with the clip's
            // current gain and the pointer's Y.
            BeginDrag(DragMode.ClipGain, p, track, gainClip);
            _gainRaw = gainClip.GainDb;
            _gainLastY = p.Y;
            _gainGroup.Clear();
            // If the pressed clip is selected, every other selected audio clip on every track
            // joins the gain group by (track id, clip id). The pressed clip is left out by
            // comparing both ids. An unselected clip drags alone because the group was cleared.
            if (track.IsClipSelected(gainClip.Id))
                foreach (var tr in Tracks ?? Array.Empty<TrackViewModel>())
                    foreach (var other in SelectedAudioClips(tr))
                        if (tr.Id != track.Id || other.Id != gainClip.Id)
                            _gainGroup.Add((tr.Id, other.Id));
            Hint.SetText(this, $"Clip Volume {Decibels.Format(gainClip.GainDb)}: drag " +
                $"up or down (Shift: fine), double-click or Alt-click: 0 dB, Cmd/Ctrl-click: " +
                $"type a value. Separate from the track fader.");
            return true;
        }
        // The range-gain handle only hits when the stored range belongs to this track and its clip
        // still exists as an audio clip.
        if (_range is { } range && range.Track == track.Id
            && track.Clips.FirstOrDefault(c => c.Id == range.Clip) is AudioClipModel rangeClip
            && RangeHandle(state, range.From, range.To, ClipBody(state, rangeClip, lane))
                .Inflate(2).Contains(p))
            return BeginDrag(DragMode.RangeGain, p, track, rangeClip);
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) && e.KeyModifiers.HasFlag(KeyModifiers.Alt)
            && HitClip(track, rawBeat) is AudioClipModel hit)
        {
            // A new range starts with zero width at the unsnapped beat, clamped into the clip.
            var beat = Math.Clamp(rawBeat, hit.Start, hit.End);
            _range = (track.Id, hit.Id, beat, beat);
            return BeginDrag(DragMode.RangeSelect, p, track, hit);
        }
        return false;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (State is not { } state) return;
        if (WandPressed(e, state)) return;
        // In automation mode, a press that AutomationPressed does not take only opens the lane
        // context menu on right-click; everything else is ignored.
        if (state.AutomationMode)
        {
            if (AutomationPressed(e, state)) { e.Handled = true; return; }
            if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
            {
                var (laneTrack, _) = HitLane(e.GetPosition(this).Y);
                LaneContextRequested?.Invoke(laneTrack, state.Beat(e.GetPosition(this).X));
                e.Handled = true;
            }
            return;
        }
        if (TakePressed(e, state)) return;
        if (EditToolPressed(e, state)) return;
        if (CrossfadePressed(e, state)) return;
        var point = e.GetCurrentPoint(this);
        var p = point.Position;
        var (track, lane) = HitLane(p.Y);
        if (track is not null)
            lane = new Rect(lane.X, lane.Top, lane.Width, track.BaseHeight);
        var beat = state.Beat(p.X);
        var alt = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
        // Alt skips snapping and only clamps to zero or above; the raw beat is still used for clip
        // hits and drag anchors.
        var fineBeat = alt ? Math.Max(0, beat) : state.SnapBeat(beat);

        if (InlinePressed(e, state, track, lane))
            return;

        if (track is not null && point.Properties.IsLeftButtonPressed && VolumePressed(e, state, track, lane, p, beat))
            return;

        // Any press other than Shift+Alt drops an existing range selection.
        if (_range is not null)
        {
            var modifiers = e.KeyModifiers;
            var command = modifiers.HasFlag(KeyModifiers.Shift) && modifiers.HasFlag(KeyModifiers.Alt);
            if (!command) { ClearRangeSelection(); }
        }
        if (track is not null)
        {
            // Press a fade handle in a corner to adjust the clip's fade in or out.
            if (point.Properties.IsLeftButtonPressed && SelectedAudioClips(track)
                    .Select(c => (Clip: c, Mode: HitFadeHandle(state, track, c, lane, p)))
                    .LastOrDefault(h => h.Mode != DragMode.None) is { Clip: { } fadeClip } fadeHit)
            {
                _drag = fadeHit.Mode;
                _dragTrack = track;
                _dragClip = fadeClip;
                _dragAnchorBeat = beat;
                // The previews start from the clip's real values, and _dragMoved stays false, so
                // PreviewFades shows the stored fades until the pointer moves.
                _previewFadeIn = fadeClip.FadeIn;
                _previewFadeOut = fadeClip.FadeOut;
                _previewStart = fadeClip.Start;
                _previewLength = fadeClip.Length;
                _previewTrack = track;
                _dragMoved = false;
                e.Pointer.Capture(this);
                e.Handled = true;
                return;
            }

        }
        if (track is not null)
        {
            var clip = HitClip(track, beat);
            if (clip is not null)
            {
                // Alt with Ctrl or Cmd on an audio clip means slip. It excludes toggle, so it
                // takes precedence over selection toggling.
                var rangeToggle = point.Properties.IsLeftButtonPressed && clip is AudioClipModel
                    && e.KeyModifiers.HasFlag(KeyModifiers.Alt)
                    && (e.KeyModifiers.HasFlag(KeyModifiers.Control)
                        || e.KeyModifiers.HasFlag(KeyModifiers.Meta));
                var toggle = !rangeToggle
                    && (point.Properties.IsLeftButtonPressed
                        && (e.KeyModifiers.HasFlag(KeyModifiers.Control)
                            || e.KeyModifiers.HasFlag(KeyModifiers.Meta)
                            || e.KeyModifiers.HasFlag(KeyModifiers.Shift)));
                if (toggle)
                {
                    ClipSelectionToggled?.Invoke(track, clip);
                    e.Handled = true;
                    _pendingDeselectOthers = false;
                }
                if (point.Properties.IsRightButtonPressed)
                {
                    // Right-clicking an unselected clip selects it first so the menu acts on it;
                    // an already selected clip keeps the multi-selection.
                    if (!track.IsClipSelected(clip.Id))
                        ClipSelected?.Invoke(track, clip, fineBeat);
                    ClipContextRequested?.Invoke(track, clip, p);
                    e.Handled = true;
                    return;
                }
                // Plain click just selects; dragging moves the clip.
                if (point.Properties.IsLeftButtonPressed && !toggle)
                {
                    // A plain click on a selected clip defers deselecting the others, so a
                    // following drag can move the whole selection.
                    if (track.IsClipSelected(clip.Id))
                        _pendingDeselectOthers = true;
                    else
                    {
                        _pendingDeselectOthers = false;
                        ClipSelected?.Invoke(track, clip, fineBeat);
                    }
                }
                if (!point.Properties.IsLeftButtonPressed)
                    return;
                if (e.ClickCount == 2 && !toggle && !rangeToggle)
                {
                    // On double-click, a pending deselect is applied first, so the clip is opened
                    // as the sole selection.
                    if (_pendingDeselectOthers)
                    {
                        ClipSelected?.Invoke(track, clip, fineBeat);
                        _pendingDeselectOthers = false;
                    }
                    _pendingDeselectOthers = false;
                    ClipOpenRequested?.Invoke(track, clip);
                    e.Handled = true;
                    return;
                }
                var clipLeft = state.X(clip.Start);
                var clipRight = state.X(clip.End);
                // Slip wins when rangeToggle is set. Otherwise the right edge is tested before the
                // left, so narrow clips favour resize. For a clip spanning x 100–200, a press at
                // 197 resizes the end, 103 trims the start and 150 moves the clip.
                _drag = rangeToggle ? DragMode.Slip
                    : Math.Abs(p.X - clipRight) <= 5
                    ? DragMode.ResizeEnd
                    : Math.Abs(p.X - clipLeft) <= 5 ? DragMode.TrimStart : DragMode.Move;
                _libraryPress = e;
                _previewSlip = 0;
                _dragTrack = track;
                _dragClip = clip;
                _dragAnchorBeat = beat;
                _previewStart = clip.Start;
                _previewLength = clip.Length;
                _previewTrack = track;
                _dragMoved = false;
                if (_drag == DragMode.Move)
                {
                    var selected = track.IsClipSelected(clip.Id);
                    // A move drags every selected clip on every track when the pressed clip is
                    // selected and more than one clip is selected; otherwise it drags only the
                    // pressed clip. Other modes clear the group.
                    var drag = (Tracks ?? Array.Empty<TrackViewModel>())
                        .SelectMany(t => t.Clips.Where(c => t.IsClipSelected(c.Id))
                            .Select(c => (t, c))).ToList();
                    _dragGroup = selected && drag.Count > 1 ? drag : [(track, clip)];
                }
                else _dragGroup.Clear();
                e.Pointer.Capture(this);
                e.Handled = true;
                return;
            }
        }
        if (point.Properties.IsRightButtonPressed)
        {
            LaneContextRequested?.Invoke(track, beat);
            e.Handled = true;
            return;
        }
        if (!point.Properties.IsLeftButtonPressed)
            return;
        // Double-clicking an empty MIDI lane requests a one-bar clip starting at the bar's first
        // beat, or at the unsnapped beat with Alt. With 4 beats per bar, beat 9.5 gives start 8
        // and length 4.
        if (e.ClickCount == 2 && track is { IsMidi: true })
            CreateClipRequested?.Invoke(track, alt ? fineBeat
                : Math.Floor(beat / state.Signature.BeatsPerBar) * state.Signature.BeatsPerBar,
                state.Signature.BeatsPerBar);
        else if (e.ClickCount == 2 && track is { IsAudio: true } && track.CollapseToDefault())
        {
        }
        else
        {
            // The track may be null here. Shift on a MIDI lane starts drawing a new clip;
            // otherwise a time selection begins.
            LaneClicked?.Invoke(track, fineBeat);
            if (track is { IsMidi: true } && e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                BeginMidiCreation(e, track, lane, fineBeat);
            else BeginTimeSelection(e, track, fineBeat);
        }
        e.Handled = true;
    }

    bool OutsideArrangement(PointerEventArgs e, Point point)
    {
        // Allows an 8 px margin horizontally around the control.
        if (point.X < -8 || point.X > Bounds.Width + 8) return true;
        var scroll = this.GetVisualAncestors().OfType<ScrollViewer>()
            .FirstOrDefault(s => s.Name == "TracksScroll");
        // Vertically, the point is measured against the TracksScroll viewport when it is an
        // ancestor, so a point beyond the visible area counts as outside. Without that viewport,
        // the control's own bounds are used.
        if (scroll is null) return point.Y < -8 || point.Y > Bounds.Height + 8;
        var position = e.GetPosition(scroll);
        return position.Y < -8 || position.Y > scroll.Bounds.Height + 8;
    }
}
