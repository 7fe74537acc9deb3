/*
 * Adds track and project templates and tempo-map editing to the session. A track template's linked
 * returns are matched by name to the project's own returns, and its tracks are then copied in
 * after the selected top-level group. A project template comes from a factory builder when one
 * matches the id, and otherwise from a saved file whose media is collected before loading. Tempo
 * edits validate beat, BPM and shape, build a new point list and commit it through Update under an
 * undo label. Recording tempo keeps _tempoWriteBeat between calls, so a forward-moving write
 * replaces the points it sweeps over.
 */
using System.Collections.Immutable;
using System.Threading.Channels;
using System.Xml.Linq;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    public IReadOnlyList<ulong> InsertTrackTemplate(string id, int? index = null)
    {
        var loaded = Templates.Load(id);
        if (loaded.Info.Kind != TemplateKind.Track) throw new ArgumentException("Not a track template.");
        var source = loaded.Project; var remap = new Dictionary<ulong, ulong>();
        // A template return whose trimmed name matches a project return, ignoring case, maps to
        // that return's id. Unmatched returns get no entry in remap.
        foreach (var oldId in loaded.LinkedReturns)
        {
            var oldReturn = source.FindTrack(oldId);
            if (oldReturn is not null && oldReturn.IsReturn && Project.Returns.FirstOrDefault(r => string.Equals(r.Name.Trim(), oldReturn.Name.Trim(), StringComparison.OrdinalIgnoreCase)) is { } existing) remap[oldId] = existing.Id;
        }
        // Casting to uint turns a negative index into a huge value, so one comparison rejects
        // negatives and anything past ReturnsStart. ReturnsStart itself is accepted.
        if (index is { } i && (uint)i > Project.ReturnsStart) throw new ArgumentOutOfRangeException(nameof(index));
        return CopyTracks(source, source.Tracks, false, remap, "Insert Track Template", index ?? TemplateInsertIndex());
    }
    private int? TemplateInsertIndex()
    {
        // Returns null when nothing is selected or the selection is a return.
        if (SelectedTrackId is not { } selected || Project.FindTrack(selected) is not { IsReturn: false } start) return null;
        var top = start;
        // The walk is capped by the track count, so a cycle in group outputs still ends.
        for (int steps = 0; steps <= Project.Tracks.Count && Project.ParentGroup(top) is { } group; steps++) top = group;
        var subtree = Project.Subtree(top.Id);
        // Points just past the last track of that group's subtree, so the template lands after the
        // whole group and not inside it. For example, a selected track in a group at index 2 whose
        // subtree ends at index 5 gives 6.
        return Project.IndexOfTrack(subtree[^1].Id) + 1;
    }
    public TemplateInfo SaveProjectTemplate(string name, bool includeClips = false, string description = "")
    {
        // Plugin states are captured first so the saved project carries their current values.
        CapturePluginStates(null, false, false);
        var project = Project;
        // Without clips, each track is stripped by WithoutContent, and master automation and
        // chords are emptied.
        if (!includeClips) project = project with { Tracks = project.Tracks.Select(WithoutContent).ToImmutableList(), Master = project.Master with { Automation = [] }, Chords = [] };
        // WorkTime is never saved. DJ settings are saved only together with clips.
        var transport = TransportForSave() with { WorkTime = null, Dj = includeClips ? _transportSettings.Dj : null };
        return Templates.Save(TemplateKind.Project, name, description, project, transport, [], includeClips);
    }
    public void NewProjectFromTemplate(string id)
    {
        // Factory templates win. The saved-template store is consulted only when no factory
        // template matches.
        var factory = FactoryTemplates.Find(id);
        if (factory is not null)
        {
            _engine.Stop();
            // Starts from a blank state at the factory tempo in 4/4 so Build works on an empty
            // project.
            LoadState(new(factory.Tempo, TimeSignature.FourFour, new(false, 0, 16, false, false, false), [], new(0, 0), 1), new(false, 0.5, 0), null);
            factory.Build(this);
            // Reloads the built project and transport through LoadState, the same path the
            // saved-template branch uses.
            LoadState(Project, _transportSettings, null);
            return;
        }
        var loaded = Templates.Load(id);
        if (loaded.Info.Kind != TemplateKind.Project) throw new ArgumentException("Not a project template.");
        // Media referenced by the template is gathered, together with _tempRecordings, before the
        // state is loaded.
        var state = ProjectMedia.Collect(loaded.Project, _tempRecordings);
        _engine.Stop(); LoadState(state, loaded.Transport, null);
    }
    public void DeleteTemplate(string id) => Templates.Delete(id);
    private static TrackModel WithoutContent(TrackModel track)
    {
        // A frozen track falls back to its pre-freeze source, but keeps the current id, name,
        // colour, mixer, routing and send fields.
        var copy = (track.Frozen?.Source ?? track) with { Id = track.Id, Name = track.Name, Color = track.Color, VolumeDb = track.VolumeDb, Pan = track.Pan, Mute = track.Mute, Solo = track.Solo, Output = track.Output, Sends = track.Sends, PreFader = track.PreFader };
        // Leaves a bare track shell: unarmed, with no clips, takes, automation, clip effects or
        // session clips, and take numbering restarted at 1.
        return copy with { Arm = false, Clips = [], TakeLanes = [], NextTakeId = 1, Automation = [], ClipEffects = [], Frozen = null, SessionClips = ImmutableDictionary<ulong, SessionClipModel>.Empty };
    }

    private void RecordTempo(double bpm, double beat)
    {
        ValidateTempoPoint(beat, bpm);
        if (!_recordingActive) PollRecording();
        var map = Project.TempoMap;
        // A disabled map's points are discarded, so recording starts over from a single point at
        // beat 0 holding the project tempo.
        var points = map.Enabled ? map.Points.ToList() : [];
        var next = map.NextPointId;
        if (points.Count == 0) points.Add(new(next++, 0, Project.Tempo, TempoShape.Step));
        var existing = points.FirstOrDefault(p => Math.Abs(p.Beat - beat) < 1e-9);
        // Snaps to a point that lies within 1e-9 beats, so that point is overwritten and not
        // duplicated.
        if (existing is not null) beat = existing.Beat;
        var continuingTake = _tempoWriteBeat is { } last && last <= beat;
        // On a fresh write inside a non-step segment, a step point at beat - 1e-9 holds the
        // curve's current BPM, so the curve before the write keeps its shape. A Bezier segment is
        // first split at that point.
        if (!continuingTake && map.Enabled && beat > 0 && points.LastOrDefault(p => p.Beat < beat) is { Shape: not TempoShape.Step } previous && beat - 1e-9 is { } tail && tail > previous.Beat)
        {
            if (previous.Shape == TempoShape.Bezier) { points.Remove(previous); points.Add(map.SplitBezierLeft(previous.Id, tail)); }
            points.Add(new(next++, tail, map.BpmAt(tail, Project.Tempo), TempoShape.Step));
        }
        var from = continuingTake ? _tempoWriteBeat!.Value : beat;
        bool coalesce = continuingTake && beat - from < 1.0 / 64;
        // Clears points in [from, beat]. The beat-0 point stays unless the write is at 0. For
        // example, with the last write at 4.0 and this one at 5.0, the point at 4.0 stays. With
        // this one at 4.01, the gap is under 1/64 beat, so the point at 4.0 is replaced.
        points.RemoveAll(p => p.Beat >= from && p.Beat <= beat && (p.Beat != 0 || beat <= 0) && (p.Beat != from || from >= beat || coalesce));
        if (existing is not null) points.RemoveAll(p => p.Id == existing.Id);
        // An overwritten point keeps its old id.
        points.Add(new(existing?.Id ?? next++, beat, bpm, TempoShape.Step));
        if (points.Count > MaxChords) throw new ArgumentException("Tempo map has reached 4096 points. Stop recording and simplify the map.");
        Update(p => p with { TempoMap = new(true, points.OrderBy(a => a.Beat).ToImmutableList(), next) }, "Record Tempo");
        // Remembered so the next call at or after this beat continues the same take.
        _tempoWriteBeat = beat;
    }

    public void SetTempoMapEnabled(bool enabled)
    {
        var map = Project.TempoMap;
        // Enabling an empty map seeds a step point at beat 0 at the project tempo, which uses up
        // one id.
        if (enabled && map.Points.Count == 0) map = map with { Points = ImmutableList.Create(new TempoMapPoint(map.NextPointId, 0, Project.Tempo, TempoShape.Step)), NextPointId = map.NextPointId + 1 };
        Update(p => p with { TempoMap = map with { Enabled = enabled } }, "Enable Tempo Map");
    }
    private static void ValidateTempoShape(TempoShape shape)
    {
        if (!Enum.IsDefined(shape)) throw new ArgumentException("Tempo shape must be Step, Linear, Exponential or Bezier.");
    }
    private static void ValidateTempoPoint(double beat, double bpm)
    {
        if (!double.IsFinite(beat) || beat < 0 || beat > 1_000_000_000 || !double.IsFinite(bpm) || bpm < 20 || bpm > 999)
            throw new ArgumentException("Tempo points need beat 0..1e9 and BPM 20..999.");
    }

    /// <summary>
    /// A map with no points and a nonzero new beat also gets a beat-0 point at the project tempo.
    /// The returned id is the requested point's. Adding always enables the map.
    /// </summary>
    public ulong AddTempoPoint(double beat, double bpm, TempoShape shape = TempoShape.Step)
    { ValidateTempoPoint(beat, bpm); ValidateTempoShape(shape); var map = Project.TempoMap; if (map.Points.Count >= MaxChords) throw new ArgumentException("At most 4096 tempo points."); if (map.Points.Any(p => Math.Abs(p.Beat - beat) < 1e-9)) throw new ArgumentException("A tempo point already exists at this beat."); var id = map.NextPointId; var points = map.Points.Add(new(id, beat, bpm, shape)); var next = id + 1; if (beat != 0 && map.Points.Count == 0) points = points.Add(new(next++, 0, Project.Tempo, TempoShape.Step)); Update(p => p with { TempoMap = new(true, points.Sort((a, b) => a.Beat.CompareTo(b.Beat)), next) }, "Add Tempo Point"); return id; }
    public void MoveTempoPoint(ulong id, double? beat = null, double? bpm = null, TempoShape? shape = null)
    {
        var map = Project.TempoMap; var previous = map.Points.FirstOrDefault(p => p.Id == id) ?? throw new ArgumentException("Unknown tempo point."); var moved = previous with { Beat = beat ?? previous.Beat, Bpm = bpm ?? previous.Bpm, Shape = shape ?? previous.Shape }; ValidateTempoShape(moved.Shape); ValidateTempoPoint(moved.Beat, moved.Bpm);
        // The beat-0 point cannot leave beat 0. An unchanged point returns early, so no undo step
        // is recorded.
        if (previous.Beat == 0 && moved.Beat != 0) throw new ArgumentException("The initial tempo point stays at beat 0."); if (map.Points.Any(p => p.Id != id && Math.Abs(p.Beat - moved.Beat) < 1e-9)) throw new ArgumentException("A tempo point already exists here."); if (moved == previous) return;
        Update(p => p with { TempoMap = map with { Points = map.Points.Replace(previous, moved).Sort((a, b) => a.Beat.CompareTo(b.Beat)) } }, "Move Tempo Point");
    }
    private static void ValidateTempoControls(TempoMapPoint point)
    {
        if (!double.IsFinite(point.Control1X) || point.Control1X is < 0 or > 1 || !double.IsFinite(point.Control2X) || point.Control2X is < 0 or > 1 || point.Control1Bpm is { } one && (!double.IsFinite(one) || one is < 20 or > 999) || point.Control2Bpm is { } two && (!double.IsFinite(two) || two is < 20 or > 999))
            throw new ArgumentException("Bezier handles need X 0..1 and BPM 20..999.");
    }
    public void SetTempoCurve(ulong id, double? control1X = null, double? control1Bpm = null, double? control2X = null, double? control2Bpm = null, bool reset = false)
    {
        // A Bezier describes the segment up to the next point, so the last point is rejected.
        var map = Project.TempoMap; var index = map.Points.FindIndex(p => p.Id == id); if (index < 0 || index + 1 >= map.Points.Count) throw new ArgumentException("Select a tempo point with a following point.");
        // A reset puts the handles at 1/3 and 2/3 and clears their BPMs unless values are given.
        // Otherwise null arguments keep the current values, so only a reset can clear a handle
        // BPM.
        var previous = map.Points[index]; var moved = reset ? previous with { Shape = TempoShape.Bezier, Control1X = control1X ?? 1.0 / 3, Control1Bpm = control1Bpm, Control2X = control2X ?? 2.0 / 3, Control2Bpm = control2Bpm } : previous with { Shape = TempoShape.Bezier, Control1X = control1X ?? previous.Control1X, Control1Bpm = control1Bpm ?? previous.Control1Bpm, Control2X = control2X ?? previous.Control2X, Control2Bpm = control2Bpm ?? previous.Control2Bpm };
        ValidateTempoControls(moved);
        if (moved == previous) return;
        Update(p => p with { TempoMap = map with { Points = map.Points.Replace(previous, moved) } }, "Edit Tempo Bezier");
    }
    public void RemoveTempoPoint(ulong id)
    { var map = Project.TempoMap; var point = map.Points.FirstOrDefault(p => p.Id == id) ?? throw new ArgumentException("Unknown tempo point."); if (point.Beat == 0) throw new ArgumentException("The initial tempo point cannot be deleted; clear the map instead."); Update(p => p with { TempoMap = map with { Points = map.Points.Remove(point) } }, "Delete Tempo Point"); }

    public void ClearTempoMap() => Update(p => p with { TempoMap = TempoMapModel.Empty }, "Clear Tempo Map");

    public void SetTempoPoints(IEnumerable<(double beat, double bpm)> values) => SetTempoPoints(values.Select(p => (p.beat, p.bpm, TempoShape.Step)));
    public void SetTempoPoints(IEnumerable<(double beat, double bpm, TempoShape shape)> values) => SetTempoPoints(values.Select(p => new TempoMapPoint(0, p.beat, p.bpm, p.shape)));
    /// <summary>
    /// An empty input clears the map. Incoming ids are ignored, and fresh ids are assigned from
    /// NextPointId in input order.
    /// </summary>
    public void SetTempoPoints(IEnumerable<TempoMapPoint> values)
    {
        var array = values.ToArray(); if (array.Length == 0) { ClearTempoMap(); return; } foreach (var point in array) { ValidateTempoPoint(point.Beat, point.Bpm); ValidateTempoShape(point.Shape); ValidateTempoControls(point); }
        // The first beat must be exactly 0, and the beats must strictly increase.
        if (array.Length > MaxChords || array[0].Beat != 0 || array.Zip(array.Skip(1)).Any(p => p.First.Beat >= p.Second.Beat)) throw new ArgumentException("Tempo map needs ascending distinct beats starting at 0, at most 4096 points.");
        var next = Project.TempoMap.NextPointId; var points = array.Select(p => p with { Id = next++ }).ToImmutableList(); Update(p => p with { TempoMap = new(true, points, next) }, "Set Tempo Map");
    }
    public ClipTimeSelection? TimeSelection { get; private set; }
    public void SelectTime(double from, double to, IEnumerable<ulong> trackIds)
    {
        // The range must start at 0 or later and span at least 1/16 beat.
        if (!double.IsFinite(from) || !double.IsFinite(to) || from < 0 || to - from < 1.0 / 16) throw new ArgumentException("Select at least 1/16 beat at a non-negative position.");
        var ids = trackIds.Distinct().ToImmutableList(); if (ids.Count == 0 || ids.Any(id => Project.FindTrack(id) is null)) throw new ArgumentException("Select existing tracks.");
        // The current track stays primary if it is in the set. Otherwise the first id is used.
        var primary = SelectedTrackId is { } s && ids.Contains(s) ? s : ids[0];
        // Only clips overlapping the open range are picked, so a clip that ends exactly at from is
        // left out.
        var all = ids.SelectMany(id => Project.FindTrack(id)!.Clips.Where(c => c.Start < to && c.End > from).Select(c => (id, c.Id))); SelectClips(all); SelectTrack(primary);
        TimeSelection = new(from, to, ids); RaiseChanged();
    }
    public void ClearTimeSelection()
    { if (TimeSelection is null) return; TimeSelection = null; RaiseChanged(); }
}
