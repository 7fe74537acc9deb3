using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlsaFen.Core.KeyStep;
using AlsaFen.Core.Model;
using AlsaFen.Core.Modular;
using AlsaFen.Core.Plugins;
using AlsaFen.Engine;

namespace AlsaFen.Core {
    /// <summary>
    /// Device editing: instrument racks (parallel branch instruments), branch sampler and
    /// drum-pad sample loading and pad exchange, external-process isolation of plug-ins
    /// (isolation, restart, open-window and per-device isolation state), and the KeyStep
    /// host wiring (knob control surface and MIDI clock).
    /// </summary>
    public sealed partial class DawSession {
        /// <summary>
        /// Turns the track's instrument into the first of two parallel rack branches: the
        /// instrument and the track's effects form the first branch, the second starts
        /// with only its chain mixer.
        /// </summary>
        private void MakeParallelInstrumentRack(ulong trackId, ulong rackId) {
            RequireMidiTrack(trackId);
            // States are captured before the project snapshot so the instrument that moves into
            // the rack carries its current plug-in state and the undo point records it too.
            CapturePluginStates(t => t.Id == trackId, false);
            TrackModel track = Project.FindTrack(trackId);
            DeviceRackModel rack = RequireRack(trackId, rackId);
            if (track.Instrument is not { } instrument)
                throw new ArgumentException("The rack has no primary instrument.");
            if (track.Devices.Any(d => DeviceTypes.FindBuiltIn(d.Type)?.Category == DeviceCategory.MidiEffect))
                throw new ArgumentException("Place MIDI effects before the instrument rack.");
            // Three consecutive ids are taken from the track counter. For example, with
            // NextDeviceId 10 the instrument becomes 10 and the chain mixers 11 and 12, and 13 is
            // passed on as the next free id.
            ulong instrumentId = track.NextDeviceId, branch1 = instrumentId + 1, branch2 = instrumentId + 2;
            // The rack device takes over the instrument's parameters and state. Its Source keeps
            // only the type, with empty parameters and null state, so those values are not held
            // twice.
            DeviceModel firstInstrument = new(instrumentId, instrument.Type, instrument.DisplayName) {
                Isolated = instrument.Isolated, Params = instrument.Params, State = instrument.State,
                Source = instrument with { Params = System.Collections.Immutable.ImmutableDictionary<string, double>.Empty, State = null },
            };
            // The rack's controller is itself an audio effect; it leads the block, so it is not
            // taken again as an effect.
            ImmutableList<DeviceModel> effects = [.. track.Devices.Where(d => !rack.Devices.Contains(d.Id) && DeviceTypes.FindBuiltIn(d.Type)?.Category == DeviceCategory.AudioEffect)];
            // Single throws unless exactly one track device is listed in this rack.
            DeviceModel rackDevice = track.Devices.Single(d => rack.Devices.Contains(d.Id));
            // Resulting order: that rack device, the instrument, the track's effects, then the two
            // chain mixers. The second Insert(0) pushes the rack device ahead of the instrument.
            ImmutableList<DeviceModel> block = effects.Insert(0, firstInstrument).Insert(0, rackDevice)
                .Add(ChainMixer(branch1, "Chain 1", false)).Add(ChainMixer(branch2, "Chain 2", true));
            ImmutableList<DeviceRackModel> racks = [.. track.Racks.Select(r => {
                if (r.Id != rackId) {
                    // Other racks drop that device id so it is listed only in the rack being made
                    // parallel; a top-level rack of the moved effects now sits in its first chain.
                    return r with { Devices = [.. r.Devices.Where(d => d != rackDevice.Id)], ParentRackId = r.ParentRackId ?? rackId };
                }
                return r with { Devices = [.. block.Select(d => d.Id)], InstrumentRack = true };
            })];
            DeviceRackModel current = racks.Single(r => r.Id == rackId);
            // Chain 1 runs the instrument through the effects into its mixer. Chain 2 holds only
            // its own mixer.
            DeviceRackModel updated = current with { Devices = [.. block.Select(d => d.Id)], InstrumentRack = true, Chains = [
                new(branch1, "Chain 1", [instrumentId, .. effects.Select(d => d.Id), branch1]),
                new(branch2, "Chain 2", [branch2]),
            ] };
            racks = AddRackMembers(racks.Replace(current, updated), rackId, [instrumentId, branch1, branch2]);
            Project before = Project;
            // For an isolated instrument, the block takes the state the isolation host cached for
            // the track instrument (id 0) rather than the model copy. The track instrument is
            // cleared, since it now plays from the first chain.
            ChangeDevices(() => UpdateTrack(trackId, t => t with { Instrument = null, Racks = racks, NextDeviceId = instrumentId + 3, Devices = instrument.RunsIsolated
                ? block.Select(d => d.Id == firstInstrument.Id ? d with { State = Isolation.CachedState(trackId, 0) } : d).ToImmutableList()
                : block }, "Make Parallel"), () => _sync.IsRackMissing(trackId, rackId), before);
            // Polling lets the isolation host reconcile its workers with the changed project right
            // away.
            if (instrument.RunsIsolated) PollIsolatedDevices();
        }
        public ulong SetRackChainInstrument(ulong trackId, ulong rackId, ulong chainId, string type,
            string? name = null, bool isolated = false) {
            // Isolation is checked first, before any track or rack lookup, and only plug-in types
            // pass.
            if (isolated && (string.IsNullOrWhiteSpace(type) || !DeviceTypes.IsPlugin(type)))
                throw new ArgumentException("Only external instruments can run in a separate process.");
            RequireMidiTrack(trackId);
            DeviceRackModel rack = RequireRack(trackId, rackId);
            RackChainModel chain = rack.Chains.Find(c => c.Id == chainId) ?? throw new ArgumentException("Choose a parallel rack branch.");
            // Branch instruments are allowed only once the track itself has no instrument.
            if (Project.FindTrack(trackId).Instrument is not null)
                throw new ArgumentException("Group the current instrument and make that rack parallel first.");
            // An empty type means clear the branch instrument, so it skips type validation.
            if (type.Length > 0) {
                var builtIn = DeviceTypes.FindBuiltIn(type);
                if ((builtIn is null || builtIn.Category != DeviceCategory.Instrument) && !DeviceTypes.IsPlugin(type))
                    throw new ArgumentException("Choose an instrument type.");
            }
            // The branch's existing instrument is the chain device that has a Source.
            DeviceModel? old = DevicesOf(trackId).FirstOrDefault(d => chain.Devices.Contains(d.Id) && d.Source is not null);
            if (old is not null) {
                DeviceRackModel? nested = RackOfDevice(trackId, old.Id);
                if (nested is null || nested.Id != rackId)
                    throw new ArgumentException("Select the instrument's own nested branch.");
            }
            if (type.Length == 0) {
                if (old is not null) RemoveDevice(trackId, old.Id);
                return 0;
            }
            // The same type keeps the device, its id and its state. Only the isolation flag
            // changes.
            if (old?.Type == type) {
                if (old.Isolated != isolated) SetDeviceIsolated(trackId, old.Id, isolated);
                return old.Id;
            }
            // A replacement reuses the old id so rack and chain membership stay valid.
            ulong id = old?.Id ?? NextInsertId(trackId);
            CapturePluginStates(t => t.Id == trackId, false);
            Project before = Project;
            // Modular types start from their default patch state. Other types start with no state.
            byte[]? modular = ModularCatalog.IsModular(type) ? ModularCatalog.DefaultPatch(type).ToState() : null;
            DeviceModel next = new(id, type, string.IsNullOrWhiteSpace(name) ? DeviceTypes.DefaultName(type) : name.Trim()) {
                Isolated = isolated,
                State = modular,
                Source = new InstrumentModel(type, System.Collections.Immutable.ImmutableDictionary<string, double>.Empty) {
                    Name = name, Isolated = isolated, State = modular,
                },
            };
            // A replacement takes the old position. A new instrument starts at the chain's first
            // device.
            var devices = DevicesOf(trackId); int index = old is not null
                ? devices.FindIndex(d => d.Id == old.Id) : devices.FindIndex(d => chain.Devices.Contains(d.Id));
            // A new instrument goes after the chain's last MIDI effect. For example, with chain
            // devices at 4, 5 (MIDI effect) and 6, it is inserted at 6. If the chain has no device
            // at all, -1 is raised to 0.
            if (old is null) index = Math.Max(index, devices.FindLastIndex(
                d => chain.Devices.Contains(d.Id) && DeviceTypes.FindBuiltIn(d.Type)?.Category == DeviceCategory.MidiEffect) + 1);
            devices = old is not null ? devices.SetItem(index, next) : devices.Insert(index, next);
            // The chain mixer shares the chain's id. It is unmuted when the branch first gets an
            // instrument.
            if (old is null)
                devices = MapList(devices, d => d.Id == chainId ? d with { Params = d.Params.SetItem("mute", 0) } : d);
            DeviceRackModel edited = rack with {
                Devices = [.. rack.Devices.Add(id).Distinct()], InstrumentRack = true,
                Chains = rack.Chains.Replace(chain, chain with { Devices = [.. chain.Devices.Add(id).Distinct()] }),
            };
            // The undo group joins the device change and the automation cleanup into one step.
            using var group = BeginUndoGroup("Set Branch Instrument");
            // The next id stays at least id + 1, so a freshly taken id is never handed out again.
            ChangeDevices(() => UpdateRackDevices(trackId, rack, edited, devices,
                Math.Max(NextInsertId(trackId), id + 1), "Set Branch Instrument"),
                () => _sync.IsDeviceMissing(trackId, id), before);
            // Automation lanes aimed at the replaced device's parameters are dropped, since the
            // new type's parameters differ.
            if (old is not null)
                UpdateAutomation(trackId, ls => ls.RemoveAll(
                    l => l.Target.Kind == AutomationKind.DeviceParam && l.Target.Id == old.Id), "Replace Branch Instrument");
            if (isolated) PollIsolatedDevices();
            return id;
        }
        public void LoadBranchSample(ulong trackId, ulong deviceId, string path, int? pad = null) {
            DeviceModel device = RequireDevice(trackId, deviceId);
            // Without a pad the target must be a sampler or strata source. With a pad it must be a
            // drumrack.
            if (device.Source is not { } source || (pad is null ? source.Type is not ("sampler" or "strata") : source.Type != "drumrack"))
                throw new ArgumentException("Choose a branch Sampler or Drum Rack.");
            if (pad is < 0 or >= 16)
                throw new ArgumentException("Pad must be 0..15.");
            // An empty path clears the sample, which is allowed only for a pad.
            string? sample = path.Length == 0 ? null : Path.GetFullPath(path);
            if (sample is null && pad is null) throw new ArgumentException("Choose an audio file.");
            // The file is loaded before the model changes.
            if (sample is not null) Samples.Load(sample);
            int slot = pad ?? -1;
            InstrumentModel updated = pad is null ? source with { SamplePath = sample }
                : source with { PadSamples = sample is null ? source.PadSamples.Remove(slot) : source.PadSamples.SetItem(slot, sample) };
            bool strata = source.Type == "strata" && sample is not null;
            // A strata sample also sets cloud_source. A pad change strips that pad's synth
            // parameters.
            var parameters = strata ? device.Params.SetItem("cloud_source", 4)
                : pad is null ? device.Params : WithoutPadSynth(device.Params, slot);
            UpdateDevices(trackId, ds => ds.Replace(device, device with { Source = updated, Params = parameters }), "Load Branch Sample");
        }
        public void SwapBranchPads(ulong trackId, ulong deviceId, int from, int to) {
            DeviceModel device = RequireDevice(trackId, deviceId);
            InstrumentModel? source = device.Source;
            if (source?.Type != "drumrack" || from is < 0 or >= 16 || to is < 0 or >= 16)
                throw new ArgumentException("Choose branch Drum Rack pads 0..15.");
            if (from == to) return;
            // Both pads are cleared first so a pad swapped with an empty one ends empty. For
            // example, from 2 to 5 with only pad 2 filled leaves 5 filled and 2 empty.
            var pads = source.PadSamples.Remove(from).Remove(to);
            if (source.PadSample(from) is { } a) pads = pads.SetItem(to, a);
            if (source.PadSample(to) is { } b) pads = pads.SetItem(from, b);
            var parameters = device.Params;
            foreach (string suffix in InstrumentModel.PadParamNames) {
                // Parameter keys are 1-based: pad 0 uses the "p1_" prefix.
                string fromKey = $"p{from + 1}_{suffix}", toKey = $"p{to + 1}_{suffix}";
                parameters = parameters.Remove(fromKey).Remove(toKey);
                // Values are read from the original Params so the first write cannot overwrite the
                // second read.
                if (device.Params.TryGetValue(fromKey, out double value)) parameters = parameters.SetItem(toKey, value);
                if (device.Params.TryGetValue(toKey, out value)) parameters = parameters.SetItem(fromKey, value);
            }
            UpdateDevices(trackId, ds => ds.Replace(device, device with { Params = parameters, Source = source with { PadSamples = pads } }), "Swap Branch Pads");
        }
        /// <summary>
        /// Compensate external-process plugin automation for their reply latency
        /// (default off). Changing it refreshes the isolated plugins' states and
        /// restarts their workers.
        /// </summary>
        public bool IsolationSafeLatency {
            get => _isolationSafeLatency;
            set {
                // Setting the same value does nothing. Without a host the value is only stored.
                if (_isolationSafeLatency == value) return;
                _isolationSafeLatency = value;
                if (_isolationHost is not null) {
                    // States are refreshed before the restart so the workers come back with their
                    // current state.
                    _isolationHost.RefreshStates(null, IsolatedStateTimeout);
                    _isolationHost.RestartAll();
                    RaiseChanged();
                }
            }
        }
        private IsolatedDevices Isolation {
            get {
                if (_isolationHost is not null) return _isolationHost;
                // The host is created on first access and its events are wired only then, so
                // handlers are never attached twice.
                _isolationHost = new IsolatedDevices(_engine, () => FxWorkerHost, () => IsolationSafeLatency);
                _isolationHost.TrackChanged += trackId => _sync.RefreshDevices(trackId);
                _isolationHost.Warning += message => Warning?.Invoke(this, message);
                return _isolationHost;
            }
        }

        private string IsolatedEngineType(ulong trackId, DeviceModel device) =>
            Isolation.EngineType(trackId, device.Id, device.Type);

        private string IsolatedInstrumentType(ulong trackId, InstrumentModel instrument) =>
            Isolation.EngineType(trackId, 0, instrument.Type);

        /// <summary>True while this plugin occupies its engine slot as an isolation placeholder rather than the real plugin.</summary>
        public bool IsIsolatedPlaceholder(ulong trackId, ulong deviceId) =>
            _sync.IsPlaceholder(trackId, deviceId);

        /// <summary>
        /// Reconcile worker connections with the model when the project changed, then
        /// let the host process its queue. No-op once the session is disposed.
        /// </summary>
        public void PollIsolatedDevices() {
            if (IsDisposed) return;
            int version = Isolation.Version;
            // Reference comparison works because a changed project is a new object. Reconcile runs
            // only after a replacement.
            if (!ReferenceEquals(_isolationProject, Project)) {
                _isolationProject = Project;
                Isolation.Reconcile(Project);
            }
            Isolation.Poll();
            // Listeners are notified only when the host's version moved during this poll.
            if (Isolation.Version != version) RaiseChanged();
        }

        public IsolationStatus? DeviceIsolation(ulong trackId, ulong deviceId) =>
            _isolationHost?.Status(trackId, deviceId);

        /// <summary>
        /// Move an external-process plugin between isolated (own process) and
        /// in-process, carrying its state across.
        /// </summary>
        public void SetDeviceIsolated(ulong trackId, ulong deviceId, bool enabled) {
            // Device id 0 stands for the track instrument.
            if (deviceId == 0) { SetInstrumentIsolated(trackId, enabled); return; }
            DeviceModel device = RequireDevice(trackId, deviceId);
            if (enabled && !device.CanIsolate)
                throw new ArgumentException("Only external plug-ins (effects and rack-branch instruments) can run in a separate process.");
            if (device.Isolated == enabled) return;
            byte[]? restored;
            if (enabled) {
                // Live state is read only when the engine slot holds the real plug-in, not the
                // placeholder. Otherwise nothing is restored.
                if (_sync.DeviceSlot(trackId, deviceId) is { } slot && !IsIsolatedPlaceholder(trackId, deviceId)) {
                    restored = ReadState(trackId, slot);
                    IsolatedDevices.RememberParameters(device.Type, _engine.DeviceParameters(trackId, slot, int.MaxValue));
                } else {
                    restored = null;
                }
            } else {
                // Leaving isolation first pulls fresh state from the worker so the cached copy is
                // current.
                Isolation.RefreshStates(t => t == trackId, IsolatedStateTimeout);
                restored = Isolation.CachedState(trackId, deviceId);
            }
            // When nothing was restored, the model's existing state is kept.
            UpdateDevices(trackId, d => MapList(d, x => x.Id == deviceId
                ? x with { Isolated = enabled, State = restored ?? x.State } : x),
                enabled ? $"Run {device.Name} in Separate Process" : $"Run {device.Name} in GAS Music Studio");
            // Polling starts or stops the worker to match the new flag.
            PollIsolatedDevices();
        }

        private void SetInstrumentIsolated(ulong trackId, bool enabled) {
            InstrumentModel instrument = RequireInstrument(trackId);
            if (enabled && !instrument.CanIsolate)
                throw new ArgumentException("Only external instruments can run in a separate process.");
            if (instrument.Isolated == enabled) return;
            byte[]? restored;
            if (enabled) {
                if (_sync.DeviceSlot(trackId, 0) is { } slot && !IsIsolatedPlaceholder(trackId, 0)) {
                    restored = ReadState(trackId, slot);
                    IsolatedDevices.RememberParameters(instrument.Type, _engine.DeviceParameters(trackId, slot, int.MaxValue));
                } else {
                    restored = null;
                }
            } else {
                // Pulls fresh state from the worker before leaving isolation, as for devices.
                Isolation.RefreshStates(t => t == trackId, IsolatedStateTimeout);
                restored = Isolation.CachedState(trackId, 0);
            }
            UpdateTrack(trackId, t => t with {
                Instrument = t.Instrument with { Isolated = enabled, State = restored ?? t.Instrument.State },
            }, enabled ? $"Run {instrument.DisplayName} in Separate Process" : $"Run {instrument.DisplayName} in GAS Music Studio");
            PollIsolatedDevices();
        }

        /// <summary>True while a plugin runs in a separate process and reports a window
        /// (instruments on the synth track included).</summary>
        public bool IsolatedHasEditor(ulong trackId, ulong deviceId) =>
            _isolationHost?.HasEditor(trackId, deviceId) ?? false;

        public async Task OpenIsolatedWindowAsync(ulong trackId, ulong deviceId) {
            if (deviceId == 0) RequireInstrument(trackId);
            else RequireDevice(trackId, deviceId);
            if (!IsolatedHasEditor(trackId, deviceId))
                throw new ArgumentException("The device does not run in a separate process or has no window.");
            // The await can outlive the session, so no warning is raised after disposal.
            if (await Isolation.OpenEditorAsync(trackId, deviceId) is { } error && !IsDisposed)
                Warning?.Invoke(this, $"The plug-in window could not be opened: {error}");
        }

        /// <summary>Close and restart an isolated plugin's worker (to recover from a crash).</summary>
        public void RestartIsolatedDevice(ulong trackId, ulong deviceId) {
            if (deviceId == 0) RequireInstrument(trackId);
            else RequireDevice(trackId, deviceId);
            if (_isolationHost is null || !_isolationHost.Restart(trackId, deviceId))
                throw new ArgumentException("The device does not run in a separate process.");
            RaiseChanged();
        }

        private void RefreshIsolatedStates(Func<TrackModel, bool>? filter, bool master) =>
            _isolationHost?.RefreshStates(id => id == 0
                ? filter is null || master : filter is null || Project.FindTrack(id) is { } track && filter(track), IsolatedStateTimeout);

        // ---- KeyStep -------------------------------------------------

        /// <summary>The KeyStep host. Created on first use so sessions without a
        /// keyboard never touch the MIDI ports.</summary>
        public KeyStepService KeyStep => _keyStep ??= CreateKeyStep(new EngineKeyStepPorts(_engine));

        /// <summary>How this app's clock relates to the KeyStep's MIDI clock jacks.</summary>
        public KeyStepSyncMode KeyStepSync {
            get => _keyStepSync;
            set {
                // There is no equality check: every assignment reapplies the clock output and
                // notifies.
                _keyStepSync = value;
                ApplyKeyStepClock();
                KeyStepChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Auto-map the KeyStep's sixteen knobs.</summary>
        public bool KeyStepKnobs {
            get => _keyStepKnobs;
            set {
                _keyStepKnobs = value;
                // Pickup anchors belong to the previous mapping, so they are cleared.
                _keyStepPickups.Clear();
                SyncMidiMappings();
                KeyStepChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>The Macro Rack the KeyStep's sixteen knobs target: the user's explicit
        /// choice, or, when left unset, the first device of the selected track's
        /// controller chain.</summary>
        public (ulong TrackId, ulong RackId)? KeyStepKnobDevice {
            get {
                if (KeyStepKnobOverride is (ulong trackId, ulong rackId) pin)
                    return pin;
                if (SelectedTrackId is not ulong selected
                    || ControllerDeviceChain(selected) is not { Count: > 0 } chain)
                    return null;
                // Without a pin, the knobs target the first controller device of the selected
                // track.
                return (selected, chain[0]);
            }
        }

        /// <summary>The device the sixteen knobs were explicitly pinned to, or null.</summary>
        public (ulong TrackId, ulong RackId)? KeyStepKnobOverride {
            get {
                if (_keyStepKnobOverride is not (ulong trackId, ulong rackId))
                    return null;
                // A pin does not survive its target disappearing, nor a change of
                // project generation: a stale pin left in place could re-aim the
                // knobs at an unrelated rack of the same ids.
                if (_keyStepKnobOverrideGeneration != ProjectGeneration
                    || FindDeviceModel(trackId, rackId)?.Type != MacroRackType)
                    return null;
                return (trackId, rackId);
            }
        }

        /// <summary>Forget an explicit knob target (and its pickup anchors) so the
        /// surface follows the normal selected-track choice.</summary>
        private void ResetKeyStepKnobOverride() {
            _keyStepPickups.Clear();
            // Pickups are always cleared, but the event fires only if a pin existed.
            if (_keyStepKnobOverride is null) return;
            _keyStepKnobOverride = null;
            KeyStepChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Aim the knobs at the given Macro Rack. Null restores the
        /// selected-track default.</summary>
        public void SetKeyStepKnobDevice((ulong TrackId, ulong RackId)? device) {
            if (device is { } target && FindDeviceModel(target.TrackId, target.RackId)?.Type != MacroRackType)
                throw new ArgumentException("Select a Macro Rack to put under the KeyStep knobs.");
            _keyStepKnobOverride = device;
            // The generation is stored with the pin so a later project generation invalidates it.
            _keyStepKnobOverrideGeneration = ProjectGeneration;
            _keyStepPickups.Clear();   // the pinned device's parameters differ
            KeyStepChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The built-in type id of the device the knobs target, or null.</summary>
        public string? KeyStepKnobDeviceType =>
            KeyStepKnobDevice is { } d ? DeviceType(d.TrackId, d.RackId) : null;

        /// <summary>Point the engine's MIDI clock output at the KeyStep while in
        /// Lead mode; everything else leaves the keyboard's clock jacks silent.</summary>
        private void ApplyKeyStepClock() {
            try {
                // Null silences clock output unless the mode is Lead and the keyboard is
                // connected.
                _engine.SetMidiClockOutput(_keyStepSync == KeyStepSyncMode.Lead && _keyStep?.Connected == true
                    ? _keyStep.OutputId : null);
            } catch (Exception e) when (e is EngineException or ArgumentException) {
                // Best effort: the keyboard may be gone; keep the selection for later.
                Warning?.Invoke(this, "KeyStep MIDI Clock: " + e.Message);
            }
        }

        private IReadOnlyList<MidiSource> KeyStepKnobSources() {
            // Knob mapping off or keyboard disconnected yields no sources.
            if (!_keyStepKnobs || _keyStep is not { Connected: true } keystep)
                return [];
            IReadOnlyDictionary<int, int> settings = keystep.Settings;
            int[] defaults = [16, 17, 18, 19, 74, 71, 76, 77, 73, 75, 79, 72, 80, 81, 82, 83];
            // The channel defaults to 0 when the setting is absent.
            int channel = settings.GetValueOrDefault(24577);
            // Each knob uses its CC from the keyboard settings, or else entry i of the default
            // table.
            return Enumerable.Range(0, 16).Select(i => MidiSource.ControlChange(
                channel, settings.TryGetValue(24584 + i, out int cc) ? cc : defaults[i]))
                .ToList();
        }
    }
}
