/*
 * Renders a track to a WAV file and turns the result into a new audio track or a replacement
 * track, and edits the chord track. RenderTrackAsync is the shared path for bounce to new track,
 * bounce in place and freeze. When no isolation is needed it hands off to the synchronous
 * BounceToNewTrack, FreezeTrack or BounceInPlace. Otherwise it renders a project snapshot in the
 * isolation worker and commits only if the project is unchanged afterwards. While it runs,
 * _trackRenderCancellation is non-null and blocks every other render here. Chord edits go through
 * PlaceChords, which uses CutOut to clear the target ranges before inserting the new chords in one
 * Update.
 */
using System.Collections.Immutable;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// Puts a new audio track at the old track's list position. It holds one clip of the rendered
    /// file and keeps the old name, color, volume, pan, mute, solo, output and sends. When
    /// freezing, FrozenTrack stores the original track together with its MIDI mappings and
    /// modulations. The same Update removes those mappings and modulations from the project.
    /// Returns the new track id, taken from NextTrackId.
    /// </summary>
    private ulong CommitReplacement(TrackModel track, double start, string path, double length, bool freeze)
    {
        var trackId=track.Id; var label=freeze?"Freeze Track":"Bounce in Place";
        var index=Project.Tracks.FindIndex(t=>t.Id==trackId); var nextTrack=Project.NextTrackId; var clipId=Project.NextClipId;
        // RemoveAll returns the lanes that do not target device parameters; only those carry over
        // to the replacement.
        var retainedAutomation=track.Automation.RemoveAll(l=>l.Target.Kind==AutomationKind.DeviceParam);
        var replacement=new TrackModel(nextTrack,TrackType.Audio,track.Name,track.Color,track.VolumeDb,track.Pan,track.Mute,track.Solo,false){Clips=ImmutableList.Create<ClipModel>(new AudioClipModel(clipId,freeze?$"{track.Name} (Frozen)":$"{track.Name} Bounce",start,length,path)),Output=track.Output,Sends=track.Sends,Automation=retainedAutomation,Frozen=freeze?new FrozenTrack(track,Project.MidiMappings.Where(m=>m.TrackId==trackId).ToImmutableList(),Project.Modulations.Where(m=>m.SourceTrackId==trackId||m.TargetTrackId==trackId).ToImmutableList()):null};
        // Track swap, mapping and modulation removal and both id counters all change in one Update
        // call under the freeze or bounce label.
        Update(p=>p with{Tracks=p.Tracks.SetItem(index,replacement),MidiMappings=p.MidiMappings.RemoveAll(m=>m.TrackId==trackId),Modulations=p.Modulations.RemoveAll(m=>m.SourceTrackId==trackId||m.TargetTrackId==trackId),NextTrackId=nextTrack+1,NextClipId=clipId+1},label);
        // Selection follows the track, because the old id no longer exists after the swap.
        if(SelectedTrackId==trackId)SelectedTrackId=nextTrack;
        RaiseChanged();
        return nextTrack;
    }

    /// <summary>
    /// True from the moment RenderTrackAsync stores its linked source until its finally block
    /// clears it.
    /// </summary>
    public bool IsTrackRendering=>_trackRenderCancellation!=null;

    /// <summary>
    /// Does nothing when no render is running; otherwise cancels the linked source, whose token the
    /// worker render observes.
    /// </summary>
    public void CancelTrackRender()=>_trackRenderCancellation?.Cancel();

    /// <summary>
    /// freeze is passed as null, so the result lands on a new track and an explicit start..end
    /// range is honoured.
    /// </summary>
    public Task<ulong> BounceToNewTrackAsync(
        ulong trackId,double? start=null,double? end=null,double tailSeconds=1,
        IProgress<double>? progress=null,CancellationToken cancellationToken=default)=>
        RenderTrackAsync(trackId,start,end,tailSeconds,null,progress,cancellationToken);

    /// <summary>
    /// freeze is false, so CommitReplacement swaps the track for an unfrozen audio copy.
    /// </summary>
    public Task<ulong> BounceInPlaceAsync(ulong trackId,double tailSeconds=1,
        IProgress<double>? progress=null,CancellationToken cancellationToken=default)=>
        RenderTrackAsync(trackId,null,null,tailSeconds,false,progress,cancellationToken);

    /// <summary>
    /// freeze is true, so the replacement keeps the original in FrozenTrack.
    /// </summary>
    public Task<ulong> FreezeTrackAsync(ulong trackId,double tailSeconds=1,
        IProgress<double>? progress=null,CancellationToken cancellationToken=default)=>
        RenderTrackAsync(trackId,null,null,tailSeconds,true,progress,cancellationToken);

    /// <summary>
    /// freeze selects the outcome: null means a new track, false means bounce in place, true means
    /// freeze.
    /// </summary>
    private async Task<ulong> RenderTrackAsync(ulong trackId,double? start,double? end,double tail,bool? freeze,IProgress<double>? progress,CancellationToken cancellation)
    {
        ObjectDisposedException.ThrowIf(IsDisposed,this);
        cancellation.ThrowIfCancellationRequested();
        if(IsTrackRendering)throw new InvalidOperationException("A track render is already running in this project. Cancel it first.");
        // A render while recording or inside an open edit gesture would capture a project that is
        // still changing.
        if(InUndoGroup||GetTransportState().Recording)throw new InvalidOperationException("Finish recording or the current edit gesture before Bounce/Freeze.");
        // Pending sample loads and plug-ins are flushed first so that the snapshot taken below
        // includes them.
        FlushSampleLoads();FlushPendingPlugins();
        // Without isolation, the synchronous path handles all three modes and this method does no
        // async work.
        if(!AudioExport.NeedsIsolation(Project))return freeze==null?BounceToNewTrack(trackId,start,end,tail):freeze.Value?FreezeTrack(trackId,tail):BounceInPlace(trackId,tail);
        TrackModel track=RequireClipTrack(trackId);
        if(freeze!=null&&track.IsFrozen)throw new ArgumentException("The track is already frozen.");
        // Bounce in place and freeze cover the span from the earliest clip start to the latest
        // clip end. An empty track passes nulls, so Range falls back to BounceRange.
        var (s,e)=freeze==null?Range(trackId,start,end):Range(trackId,track.Clips.Count==0?null:track.Clips.Min(c=>c.Start),track.Clips.Count==0?null:track.Clips.Max(c=>c.End));
        var options=new AudioExportOptions(s,e,_engine.SampleRate,AudioExportFormat.Wav,AudioExportEncoding.Float32,false,tail,false, AudioNormalization.None);options.FrameCount(Project);
        // With isolation needed but no worker configured, the render fails instead of running in
        // process.
        var isolated=AudioExportIsolation ?? throw new InvalidOperationException("Plug-in render worker is not configured; no in-process fallback is permitted.");
        // Linking means either the caller's token or CancelTrackRender stops the worker.
        using var stop=CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        _trackRenderCancellation=stop;string? path=null;bool committed=false;
        try
        {
            CapturePluginStates(null, false, false);
            // The snapshot, the generation and the track are read after plug-in states are
            // captured. Any later edit therefore shows up in the check after the await.
            // RaiseChanged lets listeners see IsTrackRendering become true.
            var snapshot=Project;var generation=ProjectGeneration;track=snapshot.FindTrack(trackId);Directory.CreateDirectory(RecordFolder);path=BouncePath(track);RaiseChanged();
            await isolated.RenderAsync(snapshot,path,options,progress,stop.Token,trackId);stop.Token.ThrowIfCancellationRequested();
            // Any edit, open gesture or recording started during the await discards the result, so
            // a stale render never overwrites newer work.
            if(IsDisposed||generation!=ProjectGeneration||!ReferenceEquals(snapshot,Project)||InUndoGroup||GetTransportState().Recording)throw new InvalidOperationException("Project changed during Bounce/Freeze; the rendered snapshot was discarded. Retry with the current project.");
            Samples.Load(path);
            // Length in beats: end is converted to seconds, the tail is added, and the sum is
            // converted back. Example at a constant 120 BPM: e=8 beats is 4 s, plus a 1 s tail
            // gives 5 s, which is 10 beats; with s=0 the length is 10.
            var length=snapshot.TempoMap.BeatAtSeconds(snapshot.TempoMap.SecondsAt(e,snapshot.Tempo)+tail,snapshot.Tempo)-s;
            // committed is set only after a successful commit; the finally block deletes the WAV
            // on every other exit, including cancellation.
            var result=freeze==null?CommitBounce(track,s,path,length):CommitReplacement(track,s,path,length,freeze.Value);committed=true;return result;
        }
        finally{if(!committed&&path!=null&&File.Exists(path))File.Delete(path);_trackRenderCancellation=null;if(!IsDisposed)RaiseChanged();else ReleaseTempRecordings();}
    }

    /// <summary>
    /// Invalid file-name characters and spaces become underscores and a GUID suffix keeps names
    /// unique. For example, "Lead Vox" becomes "Lead_Vox-bounce-&lt;32 hex digits&gt;.wav".
    /// </summary>
    private string BouncePath(TrackModel track)
    {
        var safe=new string(track.Name.Select(c=>Path.GetInvalidFileNameChars().Contains(c)||c==' '?'_':c).ToArray());
        return Path.Combine(RecordFolder,$"{safe}-bounce-{Guid.NewGuid():N}.wav");
    }

    /// <summary>
    /// Renders only the track's clips. Devices, racks, clip effects, channel settings, sends,
    /// session clips and freeze data are stripped, and the track is unmuted, unsoloed and routed to
    /// output 0. It is placed alone in a project with a zeroed master and no modulations or MIDI
    /// mappings. Only automation lanes targeting device parameter id 0 are kept. There is no tail,
    /// so the length is end-start.
    /// </summary>
    private (string Path,double Length) RenderClipsOnly(TrackModel track,double start,double end)
    {
        FlushSampleLoads();
        if(IsTrackRendering)throw new InvalidOperationException("A track render is already running in this project.");
        Directory.CreateDirectory(RecordFolder);var path=BouncePath(track);
        var cleanTrack=track with
        {
            Devices=ImmutableList<DeviceModel>.Empty,Racks=ImmutableList<DeviceRackModel>.Empty,ClipEffects=ImmutableList<DeviceModel>.Empty,
            Channel=ChannelModel.Default,Mute=false,Solo=false,Output=0,Sends=ImmutableDictionary<ulong,double>.Empty,Frozen=null,SessionClips=ImmutableDictionary<ulong,SessionClipModel>.Empty,
            Automation=track.Automation.RemoveAll(l=>!(l.Target.Kind==AutomationKind.DeviceParam&&l.Target.Id==0))
        };
        var cleanProject=Project with{Tracks=ImmutableList.Create(cleanTrack),Master=new MasterModel(0,0),Modulations=ImmutableList<ModulationModel>.Empty,MidiMappings=ImmutableList<MidiMapping>.Empty};
        var options=new AudioExportOptions(start,end,_engine.SampleRate,AudioExportFormat.Wav,AudioExportEncoding.Float32,false,0, false, AudioNormalization.None);
        var committed=false;
        try
        {
            // Blocks until the export finishes. An EngineException becomes an ArgumentException
            // carrying its detail, and a partial file is deleted.
            Task.Run(()=>AudioExport.RenderAsync(cleanProject,path,options,null,default,null,track.Id)).GetAwaiter().GetResult();
            Samples.Load(path);committed=true;
        }
        catch(EngineException e) { throw new ArgumentException($"Render failed: {e.Detail}"); }
        finally{if(!committed&&File.Exists(path))File.Delete(path);}
        return (path,end-start);
    }

    /// <summary>
    /// Synchronous render that keeps the track's processing and adds a tail. It uses the isolation
    /// worker when the project needs it and the engine's BounceTrack otherwise. The returned length
    /// includes the tail converted to beats.
    /// </summary>
    private (string Path,double Length)Render(TrackModel track,double start,double end,double tailSeconds)
    {
        FlushSampleLoads();FlushPendingPlugins();
        if(IsTrackRendering)throw new InvalidOperationException("A track render is already running in this project.");
        // The tail must be finite and between 0 and 60 seconds; a negative value or NaN is
        // rejected here.
        if(!double.IsFinite(tailSeconds)||tailSeconds<0||tailSeconds>60)
            throw new ArgumentException("Tail must be 0..60 seconds.");
        Directory.CreateDirectory(RecordFolder);
        var path=BouncePath(track);
        var committed=false;
        try
        {
            // Plug-in states are captured just before the worker renders the live Project.
            if(AudioExport.NeedsIsolation(Project))
            {
                var isolated=AudioExportIsolation;
                if(isolated==null)throw new InvalidOperationException("Plug-in render worker is not configured; no in-process fallback is permitted.");
                CapturePluginStates(null, false, false);
                var options=new AudioExportOptions(start,end,_engine.SampleRate,AudioExportFormat.Wav,AudioExportEncoding.Float32,false,tailSeconds, false, AudioNormalization.None);
                isolated.RenderAsync(Project,path,options,null,default,track.Id).GetAwaiter().GetResult();
            }
            else _engine.BounceTrack(track.Id,start,end,tailSeconds,path);
            Samples.Load(path);committed=true;
        }
        catch(EngineException e) { throw new ArgumentException("Render failed: " + e.Detail); }
        finally{if(!committed&&File.Exists(path))File.Delete(path);}
        // Same beat-length conversion as the async path, applied to the current Project.
        return (path,Project.TempoMap.BeatAtSeconds(Project.TempoMap.SecondsAt(end,Project.Tempo)+tailSeconds,Project.Tempo)-start);
    }

    /// <summary>
    /// An explicit range is used only when both ends are given; if either is null, BounceRange
    /// supplies both. The range needs start &gt;= 0 and a span of at least 0.0625 beats.
    /// </summary>
    private (double Start,double End) Range(ulong trackId,double? start,double? end)
    {
        var bounds=start!=null&&end!=null?(start.Value,end.Value):BounceRange(trackId);
        if(!double.IsFinite(bounds.Item1)||!double.IsFinite(bounds.Item2)||bounds.Item1<0||bounds.Item2-bounds.Item1<0.0625)
            throw new ArgumentException("Render range must satisfy 0 <= start < end.");
        return bounds;
    }

    private TrackModel RequireClipTrack(ulong trackId)
    {
        // An unknown id throws here, so callers can rely on a non-null track.
        var track=Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        if(!track.HasClips) throw new ArgumentException("Only audio and MIDI tracks can be rendered.");
        // Disabled tracks are rejected because they would render nothing useful.
        if(DisabledTracks.IsOff(Project,track))throw new ArgumentException("The track is disabled. Enable it before rendering.");
        return track;
    }

    // ---- Chord track ------------------------

    private static void ValidateChordRange(double start,double length)
    {
        // Checking start+length as well catches sums that overflow to infinity.
        if(!double.IsFinite(start)||start<0||!double.IsFinite(length)||length<0.0625||!double.IsFinite(start+length))
            throw new ArgumentException("A chord needs a nonnegative start and a length of at least 1/64 note.");
    }

    /// <summary>Splits existing chords around (start,end), overwriting the range; chord fragments keep
    /// their symbol, and the ids allocated from the cursor keep them unique.</summary>
    private static ImmutableList<ChordModel> CutOut(ImmutableList<ChordModel> chords,double start,double end,ref ulong nextId,ulong keepId=0)
    {
        // Each chord is kept, trimmed, split or dropped depending on how it overlaps start..end,
        // with a 1e-9 tolerance.
        var output=new List<ChordModel>();
        foreach(var chord in chords)
        {
            // The chord with keepId and chords lying fully outside the range pass through
            // unchanged.
            if(chord.Id==keepId||chord.End<=start+1e-9||chord.Start>=end-1e-9)output.Add(chord);
            else
            {
                // The left fragment keeps the original id and is kept only if it is at least
                // 0.0625 beats long.
                if(chord.Start<start-1e-9&&start-chord.Start>=0.0625)output.Add(chord with{Length=start-chord.Start});
                // If the chord began before start, the right part gets a fresh id from nextId;
                // otherwise it reuses the original id. Example: chord 0..8 cut at 2..4 gives 0..2
                // with the old id and 4..8 with a new id. A chord fully inside the range is
                // dropped.
                if(chord.End>end+1e-9&&chord.End-end>=0.0625)
                    output.Add(chord.Start<start-1e-9?chord with{Id=nextId++,Start=end,Length=chord.End-end}:chord with{Start=end,Length=chord.End-end});
            }
        }
        // Output is sorted by start, which ChordAt and ChordsToMidiClip rely on.
        return output.OrderBy(c=>c.Start).ToImmutableList();
    }

    /// <summary>Lays chords over their own time range, overwriting whatever was there.</summary>
    private void PlaceChords(IReadOnlyList<ChordModel> placed,string label,ulong keepId=0)
    {
        // The id cursor starts above every placed id, so fragment ids never collide with them.
        // Example: NextChordId 5 with placed ids 5..8 gives next=9.
        var next=Math.Max(Project.NextChordId,placed.Count==0?1UL:placed.Max(c=>c.Id)+1);
        // The old versions of placed chords are removed first, so an edited chord does not cut up
        // its own previous copy.
        var chords=Project.Chords.RemoveAll(c=>placed.Any(p=>p.Id==c.Id));foreach(var chord in placed)chords=CutOut(chords,chord.Start,chord.End,ref next,keepId);
        chords=chords.AddRange(placed).OrderBy(c=>c.Start).ToImmutableList();
        // The limit is checked before Update, so a rejected placement leaves the project
        // unchanged.
        if(chords.Count>MaxChords)throw new ArgumentException($"The chord track holds at most {MaxChords} chords.");
        Update(p=>p with{Chords=chords,NextChordId=next},label);
    }

    /// <summary>
    /// The range is half-open with tolerance. Because the list is sorted by start, the last match
    /// is the latest-starting chord covering the beat.
    /// </summary>
    public ChordModel? ChordAt(double beat)=>Project.Chords.LastOrDefault(c=>c.Start<=beat+1e-9&&beat<c.End-1e-9);

    public ulong AddChord(double start,double length,string symbol)
    {
        ValidateChordRange(start,length);
        var (root,quality,bass)=ChordSymbol.Parse(symbol);
        var id=Project.NextChordId;
        // The new chord takes NextChordId; PlaceChords then advances the counter past it.
        PlaceChords([new ChordModel(id,start,length,root,quality,bass)],"Add Chord");
        return id;
    }

    public void EditChord(ulong id,string? symbol=null,double? start=null,double? length=null)
    {
        var old=Project.Chords.FirstOrDefault(c=>c.Id==id) ?? throw new ArgumentException("Unknown chord.");
        // Any argument left null keeps the chord's current value.
        var chord=old with{Start=start??old.Start,Length=length??old.Length};
        if(symbol!=null){var s=ChordSymbol.Parse(symbol);chord=chord with{Root=s.root,Quality=s.quality,Bass=s.bass};}
        ValidateChordRange(chord.Start,chord.Length);
        // Value equality of the record skips the Update when nothing changed.
        if(chord==old)return;
        PlaceChords([chord],"Edit Chord");
    }

    public void DeleteChord(ulong id)
    {
        if(!Project.Chords.Any(c=>c.Id==id))throw new ArgumentException("Unknown chord.");
        // Only the chord is removed; neighbours are not extended into the gap.
        Update(p=>p with{Chords=p.Chords.RemoveAll(c=>c.Id==id)},"Delete Chord");
    }

    /// <summary>
    /// Chords are selected by start alone, so a chord starting before start stays even if it
    /// overlaps the range. The defaults clear every chord, and the count is returned with no Update
    /// when it is zero.
    /// </summary>
    public int ClearChords(double start=0,double end=double.PositiveInfinity)
    {
        var removed=Project.Chords.Count(c=>c.Start>=start-1e-9&&c.Start<end-1e-9);
        if(removed>0)Update(p=>p with{Chords=p.Chords.RemoveAll(c=>c.Start>=start-1e-9&&c.Start<end-1e-9)},"Clear Chords");
        return removed;
    }

    public IReadOnlyList<ulong> GenerateChords(double start,int count,double beatsPerChord,
        string? preset=null,int seed=1,bool? sevenths=null)
    {
        ChordProgressions.Preset? found=preset != null?ChordProgressions.Find(preset) ?? throw new ArgumentException($"Unknown progression “{preset}”."):null;
        if(count is<1 or>256)throw new ArgumentException("Generate 1..256 chords.");
        if(!double.IsFinite(beatsPerChord)||beatsPerChord<0.0625||beatsPerChord>64)
            throw new ArgumentException("Chord length must be 1/64..64 beats.");
        // The whole span is validated; for example, 4 chords of 2 beats need start..start+8.
        ValidateChordRange(start,count*beatsPerChord);
        // An explicit sevenths value wins, then the preset's setting, then false.
        var withSevenths=sevenths ?? found?.Sevenths??false;
        var id=Project.NextChordId;
        var placed=ChordProgressions.Degrees(found,count,seed)
            .Select((degree,i)=>
            {
                var(root,quality)=ChordProgressions.Diatonic(
                    Project.RootNote,Project.Scale,degree,withSevenths);
                // Ids run consecutively from NextChordId and bass -1 is stored. Example: start 0,
                // 4 beats per chord, i=2 gives a chord starting at beat 8.
                return new ChordModel(id+(ulong)i,start+i*beatsPerChord,beatsPerChord,root,quality,-1);
            }).ToList();
        PlaceChords(placed,"Generate Chords");
        return placed.Select(c=>c.Id).ToList();
    }

    /// <summary>Renders the chords in <paramref name="start"/>..<paramref name="end"/>
    /// into a MIDI clip on an instrument track, each chord voiced by one shared rule.</summary>
    public ulong ChordsToMidiClip(ulong trackId,
        ChordVoicingStyle style=ChordVoicingStyle.Close,double? start=null,double? end=null,int velocity=96)
    {
        RequireMidiTrack(trackId);
        var from=start??0.0;var to=end??double.PositiveInfinity;
        var chords=Project.Chords.Where(c=>c.End>from+1e-9&&c.Start<to-1e-9).ToList();
        if(chords.Count==0)throw new ArgumentException("There are no chords in this range of the chord track.");
        // The clip spans from the later of from and the first chord's start to the earlier of to
        // and the last chord's end.
        var clipStart=Math.Max(from,chords.First().Start);var clipEnd=Math.Min(to,chords.Last().End);
        ValidateClipRange(clipStart,clipEnd-clipStart);
        var notes=ImmutableList.CreateBuilder<NoteModel>();
        IReadOnlyList<int>? previous=null;
        foreach(var chord in chords)
        {
            // Note times are relative to the clip start. Example: clipStart 4 and a chord at 2..8
            // give an offset of 0 and a length of min(8,clipEnd)-4.
            var from2=Math.Max(chord.Start,clipStart)-clipStart;
            var length=Math.Min(chord.End,clipEnd)-clipStart-from2;
            // Skip slivers below the smallest note length.
            if(length<0.0078125)continue;
            // Each voicing is computed from the previous chord's pitches. Invalid pitches are
            // skipped, note ids count up from 1, and velocity is clamped to 1..127.
            foreach(var pitch in (previous=ChordVoicing.Voice(chord,style,previous)).Where(NoteModel.IsValidPitch))
                notes.Add(new(notes.Count+1,pitch,from2,length,Math.Clamp(velocity,1,127)));
        }
        // The undo group is open around the clip placement and selection until the method returns.
        using var group=BeginUndoGroup("Chords to MIDI Clip");
        var id=Project.NextClipId;
        // The final argument, notes.Count+1, continues the note id sequence.
        PlaceClip(trackId,new MidiClipModel(id,"Chords",clipStart,clipEnd-clipStart,notes.ToImmutable(),notes.Count+1),"Chords to MIDI Clip");
        SelectClip(trackId,id);
        return id;
    }

}
