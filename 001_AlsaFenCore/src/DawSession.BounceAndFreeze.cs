using System.Collections.Immutable;
using System.Diagnostics;
using AlsaFen.Core.Model;
using AlsaFen.Core.Stems;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>Transcribes an audio clip's bass (its separated bass stem, or with
    /// <paramref name="fromStem"/> off the clip's source audio) and writes the notes into a new
    /// MIDI track played by Psy Bass: as one note per beat under a detected pattern, or as played
    /// when no pattern holds.</summary>
    public async Task<BassMidiResult> BassToMidiAsync(ulong trackId, ulong clipId,
        bool fromStem = true, bool kickLock = true,
        IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        var clip = RequireAudioClip(trackId, clipId);
        var watch = Stopwatch.StartNew();
        // Read before any await so a project swap during the analysis can be detected afterwards.
        var generation = _captureProjectGeneration;
        var cached = false;
        string? temp = null;
        IReadOnlyList<BassNote> found;
        try
        {
            string wav;
            if (fromStem)
            {
                (var root, cached) = await EnsureStemsAsync(clip, progress, cancel);
                wav = StemFile(root, "Bass");
            }
            else
            {
                var sample = SourceSample(clip);
                temp = Path.Combine(Path.GetTempPath(), $"alsafen-bass-{Guid.NewGuid():N}.wav");
                await Task.Run(() => WriteSourceWav(sample, temp, cancel), cancel);
                wav = temp;
            }

            // Any temporary source WAV must outlive the transcription, so it is deleted only in
            // the finally below, which also runs on failure or cancellation.
            found = await TranscribeAsync(wav, BassTranscriber.Range.Bass, cancel);
        }
        finally
        {
            if (temp != null)
                try { File.Delete(temp); } catch (IOException) { }
        }

        // Cancellation is checked again after the work finishes so a late cancel adds no track.
        cancel.ThrowIfCancellationRequested();
        // The project may have been replaced, or the clip removed, while the work ran.
        if (generation != _captureProjectGeneration
            || Project.FindTrack(trackId)?.FindClip(clipId) is not AudioClipModel)
            throw new InvalidOperationException(
                "The project changed while the bass was analysed.");

        // Track creation, instrument settings and the clip are applied as one step under
        // BassToMidiLabel.
        return Atomically(BassToMidiLabel, () =>
        {
            // Resolved here, not when the work began: only a track that still exists is used.
            var kick = kickLock ? KickTrackFor(trackId) : null;
            return ApplyBass(trackId, clipId, found, kick, fromStem, cached,
                watch.Elapsed.TotalSeconds);
        });
    }

    /// <summary>Transcribes a WAV off the main thread. The reader is opened and disposed there
    /// too.</summary>
    internal static Task<IReadOnlyList<BassNote>> TranscribeAsync(string source,
        BassTranscriber.Range range, CancellationToken cancel) =>
        Task.Run<IReadOnlyList<BassNote>>(() =>
        {
            using var reader = new FloatWavReader(source);
            return BassTranscriber.Transcribe(reader.Read, reader.Frames, reader.SampleRate, cancel, range);
        }, cancel);

    private List<(BassNote Note, double Start, double End)> PlaceNotes(
        AudioClipModel clip, IReadOnlyList<BassNote> found)
    {
        var tempo = Project.Tempo;
        var placed = new List<(BassNote Note, double Start, double End)>();
        foreach (var note in found)
        {
            var start = ClipBeatAt(clip, note.Start, tempo);
            var end = ClipBeatAt(clip, note.End, tempo);
            // Reversed times can come from the clip's mapping to beats, so start and end are
            // swapped to keep the span positive.
            if (start > end) (start, end) = (end, start);
            // Notes wholly outside the clip are dropped and the rest are cut to its bounds, so
            // every start lies in 0..clip length.
            if (end <= 0 || start >= clip.Length) continue;           // notes outside the clip
            placed.Add((note, Math.Max(0, start), Math.Min(clip.Length, end)));
        }
        placed.Sort((x, y) => x.Start.CompareTo(y.Start));
        return placed;
    }

    /// <summary>
    /// Maps a level in dB to MIDI velocity at three steps per dB from 127, kept within 40..127: -10
    /// dB gives 97, and anything at or below about -29 dB gives 40.
    /// </summary>
    private static int NoteVelocity(double db) => (int)Math.Clamp(Math.Round(127 + db * 3), 40, 127);

    private static string Range(IReadOnlyList<NoteModel> notes)
    {
        var low = notes.Min(n => n.Pitch);
        var high = notes.Max(n => n.Pitch);
        // A single pitch shows as one note name, otherwise as low–high.
        return low == high ? FitScoring.NoteName(low) : $"{FitScoring.NoteName(low)}–{FitScoring.NoteName(high)}";
    }

    internal BassMidiResult ApplyBass(ulong trackId, ulong clipId,
        IReadOnlyList<BassNote> found, ulong? kick, bool fromStem, bool cached,
        double seconds, int? index = null)
    {
        // Re-resolved here, on the main thread, against the live model: the clip may have been
        // moved or resized while the transcription ran.
        var current = RequireAudioClip(trackId, clipId);
        var placed = PlaceNotes(current, found);
        if (placed.Count == 0)
            throw new ArgumentException($"No bass notes found in {current.Name}.");

        var pattern = BassTranscriber.Pattern(
            placed.Select(p => current.Start + p.Start).ToList(), current.Start, current.Start + current.Length);

        var (bars, severity) = pattern;
        // A pattern is used only when one was found and its severity reaches SeriousSeverity;
        // otherwise the notes go in as played.
        var usePattern = bars > 0 && severity >= SeriousSeverity;

        var notes = new List<NoteModel>();
        if (usePattern)
        {
            // One note per beat of the project's grid, held to the next beat; Psy Bass plays
            // the pattern inside it.
            foreach (var (start, pitch, velocity) in placed
                         .GroupBy(p => Math.Floor(current.Start + p.Start) - current.Start)
                         .Select(g => (Start: g.Key, Pitch: g.First().Note.Pitch,
                             Velocity: g.Max(p => NoteVelocity(p.Note.LevelDb))))
                         .OrderBy(x => x.Start)
                         .ToList())
            {
                // The first beat can start before the clip and the last can run past its end; both
                // are cut to the clip.
                var from = Math.Max(0, start);
                var to = Math.Min(current.Length, start + 1);
                // Drops slivers shorter than a 64th of a beat left by that cut at the clip edges.
                if (to - from < 0.015625) continue;

                // Two beats of the same pitch that meet are joined into one held note, keeping the
                // louder velocity.
                if (notes.Count > 0 && pitch == notes[^1].Pitch
                    && Math.Abs(notes[^1].Start + notes[^1].Duration - from) < TransitionBeatTolerance)
                {
                    notes[^1] = notes[^1] with {
                        Duration = to - notes[^1].Start,
                        Velocity = Math.Max(notes[^1].Velocity, velocity)};
                }
                else notes.Add(new NoteModel(notes.Count + 1, pitch, from, to - from, velocity));
            }
        }
        else
        {
            foreach (var (note, start, end) in placed)
                notes.Add(new NoteModel(
                    notes.Count + 1, note.Pitch, start,
                    Math.Max(0.0078125, end - start), NoteVelocity(note.LevelDb)));
        }

        // A four-bar pattern is read on triplet steps of a third of a beat; any other pattern uses
        // sixteenths of a quarter beat. Without a pattern there is no step and the gate stays
        // fixed.
        var stepBeats = usePattern ? (bars == 4 ? 1.0 / 3.0 : 0.25) : 0;

        // The median note length, in steps, sets how long Psy Bass holds each hit.
        var gate = usePattern
            ? Math.Clamp(placed.Select(p => (p.End - p.Start) / stepBeats).Order().ElementAt(placed.Count / 2), 0.1, 1.0)
            : 0.6;

        // By default the new track goes after the last track of the source's subtree, and never
        // past the start of the returns.
        var index2 = index ?? (Project.IndexOfTrack(Project.Subtree(trackId).Last().Id) + 1);
        var bass = CreateTrack(TrackType.Midi, Math.Min(index2, Project.ReturnsStart));
        SetInstrument(bass, "psybass");
        RenameTrack(bass, $"{current.Name} Bass");
        SetInstrumentParam(bass, "pattern", usePattern ? bars : 0);
        if (usePattern)
            SetInstrumentParam(bass, "gate", Math.Round(gate, 2));
        if (kick is { } kickId)
        {
            SetDeviceSidechain(bass, 0, new SidechainModel(kickId, SidechainPoint.PostFx));
            SetInstrumentParam(bass, "lock", 1.0);
        }

        // The id is read before PlaceClip so the same id can be selected and returned.
        var clipId2 = Project.NextClipId;
        PlaceClip(bass,
            new MidiClipModel(clipId2, $"{current.Name} Bass", current.Start, current.Length,
                ImmutableList.ToImmutableList(notes), notes.Count + 1),
            BassToMidiLabel);
        SelectClip(bass, clipId2);

        return new BassMidiResult(TrackId: bass, ClipId: clipId2, Notes: notes.Count, Found: placed.Count,
            Pattern: usePattern ? PsyBassLayout.PatternLabels[bars] : "Off",
            PatternShare: severity, KickTrackId: kick, FromStem: fromStem, Cached: cached,
            Seconds: seconds, Range: Range(notes));
    }
    /// <summary>The beat span a bounce covers: the selected clips of the track, or all of its
    /// clips when none is selected.</summary>
    public (double Start, double End) BounceRange(ulong trackId)
    {
        var track = RequireClipTrack(trackId);
        var selected = track.Clips.Where(c => SelectedClips.Contains((trackId, c.Id))).ToList();
        var range = selected.Count > 0 ? selected : track.Clips.ToList();
        if (range.Count == 0) throw new ArgumentException("The track has no clips to render.");
        return (range.Min(c => c.Start), range.Max(c => c.End));
    }

    /// <summary>Bounces <paramref name="trackId"/>'s clips in <c>start..end</c> to a brand-new
    /// audio track placed immediately below it. Returns the new audio track's id.</summary>
    public ulong BounceToNewTrack(ulong trackId, double? start = null, double? end = null, double tailSeconds = 1)
    {
        var track = RequireClipTrack(trackId);
        var (from, to) = Range(trackId, start, end);
        var (path, length) = Render(track, from, to, tailSeconds);
        return CommitBounce(track, from, path, length);
    }

    /// <summary>Inserts <paramref name="path"/>, a bounce's rendered file, as the clip of a new
    /// audio track below <paramref name="track"/>, in one undo step.</summary>
    private ulong CommitBounce(TrackModel track, double start, string path, double length)
    {
        var sourceId = track.Id;
        // Looked up by id before the undo group opens; the new track goes straight below the
        // source.
        var index = Project.Tracks.FindIndex(t => t.Id == sourceId);

        using var _ = BeginUndoGroup("Bounce to New Track");
        var bounce = CreateTrack(TrackType.Audio, index + 1); // immediately below the source
        RenameTrack(bounce, $"{track.Name} Bounce");
        PlaceClip(bounce, new AudioClipModel(Project.NextClipId, $"{track.Name} Bounce", start, length,
            path, 0, 0, 0, 0, false), "Bounce to New Track");
        return bounce;
    }

    /// <summary>
    /// Merges a span of a track into one clip: a MIDI track's notes and messages are copied,
    /// an audio track's span is rendered. Clips reaching past the span are cut at its edges.
    /// Undoable as one step.
    /// </summary>
    public ulong Consolidate(ulong trackId, double? from = null, double? to = null)
    {
        var track = RequireClipTrack(trackId);
        
        // Determine range: explicit args > time selection > selected clips > all clips
        double start, end;
        // Explicit bounds win only when both are given and the end is past the start; otherwise
        // the time selection is used, but only if it includes this track.
        if (from is { } f && to is { } t && t > f)
        {
            start = f;
            end = t;
        }
        else if (TimeSelection is { } selection && selection.TrackIds.Contains(trackId) && selection.To > selection.From)
        {
            start = selection.From;
            end = selection.To;
        }
        else
        {
            var chosen = track.Clips.Where(c => SelectedClips.Contains((trackId, c.Id))).ToList();
            if (chosen.Count == 0) chosen = track.Clips.ToList();
            if (chosen.Count == 0) throw new ArgumentException("The track has no clips to consolidate.");
            start = chosen.Min(c => c.Start);
            end = chosen.Max(c => c.End);
        }
        
        if (end <= start) throw new ArgumentException("Consolidate range must have positive duration.");

        var nextClipId = Project.NextClipId;
        // The consolidated clip takes the next free id; further ids for the cut-off tail pieces
        // are handed out after it.
        var clipId = nextClipId++;
        ClipModel consolidated;
        if (track.Type == TrackType.Midi)
        {
            var overlapping = track.Clips.Where(c => c.End > start && c.Start < end).ToList();
            var notes = new List<NoteModel>();
            var messages = new List<MidiClipMessage>();
            var nextNoteId = 1;
            foreach (var midi in overlapping.OfType<MidiClipModel>())
            {
                // Pattern clips are rendered to notes first, so the copy holds what was heard and
                // not the pattern.
                IEnumerable<NoteModel> source = midi.Pattern is { } pattern ? pattern.Render(midi) : midi.Notes;
                foreach (var note in source)
                {
                    var noteStart = midi.Start + note.Start;
                    var noteEnd = noteStart + note.Duration;
                    if (noteEnd <= start || noteStart >= end) continue;

                    var offset = Math.Max(0, noteStart - start);
                    // Notes are cut to the span and moved to start at 0; a note from beat 3 to 6
                    // in a span of 4 to 8 becomes offset 0, length 2.
                    var length = Math.Min(end - start, noteEnd - start) - offset;
                    // Cut notes shorter than a 128th of a beat are dropped.
                    if (length < 0.0078125) continue;

                    notes.Add(new NoteModel(nextNoteId++, note.Pitch, offset, length, note.Velocity)
                    {
                        Channel = note.Channel, Chance = note.Chance, VelocityRange = note.VelocityRange,
                    });
                }

                foreach (var message in midi.Messages)
                {
                    var beat = midi.Start + message.Beat;
                    // Messages keep only those in the half-open span start..end, moved relative to
                    // its start.
                    if (beat >= start && beat < end) messages.Add(message with { Beat = beat - start });
                }
            }

            consolidated = new MidiClipModel(clipId, $"{track.Name} Consolidate", start, end - start,
                ImmutableList.ToImmutableList(notes.OrderBy(n => n.Start).ThenBy(n => n.Pitch)),
                nextNoteId)
            {
                Messages = ImmutableList.ToImmutableList(messages.OrderBy(m => m.Beat)),
            };
        }
        else
        {
            var (file, length) = RenderClipsOnly(track, start, end);
            consolidated = new AudioClipModel(clipId, $"{track.Name} Consolidate", start, length,
                file, 0, 0, 0, 0, false);
        }

        using (BeginUndoGroup("Consolidate"))
        {
            var tempo = Project.Tempo;
            var tempoMap = Project.TempoMap;
            var preservedClips = new List<ClipModel>();
            foreach (var clip in track.Clips)
            {
                if (clip.End <= start || clip.Start >= end)
                {
                    preservedClips.Add(clip);
                    continue;
                }
                // A clip crossing the span edge keeps its parts outside the span; the head keeps
                // its id, and the tail gets a new one so no two clips share an id.
                if (clip.Start < start)
                {
                    var piece = clip.Slice(clip.Start, start, tempo, tempoMap);
                    if (piece != null) preservedClips.Add(piece);
                }
                if (clip.End > end)
                {
                    var piece = clip.Slice(end, clip.End, tempo, tempoMap);
                    if (piece != null) preservedClips.Add(piece with { Id = nextClipId++ });
                }
            }
            preservedClips.Add(consolidated);
            
            Update(project => project with
            {
                Tracks = MapTracks(project.Tracks, t =>
                {
                    if (t.Id != trackId) return t;
                    // Kept sorted by start.
                    return t with { Clips = preservedClips
                        .OrderBy(c => c.Start)
                        .ToImmutableList() };
                }),
                NextClipId = Math.Max(project.NextClipId, nextClipId),
            }, "Consolidate");

            SelectClip(trackId, clipId);
        }

        return clipId;
    }

    /// <summary>Renders the track over the span of its clips and swaps the audio in as a freeze,
    /// keeping the source so the track can be unfrozen.</summary>
    public ulong FreezeTrack(ulong trackId, double tailSeconds = 1) =>
        ReplaceWithAudio(trackId, tailSeconds, freeze: true);

    /// <summary>
    /// Makes a frozen track's freeze permanent by dropping its saved source.
    /// </summary>
    public ulong FlattenTrack(ulong trackId)
    {
        var index = RequireTrackIndex(trackId);
        var current = Project.Tracks[index];
        // Only a frozen track can be flattened; its clips already hold the rendered audio.
        if (!current.IsFrozen)
            throw new ArgumentException("Freeze the track before flattening it.");

        // The track already holds its rendered audio; dropping the frozen source makes it final.
        Update(project => project with
        {
            Tracks = project.Tracks.SetItem(index, current with { Frozen = null })
        }, "Flatten Track");
        return trackId;
    }

    public ulong UnfreezeTrack(ulong trackId)
    {
        var index = RequireTrackIndex(trackId);
        var frozen = Project.Tracks[index].Frozen
            ?? throw new ArgumentException("The track is not frozen.");

        // The mixer settings and the non-device automation of the frozen track carry over;
        // device automation comes back from the saved source.
        var current = Project.Tracks[index];
        // The frozen source comes back with the current mixer settings, so changes made while
        // frozen are kept.
        var source = frozen.Source with
        {
            VolumeDb = current.VolumeDb,
            Pan = current.Pan,
            Mute = current.Mute,
            Solo = current.Solo,
            Output = current.Output,
            Sends = current.Sends,
            Automation = ImmutableList.ToImmutableList(current.Automation
                .Where(l => l.Target.Kind != AutomationKind.DeviceParam)
                .Concat(frozen.Source.Automation.Where(l => l.Target.Kind == AutomationKind.DeviceParam))),
        };
        Update(project => project with
        {
            Tracks = project.Tracks.SetItem(index, source),
            // Saved mappings and modulations come back unless the project already has one for
            // the same source or id.
            MidiMappings = project.MidiMappings.AddRange(
                frozen.Mappings.Where(m => !project.MidiMappings.Any(x => x.Source == m.Source))),
            Modulations = project.Modulations.AddRange(
                frozen.Modulations.Where(m => !project.Modulations.Any(x => x.Id == m.Id)))
        }, "Unfreeze Track");

        // The restored track may carry another id, so a selection on this track follows it.
        if (SelectedTrackId == trackId)
            SelectedTrackId = source.Id;

        RaiseChanged();
        return source.Id;
    }

    /// <summary>
    /// Renders the track over the span of its clips and replaces them with the audio, in one
    /// undo step, without freezing the track.
    /// </summary>
    public ulong BounceInPlace(ulong trackId, double tailSeconds = 1) =>
        ReplaceWithAudio(trackId, tailSeconds, freeze: false);

    private ulong ReplaceWithAudio(ulong trackId, double tailSeconds, bool freeze)
    {
        // Only one track render may run per project at a time.
        if (IsTrackRendering)
            throw new InvalidOperationException("A track render is already running in this project.");

        var track = RequireClipTrack(trackId);
        if (track.IsFrozen)
            throw new ArgumentException("The track is already frozen.");
        if (track.Clips.Count == 0)
            throw new ArgumentException("The track has no clips to render.");

        // Saves the track's plugin states into the model so the render uses them.
        CapturePluginStates(t => t.Id == trackId);

        // Re-read after the capture, which updates the track in the model.
        track = Project.FindTrack(trackId)!;
        var span = (Start: (from c in track.Clips select c.Start).Min(), End: (from c in track.Clips select c.End).Max());
        var (path, length) = Render(track, span.Start, span.End, tailSeconds);
        // The track is looked up again so the commit works on the model as it is after the render.
        return CommitReplacement(Project.FindTrack(trackId)!, span.Start, path, length, freeze);
    }
}
