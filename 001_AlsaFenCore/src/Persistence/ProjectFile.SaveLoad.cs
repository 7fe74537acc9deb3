using System.Buffers;
using System.Collections.Immutable;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core.Persistence;

/// <summary>Saving and loading a AlsaFen project.</summary>
///
/// <remarks>
/// <para>A project is a DIRECTORY bundle: `project.json` for the song, its graph and every
/// non-plugin setting, plus one `.state` file per plugin-hosted device in the plugin-state folder.
/// </para>
///
/// <para>Atomicity is THE SAVE: every file is written aside and only then moved into place.
/// State files land before the manifest that names them, and leftover state files are only
/// deleted after the manifest that no longer mentions them has landed.
/// </para>
/// </remarks>
public static partial class ProjectFile
{
    /// <summary>The single bundle extension.</summary>
    public const string BundleExtension = ".ndproj";
    /// <summary>The manifest inside a bundle.</summary>
    public const string ManifestName = "project.json";
    /// <summary>The format ID inside the manifest: an identity check on top of the extension.</summary>
    public const string FormatId = "alsafen-project";
    /// <summary>The current format version. A file with a higher version is refused with
    /// "saved by a newer version" rather than being misread.</summary>
    public const int FormatVersion = 79;

    /// <summary>Plugin state sits here, beside the manifest, as `.state` files.</summary>
    public const string PluginStateFolder = "Plugins";

    /// <summary>Upper bound on a single plugin-state chunk, in bytes.</summary>
    public const long MaxStateBytes = 64 * 1024 * 1024;

    // ─── Notes ────────────────────────────────────────────────────────────────────────

    internal static NoteDto NoteToDto(NoteModel n) => new()
    {
        Channel = n.Channel,
        Pitch = n.Pitch,
        Start = n.Start,
        Duration = n.Duration,
        Velocity = n.Velocity,
        Chance = n.Chance,
        VelocityRange = n.VelocityRange,
        Velocity16 = n.HasHiResVelocity ? n.Velocity16 : null,
        PitchBend = ExpressionToDto(n.Expression, NoteExpressionKind.Pitch),
        Slide = ExpressionToDto(n.Expression, NoteExpressionKind.Slide),
        Pressure = ExpressionToDto(n.Expression, NoteExpressionKind.Pressure),
        #pragma warning disable CS0618 // persisting the retired fields under their own names
        StepOffset = n.StepOffset == 0 ? null : n.StepOffset,
        StepRepeat = n.StepRepeat == 1 ? null : n.StepRepeat,
        StepPitch = n.StepPitch == 0 ? null : n.StepPitch,
        #pragma warning restore CS0618
    };

    internal static NoteModel NoteFromDto(NoteDto n, int id)
    {
        // Channels are MIDI's 0–15; anything else is refused outright rather than clamped, unlike
        // velocity below.
        if (n.Channel is < 0 or > 15) throw new ProjectFormatException("Invalid note channel.");
        // Velocity16 is checked against the 16-bit range only when the file holds it; a missing
        // value leaves the note without high-resolution velocity.
        if (n.Velocity16 is { } v16 && v16 is < 0 or > ushort.MaxValue)
            throw new ProjectFormatException("Invalid MIDI2 note velocity.");
        NoteExpression expression = NoteExpression.Empty;
        foreach ((NoteExpressionKind kind, List<double[]>? points) in new[]
        {
            (NoteExpressionKind.Pitch, n.PitchBend), (NoteExpressionKind.Slide, n.Slide), (NoteExpressionKind.Pressure, n.Pressure),
        })
        {
            // An absent curve leaves that kind unset rather than replacing it with an empty one.
            if (points == null) continue;
            // Each point must be an exact [time, value] pair, and each curve is capped at 4096
            // points, so a malformed or huge array fails the load instead of being read in part.
            if (points.Count > 4096 || points.Any(p => p == null || p.Length != 2))
                throw new ProjectFormatException("Invalid note expression.");
            expression = expression.With(kind, points.Select(p => new ExpressionPoint(p[0], p[1])));
        }
        // The duration has a floor of 0.0078125 (1/128), so a zero or negative length still yields
        // an audible note. Velocity is clamped to 1–127 so a stored 0 never becomes a note-off.
        var m = new NoteModel(id, n.Pitch, n.Start, Math.Max(0.0078125, n.Duration), Math.Clamp(n.Velocity, 1, 127))
        {
            Channel = n.Channel,
            Chance = Math.Clamp(Finite(n.Chance, 1), 0, 1),
            VelocityRange = Math.Clamp(n.VelocityRange, 0, 126),
            Velocity16 = n.Velocity16,
        };
        // An expression with no curves is stored as null, matching notes that never had one.
        m = m with { Expression = expression.IsEmpty ? null : expression };
        #pragma warning disable CS0618 // reading the retired fields back still
        // The absent-field defaults (offset 0, repeat 1, pitch 0) mirror what NoteToDto leaves
        // out, so a save and load of a note with default step values gives back the same values.
        m = m with { StepOffset = n.StepOffset ?? 0, StepRepeat = n.StepRepeat ?? 1, StepPitch = n.StepPitch ?? 0 };
        #pragma warning restore CS0618
        return m;
    }

    /// <summary>The full bundle path of a project, given the bundle directory with or without
    /// the extension: a path that already ends in the extension is not extended again.</summary>
    public static string NormalizePath(string path)
    {
        // Trailing separators are trimmed first, so "Song.ndproj/" and "Song.ndproj" give the same
        // path and "Song/" becomes "Song.ndproj" rather than "Song/.ndproj".
        var trimmed = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The extension match ignores case, so "Song.NDPROJ" is kept as it is rather than getting
        // a second extension.
        return trimmed.EndsWith(BundleExtension, StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : trimmed + BundleExtension;
    }

    /// <summary>What the dialogs and the File menu call the title: the bundle's NAME, not the
    /// full directory path.</summary>
    public static string DisplayName(string bundlePath) => Path.GetFileNameWithoutExtension(bundlePath);

    /// <summary>The manifest inside a bundle.</summary>
    public static string ManifestPath(string bundlePath) => Path.Combine(bundlePath, ManifestName);

    /// <summary>Writes the bundle: the manifest, every plugin-state file the manifest
    /// references, and nothing else — a previous save's leftover state files are removed after
    /// the manifest that no longer mentions them has landed, so a crash in the middle of a
    /// shorter save leaves a complete project.</summary>
    public static void Save(string bundlePath, Project project, TransportSettings transport, bool backup = false)
    {
        // Creates the bundle directory on a first save; on later saves this does nothing.
        Directory.CreateDirectory(bundlePath);
        // Before the manifest that would overwrite it, not after.
        if (backup) ProjectBackups.BeforeSave(bundlePath);
        // Ordinal keys are bundle-relative paths with forward slashes; ToDto fills this map, and
        // the sweep below compares against it in that same form.
        var states = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        ProjectDto dto = ToDto(project, transport, bundlePath, states);
        string statefileDir = Path.Combine(bundlePath, PluginStateFolder);

        // State files first, then the manifest that names them: a crash between the two leaves
        // the OLD manifest and possibly some new state files that nothing references — which
        // the orphan sweep below removes once the manifest has landed.
        foreach ((string rel, byte[] bytes) in states) WriteAtomic(Path.Combine(bundlePath, rel), bytes);
        // The manifest lands only after every state file it names, so the manifest on disk never
        // references a state file that isn't there yet.
        WriteAtomic(ManifestPath(bundlePath), JsonSerializer.SerializeToUtf8Bytes(dto, ProjectJsonContext.Default.ProjectDto));

        // Only `.state` files this save did not write are swept; any other file in the folder
        // is left alone.
        if (Directory.Exists(statefileDir))
            foreach (string file in Directory.EnumerateFiles(statefileDir, "*.state"))
                if (!states.ContainsKey(Path.GetRelativePath(bundlePath, file).Replace('\\', '/')))
                    TryDelete(file);
    }

    /// <summary>Reads the bundle at <paramref name="bundlePath"/> (the directory, with or
    /// without the extension — see <see cref="NormalizePath"/>).</summary>
    public static LoadedProject Load(string bundlePath)
    {
        // Load accepts the bundle with or without its extension, but Save uses its path exactly as
        // given.
        string bundle = NormalizePath(bundlePath);
        return LoadManifest(ManifestPath(bundle), bundle);
    }

    /// <summary>Writes a project to a lone manifest file. Plugin state is NOT written anywhere:
    /// a caller that needs it has to have the bundle.</summary>
    public static void WriteManifest(string manifestPath, Project project, TransportSettings transport, string? bundlePath = null)
    {
        // Passing null for the states map tells ToDto to collect no plugin state, so nothing but
        // the manifest is written.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(ToDto(project, transport, bundlePath, states: null), ProjectJsonContext.Default.ProjectDto);
        WriteAtomic(manifestPath, bytes);
    }

    /// <summary>Writes through a sibling temporary file and moves it into place — the atomic
    /// save that <see cref="Save"/> stands on, so a crash during a save leaves the previous
    /// file intact rather than half of a new one.</summary>
    internal static void WriteAtomic(string path, byte[] bytes)
    {
        string? dir = Path.GetDirectoryName(path);
        // The null-forgiving operator assumes the path has a directory part; a bare root would
        // pass null here and throw.
        Directory.CreateDirectory(dir!);
        // A leading dot and a unique suffix, e.g. ".project.json.3f2a…e1.tmp" for "project.json",
        // keep the temporary file apart from every real file, and the `*.state` sweep never
        // matches it because it ends in ".tmp".
        string tmp = Path.Combine(dir!, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateNew fails if the name already exists, so two concurrent saves can never share
            // one temporary file; the GUID makes a clash unlikely in the first place.
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                fs.Write(bytes);
                // Flushes to the disk, not just the OS cache, before the move; otherwise a power
                // loss after the rename could leave the new name pointing at unwritten data.
                fs.Flush(flushToDisk: true);
            }
            // Same-volume rename over the target: a reader sees either the old file or the whole
            // new one, never a partial write. The temporary name sits in the same directory so the
            // move never crosses volumes.
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // A failed write or move must not leave a dot-prefixed temporary file behind; the
            // original exception is rethrown unchanged.
            TryDelete(tmp);
            throw;
        }
    }

    /// <summary>Reads a manifest at a path whose plugin state sits at <paramref name="bundlePath"/>
    /// (null for text-only consumers).</summary>
    public static LoadedProject LoadManifest(string manifestPath, string? bundlePath = null)
    {
        ProjectDto? dto;
        try
        {
            using FileStream fs = File.OpenRead(manifestPath);
            // A file holding the JSON literal null deserializes to null without throwing, and the
            // check below catches that. Only JsonException is wrapped; I/O errors such as a
            // missing file reach the caller as they are.
            dto = JsonSerializer.Deserialize(fs, ProjectJsonContext.Default.ProjectDto);
        }
        catch (JsonException ex) { throw new ProjectFormatException("Project file is corrupted: " + ex.Message, ex); }

        // The format ID is checked before the version, so an unrelated JSON file is refused as
        // "not a project" rather than as too new.
        if (dto == null || dto.Format != FormatId)
            throw new ProjectFormatException("Not a AlsaFen project file.");
        // Older versions pass through to FromDto; only a version above the current one is refused.
        if (dto.Version > FormatVersion)
            throw new ProjectFormatException($"Project was saved by a newer version (format {dto.Version}).");

        return FromDto(dto, bundlePath);
    }

    /// <summary>
    /// When states is null, DeviceDtos gets null and no plugin state is collected; the same DTO
    /// still serves as the lone manifest written by WriteManifest.
    /// </summary>
    internal static ProjectDto ToDto(Project p, TransportSettings t, string? bundlePath,
        Dictionary<string, byte[]>? states)
    {
        var dto = new ProjectDto
        {
            Format = FormatId,
            Version = FormatVersion,
            Song = new SongDto
            {
                Tempo = p.Tempo,
                TimeSignature = new TimeSignatureDto { Numerator = p.TimeSignature.Numerator, Denominator = p.TimeSignature.Denominator },
                Loop = new LoopDto { Enabled = p.Loop.Enabled, Start = p.Loop.Start, End = p.Loop.End, Skip = p.Loop.Skip, PunchIn = p.Loop.PunchIn, PunchOut = p.Loop.PunchOut },
            },
            TempoMap = p.TempoMap,
            Transport = new TransportDto { Metronome = t.Metronome, MetronomeVolume = t.MetronomeVolume, CountInBars = t.CountInBars, PreRollBars = t.PreRollBars, AuditionBars = t.AuditionBars, EnergyProfile = t.EnergyProfile, Dj = t.Dj, WorkTime = t.WorkTime,
                AutoMixDismissed = t.AutoMixDismissed is { Count: > 0 } ? [.. t.AutoMixDismissed]           : null, // only when one was stated
                AutoMixLog       = t.AutoMixLog       is { Count: > 0 } ? [.. t.AutoMixLog]                   : null  },
            Tracks = TrackDtos(p, t, bundlePath, states),
            Master = new MasterDto
            {
                VolumeDb = p.Master.VolumeDb, Pan = p.Master.Pan,
                Devices = DeviceDtos(p.Master.Devices, "master", states, bundlePath),
                Racks = p.Master.Racks.Count == 0 ? null : p.Master.Racks.ToList(),
                NextDeviceId = p.Master.NextDeviceId,
                Automation = AutomationDtos(p.Master.Automation), Channel = ChannelDtoOf(p.Master.Channel),
            },
            NextTrackId = p.NextTrackId,
            NextClipId = p.NextClipId,
            Scenes = p.Scenes.Select(sc => new SceneDto { Id = sc.Id, Name = sc.Name, Tempo = sc.Tempo, Color = sc.Color, Transition = sc.Transition is { } tr ? LiveTransitions.Name(tr.Style) : null, TransitionBars = sc.Transition?.Bars }).ToList(),
            NextSceneId = p.NextSceneId,
            // Always present: 0 is "triggers fire NOW", and a project must be able to say that
            // apart from a project saved without the field.
            LaunchQuantization = p.LaunchQuantization,
            SceneTransition = (p.SceneTransition.Style == SceneTransitionStyle.Off && p.SceneTransition.Bars is null) ? null : LiveTransitions.Name(p.SceneTransition.Style), SceneTransitionBars = p.SceneTransition.Bars,
            RootNote = p.RootNote, Scale = p.Scale.ToString(), ScaleMode = p.ScaleMode,
            Tuning = p.Tuning is { } pTune ? new TuningDto { Name = pTune.Name, Scale = pTune.Scale, Keyboard = pTune.Keyboard, ConcertA = pTune.ConcertA } : null,
            Chords = p.Chords.Count == 0 ? null : p.Chords.Select(c => new ChordDto { Id = c.Id, Start = c.Start, Length = c.Length, Symbol = c.Symbol }).ToList(), NextChordId = p.NextChordId,
            Markers = p.Markers.ToList(), ArrangerChain = p.ArrangerChain.ToList(), NextMarkerId = p.NextMarkerId,
            Annotations = p.Annotations.Count == 0 ? null : p.Annotations.Select(a => new AnnotationDto
            {
                Id = a.Id, Text = a.Text, Label = a.Label.ToString(), Status = a.Status.ToString(), Author = a.Author,
                Origin = a.Origin.ToString(), Created = a.Created, Start = a.Start, Length = a.Length,
                TrackId = a.TrackId, DeviceId = a.DeviceId,
                Fix = a.Fix is not { } fix ? null : new AnnotationFixDto { Operation = fix.Operation, Arguments = fix.Arguments, Title = fix.Title },
            }).ToList(),
            NextAnnotationId = p.NextAnnotationId,
            FinishLine = p.FinishLine.IsEmpty ? null : new FinishLineDto
            {
                Marks = p.FinishLine.Marks.Count == 0 ? null : p.FinishLine.Marks.Select(m => new FinishMarkDto
                {
                    Item = m.Key, Kind = m.Value.Kind.ToString(),
                    Until = m.Value.Until?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                }).ToList(),
                Deadline = p.FinishLine.Deadline?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                TargetPercent = p.FinishLine.TargetPercent,
            },
            Grooves = p.Grooves.Count == 0 ? null : p.Grooves.Select(g => new GrooveDto
            {
                Id = g.Id, Name = g.Name, Base = g.Base, Timing = [.. g.Timing], Accent = [.. g.Accent],
                Quantize = g.Quantize, TimingAmount = g.TimingAmount, RandomAmount = g.RandomAmount, VelocityAmount = g.VelocityAmount,
            }).ToList(),
            GrooveAmount = p.GrooveAmount, NextGrooveId = p.NextGrooveId, MixTemplate = p.MixTemplate, ExportTail = p.ExportTail, MixNotes = p.MixNotes.Count > 0 ? new Dictionary<string, string>(p.MixNotes) : null, MixTilt = p.MixTilt.Count > 0 ? new Dictionary<string, double>(p.MixTilt) : null, MixShowFrom = p.MixShowFrom > 0 ? p.MixShowFrom : null, MixGoal = p.MixGoal,
            MixSpaceSelections        = p.MixSpaceSelections.Count == 0 ? null : p.MixSpaceSelections.ToDictionary(kv => kv.Key, kv => kv.Value.ToList()),
            MixTemplateCopy           = p.MixTemplate != null && p.MixTemplateCopy?.Id == p.MixTemplate ? p.MixTemplateCopy : null,
            MixSpaceScenes            = p.MixSpaceScenes.Count == 0 ? null : p.MixSpaceScenes.Select(x => new MixSpaceSceneDto { Name = x.Name, Places = x.Places.ToDictionary(),
                Room = x.Room?.ToDictionary() }).ToList(),
            RenderQueue = p.RenderQueue.Count == 0 ? null : p.RenderQueue.Select(j => new RenderJobDto
            {
                Name = j.Name, Enabled = j.Enabled, Master = j.Master, Stems = j.Stems,
                StemTrackIds = j.StemTrackIds is { } ids ? ids.ToList() : null,
                Tap = j.Tap.ToString(),
                Muted = j.Muted is { } muted ? muted.ToList() : null,
                Gains = j.Gains is { Count: > 0 } gains ? new Dictionary<ulong, double>(gains) : null,
                Range = j.Range.ToString(), Start = j.Start, End = j.End, SectionId = j.SectionId, Format = j.Format.ToString(),
                Encoding = j.Encoding.ToString(), SampleRate = j.SampleRate, TailSeconds = j.TailSeconds, Dither = j.Dither, Realtime = j.Realtime, Normalize = j.Normalize.ToString(), Target = j.Target, Ceiling = j.Ceiling,
            }).ToList(),
            MidiMappings = p.MidiMappings.Count == 0 ? null : p.MidiMappings.Select(m => new MidiMappingDto
            {
                Source = m.Source.ToString(), TrackId = m.TrackId, Target = m.Target.ToString(), Min = m.Min, Max = m.Max,
            }).ToList(),
            Modulations = p.Modulations.Count == 0 ? null : p.Modulations.Select(m => new ModulationDto
            {
                Id = m.Id, SourceTrackId = m.SourceTrackId, SourceDeviceId = m.SourceDeviceId,
                TargetTrackId = m.TargetTrackId, TargetDeviceId = m.TargetDeviceId, Param = m.Param,
                Depth = m.Depth, SourceOutput = m.SourceOutput, Min = m.Min, Max = m.Max,
            }).ToList(),
        };
        // Many fields are null when empty or at their default, so a plain project keeps a short
        // manifest; reading must treat each null as that default.
        return dto;
    }
}
