/*
 * Turns a parsed project document into a loaded project and its transport settings, treating every
 * field as untrusted. Missing sections become defaults, and numbers are clamped or replaced when
 * they are not finite. Malformed entries either throw ProjectFormatException or are quietly
 * dropped. Tracks are read first, one at a time, while shared sets collect track and clip ids so
 * that duplicates are caught and the next-id counters can be raised above anything in the file.
 * The project is then assembled from the master, tempo map, scenes, markers, chords, mappings and
 * modulations, with each later reader receiving the project built so far. Transport settings are
 * read last.
 */
using System.Collections.Immutable;
using AlsaFen.Engine;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

public static partial class ProjectFile
{
    /// <summary>
    /// Builds a project from a parsed project document, clamping numbers to their ranges and
    /// resolving audio paths relative to <paramref name="bundlePath"/>.
    /// When <paramref name="outerReturns"/> is given (a nested open — a group), frozen sends are
    /// kept when they land on one of those return ids; top level passes null.
    /// </summary>
    private static LoadedProject ReadDto(ProjectDto dto, string bundlePath,
        IReadOnlySet<ulong>? outerReturns = null)
    {
        // A missing song section is fatal, unlike most other sections, which fall back to a
        // default DTO.
        var songDto = dto.Song ?? throw new ProjectFormatException("Project file has no song section.");
        // A missing time signature uses the DTO's defaults, which still have to pass IsValid
        // below.
        var sig = songDto.TimeSignature ?? new TimeSignatureDto();
        if (!TimeSignature.IsValid(sig.Numerator, sig.Denominator))
            throw new ProjectFormatException($"Invalid time signature {sig.Numerator}/{sig.Denominator}.");

        var loopDto = songDto.Loop ?? new LoopDto();
        // Loop start is floored at zero, and Finite supplies 0 as the fallback for the stored
        // value.
        var loopStart = Math.Max(0, Finite(loopDto.Start, 0));
        // The end stays at least a sixteenth past the start and falls back to sixteen units past
        // it. Example: Start -3 and End 0.01 give start 0 and end max(0.0625, 0.01) = 0.0625.
        var loopEnd = Math.Max(loopStart + 1.0 / 16, Finite(loopDto.End, loopStart + 16));
        var transportDto = dto.Transport ?? new TransportDto();
        // Tracks are built in file order, so tracks.Count is the index of the track currently
        // being read, and later fallbacks depend on it.
        var tracks = System.Collections.Immutable.ImmutableList.CreateBuilder<TrackModel>();
        // Track ids seen so far; this set rejects duplicates and later sets the floor for the next
        // track id.
        var ids = new HashSet<ulong>();
        // Filled by ReadClips and ReadSessionClips across every track; its maximum later raises
        // NextClipId.
        var clipIds = new HashSet<ulong>();
        // Clips split on load get ids above every clip id in the file, session clips included.
        var firstSplitId = (dto.Tracks ?? []).Where(t => t != null)
            .SelectMany(t => (t.Clips ?? []).Concat((t.SessionClips ?? []).Select(s => s?.Clip)))
            .Where(c => c != null).Select(c => c!.Id).DefaultIfEmpty().Max() + 1;
        // Ids of the return tracks in this file, for validating frozen sends.
        var returnIds = (dto.Tracks ?? [])
            .Where(t => t?.Type == "return").Select(t => t.Id).ToHashSet();
        // With no clips anywhere, DefaultIfEmpty yields 0, so firstSplitId is 1.
        foreach (var t in dto.Tracks ?? [])
        {
            // A null track entry aborts the load, whereas null racks and bad markers are only
            // filtered out.
            if (t == null) throw new ProjectFormatException("Project file has an empty track entry.");
            // Id 0 is refused outright; a repeated id fails because HashSet.Add returns false.
            if (t.Id == 0 || !ids.Add(t.Id))
                throw new ProjectFormatException($"Invalid or duplicate track id {t.Id}.");
            // Type strings must match exactly, so any other spelling or casing aborts the load.
            var type = t.Type switch
            {
                "audio" => TrackType.Audio, "midi" => TrackType.Midi,
                "return" => TrackType.Return, "group" => TrackType.Group,
                _ => throw new ProjectFormatException($"Unknown track type '{t.Type}'."),
            };
            // Colour is validated, never trusted.
            var color = t.Color is { Length: 7 } c && c[0] == '#' ? c : TrackColors.ForIndex(tracks.Count);
            // Only audio and MIDI tracks carry clips. The song tempo is clamped to 20–999 with a
            // fallback of 120, and the same expression recurs below. Files of version 20 or later
            // pass true for the version flag.
            var clips = type is TrackType.Audio or TrackType.Midi
                ? ReadClips(t.Clips, clipIds, type, bundlePath,
                    Math.Clamp(Finite(songDto.Tempo, 120), 20, 999), dto.Version >= 20, firstSplitId)
                : System.Collections.Immutable.ImmutableList<ClipModel>.Empty;
            // Take lanes follow the same audio/MIDI rule and the same version flag.
            var takeLanes = type is TrackType.Audio or TrackType.Midi
                ? ReadTakeLanes(t.TakeLanes, type, bundlePath, dto.Version >= 20)
                : System.Collections.Immutable.ImmutableList<TakeLaneModel>.Empty;
            // Other track types get no alternatives, an active alternative of 0 and a next
            // alternative id of 1.
            var (alternatives, activeAlternative, nextAlternativeId) = type is TrackType.Audio or TrackType.Midi
                ? ReadAlternatives(t, type, bundlePath,
                    Math.Clamp(Finite(songDto.Tempo, 120), 20, 999.0))
                : ([], 0UL, 1UL);
            // An instrument is only read on MIDI tracks whose instrument type is non-empty; it
            // stays null otherwise.
            InstrumentModel? instrument = null;
            // Non-finite parameter values are dropped instead of clamped, and a non-empty sample
            // path is resolved against the bundle.
            if (type == TrackType.Midi && t.Instrument is { Type.Length: > 0 } i)
                instrument = new(i.Type, i.Params?.Where(kv => double.IsFinite(kv.Value))
                                       .ToImmutableDictionary() ?? ImmutableDictionary<string, double>.Empty,
                    i.Sample is { Length: > 0 } s ? ResolvePath(s, bundlePath) : null)
                {
                    // A blank name becomes null. Isolation is honoured only for plugin types. Pad
                    // samples keep only keys 0–15 with non-empty paths.
                    Name = string.IsNullOrWhiteSpace(i.Name) ? null : i.Name,
                    State = ReadState(i.State, i.StateData, bundlePath),
                    Isolated = (i.Isolated ?? false) && DeviceTypes.IsPlugin(i.Type),
                    Sidechain = ReadSidechain(i.Type, i.SidechainTrack, i.SidechainPoint, i.SidechainGain),
                    PadSamples = (i.Pads ?? new Dictionary<int, string>()).Where(kv => kv.Key is >= 0 and < 16
                                       && !string.IsNullOrEmpty(kv.Value))
                        .ToImmutableDictionary(kv => kv.Key, kv => ResolvePath(kv.Value, bundlePath)),
                };
            // Each device read reports its own next id. NextDeviceId below takes the largest of
            // these and the stored counter, so new devices cannot reuse an id from either list.
            var effects = ReadDevices(t.Devices, bundlePath, out var nextDeviceId);
            var clipEffects = ReadDevices(t.ClipEffects, bundlePath, out var nextClipDeviceId);
            // An unnamed track gets its one-based position, so the third track becomes "3". A
            // stored NextTakeId of ulong.MaxValue counts as 1 and is then raised past the largest
            // lane id: a stored 3 with lanes 2 and 5 gives 6. Lock parts keep the low three bits,
            // so 13 becomes 5. Sends drop non-finite levels and clamp the rest to -70..0.
            // OutputNone maps to ulong.MaxValue. A MIDI input channel outside -1..15 becomes -1.
            tracks.Add(new(t.Id, type,
                string.IsNullOrWhiteSpace(t.Name) ? $"{tracks.Count + 1}" : t.Name, color,
                Decibels.Clamp(Finite(t.VolumeDb, 0)), Math.Clamp(Finite(t.Pan, 0), -1, 1),
                t.Mute, t.Solo, t.Arm)
            { Clips = clips, TakeLanes = takeLanes,
              NextTakeId = Math.Max(t.NextTakeId == ulong.MaxValue ? 1UL : t.NextTakeId,
                  takeLanes.Count == 0 ? 1UL : takeLanes.Max(l => l.Id) + 1),
              Disabled = t.Disabled ?? false, Hidden = t.Hidden ?? false,
              MixRole = AutoMix.AutoMixRoles.TryParse(t.MixRole, out _) ? t.MixRole : null,
              MixPlane = AutoMix.AutoMixPlanes.TryParse(t.MixPlane, out _) ? t.MixPlane : null,
              MixLocked = t.MixLocked ?? false,
              SpacePinned = t.SpacePinned ?? false,
              SpaceLink = t.SpaceLink,
              // Only the known lock bits survive.
              MixLockParts = (t.MixLockParts ?? 0) & 7,
              SpaceLinkMotionOff = t.SpaceLinkMotionOff ?? false,
              SpaceFollow = t.SpaceFollow,
              // A corrupt geometry entry must not zero a track that never asked to follow:
              // swallowing the non-finites falls back to facing-ahead, one metre, trail-free.
              SpaceFollowAzimuth = t.SpaceFollowAzimuth is { } az && double.IsFinite(az)
                  ? Math.Clamp(az, -180, 180) : 0,
              SpaceFollowDistance = t.SpaceFollowDistance is { } sd && double.IsFinite(sd)
                  ? Math.Clamp(sd, 0.25, 4) : 1,
              SpaceFollowLag = t.SpaceFollowLag is { } lg && double.IsFinite(lg)
                  ? Math.Clamp(lg, 0, 8) : 0,
              Alternatives = alternatives, ActiveAlternative = activeAlternative,
              NextAlternativeId = nextAlternativeId,
              Instrument = instrument, Devices = effects,
              Racks = DeviceRacks.Normalize(
                  (t.Racks ?? []).Where(r => r != null && r.Devices != null)
                  .ToImmutableList(), effects, instrument is not null),
              NextDeviceId = Math.Max(t.NextDeviceId, Math.Max(nextDeviceId, nextClipDeviceId)),
              Output = t.OutputNone ? ulong.MaxValue : t.Output,
              Sends = t.Sends?.Where(kv => double.IsFinite(kv.Value))
                  .ToImmutableDictionary(kv => kv.Key, kv => Math.Clamp(kv.Value, -70, 0))
                  ?? ImmutableDictionary<ulong, double>.Empty,
              PreFader = t.PreFader,
              Automation = ReadAutomation(t.Automation),
              Channel = ReadChannel(t.Channel),
              InputChannel = Math.Max(-1, t.InputChannel),
              // Capture channel count, clamped to mono or stereo.
              InputChannels = Math.Clamp(t.InputChannels, 1, 2),
              MidiInputChannel = type == TrackType.Midi
                  && t.MidiInputChannel is >= -1 and <= 15
                      ? t.MidiInputChannel : -1,
              MidiInputPortId = type == TrackType.Midi
                  && MidiInputRouting.IsValidPortId(t.MidiInputPortId)
                  ? t.MidiInputPortId : "",
              MidiInputPortName = type == TrackType.Midi
                  && !string.IsNullOrEmpty(t.MidiInputPortId)
                  && MidiInputRouting.IsValidPortId(t.MidiInputPortId)
                  && t.MidiInputPortName is { Length: <= 256 } pn
                  && !pn.Contains('\0') ? pn : "",
              Monitor = t.Monitor switch
                        { "in" => MonitorMode.In, "off" => MonitorMode.Off, _ => MonitorMode.Auto },
              // Unknown values and non-MIDI tracks fall back to the default policy.
              TuningRetune = type == TrackType.Midi && Enum.TryParse<TuningRetune>(
                  t.TuningRetune, out var retune)
                  && Enum.IsDefined(retune)
                      ? retune : TuningRetune.Off,
              // Non-finite ranges fall back to the default.
              TuningBendRange = double.IsFinite(t.TuningBendRange)
                  ? Math.Clamp(t.TuningBendRange, 1, 96)
                  : 48,
              // A nested project (group) forwards returns its sends may still land on — native
              // ids from a now-closed outer file aren't tracks in the copy and must survive.
              Frozen = type == TrackType.Audio
                  ? ReadFrozen(t.Frozen, bundlePath,
                      outerReturns is null ? returnIds : returnIds.Union(outerReturns).ToHashSet())
                  : null,
              SessionClips = type is TrackType.Audio or TrackType.Midi
                  ? ReadSessionClips(t.SessionClips, clipIds, type, bundlePath,
                      Math.Clamp(Finite(songDto.Tempo, 120), 20, 999))
                  : System.Collections.Immutable.ImmutableDictionary<ulong, SessionClipModel>.Empty });
            // This runs after the track is added because it needs that track's session clips. A
            // clip effect survives only if it names an existing non-zero scene, does not share an
            // id with a track device, and is a plugin, a built-in audio effect, or a built-in MIDI
            // effect on a MIDI track.
            if (clipEffects.Count > 0)
                tracks[^1] = tracks[^1] with { ClipEffects = clipEffects
                    // A clip effect needs a session clip on this track to sit on.
                    .Where(d => d.ClipScene != 0 && tracks[^1].SessionClips.ContainsKey(d.ClipScene)
                        && effects.All(x => x.Id != d.Id)
                        && ((DeviceTypes.IsPlugin(d.Type) ||
                            (DeviceTypes.FindBuiltIn(d.Type) is { Category: DeviceCategory.AudioEffect }) ||
                            (DeviceTypes.FindBuiltIn(d.Type) is { Category: DeviceCategory.MidiEffect }
                                && tracks[^1].Type == TrackType.Midi))))
                    .ToImmutableList() };
        }

        // A missing master section gives the default master DTO, read through the same clamps as a
        // track.
        var masterDto = dto.Master ?? new MasterDto();
        // The next track id stays above every loaded id. For example, a stored 4 with ids {2, 9}
        // gives 10; with no tracks it is at least 1.
        var trackIds = Math.Max(dto.NextTrackId, ids.Count == 0 ? 1UL : ids.Max() + 1);
        // Master devices report their own next id, which NextDeviceId combines with the stored
        // counter.
        var masterDevices = ReadDevices(masterDto.Devices, bundlePath, out var masterDeviceId);
        // FixRouting receives the outer returns so that routing in a nested group can still target
        // them. Master automation is validated against the master channel chained with its
        // devices, and an empty set is passed to ValidateAutomation.
        var proj0 = new Project(Math.Clamp(Finite(songDto.Tempo, 120), 20, 999),
            new TimeSignature(sig.Numerator, sig.Denominator),
            new LoopRegion(loopDto.Enabled, loopStart, loopEnd, loopDto.Skip, loopDto.PunchIn, loopDto.PunchOut),
            FixRouting(tracks.ToImmutable(), outerReturns),
            new MasterModel(Decibels.Clamp(Finite(masterDto.VolumeDb, 0)),
                Math.Clamp(Finite(masterDto.Pan, 0), -1, 1))
            {
                // The master racks are normalized without an instrument, unlike tracks, which pass
                // whether one was loaded.
                Devices = masterDevices,
                Racks = DeviceRacks.Normalize(
                    (masterDto.Racks ?? []).Where(r => r != null && r.Devices != null)
                    .ToImmutableList(), masterDevices, instrument: false),
                NextDeviceId = Math.Max(masterDto.NextDeviceId, masterDeviceId),
                Channel = ReadChannel(masterDto.Channel),
                Automation = ValidateAutomation(ReadAutomation(masterDto.Automation),
                    ReadChannel(masterDto.Channel).ChainWith(masterDevices), null,
                    System.Collections.Immutable.ImmutableHashSet<ulong>.Empty) },
            trackIds);
        // Clip ids come from every track's clips via the shared set, so a stale stored counter
        // cannot hand out an id that is already used.
        proj0 = proj0 with { NextClipId = Math.Max(dto.NextClipId,
            clipIds.Count == 0 ? 1UL : clipIds.Max() + 1) };
        // Each later step replaces the project with a modified copy, and the order matters because
        // later readers receive the project built so far.
        var project = proj0;
        // The tempo map is normalized against the already clamped song tempo, not the raw file
        // value.
        project = project with { TempoMap = TempoMapModel.Normalize(dto.TempoMap, project.Tempo) };
        // Scenes are read before markers, render jobs and mappings, all of which validate against
        // the project as it stands at that point.
        project = ReadScenes(dto, project);
        // A marker needs an id other than 0 or the maximum, a length of zero or at least a
        // sixteenth, finite positions and a name. An unknown review value becomes None. An energy
        // target survives only on sections within 0–1. DistinctBy keeps the first marker with each
        // id, and the result is sorted by start.
        var markers = (dto.Markers ?? [])
            .Where(m => m is { Id: > 0 and < ulong.MaxValue, Length: 0 or >= 1.0 / 16 }
                        && double.IsFinite(m.Start) && m.Start >= 0 && double.IsFinite(m.Length)
                        && double.IsFinite(m.End) && !string.IsNullOrWhiteSpace(m.Name))
            .Select(m => Enum.IsDefined(m.Review) ? m : m with { Review = TransitionReview.None })
            .Select(m => m.EnergyTarget is { } te && (!m.IsSection || !double.IsFinite(te)
                        || te < 0 || te > 1)
                    ? m with { EnergyTarget = null }
                    : m)
            .DistinctBy(m => m.Id).OrderBy(m => m.Start).ToImmutableList();
        // Only a chain naming a live section survives; out-of-range repeats are dropped.
        var chain = (dto.ArrangerChain ?? [])
            .Where(e => e is { Repeats: >= 1 and <= 128 }
                        && markers.Any(m => m.Id == e.SectionId && m.IsSection))
            .ToImmutableList();
        // The chain above was filtered against these markers, so markers must be read first.
        // NextMarkerId stays above the largest surviving marker id.
        project = project with { Markers = markers, ArrangerChain = chain,
            NextMarkerId = Math.Max(dto.NextMarkerId,
                markers.Count == 0 ? 1UL : markers.Max(m => m.Id) + 1) };
        // Render jobs validate against the project.
        project = project with { RenderQueue = ReadRenderQueue(dto.RenderQueue, project) };
        // Annotations, the finish line and grooves each take the project so far and return an
        // updated copy.
        project = ReadAnnotations(dto, project);
        project = ReadFinishLine(dto, project);
        project = ReadGrooves(dto, project);
        // Chords need a valid id, position, length and symbol.
        var chords = (dto.Chords ?? [])
            .Where(c => c is { Id: > 0 and < ulong.MaxValue, Start: >= 0, Length: >= 1.0 / 16 }
                        && double.IsFinite(c.Start) && double.IsFinite(c.Length)
                        && double.IsFinite(c.Start + c.Length)
                        && ChordSymbol.TryParse(c.Symbol, out _, out _, out _))
            .DistinctBy(c => c.Id)
            .Select(c => { var (acc, add, root) = ChordSymbol.Parse(c.Symbol);
                // Parse runs only on symbols that TryParse already accepted in the filter.
                return new ChordModel(c.Id, c.Start, c.Length, acc, add, root); })
            .OrderBy(c => c.Start).ToImmutableList();
        // An unparseable scale falls back to Chromatic; ScaleMode is copied as stored. NextChordId
        // stays above the largest surviving chord id.
        project = project with { Scale = MusicalScale.TryParse(dto.Scale, out var sk)
                ? sk : MusicalScaleKind.Chromatic, ScaleMode = dto.ScaleMode,
            Tuning = ReadTuning(dto.Tuning),
            Chords = chords, NextChordId = Math.Max(dto.NextChordId,
                chords.Count == 0 ? 1UL : chords.Max(c => c.Id) + 1) };
        // MIDI mappings are validated against the project assembled up to this point.
        project = project with { MidiMappings = ReadMidiMappings(dto.MidiMappings, project) };
        // NextModulationId comes only from the modulations read: ids 3 and 7 give 8, and none give
        // 1.
        var mods = ReadModulations(dto.Modulations, project);
        project = project with { Modulations = mods,
            NextModulationId = mods.Count == 0 ? 1UL : mods.Max(m => m.Id) + 1 };
        // Metronome volume is clamped to 0–1 with a fallback of 0.5, and the count-in is clamped
        // to 0–8 bars.
        var transport = new TransportSettings(transportDto.Metronome,
            Math.Clamp(Finite(transportDto.MetronomeVolume, 0.5), 0, 1),
            Math.Clamp(transportDto.CountInBars, 0, 8))
        {
            // Pre-roll is capped like the count-in.
            PreRollBars = Math.Clamp(transportDto.PreRollBars, 0, 8),
            // Out-of-range values fall back to the default.
            AuditionBars = transportDto.AuditionBars is >= 1 and <= 8
                ? transportDto.AuditionBars : 2,
            EnergyProfile = ReadEnergyProfile(transportDto.EnergyProfile),
            Dj = ReadDj(transportDto.Dj),
            WorkTime = ReadWorkTime(transportDto.WorkTime),
            // Dismissals outlive restarts; bound what a hostile save may keep.
            AutoMixDismissed = transportDto.AutoMixDismissed?.Where(id =>
                id is { Length: > 0 and <= 200 }).Distinct().Take(512).ToList()
                is { Count: > 0 } dl ? dl : null,
            // Reasons survive the restart beside the dismissals they explain.
            AutoMixLog = transportDto.AutoMixLog?.Where(l => l
                is { Length: > 0 and <= 400 }).TakeLast(200).ToList()
                is { Count: > 0 } el ? el : null,
        };
        // The project and transport settings are returned together as one loaded project.
        return new(project, transport);
    }
}
