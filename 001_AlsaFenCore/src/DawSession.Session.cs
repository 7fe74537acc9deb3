using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    /// <summary>Write the sampler's slices as notes into a new MIDI clip at a position: one note per slice, from the
    /// slice base note upward. Returns the clip id.</summary>
    public ulong SamplerSlicesToClip(ulong trackId, double start, ulong deviceId = 0)
    {
        RequireSampler(trackId, deviceId);
        if (!double.IsFinite(start) || start < 0) throw new ArgumentException("Start must be >= 0.");
        if (GetDeviceParam(trackId, deviceId, "mode") < 1.5)
            throw new ArgumentException("Slice the sample first (Slice mode).");
        var regionBeats = SamplerRegionBeats(trackId, deviceId);
        var bounds = new double[] { 0 }.Concat(SamplerSlices(trackId, deviceId)).Append(1.0).ToArray();
        var baseNote = (int)GetDeviceParam(trackId, deviceId, "slice_base");
        var notes = new List<NoteModel>();
        // A slice whose note would go above MIDI note 127 is dropped, so a high base note gives
        // fewer notes than slices.
        for (var i = 0; i + 1 < bounds.Length && baseNote + i <= 127; i++)
            notes.Add(new NoteModel(i + 1, baseNote + i, bounds[i] * regionBeats,
                Math.Max(1.0 / 128, (bounds[i + 1] - bounds[i]) * regionBeats), 100));
        // The length rounds up to the next quarter beat and is at least 0.25; the 1e-6 keeps a
        // region of exactly 2.0 beats from rounding to 2.25.
        var length = Math.Max(0.25, Math.Ceiling(regionBeats * 4 - 1e-6) / 4);
        ValidateClipRange(start, length);
        var id = Project.NextClipId;
        // The next note id is one past the last note, as notes are numbered from 1.
        PlaceClip(trackId, new MidiClipModel(id, "Slices", start, length, notes.ToImmutableList(), notes.Count + 1, null),
            "Slices to MIDI Clip");
        SelectClip(trackId, id);
        return id;
    }

    /// <summary>Write every slice of the sampler to its own file and put them on the pads of a drum rack on a new MIDI
    /// track below, with a clip that plays the slices in order. Returns the new track and clip ids.</summary>
    public async Task<(ulong, ulong)> SamplerSlicesToDrumRackAsync(ulong trackId, ulong deviceId = 0)
    {
        var sampler = RequireSampler(trackId, deviceId);
        var path = sampler.SamplePath ?? throw new ArgumentException("Load a sample first.");
        if (GetDeviceParam(trackId, deviceId, "mode") < 1.5)
            throw new ArgumentException("Slice the sample first (Slice mode).");
        var bounds = new double[] { 0 }.Concat(SamplerSlices(trackId, deviceId)).Append(1.0).ToArray();
        // The pads are keyed 0..15, so more than 16 slices would have no pad to go to.
        if (bounds.Length - 1 > 16)
            throw new ArgumentException("A Drum Rack has 16 pads: make 16 slices or fewer.");
        var start = GetDeviceParam(trackId, deviceId, "start");
        var end = GetDeviceParam(trackId, deviceId, "end");
        var reverse = GetDeviceParam(trackId, deviceId, "reverse") >= 0.5;
        var total = SamplerRegionBeats(trackId, deviceId);
        var at = StartMarker;
        var name = Project.FindTrack(trackId)!.Name;
        var settings = Enumerable.Range(1, bounds.Length - 1)
            .Select(n => (Gain: GetDeviceParam(trackId, deviceId, $"sl{n:00}_gain"),
                Pitch: GetDeviceParam(trackId, deviceId, $"sl{n:00}_pitch"),
                Pan: GetDeviceParam(trackId, deviceId, $"sl{n:00}_pan"),
                Reverse: GetDeviceParam(trackId, deviceId, $"sl{n:00}_rev")))
            .ToArray();
        var folder = RecordFolder;
        // The generation is read before the await so the check after it can tell whether another
        // project came in meanwhile.
        var generation = _captureProjectGeneration;
        // The sample is loaded before Task.Run, so only the frame reads and file writes run in the
        // background.
        var (buffer, info) = Samples.Load(path);
        var files = await Task.Run(() =>
        {
            Directory.CreateDirectory(folder);
            var frames = (long)info.Frames;
            var from = Math.Clamp((long)(start * frames), 0L, frames);
            var to = Math.Clamp((long)(end * frames), from, frames);
            var rate = info.SampleRate;
            var channels = Math.Max(1, info.Channels);
            var stem = string.Concat(Path.GetFileNameWithoutExtension(path)
                .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            // The random tag keeps a second export of the same sample from overwriting earlier
            // slice files that a drum rack may still use.
            var tag = Guid.NewGuid().ToString("N").Substring(0, 6);
            var result = new string[bounds.Length - 1];
            for (var i = 0; i + 1 < bounds.Length; i++)
            {
                // Slice bounds are fractions of the start..end region, so a bound of 0.5 with from
                // 1000 and to 3000 starts at frame 2000.
                var first = from + (long)Math.Round(bounds[i] * (to - from));
                var last = from + (long)Math.Round(bounds[i + 1] * (to - from));
                // A slice that rounds to zero frames still gets one frame, so every pad gets a
                // file and the fade math never divides by zero.
                var count = (int)Math.Max(1L, last - first);
                var left = new float[count];
                var right = new float[count];
                Engine.ReadFrames(buffer, 0, first, left);
                if (channels > 1) Engine.ReadFrames(buffer, 1, first, right);
                else left.CopyTo(right, 0);
                if (reverse)
                {
                    Array.Reverse(left);
                    Array.Reverse(right);
                }
                // Short fades at both ends keep the cut slices from clicking.
                var fadeIn = Math.Min(count / 4, Math.Max(1, rate / 2000));
                var fadeOut = Math.Min(count / 2, Math.Max(1, rate / 200));
                var stereo = new float[count * 2];
                for (var t = 0; t < count; t++)
                {
                    // The fade-out reaches exactly 0 on the last frame, because it counts down
                    // from count - 1.
                    var gain = Math.Min(1f, Math.Min(t < fadeIn ? (float)t / fadeIn : 1f,
                        t >= count - fadeOut ? (float)(count - 1 - t) / fadeOut : 1f));
                    stereo[2 * t] = left[t] * gain;
                    stereo[2 * t + 1] = right[t] * gain;
                }
                result[i] = Path.Combine(folder, $"{stem} slice {i + 1:00} {tag}.wav");
                TransitionFx.WriteWav(result[i], stereo, rate);
            }
            return result;
        });
        // The files are written off the calling context while the project may change, so nothing
        // is added if a new project was loaded or the source track is gone.
        if (generation != _captureProjectGeneration || Project.FindTrack(trackId) is null)
            throw new InvalidOperationException("The project changed while the slices were written.");
        using (BeginUndoGroup("Slices to Drum Rack"))
        {
            var newTrackId = CreateTrack(TrackType.Midi, Project.IndexOfTrack(trackId) + 1);
            var pads = ImmutableDictionary<int, string>.Empty;
            var parameters = ImmutableDictionary<string, double>.Empty;
            for (var i = 0; i < files.Length; i++)
            {
                pads = pads.Add(i, files[i]);
                parameters = parameters
                    .SetItem($"p{i + 1}_choke", 1)
                    .SetItem($"p{i + 1}_vol", Math.Max(-70, settings[i].Gain))
                    .SetItem($"p{i + 1}_tune", settings[i].Pitch)
                    .SetItem($"p{i + 1}_pan", settings[i].Pan)
                    .SetItem($"p{i + 1}_reverse", settings[i].Reverse);
            }
            UpdateTrack(newTrackId, t => t with
            {
                Name = name + " Slices",
                Instrument = new InstrumentModel("drumrack", parameters, null) { PadSamples = pads },
            }, "Slices to Drum Rack");
            var notes = new List<NoteModel>();
            for (var i = 0; i + 1 < bounds.Length; i++)
                notes.Add(new NoteModel(i + 1, 36 + i, bounds[i] * total,
                    Math.Max(1.0 / 128, (bounds[i + 1] - bounds[i]) * total), 100));
            var length = Math.Max(0.25, Math.Ceiling(total * 4 - 1e-6) / 4);
            ValidateClipRange(at, length);
            var clipId = Project.NextClipId;
            PlaceClip(newTrackId, new MidiClipModel(clipId, "Slices", at, length, notes.ToImmutableList(), notes.Count + 1, null),
                "Slices to Drum Rack");
            SelectClip(newTrackId, clipId);
            return (newTrackId, clipId);
        }
    }

    /// <summary>Move a position in the sample (0..1) to the nearest zero crossing.</summary>
    public double SnapSamplerPosition(ulong trackId, double position, ulong deviceId = 0)
    {
        var path = RequireSampler(trackId, deviceId).SamplePath;
        if (path is null || !double.IsFinite(position)) return position;
        var (buffer, info) = Samples.Load(path);
        if (info.Frames < 2) return position;
        var frame = ZeroCrossing.FindNearestFrame(Engine, buffer, info,
            (long)Math.Round(Math.Clamp(position, 0, 1) * info.Frames), 0.015);
        return Math.Clamp((double)frame / info.Frames, 0, 1);
    }

    /// <summary>Snap slice boundaries (relative to the sample region) to zero crossings when zero snap is on; boundaries
    /// that land on the region's ends or on each other drop out.</summary>
    private IReadOnlyList<double> SnapSliceBoundaries(ulong trackId, IReadOnlyList<double> boundaries, ulong deviceId)
    {
        if (!SamplerZeroSnap || boundaries.Count == 0) return boundaries;
        var start = GetDeviceParam(trackId, deviceId, "start");
        var span = GetDeviceParam(trackId, deviceId, "end") - start;
        if (span <= 0) return boundaries;
        var snapped = new List<double>();
        foreach (var boundary in boundaries)
        {
            // The bound is turned into a sample position, snapped, and turned back into a fraction
            // of the region.
            var at = (SnapSamplerPosition(trackId, start + span * boundary, deviceId) - start) / span;
            // Snapped bounds that fall on the region's ends or within 1e-5 of the previous one are
            // dropped, so no slice has zero width; this assumes the input is sorted.
            if (at > 1e-5 && at < 0.99999 && (snapped.Count == 0 || at - snapped[^1] >= 1e-5))
                snapped.Add(at);
        }
        return snapped;
    }

    /// <summary>Folder of the tempo-stretched sampler copies.</summary>
    public static string SamplerWarpFolder => Path.Combine(AppPaths.DataDirectory, "SamplerWarp");

    public event EventHandler? SamplerWarpChanged;

    internal EngineSync EngineSyncForTests => _sync;

    /// <summary>The file of a stretched copy, named by the source file, its size and time, its bpm and the tempo.</summary>
    private static string WarpFile(string path, double sampleBpm, double tempo)
    {
        var file = new FileInfo(path);
        // The key holds the size and write time of the source, so an edited file hashes to a new
        // copy name instead of reusing a stale one.
        var key = $"{Path.GetFullPath(path)}|{file.Length}|{file.LastWriteTimeUtc.Ticks}|{sampleBpm:R}|{Math.Round(tempo, 3):R}";
        // Only the first 12 bytes of the hash are used, which gives 24 hex characters in the name.
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key)).AsSpan(0, 12));
        return Path.Combine(SamplerWarpFolder, $"{Path.GetFileNameWithoutExtension(path)} {Math.Round(tempo, 2)} bpm {hash}.wav");
    }

    private static bool WantsWarp(InstrumentModel sampler)
        => sampler.Param("sync") >= 0.5 && sampler.Param("warp") >= 0.5
            && sampler.Param("sample_bpm") is >= 20 and <= 999;

    /// <summary>Let every sampler that syncs and warps play a copy of its sample stretched to the project tempo, and the
    /// others their original file. Missing copies are made in the background; the task ends when they are written.</summary>
    public Task UpdateSamplerWarpAsync()
    {
        var waits = new List<Task>();
        foreach (var track in Project.Tracks)
        {
            var sampler = track.Instrument;
            if (sampler is not { Type: "sampler" }) continue;
            var path = sampler.SamplePath;
            if (path is null || !File.Exists(path)) continue;
            var playing = _sync.SamplerPlaying(track.Id);
            // A tempo within 0.005 bpm of the sample's bpm plays the original, as stretching would
            // change nearly nothing.
            if (!WantsWarp(sampler) || Math.Abs(Project.Tempo - sampler.Param("sample_bpm").Value) < 0.005)
            {
                // The original is sent to the engine only when it plays something else; a null
                // means nothing is loaded there.
                if (playing is null || playing == path) continue;
                try { _sync.PlaySamplerFile(track.Id, path, sampler.Param("sample_bpm").GetValueOrDefault()); }
                catch (EngineException) { }
                continue;
            }
            var bpm = sampler.Param("sample_bpm").Value;
            var tempo = Project.Tempo;
            var target = WarpFile(path, bpm, tempo);
            if (playing == target) continue;
            if (File.Exists(target))
            {
                try { _sync.PlaySamplerFile(track.Id, target, tempo); }
                catch (EngineException) { }
                continue;
            }
            // Jobs are shared by target, so two samplers on the same file and tempo write the copy
            // once.
            if (!_warpJobs.TryGetValue(target, out var job))
                _warpJobs[target] = job = Task.Run(() => MakeWarpCopy(path, bpm, tempo, target));
            // The continuation swallows a failed job, so one bad copy does not fault the task of
            // all waits.
            waits.Add(job.ContinueWith(_ => { }, TaskScheduler.Default));
        }
        return waits.Count == 0 ? Task.CompletedTask : Task.WhenAll(waits);
    }

    /// <summary>Write a stereo copy of a sample stretched from its bpm to the tempo. Null for samples that are empty or
    /// too long to warp.</summary>
    private string? MakeWarpCopy(string path, double sampleBpm, double tempo, string target)
    {
        var (buffer, info) = Samples.Load(path);
        // Copies are only made for samples up to MaxWarpSeconds, which also keeps frames *
        // channels within an int array.
        if (info.Frames < 2 || info.Duration > MaxWarpSeconds) return null;
        var channels = Math.Clamp(info.Channels, 1, 2);
        var frames = (int)info.Frames;
        var interleaved = new float[frames * channels];
        var channel = new float[frames];
        for (var c = 0; c < channels; c++)
        {
            Engine.ReadFrames(buffer, c, 0, channel);
            for (var i = 0; i < frames; i++) interleaved[i * channels + c] = channel[i];
        }
        // Length scales by sampleBpm / tempo: 100000 frames at 120 bpm played at 150 bpm becomes
        // 80000 frames.
        var length = Math.Max(2L, (long)Math.Round(frames * sampleBpm / tempo));
        var stretched = AudioEngine.StretchExact(interleaved, channels, info.SampleRate, length);
        // Mono output is doubled into left and right, because the copy is always written as
        // stereo.
        var stereo = channels == 2 ? stretched : stretched.SelectMany(v => new[] { v, v }).ToArray();
        Directory.CreateDirectory(SamplerWarpFolder);
        // The copy is written to a temporary name and moved over the target, so an existing target
        // file is never a half-written copy.
        var temporary = target + ".tmp";
        TransitionFx.WriteWav(temporary, stereo, info.SampleRate);
        File.Move(temporary, target, true);
        return target;
    }

    #region Session view

    /// <summary>Scenes, i.e. Project.Scenes.</summary>
    public System.Collections.Immutable.ImmutableList<AlsaFen.Core.Model.SceneModel> Scenes => Project.Scenes;

    /// <summary>The clip at a session slot, or null for an empty slot / unknown track.</summary>
    public AlsaFen.Core.Model.SessionClipModel SessionClip(ulong trackId, ulong sceneId)
        => Project.FindTrack(trackId) is { } t
            ? t.SessionClips.TryGetValue(sceneId, out var clip) ? clip : null
            : null;

    /// <summary>Insert a scene at an index (default: at the end). Returns the new id.</summary>
    public ulong AddScene(int? index = null)
    {
        var id = Project.NextSceneId;
        // An index out of range is clamped, so any value inserts at the front or the end.
        var position = Math.Clamp(index ?? Project.Scenes.Count, 0, Project.Scenes.Count);
        var scene = new SceneModel(id, NextSceneName());
        Update(p => p with
        {
            Scenes = p.Scenes.Insert(position, scene), NextSceneId = id + 1,
        }, "Insert Scene");
        return id;
    }

    /// <summary>Insert a copy of a scene directly after it, with a copy of each of its clips. Returns the new id.</summary>
    public ulong DuplicateScene(ulong sceneId)
    {
        var scene = RequireScene(sceneId);
        var index = Project.IndexOfScene(sceneId);
        var id = Project.NextSceneId;
        Update(p =>
        {
            var duplicate = scene with { Id = id, Name = scene.Name + " copy" };
            var scenes = p.Scenes.Insert(index + 1, duplicate);
            var nextClipId = p.NextClipId;
            // Clip ids are taken from one counter in track order, so each copied clip gets its own
            // id and the project's next id moves past all of them.
            var tracks = p.Tracks.Select(t => t.SessionClips.TryGetValue(sceneId, out var clip)
                ? t with
                {
                    SessionClips = t.SessionClips.SetItem(id, clip with
                    {
                        Clip = clip.Clip with { Id = nextClipId++ },
                    }),
                }
                : t).ToImmutableList();
            return p with
            {
                Scenes = scenes, Tracks = tracks,
                NextSceneId = id + 1, NextClipId = nextClipId,
            };
        }, "Duplicate Scene");
        return id;
    }

    /// <summary>Delete a scene and every clip in it. The last scene stays.</summary>
    public void DeleteScene(ulong sceneId)
    {
        RequireScene(sceneId);
        // At least one scene always remains.
        if (Project.Scenes.Count == 1) throw new ArgumentException("The last scene cannot be deleted.");
        Update(p => p with
        {
            Scenes = p.Scenes.RemoveAll(s => s.Id == sceneId),
            Tracks = p.Tracks.Select(t =>
            {
                // Clips on the other scenes keep their slots; only their jump to the deleted scene
                // is removed.
                var clips = t.SessionClips.Remove(sceneId);
                foreach (var (slot, clip) in clips)
                    if (clip.Follow is { } follow)
                        clips = clips.SetItem(slot, clip with { Follow = WithoutJumpTo(follow, sceneId) });
                return t with { SessionClips = clips };
            }).ToImmutableList(),
        }, "Delete Scene");
    }

    /// <summary>Disarm each channel of a follow action that jumps to the deleted scene. Null when no channel is
    /// left.</summary>
    private static AlsaFen.Core.Model.FollowActionModel WithoutJumpTo(AlsaFen.Core.Model.FollowActionModel follow, ulong sceneId)
    {
        var a = follow.JumpA == sceneId;
        var b = follow.JumpB == sceneId;
        var result = follow with
        {
            A = a && follow.A == FollowKind.JumpTo ? FollowKind.None : follow.A,
            JumpA = a ? null : follow.JumpA,
            B = b && follow.B == FollowKind.JumpTo ? FollowKind.None : follow.B,
            JumpB = b ? null : follow.JumpB,
        };
        // A follow action with neither channel left is removed by returning null.
        return result.A == FollowKind.None && result.B == FollowKind.None ? null : result;
    }

    public void RenameScene(ulong sceneId, string name)
    {
        var scene = RequireScene(sceneId);
        name = name.Trim();
        if (name.Length == 0) throw new ArgumentException("Scene name must not be empty.");
        Update(p => p with { Scenes = p.Scenes.Replace(scene, scene with { Name = name }) }, "Rename Scene");
    }

    /// <summary>Tempo of a scene: null applies the project tempo, a value (20-999 bpm) applies during the scene.</summary>
    public void SetSceneTempo(ulong sceneId, double? tempo)
    {
        var scene = RequireScene(sceneId);
        if (tempo is { } t && (!double.IsFinite(t) || t is < 20 or > 999))
            throw new ArgumentException("Tempo must be in [20, 999].");
        Update(p => p with { Scenes = p.Scenes.Replace(scene, scene with { Tempo = tempo }) }, "Set Scene Tempo");
    }

    public void MoveScene(ulong sceneId, int newIndex)
    {
        var scene = RequireScene(sceneId);
        // The index counts in the list without the scene, so moving to the last index places it at
        // the end.
        var rest = Project.Scenes.Remove(scene);
        Update(p => p with { Scenes = rest.Insert(Math.Clamp(newIndex, 0, rest.Count), scene) }, "Move Scene");
    }

    public void SetLaunchQuantization(double beats)
    {
        if (!double.IsFinite(beats) || beats is < 0 or > 128)
            throw new ArgumentException("Launch quantization must be 0..128 beats.");
        Update(p => p with { LaunchQuantization = beats }, "Set Launch Quantization");
    }

    /// <summary>Create an empty clip in a slot (one bar by default): an empty MIDI clip, or an empty audio clip backed
    /// by a silent file of the clip's length (at most five minutes).</summary>
    public ulong CreateSessionClip(ulong trackId, ulong sceneId, double length = 4)
    {
        var track = RequireSessionTrack(trackId);
        RequireScene(sceneId);
        if (!double.IsFinite(length) || length < 1.0 / 16)
            throw new ArgumentException("Clip length must be at least 1/16 beat.");
        if (track.SessionClips.ContainsKey(sceneId)) throw new ArgumentException("The slot already has a clip.");
        var id = Project.NextClipId;
        var name = $"{track.Name} {Project.IndexOfScene(sceneId) + 1}";
        ClipModel clip;
        if (track.Type == TrackType.Audio)
        {
            // The silent file lives in the record folder, like a recording.
            var frames = Math.Ceiling(length * 60 / Project.Tempo * 48_000);
            // Five minutes at 48 kHz is 14400000 frames, so the byte count stays well within an
            // int.
            if (frames > 5 * 48_000 * 60 || frames < 1)
                throw new ArgumentException("An empty audio clip must be at most five minutes long.");
            Directory.CreateDirectory(RecordFolder);
            var path = Path.Combine(RecordFolder, $"Empty-{Guid.NewGuid():N}.wav");
            // Each 16-bit mono frame takes 2 bytes.
            var dataBytes = checked((int)frames * 2);
            using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new BinaryWriter(file, Encoding.UTF8, leaveOpen: true))
            {
                writer.Write("RIFF"u8);
                // The RIFF size counts the 36 header bytes after this field plus the data.
                writer.Write(36 + dataBytes);
                writer.Write("WAVEfmt "u8);
                writer.Write(16);
                writer.Write((short)1);          // PCM
                writer.Write((short)1);          // mono
                writer.Write(48_000);
                writer.Write(96_000);            // bytes per second
                writer.Write((short)2);          // block align
                writer.Write((short)16);         // bits
                writer.Write("data"u8);
                writer.Write(dataBytes);
                // Extend the file over the samples instead of writing them: the new bytes read back as zeros, i.e.
                // silence.
                file.SetLength(44 + dataBytes);
                file.Flush(flushToDisk: true);
            }
            // Load the new file into the sample library right away.
            Samples.Load(path);
            clip = new AudioClipModel(id, name, 0, length, path, 0, 0, 0, 0, false, null);
        }
        else
        {
            clip = new MidiClipModel(id, name, 0, length, ImmutableList<NoteModel>.Empty, 1, null);
        }
        SetSessionClip(trackId, sceneId, new SessionClipModel(clip), "Insert Clip", id + 1);
        return id;
    }

    /// <summary>Add an audio file as a clip to a session slot on an audio track; the clip starts at 0, its length is the
    /// file's duration at the project tempo. Returns the clip id.</summary>
    public ulong ImportAudioToSession(string path, ulong trackId, ulong sceneId)
    {
        var track = RequireSessionTrack(trackId);
        RequireScene(sceneId);
        if (track.Type != TrackType.Audio) throw new ArgumentException("Audio files go to audio tracks.");
        var file = Path.GetFullPath(path);
        (ulong Buffer, SampleInfo Info) load;
        // An engine load failure becomes an ArgumentException with the file name.
        try { load = Samples.Load(file); }
        catch (EngineException ex)
        {
            throw new ArgumentException($"“{Path.GetFileName(path)}” is not a supported audio file: {ex.Detail}");
        }
        var id = Project.NextClipId;
        // Duration in seconds times tempo / 60 gives beats: 3 seconds at 120 bpm is 6 beats; the
        // length is at least 1/16 beat.
        var length = Math.Max(1.0 / 16, load.Info.Duration * Project.Tempo / 60);
        var clip = new AudioClipModel(id, Path.GetFileNameWithoutExtension(file), 0, length, file, 0, 0, 0, 0, false, null);
        SetSessionClip(trackId, sceneId, new SessionClipModel(clip), "Import Audio", id + 1);
        return id;
    }

    /// <summary>Put a drum pad into a session slot: on an audio track a clip of the pad's sample (only pads with a
    /// sample can go there), on a MIDI track a one-bar MIDI clip with one 1/16 note on that pad (36 + pad).</summary>
    public ulong CopyDrumPadToSession(ulong sourceTrackId, int pad, ulong trackId, ulong sceneId)
    {
        if (pad is < 0 or >= 16) throw new ArgumentOutOfRangeException(nameof(pad));
        var instrument = Project.FindTrack(sourceTrackId)?.Instrument;
        // A synth pad is used when the pad layout describes one; a pad with neither a synth nor a
        // sample counts as empty.
        var synth = instrument is { Type: "drumrack" } ? DrumSynthLayout.PadModel(instrument.Param, pad) : null;
        if (instrument is not { Type: "drumrack" } || (instrument.PadSample(pad) is null && synth is null))
            throw new ArgumentException("The source pad is empty.");
        var track = RequireSessionTrack(trackId);
        RequireScene(sceneId);
        if (track.Type == TrackType.Audio)
        {
            // Only a sample pad has a file to copy to an audio track.
            var sample = synth is null ? instrument.PadSample(pad)
                : throw new ArgumentException("A synth pad has no sample to copy to an audio track: drop it on a MIDI track.");
            return ImportAudioToSession(sample, trackId, sceneId);
        }
        var id = Project.NextClipId;
        var clip = new MidiClipModel(
            id, synth?.Name ?? Path.GetFileNameWithoutExtension(instrument.PadSample(pad)),
            0, 4,
            ImmutableList.Create(new NoteModel(1, 36 + pad, 0, 0.25, 100)), 2, null);
        SetSessionClip(trackId, sceneId, new SessionClipModel(clip), "Copy Drum Pad to Session", id + 1);
        return id;
    }

    public void DeleteSessionClip(ulong trackId, ulong sceneId)
    {
        RequireSessionClip(trackId, sceneId);
        UpdateTrack(trackId, t => t with { SessionClips = t.SessionClips.Remove(sceneId) }, "Delete Clip");
    }

    /// <summary>
    /// Move (or copy) a slot's clip to a slot on a track of the same type. The clip gets a fresh id; its launch
    /// automation is carried over to the destination track, and its effects come along.
    /// </summary>
    public void MoveSessionClip(ulong trackId, ulong sceneId, ulong toTrackId, ulong toSceneId, bool copy = false)
    {
        var clip = RequireSessionClip(trackId, sceneId);
        var track = RequireSessionTrack(toTrackId);
        RequireScene(toSceneId);
        // A move between audio and MIDI tracks is refused before anything changes.
        if (track.Type != Project.FindTrack(trackId)!.Type)
            throw new ArgumentException("Audio clips go to audio tracks, MIDI clips to MIDI tracks.");
        // Dropping a clip on its own slot does nothing, not even an undo step.
        if (trackId == toTrackId && sceneId == toSceneId) return;
        var copyClipId = Project.NextClipId;
        // The source track is read before the clip is removed, so automation and effects are taken
        // from its old state.
        var source = Project.FindTrack(trackId)!;
        // The removal, the placement and the effects carry-over form one undo step.
        using var _ = BeginUndoGroup(copy ? "Copy Clip" : "Move Clip");
        if (!copy)
            UpdateTrack(trackId, t => t with { SessionClips = t.SessionClips.Remove(sceneId) }, "Move Clip");
        var moved = clip with
        {
            Clip = clip.Clip with { Id = copyClipId },
            Automation = TransferAutomation(source, track, clip.Automation, true, 1.0),
        };
        SetSessionClip(toTrackId, toSceneId, moved,
            copy ? "Copy Clip" : "Move Clip", copyClipId + 1);
        UpdateTrack(toTrackId, t =>
        {
            // The move flag is set only when a clip moves within the same track, as only then do
            // its effects already sit on the destination.
            var (destination, clipCopy) = CarryClipEffects(source, sceneId, t, toSceneId, t.SessionClips[toSceneId],
                clip.Automation, !copy && trackId == toTrackId);
            return destination with { SessionClips = destination.SessionClips.SetItem(toSceneId, clipCopy) };
        }, copy ? "Copy Clip" : "Move Clip");
    }
    #endregion
}
