using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AlsaFen.App.ViewModels;
using System.Text.Json.Nodes;

namespace AlsaFen.App.Infrastructure;

/// <summary>Track-header drag: reorder on the timeline, return/bus handles on the mixer.
/// The drag starts only once the pointer has moved past a small threshold after the press.</summary>
public static class TrackReorderDrag
{
    /// <summary>Wires <paramref name="handle"/> to start the drag and <paramref name="target"/> to
    /// accept it. The drop lands after the target when the pointer is in its second half: measured
    /// on X when horizontal, otherwise on Y against <paramref name="splitExtent"/> when given.</summary>
    public static void Attach(Control handle, Control target, Func<TrackViewModel?> track,
        bool horizontal, Action<bool?>? highlight=null, Func<double>? splitExtent=null)
    {
        AttachHandle(handle,track);
        DragDrop.SetAllowDrop(target,true);
        target.AddHandler(DragDrop.DragOverEvent,(_,e)=>
        {
            if(e.DataTransfer.TryGetValue(DragFormats.ProjectTrack)is not{}drag)return;
            bool allowed=CanDrop(drag,track());
            e.DragEffects=allowed?DragDropEffects.Move:DragDropEffects.None;
            highlight?.Invoke(allowed?(horizontal?e.GetPosition(target).X>target.Bounds.Width/2:
                e.GetPosition(target).Y>(splitExtent?.Invoke()??target.Bounds.Height)/2):null);
            e.Handled=true;
        });
        target.AddHandler(DragDrop.DragLeaveEvent,(_,_)=>highlight?.Invoke(null));
        target.AddHandler(DragDrop.DropEvent,(_,e)=>
        {
            if(e.DataTransfer.TryGetValue(DragFormats.ProjectTrack)is not{}drag)return;
            highlight?.Invoke(null);e.Handled=true;
            Drop(drag,track(),horizontal?e.GetPosition(target).X>target.Bounds.Width/2:e.GetPosition(target).Y>(splitExtent?.Invoke()??target.Bounds.Height)/2);
        });
    }

    public static void AttachHandle(Control handle, Func<TrackViewModel?> track)
    {
        // Per-handle press state; data is captured at press time so the drag carries the selection
        // as it was when the button went down.
        IPointer? pointer=null;PointerPressedEventArgs? press=null;ProjectTrackDrag? data=null;Point start=default;
        void Reset()
        {
            var p=pointer;pointer=null;press=null;data=null;
            // Only releases capture if this handle still holds it, so another control's capture is
            // left alone.
            if(ReferenceEquals(p?.Captured,handle))p!.Capture(null);
        }
        handle.AddHandler(InputElement.PointerPressedEvent,(_,e)=>
        {
            Reset();
            var target=track();
            // Only a single left click on a real track arms the drag; double clicks and other
            // buttons fall through.
            if(target is not{IsTrack:true}||!e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed||e.ClickCount!=1)return;
            // Pressing an unselected track, or pressing with modifiers, updates the selection;
            // a plain press on a selected track keeps it so the whole selection is dragged.
            if(!target.IsSelected||e.KeyModifiers!=KeyModifiers.None)
                target.Click(e.KeyModifiers.HasFlag(KeyModifiers.Control)||e.KeyModifiers.HasFlag(KeyModifiers.Meta),e.KeyModifiers.HasFlag(KeyModifiers.Shift));
            var ids=target.Owner.SelectedTrackIds;
            // If the clicked track ended up outside the selection, only that track is dragged.
            data=new ProjectTrackDrag(target.Owner.Session,ids.Contains(target.Id)?ids.ToArray():[target.Id]);
            press=e;start=e.GetPosition(handle);pointer=e.Pointer;pointer.Capture(handle);
        },RoutingStrategies.Bubble);
        handle.PointerReleased+=(_,_)=>Reset();
        // Capture is already gone here, so the state is cleared without calling Capture again.
        handle.PointerCaptureLost+=(_,_)=>{pointer=null;press=null;data=null;};
        handle.DetachedFromVisualTree+=(_,_)=>Reset();
        handle.PointerMoved+=async (_,e)=>
        {
            if(press is not{}p||data is not{}d)return;
            if(!e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed){Reset();return;}
            var offset=e.GetPosition(handle)-start;
            // Manhattan distance under 6 pixels counts as a click, not a drag.
            if(Math.Abs(offset.X)+Math.Abs(offset.Y)<6)return;
            // State is cleared before the drag starts so later move events during the drag do
            // nothing.
            Reset();
            if(!ValidSource(d))return;
            try{await DragFormats.StartAsync(p,DragFormats.ProjectTrack,d);}
            catch(OperationCanceledException){}
        };
    }

    /// <summary>
    /// Rejects drags from an older project generation, empty or duplicate id lists, and ids no
    /// longer in the project.
    /// </summary>
    public static bool ValidSource(ProjectTrackDrag drag)=>drag.Generation==drag.Source.ProjectGeneration&&
        drag.TrackIds.Count>0&&drag.TrackIds.Distinct().Count()==drag.TrackIds.Count&&
        drag.TrackIds.All(id=>drag.Source.Project.FindTrack(id)!=null);

    public static bool CanDrop(ProjectTrackDrag drag,TrackViewModel? target)
    {
        if(target is not{IsTrack:true}||!ReferenceEquals(drag.Source,target.Owner.Session)||!ValidSource(drag))return false;
        var project=drag.Source.Project;
        // A track cannot be dropped onto itself or any track in its own subtree.
        if(drag.TrackIds.Any(id=>project.Subtree(id).Any(t=>t.Id==target.Id)))return false;
        // Return tracks and ordinary tracks only reorder among their own kind.
        return drag.TrackIds.All(id=>project.FindTrack(id)!.IsReturn==target.IsReturn);
    }

    public static bool Drop(ProjectTrackDrag drag,TrackViewModel? target,bool after)
    {
        if(!CanDrop(drag,target))return false;
        var vm=target!.Owner;
        var project=vm.Session.Project;
        // Dropping after a track anchors on the last track of its subtree, so the drop lands after
        // its children, not between them.
        ulong anchor=after?project.Subtree(target.Id)[^1].Id:target.Id;
        return MoveTo(drag,vm,project.IndexOfTrack(anchor)+(after?1:0));
    }

    /// <summary>Moves the dragged tracks to project-model index <paramref name="index"/> through the
    /// track.reorder command.</summary>
    public static bool MoveTo(ProjectTrackDrag drag,MainViewModel vm,int index)
    {
        return ReferenceEquals(drag.Source,vm.Session)&&ValidSource(drag)&&vm.Execute("track.reorder",new JsonObject{
            ["trackIds"]=new JsonArray(drag.TrackIds.Select(id=>(JsonNode)JsonValue.Create(id)!).ToArray()),
            ["index"]=index})is not null;
    }
}
