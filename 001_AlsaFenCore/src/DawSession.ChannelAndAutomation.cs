/*
 * Sets device and channel parameters, saves and applies channel presets, and edits automation
 * lanes on tracks and the master (track id 0). SetDeviceParam clamps a value and picks one of two
 * paths. A plugin parameter is written to the engine and patched straight into the current history
 * entry. Any other parameter goes through the labelled UpdateChannel, UpdateDevices or
 * SetInstrumentParam helpers. Applying a preset renumbers its inserts, racks and modulations into
 * the target track inside one undo group, then re-syncs the engine. Every automation point edit
 * ends in SetAutomationPoints, which checks values against AutomationRange before UpdateAutomation
 * replaces the lane list.
 */
using System.Collections.Immutable;
using System.Linq;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AutomationPoint = AlsaFen.Core.Model.AutomationPoint;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>Set one parameter of a device, or of the instrument (device id 0), on a track or the
    /// master (track id 0). The value is clamped to the parameter's range.</summary>
    public void SetDeviceParam(ulong trackId, ulong deviceId, string paramId, double value)
    {
        // Resolves the parameter's range and value kind, plus the kind of the device that owns it;
        // both choose the branches below.
        var info = RequireParam(trackId, deviceId, paramId, out var kind);
        // NaN and infinities are rejected here because Math.Clamp hands NaN back unchanged, so it
        // would reach the model and the engine.
        if (!double.IsFinite(value))
        {
            throw new ArgumentException("Parameter value must be a number.");
        }
        value = Math.Clamp(value, info.Min, info.Max);
        // Any kind other than Float is stepped and kept whole, so 3.7 on a 0..3 range becomes 3.
        // Math.Round rounds halves to even, so 2.5 becomes 2.
        if (info.Kind != DeviceParamKind.Float)
        {
            value = Math.Round(value);
        }
        // An insert's parameter, or a plugin instrument's, is reported as touched for automation
        // writing. A built-in instrument parameter (device 0, not a plugin) skips this step and
        // goes to SetInstrumentParam below.
        if (deviceId != 0 || DeviceTypes.IsPlugin(kind))
        {
            TouchAutomated(trackId, AutomationTarget.Device(deviceId, paramId), value);
        }
        // Plugin parameters bypass the labelled update helpers. The engine is set directly and the
        // model is patched in place.
        if (DeviceTypes.IsPlugin(kind))
        {
            NoteParameterUse(trackId, deviceId, kind, info, value); // before the model is updated
            // A plugin with no engine slot gets no engine call and no model change; the method
            // still returns below.
            if (DeviceSlot(trackId, deviceId) is int engineId)
            {
                // For an isolated placeholder the engine call is skipped, but the stored base and
                // the model are still updated.
                if (!IsIsolatedPlaceholder(trackId, deviceId))
                {
                    _engine.SetDeviceParam(trackId, engineId, info.Index, (float)value);
                }
                // Keep the stored base current, so a graph rebuild re-applies the moved position.
                _sync.SetAutomationBaseValue(trackId, AutomationTarget.Device(deviceId, paramId), value);
                // On a track, device id 0 edits the instrument's parameters and any other id edits
                // the matching insert. On the master only the inserts are searched.
                var project = trackId != 0
                    ? Project with
                    {
                        Tracks = MapTracks(Project.Tracks, t => t.Id == trackId
                            ? deviceId != 0
                                ? t with { Devices = MapList(t.Devices, d => d.Id == deviceId ? d with { Params = d.Params.SetItem(paramId, value) } : d) }
                                : t with { Instrument = t.Instrument with { Params = t.Instrument.Params.SetItem(paramId, value) } }
                            : t),
                    }
                    : Project with
                    {
                        Master = Project.Master with
                        {
                            Devices = MapList(Project.Master.Devices,
                            d => d.Id == deviceId ? d with { Params = d.Params.SetItem(paramId, value) } : d),
                        },
                    };
                // Unlike the non-plugin paths, no label is passed: the current entry is replaced,
                // then Commit publishes it.
                _history.ReplaceCurrent(project);
                Commit();
            }
            // Return so the plugin change is not applied a second time by the branches below.
            return;
        }
        if (deviceId == 0)
        {
            // A built-in instrument's parameter is handled by its own helper.
            SetInstrumentParam(trackId, paramId, value);
        }
        else if (ChannelModel.IsChannelDevice(deviceId))
        {
            // Channel strip sections use reserved ids, which IsChannelDevice recognises. They live
            // in the track's ChannelModel, not in its insert list.
            UpdateChannel(trackId, deviceId,
                d => d with { Params = d.Params.SetItem(paramId, value) }, $"Set {info.Name}");
        }
        else
        {
            // Built-in inserts record the use and then replace the matching device inside one
            // labelled update.
            NoteParameterUse(trackId, deviceId, kind, info, value);
            UpdateDevices(trackId, d => MapList(d,
                x => x.Id == deviceId ? x with { Params = x.Params.SetItem(paramId, value) } : x),
                $"Set {info.Name}");
        }
    }

    /// <summary>
    /// Store of named user channel presets and the name of the default preset.
    /// </summary>
    public ChannelPresetStore ChannelPresets { get; }

    /// <summary>
    /// Returns null when no default is set, or when loading fails with one of the listed exception
    /// types; that failure is reported through Warning. Any other exception propagates to the
    /// caller.
    /// </summary>
    private ChannelPreset? DefaultChannelPreset()
    {
        var name = ChannelPresets.DefaultName;
        if (name is null)
        {
            return null;
        }
        try
        {
            return ChannelPresets.Load(name);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ProjectFormatException or ArgumentException)
        {
            Warning?.Invoke(this, $"Default channel preset could not be loaded: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Plugin editor states are captured first so that the devices copied below carry their current
    /// state. Only modulations whose source and target both sit on this track are included. For the
    /// master, the instrument is null and the MIDI flag is false.
    /// </summary>
    public ChannelPreset CaptureChannelPreset(ulong trackId)
    {
        CapturePluginStates(t => t.Id == trackId, trackId == 0);
        var track = Project.FindTrack(trackId);
        return new ChannelPreset(ChannelOf(trackId), DevicesOf(trackId), track?.Instrument,
            track?.Type == TrackType.Midi)
        {
            Modulations = [.. Project.Modulations.Where(m => m.SourceTrackId == trackId && m.TargetTrackId == trackId)],
            Racks = RacksOf(trackId),
        };
    }

    public void SaveChannelPreset(ulong trackId, string name, bool makeDefault = false)
    {
        // The preset is captured at save time, so it reflects the channel as it is at this call.
        ChannelPresets.Save(name, CaptureChannelPreset(trackId));
        if (makeDefault)
        {
            // The default is recorded under the trimmed name, which is the same form
            // SetDefaultChannelPreset passes on.
            ChannelPresets.SetDefault(name.Trim());
        }
        RaiseChanged();
    }

    public void SetDefaultChannelPreset(string? name)
    {
        ChannelPresets.SetDefault(name?.Trim());
        RaiseChanged();
    }

    public void DeleteChannelPreset(string name)
    {
        ChannelPresets.Delete(name);
        RaiseChanged();
    }

    /// <summary>
    /// The stored preset is loaded by name and applied under one undo label.
    /// </summary>
    public void LoadChannelPreset(ulong trackId, string name) =>
        ApplyChannelPreset(trackId, ChannelPresets.Load(name), "Load Channel Preset");

    /// <summary>A channel with a factory preset's pre-fader and strip values set over its own.</summary>
    private static ChannelModel WithFactoryPreset(ChannelModel channel,
        ImmutableDictionary<string, double> pre, ImmutableDictionary<string, double> strip) =>
        channel.With(channel.Pre with { Params = channel.Pre.Params.SetItems(pre) })
               .With(channel.Strip with { Params = channel.Strip.Params.SetItems(strip) });

    /// <summary>
    /// A track id is validated before the preset lookup, so an unknown track fails even when the
    /// preset id is valid. Id 0 targets the master.
    /// </summary>
    public void LoadFactoryChannelPreset(ulong trackId, string id)
    {
        if (trackId != 0)
        {
            RequireTrackIndex(trackId);
        }
        var preset = FactoryChannelPresets.Find(id)
            ?? throw new ArgumentException($"Unknown factory channel preset '{id}'.");
        // Strip values depend on the session tempo, so the same factory preset can give different
        // values at different tempos.
        var strip = preset.StripAt(PresetTempo);
        if (trackId == 0)
        {
            Update(p => p with { Master = p.Master with
            {
                Channel = WithFactoryPreset(p.Master.Channel, preset.Pre, strip),
            } }, $"Load {preset.Name}");
        }
        else
        {
            UpdateTrack(trackId, t => t with
            {
                Channel = WithFactoryPreset(t.Channel, preset.Pre, strip),
            }, $"Load {preset.Name}");
        }
    }

    /// <summary>
    /// Runs before anything is changed. The preset's modulations are rebased onto this track, and a
    /// device id counts as a macro source only when the preset has an insert with that id of the
    /// macro rack type.
    /// </summary>
    private static void ValidatePresetMacroDependencies(ChannelPreset preset, ulong trackId)
    {
        if (!Model.MacroDependencies.IsAcyclic(
            preset.Modulations.Select(m => m with { SourceTrackId = trackId, TargetTrackId = trackId }),
            (_, d) => preset.Inserts.Any(device => device.Id == d && device.Type == MacroRackType)))
        {
            throw new ArgumentException("The preset contains a macro feedback cycle.");
        }
    }

    public void ApplyChannelPreset(ulong trackId, ChannelPreset preset, string label = "Load Channel Preset")
    {
        ValidatePresetMacroDependencies(preset, trackId);
        // An insert that has a Source, or that is a built-in MIDI effect, makes the preset usable
        // only on a MIDI track.
        if (preset.Inserts.Any(d => d.Source is not null
            || DeviceTypes.FindBuiltIn(d.Type)?.Category == DeviceCategory.MidiEffect)
            && Project.FindTrack(trackId)?.Type != TrackType.Midi)
        {
            throw new ArgumentException("This preset contains MIDI effects and requires a MIDI track.");
        }
        // Groups the device, rack and modulation updates below into one undo step under the given
        // label.
        using var group = BeginUndoGroup(label);
        // Preserve the current private editor states, then replace the old graph with cloned saved states.
        CapturePluginStates(t => t.Id == trackId, trackId == 0);
        var oldIds = DevicesOf(trackId).Select(d => d.Id).ToHashSet();
        if (preset.IncludeInstrument) oldIds.Add(0); // the captured instrument lives on device id 0, even when absent
        // Inserts take consecutive ids starting at the channel's next free id. For example, next 7
        // and three inserts give ids 7, 8 and 9, and NextDeviceId becomes 10.
        var next = trackId == 0 ? Project.Master.NextDeviceId : Project.FindTrack(trackId)!.NextDeviceId;
        var inserts = preset.Inserts.Select((d, n) => d with { Id = next + (ulong)n }).ToImmutableList();
        var nextId = next + (ulong)inserts.Count;
        // The last argument says whether the channel ends up with an instrument: the preset's
        // instrument if it includes one, otherwise the track's existing one, and only on a MIDI
        // track. The normalized racks are then remapped to the new insert ids.
        var racks = DeviceRacks.Normalize(preset.Racks, preset.Inserts,
            Project.FindTrack(trackId)?.Type == TrackType.Midi
            && (preset.IncludeInstrument ? preset.Instrument is not null : Project.FindTrack(trackId)?.Instrument is not null))
            .Select(r => r.Remap(Renumbered)).ToImmutableList();
        // A preset id on the channel: the instrument (0) and the channel's own devices keep theirs,
        // an insert takes the id it was renumbered to, anything else stays as it was.
        ulong Renumbered(ulong id) =>
            id == 0UL || ChannelModel.IsChannelDevice(id) ? id
            : preset.Inserts.FindIndex(d => d.Id == id) is var n and >= 0 ? next + (ulong)n : id;
        if (trackId == 0)
        {
            Update(p => p with { Master = p.Master with
            {
                Channel = preset.Channel,
                Devices = inserts, Racks = racks, NextDeviceId = nextId } }, label);
        }
        else
        {
            // The instrument is replaced only when the preset includes one and the track is MIDI;
            // otherwise the track keeps its own.
            UpdateTrack(trackId, t => t with
            {
                Channel = preset.Channel,
                Instrument = preset.IncludeInstrument && t.Type == TrackType.Midi ? preset.Instrument : t.Instrument,
                Devices = inserts, Racks = racks, NextDeviceId = nextId }, label);
        }
        // Modulations survive only if their target exists after the load, which means the
        // instrument when included, or one of the preset's inserts. They get fresh ids after
        // NextModulationId. For example, 12 and two modulations give 13 and 14, and 14 is stored.
        // All existing same-track modulations are removed first.
        var nextMod = Project.NextModulationId;
        var modulations = preset.Modulations
            .Where(m => m.TargetDeviceId == 0 ? preset.IncludeInstrument : preset.Inserts.Any(d => d.Id == m.TargetDeviceId))
            .Select(m => m with
            {
                SourceTrackId = trackId, TargetTrackId = trackId, Id = ++nextMod,
                SourceDeviceId = Renumbered(m.SourceDeviceId), TargetDeviceId = Renumbered(m.TargetDeviceId),
            })
            .ToImmutableList();
        Update(p => p with
        {
            NextModulationId = nextMod,
            Modulations = p.Modulations
                .RemoveAll(m => m.SourceTrackId == trackId && m.TargetTrackId == trackId)
                .AddRange(modulations),
        }, label);
        // Pushes the finished project to the engine so the new graph and states are loaded.
        _sync.Apply(Project, true);
        // Isolated devices are polled so their status becomes visible right away.
        if (inserts.Any(d => d.RunsIsolated) || (trackId != 0 && Project.FindTrack(trackId)?.Instrument?.RunsIsolated == true))
        {
            PollIsolatedDevices();
        }
        // Inserts that failed to load are kept in the model and reported through Warning.
        if (inserts.Any(d => _sync.IsDeviceMissing(trackId, d.Id)))
        {
            Warning?.Invoke(this, "Some effects of the preset could not be loaded; they are kept in the project.");
        }
    }

    /// <summary>
    /// Id 0 returns the master's channel; an unknown track id throws.
    /// </summary>
    public ChannelModel ChannelOf(ulong trackId) =>
        trackId == 0 ? Project.Master.Channel : (Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.")).Channel;

    /// <summary>
    /// Only channel strip sections can be reset. Clearing the parameter map and turning bypass off
    /// is what the reset consists of.
    /// </summary>
    public void ResetChannelDevice(ulong trackId, ulong deviceId)
    {
        if (!ChannelModel.IsChannelDevice(deviceId))
        {
            throw new ArgumentException("Not a channel strip section.");
        }
        var device = RequireDevice(trackId, deviceId);
        UpdateChannel(trackId, deviceId, d => d with { Params = ImmutableDictionary<string, double>.Empty, Bypass = false }, $"Reset {device.Name}");
    }

    /// <summary>
    /// Replaces one channel section, which Get finds by its reserved id, with the changed copy on
    /// either the master or a track.
    /// </summary>
    private void UpdateChannel(ulong trackId, ulong deviceId, Func<DeviceModel, DeviceModel> change, string label)
    {
        if (trackId == 0)
        {
            Update(p => p with { Master = p.Master with { Channel = p.Master.Channel.With(change(p.Master.Channel.Get(deviceId))) } }, label);
        }
        else
        {
            UpdateTrack(trackId, t => t with { Channel = t.Channel.With(change(t.Channel.Get(deviceId))) }, label);
        }
    }

    /// <summary>
    /// Guard for operations that remove or move inserts; channel strip sections are rejected.
    /// </summary>
    private static void RequireInsert(ulong deviceId)
    {
        if (ChannelModel.IsChannelDevice(deviceId))
        {
            throw new ArgumentException("The channel strip is part of every channel and cannot be removed or moved.");
        }
    }

    /// <summary>
    /// The instrument is reported as slot 0 only on a track that has an instrument which loaded.
    /// The master, and a missing instrument, give null.
    /// </summary>
    public int? DeviceSlot(ulong trackId, ulong deviceId) => deviceId == 0
        ? trackId != 0 && Project.FindTrack(trackId)?.Instrument is not null && !_sync.IsInstrumentMissing(trackId) ? 0 : null
        : _sync.DeviceSlot(trackId, deviceId);

    public bool IsDeviceMissing(ulong trackId, ulong deviceId) => deviceId == 0
        ? _sync.IsInstrumentMissing(trackId)
        : _sync.IsDeviceMissing(trackId, deviceId);

    public int TrackLatency(ulong trackId) => _engine.GetTrackLatency(trackId);
    public int ProjectLatency => _engine.GetLatency();

    /// <summary>Try to load any device or instrument that failed earlier — after a plugin has been
    /// installed. Resets the failure memory, so it runs only when the user asks.</summary>
    public void RetryMissingDevices()
    {
        // The memory of failed types is cleared first; otherwise the sync step would skip the same
        // types again.
        _sync.ForgetFailedTypes();
        var project = Project with
        {
            Tracks = MapTracks(Project.Tracks, t =>
            {
                // Untouched tracks keep their record, so only tracks with something missing get a
                // new one.
                if (!t.Devices.Any(d => _sync.IsDeviceMissing(t.Id, d.Id)) && !_sync.IsInstrumentMissing(t.Id))
                {
                    return t;
                }
                // A new record makes the sync step look at this track again.
                return t with { Devices = [.. t.Devices], Instrument = t.Instrument is null ? null : t.Instrument with { } };
            }),
        };
        // The master's inserts are retried the same way, with a new list record.
        if (Project.Master.Devices.Any(d => _sync.IsDeviceMissing(0, d.Id)))
        {
            project = project with { Master = project.Master with { Devices = [.. project.Master.Devices] } };
        }
        // When no track or master record was replaced, there is nothing to retry and nothing is
        // committed.
        if (ReferenceEquals(project, Project) || ReferenceEquals(project.Tracks, Project.Tracks) && project.Master == Project.Master)
        {
            return;
        }
        // If the project was saved just before this call, the saved marker follows the new record,
        // so a retry alone does not make the project look edited.
        var savedNow = ReferenceEquals(_savedState, Project);
        _history.ReplaceCurrent(project);
        if (savedNow)
        {
            _savedState = project;
        }
        Commit();
    }

    public bool AutomationArm { get; private set; }

    /// <summary>
    /// Clip pitch envelopes that have points but are disabled also count as overridden.
    /// </summary>
    public bool HasOverriddenAutomation => _overridden.Count > 0 || PitchClips.Any(c => c.PitchEnvelope.Count > 0 && !c.PitchEnvelopeEnabled);

    public bool IsAutomationOverridden(ulong trackId, AutomationTarget target) => _overridden.Contains((trackId, target));

    public ImmutableList<AutomationLane> AutomationOf(ulong trackId) =>
        trackId == 0 ? Project.Master.Automation
        : (Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.")).Automation;

    /// <summary>The lane driving <paramref name="target"/> on a track, or <see langword="null"/>.</summary>
    public AutomationLane? FindLane(ulong trackId, AutomationTarget target) =>
        AutomationOf(trackId).Find(l => l.Target == target);

    /// <summary>
    /// Arming or disarming discards every pending write record, so the next write pass starts
    /// fresh. Repeating the current state does nothing.
    /// </summary>
    public void SetAutomationArm(bool arm)
    {
        if (AutomationArm == arm) return;
        AutomationArm = arm;
        _automationWrite.Clear();
        _sessionAutomationWrite.Clear();
        _pitchAutomationWrite.Clear();
        _tempoWriteBeat = null;
        RaiseChanged();
    }

    /// <summary>Give every overridden lane back to playback.</summary>
    public void ReEnableAutomation()
    {
        if (!HasOverriddenAutomation) return;
        // The pairs are copied before the set is cleared, so the loop does not read a set that is
        // being emptied.
        var lanes = _overridden.ToList();
        _overridden.Clear();
        foreach (var (trackId, target) in lanes)
        {
            _sync.SetAutomationEnabled(trackId, target, true);
        }
        ReEnableClipPitchEnvelopes();
        RaiseChanged();
    }

    /// <summary>Range of an automation target, for the editor's value scale — plus
    /// <see langword="true"/> for parameters that are not continuous, so edits keep whole values.</summary>
    public (double Min, double Max, bool Stepped) AutomationRange(ulong trackId, AutomationTarget target)
    {
        // Validates the track and the target fields as well as giving the range, so
        // SetAutomationPoints relies on this call to reject bad targets.
        ArgumentNullException.ThrowIfNull(target);
        if (trackId != 0)
        {
            _ = RequireTrackIndex(trackId);
        }
        // Volume and pan targets must have id 0 and an empty parameter. A send uses Id for the
        // return track and must also have an empty parameter.
        if (target.Kind is AutomationKind.Volume or AutomationKind.Pan && (target.Id != 0 || target.Param != "")
            || target.Kind == AutomationKind.Send && target.Param != "")
        {
            throw new ArgumentException("Invalid automation target fields.");
        }
        // Volume spans -70 to +6 dB, pan -1 to 1, and sends -70 to 0 dB. A device parameter takes
        // its own range and is stepped when it is not Float.
        return target.Kind switch
        {
            AutomationKind.Volume => (-70d, 6d, false),
            AutomationKind.Pan => (-1d, 1d, false),
            AutomationKind.Send => trackId is not 0 && Project.FindTrack(target.Id) is { IsReturn: true }
                && Project.FindTrack(trackId) is { IsReturn: false }
                ? (-70d, 0d, false)
                : throw new ArgumentException("A send target must name a return track of a non-return track."),
            AutomationKind.DeviceParam => DeviceParameters(trackId, target.Id)
                .FirstOrDefault(p => p.Id == target.Param) is { } info
                ? (info.Min, info.Max, info.Kind != DeviceParamKind.Float)
                : throw new ArgumentException($"Device {target.Id} has no parameter '{target.Param}'."),
            _ => throw new ArgumentException("Unknown automation target kind."),
        };
    }

    /// <summary>Move every point of a track's volume automation by <paramref name="db"/> — a relative
    /// edit, one undo step; points at the -70 dB floor stay where they are.</summary>
    public void OffsetVolumeAutomation(ulong trackId, double db, string label = "Offset Volume Automation")
    {
        if (!double.IsFinite(db))
        {
            throw new ArgumentException("The offset must be a number of dB.");
        }
        // A missing lane throws before the zero check, so even a zero offset on a track without
        // volume automation is an error.
        var lane = FindLane(trackId, AutomationTarget.Volume)
            ?? throw new ArgumentException("The track has no volume automation.");
        // Offsets smaller than 1e-9 dB are treated as no change and create no undo step.
        if (Math.Abs(db) < 1e-9)
        {
            return;
        }
        SetAutomationPoints(trackId, AutomationTarget.Volume,
            OffsetVolumePoints(lane.Points, db), label);
    }

    /// <summary>Offset volume points by <paramref name="db"/>; points at the -70 dB floor stay where they are.</summary>
    internal static IEnumerable<AutomationPoint> OffsetVolumePoints(IEnumerable<AutomationPoint> points, double db) =>
        points.Select(p => p.Value <= -70d ? p : p with
        {
            Value = Decibels.Clamp(p.Value + db),
        });

    /// <summary>Replace all points of a lane, creating it when the target is new and removing it when
    /// the list is empty. Values are range-checked so edit gestures cannot persist impossible setpoints.</summary>
    public void SetAutomationPoints(ulong trackId, AutomationTarget target, IEnumerable<AutomationPoint> points,
        string label = "Edit Automation")
    {
        // The range also validates the track and target before any point is examined.
        var (min, max, stepped) = AutomationRange(trackId, target);
        var requested = points.ToList();
        // A null point, a negative beat, or a non-finite beat, value or curve rejects the whole
        // list; nothing is clamped instead.
        if (requested.Any(p => p is null || !double.IsFinite(p.Beat) || p.Beat < 0 || !double.IsFinite(p.Value) || !double.IsFinite(p.Curve)))
        {
            throw new ArgumentException("Automation points need a beat >= 0 and finite values.");
        }
        // Values are clamped, and rounded for stepped targets, so 5.4 on a stepped 0..4 range
        // becomes 4. Curves are clamped to -1..1, and the lane is then sorted.
        var sorted = AutomationLane.Sort(requested.Select(p => p with
        {
            Value = stepped ? Math.Round(Math.Clamp(p.Value, min, max)) : Math.Clamp(p.Value, min, max),
            Curve = Math.Clamp(p.Curve, -1, 1),
        }));
        // An empty list removes the lane if it exists. An identical list leaves the lanes
        // unchanged. Otherwise the lane is replaced in place or added at the end.
        UpdateAutomation(trackId, lanes =>
        {
            var existing = lanes.FindIndex(l => l.Target == target);
            if (sorted.Count == 0)
            {
                return existing >= 0 ? lanes.RemoveAt(existing) : lanes;
            }
            if (existing >= 0 && sorted.SequenceEqual(lanes[existing].Points))
            {
                return lanes;
            }
            var lane = new AutomationLane(target, sorted);
            return existing >= 0 ? lanes.SetItem(existing, lane) : lanes.Add(lane);
        }, label);
    }

    /// <summary>Insert a point, returning its index in the lane (points may share a beat; last wins).</summary>
    public int AddAutomationPoint(ulong trackId, AutomationTarget target, double beat, double value, double curve = 0)
    {
        // A target without a lane starts from an empty list, so the first point creates the lane.
        var existing = FindLane(trackId, target)?.Points ?? [];
        // Negative beats are moved to 0, but the value is only clamped later by
        // SetAutomationPoints.
        var point = new AutomationPoint(Math.Max(0, beat), value, curve);
        SetAutomationPoints(trackId, target, existing.Add(point), "Add Automation Point");
        // The value may have been clamped to the range, so the point is found by its beat.
        return FindLane(trackId, target)!.Points.FindLastIndex(p => p.Beat == point.Beat);
    }

    /// <summary>Move one point to a new beat and value.</summary>
    public void MoveAutomationPoint(ulong trackId, AutomationTarget target, int index, double beat, double value)
    {
        // RequireLane and the index check mean a point can only be moved within a lane that
        // exists.
        var points = RequireLane(trackId, target).Points;
        if (index < 0 || index >= points.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        // After sorting, the moved point may end up at a different index from the one passed in.
        SetAutomationPoints(trackId, target, points.SetItem(index,
            points[index] with { Beat = Math.Max(0, beat), Value = value }), "Move Automation Point");
    }

    /// <summary>Reshape one point's outgoing segment. Values are clamped to -1...1.</summary>
    public void SetAutomationCurve(ulong trackId, AutomationTarget target, int index, double curve)
    {
        var points = RequireLane(trackId, target).Points;
        if (index < 0 || index >= points.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        // The curve is clamped to -1..1 by SetAutomationPoints, not here.
        SetAutomationPoints(trackId, target, points.SetItem(index,
            points[index] with { Curve = curve }), "Change Automation Curve");
    }

    /// <summary>Remove one point; the lane disappears with its last point.</summary>
    public void RemoveAutomationPoint(ulong trackId, AutomationTarget target, int index)
    {
        var points = RequireLane(trackId, target).Points;
        if (index < 0 || index >= points.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        // Removing the last point leaves an empty list, which makes SetAutomationPoints delete the
        // lane.
        SetAutomationPoints(trackId, target, points.RemoveAt(index), "Delete Automation Point");
    }

    /// <summary>Delete every point of a lane.</summary>
    public void ClearAutomation(ulong trackId, AutomationTarget target)
    {
        // Clearing a lane that does not exist is an error. The lane's override mark is dropped
        // first, so no stale override remains once the lane is gone.
        RequireLane(trackId, target);
        _overridden.Remove((trackId, target));
        SetAutomationPoints(trackId, target, [], "Clear Automation");
    }
}
