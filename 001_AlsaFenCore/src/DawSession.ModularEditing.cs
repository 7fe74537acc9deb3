/*
 * Handles editing of Modular devices and the session's modulation mappings. Each patch edit reads
 * the device's current patch through ModularPatchOf, applies one immutable patch operation, and
 * hands the result with an undo label to SetModularPatch. ModularParameters and
 * ControllerBankParameters derive a Modular device's parameter list from the engine's base
 * parameters and the patch's exposed slots. NormalizeModularSlots and PruneModulations compare a
 * project before and after a command. They return a project whose slot values, automation, MIDI
 * mappings and modulations match what still exists. Modulation edits validate their input and then
 * pass a project transform and a label to Update.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AlsaFen.Engine;

namespace AlsaFen.Core;

/// <summary>
/// The headless DAW: an <see cref="AudioEngine"/> plus a <see cref="Project"/>.
/// Every user action (the headless MCP tools, the UI, MIDI) goes through here.
/// </summary>
public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// For Modular devices, reorders the list into a controller bank. Mod wheel and pitch bend come
    /// first, then aftertouch, then null entries until the count is a multiple of 8, then every
    /// other parameter. Example: 2 bank entries plus 1 aftertouch entry makes 3, so 5 nulls are
    /// added and the controllers start at index 8. Callers must expect null entries. Non-Modular
    /// devices get the list back unchanged.
    /// </summary>
    public IReadOnlyList<DeviceParamInfo> ControllerBankParameters(ulong trackId, ulong deviceId)
    {
        // Macro names are applied before the reordering, so the reordered entries carry them.
        var parameters = WithMacroNames(trackId, deviceId, DeviceParameters(trackId, deviceId));
        var type = DeviceType(trackId, deviceId);
        if (!Modular.ModularCatalog.IsModular(type))
            return parameters;

        var bank = parameters.Where(p => p.Id == "modwheel" || p.Id == "pitchbend").ToList();
        var aftertouch = parameters.Where(p => p.Id == "aftertouch").ToList();
        // Except is a set operation on the parameter records, so the remaining controllers come
        // out with duplicates removed.
        var controllers = parameters.Except(bank).Except(aftertouch).ToList();
        var ordered = new List<DeviceParamInfo>(bank);
        ordered.AddRange(aftertouch);
        // The padding keeps the controllers on a page boundary of 8, whatever the bank and
        // aftertouch counts are.
        while (ordered.Count % 8 != 0)
            ordered.Add(null!);
        ordered.AddRange(controllers);
        return ordered;
    }

    /// <summary>
    /// Builds a display name as "module · parameter". The module id is added only when more than
    /// one module of that type is in the patch. Example: with two modules whose spec name is
    /// "Filter", module 3's exposed "Cutoff" becomes "Filter 3 · Cutoff"; with one such module it
    /// is "Filter · Cutoff".
    /// </summary>
    private static string ExposedName(AlsaFen.Core.Modular.ModularPatch patch, AlsaFen.Core.Modular.ModularExposed e)
    {
        var module = patch.Find(e.Module);
        bool sameModules = patch.Modules.Count(m => m.Type == module.Type) > 1;
        return (sameModules ? $"{module.Spec.Name} {module.Id}" : module.Spec.Name) + " · " + patch.ExposedSpec(e).Name;
    }

    /// Modular-only: the base parameters that aren't exposed slots, then the patch's exposed
    /// parameters in slot order, named after their modules. Cached per patch state.
    private IReadOnlyList<DeviceParamInfo> ModularParameters(ulong trackId, ulong deviceId, string type)
    {
        var baseParams = EngineSync.Parameters(type);
        var bytes = ModularDevice(trackId, deviceId).Bytes;
        // The cache is looked up by the device's state bytes before the patch is parsed. A device
        // with no state uses the default patch and is rebuilt on every call, since nothing is
        // cached for it.
        if (bytes is not null && ModularParamCache.TryGetValue(bytes, out var cached))
            return cached;

        var patch = bytes is null ? Modular.ModularCatalog.DefaultPatch(type) : Modular.ModularPatch.FromState(bytes);

        // Keeps every base parameter whose id is not a slot id, such as the fixed controls.
        var parameters = baseParams.Where(p => !Modular.ModularExposed.SlotOf(p.Id).HasValue).ToList();

        // Exposed entries are visited in slot order. One whose ParamId has no base parameter is
        // skipped, so the list can hold fewer slots than the patch exposes.
        foreach (var e in patch.Exposed.OrderBy(e => e.Slot))
        {
            var p = baseParams.FirstOrDefault(p => p.Id == e.ParamId);
            if (p is not null)
                parameters.Add(p with
                {
                    Name = ExposedName(patch, e),
                    DefaultValue = (float)patch.ExposedSpec(e).ToPosition(patch.ExposedSpec(e).Default),
                });
        }
        if (bytes is not null)
            ModularParamCache.AddOrUpdate(bytes, parameters);
        return parameters;
    }

    /// Re-normalizes the parameters of Modular devices whose patch or parameters a command
    /// changed, and drops automation, MIDI mappings and modulations that targeted parameters
    /// the normalization removed.
    private static Project NormalizeModularSlots(Project before, Project next)
    {
        // Nothing to normalize when the command left the track list as the same instance and the
        // master equal.
        if (ReferenceEquals(next.Tracks, before.Tracks) && next.Master == before.Master)
            return next;

        // Each entry names a parameter that no longer exists, as (track, device, param id). Track
        // 0 is the master and device 0 a track's instrument. This key matches how automation, MIDI
        // mappings and modulations address targets below.
        var dropped = new HashSet<(ulong track, ulong device, string param)>();
        // A null state stands for the type's default patch, as in ModularParameters.
        static IEnumerable<string> ExposedIds(string type, byte[]? state)
            => (state is null ? Modular.ModularCatalog.DefaultPatch(type) : Modular.ModularPatch.FromState(state))
                .Exposed.Select(e => e.ParamId);
        // Records the parameter ids the old patch exposed that the new one does not. This happens
        // only when the device was Modular before; a new device or a type change from a
        // non-Modular one records nothing here.
        void Drop(ulong trackId, ulong deviceId, string type, byte[]? state, string? oldType, byte[]? oldState)
        {
            if (oldType is null || !Modular.ModularCatalog.IsModular(oldType)) return;
            var kept = ExposedIds(type, state).ToHashSet();
            foreach (var id in ExposedIds(oldType, oldState).Where(id => !kept.Contains(id)))
                dropped.Add((trackId, deviceId, id));
        }
        // A Modular device's slot parameters ("x"+n) follow what each slot exposes: a value whose
        // slot now exposes another module parameter moves to the slot that exposes its old one,
        // and a value no slot exposes any more is dropped (and noted, so what points at it goes
        // too). A new device, or one that was not Modular before, keeps its values as given.
        ImmutableDictionary<string, double> NormalizeModularParams(ulong trackId, ulong deviceId, string type,
            byte[]? state, ImmutableDictionary<string, double> values, string? beforeType, byte[]? beforeState, bool existed)
        {
            // "was" falls back to the current exposure when the device is new or was not Modular.
            // Each slot is then compared with itself.
            var now = Modular.ModularPatch.FromState(state).Exposed;
            var was = existed && Modular.ModularCatalog.IsModular(beforeType)
                ? Modular.ModularPatch.FromState(beforeState).Exposed
                : now;
            var result = values;
            foreach (var (key, value) in values)
            {
                // Only slot keys are examined; fixed parameters pass through untouched.
                if (Modular.ModularExposed.SlotOf(key) is not { } slot) continue;
                var old = was.FirstOrDefault(e => e.Slot == slot);
                var still = now.FirstOrDefault(e => e.Slot == slot);
                // A slot value stays when the slot is still exposed and either had no earlier
                // exposure or still exposes the same module parameter.
                if (still is not null && (old is null || (old.Module == still.Module && old.Param == still.Param)))
                    continue;
                result = result.Remove(key);
                // Example: slot 2 exposed module 5's "cutoff" and now exposes something else,
                // while module 5's "cutoff" now sits at slot 4. The value formerly under slot 2's
                // key is then written under slot 4's ParamId. When no slot exposes the old module
                // parameter any more, the key is recorded as dropped.
                var moved = old is null ? null : now.FirstOrDefault(e => e.Module == old.Module && e.Param == old.Param);
                if (moved is not null) result = result.SetItem(moved.ParamId, value);
                else dropped.Add((trackId, deviceId, key));
            }
            // Hands back the original dictionary when the content is unchanged. The callers use
            // ReferenceEquals to tell whether a device needs rebuilding, so an equal but new
            // dictionary would rebuild devices for nothing.
            return result.Count == values.Count && result.All(kv => values.TryGetValue(kv.Key, out var v) && v == kv.Value)
                ? values : result;
        }
        // Walks one device list and normalizes each Modular device whose type, state or parameter
        // dictionary differs from its counterpart before the command. The old callback returns
        // null for a device that did not exist before.
        ImmutableList<DeviceModel> RekeyDevices(ulong trackId, ImmutableList<DeviceModel> current,
            Func<ulong, DeviceModel?> old)
        {
            var nextDevices = current;
            for (int i = 0; i < nextDevices.Count; i++)
            {
                var device = nextDevices[i];
                if (!Modular.ModularCatalog.IsModular(device.Type)) continue;
                var before = old(device.Id);
                // State is a byte array, so == compares references. A device whose state array was
                // replaced counts as changed even with the same bytes.
                if (before is not null && before.Type == device.Type && before.State == device.State &&
                    ReferenceEquals(before.Params, device.Params))
                    continue;
                // Drop runs before NormalizeModularParams; both add to the same dropped set.
                Drop(trackId, device.Id, device.Type, device.State, before?.Type, before?.State);
                var fixedParams = NormalizeModularParams(trackId, device.Id, device.Type, device.State, device.Params,
                    before?.Type, before?.State, before is not null);
                // The list is replaced only for changed devices, so an untouched list keeps its
                // identity for the checks below.
                if (!ReferenceEquals(fixedParams, device.Params))
                    nextDevices = nextDevices.SetItem(i, device with { Params = fixedParams });
            }
            return nextDevices;
        }

        var nextTracks = next.Tracks;
        for (int ti = 0; ti < nextTracks.Count; ti++)
        {
            var track = nextTracks[ti];
            // A track added by the command has no old counterpart. Every Modular device on it is
            // then treated as new.
            var old = before.FindTrack(track.Id);
            // Tracks the command did not touch are the same instance and are skipped.
            if (ReferenceEquals(old, track)) continue;
            var devices = RekeyDevices(track.Id, track.Devices, id => old?.Devices.Find(d => d.Id == id));
            var clips = RekeyDevices(track.Id, track.ClipEffects, id => old?.ClipEffects.Find(d => d.Id == id));
            var instrument = track.Instrument;
            // The instrument is addressed as device 0 and is normalized under the same change test
            // as other devices.
            if (instrument is not null && Modular.ModularCatalog.IsModular(instrument.Type) &&
                (old?.Instrument is null || old.Instrument.Type != instrument.Type ||
                    old.Instrument.State != instrument.State || !ReferenceEquals(old.Instrument.Params, instrument.Params)))
            {
                Drop(track.Id, 0, instrument.Type, instrument.State, old?.Instrument?.Type, old?.Instrument?.State);
                var fixedInstrument = NormalizeModularParams(track.Id, 0, instrument.Type, instrument.State, instrument.Params,
                    old?.Instrument?.Type, old?.Instrument?.State, old?.Instrument is not null);
                if (!ReferenceEquals(fixedInstrument, instrument.Params))
                    instrument = instrument with { Params = fixedInstrument };
            }
            // The track is rebuilt only when one of its three device collections changed.
            if (!ReferenceEquals(devices, track.Devices) || !ReferenceEquals(clips, track.ClipEffects) ||
                !ReferenceEquals(instrument, track.Instrument))
                nextTracks = nextTracks.SetItem(ti, track with { Devices = devices, ClipEffects = clips, Instrument = instrument });
        }
        var nextMaster = next.Master;
        if (!ReferenceEquals(nextMaster, before.Master))
        {
            // Master devices use track id 0, matching the key used for master automation below.
            var devices = RekeyDevices(0, nextMaster.Devices, id => before.Master.Devices.Find(d => d.Id == id));
            if (!ReferenceEquals(devices, nextMaster.Devices))
                nextMaster = nextMaster with { Devices = devices };
        }
        // With nothing dropped, the command's own project instance is returned when no device
        // changed.
        if (dropped.Count == 0)
            return ReferenceEquals(nextTracks, next.Tracks) && ReferenceEquals(nextMaster, next.Master) ? next :
                next with { Tracks = nextTracks, Master = nextMaster };

        // Whatever still points at a removed parameter goes with it.
        nextTracks = nextTracks.Select(track => track with
        {
            Automation = track.Automation.RemoveAll(l => l.Target.Kind == AutomationKind.DeviceParam &&
                dropped.Contains((track.Id, l.Target.Id, l.Target.Param)))
        }).ToImmutableList();
        nextMaster = nextMaster with
        {
            Automation = nextMaster.Automation.RemoveAll(l => l.Target.Kind == AutomationKind.DeviceParam &&
                dropped.Contains((0ul, l.Target.Id, l.Target.Param)))
        };
        // MIDI mappings are matched on their own TrackId and target, and only macro mappings among
        // the modulations are checked against the dropped set.
        return next with
        {
            Tracks = nextTracks, Master = nextMaster,
            MidiMappings = next.MidiMappings.RemoveAll(m => m.Target is { Kind: MidiMapKind.Param, Param: { Kind: AutomationKind.DeviceParam } param } &&
                dropped.Contains((m.TrackId, param.Id, param.Param))),
            Modulations = next.Modulations.RemoveAll(m => m.IsMacroMapping &&
                dropped.Contains((m.TargetTrackId, m.TargetDeviceId, m.Param)))
        };
    }

    public void ConnectModular(ulong trackId, ulong deviceId, AlsaFen.Core.Modular.ModularCable cable)
    {
        // Each edit below follows the same pattern: read the patch, apply one operation, then
        // store it under a label for undo.
        var patch = ModularPatchOf(trackId, deviceId);
        SetModularPatch(trackId, deviceId, patch.Connect(cable.From, cable.Output, cable.To, cable.Input, cable.Amount),
            "Connect Cable");
    }

    public void DisconnectModular(ulong trackId, ulong deviceId, int from, int output, int to, int input)
    {
        var patch = ModularPatchOf(trackId, deviceId);
        SetModularPatch(trackId, deviceId, patch.Disconnect(from, output, to, input), "Delete Cable");
    }

    public void AssignModularMacro(ulong trackId, ulong deviceId, int macro, int moduleId, string param,
        double? min = null, double? max = null)
    {
        var patch = ModularPatchOf(trackId, deviceId);
        SetModularPatch(trackId, deviceId, patch.AssignMacro(macro, moduleId, param, min, max), $"Assign to Macro {macro}");
    }

    public void UnassignModularMacro(ulong trackId, ulong deviceId, int moduleId, string param)
    {
        var patch = ModularPatchOf(trackId, deviceId);
        SetModularPatch(trackId, deviceId, patch.UnassignMacro(moduleId, param), "Remove Macro Assignment");
    }

    public void SetModularFile(ulong trackId, ulong deviceId, int moduleId, string? path)
    {
        // A null path skips validation and loading and is passed to SetFile as is.
        if (path is not null)
        {
            // The path is made absolute and the file is loaded into Samples before the patch
            // refers to it. A missing file throws before the patch changes.
            path = Path.GetFullPath(path);
            if (!File.Exists(path)) throw new FileNotFoundException("Audio file not found.", path);
            Samples.Load(path);
        }

        var patch = ModularPatchOf(trackId, deviceId);
        SetModularPatch(trackId, deviceId, patch.SetFile(moduleId, path), "Load Sample");
    }

    public IReadOnlyList<int> DuplicateModularModules(ulong trackId, ulong deviceId,
        IReadOnlyCollection<int> moduleIds, double dx = 40, double dy = 40)
    {
        // An empty selection returns without touching the patch.
        if (moduleIds.Count == 0) return Array.Empty<int>();
        var patch = ModularPatchOf(trackId, deviceId).Duplicate(moduleIds, dx, dy, out var ids);
        SetModularPatch(trackId, deviceId, patch, moduleIds.Count == 1 ? "Duplicate Module" : "Duplicate Modules");
        return ids;
    }

    public IReadOnlyList<int> PasteModularModules(ulong trackId, ulong deviceId,
        Modular.ModularPatch clip, double dx, double dy)
    {
        var patch = ModularPatchOf(trackId, deviceId).Paste(clip, dx, dy, out var ids);
        SetModularPatch(trackId, deviceId, patch, "Paste Modules");
        return ids;
    }

    public void RemoveModularModules(ulong trackId, ulong deviceId, IReadOnlyCollection<int> moduleIds)
    {
        var patch = ModularPatchOf(trackId, deviceId);
        // Modules are removed one at a time, each removal applied to the patch the previous one
        // returned.
        foreach (var id in moduleIds) patch = patch.RemoveModule(id);
        SetModularPatch(trackId, deviceId, patch, moduleIds.Count == 1 ? "Delete Module" : "Delete Modules");
    }

    public void MoveModularModules(ulong trackId, ulong deviceId, IReadOnlyCollection<int> moduleIds, double dx, double dy)
    {
        var patch = ModularPatchOf(trackId, deviceId);
        // The matching modules are copied with ToList before the loop reassigns patch. Each move
        // reads the module's position as it was before any move. Coordinates are clamped at 0; for
        // example X 10 with dx -40 becomes 0.
        foreach (var module in patch.Modules.Where(m => moduleIds.Contains(m.Id)).ToList())
            patch = patch.MoveModule(module.Id, Math.Max(0, module.X + dx), Math.Max(0, module.Y + dy));
        SetModularPatch(trackId, deviceId, patch, moduleIds.Count == 1 ? "Move Module" : "Move Modules");
    }

    public void SnapModularModules(ulong trackId, ulong deviceId, IReadOnlyCollection<int>? moduleIds = null)
    {
        var patch = ModularPatchOf(trackId, deviceId);
        // A null moduleIds is passed on to SnapModules unchanged.
        SetModularPatch(trackId, deviceId, Modular.ModularGrid.SnapModules(patch, moduleIds), "Snap Modules to Grid");
    }

    /// Whether a Modular device is the Modular FX rather than the Modular instrument.
    public bool IsModularEffect(ulong trackId, ulong deviceId)
        => ModularDevice(trackId, deviceId).Type == "modularfx";

    /// Saves the device's patch to the library, stamped for the device's own kind (instrument
    /// vs effect).
    public string SaveModularPatch(ulong trackId, ulong deviceId, string name)
        => ModularLibrary.Save(name, ModularPatchOf(trackId, deviceId), IsModularEffect(trackId, deviceId));

    /// Exports the device's patch to a file, stamped for the device's own kind.
    public void ExportModularPatch(ulong trackId, ulong deviceId, string path)
        => AlsaFen.Core.Modular.ModularLibrary.Write(Path.GetFullPath(path),
            ModularPatchOf(trackId, deviceId), IsModularEffect(trackId, deviceId));

    /// Loads a patch from a file, replacing the device's patch.
    public void LoadModularPatchFile(ulong trackId, ulong deviceId, string path)
    {
        var (patch, stampedFor) = AlsaFen.Core.Modular.ModularLibrary.Read(Path.GetFullPath(path));
        // stampedFor is null for an unstamped file, which loads into either kind. Otherwise true
        // marks an FX patch, and a mismatch with the device's kind throws before anything changes.
        if (stampedFor is { } x && x != IsModularEffect(trackId, deviceId))
            throw new ArgumentException(x ? "This is a Modular FX patch; load it into Modular FX." : "This is a Modular instrument patch; load it into Modular.");
        SetModularPatch(trackId, deviceId, patch, "Load " + Path.GetFileNameWithoutExtension(path));
    }

    public AlsaFen.Core.Modular.NordModularReport ImportNordModularPatch(ulong trackId, ulong deviceId, string path)
    {
        // Called only for its checks: it throws if the device is missing or not Modular, before
        // the file is read.
        ModularDevice(trackId, deviceId);
        var imported = AlsaFen.Core.Modular.NordModularImport.Load(Path.GetFullPath(path));
        // The using scope closes the undo group when the method returns, after the patch and all
        // parameter sets.
        using var _ = BeginUndoGroup("Import " + imported.Report.Name);
        SetModularPatch(trackId, deviceId, imported.Patch, "Import " + imported.Report.Name);
        // Voices and bend range are set only on the instrument, never on Modular FX.
        if (!IsModularEffect(trackId, deviceId))
        {
            SetDeviceParam(trackId, deviceId, "voices", imported.Voices);
            SetDeviceParam(trackId, deviceId, "bendrange", imported.BendRange);
        }
        // Macro entry i goes to "macro{i+1}", so index 0 is "macro1"; null entries leave that
        // macro as it is.
        for (int i = 0; i < imported.Macros.Count; i++)
            if (imported.Macros[i] is { } value)
                SetDeviceParam(trackId, deviceId, $"macro{i + 1}", value);
        return imported.Report;
    }

    public void SetModularVocoderRouting(ulong trackId, ulong deviceId, int moduleId,
        string preset, int? seed = null)
    {
        var patch = ModularPatchOf(trackId, deviceId);
        // A missing module or a module of another type throws before the patch changes.
        var module = patch.Find(moduleId) ?? throw new ArgumentException($"No module {moduleId}.");
        if (module.Type != "vocoder")
            throw new ArgumentException($"{module.Spec.Name} is not a Vocoder.");
        var routes = Modular.ModularCatalog.VocoderRouting(preset, seed);
        // Route values are written as route1, route2 and so on in the order the catalog returns
        // them. All of them are stored as a single patch change.
        for (int i = 0; i < routes.Length; i++)
            patch = patch.SetParam(moduleId, $"route{i + 1}", routes[i]);
        SetModularPatch(trackId, deviceId, patch, "Vocoder Routing");
    }
    /// Whether a module runs once or per voice.
    public void SetModularPost(ulong trackId, ulong deviceId, int moduleId, bool post)
    {
        var patch = ModularPatchOf(trackId, deviceId);
        SetModularPatch(trackId, deviceId, patch.SetPost(moduleId, post),
            post ? "Run Module Once" : "Run Module per Voice");
    }

    /// <summary>
    /// Resolves the device's type, state and name. Device id 0 on a real track means the track's
    /// instrument; otherwise RequireDevice looks the device up, with track 0 being the master. Both
    /// paths throw ArgumentException when the device is not Modular.
    /// </summary>
    private (string Type, byte[]? Bytes, string Name) ModularDevice(ulong trackId, ulong deviceId)
    {
        if (deviceId == 0 && trackId != 0)
        {
            var instrument = Project.FindTrack(trackId)?.Instrument;
            if (instrument is null || !Modular.ModularCatalog.IsModular(instrument.Type))
                throw new ArgumentException("The track's instrument is not Modular.");
            return (instrument.Type, instrument.State, instrument.DisplayName);
        }
        var device = RequireDevice(trackId, deviceId);
        if (!Modular.ModularCatalog.IsModular(device.Type))
            throw new ArgumentException($"“{device.Name}” is not a Modular device.");
        return (device.Type, device.State, device.Name);
    }

    /// The project's modulation mappings, in creation order.
    public ImmutableList<ModulationModel> Modulations => Project.Modulations;

    /// The mappings driven by the given device's Mod Source outputs.
    public IReadOnlyList<ModulationModel> ModulationsFrom(ulong trackId, ulong deviceId)
        => Project.Modulations.Where(m => m.SourceTrackId == trackId && m.SourceDeviceId == deviceId).ToList();

    /// The mappings applied to one control.
    public IReadOnlyList<ModulationModel> ModulationsOf(ulong trackId, ulong deviceId, string paramId)
        => Project.Modulations.Where(m => m.TargetTrackId == trackId && m.TargetDeviceId == deviceId
            && m.Param == paramId).ToList();

    /// Whether the device is a modulation source — per the type set the engine declares
    /// (<see cref="AlsaFen.Core.Model.DeviceTypes.IsModulator"/>).
    public bool IsModulator(ulong trackId, ulong deviceId)
    {
        // Device id 0 (an instrument) is never reported as a modulator.
        if (deviceId != 0 && FindDeviceModel(trackId, deviceId) is { } device)
            return AlsaFen.Core.Model.DeviceTypes.IsModulator(device.Type);
        return false;
    }

    /// Maps a modulator's Mod Source output onto a control with the given depth (clamped to
    /// -1..1). Creating the same mapping again updates its depth.
    public ulong AddModulation(ulong sourceTrackId, ulong sourceDeviceId,
        ulong targetTrackId, ulong targetDeviceId, string paramId, double depth = 0.5)
    {
        // Checks run in this order: Macro Rack sources are refused, then non-modulators, then
        // self-modulation. After that the target parameter must exist and the depth is validated.
        if (IsMacroRack(sourceTrackId, sourceDeviceId))
            throw new ArgumentException("Use macro.map for Macro Rack ranges.");
        if (!IsModulator(sourceTrackId, sourceDeviceId))
            throw new ArgumentException("The source device is not a modulator (LFO, Envelope Follower, Arp / Step, CV In).");
        if (sourceTrackId == targetTrackId && sourceDeviceId == targetDeviceId)
            throw new ArgumentException("A modulator cannot modulate its own parameters.");
        var param = RequireParam(targetTrackId, targetDeviceId, paramId, out var target);
        depth = RequireDepth(depth);
        // A mapping with the same source, target device and parameter is updated in place. A
        // second mapping between the same endpoints is therefore never created.
        if (Project.Modulations.Find(m => m.SourceTrackId == sourceTrackId && m.SourceDeviceId == sourceDeviceId
            && m.TargetTrackId == targetTrackId && m.TargetDeviceId == targetDeviceId && m.Param == paramId) is { } existing)
        {
            SetModulationDepth(existing.Id, depth);
            return existing.Id;
        }
        // The id is taken from NextModulationId, and the counter is advanced in the same Update as
        // the new mapping.
        ulong id = Project.NextModulationId;
        var mapping = new ModulationModel(id, sourceTrackId, sourceDeviceId,
            targetTrackId, targetDeviceId, paramId, depth);
        Update(p => p with { Modulations = p.Modulations.Add(mapping), NextModulationId = id + 1 }, "Map " + param.Name);
        return id;
    }

    public void SetModulationDepth(ulong id, double depth)
    {
        var mapping = RequireModulation(id);
        // Macro mappings carry ranges rather than a depth, so they are rejected here.
        if (mapping.IsMacroMapping)
            throw new ArgumentException("Use macro.setRange for macro mappings.");
        depth = RequireDepth(depth);
        Update(p => p with { Modulations = p.Modulations.Replace(mapping, mapping with { Depth = depth }) },
            "Set Modulation Depth");
    }

    public void RemoveModulation(ulong id)
    {
        var mapping = RequireModulation(id);
        Update(p => p with { Modulations = p.Modulations.Remove(mapping) }, "Remove Modulation");
    }

    /// Live value of the given output of a modulation source, or null if the device isn't
    /// loaded or reports none.
    public double? ModulatorOutput(ulong trackId, ulong deviceId, int output = 0)
        => DeviceSlot(trackId, deviceId) is { } slot
            && _engine.GetModulationOutput(trackId, slot, output) is { } v ? v : null;

    /// Live phase of a modulator, or null if the device isn't loaded or reports none.
    public double? ModulatorPhase(ulong trackId, ulong deviceId)
        => DeviceSlot(trackId, deviceId) is { } slot
            && _engine.GetModulatorPhase(trackId, slot) is { } v ? v : null;

    /// The live value a control actually takes while something drives it — a mapping or a
    /// session automation. Null when nothing currently drives the control, or the device
    /// isn't loaded.
    public double? ModulatedValue(ulong trackId, ulong deviceId, string paramId)
    {
        // Returns null without asking the engine unless a mapping or an active session automation
        // drives the control, or when the device has no engine slot.
        if ((ModulationsOf(trackId, deviceId, paramId).Count == 0
                && !IsSessionAutomationActive(trackId, AutomationTarget.Device(deviceId, paramId)))
            || DeviceSlot(trackId, deviceId) is not { } slot)
            return null;
        var param = DeviceParameters(trackId, deviceId).FirstOrDefault(p => p.Id == paramId);
        if (param is null) return null;
        // The engine signals "no modulated value" with NaN, which is turned into null.
        return _engine.GetModulatedParam(trackId, slot, param.Index) is var v && !float.IsNaN(v) ? v : null;
    }

    /// The value a control should be drawn and recorded at while it plays: the live
    /// modulated value when one drives it, else the control's own value.
    public double LiveDeviceParam(ulong trackId, ulong deviceId, string paramId)
        => ModulatedValue(trackId, deviceId, paramId)
            ?? (DeviceSlot(trackId, deviceId) is { } slot && !IsIsolatedPlaceholder(trackId, deviceId)
                && DeviceParameters(trackId, deviceId).FirstOrDefault(p => p.Id == paramId) is { } info
                    ? _engine.GetDeviceParam(trackId, slot, info.Index)
                    : GetDeviceParam(trackId, deviceId, paramId));

    /// "Track › Device › Control" label of a mapping's target (track "Master" for the master).
    public string ModulationTargetLabel(ModulationModel m)
    {
        // Missing tracks or devices show as "?". A target device of 0 is named after the track
        // instrument's default type name.
        string track = m.TargetTrackId != 0 ? Project.FindTrack(m.TargetTrackId)?.Name ?? "?" : "Master";
        string device = m.TargetDeviceId != 0
            ? FindDeviceModel(m.TargetTrackId, m.TargetDeviceId)?.Name ?? "?"
            : Project.FindTrack(m.TargetTrackId)?.Instrument is { } instrument ? AlsaFen.Core.Model.DeviceTypes.DefaultName(instrument.Type) : "?";
        string param;
        // Parameter lookup throws ArgumentException for targets that no longer resolve. The raw
        // parameter id is then shown instead.
        try
        {
            param = WithMacroNames(m.TargetTrackId, m.TargetDeviceId, DeviceParameters(m.TargetTrackId, m.TargetDeviceId))
                .FirstOrDefault(p => p.Id == m.Param)?.Name ?? m.Param;
        }
        catch (ArgumentException)
        { param = m.Param; }
        return $"{track} › {device} › {param}";
    }

    private ModulationModel RequireModulation(ulong id)
        => Project.Modulations.Find(m => m.Id == id) ?? throw new ArgumentException($"Unknown modulation id {id}.");

    /// <summary>
    /// NaN and infinities are rejected, and finite values are clamped. Example: 1.7 becomes 1 and
    /// -3 becomes -1.
    /// </summary>
    private static double RequireDepth(double depth)
    {
        if (!double.IsFinite(depth)) throw new ArgumentException("Depth must be a number.");
        return Math.Clamp(depth, -1, 1);
    }

    /// The project model for a device (on the master when the track id is 0).
    private DeviceModel? FindDeviceModel(ulong trackId, ulong deviceId)
        => trackId != 0 ? Project.FindTrack(trackId)?.FindDevice(deviceId) : Project.Master.FindDevice(deviceId);

    /// Drops modulation mappings whose endpoints a command removed (track or device
    /// deletions).
    private static Project PruneModulations(Project before, Project next)
    {
        // With no mappings, or no change to the tracks or master, nothing can have lost an
        // endpoint.
        if (next.Modulations.Count == 0 || (ReferenceEquals(next.Tracks, before.Tracks) && next.Master == before.Master))
            return next;
        // A mapping goes when its source or target track or device no longer exists. Track 0 is
        // the master and device 0 is not looked up. The FindTrack(...)! calls are reached only
        // when the earlier clause already found that track, since || stops at the first true
        // clause.
        var pruned = next.Modulations.RemoveAll(m =>
            (m.SourceTrackId != 0 && next.FindTrack(m.SourceTrackId) is null
                || m.TargetTrackId != 0 && next.FindTrack(m.TargetTrackId) is null
                || m.TargetDeviceId != 0 && (m.TargetTrackId == 0
                    ? next.Master.FindDevice(m.TargetDeviceId)
                    : next.FindTrack(m.TargetTrackId)!.FindDevice(m.TargetDeviceId)) is null
                || m.SourceDeviceId != 0 && (m.SourceTrackId == 0
                    ? next.Master.FindDevice(m.SourceDeviceId)
                    : next.FindTrack(m.SourceTrackId)!.FindDevice(m.SourceDeviceId)) is null)
            // Macro mappings also go when the patch no longer assigns the macro to their parameter.
            || m.IsMacroMapping && ModularSlotGone(
                    m.TargetTrackId == 0
                        ? next.Master.FindDevice(m.TargetDeviceId)
                        : next.FindTrack(m.TargetTrackId)!.FindDevice(m.TargetDeviceId),
                    m.Param));
        // The original instance is returned when nothing was removed, keeping identity checks
        // cheap for callers.
        return pruned.Count != next.Modulations.Count ? next with { Modulations = pruned } : next;
    }
}
