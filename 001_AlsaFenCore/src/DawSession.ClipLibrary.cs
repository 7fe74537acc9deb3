/*
 * Handles clip-level edits and a clip library. Clip envelopes can be enabled or bypassed,
 * clip-level matching can be requested, and replacement audio clips can be swapped in. A clip can
 * be exported to a folder as a rendered WAV, a plain MIDI file or a zipped package that carries
 * channel state and bundled samples. A MIDI file or package can be imported onto a MIDI track or a
 * session slot. Export reads session state on the calling thread and writes on a background task,
 * while import applies all of its project edits inside one undo group.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>Enables or bypasses a clip envelope without erasing its authored points; enabling
    /// also hands a track-level override for that target back to automation.</summary>
    public void SetClipEnvelopeEnabled(ulong trackId, ulong clipId, AutomationTarget target,
        bool enabled)
    {
        var clip = RequireClip(trackId, clipId);
        int index = clip.Envelopes.FindIndex(l => l.Target == target);
        if (index < 0) return;
        // Only enabling removes a track override; the && short-circuits, so bypassing leaves any
        // override in place.
        bool releaseTrackOverride = enabled && _overridden.Remove((trackId, target));
        // An envelope already in the requested state still goes through the update when an
        // override was just released, so the sync call below runs.
        if (clip.Envelopes[index].Enabled == enabled && !releaseTrackOverride) return;
        UpdateClip(trackId, clipId,
            c => c with { Envelopes = c.Envelopes.SetItem(index, c.Envelopes[index] with { Enabled = enabled }) },
            "Enable/Bypass Clip Envelope");
        // The clip edit is applied first; then automation for the released target is switched back
        // on in the sync layer.
        if (releaseTrackOverride) _sync.SetAutomationEnabled(trackId, target, true);
    }

    /// <summary>Stable identities for explicit Match Level targets.</summary>
    public IReadOnlyList<(ulong TrackId, ulong ClipId)> ClipLevelTargets(ulong trackId,
        bool session = false)
    {
        // An unknown track throws. Session identities come in slot-key order and arrangement
        // identities in start-time order.
        var track = Project.FindTrack(trackId) ??
            throw new ArgumentException($"Unknown track id {trackId}.");
        return session
            ? [.. track.SessionClips.OrderBy(kv => kv.Key).Select(kv => (trackId, kv.Value.Clip.Id))]
            : [.. track.Clips.OrderBy(c => c.Start).Select(c => (trackId, c.Id))];
    }

    public async Task<AlsaFen.Core.Editing.ClipLevelReport> MatchClipLevelsAsync(
        IEnumerable<(ulong TrackId, ulong ClipId)> clips,
        AlsaFen.Core.Editing.ClipLevelOptions? options = null, bool apply = true)
    {
        // The input is enumerated once; an empty request returns a report with null and an empty
        // list without calling the overload.
        var requests = clips.ToList();
        if (requests.Count == 0) return new(null, []);
        return await MatchClipLevelsAsync(options, requests, apply);
    }

    private void ReplaceAudioClips(
        IReadOnlyDictionary<(ulong TrackId, ulong ClipId), AudioClipModel> clips, string label)
    {
        // An empty map returns before Update, so no edit is recorded.
        if (clips.Count == 0) return;
        Update(p => p with
        {
            Tracks = MapTracks(p.Tracks, t => !clips.Keys.Any(k => k.TrackId == t.Id) ? t : t with
            {
                Clips = MapList(t.Clips, clip => clips.GetValueOrDefault((t.Id, clip.Id)) ?? clip),
                SessionClips = t.SessionClips.Any(kv => clips.ContainsKey((t.Id, kv.Value.Clip.Id)))
                    ? t.SessionClips.ToImmutableDictionary(kv => kv.Key,
                        kv => clips.TryGetValue((t.Id, kv.Value.Clip.Id), out var replacement)
                            ? kv.Value with { Clip = replacement }
                            : kv.Value)
                    : t.SessionClips
            })
        }, label);
    }

    public static string ClipLibraryFolder => Path.Combine(AppPaths.DataDirectory, "Clips");

    /// <summary>
    /// The extension is lower-cased first, so ".MID" and ".Midi" also match.
    /// </summary>
    public static bool IsMidiLibraryFile(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".mid" or ".midi" or ClipPackageExtension;

    public Task<string> ExportClipAsync(ulong trackId, ulong clipId, string folder,
        bool withChannel)
    {
        var clip = RequireEditableClip(trackId, clipId);
        // Plug-in states for this track only are captured before Project is read, so the snapshot
        // carries current device state.
        if (withChannel) CapturePluginStates(t => t.Id == trackId, false, false);

        var track = Project.FindTrack(trackId)!;
        var project = Project;
        var session = track.SessionClips.Values.FirstOrDefault(c => c.Clip.Id == clipId);
        if (withChannel)
        {
            // A session clip's own automation is used when the clip lives in a slot; otherwise
            // non-empty track lanes are sliced to the clip's span. Send lanes are dropped either
            // way, matching the empty Sends on the saved track.
            track = track with
            {
                Automation = (session?.Automation ?? [.. track.Automation
                        .Where(l => l.Points.Count > 0).Select(l =>
                            SliceAutomation(trackId, l, clip.Start, clip.End))])
                    .RemoveAll(l => l.Target.Kind == AutomationKind.Send)
            };
        }
        // Project, track and isolation are captured here so the background task works from the
        // state at call time.
        var isolation = AudioExportIsolation;
        return Task.Run(() => SaveLibraryClip(project, track, clip, folder, withChannel, isolation));
    }

    private static string SaveLibraryClip(Project project, TrackModel source, ClipModel clip,
        string folder, bool withChannel, IsolatedAudioExport? isolation)
    {
        Directory.CreateDirectory(folder);
        // RootNote indexes a 12-name table, so it must be 0 to 11; a track "Bass" in root 9 at
        // 120.5 BPM gives "Bass — A — 120.5 BPM".
        string stem = clip is AudioClipModel
            ? $"{source.Name} — {"C C# D D# E F F# G G# A A# B".Split(' ')[project.RootNote]} — {project.Tempo.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)} BPM"
            : clip.Name;
        // Invalid file-name and control characters become '_', then surrounding whitespace and
        // dots are trimmed.
        stem = string.Concat(stem.Select(c =>
            Path.GetInvalidFileNameChars().Contains(c) || char.IsControl(c) ? '_' : c)).Trim().Trim('.');
        if (stem.Length == 0) stem = "Clip";
        // A stem emptied by trimming becomes "Clip", and any stem is cut to at most 100
        // characters.
        stem = stem[..Math.Min(stem.Length, 100)];
        string ext = clip is AudioClipModel ? ".wav" : withChannel ? ClipPackageExtension : ".mid";
        string path = null!; FileStream output = null!;
        // CreateNew reserves the name atomically: "X.mid" is tried first, then "X (2).mid", "X
        // (3).mid" and so on. Only an IOException for an existing file is swallowed; others
        // escape.
        for (int n = 1; ; n++)
        {
            path = Path.Combine(folder, stem + (n == 1 ? "" : $" ({n})") + ext);
            try { output = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None); break; }
            catch (IOException) when (File.Exists(path)) { }
        }
        string temp = Path.Combine(Path.GetTempPath(), "alsafen-clip-" + Guid.NewGuid().ToString("N"));
        try
        {
            // A MIDI clip without channel data is written straight into the reserved stream.
            if (clip is MidiClipModel midi && !withChannel)
            {
                using (output) AlsaFen.Core.Persistence.MidiFile.Write(output, midi);
                return path;
            }
            // The reserved file is closed but kept, so the renderer or the zip step can reopen it
            // by path.
            output.Dispose();
            // The exported track keeps one clip moved to time 0 and drops take lanes, session
            // clips, sends, arm/mute/solo, routing and freeze state.
            var track = source with
            {
                Clips = [clip with { Start = 0 }],
                TakeLanes = [],
                SessionClips = ImmutableDictionary<ulong, SessionClipModel>.Empty,
                Arm = false, Mute = false, Solo = false, Output = 0,
                Monitor = default, Sends = ImmutableDictionary<ulong, double>.Empty,
                Automation = withChannel ? source.Automation : [],
                Frozen = null
            };
            // The one-track project copies tempo and root note, turns the loop off and, with
            // channel data, keeps only modulations whose source and target are both this track.
            var target = Project.CreateDefault() with
            {
                Tracks = [track], Tempo = project.Tempo, RootNote = project.RootNote,
                Loop = new LoopRegion(false, 0, 16, false, false, false),
                Modulations = withChannel
                    ? [.. project.Modulations.Where(m => m.SourceTrackId == track.Id &&
                        m.TargetTrackId == track.Id)]
                    : []
            };
            if (clip is AudioClipModel)
            {
                // Without channel data the devices, racks and channel strip are cleared so the
                // render is the dry clip.
                if (!withChannel)
                    target = target with { Tracks = [track with { Devices = [], Racks = [], Channel = ChannelModel.Default, VolumeDb = 0, Pan = 0 }] };
                // Volume and pan are reset in both cases, so a channel render still comes out at
                // unity level and centred.
                target = target with { Tracks = [target.Tracks[0] with { VolumeDb = 0, Pan = 0 }] };
                // The options pass 0 and the clip length, 48000 Hz, WAV and 32-bit float; the
                // render is waited on synchronously, which blocks only the background task.
                AudioExport.RenderAsync(target, path,
                    new(0, clip.Length, 48000, AudioExportFormat.Wav, AudioExportEncoding.Float32, false, 0, false,
                        AudioNormalization.None, -14, -1, false),
                    null, default, isolation).GetAwaiter().GetResult();
            }
            else
            {
                Directory.CreateDirectory(temp);
                // Plug-in states travel in the devices' own state, which the bundle save writes.
                target = target with { Tracks = [track] };
                // A sample the instrument plays, copied into the package's Samples folder; the
                // copy's path is what the packaged instrument refers to.
                var bundled = new Dictionary<string, string>(StringComparer.Ordinal);
                // Copies are deduplicated by full path; a name clash in Samples becomes "kick
                // 2.wav", "kick 3.wav" and so on. A missing source file is not copied, but its
                // copy path is still returned and remembered.
                string BundleSourcePath(string source)
                {
                    string full = Path.GetFullPath(source);
                    if (bundled.TryGetValue(full, out var copied)) return copied;
                    string folder = Path.Combine(temp, "Samples");
                    Directory.CreateDirectory(folder);
                    string name = Path.GetFileName(full), copy = Path.Combine(folder, name);
                    for (int n = 2; File.Exists(copy); n++)
                        copy = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} {n}{Path.GetExtension(name)}");
                    if (File.Exists(full)) File.Copy(full, copy);
                    return bundled[full] = copy;
                }
                // The instrument's sample and pad paths are rewritten to the bundled copies before
                // saving.
                if (track.Instrument is { } instrument)
                {
                    instrument = instrument with
                    {
                        SamplePath = instrument.SamplePath is { } sample ? BundleSourcePath(sample) : null,
                        PadSamples = instrument.PadSamples.ToImmutableDictionary(kv => kv.Key, kv => BundleSourcePath(kv.Value))
                    };
                    target = target with { Tracks = [track with { Instrument = instrument }] };
                }
                // The package project is saved into the temp folder, and every file there is then
                // zipped into the reserved path with forward-slash relative entry names.
                Persistence.ProjectFile.Save(temp, target, new(false, .5, 0), false);
                using var archive = new FileStream(path, FileMode.Truncate, FileAccess.Write);
                using var zip = new System.IO.Compression.ZipArchive(archive,
                    System.IO.Compression.ZipArchiveMode.Create);
                foreach (string file in Directory.EnumerateFiles(temp, "*", SearchOption.AllDirectories))
                    zip.CreateEntryFromFile(file, Path.GetRelativePath(temp, file).Replace('\\', '/'));
            }
            return path;
        }
        catch { output.Dispose(); File.Delete(path); throw; }
        finally { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
    }

    public (ulong TrackId, ulong ClipId) ImportLibraryClip(string path, double at,
        ulong? trackId = null, ulong? sceneId = null)
    {
        // NaN, infinity and negative positions are rejected before anything is read.
        if (!double.IsFinite(at) || at < 0) throw new ArgumentException("Invalid clip position.");
        Project? package = null;
        MidiClipModel source;
        if (Path.GetExtension(path).Equals(ClipPackageExtension, StringComparison.OrdinalIgnoreCase))
        {
            using var input = File.OpenRead(path);
            // The cache folder is keyed by the package's SHA-256, and the stream is rewound so the
            // zip reader starts at the beginning.
            string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(input));
            input.Position = 0;
            string cache = Path.Combine(AppPaths.DataDirectory, "ClipCache", hash);
            // The ".complete" marker is written only after extraction, so an interrupted
            // extraction is redone on the next import.
            if (!File.Exists(Path.Combine(cache, ".complete")))
            {
                Directory.CreateDirectory(cache);
                using var archive = new System.IO.Compression.ZipArchive(input,
                    System.IO.Compression.ZipArchiveMode.Read);
                // Packages with more than 1024 entries or over 512 MiB of declared uncompressed
                // size are refused before extraction.
                if (archive.Entries.Count > 1024 ||
                    archive.Entries.Sum(e => e.Length) > 512L * 1024 * 1024)
                    throw new Persistence.ProjectFormatException("Clip package is too large.");
                archive.ExtractToDirectory(cache, true);
                File.WriteAllText(Path.Combine(cache, ".complete"), "");
            }
            package = Persistence.ProjectFile.LoadManifest(Path.Combine(cache, "project.json"), cache).Project;
            // A package must hold exactly one track with exactly one clip, and that clip must be
            // MIDI.
            if (package.Tracks.Count != 1 || package.Tracks[0].Clips.Count != 1 ||
                package.Tracks[0].Clips[0] is not MidiClipModel packageMidi)
                throw new Persistence.ProjectFormatException("Invalid MIDI clip package.");
            source = packageMidi;
        }
        else source = AlsaFen.Core.Persistence.MidiFile.Read(path, Project.NextClipId, 0);
        // Scene and track checks run before the undo group opens and before any track is created,
        // so a bad request leaves the project untouched.
        if (sceneId is { } sceneToValidate && Project.IndexOfScene(sceneToValidate) < 0)
            throw new ArgumentException("Scene not found.");
        if (sceneId is not null &&
            (trackId is not { } sessionTrackForValidation ||
             Project.FindTrack(sessionTrackForValidation)?.Type != TrackType.Midi))
            throw new ArgumentException("MIDI clips require a MIDI Session track.");
        var importedAutomation = ImmutableList<AutomationLane>.Empty;
        using var _ = BeginUndoGroup("Import MIDI Clip");
        // A given MIDI track is reused; otherwise a new MIDI track is created.
        ulong target = trackId is { } id && Project.FindTrack(id)?.Type == TrackType.Midi
            ? id : CreateTrack(TrackType.Midi);
        if (package is not null)
        {
            CapturePluginStates(t => t.Id == target, false, false);
            var track = Project.FindTrack(target)!;
            ulong first = track.NextDeviceId;
            // Each package device id is mapped to the id it is expected to take on the target,
            // starting from the track's next device id; for example, with a next id of 5 and two
            // devices, the first maps to 5 and the second to 6.
            var ids = package.Tracks[0].Devices.Select((d, i) => (d.Id, first + (ulong)i)).ToDictionary(p => p.Item1, p => p.Item2);
            // Only device-parameter lanes whose device id maps are retargeted; all other lanes are
            // kept as they are.
            importedAutomation = [.. package.Tracks[0].Automation.Select(l => l.Target.Kind == AutomationKind.DeviceParam && ids.TryGetValue(l.Target.Id, out var mapped) ? l with { Target = l.Target with { Id = mapped } } : l)];
            ulong nextMod = Project.NextModulationId;
            // A modulation is kept only when both its source and target devices map, and it takes
            // a fresh id counted up from NextModulationId.
            var mappings = package.Modulations.Select(m => ids.TryGetValue(m.SourceDeviceId, out var s) && ids.TryGetValue(m.TargetDeviceId, out var d) ? m with { Id = nextMod++, SourceDeviceId = s, TargetDeviceId = d } : null)
                .OfType<ModulationModel>().ToImmutableList();
            Update(p => p with { Modulations = [.. p.Modulations, .. mappings] }, "Load Clip Channel");
            _sync.Apply(Project, true);
        }
        // The clip takes the next clip id; a session clip starts at 0 and an arrangement clip at
        // the requested position.
        ulong clipId = Project.NextClipId;
        var clip = source with
        {
            Id = clipId,
            Start = sceneId is null ? at : 0
        };
        if (sceneId is { } scene)
            SetSessionClip(target, scene,
                new(clip) { Automation = importedAutomation }, "Import MIDI Clip", clipId + 1);
        else
        {
            PlaceClip(target, clip, "Import MIDI Clip");
            // After the clip is placed, the imported automation is baked onto the track starting
            // at the clip position for the clip's length.
            BakeSessionAutomation(target, at, clip.Length, importedAutomation);
        }
        return (target, clipId);
    }
}
