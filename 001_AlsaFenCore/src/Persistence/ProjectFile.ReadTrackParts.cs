/*
 * Reads the track-level parts of a saved project back into the editor model: DJ deck settings,
 * channel state, session clips, scenes, frozen tracks, routing, automation, alternatives and take
 * lanes. Structural faults such as too many decks, markers or cue points throw
 * ProjectFormatException, while other bad values are clamped, defaulted or dropped. ReadScenes and
 * FixRouting work on an already built track list and prune references to scenes, return tracks or
 * group outputs that do not exist. Clip parsing is handed to ReadClips, and ReadFrozen re-enters
 * FromDto for a nested project.
 */
namespace AlsaFen.Core.Persistence;

using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

/// <summary>The native project format's persistence logic: the mapping between the on-disk DTOs and the
/// editor model, with every value read from disk validated, clamped or defaulted.</summary>
public static partial class ProjectFile
{
    /// <summary>
    /// A null list gives an empty list. Any single bad marker, or more than 32 markers, rejects the
    /// whole list rather than just dropping that marker. The result is sorted by beat, so markers
    /// stored at beats 8 and 0 come back as 0, 8.
    /// </summary>
    private static IReadOnlyList<DjTempoMarker> ReadDjMarkers(IReadOnlyList<DjTempoMarker>? markers)
    {
        if (markers is null) return Array.Empty<DjTempoMarker>();
        if (markers.Count > 32 || markers.Any(m => m is null || !double.IsFinite(m.Beat) || m.Beat < 0 || !double.IsFinite(m.Bpm) || m.Bpm < 20 || m.Bpm > 999))
            throw new ProjectFormatException("Invalid DJ tempo markers.");
        return Array.AsReadOnly(markers.OrderBy(m => m.Beat).ToArray());
    }

    /// <summary>
    /// Null input stays null, meaning the project has no DJ settings. Each deck's scalar fields go
    /// through ClampFinite with their own range and fallback, and the crossfader and phones values
    /// are handled the same way.
    /// </summary>
    private static DjSettings? ReadDj(DjSettings? input)
    {
        if (input is null) return null;
        if (input.Decks is null || input.Decks.Count > 2) throw new ProjectFormatException("DJ settings require at most two decks.");
        return new(Array.AsReadOnly(input.Decks.Select(d =>
        {
            // More than eight cue points rejects the file. A single bad point becomes a null slot
            // instead, so cue positions keep their indices: [1.5, -2, NaN] reads as [1.5, null,
            // null]. LoopLength is held to at least 0.0625, and an undefined Fx value becomes
            // None.
            if (d is null || d.Points is null || d.Points.Count > 8) throw new ProjectFormatException("Invalid DJ cue settings.");
            return d with
            {
                SourceTempo = ClampFinite(d.SourceTempo, 20, 400, 120),
                Volume = ClampFinite(d.Volume, 0, 1, 1),
                Trim = ClampFinite(d.Trim, -12, 12, 0),
                Low = ClampFinite(d.Low, -24, 12, 0),
                Mid = ClampFinite(d.Mid, -24, 12, 0),
                High = ClampFinite(d.High, -24, 12, 0),
                Points = Array.AsReadOnly(d.Points.Select(p => p is double v && double.IsFinite(v) && v >= 0 ? new double?(v) : null).ToArray()),
                LoopStart = Math.Max(0, Finite(d.LoopStart, 0)),
                LoopLength = Math.Max(0.0625, Finite(d.LoopLength, 4)),
                GridOffset = ClampFinite(d.GridOffset, 0, 4, 0),
                Filter = ClampFinite(d.Filter, -1, 1, 0),
                Fx = Enum.IsDefined(d.Fx) ? d.Fx : DjFxType.None,
                FxWet = ClampFinite(d.FxWet, 0, 1, .5),
                FxAmount = ClampFinite(d.FxAmount, 0, 1, .5),
                LoopSize = ClampFinite(d.LoopSize, .125, 32, 4),
                TempoMarkers = ReadDjMarkers(d.TempoMarkers)
            };
        }).ToArray()), ClampFinite(input.Crossfader, -1, 1, 0), ClampFinite(input.PhonesMix, 0, 1, 0), ClampFinite(input.PhonesGain, 0, 1, .7));
    }

    /// <summary>A track's channel as its on-disk form, or `null` while it still has its default channel.
    /// A track with no channel state (both devices empty and not bypassed) writes no Channel.</summary>
    private static ChannelDto? ChannelDtoOf(ChannelModel channel) => !ReferenceEquals(channel, ChannelModel.Default) && (channel.Pre.Params.Count != 0 || channel.Strip.Params.Count != 0 || channel.Pre.Bypass || channel.Strip.Bypass) ? new()
    {
        Pre = channel.Pre.Params.Count > 0 ? new Dictionary<string, double>(channel.Pre.Params) : null,
        Strip = channel.Strip.Params.Count > 0 ? new Dictionary<string, double>(channel.Strip.Params) : null,
        PreBypass = channel.Pre.Bypass,
        StripBypass = channel.Strip.Bypass
    } : null;

    /// <summary>Reads a channel DTO from disk (back to the default channel when absent).</summary>
    private static ChannelModel ReadChannel(ChannelDto? dto)
    {
        // Returning the shared Default instance matters, because ChannelDtoOf compares against it
        // by reference to decide to write no Channel at all.
        if (dto is null) return ChannelModel.Default;
        // Starting from the default devices means only the params and bypass flags come from disk.
        // Params are filtered by SanitizeParameters under the "chpre" and "chstrip" keys.
        var defaults = ChannelModel.Default;
        return new(
            defaults.Pre with { Params = SanitizeParameters(dto.Pre, "chpre"), Bypass = dto.PreBypass },
            defaults.Strip with { Params = SanitizeParameters(dto.Strip, "chstrip"), Bypass = dto.StripBypass });
    }

    /// <summary>
    /// Builds one session clip per scene id. Null entries and any later entry for a scene that
    /// already has a clip are skipped, so the first entry wins.
    /// </summary>
    private static ImmutableDictionary<ulong, SessionClipModel> ReadSessionClips(List<SessionClipDto> dtos, HashSet<ulong> clipIds,
        TrackType type, string? bundlePath, double tempo)
    {
        var builder = ImmutableDictionary.CreateBuilder<ulong, SessionClipModel>();
        foreach (var dto in dtos ?? [])
        {
            if (dto?.Clip is null || builder.ContainsKey(dto.SceneId)) continue;
            // Session clips always start at 0. This changes the DTO itself before ReadClips sees
            // it.
            dto.Clip.Start = 0;
            // The clip is read alone, with false for the crossfade flag (the parameter
            // ReadTakeLanes names preserveCrossfades) and the shared clipIds set. The slot is
            // dropped unless exactly one clip comes back.
            var reader = ReadClips([dto.Clip], clipIds, type, bundlePath, tempo, false);
            if (reader is null || reader.Count != 1 || reader[0] is not ClipModel clip) continue;
            FollowActionModel? follow = null;
            var followValue = dto.Follow;
            // A follow action is kept only if its time is finite and at least 0.0625 and both
            // kinds parse case-insensitively. Enum.IsDefined also rejects numeric strings such as
            // "99" that TryParse accepts. ChanceA defaults to 1 and is clamped to 0–1.
            if (followValue is not null && double.IsFinite(followValue.Time) && followValue.Time >= 0.0625 && Enum.TryParse<FollowKind>(followValue.A, true, out var a) && Enum.IsDefined(a) && Enum.TryParse<FollowKind>(followValue.B, true, out var b) && Enum.IsDefined(b))
                follow = new(followValue.Time, a, b, Math.Clamp(Finite(followValue.ChanceA, 1), 0, 1), followValue.JumpA, followValue.JumpB);
            // An unknown mode falls back to Trigger. Quantization is clamped to 0–128, or null if
            // missing. Automation points past the clip length are dropped, and so are lanes left
            // empty. Non-finite sends are dropped and the rest clamped to -70..0 dB.
            builder[dto.SceneId] = new(clip)
            {
                Mode = Enum.TryParse<LaunchMode>(dto.Mode, true, out var mode) ? mode : LaunchMode.Trigger,
                Quantization = dto.Quantization is double quant && double.IsFinite(quant) ? Math.Clamp(quant, 0, 128) : null,
                Loop = dto.Loop,
                Follow = follow,
                Automation = Enumerable.Where(ReadAutomation(dto.Automation).Select(l => l with { Points = [.. l.Points.Where(p => p.Beat <= clip.Length)] }), l => l.Points.Count > 0).ToImmutableList(),
                SendsDb = (dto.Sends ?? []).Where(kv => double.IsFinite(kv.Value)).ToImmutableDictionary(kv => kv.Key, kv => Math.Clamp(kv.Value, -70, 0))
            };
        }
        return builder.ToImmutable();
    }

    private static Project ReadScenes(ProjectDto dto, Project project)
    {
        // Null scenes and scenes with id 0 are dropped, and duplicate ids keep their first entry.
        // A blank name falls back to the id text, so scene 3 named "  " becomes "3". Scene tempo
        // is clamped to 20–999 or left null.
        var scenes = Enumerable.Select(Enumerable.DistinctBy(Enumerable.Where(dto.Scenes ?? [], s => s is not null && s.Id != 0), s => s.Id), s => new SceneModel(s.Id, string.IsNullOrWhiteSpace(s.Name) ? s.Id.ToString(CultureInfo.InvariantCulture) : s.Name)
        {
            Tempo = s.Tempo is double tempo && double.IsFinite(tempo) ? Math.Clamp(tempo, 20, 999) : null,
            Color = s.Color,
            Transition = LiveTransitions.Read(s.Transition, s.TransitionBars)
        }).ToImmutableList();
        // When nothing valid is left, the project's default scenes are used.
        if (scenes.Count == 0) scenes = Project.DefaultScenes;
        var ids = Enumerable.Select(scenes, s => s.Id).ToHashSet();
        var returns = Enumerable.Select(Enumerable.Where(project.Tracks, t => t.IsReturn), t => t.Id).ToHashSet();
        // Session clips keyed by a scene that no longer exists are removed. Sends are kept only
        // toward tracks that are returns.
        var tracks = Enumerable.Select(project.Tracks, track => track with
        {
            SessionClips = Enumerable.Where(Enumerable.OrderBy(track.SessionClips, pair => pair.Key), pair => ids.Contains(pair.Key)).ToImmutableDictionary(),
            Sends = Enumerable.Where(Enumerable.OrderBy(track.Sends, pair => pair.Key), pair => returns.Contains(pair.Key)).ToImmutableDictionary()
        }).ToImmutableList();
        return project with
        {
            Scenes = scenes,
            NextSceneId = Math.Max(dto.NextSceneId, Enumerable.Max(ids) + 1),
            LaunchQuantization = dto.LaunchQuantization is double q && double.IsFinite(q) ? Math.Clamp(q, 0, 128) : 4,
            SceneTransition = LiveTransitions.Read(dto.SceneTransition, dto.SceneTransitionBars) ?? SceneTransition.Off,
            RootNote = Math.Clamp(dto.RootNote, 0, 11),
            Tracks = tracks
        };
    }

    /// <summary>
    /// Loads a nested project through FromDto, passing on the caller's returns. It counts as frozen
    /// only if it holds exactly one track with clips. A format error yields null rather than
    /// failing the outer load.
    /// </summary>
    private static FrozenTrack? ReadFrozen(ProjectDto? dto, string? bundlePath, IReadOnlySet<ulong> returns)
    {
        if (dto is null) return null;
        try
        {
            var project = FromDto(dto, bundlePath, returns).Project;
            return project.Tracks.Count == 1 && project.Tracks[0].HasClips ? new(project.Tracks[0], project.MidiMappings, project.Modulations) : null;
        }
        catch (ProjectFormatException)
        {
            return null;
        }
    }

    private static ImmutableList<TrackModel> FixRouting(ImmutableList<TrackModel> tracks, IReadOnlySet<ulong>? outerReturns = null)
    {
        // Track ids must be unique here, because ToDictionary throws on a duplicate key. The
        // lookup uses the original outputs, not the corrected ones.
        var byId = tracks.ToDictionary(t => t.Id);
        // Sends may target returns in this list or the caller-supplied outer returns.
        var returns = Enumerable.Concat(Enumerable.Select(Enumerable.Where(tracks, t => t.IsReturn), t => t.Id), outerReturns ?? ImmutableHashSet<ulong>.Empty).ToHashSet();
        var filtered = Enumerable.Select(tracks, t => t with
        {
            // The output is the master, none, or a group track (never for a return) that does not
            // lead back to this track; anything else goes to the master.
            Output = t.Output is TrackModel.MasterOutput or TrackModel.NoOutput
                || (!t.IsReturn && t.Output != t.Id && byId.TryGetValue(t.Output, out var target) && target.IsGroup && Routes(byId, t.Output, t.Id))
                ? t.Output : TrackModel.MasterOutput,
            Sends = Enumerable.Where(t.Sends, pair => returns.Contains(pair.Key)).ToImmutableDictionary()
        }).ToList();
        // Non-return tracks come first, then returns, each group keeping its original order.
        return [.. Enumerable.Where(filtered, t => !t.IsReturn), .. Enumerable.Where(filtered, t => t.IsReturn)];
    }

    /// <summary>Whether following outputs from <paramref name="start"/> ends at the master (or none)
    /// without coming back to <paramref name="self"/> or reaching a track that is not there.</summary>
    private static bool Routes(Dictionary<ulong, TrackModel> byId, ulong start, ulong self)
    {
        // The seen set catches loops that never touch self. For example, with 2→3→2 the walk stops
        // when 2 repeats. If track 1 outputs to group 2 and group 2 outputs to 1, the walk from 2
        // reaches 1 (self), returns false, and track 1 is sent to master.
        var seen = new HashSet<ulong>();
        for (ulong id = start; id is not (TrackModel.MasterOutput or TrackModel.NoOutput);)
        {
            if (id == self || !seen.Add(id) || !byId.TryGetValue(id, out var track)) return false;
            id = track.Output;
        }
        return true;
    }

    /// <summary>
    /// Drops lanes of unknown kind, sends to tracks that are not returns, and device params whose
    /// device or parameter cannot be found. Target id 0 means the instrument. Surviving points are
    /// clamped, so a volume point of 10 becomes 6.
    /// </summary>
    private static ImmutableList<AutomationLane> ValidateAutomation(ImmutableList<AutomationLane> lanes, ImmutableList<DeviceModel> devices, InstrumentModel? instrument, IReadOnlySet<ulong> returns)
    {
        var builder = ImmutableList.CreateBuilder<AutomationLane>();
        foreach (var lane in lanes)
        {
            double min = double.NegativeInfinity, max = double.PositiveInfinity;
            var stepped = false;
            switch (lane.Target.Kind)
            {
                case AutomationKind.Volume: min = -70; max = 6; break;
                case AutomationKind.Pan: min = -1; max = 1; break;
                case AutomationKind.Send:
                    if (!returns.Contains(lane.Target.Id)) continue;
                    min = -70; max = 0;
                    break;
                case AutomationKind.DeviceParam:
                    var type = lane.Target.Id == 0 ? instrument?.Type : devices.Find(d => d.Id == lane.Target.Id)?.Type;
                    if (type is null) continue;
                    // min and max stay infinite here, so Math.Clamp leaves plugin values
                    // unchanged.
                    if (DeviceTypes.IsPlugin(type))
                    {
                        // Plugin params are kept as they are, with no value-range clamping and no stepping.
                        break;
                    }
                    var info = EngineSync.Parameters(type).FirstOrDefault(p => p.Id == lane.Target.Param);
                    if (info is null) continue;
                    min = info.Min; max = info.Max;
                    // Parameters that are not numbers are rounded after clamping, so 2.6 becomes
                    // 3.
                    stepped = info.Kind != DeviceParamKind.Number;
                    break;
                default:
                    continue;
            }
            builder.Add(lane with
            {
                Points = [.. Enumerable.Select(lane.Points, p => p with { Value = stepped ? Math.Round(Math.Clamp(p.Value, min, max)) : Math.Clamp(p.Value, min, max) })]
            });
        }
        return builder.ToImmutable();
    }

    /// <summary>
    /// Alternatives with id 0, ulong.MaxValue or a repeated id are skipped. Clips are read only for
    /// inactive alternatives, using a fresh id set and true for the crossfade flag. The active one
    /// gets an empty list.
    /// </summary>
    private static (ImmutableList<TrackAlternative>, ulong ActiveAlternative, ulong NextAlternativeId) ReadAlternatives(TrackDto t, TrackType type, string? bundle, double tempo)
    {
        var outAlts = new List<TrackAlternative>();
        var ids = new HashSet<ulong>();
        foreach (var a in t.Alternatives ?? [])
        {
            if (a is null || a.Id == 0 || a.Id == ulong.MaxValue || !ids.Add(a.Id)) continue;
            var clips = a.Id != t.ActiveAlternative ? ReadClips(a.Clips?.Where(c => c is not null).ToList(), new(), type, bundle, tempo, true) : ImmutableList.Create<ClipModel>();
            outAlts.Add(new(a.Id, string.IsNullOrWhiteSpace(a.Name) ? $"Alt {a.Id}" : a.Name.Trim(), clips));
        }
        // Fewer than two alternatives, or an active id not among them, discards all of them and
        // gives active 0 and next id 1.
        if (outAlts.Count < 2 || !ids.Contains(t.ActiveAlternative)) return ([], 0, 1);
        // The next id is at least one past the largest id, and a stored ulong.MaxValue counts as
        // 1. For ids {1, 4} and a stored 3 the result is 5.
        return (outAlts.ToImmutableList(), t.ActiveAlternative,
            Math.Max(t.NextAlternativeId == ulong.MaxValue ? 1UL : t.NextAlternativeId, Enumerable.Max(ids) + 1));
    }

    /// <summary>
    /// Lanes with id 0, ulong.MaxValue, a repeated id, or no clips after reading are dropped. A
    /// blank name becomes "Take {id}".
    /// </summary>
    private static ImmutableList<TakeLaneModel> ReadTakeLanes(List<TakeLaneDto> lanes, TrackType type, string? bundle, bool preserveCrossfades)
    {
        var b = ImmutableList.CreateBuilder<TakeLaneModel>(); var ids = new HashSet<ulong>();
        foreach (var lane in lanes ?? [])
        {
            if (lane is null || lane.Id == 0 || lane.Id == ulong.MaxValue || !ids.Add(lane.Id)) continue;
            // Each lane's clips and tempo map are read against its own tempo, which defaults to
            // 120 and is clamped to 20–999.
            var tempo = Math.Clamp(Finite(lane.Tempo, 120), 20, 999);
            var clips = ReadClips(lane.Clips?.Where(c => c is not null).ToList(), new(), type, bundle, tempo, preserveCrossfades);
            if (clips.Count > 0) b.Add(new TakeLaneModel(lane.Id, string.IsNullOrWhiteSpace(lane.Name) ? $"Take {lane.Id}" : lane.Name, clips, tempo, TempoMapModel.Normalize(lane.TempoMap, tempo)));
        }
        return b.ToImmutable();
    }
}
