/*
 * Draws MIDI notes inside arrangement lanes and lets the user edit them in place when a track has
 * inline MIDI editing on. A press selects notes, adds a note on double-click or in draw mode,
 * opens a delete menu on right-click, or starts a move or resize drag. Each pointer move rebuilds
 * a preview from the snapshot taken at press, and drawing shows that preview. Release sends the
 * preview as one batch edit. The selection set and the drag fields are shared by the pointer,
 * drawing and keyboard handlers, which also delete, clear or transpose the selection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.Themes;
using AlsaFen.App.ViewModels;
using System.Text.Json.Nodes;

namespace AlsaFen.App.Controls;

public sealed partial class ArrangementLanes : Control
{
    /// <summary>
    /// Pitch rows run downward from InlineTopPitch, one pitch per row. Labels appear only on C rows
    /// (pitch%12==0) and only when rows are at least 9 px tall.
    /// </summary>
    void DrawInlineNotes(DrawingContext context, TimelineState state, TrackViewModel track, MidiClipModel clip, double at, Rect body)
    {
        using var _=context.PushClip(body);
        double h=InlineRowHeight(body);
        for(int row=0;row<InlineRows;row++)
        {
            int pitch=track.InlineTopPitch-row; double y=body.Top+row*h;
            if(PianoRoll.IsBlack(pitch))context.FillRectangle(new SolidColorBrush(Colors.Black,.16),new Rect(body.X,y,body.Width,h));
            context.DrawLine(new Pen(Brush("Nd.Brush.GridBeat"),.5,null,PenLineCap.Flat,PenLineJoin.Miter,GainHandleWidth),new Point(body.X,y),new Point(body.Right,y));
            if(pitch%12==0&&h>=9)context.DrawText(new FormattedText(NoteModel.Name(pitch),System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,Typography.Regular,9,Brush("Nd.Brush.TextDim")),new Point(Math.Max(0,body.Left)+2,y));
        }
        foreach(var noteOriginal in clip.Notes)
        {
            InlineKey key=new(clip.Id,noteOriginal.Id);
            // Falls back to the stored note when no drag is running or the note is not in the
            // preview, which covers unselected notes during a drag.
            var note=track==_inlineTrack?_inlinePreview?.GetValueOrDefault(key,noteOriginal)??noteOriginal:noteOriginal;
            var rect=InlineRect(state,track,clip,note,body,at);
            bool selected=track==_inlineTrack&&_inlineSelected.Contains(key);
            context.FillRectangle(Brush(selected?"Nd.Brush.Accent":"Nd.Brush.Text"),rect);
            if(rect.Width>=32&&h>=9)context.DrawText(new FormattedText(NoteModel.Name(note.Pitch),System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,Typography.Regular,9,Brushes.Black),new Point(rect.X+3,rect.Y));
        }
    }
    /// <summary>
    /// Returns true when the press was consumed. Presses above the note body, outside a MIDI clip,
    /// or on a clip with a Pattern are left to other handlers.
    /// </summary>
    bool InlinePressed(PointerPressedEventArgs e,TimelineState state,TrackViewModel? track,Rect lane)
    {
        if(track==null||!track.InlineMidiEditing)return false;
        var p=e.GetCurrentPoint(this);
        if(p.Position.Y<InlineBody(lane).Top||HitClip(track,state.Beat(p.Position.X)) is not MidiClipModel clip||clip.Pattern!=null)return false;
        if(!p.Properties.IsLeftButtonPressed&&!p.Properties.IsRightButtonPressed)return false;
        CancelInlineDrag();
        Focus();
        // The selection belongs to a single track, so pressing on another track starts a new
        // selection.
        if(_inlineTrack!=track)_inlineSelected.Clear();
        _inlineTrack=track;
        var body=InlineBody(lane);
        // LastOrDefault picks the topmost note under the pointer, because notes are drawn in list
        // order.
        var note=clip.Notes.LastOrDefault(n=>InlineRect(state,track,clip,n,body).Contains(p.Position));
        bool additive=e.KeyModifiers.HasFlag(KeyModifiers.Control)||e.KeyModifiers.HasFlag(KeyModifiers.Meta)||e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        if(note!=null)
        {
            var key=new InlineKey(clip.Id,note.Id);
            // Modifier-clicks toggle one note. A plain click on an already selected note keeps the
            // selection, so the whole group can be dragged.
            if(additive){if(!_inlineSelected.Add(key))_inlineSelected.Remove(key);}else if(!_inlineSelected.Contains(key)){_inlineSelected.Clear();_inlineSelected.Add(key);}
            if(p.Properties.IsRightButtonPressed)
            {
                var menu=new ContextMenu();var delete=new MenuItem{Header="Delete Selected Notes"};delete.Click+=(_,_)=>DeleteInlineNotes();menu.Items.Add(delete);menu.Open(this);
            }
            else if(!additive)
            {
                // Snapshots every selected note across the track's MIDI clips. The pressed note
                // becomes the anchor, and its snapped start drives the move.
                _inlineOriginal=track.Clips.OfType<MidiClipModel>().SelectMany(c=>c.Notes.Select(n=>(new InlineKey(c.Id,n.Id),n))).Where(n=>_inlineSelected.Contains(n.Item1)).ToDictionary(n=>n.Item1,n=>n.Item2);_inlinePreview=new(_inlineOriginal);_inlineAnchor=key;
                // The resize zone at the right edge is min(GainHandleWidth/2, width/3) wide. On a
                // 9 px note this zone is at most 3 px.
                _inlinePress=p.Position;_inlineLane=lane;var rect=InlineRect(state,track,clip,note,body);_inlineResize=p.Position.X>=rect.Right-Math.Min(GainHandleWidth/2,rect.Width/3);e.Pointer.Capture(this);
            }
        }
        else
        {
            if(!additive)_inlineSelected.Clear();
            if(p.Properties.IsLeftButtonPressed&&(e.ClickCount==2||track.Owner.Editor.View.DrawMode))
            {
                // Alt skips snapping. The start is clamped so the note begins inside the clip and
                // at least 1/128 beat before its end.
                double beat=Math.Clamp(e.KeyModifiers.HasFlag(KeyModifiers.Alt)?state.Beat(p.Position.X):state.SnapBeat(state.Beat(p.Position.X)),clip.Start,clip.End-1.0/128);
                // Example: the clip ends at beat 8, the click is at beat 7.75 and the grid is 0.5,
                // which gives a duration of 0.25.
                double duration=Math.Min(Math.Max(1.0/128,state.GridStep()),clip.End-beat);
                // Note starts are stored relative to the clip start. The new note's id is added to
                // the selection.
                if(track.Owner.Execute("note.add",new JsonObject{["trackId"]=track.Id,["clipId"]=clip.Id,["pitch"]=InlinePitch(track,body,p.Position.Y),["start"]=beat-clip.Start,["duration"]=duration,["velocity"]=100})?["noteId"]?.GetValue<int>() is int added)_inlineSelected.Add(new(clip.Id,added));
            }
        }
        e.Handled=true;InvalidateVisual();return true;
    }
    bool InlineMoved(PointerEventArgs e,TimelineState state)
    {
        if(_inlineOriginal==null||_inlineTrack==null)return false;
        // Turning editing off or entering automation mode mid-drag drops the drag. It still
        // returns true so the move is consumed.
        if(!_inlineTrack.InlineMidiEditing||state.AutomationMode){CancelInlineDrag();return true;}
        // Snapping is applied to the anchor's absolute start and turned back into a delta. The
        // anchor lands on the grid while the other notes keep their offsets. Example: with anchor
        // start 1.1 and raw delta 0.8, if SnapBeat maps 1.9 to 2.0, the delta becomes 0.9.
        var point=e.GetPosition(this);var anchor=_inlineOriginal[_inlineAnchor];double beat=state.Beat(point.X)-state.Beat(_inlinePress.X);if(!e.KeyModifiers.HasFlag(KeyModifiers.Alt))beat=state.SnapBeat(anchor.Start+beat)-anchor.Start;
        // Dragging upward raises the pitch. The clamp keeps every note within 0–127, so if the
        // highest note is 125 the delta is at most +2.
        int pitchDelta=(int)Math.Round((_inlinePress.Y-point.Y)/InlineRowHeight(InlineBody(_inlineLane)));pitchDelta=Math.Clamp(pitchDelta,-_inlineOriginal.Values.Min(n=>n.Pitch),127-_inlineOriginal.Values.Max(n=>n.Pitch));
        // When resizing, the shortest note keeps at least 1/128 beat. When moving, the earliest
        // note cannot start before its clip.
        beat=_inlineResize?Math.Max(beat,1.0/128-_inlineOriginal.Values.Min(n=>n.Duration)):Math.Max(beat,-_inlineOriginal.Values.Min(n=>n.Start));
        // The preview is rebuilt from the originals on every move, so deltas never accumulate.
        _inlinePreview=_inlineOriginal.ToDictionary(kv=>kv.Key,kv=>_inlineResize?kv.Value with{Duration=kv.Value.Duration+beat}:kv.Value with{Start=kv.Value.Start+beat,Pitch=kv.Value.Pitch+pitchDelta});
        Hint.SetText(this,_inlineResize?"Resize notes. Alt disables snapping.":"Move notes. Alt disables snapping; Cmd/Ctrl/Shift-click selects multiple notes.");
        InvalidateVisual();return true;
    }
    bool InlineReleased(PointerReleasedEventArgs e)
    {
        if(_inlinePreview==null||_inlineTrack==null)return false;
        bool resize=_inlineResize;
        var preview=_inlinePreview;
        // Drag state and pointer capture are cleared before any early return, so a drag never
        // outlives the release.
        var track=_inlineTrack;CancelInlineDrag();e.Pointer.Capture(null);
        if(!track.InlineMidiEditing||(State?.AutomationMode??false))return true;
        // The batch runs inside one named gesture. A click without movement still sends the notes
        // with their unchanged values.
        using(track.Owner.BeginGesture(resize?"Resize Arrangement Notes":"Move Arrangement Notes"))
            track.Owner.Execute("note.editMany",new JsonObject{["edits"]=new JsonArray(preview.Select(kv=>(JsonNode)new JsonObject{["trackId"]=track.Id,["clipId"]=kv.Key.ClipId,["noteId"]=kv.Key.NoteId,["pitch"]=kv.Value.Pitch,["start"]=kv.Value.Start,["duration"]=kv.Value.Duration,["velocity"]=kv.Value.Velocity}).ToArray())});
        InvalidateVisual();return true;
    }
    void CancelInlineDrag(){_inlineOriginal=null;_inlinePreview=null;}
    public void SelectInlineAll()
    {
        // Selects notes from every MIDI clip on the current inline track.
        if(!InlineKeyboardActive||_inlineTrack is not {} track)return;
        _inlineSelected.Clear();
        foreach(var clip in track.Clips.OfType<MidiClipModel>())foreach(var note in clip.Notes)_inlineSelected.Add(new(clip.Id,note.Id));
        InvalidateVisual();
    }
    void DeleteInlineNotes()
    {
        if(_inlineTrack is not {} track)return;
        CancelInlineDrag();
        // Sends one note.remove per clip. ToArray fixes the groups before the commands run. Ids
        // that no longer resolve to a note are filtered out.
        using(track.Owner.BeginGesture("Delete Arrangement Notes"))foreach(var group in _inlineSelected.GroupBy(k=>k.ClipId).ToArray())
            if(track.Clips.OfType<MidiClipModel>().FirstOrDefault(c=>c.Id==group.Key) is {} clip)
                track.Owner.Execute("note.remove",new JsonObject{["trackId"]=track.Id,["clipId"]=clip.Id,["noteIds"]=new JsonArray(group.Where(k=>clip.FindNote(k.NoteId)!=null).Select(k=>(JsonNode)k.NoteId).ToArray())});
        _inlineSelected.Clear();
        InvalidateVisual();
    }
    /// <summary>
    /// Returns false for keys it does not handle, so they reach other handlers.
    /// </summary>
    bool InlineKeyDown(KeyEventArgs e)
    {
        if(!InlineKeyboardActive)return false;
        if(e.Key is Key.Delete or Key.Back && e.KeyModifiers==KeyModifiers.None){DeleteInlineNotes();}
        else if(e.Key==Key.Escape){CancelInlineDrag();_inlineSelected.Clear();InvalidateVisual();}
        else if(e.Key is Key.Up or Key.Down && e.KeyModifiers==KeyModifiers.None&&_inlineTrack is {} track)
        {
            int delta=e.Key==Key.Up?1:-1;
            var edits=track.Clips.OfType<MidiClipModel>().SelectMany(c=>c.Notes.Where(n=>_inlineSelected.Contains(new(c.Id,n.Id))).Select(n=>new MidiNoteEdit(track.Id,c.Id,n with{Pitch=n.Pitch+delta}))).ToArray();
            // Transposes only if every selected note stays in range. Otherwise nothing changes,
            // but the key is still marked handled.
            if(edits.All(edit=>NoteModel.IsValidPitch(edit.Note.Pitch)))
                track.Owner.Session.UpdateNotesMany(edits,"Transpose Arrangement Notes");
        }
        else return false;
        e.Handled=true;return true;
    }
}
