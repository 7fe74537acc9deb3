/*
 * Turns an audio clip's harmony into chord markers plus a new MIDI track, and implements clip and
 * time-range clipboard editing on the session's project. ChordsToMidiAsync computes chroma frames
 * off the calling thread, either from the Other and Bass stems merged by WithBass or from a
 * temporary WAV of the source. It then rejects the result if the project generation changed
 * meanwhile, and otherwise applies it atomically through ApplyChords. CopyClips and CopyRange fill
 * Clipboard with items rebased to beat zero and keyed by track index, and PasteCore places them,
 * first opening a gap with ShiftAfter when inserting time. DeleteRange and ShiftAfter edit clip
 * lists through DeleteClips and ShiftClips, drawing new clip ids from a local counter that is
 * written back as NextClipId. Song-wide chords, tempo points and markers move only when the edit
 * covers every track.
 */
namespace AlsaFen.Core;

using System.Collections.Immutable;
using AlsaFen.Core.Model;
using AlsaFen.Core.Stems;
using AlsaFen.Engine;

public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// Runs the analysis on the thread pool, handing ChordRecognizer.Chroma the reader's Read
    /// method, frame count and sample rate. The token goes to Task.Run as well, so an already
    /// cancelled request never starts reading.
    /// </summary>
    internal static async Task<IReadOnlyList<ChromaFrame>> ChromaAsync(string source, CancellationToken cancel) =>
        await Task.Run(() =>
        {
            // The reader is disposed as soon as Chroma returns, so every read has to happen inside
            // that call.
            using var reader = new Stems.FloatWavReader(source);
            return ChordRecognizer.Chroma(
                reader.Read,
                reader.Frames,
                reader.SampleRate,
                cancel);
        }, cancel);

    /// <summary>The stem's per-frame bass pitch class with the chroma's frame timing (the Other
    /// stem's chroma holds the harmony; the Bass stem's frames supply the slash note).</summary>
    internal static IReadOnlyList<ChromaFrame> WithBass(IReadOnlyList<ChromaFrame> harmony, IReadOnlyList<ChromaFrame> bass) =>
        bass is null
            ? harmony
            : [.. harmony.Select((f, i) => i < bass.Count ? f with { Bass = bass[i].Bass } : f)];

    public async Task<ChordsResult> ChordsToMidiAsync(
        ulong trackId,
        ulong clipId,
        bool fromStem = true,
        IProgress<double>? progress = null,
        CancellationToken cancel = default)
    {
        var clip = RequireAudioClip(trackId, clipId);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // The generation is captured before any await so that a project edit made during the
        // analysis can be detected afterwards.
        var generation = _captureProjectGeneration;
        // This stays false on the non-stem path; on the stem path EnsureStemsAsync reports whether
        // the stems already existed.
        var cached = false;
        IReadOnlyList<ChromaFrame> frames;
        if (fromStem)
        {
            (var dir, cached) = await EnsureStemsAsync(clip, progress, cancel);
            // Both chroma tasks are started before either is awaited, so the Other and Bass stems
            // are analysed concurrently.
            var harmonyTask = ChromaAsync(StemFile(dir, "Other"), cancel);
            var bassTask = ChromaAsync(StemFile(dir, "Bass"), cancel);
            // The harmony frames keep their timing and take the bass pitch class from the frame at
            // the same index. For example, 100 harmony frames against 98 bass frames leave the
            // last two with their own Bass.
            frames = WithBass(await harmonyTask, await bassTask);
        }
        else
        {
            var sample = SourceSample(clip);
            // A GUID in "N" format keeps concurrent analyses from sharing a temporary file.
            var temp = Path.Combine(Path.GetTempPath(), "alsafen-chords-" + Guid.NewGuid().ToString("N") + ".wav");
            try
            {
                await Task.Run(() => WriteSourceWav(sample, temp, cancel), cancel);
                frames = await ChromaAsync(temp, cancel);
            }
            finally
            {
                // The temporary file is removed even on cancellation or failure. Only IOException
                // is swallowed, so a failed delete does not replace the analysis result or
                // exception.
                try { File.Delete(temp); } catch (IOException) { }
            }
        }
        // Cancellation is checked once more after the analysis, before anything touches the
        // project.
        cancel.ThrowIfCancellationRequested();
        // The frames are applied only if nothing bumped the generation and the clip still exists
        // as an audio clip on the same track.
        if (generation != _captureProjectGeneration
            || Project.FindTrack(trackId)?.FindClip(clipId) is not AudioClipModel)
            throw new InvalidOperationException(
                "The project changed while the chords were analysed.");
        // The stopwatch is read here, so the reported seconds cover the analysis and stem work but
        // not the edit itself.
        return Atomically(ChordsToMidiLabel, () =>
            ApplyChords(trackId, clipId, frames, fromStem, cached, watch.Elapsed.TotalSeconds));
    }

    /// <summary>
    /// Recognises chords from precomputed frames, replaces the song's chords over the clip's span
    /// and renders them onto a new Synth MIDI track. A null index places the track after the source
    /// track's subtree, and mute mutes it.
    /// </summary>
    internal ChordsResult ApplyChords(
        ulong trackId,
        ulong clipId,
        IReadOnlyList<ChromaFrame> frames,
        bool fromStem,
        bool cached,
        double seconds,
        int? index = null,
        bool mute = false)
    {
        var clip = RequireAudioClip(trackId, clipId);
        var tempo = Project.Tempo;
        // Frame times are mapped to beats through ClipBeatAt with the current project tempo, and
        // clip.Length bounds the result. The chords come back relative to the clip, which is why
        // clip.Start is added below.
        var recognised = ChordRecognizer.Recognise(
            frames,
            s => ClipBeatAt(clip, s, tempo),
            clip.Length);
        // Throwing here, before ClearChords, leaves the project unchanged when nothing is
        // recognised.
        if (recognised.Count == 0)
            throw new ArgumentException("No chords found in " + clip.Name + ".");

        ClearChords(clip.Start, clip.Start + clip.Length);
        // Ids are consecutive from NextChordId; for example, with NextChordId 40 and three chords,
        // the ids are 40, 41 and 42.
        var id = Project.NextChordId;
        var chords = recognised
            .Select((c, i) => new ChordModel(
                id + (ulong)i,
                clip.Start + c.Start,
                c.End - c.Start,
                c.Root,
                c.Quality,
                c.Bass))
            .ToList();
        // The chords must be placed before ChordsToMidiClip runs, because that call renders
        // whatever chords lie in the clip's span.
        PlaceChords(chords, ChordsToMidiLabel);
        // The default position is just after the last track in the source track's subtree. For
        // example, if that subtree ends at index 5, the new track goes to index 6.
        var index_ = index ?? Project.IndexOfTrack(Project.Subtree(trackId)[^1].Id) + 1;
        // Clamping to ReturnsStart keeps the new track ahead of the return tracks.
        var trackId_ = CreateTrack(TrackType.Midi, Math.Min(index_, Project.ReturnsStart));
        SetInstrument(trackId_, InstrumentModel.Synth.Type);
        RenameTrack(trackId_, clip.Name + " Chords");
        var midiClipId = ChordsToMidiClip(
            trackId_,
            ChordVoicingStyle.Close,
            clip.Start,
            clip.Start + clip.Length);
        if (mute) SetTrackMute(trackId_, true);
        // Only consecutive repeats are collapsed, so C, C, G, C becomes C – G – C.
        var names = new List<string>();
        foreach (var chord in chords)
            if (names.Count == 0 || names[^1] != chord.Symbol)
                names.Add(chord.Symbol);
        // At most eight names appear, followed by an ellipsis when there are more.
        var summary = string.Join(" – ", names.Take(8)) + (names.Count > 8 ? " …" : "");
        return new ChordsResult(trackId_, midiClipId, chords.Count, summary, fromStem, cached, seconds);
    }

    /// <summary>
    /// Null until the first copy. DuplicateRange can put the previous value back.
    /// </summary>
    public ArrangementClipboard? Clipboard { get; private set; }

    /// <summary>The selected clips into the clipboard (音声素材の複製): their start times become
    /// beats relative to the earliest selected clip and their tracks positions relative to the
    /// topmost selected track; the automation points under each clip come along.</summary>
    public void CopyClips()
    {
        // Pairs are built from the track's index and its clip. A missing track or clip yields a
        // null clip, and that pair is dropped, which also discards the −1 index from FindIndex.
        var pairs = SelectedClips.Select(k => (track: Project.Tracks.FindIndex(t => t.Id == k.Track), clip: Project.FindTrack(k.Track)?.FindClip(k.Clip)))
                                 .Where(pair => pair.clip is not null).ToList();
        if (pairs.Count == 0) throw new ArgumentException("Select clips to copy.");
        var top = pairs.Min(pair => pair.track);
        // The earliest start is the zero point for every clip and automation point. For example,
        // clips spanning 4–8 and 6–12 give start 4, end 12 and a clipboard length of 8.
        var start = pairs.Min(pair => pair.clip!.Start);
        var end = pairs.Max(pair => pair.clip!.End);
        var automation = ImmutableList.CreateBuilder<ClipboardAutomation>();
        foreach (var (track, clip) in pairs)
        {
            var owner = Project.Tracks[track];
            foreach (var lane in owner.Automation)
            {
                // The points under a clip's span (with 1e-9 tolerance) are kept and rebased to the
                // earliest selected start, not to that clip's own start.
                var points = lane.Points
                    .Where(p => p.Beat >= clip!.Start - 1e-9 && p.Beat <= clip!.End + 1e-9)
                    .Select(p => p with { Beat = p.Beat - start })
                    .ToImmutableList();
                // Lanes with no points under the clip add no entry.
                if (points.Count > 0) automation.Add(new ClipboardAutomation(track - top, lane.Target, points, owner));
            }
        }
        // IsRange is false, so PasteCore treats each TrackIndex as an offset from the paste target
        // track.
        Clipboard = new ArrangementClipboard(pairs.Select(pair => new ClipboardItem(
            pair.track - top,
            Project.Tracks[pair.track].Type,
            pair.clip! with { Start = pair.clip.Start - start },
            Project.Tracks[pair.track])).ToImmutableList(), end - start,
            false, automation.ToImmutable());
        RaiseChanged();
    }

    public void CutClips()
    {
        // Copying first means an empty selection throws before anything is removed.
        CopyClips();
        // The keys are (track, clip) id pairs, so only clips on their own selected track are
        // removed.
        var keys = SelectedClips.ToHashSet();
        Update(p => p with
        {
            Tracks = MapTracks(p.Tracks, t => keys.Any(k => k.Track == t.Id)
                ? t with { Clips = t.Clips.RemoveAll(c => keys.Contains((t.Id, c.Id))) }
                : t),
        }, "Cut");
    }

    /// <summary>Time-selection copy (音声素材の部分複製): every clip overlapping the range,
    /// trimmed at the range edges and rebased to the range start, with the automation points
    /// inside it. <paramref name="trackIds"/> restricts it to those tracks; null is every track.</summary>
    public void CopyRange(double start, double end, IEnumerable<ulong>? trackIds = null)
    {
        // Non-finite values, a negative start and ranges shorter than 1/16 beat are rejected.
        if (!double.IsFinite(start) || !double.IsFinite(end) || start < 0 || end - start < 1.0 / 16)
            throw new ArgumentException("Range must satisfy 0 <= start < end.");
        var filter = trackIds?.ToHashSet();
        var pastedClips = ImmutableList.CreateBuilder<ClipboardItem>();
        var pastedAutomation = ImmutableList.CreateBuilder<ClipboardAutomation>();
        for (var i = 0; i < Project.Tracks.Count; i++)
        {
            var ti = i;
            var track = Project.Tracks[ti];
            if (filter is not null && !filter.Contains(track.Id)) continue;
            foreach (var clip in track.Clips)
            {
                // Clips that only touch the range edges, within 1e-9, are skipped.
                if (clip.End <= start + 1e-9 || clip.Start >= end - 1e-9) continue;
                var edited = clip;
                // Trims at the range start by keeping the right-hand part of a split. If Split
                // yields nothing, the clip stays untrimmed. The id 0 passed to Split is harmless,
                // because PasteCore assigns fresh ids.
                if (edited.Start < start && edited.Split(start, 0, Project.Tempo, Project.TempoMap) is var (_, right)) edited = right;
                if (edited.End > end && edited.Split(end, 0, Project.Tempo, Project.TempoMap) is var (left, _)) edited = left;
                // TrackIndex here is the absolute track index, and PasteCore uses base index 0 for
                // range clipboards.
                pastedClips.Add(new ClipboardItem(
                    ti,
                    track.Type,
                    edited with { Start = edited.Start - start },
                    track));
            }
            foreach (var lane in track.Automation)
            {
                // Points inside the range, with tolerance, are rebased to the range start.
                var points = lane.Points
                    .Where(p => p.Beat >= start - 1e-9 && p.Beat <= end + 1e-9)
                    .Select(p => p with { Beat = p.Beat - start })
                    .ToImmutableList();
                if (points.Count > 0) pastedAutomation.Add(new ClipboardAutomation(ti, lane.Target, points, track));
            }
        }
        // Tracks stays null when CoversAllTracks holds for the filter. Otherwise it carries the
        // filter's ids, which PasteCore hands to ShiftAfter so that only those tracks open a gap.
        Clipboard = new ArrangementClipboard(pastedClips.ToImmutable(), end - start, true, pastedAutomation.ToImmutable())
        { Tracks = CoversAllTracks(filter) ? null : filter?.ToImmutableHashSet() };
        RaiseChanged();
    }

    /// <summary>Time-selection delete (音声素材の時間削除): remove the range on the given tracks
    /// (or on all of them), close the gap, drop the selection.</summary>
    public void DeleteRange(double start, double end, IEnumerable<ulong>? trackIds = null)
    {
        if (!double.IsFinite(start) || !double.IsFinite(end) || start < 0 || end - start < 1.0 / 16)
            throw new ArgumentException("Range must satisfy 0 <= start < end.");
        var length = end - start;
        var filter = trackIds?.ToHashSet();
        var wholeSong = CoversAllTracks(filter);
        Update(p =>
        {
            // One counter feeds every split on every track and take lane inside this update, so
            // new ids never collide. Its final value becomes NextClipId.
            var next = p.NextClipId;
            var tracks = p.Tracks.ToImmutableList();
            // Tracks outside the filter are untouched. On the others, automation points strictly
            // inside the range are dropped, points at or after its end move left by the length,
            // and the lane is re-sorted by beat.
            tracks = ImmutableList.ToImmutableList(tracks.Select(track => filter is not null && !filter.Contains(track.Id)
                ? track
                : track with
                {
                    Clips = DeleteClips(track.Clips, start, end, () => next++, p.Tempo, p.TempoMap),
                    Automation = ImmutableList.ToImmutableList(track.Automation
                        .Select(lane => lane with
                        {
                            Points = [.. lane.Points
                                .Where(p => p.Beat <= start + 1e-9 || p.Beat >= end - 1e-9)
                                .Select(p => p.Beat >= end - 1e-9 ? p with { Beat = p.Beat - length } : p)
                                .OrderBy(p => p.Beat)],
                        })),
                    TakeLanes = ImmutableList.ToImmutableList(track.TakeLanes.Select(lane => lane with
                    {
                        Clips = DeleteClips(lane.Clips, start, end, () => next++, p.Tempo, p.TempoMap),
                    })),
                }));
            // A partial-track delete leaves chords, the tempo map and markers where they are.
            if (!wholeSong) return p with { NextClipId = next, Tracks = tracks };
            // For a whole-song delete, chords at or after the end move left, and tempo points
            // inside the range collapse onto its start. A section crossing the range shrinks; for
            // example, a section from 0 to 16 with 4–8 deleted gets length max(4, 12) − 0 = 12.
            // Non-section markers are unchanged.
            return p with
            {
                NextClipId = next, Tracks = tracks,
                Chords = ImmutableList.ToImmutableList(p.Chords.Select(c =>
                    c.Start >= end - 1e-9 ? c with { Start = c.Start - length } : c)),
                TempoMap = p.TempoMap with
                {
                    Points = ImmutableList.ToImmutableList(p.TempoMap.Points.Select(t =>
                        t.Beat <= start + 1e-9 ? t : t.Beat >= end - 1e-9 ? t with { Beat = t.Beat - length } : t with { Beat = start })),
                },
                Markers = ImmutableList.ToImmutableList(p.Markers.Select(s =>
                    !s.IsSection ? s :
                    s.Start >= end - 1e-9 ? s with { Start = s.Start - length } :
                    s.End <= start + 1e-9 ? s :
                    s with { Length = Math.Max(start, s.End - length) - s.Start })),
            };
        }, "Delete Time");
        // The selection is cleared because the range it named no longer exists.
        ClearTimeSelection();
    }

    /// <summary>Time-selection cut (音声素材の時間カット) — the clipboard and the delete as one undo
    /// step ("Cut Time"), so one cmd+Z restores both halves.</summary>
    public void CutRange(double start, double end, IEnumerable<ulong>? trackIds = null)
    {
        // The copy has to run before the delete, since the delete removes what would be copied.
        // The group makes both one undo step.
        using (BeginUndoGroup("Cut Time"))
        {
            CopyRange(start, end, trackIds);
            DeleteRange(start, end, trackIds);
        }
    }

    /// <summary>Time-selection duplicate: the range copied and pasted with its time inserted
    /// right after it, as one undo step.</summary>
    /// <param name="keepClipboard">Restores the previous clipboard afterwards.</param>
    public void DuplicateRange(double start, double end, IEnumerable<ulong>? trackIds = null, bool keepClipboard = false)
    {
        // With `using var`, the group closes at method exit, after the finally block has restored
        // the clipboard.
        using var group = BeginUndoGroup("Duplicate Time");
        var previous = Clipboard;
        try
        {
            CopyRange(start, end, trackIds);
            // Pasting with inserted time at the range end opens a gap as long as the range and
            // fills it with the copy.
            PasteTime(end);
            // For a subset of tracks, ShiftAfter moved only those tracks, so the song-wide
            // adjustment below is skipped.
            if (!CoversAllTracks(trackIds?.ToHashSet()))
                return;
            Update(p =>
            {
                // The paste already moved the tempo points, chords and markers at or after the
                // range's end right by its length. Tempo points strictly inside the range are
                // dropped, and sections that start before the range but reach into it are cut at
                // its start.
                return p with
                {
                    TempoMap = p.TempoMap with
                    {
                        Points = ImmutableList.ToImmutableList(
                            p.TempoMap.Points.Where(point => point.Beat < start + 1e-9 || point.Beat >= end - 1e-9)),
                    },
                    Markers = ImmutableList.ToImmutableList(p.Markers.Select(s =>
                        !s.IsSection || s.Start >= start - 1e-9 || s.End <= start + 1e-9 ? s :
                        s with { Length = start - s.Start })),
                };
            }, "Duplicate Time");
        }
        finally
        {
            // The clipboard is restored even when the copy or paste throws.
            if (keepClipboard) Clipboard = previous;
        }
    }

    /// <summary>Pastes the clipboard at <paramref name="at"/> and selects what was pasted. A clip
    /// clipboard needs a target track (<paramref name="trackId"/> or the selected track); a
    /// time-range clipboard pastes onto its source tracks.</summary>
    public IReadOnlyList<(ulong Track, ulong Clip)> Paste(double at, ulong? trackId = null) =>
        PasteCore(at, trackId, false);

    /// <summary>
    /// Like Paste, but first opens a gap of the clipboard's length at the paste position.
    /// </summary>
    public IReadOnlyList<(ulong Track, ulong Clip)> PasteTime(double at, ulong? trackId = null) =>
        PasteCore(at, trackId, true);

    /// <summary>Insert Silence: open a gap of <paramref name="length"/> beats at
    /// <paramref name="at"/> on every track — a plain <see cref="ShiftAfter"/>, one undo step.</summary>
    public void InsertSilence(double at, double length)
    {
        // Rejects non-finite values, a negative position and a length that is not positive.
        if (!double.IsFinite(at) || at < 0 || !double.IsFinite(length) || length <= 0)
            throw new ArgumentException("Insert Silence needs a position >= 0 and a length > 0.");
        Update(p => ShiftAfter(p, at, length), "Insert Silence");
    }

    private IReadOnlyList<(ulong Track, ulong Clip)> PasteCore(double at, ulong? trackId, bool insertTime)
    {
        var clipboard = Clipboard;
        // A null clipboard or one with no clip items is rejected, even if it holds automation.
        if (clipboard?.Items is not { Count: > 0 })
            throw new ArgumentException("The clipboard is empty.");
        if (!double.IsFinite(at) || at < 0)
            throw new ArgumentException("Paste position must be >= 0.");
        // A range clipboard keeps base index 0, so its absolute TrackIndex values land on their
        // source positions.
        var baseIndex = 0;
        if (!clipboard.IsRange)
        {
            var target = trackId ?? SelectedTrackId ?? throw new ArgumentException("Select a track to paste to.");
            baseIndex = Project.Tracks.FindIndex(t => t.Id == target);
            if (baseIndex < 0)
                throw new ArgumentException($"Unknown track id {target}.");
        }
        var pasted = new List<(ulong Track, ulong Clip)>();
        Update(p =>
        {
            // Opening the gap first means the pasted clips land in empty time. clipboard.Tracks
            // limits the shift to the copied tracks.
            var project = insertTime ? ShiftAfter(p, at, clipboard.Length, clipboard.Tracks) : p;
            var next = project.NextClipId;
            var tracks = project.Tracks.ToBuilder();
            foreach (var item in clipboard.Items)
            {
                // If the offset index is out of range or the track type differs, the item goes to
                // the first track of its type. For example, an audio item at offset 1 pasted on
                // index 3 aims at index 4, and if that track is MIDI it falls back to the first
                // audio track.
                var index = baseIndex + item.TrackIndex;
                if (index < 0 || index >= tracks.Count || tracks[index].Type != item.Type)
                    index = tracks.FindIndex(t => t.Type == item.Type);
                // When no track of that type exists, the item is skipped.
                if (index < 0) continue;
                // Each pasted clip gets a fresh id and is shifted by the paste position.
                var clip = item.Clip with { Id = next++, Start = item.Clip.Start + at };
                var track = tracks[index];
                // Clips are kept sorted by start after the insertion.
                tracks[index] = track with { Clips = track.Clips.Add(clip).Sort((x, y) => x.Start.CompareTo(y.Start)) };
                pasted.Add((track.Id, clip.Id));
            }
            // Automation has no type fallback. It merges only into an existing lane with an equal
            // Target on the track at that index, and creates no lanes.
            foreach (var automation in clipboard.Automation)
            {
                var index = baseIndex + automation.TrackIndex;
                if (index < 0 || index >= tracks.Count) continue;
                var track = tracks[index];
                tracks[index] = track with
                {
                    Automation = ImmutableList.ToImmutableList(track.Automation.Select(lane => !Equals(lane.Target, automation.Target) ? lane : lane with
                    {
                        Points = [.. lane.Points
                            .Concat(automation.Points.Select(point => point with { Beat = point.Beat + at }))
                            .OrderBy(point => point.Beat)],
                    })),
                };
            }
            return project with { NextClipId = next, Tracks = tracks.ToImmutable() };
        }, insertTime ? "Paste Time" : "Paste");
        // This check runs after the update has been applied.
        if (pasted.Count == 0)
            throw new ArgumentException("No matching tracks to paste to (audio clips need audio tracks, MIDI clips MIDI tracks).");
        SelectClips(pasted);
        return pasted;
    }

    /// <summary>Opens a gap of <paramref name="length"/> beats at <paramref name="at"/>: clips
    /// crossing it split there, clips and automation points at or after it move right. With
    /// <paramref name="only"/> just those tracks move, and the timeline only when it names every track.</summary>
    private static Project ShiftAfter(Project p, double at, double length, IReadOnlySet<ulong>? only = null)
    {
        // Ids for clips split at the gap come from this counter and are saved as NextClipId.
        var next = p.NextClipId;
        var tracks = ImmutableList.ToImmutableList(p.Tracks.Select(track =>
            only is null || only.Contains(track.Id)
                ? track with
                {
                    Clips = ShiftClips(track.Clips, at, length, () => next++, p.Tempo, p.TempoMap),
                    TakeLanes = ImmutableList.ToImmutableList(track.TakeLanes.Select(lane => lane with
                    {
                        Clips = ShiftClips(lane.Clips, at, length, () => next++, p.Tempo, p.TempoMap),
                    })),
                    Automation = ImmutableList.ToImmutableList(track.Automation
                        .Select(lane => lane with
                        {
                            Points = [.. lane.Points.Select(p => p.Beat >= at ? p with { Beat = p.Beat + length } : p)],
                        })),
                }
                : track));
        var project = p with { NextClipId = next, Tracks = tracks };
        // The timeline, and the tempo of the take lanes, is shifted only when no filter is given
        // or the filter names every track.
        return only is not null && !p.Tracks.All(t => only.Contains(t.Id))
            ? project
            : WithTakeTempo(InsertTimeline(project, at, length), p.TempoMap,
                (map, tempo) => TempoSplice.Move(map, tempo, at, length));
    }

    /// <summary>Deletes a range in one clip list: clips across its edges keep their parts
    /// outside it, clips after it move earlier by its length.</summary>
    private static ImmutableList<ClipModel> DeleteClips(
        ImmutableList<ClipModel> source,
        double start,
        double end,
        Func<ulong> nextId,
        double tempo,
        TempoMapModel map)
    {
        // Each clip is either kept, moved, dropped or split. For example, a clip at 2–10 with 4–8
        // deleted becomes 2–4 plus 8–10 moved to 4–6, while a clip wholly inside the range yields
        // nothing.
        var length = end - start;
        var builder = ImmutableList.CreateBuilder<ClipModel>();
        foreach (var clip in source)
        {
            if (clip.End <= start + 1e-9)
            {
                builder.Add(clip);
                continue;
            }
            if (clip.Start >= end - 1e-9)
            {
                builder.Add(clip with { Start = clip.Start - length });
                continue;
            }
            // Because of short-circuiting, nextId is consumed only when the clip actually starts
            // before the range. A clip spanning both edges splits twice from the original clip.
            if (clip.Start < start - 1e-9 && clip.Split(start, nextId(), tempo, map) is var (left, _))
                builder.Add(left);
            if (clip.End > end + 1e-9 && clip.Split(end, nextId(), tempo, map) is var (_, right))
                builder.Add(right with { Start = right.Start - length });
        }
        return builder.ToImmutable();
    }

    /// <summary>Shift (never delete) one clip list: clips crossing <paramref name="at"/> split
    /// there, clips at or after it slide by <paramref name="length"/>.</summary>
    private static ImmutableList<ClipModel> ShiftClips(
        ImmutableList<ClipModel> source,
        double at,
        double length,
        Func<ulong> nextId,
        double tempo,
        TempoMapModel map)
    {
        var builder = ImmutableList.CreateBuilder<ClipModel>();
        foreach (var clip in source)
        {
            // A clip ending at or before the gap position stays and a clip starting at or after it
            // moves. For example, a clip at 2–10 with a gap of 3 at 4 becomes 2–4 and 7–13.
            if (clip.End <= at + 1e-9)
                builder.Add(clip);
            else if (clip.Start >= at - 1e-9)
                builder.Add(clip with { Start = clip.Start + length });
            else if (clip.Split(at, nextId(), tempo, map) is var (left, right))
            {
                // If Split yields nothing, the clip is kept in place and unmoved, though an id has
                // already been drawn.
                builder.Add(left);
                builder.Add(right with { Start = right.Start + length });
            }
            else
                builder.Add(clip);
        }
        return builder.ToImmutable();
    }

    /// <summary>Take lanes follow the same tempo edit: a lane that shared the song's map before
    /// takes the new one, a lane with its own map gets the edit applied to it.</summary>
    private static Project WithTakeTempo(Project p, TempoMapModel before, Func<TempoMapModel, double, TempoMapModel> edit)
    {
        // Returns early when no track has take lanes.
        if (p.Tracks.All(t => t.TakeLanes.Count == 0)) return p;
        // A lane whose map equals the song map from before the edit adopts the new song map. Any
        // other lane gets the edit applied to its own map, using its own tempo.
        return p with
        {
            Tracks = ImmutableList.ToImmutableList(p.Tracks.Select(t => t.TakeLanes.Count == 0 ? t : t with
            {
                TakeLanes = ImmutableList.ToImmutableList(t.TakeLanes.Select(l => l with
                {
                    TempoMap = l.TempoMap == before ? p.TempoMap : edit(l.TempoMap, l.Tempo),
                })),
            })),
        };
    }
}
