/*
 * Audio-clip editing for the session: slicing a clip into pieces, stretch and formant flags, the
 * project key, batch pitch and gain edits, conversion of a clip into a Sampler track, and hitpoint
 * detection with manual corrections. Each edit first reads the current clip through RequireClip or
 * RequireAudioClip, checks its input and throws ArgumentException on bad values, then writes a new
 * immutable record back through Update, PlaceClip, UpdateAudioClip or ReplaceAudioClips with a
 * label. Hitpoints are never stored whole: Hitpoints rebuilds them on each call from the sample's
 * candidates plus the clip's added and removed lists, and FindHitpoint and HitpointCuts both build
 * on that result.
 */
using System.Collections.Immutable;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core;
public sealed partial class DawSession
{
    public ulong SliceAudioRange(ulong trackId, ulong clipId, double from, double to)
    {
        var clip = RequireClip(trackId, clipId) as AudioClipModel ?? throw new ArgumentException("Select an Arrangement audio clip.");
        ValidateAudioRange(clip, from, to);
        // A piece at either edge is only made when it has length, so from = 0 or to = Length is
        // allowed; a 4-beat clip sliced at from = 0.03 is rejected because the left piece would be
        // 0.03 beats long.
        if ((from > 0 && from < 0.0625) || (clip.Length - to is var right && right > 0 && right < 0.0625))
            throw new ArgumentException("Outside pieces must be at least 1/16 beat long.");
        // Ids are taken from NextClipId and written back once at the end. With NextClipId 20 and a
        // cut from 1 to 3 in a 4-beat clip, the left piece keeps the id Slice returns, the middle
        // gets 20, the right gets 21, and NextClipId becomes 22.
        var next = Project.NextClipId; var pieces = new List<ClipModel>();
        if (from > 0) pieces.Add(ClampAudioFades((AudioClipModel)clip.Slice(clip.Start, clip.Start + from, Project.Tempo,Project.TempoMap)));
        // When there is no left piece, the middle reuses the original id, so the returned id is
        // the original one.
        var middleId = from > 0 ? next++ : clip.Id; pieces.Add(ClampAudioFades((AudioClipModel)clip.Slice(clip.Start + from, clip.Start + to, Project.Tempo,Project.TempoMap)) with { Id = middleId });
        if (to < clip.Length) pieces.Add(ClampAudioFades((AudioClipModel)clip.Slice(clip.Start + to, clip.End, Project.Tempo,Project.TempoMap)) with { Id = next++ });
        Update(p => p with
        {
            Tracks = MapTracks(p.Tracks, t => t.Id != trackId ? t : t with
            {
                Clips = t.Clips.RemoveAll(c => c.Id == clipId).AddRange(pieces).OrderBy(c => c.Start).ToImmutableList()
            }),
            NextClipId = next
        }, "Slice Audio Selection");
        return middleId;
    }
    private static void ValidateAudioRange(AudioClipModel clip, double from, double to)
    {
        if (!double.IsFinite(from) || !double.IsFinite(to) || from < 0 || to > clip.Length || to - from < 0.0625)
            throw new ArgumentException("Select at least 1/16 beat inside the clip.");
    }
    /// <summary>
    /// Keeps the fades inside the clip after slicing. A 2-beat piece with FadeIn 3 and FadeOut 1
    /// becomes FadeIn 2 and FadeOut min(1, 0) = 0, so the two fades never add up to more than the
    /// length.
    /// </summary>
    static AudioClipModel ClampAudioFades(AudioClipModel clip) => clip with
    {
        FadeIn = Math.Min(clip.FadeIn, clip.Length),
        FadeOut = Math.Min(clip.FadeOut, Math.Max(0, clip.Length - clip.FadeIn))
    };
    public void SetClipStretch(ulong trackId, ulong clipId, bool enabled)
    {
        // The clip's own pitch is applied again through WithPitch with false as the second
        // argument, before the stretch flag is set.
        var clip = RequireAudioClip(trackId, clipId).WithPitch(RequireAudioClip(trackId,clipId).PitchSemitones,false,Project.Tempo);
        // Enabling stretch on an unwarped clip turns on warp and clears reverse. It adds two
        // markers that anchor beat 0 to SourceStart and the clip end to the source seconds at
        // Length.
        if (enabled && !clip.IsWarped)
            clip = clip with
            {
                Warp = true,
                Reverse = false,
                WarpMarkers = [new(0, clip.SourceStart), new(clip.Length, clip.SourceSeconds(clip.Length, Project.Tempo))]
            };
        PlaceClip(trackId, clip with { Stretch = enabled }, "Set Audio Stretch");
    }
    public void SetClipFormant(ulong trackId, ulong clipId, bool enabled)
    {
        if (RequireAudioClip(trackId, clipId).Formant == enabled) return;
        UpdateAudioClip(trackId, clipId, clip => clip with { Formant = enabled }, "Set Formant Preservation");
    }
    public void SetRootNote(int pitchClass)
    {
        // Pitch classes run from 0 to 11.
        if (pitchClass < 0 || pitchClass > 11) throw new ArgumentException("Root note must be 0..11.");
        Update(p => StrataKey.Follow(p with { RootNote = pitchClass }), "Set Root Note");
    }
    public void SetScale(MusicalScaleKind scale)
    {
        // Enum.IsDefined rejects integers cast to the enum that match no named scale.
        if (!Enum.IsDefined(scale)) throw new ArgumentException("Unknown scale.");
        if (Project.Scale == scale) return;
        Update(p => StrataKey.Follow(p with { Scale = scale }), "Set Scale");
    }
    /// <summary>Scale Mode only steers notes you *type*; it never moves
    /// placed ones.</summary>
    public void SetScaleMode(bool enabled)
    {
        if (Project.ScaleMode == enabled) return;
        Update(p => p with { ScaleMode = enabled }, enabled ? "Scale Mode On" : "Scale Mode Off");
    }
    public void SetAudioClipValues(IEnumerable<AudioClipEdit> edits, string label = "Edit Audio Clips")
    {
        var next = new Dictionary<(ulong Track, ulong Clip), AudioClipModel>();
        foreach (var e in edits)
        {
            var clip = RequireAudioClip(e.TrackId, e.ClipId);
            // Pitch must stay within ±24 semitones and gain within -70 to +24 dB. A null field
            // leaves that value as it was.
            if (e.PitchSemitones is { } p && (!double.IsFinite(p) || Math.Abs(p) > 24) ||
                e.GainDb is { } g && (!double.IsFinite(g) || g < -70 || g > 24))
                throw new ArgumentException("Invalid audio pitch or gain.");
            // When CanRecordClipPitch allows it, the new pitch is written into the clip at the
            // returned position instead of being set as the fixed clip pitch.
            var variable = CanRecordClipPitch(e.TrackId, clip, e, out var position);
            var edited = variable
                ? RecordClipPitch(e.TrackId, clip, e.PitchSemitones!.Value, position)
                : clip.WithPitch(e.PitchSemitones ?? clip.PitchSemitones, e.Repitch, Project.Tempo);
            // If a fixed pitch was given but the clip came back with the very same envelope
            // object, the envelope is turned off.
            if (e.PitchSemitones is not null && edited.PitchEnvelope.Count > 0 &&
                ReferenceEquals(edited.PitchEnvelope, clip.PitchEnvelope))
                edited = edited with { PitchEnvelopeEnabled = false };
            edited = edited with { GainDb = e.GainDb ?? clip.GainDb };
            // Unchanged clips are left out. Each edit reads the project, not earlier entries in
            // this dictionary, so a repeated key keeps only the last edit.
            if (edited != clip) next[(e.TrackId, e.ClipId)] = edited;
        }
        // All changed clips go in one call under a single label.
        ReplaceAudioClips(next, label);
    }
    /// <summary>Shift each clip's pitch by the smallest semitone count (≤6) that lands
    /// its detected note on the project root's pitch class.</summary>
    public int TuneAudioToRoot(IEnumerable<(ulong Track, ulong Clip)> keys)
    {
        var edits = new List<AudioClipEdit>();
        foreach (var (track, clipId) in keys.Distinct())
        {
            var clip = RequireAudioClip(track, clipId);
            // Clips with no detected MIDI note are skipped.
            if (Samples.Analysis(clip.FilePath)?.MidiNote is not int note) continue;
            // The double modulo keeps negative pitches in range. Note 62 at pitch -3 gives 59, so
            // the pitch class is 11.
            double fromRoot = ((note + clip.PitchSemitones) % 12 + 12) % 12;
            // The shift falls in -6..5. With root 0 and fromRoot 11, (0 - 11 + 18) % 12 - 6 = 1,
            // so one semitone up lands on the root.
            double shift = ((Project.RootNote - fromRoot + 18) % 12) - 6;
            if (Math.Abs(shift) > 1e-6)
                edits.Add(new(track, clipId, clip.PitchSemitones + shift, null, null));
        }
        SetAudioClipValues(edits, "Tune Audio to Root");
        // This counts the edits that were built, including any that SetAudioClipValues later skips
        // as unchanged.
        return edits.Count;
    }
    /// <summary>Replace an audio-clip timeline clip with a Sampler track holding the
    /// sample, a MIDI clip of the same length, and the clip's pitch/gain/reverse/
    /// region settings carried over — now one-shot, the way multisampler zones play.</summary>
    public (ulong TrackId, ulong ClipId) ConvertAudioClipToSampler(ulong trackId, ulong clipId)
    {
        var track = Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        // The clip is looked up first on the arrangement and then among the session slots. sceneId
        // records which slot held it, so the new clip can go to the same scene.
        var clip = (track.FindClip(clipId) as AudioClipModel
            ?? track.SessionClips.Values.FirstOrDefault(c => c.Clip.Id == clipId)?.Clip as AudioClipModel)
            ?? throw new ArgumentException($"Unknown audio clip id {clipId}.");
        var session = track.SessionClips.Values.Any(c => c.Clip.Id == clipId);
        var sceneId = session ? track.SessionClips.First(kv => kv.Value.Clip.Id == clipId).Key : (ulong?)null;
        // The group is disposed when the method returns, after every step below.
        using var group = BeginUndoGroup("Convert to Sampler");
        var samplerId = CreateTrack(TrackType.Midi);
        RenameTrack(samplerId, $"{clip.Name} Sampler");
        LoadSample(samplerId, clip.FilePath);
        try
        {
            var (_, info) = Samples.Load(clip.FilePath);
            if (info.Duration > 0)
            {
                // These are the source seconds at the clip's first and last beat. Min and max
                // cover reversed clips, where a is greater than b.
                double a = Project.TempoMap.PlaybackSourceSeconds(clip,0,Project.Tempo),b = Project.TempoMap.PlaybackSourceSeconds(clip,clip.Length,Project.Tempo);
                // Start and end are fractions of the file duration, with end never below start.
                // Each is only sent to the device when it differs from the untouched full range.
                double s = Math.Clamp(Math.Min(a, b) / info.Duration, 0, 1);
                if (s > InnerMark) SetDeviceParam(samplerId, 0, "start", s);
                double end = Math.Clamp(Math.Max(a, b) / info.Duration, s, 1);
                if (end < 0.9999) SetDeviceParam(samplerId, 0, "end", end);
            }
        }
        catch (EngineException) { }
        if (clip.Reverse) SetDeviceParam(samplerId, 0, "reverse", 1);
        var midiClipId = Project.NextClipId;
        // A single note covering the clip's whole length plays the sample once.
        var notes = ImmutableList.Create(new NoteModel(1, 60, 0, clip.Length, 100));
        if (session && sceneId is { } sid)
            SetSessionClip(samplerId, sid, new SessionClipModel(new MidiClipModel(midiClipId, clip.Name, 0,
                    clip.Length, notes, 2)), "Convert to Sampler",
                midiClipId + 1);
        else PlaceClip(samplerId, new MidiClipModel(midiClipId, clip.Name, clip.Start, clip.Length, notes, 2), "Convert to Sampler");
        SelectTrack(samplerId);
        SelectClip(samplerId, midiClipId);
        return (samplerId,midiClipId);
    }
    /// <summary>The clip's hitpoints as beats, with the visible subset per the detection
    /// settings: sensitivity (the minimum sudden level rise), the beat grid that
    /// decides which transients become hitpoints, and per-hitpoint
    /// add/remove corrections.</summary>
    public IReadOnlyList<AudioHitpoint> Hitpoints(ulong trackId, ulong clipId)
    {
        var clip = RequireAudioClip(trackId, clipId);
        return VisibleHitpoints(clip, Samples.HitpointCandidates(clip));
    }
    public IReadOnlyList<AudioHitpoint> VisibleHitpoints(AudioClipModel clip,
        IReadOnlyList<AlsaFen.Core.Editing.HitpointCandidate> candidates)
        => VisibleHitpoints(clip, candidates, Project.Tempo);

    public static IReadOnlyList<AudioHitpoint> VisibleHitpoints(AudioClipModel clip,
        IReadOnlyList<AlsaFen.Core.Editing.HitpointCandidate> candidates, double tempo)
    {
        var kept = new List<AlsaFen.Core.Editing.HitpointCandidate>();
        foreach (var c in candidates)
        {
            // Candidates are dropped when they fail the sensitivity test or lie within
            // HitpointMatchSeconds of a hitpoint the user removed.
            if (!AlsaFen.Core.Editing.HitpointDetection.Passes(c, clip.HitpointSensitivity)) continue;
            if (clip.HitpointsRemoved.Any(r => Math.Abs(r - c.Seconds) < HitpointMatchSeconds)) continue;
            // Closer than 30 ms: keep only the stronger rise of the two.
            if (kept.Count > 0 && c.Seconds - kept[^1].Seconds < 0.03)
            {
                if (c.RiseDb > kept[^1].RiseDb) kept[^1] = c;
                continue;
            }
            kept.Add(c);
        }
        var withBeats = kept.Select(c => (C: c, Beat: ClipBeatAt(clip, c.Seconds, tempo)))
            .Where(p => p.Beat >= 0 && p.Beat < clip.Length).ToList();
        IEnumerable<(AlsaFen.Core.Editing.HitpointCandidate C, double Beat)> Grid()
            => withBeats.Where(p => Math.Abs(clip.Start + p.Beat
                - Math.Round((clip.Start + p.Beat) / clip.HitpointGrid) * clip.HitpointGrid)
                <= clip.HitpointGrid / 4);
        if (clip.HitpointGrid > 0)
            withBeats = Grid()
                .GroupBy(p => Math.Round((clip.Start + p.Beat) / clip.HitpointGrid))
                .Select(g => g.MaxBy(p => p.C.RiseDb))
                .OrderBy(p => p.Beat).ToList();
        var list = withBeats.Select(p => new AudioHitpoint(p.C.Seconds, p.Beat, false, p.C.LevelDb)).ToList();
        // Added hitpoints skip the sensitivity and grid tests. Their level is the loudest
        // candidate within 30 ms, or DjAutoGainTargetDb if there is none.
        foreach (var seconds in clip.HitpointsAdded)
        {
            var beat = ClipBeatAt(clip, seconds, tempo);
            if (beat < 0 || beat >= clip.Length) continue;
            var nearby = candidates.Where(c => Math.Abs(c.Seconds - seconds) < 0.03).Select(c => c.LevelDb);
            var level = nearby.DefaultIfEmpty(DjAutoGainTargetDb).Max();
            list.Add(new AudioHitpoint(seconds, beat, true, level));
        }
        return list.OrderBy(h => h.Beat).ToList();
    }
    public static double ClipBeatAt(AudioClipModel clip, double seconds, double tempo)
    {
        if (clip.IsWarped) return WarpMath.Beat(clip.WarpMarkers, seconds);
        var spb = clip.SecondsPerBeat(tempo);
        // Unwarped clips map linearly from SourceStart. With 0.5 s per beat and SourceStart 1, 1.5
        // s is beat 1, or beat 3 in a reversed 4-beat clip.
        return clip.Reverse
            ? clip.Length - (seconds - clip.SourceStart) / spb
            : (seconds - clip.SourceStart) / spb;
    }
    /// <summary>Confirm the hitpoint set: detection always adds its transients,
    /// the sensitivity decides how strict a *sudden* level jump must be for
    /// one, and the grid snaps the survivors to beat values.</summary>
    public void SetHitpointDetection(ulong trackId, ulong clipId, double sensitivity, double grid)
    {
        if (!double.IsFinite(sensitivity) || sensitivity is < 0 or > 1)
            throw new ArgumentException("Hitpoint sensitivity must be 0..1.");
        // A grid of 0 turns off grid filtering in VisibleHitpoints. Values between 0 and 1/32,
        // such as 0.02, are rejected.
        if (!double.IsFinite(grid) || grid is < 0 or > 4 or > 0 and < 1.0 / 32)
            throw new ArgumentException("Hitpoint grid must be 0 (all) or 1/32..4 beats.");
        UpdateAudioClip(trackId, clipId,
            clip => clip with { HitpointSensitivity = sensitivity, HitpointGrid = grid },
            "Set Hitpoint Threshold");
    }
    /// <summary>Manually add a hitpoint at a precise beat; returns its source seconds.</summary>
    public double AddHitpoint(ulong trackId, ulong clipId, double beat)
    {
        var clip = RequireAudioClip(trackId, clipId);
        if (!double.IsFinite(beat) || beat < 0 || beat >= clip.Length)
            throw new ArgumentException("The hitpoint must be inside the clip.");
        var seconds = clip.PlaybackSourceSeconds(beat, Project.Tempo);
        UpdateAudioClip(trackId, clipId, clip => clip with
        {
            HitpointsAdded = clip.HitpointsAdded.Contains(seconds) ? clip.HitpointsAdded : [.. clip.HitpointsAdded, seconds],
            HitpointsRemoved = clip.HitpointsRemoved.RemoveAll(h => Math.Abs(h - seconds) < HitpointMatchSeconds)
        }, "Add Hitpoint");
        return seconds;
    }
    /// <summary>Manually move a hitpoint (adds if it was an auto one); returns its new source seconds.</summary>
    public double MoveHitpoint(ulong trackId, ulong clipId, double seconds, double beat)
    {
        var clip = RequireAudioClip(trackId, clipId);
        // FindHitpoint throws before anything changes when no visible hitpoint lies within 2 ms of
        // the given seconds.
        var hit = FindHitpoint(trackId, clip, seconds);
        if (!double.IsFinite(beat) || beat < 0 || beat >= clip.Length)
            throw new ArgumentException("The hitpoint must stay inside the clip.");
        var target = clip.PlaybackSourceSeconds(beat, Project.Tempo);
        UpdateAudioClip(trackId, clipId, clip => clip with
        {
            HitpointsRemoved = hit.Manual ? clip.HitpointsRemoved : clip.HitpointsRemoved.Add(hit.Seconds),
            HitpointsAdded = [.. clip.HitpointsAdded.Remove(hit.Seconds).Remove(seconds).Remove(target), target]
        }, "Move Hitpoint");
        return target;
    }
    public void RemoveHitpoint(ulong trackId, ulong clipId, double seconds)
    {
        var clip = RequireAudioClip(trackId, clipId);
        var hit = FindHitpoint(trackId, clip, seconds);
        UpdateAudioClip(trackId, clipId, clip => clip with
        {
            HitpointsAdded = clip.HitpointsAdded.Remove(hit.Seconds),
            HitpointsRemoved = hit.Manual ? clip.HitpointsRemoved : clip.HitpointsRemoved.Add(hit.Seconds)
        }, "Delete Hitpoint");
    }
    public void ResetHitpoints(ulong trackId, ulong clipId) =>
        UpdateAudioClip(trackId, clipId, clip => clip with
        {
            HitpointSensitivity = AudioClipModel.DefaultHitpointSensitivity,
            HitpointGrid = 0, HitpointsAdded = [], HitpointsRemoved = []
        }, "Reset Hitpoints");
    AudioHitpoint FindHitpoint(ulong trackId, AudioClipModel clip, double seconds)
        => Hitpoints(trackId, clip.Id)
            .Where(h => Math.Abs(h.Seconds - seconds) < 0.002).MinBy(h => Math.Abs(h.Seconds - seconds))
        ?? throw new ArgumentException("No hitpoint at this position.");
    List<double> HitpointCuts(ulong trackId, AudioClipModel clip)
    {
        var cuts = new List<double>();
        foreach (var h in Hitpoints(trackId, clip.Id))
        {
            var abs = clip.Start + h.Beat;
            // Cuts closer than 1/16 beat to either edge are skipped, with a 1e-9 tolerance,
            // matching the slice minimum. In a clip running from beat 0 to 4, a hitpoint at 0.05
            // is dropped.
            if (abs <= clip.Start + 0.0625 - 1e-9 || abs >= clip.End - 0.0625 + 1e-9) continue;
            // Hitpoints come sorted by beat, so a cut within 1/16 beat of the previous one is
            // dropped; after 1.0, a cut at 1.04 is skipped.
            if (cuts.Count == 0 || abs - cuts[^1] >= 0.0625) cuts.Add(abs);
        }
        return cuts;
    }
}
