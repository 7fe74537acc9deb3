/*
 * Edits the points of one automation lane on the open clip. That clip is the selected Session
 * slot's clip, or, when no slot is selected, the arrangement clip selected in the session. Every
 * read is computed from owner state. Writes go through owner.Execute with the command chosen by
 * IsArrangement, then Refresh raises change notifications for the computed properties. The point
 * selection is an index into Points and resets when the clip or target changes.
 */
using System.Collections.Immutable;using System.Text.Json.Nodes;
using AlsaFen.App.Controls;using AlsaFen.App.Infrastructure;
using AlsaFen.Core.Model;
namespace AlsaFen.App.ViewModels;
public sealed partial class SessionEnvelopeViewModel:ObservableObject
{
    readonly MainViewModel owner;
    public SessionEnvelopeViewModel(MainViewModel owner)
    {
        this.owner=owner;
        Target=AutomationTarget.Volume;
        SelectedIndex=-1;
    }
    public MainViewModel Owner=>owner;
    public PianoRollState View=>owner.Editor.View;
    public (ulong Track,ulong Scene)? Slot=>owner.SelectedSessionSlot;
    public SessionClipModel? Clip=>Slot is var(track,scene)?owner.Session.SessionClip(track,scene):null;
    ulong? TrackId=>Slot?.Track??ArrangementClip?.Track;
    ulong _clipId;
    public (ulong Track,ClipModel Clip)? ArrangementClip
    {
        get
        {
            // A selected Session slot takes precedence; an arrangement clip counts only when no
            // slot is selected.
            if(Slot is null&&owner.Session.SelectedClip is (var track,var id)&&
                owner.Session.Project.FindTrack(track)?.FindClip(id) is {} clip)
                return (track,clip);
            return null;
        }
    }
    ImmutableList<AutomationLane>? Lanes=>(Clip?.Automation)??ArrangementClip?.Clip.Envelopes;
    /// <summary>
    /// Falls back to 4 beats when no clip is open.
    /// </summary>
    public double Length=>Clip?.Clip.Length??ArrangementClip?.Clip.Length??4;
    public AutomationTarget Target{get;private set;}
    public AutomationRow? Row{get;private set;}
    public AutomationLane? Lane=>Lanes?.Find(l=>l.Target==Target);
    public ImmutableList<AutomationPoint> Points=>Lane?.Points??ImmutableList<AutomationPoint>.Empty;
    /// <summary>
    /// Enabled is false when the track's automation for this target is overridden, even if the lane
    /// itself is enabled.
    /// </summary>
    public bool Enabled=>Lane is{Enabled:true}&&TrackId is {} track&&!owner.Session.IsAutomationOverridden(track,Target);
    public bool HasLane=>Lane is not null;
    /// <summary>A clip is open: a Session slot's or an arrangement clip.</summary>
    public bool HasClip=>Clip is not null||ArrangementClip is not null;
    /// <summary>The open clip is an arrangement clip (its envelopes are clip envelopes).</summary>
    public bool IsArrangement=>Clip is null&&ArrangementClip is not null;
    public bool Editable=>HasClip&&Row?.Editable==true;
    public string TargetName=>Row?.Name??Target.ToString();
    public int SelectedIndex{get;private set;}
    public AutomationPoint? SelectedPoint=>SelectedIndex>=0&&SelectedIndex<Points.Count?Points[SelectedIndex]:null;
    public bool HasPoint=>SelectedPoint is not null;
    public double Beat=>SelectedPoint?.Beat??0;
    /// <summary>
    /// With no point selected, Value shows the row's static value.
    /// </summary>
    public double Value=>SelectedPoint?.Value??Row?.StaticValue??0;
    public double Curve=>SelectedPoint?.Curve??0;
    /// <summary>
    /// Arrangement: transport beat minus clip start. A looping Session clip wraps the editor
    /// playhead, e.g. playhead 10 with length 4 gives 2. Otherwise the editor playhead is used as
    /// is.
    /// </summary>
    public double Playhead=>ArrangementClip is var(_,clip)?owner.Session.Engine.GetTransportState().Beat-clip.Start:
        Clip is{Loop:true}?owner.Editor.Playhead%Length:owner.Editor.Playhead;
    public void RefreshPlayback()=>Raise(nameof(Playhead));
    public void Refresh()
    {
        // Id 0 stands for no open clip; any change of id clears the selection and scroll offset.
        var current=Clip?.Clip.Id??ArrangementClip?.Clip.Id??0;
        if(_clipId!=current)
        {
            _clipId=current;
            SelectedIndex=-1;
            View.OffsetBeats=0;
        }
        // Drops a selection index that no longer fits the current point list.
        if(SelectedIndex>=Points.Count)SelectedIndex=-1;
        Row=TrackId is {} trackId&&owner.Tracks.FirstOrDefault(t=>t.Id==trackId) is {} track?new AutomationRow(track,Target):null;
        // Playhead is left out here; RefreshPlayback raises it separately.
        foreach(var name in new[]{nameof(HasClip),nameof(Length),nameof(Row),nameof(Points),nameof(Enabled),nameof(HasLane),nameof(Editable),
            nameof(TargetName),nameof(HasPoint),nameof(Beat),nameof(Value),nameof(Curve)})Raise(name);
    }
    public void ChooseTarget(AutomationTarget target)
    {
        Target=target;
        SelectedIndex=-1;
        Refresh();
    }
    public void Select(int index)
    {
        SelectedIndex=index;
        Refresh();
    }
    /// <summary>
    /// Sends the whole replacement list, each point as [beat,value,curve]. Nothing happens when not
    /// Editable or no clip is open.
    /// </summary>
    public void SetPoints(IEnumerable<AutomationPoint> points,double? selectBeat=null)
    {
        if(Editable&&Args() is {} args)
        {
            args["target"]=Target.ToString();
            args["points"]=new JsonArray(points.Select(p=>(JsonNode)new JsonArray(p.Beat,p.Value,p.Curve)).ToArray());
            owner.Execute(IsArrangement?"clip.setEnvelope":"session.setAutomation",args);
            // Reselects by beat in the updated list, so the selection follows the moved point; if
            // no point has that beat the index becomes -1.
            if(selectBeat is {} beat)SelectedIndex=Points.FindLastIndex(p=>p.Beat==beat);
            Refresh();
        }
    }
    public void MoveSelected(double beat,double value,double? curve=null)
    {
        if(SelectedPoint is not {} point)return;
        // Only the beat is clamped, to [0, Length]; value is sent unchanged.
        beat=Math.Clamp(beat,0,Length);
        SetPoints(Points.SetItem(SelectedIndex,point with{Beat=beat,Value=value,Curve=curve??point.Curve}),beat);
    }
    public void DeleteSelected()
    {
        if(HasPoint)
        {
            SetPoints(Points.RemoveAt(SelectedIndex));
            Select(-1);
        }
    }
    public void Clear()
    {
        SetPoints([]);
        Select(-1);
    }
    public void ToggleEnabled()
    {
        // Needs a lane but not Editable. The sent value negates Enabled, so an overridden lane
        // (Enabled false) is sent enabled=true.
        if(HasLane&&Args() is {} args)
        {
            args["target"]=Target.ToString();
            args["enabled"]=!Enabled;
            owner.Execute(IsArrangement?"clip.setEnvelopeEnabled":"session.setAutomationEnabled",args);
        }
    }
    /// <summary>
    /// Slot arguments come from MainViewModel.SlotArgs; arrangement clips use trackId and clipId;
    /// null when no clip is open.
    /// </summary>
    JsonObject? Args()
    {
        if(Slot is var(track,scene))
            return MainViewModel.SlotArgs(track,scene);
        if(ArrangementClip is var(clipTrack,clip))
            return new() { ["trackId"]=clipTrack,["clipId"]=clip.Id };
        return null;
    }
}
/// <summary>
/// Row for one take lane with a fixed height of 54; every action forwards to the owning track by
/// Model.Id.
/// </summary>
public sealed class TakeLaneRow(TrackViewModel track,TakeLaneModel model,bool editable)
{
    public TakeLaneModel Model{get;}=model;
    public string Name=>Model.Name;
    public double Height=>54;
    public bool Editable{get;}=editable;
    public bool Auditioning=>track.IsTakeAuditioning(Model.Id);
    public void ToggleAudition()
    {
        // Selects the take before auditioning it so the selection and the audition stay on the
        // same take.
        Select();
        track.AuditionInlineTake(Model.Id);
    }
    public bool IsSelected=>track.SelectedInlineTakeId==Model.Id;
    public void Select()=>track.SelectInlineTake(Model.Id);
    public void UseWhole()
    {
        Select();
        // Comps the whole take, from Model.Start to Model.End, after selecting it.
        track.CompInlineTake(Model.Id,Model.Start,Model.End);
    }
}
