using System.Collections.Immutable;
using AlsaFen.Core.Model;
using AlsaFen.Core.Modular;
using AlsaFen.Engine;

namespace AlsaFen.Core;

/// <summary>
/// A loaded project bound to the engine.
/// </summary>
public sealed partial class DawSession : IDisposable
{
    /// <summary>Load a one-shot sample into a Sampler. Undoable; a missing file raises an error.</summary>
    public void LoadSample(ulong trackId, string path)
    {
        // A parallel instrument rack holds per-branch instruments, so a track-level sample would
        // address none of them.
        if (RequireMidiTrack(trackId).Racks.Any(static r => r.IsParallel && r.IsInstrument))
            throw new ArgumentException("Load samples on the addressed branch instrument.");
        var full = Path.GetFullPath(path);
        if (!File.Exists(full))
            throw new ArgumentException($"File not found: {path}");
        Music.LoopTempoGuess? auto = null;
        var rack = Project.FindTrack(trackId)?.Instrument;
        // Tempo is not guessed for "strata" instruments, which keep their current sample tempo.
        if (rack?.Type != "strata")
        {
            try
            {
                // A loop's guessed tempo becomes the sample's tempo; when the file is no loop, the
                // existing sample tempo stays.
                auto = GuessLoopTempo(full, 0, 1);
            }
            catch (EngineException)
            {
                // Not a loadable sample; the Sampler load reports the real error.
            }
        }
        UpdateTrack(trackId, t =>
        {
            var instrument = (t.Instrument ?? new InstrumentModel("sampler", ImmutableDictionary<string, double>.Empty)) with { SamplePath = full };
            if (auto is { IsLoop: true } loop)
                instrument = instrument with { Params = instrument.Params.SetItem("sample_bpm", loop.Bpm) };
            return t with { Instrument = instrument };
        }, "Load Sample");
    }

    /// <summary>Load a pad's one-shot sample into a Drum Rack. Undoable; a missing file raises an error.</summary>
    public void LoadPadSample(ulong trackId, int pad, string path)
    {
        // Any parallel rack blocks a track-level pad load, not only instrument racks.
        if (RequireMidiTrack(trackId).Racks.Any(static r => r.IsParallel))
            throw new ArgumentException("Load pads on the addressed branch Drum Rack.");
        if (pad is < 0 or >= 16)
            throw new ArgumentOutOfRangeException(nameof(pad), "Pad must be 0…15.");
        var full = Path.GetFullPath(path);
        if (!File.Exists(full))
            throw new ArgumentException($"File not found: {path}");
        UpdateTrack(trackId, t => t with
        {
            Instrument = (t.Instrument ?? new InstrumentModel(InstrumentModel.DrumRackType, ImmutableDictionary<string, double>.Empty)) with
            {
                PadSamples = (t.Instrument?.PadSamples ?? ImmutableDictionary<int, string>.Empty)
                    .SetItem(pad, full),
            },
        }, $"Load Pad {pad + 1}");
    }

    /// <summary>Remove a pad's sample and synth, one undoable step.</summary>
    public void ClearPad(ulong trackId, int pad)
    {
        var rack = RequireInstrument(trackId);
        if (rack?.Type != "drumrack")
            throw new ArgumentException("The track has no Drum Rack.");
        // Nothing is recorded when the pad has neither a sample nor a synth model, so no empty
        // undo step appears.
        if (!rack.PadSamples.ContainsKey(pad)
            && DrumSynthLayout.PadModel(rack.Param, pad) is null) return; // already empty
        UpdateTrack(trackId, t => t with
        {
            Instrument = rack with
            {
                PadSamples = rack.PadSamples.Remove(pad),
                Params = WithoutPadSynth(rack.Params, pad),
            },
        }, $"Clear Pad {pad + 1}");
    }

    /// <summary>Swap the sample and synth preset of two pads, one undoable step.</summary>
    public void SwapPads(ulong trackId, int from, int to)
    {
        // Pad keys are 1-based, so pad 0's "gain" is "p1_gain".
        static string Key(int pad, string param)
            => $"p{pad + 1}_{param}";

        var rack = RequireInstrument(trackId);
        if (rack?.Type != "drumrack")
            throw new ArgumentException("The track has no Drum Rack.");
        // Both pads are checked before from == to, so an out-of-range pad throws even when it
        // names the same pad twice.
        if (from is < 0 or >= 16 || to is < 0 or >= 16)
            throw new ArgumentOutOfRangeException(nameof(to), "Pad must be 0…15.");
        if (from == to) return;
        // Both pads are cleared first so a pad with no sample ends up empty after the swap instead
        // of keeping its old entry.
        var samples = rack.PadSamples.Remove(from).Remove(to);
        // Both samples are read from the unchanged rack, so the second SetItem never sees the
        // first one's result.
        var sample = rack.PadSample(from);
        if (sample is not null) samples = samples.SetItem(to, sample);
        var sample2 = rack.PadSample(to);
        if (sample2 is not null) samples = samples.SetItem(from, sample2);
        var parameters = rack.Params;
        foreach (var name in InstrumentModel.PadParamNames)
        {
            // Same pattern per parameter: drop both keys, then copy each side's value from the
            // original rack, so a value present on only one pad moves rather than being
            // duplicated.
            parameters = parameters.Remove(Key(from, name)).Remove(Key(to, name));
            if (rack.Param(Key(from, name)) is { } a) parameters = parameters.SetItem(Key(to, name), a);
            if (rack.Param(Key(to, name)) is { } b) parameters = parameters.SetItem(Key(from, name), b);
        }
        UpdateTrack(trackId, t => t with { Instrument = rack with { PadSamples = samples, Params = parameters } }, "Move Pad");
    }

    /// <summary>The rack's params without the Drum Synth values a pad carries.</summary>
    private static ImmutableDictionary<string, double> WithoutPadSynth(
        ImmutableDictionary<string, double> parameters, int pad)
        => parameters.RemoveRange(
            DrumSynthLayout.ParamIds.Select(id => DrumSynthLayout.PadPrefix(pad) + id));

    /// <summary>A pad's Drum Synth values: the model's amount and color, a preset's own
    /// values when one is picked, and the model index.</summary>
    private ImmutableDictionary<string, double> PadSynthParams(
        ImmutableDictionary<string, double> parameters, int pad, DrumSynthModel? model, string? presetId)
    {
        // An unknown id is a caller error; silently keeping the old sound would hide it.
        var preset = presetId is null
            ? null
            : PresetsFor("drumsynth").FirstOrDefault(p => p.Id == presetId)
                ?? throw new ArgumentException("Unknown Drum Synth preset: " + presetId);
        // An explicit model wins; otherwise the preset's "model" value picks it, and with neither
        // the first model is used.
        model ??= preset?.Params.TryGetValue("model", out var presetModel) == true
            ? DrumSynthLayout.Model(presetModel)
            : DrumSynthLayout.Models[0];
        var prefix = DrumSynthLayout.PadPrefix(pad);
        // Old pad synth values are removed first so values from a previous preset never linger
        // beside the new one.
        var set = WithoutPadSynth(parameters, pad)
            .SetItem(prefix + "amount", model.Amount)
            .SetItem(prefix + "color", model.Color);
        // Only ids in the Drum Synth layout are copied, so unrelated preset keys never reach the
        // rack's params.
        if (preset is not null)
            foreach (var (id, value) in preset.Params.Where(p => DrumSynthLayout.ParamIds.Contains(p.Key)))
                set = set.SetItem(prefix + id, value);
        // The stored model number is 1-based, so the model with Index 2 is saved as 3.
        return set.SetItem(DrumSynthLayout.PadModelParam(pad), model.Index + 1);
    }

    /// <summary>Switch a pad to the Drum Synth with a model or the picked preset. Undoable.
    /// A null or 0 <paramref name="deviceId"/> is the track's Drum Rack.</summary>
    public void SetPadSynth(ulong trackId, int pad, DrumSynthModel? model, string? presetId = null,
        ulong? deviceId = null)
    {
        if (pad is < 0 or >= 16)
            throw new ArgumentOutOfRangeException(nameof(pad), "Pad must be 0…15.");
        // A positive device id addresses a branch Drum Rack; the sidechained device edits its
        // source's params, not its own.
        if (deviceId is > 0)
        {
            var device = RequireDevice(trackId, deviceId.Value);
            if (device.Source is not { Type: "drumrack" } source)
                throw new ArgumentException("Choose a branch Drum Rack.");
            // The branch Drum Rack's pads are the device's own params.
            UpdateDevices(trackId, devices => MapList(devices,
                d => d.Id == deviceId.Value ? d with { Params = PadSynthParams(d.Params, pad, model, presetId) } : d),
                $"Set Pad {pad + 1} Synth");
            return;
        }
        if (RequireMidiTrack(trackId).Racks.Any(static r => r.IsParallel))
            throw new ArgumentException("Set pads on the addressed branch Drum Rack.");
        UpdateTrack(trackId, t => t with
        {
            Instrument = (t.Instrument ?? new InstrumentModel(InstrumentModel.DrumRackType, ImmutableDictionary<string, double>.Empty)) with
            {
                Params = PadSynthParams(t.Instrument?.Params ?? ImmutableDictionary<string, double>.Empty,
                    pad, model, presetId),
            },
        }, $"Set Pad {pad + 1} Synth");
    }

    /// <summary>Switch the instrument or Drum Rack pad to another Drum Synth model.
    /// Undoable.</summary>
    public void SetDrumSynthModel(ulong trackId, DrumSynthModel model, ulong deviceId = 0, int? pad = null)
    {
        // A null pad passes this check and addresses the standalone Drum Synth.
        if (pad is < 0 or >= 16)
            throw new ArgumentOutOfRangeException(nameof(pad), "Pad must be 0…15.");
        var prefix = pad is null ? "" : DrumSynthLayout.PadPrefix(pad.Value);
        // A pad's model number is 1-based, like PadSynthParams, while the standalone Drum Synth
        // stores the raw index; Index 2 gives 3 on a pad and 2 without one.
        var number = model.Index + (pad is null ? 0 : 1);
        if (deviceId == 0)
        {
            var type = pad is null ? "drumsynth" : "drumrack";
            var instrument = RequireInstrument(trackId);
            if (instrument?.Type != type)
                throw new ArgumentException($"The track has no {DeviceTypes.DefaultName(type)}.");
            UpdateTrack(trackId, t => t with
            {
                Instrument = t.Instrument! with
                {
                    Params = t.Instrument!.Params.SetItem(prefix + "model", number),
                },
            }, "Set Drum Model");
            return;
        }
        var device = RequireDevice(trackId, deviceId);
        if (device.Type != (pad is null ? "drumsynth" : "drumrack"))
            throw new ArgumentException("Choose a Drum Synth or a Drum Rack pad.");
        UpdateDevices(trackId, devices => MapList(devices,
            d => d.Id == deviceId ? d with { Params = d.Params.SetItem(prefix + "model", number) } : d),
            "Set Drum Model");
    }

    // ----- device order -------------------------------------------------------
    //
    // Every device command names its track with 0 for the master strip.

    /// <summary>Add an effect or plugin to a chain and return its id. MIDI effects go
    /// after the chain's last MIDI effect unless an index is given. Undoable.</summary>
    public ulong AddDevice(ulong trackId, string type, int? index = null, string? name = null, bool isolated = false)
    {
        var devices = DevicesOf(trackId);
        if (DeviceTypes.FindBuiltIn(type)?.Category is not (DeviceCategory.AudioEffect or DeviceCategory.MidiEffect)
            && !DeviceTypes.IsPlugin(type))
            throw new ArgumentException($"Unknown effect type '{type}'.");
        if (DeviceTypes.FindBuiltIn(type)?.Category == DeviceCategory.MidiEffect
            && Project.FindTrack(trackId)?.Type != TrackType.Midi)
            throw new ArgumentException("MIDI effects require a MIDI track.");
        // The id comes from the chain's counter, which UpdateDevices then advances to id + 1.
        var id = trackId == 0 ? Project.Master.NextDeviceId : Project.FindTrack(trackId)!.NextDeviceId;
        var device = new DeviceModel(id, type, string.IsNullOrWhiteSpace(name) ? DeviceTypes.DefaultName(type) : name.Trim())
        {
            Isolated = isolated,
            State = ModularCatalog.IsModular(type)
                ? ModularCatalog.DefaultPatch(type).ToState()
                : ConvolutionImpulse.Is(type) ? ConvolutionImpulse.DefaultState() : null,
        };
        // The model is built first because CanIsolate is a property of the finished device.
        if (isolated && !device.CanIsolate)
            throw new ArgumentException("Only external audio effects can run in a separate process.");
        int position;
        // With no index given, a MIDI effect goes directly after the last MIDI effect, or first
        // when there is none.
        if (DeviceTypes.FindBuiltIn(type)?.Category == DeviceCategory.MidiEffect && index is null)
        {
            var lastMidi = devices.FindLastIndex(d => DeviceTypes.FindBuiltIn(d.Type)?.Category == DeviceCategory.MidiEffect);
            position = lastMidi >= 0 ? lastMidi + 1 : 0;
        }
        else
        {
            // An index past the end appends; a negative one inserts at the front.
            position = Math.Clamp(index ?? devices.Count, 0, devices.Count);
        }
        // Checked with the final position, since a parallel rack may reject MIDI effects at that
        // place.
        CheckParallelMidiInsert(trackId, type, position);
        var before = Project;
        ChangeDevices(
            () => UpdateDevices(trackId, d => d.Insert(position, device), "Add " + device.Name, id + 1,
                position < devices.Count ? AddRackMembers(RacksOf(trackId), devices[position].Id, [id]) : null),
            () => _sync.IsDeviceMissing(trackId, id),
            before);
        // An isolated device runs in a separate process, so it is polled right away to pick up its
        // state.
        if (isolated) PollIsolatedDevices();
        return id;
    }

    /// <summary>Delete a device, rack or rack chain, with the device's automation lanes,
    /// one undoable step.</summary>
    public void RemoveDevice(ulong trackId, ulong deviceId)
    {
        RequireInsert(deviceId);
        // Racks and rack chains are found by id first, since they are not entries in the device
        // list.
        if (RacksOf(trackId).Any(r => r.Id == deviceId))
        {
            DeleteRack(trackId, deviceId);
            return;
        }
        var parent = RacksOf(trackId).FirstOrDefault(r => r.Chains.Any(c => c.Id == deviceId));
        if (parent is not null)
        {
            DeleteRackChain(trackId, parent.Id, deviceId);
            return;
        }
        var device = RequireDevice(trackId, deviceId);
        // Plugin states are captured before deletion so undo can restore the plugin as it was.
        CapturePluginStates(t => t.Id == trackId, trackId == 0, false);
        // The device and its automation lanes go in one group, so one undo brings back both.
        using (BeginUndoGroup("Delete " + device.Name))
        {
            UpdateDevices(trackId, d => d.RemoveAll(x => x.Id == deviceId), "Delete " + device.Name);
            UpdateAutomation(trackId, lanes => lanes.RemoveAll(
                l => l.Target.Kind == AutomationKind.DeviceParam && l.Target.Id == deviceId), "Delete " + device.Name);
        }
    }

    /// <summary>Move a device or rack to another position. On a MIDI track, MIDI effects
    /// stay ahead of all other devices. Undoable.</summary>
    public void MoveDevice(ulong trackId, ulong deviceId, int newIndex)
    {
        RequireInsert(deviceId);
        if (RacksOf(trackId).Any(r => r.Id == deviceId))
        {
            MoveRack(trackId, deviceId, newIndex);
            return;
        }
        // The rack move check uses the index clamped to the current list.
        CheckRackDeviceMove(trackId, deviceId, Math.Clamp(newIndex, 0, DevicesOf(trackId).Count - 1));
        var device = RequireDevice(trackId, deviceId);
        var current = DevicesOf(trackId);
        var isMidiEffect = DeviceTypes.FindBuiltIn(device.Type)?.Category == DeviceCategory.MidiEffect;
        if (Project.FindTrack(trackId)?.Type == TrackType.Midi)
        {
            var midiEffects = current.Count(d => DeviceTypes.FindBuiltIn(d.Type)?.Category == DeviceCategory.MidiEffect);
            // On a MIDI track, MIDI effects stay in the leading block; with 2 MIDI effects and 5
            // devices, a MIDI effect lands at 0–1 and any other device at 2–4.
            newIndex = isMidiEffect
                ? Math.Clamp(newIndex, 0, Math.Max(0, midiEffects - 1))
                : Math.Clamp(newIndex, midiEffects, Math.Max(midiEffects, current.Count - 1));
        }
        UpdateDevices(trackId, devices =>
        {
            var oldIndex = devices.FindIndex(d => d.Id == deviceId);
            // Clamped again against the list inside the update, in case its length differs from
            // the one read earlier.
            var target = Math.Clamp(newIndex, 0, devices.Count - 1);
            return oldIndex != target ? devices.RemoveAt(oldIndex).Insert(target, device) : devices;
        }, "Move " + device.Name);
    }

    /// <summary>Activate or deactivate a device, rack or channel device. Undoable.</summary>
    public void SetDeviceBypass(ulong trackId, ulong deviceId, bool bypass)
    {
        if (RacksOf(trackId).Any(r => r.Id == deviceId))
        {
            SetRackBypass(trackId, deviceId, bypass);
            return;
        }
        var device = RequireDevice(trackId, deviceId);
        var label = bypass ? "Deactivate " + device.Name : "Activate " + device.Name;
        // Channel devices are stored in the channel model, not in the device list.
        if (ChannelModel.IsChannelDevice(deviceId))
        {
            UpdateChannel(trackId, deviceId, d => d with { Bypass = bypass }, label);
            return;
        }
        UpdateDevices(trackId, d => MapList(d, x => x.Id != deviceId ? x : x with { Bypass = bypass }), label);
    }

    /// <summary>A chain's devices in order.</summary>
    public ImmutableList<DeviceModel> DevicesOf(ulong trackId)
    {
        if (trackId == 0) return Project.Master.Devices;
        var track = Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        return track.Devices;
    }

    /// <summary>Change one addressed chain's devices under one name. A given next device
    /// id and rack list replace the chain's own.</summary>
    private void UpdateDevices(ulong trackId,
        Func<ImmutableList<DeviceModel>, ImmutableList<DeviceModel>> change, string label,
        ulong? nextDeviceId = null, ImmutableList<DeviceRackModel>? racks = null)
    {
        // Track id 0 is the master strip, which lives on the project, not in the track list.
        if (trackId == 0)
        {
            Update(project => project with
            {
                Master = project.Master with
                {
                    Devices = change(project.Master.Devices),
                    NextDeviceId = nextDeviceId ?? project.Master.NextDeviceId,
                    Racks = racks ?? project.Master.Racks,
                },
            }, label);
            return;
        }
        UpdateTrack(trackId, t => t with
        {
            Devices = change(t.Devices),
            NextDeviceId = nextDeviceId ?? t.NextDeviceId,
            Racks = racks ?? t.Racks,
        }, label);
    }

    /// <summary>The named parameters of a device by track and id — built-in, modular or
    /// plugin. A plugin reports nothing while it has no engine slot.</summary>
    public IReadOnlyList<DeviceParamInfo> DeviceParameters(ulong trackId, ulong deviceId)
    {
        var type = DeviceType(trackId, deviceId);
        if (!DeviceTypes.IsPlugin(type))
            return ModularCatalog.IsModular(type) ? ModularParameters(trackId, deviceId, type) : EngineSync.Parameters(type);
        if (IsIsolatedPlaceholder(trackId, deviceId))
            return Core.Plugins.IsolatedDevices.KnownParameters(type);
        return DeviceSlot(trackId, deviceId) is { } slot ? _sync.PluginParameters(trackId, deviceId, slot) : [];
    }

    /// <summary>A parameter's current value — the model's for built-ins, the engine's
    /// for plugins (the plugin may have been re-programmed, e.g. by a preset).
    /// Throws for an id the device does not have.</summary>
    public double GetDeviceParam(ulong trackId, ulong deviceId, string paramId)
    {
        var parameter = RequireParam(trackId, deviceId, paramId, out var type);
        // A placeholder for an isolated plugin has no live engine value, so the stored model value
        // is read, or the default when none is stored.
        if (DeviceTypes.IsPlugin(type) && IsIsolatedPlaceholder(trackId, deviceId))
            return (deviceId == 0 ? RequireInstrument(trackId).Param(paramId) : RequireDevice(trackId, deviceId).Param(paramId)) ?? parameter.DefaultValue;
        // A plugin without an engine slot reports its default value.
        return DeviceTypes.IsPlugin(type)
            ? (DeviceSlot(trackId, deviceId) is { } slot
                ? _engine.GetDeviceParam(trackId, slot, parameter.Index)
                : parameter.DefaultValue)
            : (deviceId == 0 ? RequireInstrument(trackId).Param(paramId) : RequireDevice(trackId, deviceId).Param(paramId)) ?? parameter.DefaultValue;
    }
}
