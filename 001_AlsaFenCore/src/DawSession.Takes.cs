/*
 * Edits a project's song-structure section markers and per-track take lanes, handles take audition
 * and take archiving during recording, and saves chosen tracks as templates. Project edits go
 * through Update or UpdateTrack with a label and build new immutable records. Audition state lives
 * in _takeAudition: AuditionTake sets it, TakePlaybackView swaps the take's clips into the project
 * the engine receives, and PollTakeAudition or StopTakeAudition ends it. Recording calls
 * BeginTakeRecording first, then PreserveTakeBefore and ArchiveRecordedTake as takes arrive, and
 * FinishTakeRecording last.
 */
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Plugins;
using AlsaFen.Engine;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// Lays out one section marker per part, back to back from start, each Bars times beats-per-bar
    /// long. With 4/4 and parts of 8 and 4 bars from beat 0, markers land at 0 (32 beats) and 32
    /// (16 beats). Returns the new marker ids in part order, collected while the update lambda
    /// runs.
    /// </summary>
    public IReadOnlyList<ulong> ApplyStructure(SongStructure structure, double start = 0, bool replace = true, bool setTempo = false)
    {
        structure = SongStructures.Validated(structure);
        if (!double.IsFinite(start) || start < 0) throw new ArgumentException("Start must be a nonnegative beat.");
        double bar = Project.TimeSignature.BeatsPerBar;
        var ids = new List<ulong>();
        Update(p =>
        {
            // Replacing removes only section markers and clears the arranger chain; other markers
            // stay.
            var markers = replace ? p.Markers.RemoveAll(m => m.IsSection) : p.Markers;
            var chain = replace ? ImmutableList<ArrangerEntry>.Empty : p.ArrangerChain;
            // Marker ids come from NextMarkerId, and the advanced counter is written back below.
            ulong nextMarker = p.NextMarkerId;
            double beat = start;
            foreach (var part in structure.Parts)
            {
                ids.Add(nextMarker);
                markers = markers.Add(new ArrangementMarker(nextMarker++, part.Name, beat, part.Bars * bar));
                beat += part.Bars * bar;
            }
            // Re-sorting is needed because new sections may fall between markers that were kept.
            var next = p with { Markers = markers.OrderBy(m => m.Start).ToImmutableList(), ArrangerChain = chain, NextMarkerId = nextMarker };
            // Tempo changes only when it differs or a tempo map is active. The map is then
            // disabled, and audio clips are rescaled from the old tempo.
            if (setTempo && (p.Tempo != structure.Tempo || p.TempoMap.Enabled))
                next = RescaleAudioClips(next with { Tempo = structure.Tempo, TempoMap = p.TempoMap with { Enabled = false } }, p.Tempo);
            return next;
        }, "Insert Song Structure: " + structure.Name);
        return ids;
    }

    /// <summary>Converts the arrangement sections into a user song-structure preset.</summary>
    public SongStructure StructureFromSections(string name, string genre = "")
    {
        // Each length in beats becomes bars rounded to 4 decimals, so a 30-beat section in 4/4
        // gives 7.5 bars.
        double bar = Project.TimeSignature.BeatsPerBar;
        var parts = Project.Markers.Where(m => m.IsSection).OrderBy(m => m.Start)
            .Select(m => new StructurePart(m.Name, Math.Round(m.Length / bar, 4))).ToList();
        if (parts.Count == 0) throw new ArgumentException("Add sections to the arrangement first.");
        return SongStructures.Validated(new SongStructure("user:" + name.Trim(), name, genre, Project.Tempo, parts));
    }
    /// <summary>
    /// Null while no take is being auditioned.
    /// </summary>
    public TakeAuditionInfo? AuditioningTake => _takeAudition?.Info;
    public void AuditionTake(ulong trackId, ulong takeId, double? start = null, double? end = null)
    {
        RequireTakeEditing();
        var track = TakeTrack(trackId);
        var lane = track.TakeLanes.FirstOrDefault(l => l.Id == takeId) ?? throw new ArgumentException("Unknown take.");
        // The range defaults to the whole lane and must lie inside it.
        double from = start ?? lane.Start, to = end ?? lane.End;
        if (!double.IsFinite(from) || !double.IsFinite(to) || from < lane.Start || to > lane.End || to - from < 1.0 / 16)
            throw new ArgumentException("Select an audition range inside the take, at least 1/16 beat.");
        if (_engine.GetTransportState().CountingIn) throw new ArgumentException("Wait for the count-in before auditioning a take.");
        var launcher = _engine.GetLauncherState(trackId);
        if (launcher.Overriding || launcher.Queued >= 0)
            throw new ArgumentException("Return this track to Arrangement before auditioning takes.");
        // Only the take's part inside the audition range plays; a clip outside it is left out.
        ClipModel? StableClip(ClipModel clip) => clip.Slice(from, to, Project.Tempo, Project.TempoMap);
        var clips = lane.Clips.Select(StableClip).OfType<ClipModel>().ToImmutableList();
        // Missing audio samples are loaded before the engine sync below needs them.
        foreach (var clip in clips.OfType<AudioClipModel>().Where(c => !Samples.TryGet(c, out _))) Samples.Load(clip);
        var beforeTransport = _engine.GetTransportState();
        // A running audition passes on its ownership and return beat, so chained auditions still
        // return to the first position. Otherwise the audition owns playback only if the transport
        // was stopped.
        bool ownsPlayback = _takeAudition?.OwnsPlayback ?? !beforeTransport.Playing;
        double previousBeat = _takeAudition?.PreviousBeat ?? beforeTransport.Beat;
        _takeAudition = new TakeAuditionPlayback(new TakeAuditionInfo(trackId, takeId, from, to), lane, track.Clips, clips, ownsPlayback, previousBeat);
        // Clearing the cache makes TakePlaybackView rebuild the view for the new take.
        _auditionBase = _auditionView = null;
        try { _sync.Apply(Project); if (ownsPlayback) { _engine.Locate(from); _engine.Play(); } }
        catch { ClearTakeAudition(true); _sync.Apply(Project); RaiseChanged(); throw; }
        RaiseChanged();
    }
    public void StopTakeAudition()
    {
        // Any transition audition is cancelled even when no take audition runs.
        CancelTransitionAudition();
        if (_takeAudition is null) return;
        ClearTakeAudition(true);
        _sync.Apply(Project);
        RaiseChanged();
    }
    private void ClearTakeAudition(bool stopOwned)
    {
        var audition = _takeAudition;
        _takeAudition = null; _auditionBase = _auditionView = null;
        // Transport is stopped and relocated only when the audition started playback itself.
        if (stopOwned && audition?.OwnsPlayback == true) { _engine.Stop(); _engine.Locate(audition.PreviousBeat); }
    }
    /// <summary>Ends the audition once the transport stops, records or counts in, or owned playback passes the audition range.</summary>
    public void PollTakeAudition()
    {
        // A recording, a count-in, or the transport stopping ends any audition. Reaching the range
        // end ends only an audition that owns playback.
        var audition = _takeAudition; if (audition is null) return;
        var transport = _engine.GetTransportState();
        if (!transport.Playing || transport.Recording || transport.CountingIn || audition.OwnsPlayback && transport.Beat >= audition.Info.End) StopTakeAudition();
    }
    private Project TakePlaybackView(Project project)
    {
        var audition = _takeAudition; if (audition is null) return project;
        var track = project.FindTrack(audition.Info.TrackId);
        // Reference checks end the audition once the track's clip list or the lane is replaced by
        // any edit, or the track is removed or frozen.
        if (track is null || track.IsFrozen || !ReferenceEquals(track.Clips, audition.BaseClips) ||
            !track.TakeLanes.Any(l => l.Id == audition.Info.TakeId && ReferenceEquals(l, audition.Source)))
        { ClearTakeAudition(true); return project; }
        // The view is cached per project instance, so repeated syncs of the same project reuse it.
        if (ReferenceEquals(project, _auditionBase)) return _auditionView!;
        _auditionBase = project;
        // Only the auditioned track's clips are swapped. Looping is turned off when the audition
        // owns playback, so playback runs past the range end, where polling stops it.
        _auditionView = project with
        {
            Tracks = MapTracks(project.Tracks, t => t.Id == track.Id ? t with { Clips = audition.Clips } : t),
            Loop = audition.OwnsPlayback ? project.Loop with { Enabled = false, Skip = false } : project.Loop
        };
        return _auditionView;
    }
    private TrackModel TakeTrack(ulong id)
    {
        var track = Project.FindTrack(id) ?? throw new ArgumentException("Unknown track.");
        // HasClips separates audio and MIDI tracks from tracks without clips.
        if (!track.HasClips || track.IsFrozen) throw new ArgumentException("Take lanes need an unfrozen audio or MIDI track.");
        return track;
    }
    private void RequireTakeEditing()
    {
        if (_recordingActive || _engine.GetTransportState().Recording)
            throw new ArgumentException("Stop recording before editing takes.");
    }
    private TrackModel AppendTake(TrackModel track, ImmutableList<ClipModel> clips, string name,
        double tempo, TempoMapModel map, bool recording = false)
    {
        if (track.NextTakeId == ulong.MaxValue) throw new ArgumentException("Take ID limit reached.");
        // The lane limit applies only outside recording, so recorded takes can still be appended
        // past it.
        if (!recording && track.TakeLanes.Count >= MaxTakeLanes)
            throw new ArgumentException("Take lane limit reached (256). Remove unused lanes before recording.");
        // An empty clip list leaves the track unchanged and consumes no take id.
        if (clips.Count == 0) return track;
        var lane = new TakeLaneModel(track.NextTakeId, name, clips, tempo, map);
        return track with { TakeLanes = track.TakeLanes.Add(lane), NextTakeId = track.NextTakeId + 1 };
    }
    /// <summary>Archives the complete current arrangement of an unfrozen audio or MIDI track.</summary>
    public ulong CaptureTake(ulong trackId, string? name = null)
    {
        RequireTakeEditing();
        var track = TakeTrack(trackId);
        if (track.Clips.Count == 0) throw new ArgumentException("The track has no arrangement clips to capture.");
        // The returned id is the NextTakeId that AppendTake assigns to the new lane.
        var takeId = track.NextTakeId;
        var label = string.IsNullOrWhiteSpace(name) ? $"Take {takeId}" : name.Trim();
        // A blank name falls back to "Take N", so only the upper bound needs checking here.
        if (label.Length > 128) throw new ArgumentException("Take name needs 1..128 characters.");
        UpdateTrack(trackId, t => AppendTake(t, t.Clips, label, Project.Tempo, Project.TempoMap), "Capture Take");
        return takeId;
    }
    public void RenameTake(ulong trackId, ulong takeId, string name)
    {
        RequireTakeEditing();
        var track = TakeTrack(trackId);
        var lane = track.TakeLanes.FirstOrDefault(l => l.Id == takeId) ?? throw new ArgumentException("Unknown take.");
        name = name.Trim();
        if (name.Length is 0 or > 128) throw new ArgumentException("Take name needs 1..128 characters.");
        // An unchanged name returns early and records no update.
        if (name == lane.Name) return;
        UpdateTrack(trackId, t => t with { TakeLanes = t.TakeLanes.Replace(lane, lane with { Name = name }) }, "Rename Take");
    }
    public void DeleteTake(ulong trackId, ulong takeId)
    {
        RequireTakeEditing();
        if (!TakeTrack(trackId).TakeLanes.Any(l => l.Id == takeId)) throw new ArgumentException("Unknown take.");
        UpdateTrack(trackId, t => t with { TakeLanes = t.TakeLanes.RemoveAll(l => l.Id == takeId) }, "Delete Take Lane");
    }
    /// <summary>
    /// Replaces the arrangement inside [start, end) with the take's material. For an arrangement
    /// clip spanning 0–8 and a comp of 2–4, slices 0–2 and 4–8 are kept and the take's 2–4 slice is
    /// added.
    /// </summary>
    public void CompTakeRange(ulong trackId, ulong takeId, double start, double end)
    {
        RequireTakeEditing();
        var track = TakeTrack(trackId);
        var take = track.TakeLanes.FirstOrDefault(l => l.Id == takeId) ?? throw new ArgumentException("Unknown take.");
        if (!double.IsFinite(start) || !double.IsFinite(end) || start < 0 || end > 1e9 || end - start < 1.0 / 16 ||
            start < take.Start || end > take.End)
            throw new ArgumentException("Select a range inside the take, at least 1/16 beat.");
        // Every new slice gets a fresh id from this counter, which is stored back as NextClipId.
        ulong next = Project.NextClipId;
        var final = ImmutableList.CreateBuilder<ClipModel>();
        foreach (var c in track.Clips)
        {
            if (c.End <= start || c.Start >= end) final.Add(c);
            else
            {
                // Arrangement slices use the project tempo; take slices below use the take's own
                // tempo and map.
                var left = c.Slice(c.Start, start, Project.Tempo, Project.TempoMap);
                if (left is not null) final.Add(left with { Id = next++ });
                var right = c.Slice(end, c.End, Project.Tempo, Project.TempoMap);
                if (right is not null) final.Add(right with { Id = next++ });
            }
        }
        foreach (var source in take.Clips)
        {
            var clip = source.Slice(start, end, take.Tempo, take.TempoMap);
            if (clip is not null) final.Add(clip with { Id = next++ });
        }
        // The current arrangement is archived as "Before Comp" unless a lane with the same tempo,
        // map and clips already holds it.
        if (track.Clips.Count > 0 && !track.TakeLanes.Any(l => l.Tempo == Project.Tempo && l.TempoMap == Project.TempoMap &&
            l.Clips.SequenceEqual(track.Clips)))
            track = AppendTake(track, track.Clips, "Before Comp", Project.Tempo, Project.TempoMap);
        var edited = track with { Clips = final.OrderBy(c => c.Start).ToImmutableList() };
        Update(p => p with { Tracks = MapTracks(p.Tracks, x => x.Id == trackId ? edited : x), NextClipId = next },
            "Comp Take Range");
        // Leaves the comped range selected on that track.
        SelectTime(start, end, [trackId]);
    }
    private void BeginTakeRecording()
    {
        _takeBeforeRecord.Clear();
        _preservedTakeTracks.Clear();
        // Loop takes apply only to arrangement recording with an active, non-skipping loop.
        _loopTakeRecording = _slotRecording is null && Project.Loop.Enabled && !Project.Loop.Skip;
        if (_slotRecording is not null) return;
        // Snapshots each armed clip track so its pre-recording arrangement can be archived later.
        foreach (var track in Project.Tracks.Where(t => t.HasClips && t.Arm))
            _takeBeforeRecord[track.Id] = (track.Clips, Project.Tempo, Project.TempoMap);
    }
    private void PreserveTakeBefore(ulong trackId)
    {
        // HashSet.Add limits this to the first call per track per recording. Tracks without a
        // snapshot, or with an empty one, are skipped.
        if (!_preservedTakeTracks.Add(trackId) || !_takeBeforeRecord.TryGetValue(trackId, out var before) || before.Clips.Count == 0) return;
        // An identical existing lane suppresses the duplicate archive.
        UpdateTrack(trackId, t => t.TakeLanes.Any(l => l.Tempo == before.Tempo && l.TempoMap == before.TempoMap &&
            l.Clips.SequenceEqual(before.Clips)) ? t : AppendTake(t, before.Clips, "Before Recording", before.Tempo, before.TempoMap, true),
            "Preserve Take");
    }
    private void ArchiveRecordedTake(ulong trackId, ClipModel clip, double? sourceTempo = null, TempoMapModel? sourceMap = null)
    {
        PreserveTakeBefore(trackId);
        // The recorded clip becomes its own lane named from the next take id, bypassing the lane
        // limit.
        UpdateTrack(trackId, t => AppendTake(t, ImmutableList.Create(clip), $"Take {t.NextTakeId}",
            sourceTempo ?? Project.Tempo, sourceMap ?? Project.TempoMap, true), "Record Take Lane");
    }
    private void ProcessRecordedMidi(RecordedMidiEvent e)
    {
        // On queue overflow, recording stops instead of continuing with lost events.
        if (e.IsOverflow) { _engine.Stop(); Warning?.Invoke(this,
            "Recording stopped: some MIDI input or loop boundaries were lost because the record queue was full."); return; }
        if (_slotRecording is null && e.IsPassEnd)
        {
            _loopTakeRecording = true;
            // A loop pass end closes the pass, archives its clips as takes, and clears _takeClips
            // so the next pass starts empty.
            _recorder.EndPass(e.Beat); UpdateTakeClips(e.Beat); ArchiveMidiPass(); _takeClips.Clear(); return;
        }
        if (_slotRecording is null && e.IsPassStart) { _loopTakeRecording = true; _recordStart = e.Beat; _recorder.BeginPass(e.Beat); return; }
        // Events outside the punch range are dropped.
        if (!OutsidePunch(e)) _recorder.Feed(e);
    }
    private bool OutsidePunch(RecordedMidiEvent e)
    {
        var (inEnabled, outEnabled, inBeat, outBeat) = Punch;
        // Note-offs always pass, so notes that began inside the punch range can end.
        if ((!inEnabled && !outEnabled) || e.IsNoteOff) return false;
        // With a 1e-9 tolerance, events before punch-in or at or after punch-out count as outside.
        return inEnabled && e.Beat < inBeat - 1e-9 || outEnabled && e.Beat >= outBeat - 1e-9;
    }
    private void ArchiveMidiPass()
    {
        foreach (var (trackId, clipId) in _takeClips)
            if (Project.FindTrack(trackId)?.FindClip(clipId) is { } clip) ArchiveRecordedTake(trackId, clip);
    }
    private void FinishTakeRecording()
    {
        // Slot recordings do not archive a final MIDI pass; all per-recording state is reset
        // either way.
        if (_slotRecording is null) ArchiveMidiPass();
        _loopTakeRecording = false; _takeBeforeRecord.Clear(); _preservedTakeTracks.Clear();
    }
    /// <summary>Saved templates of the given kind.</summary>
    public IReadOnlyList<TemplateInfo> ListTemplates(TemplateKind kind) => Templates.List(kind);

    /// <summary>
    /// Saves the tracks in <paramref name="trackIds"/> with their nested children and the return tracks they send to,
    /// after capturing plugin state from the live engine. Clips are left out unless <paramref name="includeClips"/> is set.
    /// </summary>
    public TemplateInfo SaveTrackTemplate(string name, IReadOnlyList<ulong> trackIds,
        bool includeClips = false, string description = "")
    {
        if (trackIds.Count == 0) throw new ArgumentException("Choose at least one track.");
        foreach (var id in trackIds) RequireTrackIndex(id);
        // Plugin state is captured from the engine first, so the saved tracks carry current
        // settings.
        CapturePluginStates(null);
        var project = Project;
        // Each chosen id brings its whole subtree of nested tracks.
        var chosen = trackIds.SelectMany(id => project.Subtree(id)).Select(t => t.Id).ToHashSet();
        // Return tracks that the chosen tracks send to are added as related tracks.
        var related = project.Tracks.Where(t => chosen.Contains(t.Id))
            .SelectMany(t => t.Sends.Keys)
            .Where(id => !chosen.Contains(id) && project.FindTrack(id) is { IsReturn: true })
            .ToHashSet();
        var kept = chosen.Union(related).ToHashSet();
        var selection = project.Tracks.Where(t => kept.Contains(t.Id))
            .Select(t => includeClips ? t : WithoutContent(t)).Select(t => t.Output is not 0 and not ulong.MaxValue && !kept.Contains(t.Output) ? t with { Output = 0 } : t).ToImmutableList();
        // Starts from a default project and copies the id counters, so ids in the template stay
        // valid.
        var snapshot = Project.CreateDefault() with
        {
            Tempo = project.Tempo,
            TimeSignature = project.TimeSignature,
            Tracks = selection,
            NextTrackId = project.NextTrackId,
            NextClipId = project.NextClipId,
            NextModulationId = project.NextModulationId,
            Modulations = project.Modulations.Where(m => kept.Contains(m.SourceTrackId) && kept.Contains(m.TargetTrackId)).ToImmutableList(),
            Scenes = project.Scenes, NextSceneId = project.NextSceneId,
            RootNote = project.RootNote, Scale = project.Scale
        };
        return Templates.Save(TemplateKind.Track, name, description, snapshot, new TransportSettings(false, 0.5, 0), related, includeClips);
    }
}
