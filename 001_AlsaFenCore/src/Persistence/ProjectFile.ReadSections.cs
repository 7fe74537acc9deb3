using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

public static partial class ProjectFile
{
    // Hand-made saves can hold useless values; a blank name gets a generic
    // one, and a scale that fails validation is dropped rather than
    // failing the whole load.
    private static TuningModel? ReadTuning(TuningDto? dto)
    {
        if (dto == null)
        {
            return null;
        }
        try
        {
            // Validate can throw, and only format and argument errors are caught here. Any other
            // exception still fails the load.
            return Tuning.Validate(new TuningModel(
                dto.Name is { Length: > 0 } tuningName ? tuningName : "Tuning",
                dto.Scale ?? "",
                dto.Keyboard,
                dto.ConcertA));
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Both totals must be finite, or the whole record is dropped. The day's seconds are clamped to
    /// no more than the total. For example, a total of 100 with a day of 250 restores the day as
    /// 100, and a negative total becomes 0.
    /// </summary>
    private static WorkTimeRecord? ReadWorkTime(WorkTimeRecord? input)
    {
        if (input == null ||
            !double.IsFinite(input.TotalSeconds) ||
            !double.IsFinite(input.DaySeconds))
        {
            return null;
        }
        return new WorkTimeRecord(
            Math.Max(0, input.TotalSeconds),
            input.Day ?? "",
            Math.Clamp(input.DaySeconds, 0, Math.Max(0, input.TotalSeconds)));
    }

    // Grooves, user-saved microtiming templates. Hand saves can say
    // anything: ids 0 and UInt64.MaxValue are refused (never minted),
    // duplicate ids keep the first, and NextGrooveId is raised above the
    // highest kept one.
    private static Project ReadGrooves(ProjectDto dto, Project project)
    {
        List<GrooveModel> grooves = [];
        foreach (GrooveDto? g in dto.Grooves ?? [])
        {
            // The duplicate check compares only against grooves already kept. If the first entry
            // with an id is refused, a later entry with the same id can still be kept.
            if (g == null || g.Id == 0 || g.Id == ulong.MaxValue || grooves.Any(x => x.Id == g.Id))
            {
                continue;
            }
            try
            {
                grooves.Add(new GrooveModel(
                    g.Id,
                    g.Name,
                    g.Base,
                    [.. (g.Timing ?? []).ToArray()],
                    [.. (g.Accent ?? []).ToArray()])
                {
                    Quantize = g.Quantize,
                    TimingAmount = g.TimingAmount,
                    RandomAmount = g.RandomAmount,
                    VelocityAmount = g.VelocityAmount
                }.Validated());
            }
            catch (ArgumentException)
            {
                // Hand-made saves can put an absurd value in a groove; the
                // model refuses it, but one bad entry must not fail the
                // whole load, nor its id be reserved.
            }
        }
        // The lookup set is built only after validation. A groove the model refused does not
        // reserve its id, and notes that point at it lose their reference below.
        HashSet<ulong> ids = grooves.Select(static g => g.Id).ToHashSet();
        // A note can reference a groove id that is not among the kept
        // ones; such a reference is cleared.
        project = project with
        {
            Tracks = [.. project.Tracks.Select(t => t with
            {
                Clips = [.. t.Clips.Select(c => c is MidiClipModel { GrooveId: { } groove } midi
                    && (groove == 0 || groove == ulong.MaxValue || !ids.Contains(groove))
                        ? midi with { GrooveId = null }
                        : c)]
            })],
            Grooves = [.. grooves],
            // NaN/infinite from a hand save falls back to 1; anything else
            // is clamped to [0, 1.3].
            GrooveAmount = double.IsFinite(dto.GrooveAmount)
                ? Math.Clamp(dto.GrooveAmount, 0, 1.3)
                : 1
        };
        // A scorer target may arrive in a hand save; an out-of-range goal
        // is dropped, the show-from point is clamped.
        project = project with
        {
            MixGoal = dto.MixGoal is { } goal && goal is >= 1 and <= 100 ? goal : null,
            MixShowFrom = dto.MixShowFrom is { } s && double.IsFinite(s)
                ? Math.Clamp(s, 0, 1)
                : 0,
            // Tilt groups are a menu of their own: a hand save may carry
            // anything, known roles are kept, the strength clamped, and a
            // role-less save simply tilts nothing.
            MixTilt = (dto.MixTilt ?? [])
                .Where(kv =>
                    DawSession.TiltGroups.ContainsKey(kv.Key) && double.IsFinite(kv.Value))
                .ToImmutableDictionary(kv => kv.Key, kv => Math.Clamp(kv.Value, -3, 3)),
            // Notepad notes: cleaned and capped; a hand save may carry
            // anything.
            MixNotes = (dto.MixNotes ?? [])
                .Where(kv => kv.Key is { Length: > 0 and <= 200 } && kv.Value is { Length: > 0 })
                .Take(256)
                .ToImmutableDictionary(kv => kv.Key, kv => kv.Value.Length > 500 ? kv.Value[..500] : kv.Value),
            // Export tail: how far a track's processing is allowed past its
            // own material. Hand saves are clamped.
            ExportTail = dto.ExportTail is { } tl && double.IsFinite(tl)
                ? Math.Clamp(tl, 0, 60)
                : null,
            // A name that matches no template (a hand save, a removed
            // preset) is dropped; the project still opens.
            MixTemplate = dto.MixTemplate is { } tn &&
                ((AutoMixTemplates.Find(tn) != null) ||
                    dto.MixTemplateCopy?.Id == tn)
                ? tn
                : null,
            // A copy rides along only when the template names it, with
            // finite levels only.
            MixTemplateCopy = dto.MixTemplateCopy is { Id.Length: > 0 } copy &&
                copy.Id == dto.MixTemplate
                ? copy with
                {
                    Levels = copy.Levels.Where(l => double.IsFinite(l.Value)).ToDictionary()
                }
                : null,
            // Spaces: a hand save may carry duplicate names, empty ones,
            // NaN points and ids that no longer exist.
            MixSpaceScenes = ReadMixSpaceScenes(dto.MixSpaceScenes, project),
            MixSpaceSelections = (dto.MixSpaceSelections ?? [])
                .Where(kv => kv.Key is { Length: > 0 and <= 40 } &&
                    kv.Value is { Count: > 0 })
                .Take(64)
                .ToImmutableDictionary(
                    kv => kv.Key.Trim(),
                    kv => kv.Value is { Count: > 0 }
                        ? [.. kv.Value.Distinct().Where(id => id != 0 && id != ulong.MaxValue && project.FindTrack(id) != null)]
                        : ImmutableList<ulong>.Empty)
        };
        // The id counter never goes below the saved value and never below the highest kept groove
        // id plus one, so a new groove cannot reuse a kept id. With kept ids 3 and 7 and a saved
        // counter of 5, the result is 8. With no grooves kept, the floor is 1, so 0 is never
        // minted.
        return project with
        {
            NextGrooveId = Math.Max(dto.NextGrooveId,
                grooves.Count == 0 ? 1 : grooves.Max(static g => g.Id) + 1)
        };
    }

    private static ImmutableList<MixSpaceScene> ReadMixSpaceScenes(
        List<MixSpaceSceneDto>? scenes,
        Project project)
    {
        if (scenes == null)
        {
            return [];
        }
        List<MixSpaceScene> kept = [];
        foreach (MixSpaceSceneDto scene in scenes)
        {
            // Duplicate names: first one wins.
            if (string.IsNullOrWhiteSpace(scene.Name) ||
                kept.Any(x => x.Name == scene.Name) ||
                scene.Places == null)
            {
                continue;
            }
            // A place is kept only for a track that still exists and only when all four
            // coordinates are finite. Each value is then clamped, so for example an azimuth of 120
            // restores as 90 and a distance of 0 restores as 0.5.
            ImmutableDictionary<ulong, MixSpaceScenePlace> places = scene.Places
                .Where(kv => project.FindTrack(kv.Key) != null &&
                    kv.Value != null &&
                    double.IsFinite(kv.Value.Azimuth) &&
                    double.IsFinite(kv.Value.Distance) &&
                    double.IsFinite(kv.Value.Height) &&
                    double.IsFinite(kv.Value.Width))
                .ToImmutableDictionary(
                    kv => kv.Key,
                    kv => new MixSpaceScenePlace(
                        Math.Clamp(kv.Value.Azimuth, -90, 90),
                        Math.Clamp(kv.Value.Distance, 0.5, 40),
                        Math.Clamp(kv.Value.Height, -2, 4),
                        Math.Clamp(kv.Value.Width, 0, 2)));
            // A room is optional. If every entry is filtered out, the room is stored as null
            // rather than as an empty dictionary.
            ImmutableDictionary<string, double>? room = scene.Room?
                .Where(kv => kv.Key is { Length: > 0 and <= 64 } && double.IsFinite(kv.Value))
                .Take(64)
                .ToImmutableDictionary(kv => kv.Key, kv => kv.Value);
            // A scene with no valid places is still kept, with an empty place map.
            kept.Add(new MixSpaceScene(scene.Name.Trim(), places)
            {
                Room = room is { Count: > 0 } ? room : null
            });
        }
        return [.. kept];
    }

    // Batch render queue. A hand save can say anything: ids not in the
    // project are dropped wherever lists are used, unknown enum values
    // fall back to the defaults, extra jobs are dropped at the cap.
    private static ImmutableList<RenderJob> ReadRenderQueue(List<RenderJobDto>? jobs, Project project)
    {
        // The id set is taken from the project that was already read, so only tracks present at
        // this point count as known.
        HashSet<ulong> ids = project.Tracks.Select(t => t.Id).ToHashSet();
        // The model refuses an out-of-range level, a null track list and an
        // inverted range; anything it refuses is skipped, never a
        // whole-save failure.
        ImmutableList<RenderJob>.Builder queue = ImmutableList.CreateBuilder<RenderJob>();
        // The cap is applied before null entries and refused jobs are removed, so fewer than 64
        // jobs may survive.
        foreach (RenderJobDto job in (jobs ?? []).Take(64))
        {
            if (job == null)
            {
                continue;
            }
            try
            {
                queue.Add(new RenderJob(job.Name ?? "")
                {
                    Enabled = job.Enabled,
                    Master = job.Master,
                    Stems = job.Stems,
                    StemTrackIds = job.StemTrackIds?.Where(ids.Contains).ToImmutableList(),
                    Tap = ParseEnum(job.Tap, StemTap.PostFader),
                    Muted = job.Muted?.Where(ids.Contains).ToImmutableList(),
                    Range = ParseEnum(job.Range, RenderRangeKind.Project),
                    Gains = job.Gains?
                        .Where(kv => ids.Contains(kv.Key) && double.IsFinite(kv.Value))
                        .ToImmutableDictionary(kv => kv.Key, kv => Math.Clamp(kv.Value, -24, 24)) is { Count: > 0 } kept ? kept : null,
                    Start = job.Start,
                    End = job.End,
                    SectionId = job.SectionId,
                    Format = ParseEnum(job.Format, AudioExportFormat.Wav),
                    Encoding = ParseEnum(job.Encoding, AudioExportEncoding.Pcm24),
                    SampleRate = job.SampleRate,
                    TailSeconds = job.TailSeconds,
                    Dither = job.Dither,
                    Realtime = job.Realtime,
                    Normalize = ParseEnum(job.Normalize, AudioNormalization.None),
                    Target = job.Target,
                    Ceiling = job.Ceiling
                }.Validated());
            }
            catch (ArgumentException)
            {
                // NaN level, a null list from a hand save, an inverted range:
                // one bad entry must not fail the whole load (Grooves rule).
            }
        }
        return queue.ToImmutable();
    }

    private static Project ReadFinishLine(ProjectDto dto, Project project)
    {
        // If no finish-line object was saved, the project's existing finish-line state is left as
        // it is.
        if (dto.FinishLine == null)
        {
            return project;
        }
        // A mark's kind must parse and be a defined member. Numeric strings parse even when no
        // member has that value, which is why IsDefined is checked. Only the first mark for each
        // item is kept.
        IEnumerable<KeyValuePair<string, FinishMark>> parsed = (dto.FinishLine.Marks ?? [])
            .Where(m => m is { Item.Length: > 0 } && Enum.TryParse(m.Kind, out FinishMarkKind known) &&
                Enum.IsDefined(known))
            .DistinctBy(static m => m.Item)
            .Select(m =>
            {
                // This parse cannot fail, because the filter above already proved the kind is
                // valid.
                FinishMarkKind kind = Enum.Parse<FinishMarkKind>(m.Kind);
                return new KeyValuePair<string, FinishMark>(
                    m.Item,
                    new FinishMark(kind, kind == FinishMarkKind.Snoozed ? ParseDate(m.Until) : null));
            });
        // A hand save can carry out-of-range percents; those fall back to
        // the default.
        Project result = project with
        {
            FinishLine = new FinishLineState
            {
                Marks = DawSession.KnownFinishMarks(parsed),
                Deadline = ParseDate(dto.FinishLine.Deadline),
                TargetPercent = dto.FinishLine.TargetPercent is >= 1 and <= 100
                    ? dto.FinishLine.TargetPercent
                    : 100
            }
        };
        return result;
    }

    // Annotations. A hand save may carry anything; unknown labels and
    // statuses are skipped, duplicate ids keep the first, the list is
    // capped, and NextAnnotationId is raised above the highest kept one.
    // A missing "Annotations" list is an older save - valid.
    private static Project ReadAnnotations(ProjectDto dto, Project project)
    {
        ImmutableList<Annotation>.Builder kept = ImmutableList.CreateBuilder<Annotation>();
        // Ids 0 and UInt64.MaxValue are refused. The first entry with each id wins even if it is
        // later skipped, and the cap of 1000 counts entries before the text, label and status
        // checks.
        foreach (AnnotationDto e in (dto.Annotations ?? [])
            .Where(a => a is { Id: > 0 and < ulong.MaxValue })
            .DistinctBy(static a => a.Id)
            .Take(1000))
        {
            string text = DawSession.CleanText(e.Text, 2000);
            // Text that is blank after cleaning drops the whole annotation. Unknown labels or
            // statuses also drop it, while an unknown origin falls back to User.
            if (text.Trim().Length == 0 ||
                !Enum.TryParse(e.Label, out AnnotationLabel label) || !Enum.IsDefined(label) ||
                !Enum.TryParse(e.Status, out AnnotationStatus status) || !Enum.IsDefined(status))
            {
                continue;
            }
            // Anchors: times a save may carry as anything are dropped to
            // "the whole session", and the seconds of an end must be finite
            // too (End = Start + Length would be Infinity).
            AnnotationOrigin origin = Enum.TryParse(e.Origin, out AnnotationOrigin knownOrigin) &&
                Enum.IsDefined(knownOrigin)
                ? knownOrigin
                : AnnotationOrigin.Local;
            // A negative or non-finite start means the annotation is not anchored to a time.
            double? start = e.Start is { } s && double.IsFinite(s) && s >= 0 ? s : null;
            // The length is kept only if the end stays finite. For example, a start of 1e308 with
            // a length of 1e308 overflows to Infinity, so the length becomes 0. An annotation with
            // no start always has a length of 0.
            double length = start != null && double.IsFinite(e.Length) && e.Length >= 0 &&
                double.IsFinite(start.Value + e.Length)
                ? e.Length : 0;
            // A track/device link that no longer exists restores as the bare
            // ruler - the annotation itself is kept.
            ulong? track = e.TrackId is { } storedTrack && DawSession.AnnotationTrackExists(project, storedTrack)
                ? storedTrack
                : null;
            // The device is only checked against a track that was kept. If the track link is
            // dropped, the device link goes with it.
            ulong? device = track != null && e.DeviceId is { } storedDevice &&
                DawSession.AnnotationDeviceExists(project, track.Value, storedDevice)
                ? storedDevice
                : null;
            // A fix is refused when it cannot be named or applied: one bad
            // entry drops the fix, never the tag (Grooves rule).
            AnnotationFix? fix = e.Fix is { Operation.Length: > 0 and <= 160, Arguments.Length: <= 16384 } storedFix &&
                DawSession.CleanText(storedFix.Title, 80).Trim() is { Length: > 0 } title
                ? new AnnotationFix(storedFix.Operation, storedFix.Arguments, title)
                : null;
            // Author names are cleaned and capped at 60 characters before the blank check.
            string author = DawSession.CleanText(e.Author, 60).Trim();
            kept.Add(new Annotation(e.Id, text)
            {
                Label = label,
                Status = status,
                // A hand save may carry anything; a blank name is the local
                // owner.
                Author = author.Length == 0 ? "me" : author,
                Origin = origin,
                Created = e.Created,
                Start = start,
                Length = length,
                TrackId = track,
                DeviceId = device,
                Fix = fix
            });
        }
        // Like grooves, the next id is raised to at least the highest kept id plus one, and is at
        // least 1 when nothing is kept.
        ImmutableList<Annotation> stored = kept.ToImmutable();
        return project with
        {
            Annotations = stored,
            NextAnnotationId = Math.Max(dto.NextAnnotationId,
                stored.Count == 0 ? 1 : stored.Max(static a => a.Id) + 1)
        };
    }

    private static string? ReadEnergyProfile(string name)
    {
        try
        {
            // The name is rebuilt from the parsed profile, so it is stored in the profile's own
            // form rather than as it was written in the save. A name that fails to parse becomes
            // null.
            return EnergyTargets.ParseProfile(name) is { } profile
                ? EnergyTargets.ProfileName(profile)
                : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    // MIDI Learn mappings. A source or target this build cannot read, a non-finite range or a
    // track that is gone drops the mapping: a global control (tempo, transport) sits on track 0,
    // a parameter or device action on the master (0) or a track, mute/solo/arm on a track. One
    // source drives one target and one target has one source, first wins.
    private static ImmutableList<MidiMapping> ReadMidiMappings(List<MidiMappingDto>? dtos, Project project)
    {
        var kept = ImmutableList.CreateBuilder<MidiMapping>();
        foreach (var m in dtos ?? [])
        {
            if (m is null || MidiSource.TryParse(m.Source) is not { } source
                || MidiMapTarget.TryParse(m.Target) is not { } target
                || !double.IsFinite(m.Min) || !double.IsFinite(m.Max)
                || kept.Any(k => k.Source == source || (k.TrackId == m.TrackId && k.Target == target)))
            {
                continue;
            }
            bool onMaster = m.TrackId == DawSession.MasterTrackId;
            bool placed = target.IsGlobal ? onMaster
                : target.Kind is MidiMapKind.Param or MidiMapKind.DeviceAction
                    ? onMaster || project.FindTrack(m.TrackId) is not null
                    : project.FindTrack(m.TrackId) is not null;
            if (placed) kept.Add(new MidiMapping(source, m.TrackId, target, m.Min, m.Max));
        }
        return kept.ToImmutable();
    }

    // Modulations. Ids 0 and UInt64.MaxValue and repeated ids are refused, as is a mapping whose
    // source or target device is gone, with no parameter, or with a non-finite depth. A range is
    // kept only whole (both ends finite): that is what makes a Macro mapping.
    private static ImmutableList<ModulationModel> ReadModulations(List<ModulationDto>? dtos, Project project)
    {
        bool HasDevice(ulong trackId, ulong deviceId) => trackId == TrackModel.MasterOutput
            ? project.Master.FindDevice(deviceId) is not null
            : project.FindTrack(trackId)?.FindDevice(deviceId) is not null;
        var ids = new HashSet<ulong>();
        var kept = ImmutableList.CreateBuilder<ModulationModel>();
        foreach (var m in dtos ?? [])
        {
            if (m is null || m.Id is 0 or ulong.MaxValue || string.IsNullOrEmpty(m.Param)
                || !double.IsFinite(m.Depth) || m.SourceOutput < 0
                || !HasDevice(m.SourceTrackId, m.SourceDeviceId) || !HasDevice(m.TargetTrackId, m.TargetDeviceId)
                || !ids.Add(m.Id))
            {
                continue;
            }
            bool range = m.Min is { } min && double.IsFinite(min) && m.Max is { } max && double.IsFinite(max);
            kept.Add(new ModulationModel(m.Id, m.SourceTrackId, m.SourceDeviceId, m.TargetTrackId, m.TargetDeviceId,
                m.Param, m.Depth, m.SourceOutput, range ? m.Min : null, range ? m.Max : null));
        }
        return kept.ToImmutable();
    }
}
