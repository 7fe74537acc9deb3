/*
 * Draws the take rows under each track and handles three pointer gestures: dragging a range on a
 * take to comp it, dragging across lanes to build a time selection, and clicks made with the draw,
 * erase and split tools. Each gesture keeps its state in private fields. A press sets them and
 * captures the pointer, moves update a preview and repaint, and release or cancel clears them. The
 * Pressed, Moved and Released handlers return true when they consumed the event and false
 * otherwise, so the caller can fall through to other handlers. A nested control paints the
 * playhead line.
 */
using System.Collections.Immutable;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Generators;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

/// <summary>Clip lanes aligned with the visible timeline.</summary>
public sealed partial class ArrangementLanes : Control
{
    /// <summary>
    /// State supplies the beat and pixel conversions, snapping, tool flags and playhead beat used
    /// by every method here.
    /// </summary>
    public static readonly StyledProperty<TimelineState?> StateProperty = AvaloniaProperty.Register<ArrangementLanes, TimelineState?>(nameof(State));
    public static readonly StyledProperty<IReadOnlyList<TrackViewModel>?> TracksProperty = AvaloniaProperty.Register<ArrangementLanes, IReadOnlyList<TrackViewModel>?>(nameof(Tracks));
    public static readonly StyledProperty<TrackViewModel?> MasterProperty = AvaloniaProperty.Register<ArrangementLanes, TrackViewModel?>(nameof(Master));
    /// <summary>
    /// When set, time selection and the edit tools are switched off.
    /// </summary>
    public static readonly StyledProperty<bool> MasterOnlyProperty = AvaloniaProperty.Register<ArrangementLanes, bool>(nameof(MasterOnly));
    /// <summary>Shade over the fade region.</summary>
    private static readonly IBrush FadeShade = new ImmutableSolidColorBrush(Colors.Black, 0.28);
    /// <summary>Thin dark line, readable over a bright waveform.</summary>
    private static readonly IPen FadeLine = new ImmutablePen(new ImmutableSolidColorBrush(Colors.Black, 0.7), 1);
    /// <summary>The small corner grab that reshapes the fade.</summary>
    private static readonly IBrush FadeHandleBrush = new ImmutableSolidColorBrush(Colors.White, 0.9);
    /// <summary>Level line: thin light stroke over a dark shadow so it reads over bright waveforms.</summary>
    private static readonly IPen GainLevelLine = new ImmutablePen(new ImmutableSolidColorBrush(Colors.White, 0.85), 1);
    private static readonly IPen GainLevelShadow = new ImmutablePen(new ImmutableSolidColorBrush(Colors.Black, 0.45), 1);
    private static readonly IPen EnvelopeShadow = new ImmutablePen(new ImmutableSolidColorBrush(Colors.Black, 0.45), 2.6);

    /// <summary>
    /// Identifies one note inside one clip. As a record struct it compares by value, so it works as
    /// a set or dictionary key.
    /// </summary>
    private readonly record struct InlineKey(ulong ClipId, int NoteId);

    /// <summary>
    /// Bundles a MIDI clip with its track, lane rectangle, a list of generated notes and a
    /// start/end pair. Notes starts empty, never null.
    /// </summary>
    private sealed class WandClip
    {
        public required TrackViewModel Track;
        public required Rect Lane;
        public required MidiClipModel Clip;
        public IReadOnlyList<GeneratedNote> Notes = [];
        public double Start, End;
    }

    /// <summary>
    /// Take rows stack below the track's base height, each 54 px tall, and row i starts at lane.Top
    /// + BaseHeight + 54·i. For example, with lane.Top 100 and BaseHeight 80, row 1 starts at 234.
    /// Rows entirely outside the control are skipped.
    /// </summary>
    private void DrawTakes(DrawingContext c, TimelineState state, TrackViewModel track, Rect lane)
    {
        if (!track.ShowTakeLanes)
            return;
        for (var i = 0; i < track.TakeRows.Count; i++)
        {
            var take = track.TakeRows[i].Model;
            var rect = new Rect(0, lane.Top + track.BaseHeight + (i * 54), lane.Width, 54);
            if (rect.Bottom < 0 || rect.Top > Bounds.Height)
                continue;
            // Keeps clip bodies and waveforms from spilling outside their row.
            using var _ = c.PushClip(rect);
            c.FillRectangle(new SolidColorBrush(Colors.Black, 0.10), rect);
            c.DrawLine(new Pen(Brush("Nd.Brush.Border"), 1), rect.TopLeft, rect.TopRight);
            var clips = take.Clips;
            foreach (var on in clips)
            {
                // Insets the clip 3 px top and bottom. Its width is at least 1 px, so very short
                // clips stay visible.
                var r = new Rect(state.X(on.Start), rect.Top + 3, Math.Max(1, on.Length * state.PixelsPerBeat), rect.Height - 6);
                if (r.Right < 0 || r.Left > lane.Width)
                    continue;
                // Uses the clip colour, else the track colour, and falls back to gray if neither
                // parses.
                var tint = Avalonia.Media.Color.TryParse(on.Color ?? track.Color, out var parsed) ? parsed : Colors.Gray;
                // Disabled clips are drawn at 40% opacity.
                using var opacity = c.PushOpacity(on.Enabled ? 1 : 0.4);
                using var __ = c.PushClip(r);
                if (on is AudioClipModel)
                {
                    var d = ClipPalette.For(tint);
                    c.DrawRectangle(d.Body, d.Border, new RoundedRect(r.Deflate(0.5), 3));
                }
                else
                {
                    c.FillRectangle(new SolidColorBrush(tint, 0.2), r);
                }
                // Audio waveforms use the take's own tempo and tempo map, scaled by the clip gain
                // converted from dB. MIDI clips draw their notes instead.
                if (on is AudioClipModel audio && Waveforms?.Get(audio) is { } waveform)
                    WaveformRenderer.DrawClip(c, waveform, audio, r.X, state.PixelsPerBeat, r, take.Tempo, tint,
                        Decibels.ToGain(audio.GainDb), take.TempoMap);
                else if (on is MidiClipModel midi)
                    DrawNotes(c, state, midi, on.Start, r);
            }
            // Outlines the take currently selected on the track.
            if (track.SelectedInlineTakeId == take.Id)
                c.DrawRectangle(null, new Pen(Brush("Nd.Brush.Accent"), 1), rect.Deflate(1));
            // Shows the range being dragged for comping, but only on the take where the drag
            // started.
            if (track == _takeTrack && _takeId == take.Id)
            {
                var mark = new Rect(state.X(_takeFrom), rect.Top + 1, Math.Max(1, (_takeTo - _takeFrom) * state.PixelsPerBeat), rect.Height - 2);
                // Fills with the theme accent at 15% alpha, or a fixed fallback colour when the
                // resource is not a solid brush.
                c.FillRectangle(new SolidColorBrush(this.TryFindResource("Nd.Brush.Accent", ActualThemeVariant, out var accent) && accent is ISolidColorBrush solid ? solid.Color : Color.Parse("#35C2A6"), 0.15), mark);
                c.DrawRectangle(null, new Pen(Brush("Nd.Brush.Accent"), 2), mark);
            }
        }
    }

    /// <summary>
    /// Takes are read-only while the track is frozen or while MIDI or the transport is recording.
    /// </summary>
    private static bool TakeEditable(TrackViewModel track) =>
        !track.IsFrozen && !track.Owner.Session.IsRecordingMidi && !track.Owner.Session.GetTransportState().Recording;

    /// <summary>
    /// Converts the pointer to a beat of at least 0, snaps it unless Alt is held, then clamps it
    /// into the take's start..end range.
    /// </summary>
    private static double TakeBeat(TimelineState state, TakeLaneModel take, PointerEventArgs e, Control owner)
    {
        var beat = Math.Max(0, state.Beat(e.GetPosition(owner).X));
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Alt))
            beat = state.SnapBeat(beat);
        return Math.Clamp(beat, take.Start, take.End);
    }

    /// <summary>
    /// Returns false when the press misses every take row, so other handlers can try. A right click
    /// raises the lane context request at the clicked beat.
    /// </summary>
    private bool TakePressed(PointerPressedEventArgs e, TimelineState state)
    {
        if (HitTake(e.GetPosition(this)) is not (var track, var row, _))
            return false;
        e.Handled = true;
        var point = e.GetCurrentPoint(this).Properties;
        if (point.IsRightButtonPressed)
        {
            LaneContextRequested?.Invoke(track, state.Beat(e.GetPosition(this).X));
            return true;
        }
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return true;
        // Drops any inline note drag and note selection before selecting the take. Selection
        // happens even when the take cannot be edited.
        CancelInlineDrag();
        _inlineTrack = null;
        _inlineSelected.Clear();
        track.SelectInlineTake(row.Model.Id);
        if (!TakeEditable(track))
            return true;
        _takeTrack = track;
        _takeId = row.Model.Id;
        // Anchor, from and to start equal, giving a zero-length range until the pointer moves.
        _takeAnchor = _takeFrom = _takeTo = TakeBeat(state, row.Model, e, this);
        _takeMoved = false;
        _takePointer = e.Pointer;
        Focus();
        e.Pointer.Capture(this);
        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// If the take lanes were hidden, the take vanished or editing became blocked mid-drag, the
    /// drag is cancelled but the event still counts as handled.
    /// </summary>
    private bool TakeMoved(PointerEventArgs e, TimelineState state)
    {
        var track = _takeTrack;
        if (track is null)
            return false;
        var take = track.TakeRows.FirstOrDefault(r => r.Model.Id == _takeId)?.Model;
        if (track.ShowTakeLanes is false || take is null || !TakeEditable(track))
        {
            CancelTakeDrag();
            return true;
        }
        var beat = TakeBeat(state, take, e, this);
        _takeFrom = Math.Min(_takeAnchor, beat);
        _takeTo = Math.Max(_takeAnchor, beat);
        // Latches once the pointer has gone more than 3 px from the anchor. At 40 px per beat, 0.1
        // beat is 4 px and counts as moved.
        _takeMoved |= Math.Abs(beat - _takeAnchor) * state.PixelsPerBeat > 3;
        InvalidateVisual();
        e.Handled = true;
        return true;
    }

    private bool TakeReleased(PointerReleasedEventArgs e)
    {
        var track = _takeTrack;
        if (track is null)
            return false;
        // Copies the drag state first because CancelTakeDrag clears the track and pointer.
        var id = _takeId;
        var from = _takeFrom;
        var to = _takeTo;
        var moved = _takeMoved;
        CancelTakeDrag();
        // Comps only a real drag at least a sixteenth of a beat long, and only if the take still
        // exists and is editable at release.
        if (moved && to - from >= 0.0625 && TakeEditable(track) && track.TakeRows.Any(r => r.Model.Id == id))
            track.CompInlineTake(id, from, to);
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Releases pointer capture only when this control holds it. _takeId is left as is, but a null
    /// _takeTrack makes the drag inactive.
    /// </summary>
    private void CancelTakeDrag()
    {
        var pointer = _takePointer;
        _takePointer = null;
        _takeTrack = null;
        if (ReferenceEquals(pointer?.Captured, this))
            pointer.Capture(null);
        InvalidateVisual();
    }

    private void BeginTimeSelection(PointerPressedEventArgs e, TrackViewModel? track, double beat)
    {
        if (MasterOnly || Tracks is not { Count: > 0 })
            return;
        // With no track under the press, the anchor is the last track index.
        _timeAnchorTrack = track is null ? Tracks.Count - 1 : Tracks.ToList().IndexOf(track);
        _timeAnchorBeat = beat;
        _timePress = e.GetPosition(this);
        _timeMoved = false;
        _timePreview = null;
        Focus();
        e.Pointer.Capture(this);
    }

    private bool MoveTimeSelection(PointerEventArgs e, TimelineState state, Point p)
    {
        if (_timeAnchorTrack is not { } anchor || Tracks is not { Count: > 0 } tracks)
            return false;
        // Pointer above every lane maps to the first track, and below every lane to the last.
        var target = HitLane(p.Y).Item1 is { } hit
            ? tracks.ToList().IndexOf(hit)
            : p.Y < 0 ? 0 : tracks.Count - 1;
        // The snapped path has no lower clamp; only the Alt path forces the beat to be at least 0.
        var beat = e.KeyModifiers.HasFlag(KeyModifiers.Alt) ? Math.Max(0, state.Beat(p.X)) : state.SnapBeat(state.Beat(p.X));
        // Movement is measured horizontally in pixels from the press point.
        _timeMoved |= Math.Abs(p.X - _timePress.X) > 3;
        // Takes the contiguous run of tracks between anchor and target. For example, anchor 3 and
        // target 1 give Skip(1).Take(3), which is tracks 1 to 3.
        _timePreview = new ClipTimeSelection(
            Math.Min(_timeAnchorBeat, beat),
            Math.Max(_timeAnchorBeat, beat),
            tracks.Skip(Math.Min(anchor, target)).Take(Math.Abs(target - anchor) + 1).Select(t => t.Id).ToImmutableList());
        InvalidateVisual();
        e.Handled = true;
        return true;
    }

    private bool FinishTimeSelection(PointerReleasedEventArgs e)
    {
        if (_timeAnchorTrack is null)
            return false;
        var selection = _timePreview;
        var moved = _timeMoved;
        _timeAnchorTrack = null;
        _timePreview = null;
        e.Pointer.Capture(null);
        // Commits through the view model only after a real drag of at least a sixteenth of a beat.
        // A plain click just clears the preview.
        if (moved && selection is { } s && s.To - s.From >= 0.0625 && DataContext is MainViewModel view)
            view.Execute("selection.setTime", new JsonObject { ["from"] = s.From, ["to"] = s.To, ["trackIds"] = new JsonArray(s.TrackIds.Select(id => (JsonNode?)JsonValue.Create(id)).ToArray()) });
        InvalidateVisual();
        e.Handled = true;
        return true;
    }

    private void DrawTimeSelection(DrawingContext context, TimelineState state)
    {
        // While dragging, the preview wins over the session's stored time selection.
        if (MasterOnly || ((_timePreview ?? (DataContext as MainViewModel)?.Session.TimeSelection) is not { } selection))
            return;
        var x = state.X(selection.From);
        var width = state.X(selection.To) - x;
        if (width <= 0)
            return;
        // y advances by each track's full height, take rows included, while the highlight covers
        // only the base height minus 1 px at top and bottom.
        var y = 0d;
        foreach (var track in Tracks ?? [])
        {
            if (selection.TrackIds.Contains(track.Id))
            {
                var rect = new Rect(x, y + 1, width, Math.Max(0, track.BaseHeight - 2));
                using (context.PushOpacity(0.2))
                    context.FillRectangle(Brush("Nd.Brush.Accent"), rect);
                context.DrawRectangle(null, new Pen(Brush("Nd.Brush.Accent"), 1), rect);
            }
            y += track.Height;
        }
    }

    private bool EditToolPressed(PointerPressedEventArgs e, TimelineState state)
    {
        // Leaves the select and wand tools, master-only mode and non-left buttons to other
        // handlers.
        if (state.SelectTool || state.WandTool || MasterOnly || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return false;
        var p = e.GetPosition(this);
        var (track, lane) = HitLane(p.Y);
        // Presses in take rows below the base height are not edit-tool clicks.
        if (track is null || !track.HasClips || p.Y >= lane.Top + track.BaseHeight)
            return false;
        var raw = state.Beat(p.X);
        var beat = e.KeyModifiers.HasFlag(KeyModifiers.Alt) ? Math.Max(0, raw) : state.SnapBeat(raw);
        // Hit-tests with the unsnapped beat so the clip under the pointer is found even when
        // snapping moves the beat past its edge.
        var clip = HitClip(track, raw);
        if (state.DrawTool)
        {
            if (clip is not null)
            {
                // The draw tool over an existing clip defers to other handlers.
                return false;
            }
            if (track.IsMidi && !track.IsFrozen)
            {
                LaneClicked?.Invoke(track, beat);
                // The creation area covers only the clip row, not the take rows.
                BeginMidiCreation(e, track, new Rect(lane.X, lane.Y, lane.Width, track.BaseHeight), beat);
                _createMidiByTool = true;
            }
        }
        else if (clip is not null)
        {
            ClipSelected?.Invoke(track, clip, beat);
            if (state.EraseTool)
            {
                track.Owner.Execute("clip.delete", new JsonObject { ["trackId"] = track.Id, ["clipId"] = clip.Id });
            }
            else if (beat - clip.Start >= 0.0625 && clip.End - beat >= 0.0625)
                track.Owner.Execute("clip.split", new JsonObject { ["trackId"] = track.Id, ["clipId"] = clip.Id, ["beat"] = beat });
        }
        else
        {
            LaneClicked?.Invoke(track, beat);
        }
        Focus();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Paints the playhead as a 1 px vertical line down the owner's content height, reading the
    /// owner's state each render.
    /// </summary>
    private sealed class PlayheadLine : Control
    {
        private readonly ArrangementLanes _owner;
        public PlayheadLine(ArrangementLanes owner) => _owner = owner;
        public override void Render(DrawingContext context)
        {
            if (_owner.State is not { } state)
                return;
            // Rounding and adding 0.5 centres the 1 px line on a pixel so it stays sharp.
            var x = Math.Round(state.X(state.PlayheadBeat)) + 0.5;
            if (x < 0 || x > Bounds.Width)
                return;
            context.DrawLine(new Pen(_owner.Brush("Nd.Brush.Playhead"), 1), new Point(x, 0), new Point(x, _owner._contentHeight));
        }
    }
}
