using System.Collections.Immutable;
using System.Diagnostics;
using AlsaFen.Core.Controllers;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AlsaFen.Engine;
using Hand = AlsaFen.Core.Controllers.ControllerInput;

namespace AlsaFen.Core;

/// <summary>A live session: one audio engine plus the current project, with undo/redo.</summary>
public sealed partial class DawSession : IDisposable
{
	/// <summary>Installs or removes the script hook for extended (MIDI2/SysEx8) input.</summary>
	internal void SetScriptMidiExtendedListener(Action<MidiExtendedMessage>? listener)
	{
		// The engine capture flips and the revision advances only on a null/non-null transition;
		// replacing one listener with another keeps pending input flowing.
		if ((_scriptMidiExtendedListener is null) != (listener is null))
		{
			_engine.SetMidiExtendedCapture(listener is not null);
			_midiExtendedRevision++;
		}
		_scriptMidiExtendedListener = listener;
	}

	public void ClearMidiExtendedInput()
	{
		_engine.ClearMidiExtendedInput();
		// Bumping the revision stops a poll already in progress from handing on more messages
		// after the clear.
		_midiExtendedRevision++;
	}

	/// <summary>
	/// Hands pending extended input to the script listener one message at a time: at most 32 per
	/// poll and for about 16 ms, stopping early when the project, the capture or the listener changes.
	/// </summary>
	private void PollMidiExtendedInput()
	{
		if (_scriptMidiExtendedListener is null) return;
		uint overflow = _engine.TakeMidiExtendedOverflow();
		if (overflow > 0)
		{
			Warning?.Invoke(this, $"MIDI2/SysEx8 input discarded ({overflow} messages); pending extended input cleared.");
			// Overflow drops this poll entirely; delivery resumes on the next poll.
			return;
		}
		long generation = ProjectGeneration;
		long revision = _midiExtendedRevision;
		long start = Stopwatch.GetTimestamp();
		for (int i = 0; i < 32; i++)
		{
			if (generation != ProjectGeneration || revision != _midiExtendedRevision
				|| _scriptMidiExtendedListener is null) break;
			// One message per read, so a change of project, revision or listener made by the
			// listener itself stops delivery before the next message.
			IReadOnlyList<MidiExtendedMessage> pending = _engine.ReadMidiExtendedInput(1);
			if (pending.Count == 0) break;
			_scriptMidiExtendedListener.Invoke(pending[0]);
			// The time limit is checked after each delivery, so at least one message goes through
			// even when a single call takes longer than 16 ms.
			if (Stopwatch.GetElapsedTime(start).TotalMilliseconds >= 16) break;
		}
	}

	/// <summary>A track device's MIDI source track (null for Tracks and per-clip effects).</summary>
	public ulong? DeviceMidiFrom(ulong trackId, ulong deviceId) =>
		deviceId == 0 || ChannelModel.IsChannelDevice(deviceId)
		|| trackId == 0 ? null : RequireDevice(trackId, deviceId).MidiFrom;

	/// <summary>
	/// Points a track device's notes at another MIDI track's stream (instead of its own notes), or
	/// back to its own notes (null). Device-model only — no graph edit, so the chain keeps playing.
	/// </summary>
	public void SetDeviceMidiFrom(ulong trackId, ulong deviceId, ulong? sourceTrackId)
	{
		if (deviceId == 0 || ChannelModel.IsChannelDevice(deviceId) || trackId == 0)
			throw new ArgumentException(
				"Only an audio effect that plays notes, on a track, takes MIDI from another track.");
		DeviceModel device = Project.FindTrack(trackId)?.Devices.Find(x => x.Id == deviceId)
			?? throw new ArgumentException(
				$"Unknown device id {deviceId} in the track's chain (a Session clip effect plays its own track's notes).");
		if (!DeviceTypes.AcceptsMidiFrom(device.Type))
			throw new ArgumentException(
				DeviceTypes.DefaultName(device.Type) + " does not play notes from another track.");
		if (sourceTrackId is ulong src)
		{
			if (src == trackId)
				throw new ArgumentException("Its own track already plays to it: choose another track.");
			TrackModel? source = Project.FindTrack(src);
			if (source is null || source.Type != TrackType.Midi)
				throw new ArgumentException("Choose a MIDI track as the source of notes.");
		}
		// Setting the same source again records no undo step.
		if (device.MidiFrom == sourceTrackId) return;
		// Routing is not identity: the device keeps its id while its notes change source.
		UpdateDevices(trackId, list => MapList(list, d => d.Id == deviceId
			? d with { MidiFrom = sourceTrackId } : d),
			sourceTrackId is null ? "Remove MIDI From" : "Set MIDI From");
	}

	/// <summary>The MIDI routes of every enabled track's devices that play another track's notes.</summary>
	public static IReadOnlyList<MidiRouteDesc> MidiRoutesOf(Project project) =>
	[
		.. project.Tracks.Where(t => !DisabledTracks.IsOff(project, t))
			.SelectMany(t => t.Devices
				.Where(d => d.MidiFrom.HasValue && DeviceTypes.AcceptsMidiFrom(d.Type))
				.Select(d => new MidiRouteDesc(t.Id, d.Id, d.MidiFrom!.Value))),
	];

	/// <summary>
	/// Tells the engine which track-device MIDI routes to forward notes along (if the set changed).
	/// </summary>
	private void SyncMidiRoutes()
	{
		IReadOnlyList<MidiRouteDesc> routes = MidiRoutesOf(Project);
		// The first sync always sends, since no earlier set exists; afterwards an equal sequence
		// in the same order skips the engine call.
		if (_syncedMidiRoutes is not null && _syncedMidiRoutes.SequenceEqual(routes)) return;
		_engine.SetMidiRoutes(routes);
		_syncedMidiRoutes = routes;
	}
	public bool MidiMapMode { get; private set; }
	public (ulong TrackId, MidiMapTarget Target)? MidiLearnTarget { get; private set; }
	/// <summary>The last source heard in map mode, for identifying an unknown controller.</summary>
	public MidiSource? LastMidiSource { get; private set; }
	/// <summary>All mappings: project state, so one source serves every open copy of a project.</summary>
	public ImmutableList<MidiMapping> MidiMappings => Project.MidiMappings;

	public MidiMapping? FindMidiMapping(ulong trackId, MidiMapTarget target) =>
		Project.MidiMappings.Find(m => m.TrackId == trackId && m.Target == target);

	public MidiMapping? FindMidiMapping(MidiSource source) =>
		Project.MidiMappings.Find(m => m.Source == source);

	public void SetMidiMapMode(bool on)
	{
		if (MidiMapMode == on) return;
		MidiMapMode = on;
		// Leaving map mode also ends any learn in progress.
		if (!on) MidiLearnTarget = null;
		RaiseChanged();
	}

	public void StartMidiLearn(ulong trackId, MidiMapTarget target)
	{
		// Called only for its checks: an invalid target throws before map mode or learn state
		// changes.
		GetMidiMapRange(trackId, target);
		MidiMapMode = true;
		MidiLearnTarget = (trackId, target);
		RaiseChanged();
	}

	public void CancelMidiLearn()
	{
		if (MidiLearnTarget is null) return;
		MidiLearnTarget = null;
		RaiseChanged();
	}

	/// <summary>
	/// A target's natural control range (for the editor and learn). Throws for an unknown track,
	/// parameter or action.
	/// </summary>
	public MidiMapRange GetMidiMapRange(ulong trackId, MidiMapTarget target)
	{
		ArgumentNullException.ThrowIfNull(target);
		if (target.IsGlobal)
		{
			if (trackId != 0)
				throw new ArgumentException($"'{target}' is a global control; use trackId 0.");
			// Tempo runs 20..999 continuous; every other global control is an on/off toggle.
			return target.Kind == MidiMapKind.Tempo ? new(20, 999, false, false)
				: new(0, 1, true, true);
		}
		if (target.Kind == MidiMapKind.Param)
		{
			if (target.Param is null)
				throw new ArgumentException("A parameter target needs an automation target.");
			(double min, double max, bool stepped) = AutomationRange(trackId, target.Param);
			bool toggle = target.Param.Kind == AutomationKind.DeviceParam
				&& DeviceParameters(trackId, target.Param.Id).FirstOrDefault(
					p => p.Id == target.Param.Param)?.Kind == DeviceParamKind.Toggle;
			return new(min, max, toggle, stepped);
		}
		if (target.Kind != MidiMapKind.DeviceAction)
		{
			TrackModel track = Project.FindTrack(trackId)
				?? throw new ArgumentException($"Unknown track id {trackId}.");
			if (target.Kind == MidiMapKind.Arm && !track.HasClips)
				throw new ArgumentException("Only audio and MIDI tracks can be armed.");
			return new(0, 1, true, true);
		}
		// A device action is fired, never set to a position: an unknown looper or action is
		// refused here, beneath every MapMidi caller.
		LooperDevice(trackId, target.Param?.Id ?? 0);
		if (LooperLayout.Parse(target.Param?.Param) is null)
			throw new ArgumentException($"Unknown Looper action '{target.Param?.Param}'.");
		return new(0, 1, true, true);
	}

	/// <summary>
	/// Binds a source to a target (replacing any earlier holder of either), with its learn range.
	/// Omitted bounds become the control's whole natural travel.
	/// </summary>
	public void MapMidi(MidiSource source, ulong trackId, MidiMapTarget target,
		double? min = null, double? max = null)
	{
		ArgumentNullException.ThrowIfNull(source);
		if (!source.IsValid)
			throw new ArgumentException("MIDI source needs a channel 1..16 and a number 0..127.");
		MidiMapRange natural = GetMidiMapRange(trackId, target);
		(double low, double high) = natural.Toggle
			? (natural.Min, natural.Max) : DefaultMidiRange(target, natural);
		low = ClampMappingValue(min ?? low, natural);
		high = ClampMappingValue(max ?? high, natural);
		MidiMapping mapping = new(source, trackId, target, low, high);

		ImmutableList<MidiMapping> mappings = Project.MidiMappings;
		// An identical mapping already present records no undo step.
		if (mappings.Contains(mapping)) return;
		// One source drives one target and one target has one source: both earlier holders are
		// removed before the new binding is added.
		ImmutableList<MidiMapping> rest = mappings.RemoveAll(
			m => m.Source == source || (m.TrackId == trackId && m.Target == target));
		Update(p => p with { MidiMappings = rest.Add(mapping) }, "Map MIDI");
	}

	public void SetMidiMappingRange(MidiSource source, double min, double max)
	{
		MidiMapping mapping = FindMidiMapping(source)
			?? throw new ArgumentException($"{source} is not mapped.");
		MidiMapRange natural = GetMidiMapRange(mapping.TrackId, mapping.Target);
		if (natural.Toggle) throw new ArgumentException("A toggle mapping has no range.");
		if (!double.IsFinite(min) || !double.IsFinite(max))
			throw new ArgumentException("Range must be finite numbers.");
		MidiMapping changed = mapping with
		{
			Min = ClampMappingValue(min, natural),
			Max = ClampMappingValue(max, natural),
		};
		Update(p => p with { MidiMappings = p.MidiMappings.Replace(mapping, changed) },
			"Set MIDI Mapping Range");
	}

	public void UnmapMidi(MidiSource source)
	{
		MidiMapping mapping = FindMidiMapping(source)
			?? throw new ArgumentException($"{source} is not mapped.");
		Update(p => p with { MidiMappings = p.MidiMappings.Remove(mapping) }, "Remove MIDI Mapping");
	}

	/// <inheritdoc cref="UnmapMidi(MidiSource)"/>
	public void UnmapMidi(ulong trackId, MidiMapTarget target)
	{
		MidiMapping? mapping = FindMidiMapping(trackId, target);
		if (mapping is not null) UnmapMidi(mapping.Source);
	}

	/// <summary>
	/// Installs or removes the script MIDI hook. Switching it on or off also switches the engine's
	/// capture and forgets the forwarded-note and sustain sets.
	/// </summary>
	internal void SetScriptMidiInterceptor(Func<MidiMessage, bool>? interceptor)
	{
		bool changed = (_scriptMidiInterceptor is null) != (interceptor is null);
		_scriptMidiInterceptor = interceptor;
		// Capture and the latched sets change only when the hook appears or disappears; swapping
		// one hook for another keeps them.
		if (!changed) return; // only on an actual capture transition
		_engine.SetScriptMidiCapture(interceptor is not null);
		_scriptForwardedNotes.Clear();
		_scriptSustain.Clear();
	}

	/// <summary>
	/// Drains and acts on captured MIDI: controller surfaces first, then the script hook, learn
	/// and mappings, then forwarding to the script's track device.
	/// </summary>
	public void PollMidiInput()
	{
		FlushParameterUsageIfDue();
		PollMidiSystemInput();
		PollMidiExtendedInput();
		Controllers.Scan(false);
		bool scripting = _scriptMidiInterceptor is not null;
		if (scripting)
		{
			uint captureOverflow = _engine.TakeMidiCaptureOverflow();
			if (captureOverflow > 0)
			{
				// Forwarding resumed after lost note-offs: panic first, so no voice sits
				// waiting on a release that will never come.
				_engine.ReadMidiInput();
				_engine.Panic();
				_scriptForwardedNotes.Clear();
				_scriptSustain.Clear();
				Warning?.Invoke(this, $"Script MIDI input overflow ({captureOverflow} messages); pending input discarded and voices released.");
				return;
			}
		}
		IReadOnlyList<MidiMessage> messages = _engine.ReadMidiInput();
		PollKeyStep(messages);
		foreach (MidiMessage message in messages)
		{
			// A released source drops the notes and sustain it latched, up to and including
			// its released generation.
			if (message.IsSourceReleased)
			{
				// Generations up to the released one are cleared, so a source that reconnected
				// under the same id keeps only its newer latches.
				_scriptForwardedNotes.RemoveWhere(k =>
					k.Src == message.SourceId && k.Gen <= message.SourceGeneration);
				_scriptSustain.RemoveWhere(k =>
					k.Src == message.SourceId && k.Gen <= message.SourceGeneration);
				continue;
			}
			if (KeyStepKnob(message)) continue;
			// Controller surfaces get first crack; handled events stop here.
			Hand handled = Controllers.Route(message);
			if (handled != Hand.NotHandled) continue;
			if (!scripting) { HandleMappedMidiInput(message); continue; }
			// A null interceptor counts as not hooked, so the message falls through to mappings
			// and may be forwarded.
			bool hooked = _scriptMidiInterceptor?.Invoke(message) ?? false;
			(string Src, ulong Gen, int Ch, byte Note) noteKey = (message.SourceId,
				message.SourceGeneration, message.Channel, message.Data1);
			(string Src, ulong Gen, int Ch) susKey =
				(message.SourceId, message.SourceGeneration, message.Channel);
			// The release of a note or sustain this session forwarded always follows it.
			bool heldForward = (message.IsNoteOff && _scriptForwardedNotes.Remove(noteKey))
				|| (message.IsControlChange && message.Data1 == 64
					&& message.Data2 < 64
					&& _scriptSustain.Remove(susKey));
			if (!hooked) HandleMappedMidiInput(message);
			// A mapped source is never forwarded, whether or not the mapping applied, so a knob
			// bound to a control does not also play the device.
			bool mapped = MidiSource.Of(message) is { } mapKey && FindMidiMapping(mapKey) is not null;
			// Otherwise only what neither the hook nor a mapping took is forwarded, and nothing
			// while in map mode.
			if (heldForward || (!hooked && !mapped && !MidiMapMode))
			{
				// A failed forward forgets the latched sets and warns instead of throwing.
				// A rejected event is never latched: its note-off must not forward either,
				// or the engine would see an orphan release.
				try
				{
					_engine.ForwardScriptMidi(message);
				}
				catch (EngineException ex)
				{
					_scriptForwardedNotes.Clear();
					_scriptSustain.Clear();
					Warning?.Invoke(this, "Script MIDI routing: " + ex.Message);
					// Returning skips the remaining messages of this poll and the controller
					// refresh.
					return;
				}
				// A note or sustain is latched only after a successful forward; on failure the
				// loop returns before this, so its later release stays unforwarded.
				if (message.IsNoteOn) _scriptForwardedNotes.Add(noteKey);
				if (message.IsControlChange && message.Data1 == 64
					&& message.Data2 >= 64)
					_scriptSustain.Add(susKey);
			}
		}
		Controllers.Refresh();
	}

	/// <summary>
	/// Handles one incoming MIDI message: the script hook first, then a learn-mode bind or a
	/// mapping. Anything else is dropped silently.
	/// </summary>
	public void HandleMidiInput(MidiMessage message)
	{
		// The script interceptor, when installed, gets first look; consumed messages stop here.
		if (!(_scriptMidiInterceptor?.Invoke(message) ?? false)) HandleMappedMidiInput(message);
	}

	private void HandleMappedMidiInput(MidiMessage message)
	{
		MidiSource? source = MidiSource.Of(message);
		if (source is null) return; // not a mappable source
		bool actionEvent = message.IsControlChange || message.IsNoteOn;
		// Only control changes and note-ons update the last source; note-offs would otherwise
		// overwrite the key just pressed.
		if (actionEvent && !source.Equals(LastMidiSource))
		{
			LastMidiSource = source;
			// Only map mode shows the latest source.
			if (MidiMapMode) RaiseChanged();
		}
		if (MidiMapMode)
		{
			if (actionEvent && MidiLearnTarget is { } learn)
			{
				// Learn stays active after a successful bind, so each new source pressed rebinds
				// the same target; only a failed bind ends learn.
				try { MapMidi(source, learn.TrackId, learn.Target); }
				catch (ArgumentException ex)
				{
					MidiLearnTarget = null;
					Warning?.Invoke(this, ex.Message);
					RaiseChanged();
				}
			}
			// In map mode incoming controls never drive their targets.
			return;
		}
		if (!actionEvent || FindMidiMapping(source) is not { } mapping) return;
		try { ApplyMidiControl(mapping, message); }
		catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or EngineException)
		{
			Warning?.Invoke(this, "MIDI " + source.Display + ": " + ex.Message);
		}
	}

	private void ApplyMidiControl(MidiMapping mapping, MidiMessage message)
	{
		MidiMapRange natural = GetMidiMapRange(mapping.TrackId, mapping.Target);
		bool controller = message.IsControlChange;
		if (natural.Toggle)
		{
			// On a toggle, a controller only acts on its press half (value 64 and up); the release
			// half is ignored so one button press flips once. A note-on always flips.
			if (controller && message.Data2 < 64) return;
			SetMidiTarget(mapping, CurrentMidiValue(mapping) >= 0.5 ? 0 : 1);
			return;
		}
		double value;
		if (controller)
		{
			// Maps 0..127 to 0..1 with 64 landing exactly on 0.5: 0..64 over 128 steps, 65..127
			// over 126 more, so 0 gives 0.0, 64 gives 0.5 and 127 gives 1.0.
			double fraction = message.Data2 <= 64 ? message.Data2 / 128.0
				: 0.5 + (message.Data2 - 64) / 126.0;
			// Interpolation runs in the mapping's position space, not raw value, so a curved
			// control such as volume travels evenly; Min above Max inverts the direction.
			double from = Position(mapping, mapping.Min), to = Position(mapping, mapping.Max);
			value = FromPosition(mapping, from + (to - from) * fraction);
		}
		else
		{
			double mid = (mapping.Min + mapping.Max) / 2;
			// A note toggles between the range ends: it jumps to Max while the current value is
			// below the midpoint, else to Min; with an inverted range the comparison flips so the
			// same rule holds.
			bool up = mapping.Max >= mapping.Min ? CurrentMidiValue(mapping) < mid
				: CurrentMidiValue(mapping) > mid;
			value = up ? mapping.Max : mapping.Min;
		}
		if (natural.Stepped) value = Math.Round(value);
		SetMidiTarget(mapping, value);
	}

	private void SetMidiTarget(MidiMapping mapping, double value)
	{
		MidiMapTarget target = mapping.Target;
		ulong trackId = mapping.TrackId;
		switch (target.Kind)
		{
			case MidiMapKind.Play:
				// Transport toggles only when the wanted state differs from the engine's, so a
				// repeated press or a held value does not flip play back.
				if (_engine.GetTransportState().Playing != value >= 0.5) TogglePlay();
				return;
			case MidiMapKind.Record:
				if (_engine.GetTransportState().Recording != value >= 0.5) ToggleRecord();
				return;
			case MidiMapKind.Metronome:
				SetMetronome(value >= 0.5);
				return;
		}
		// Events from one mapping in quick succession share one undo step: [mapping, time, burst].
		long now = Stopwatch.GetTimestamp();
		// A new burst starts when the mapping changes or more than MidiBurstGap ticks passed since
		// its last event; a fast knob sweep thus undoes as one step.
		if (_lastMidiControl is not { } last || last.Mapping != mapping
			|| now - last.Tick > MidiBurstGap) _midiBurst++;
		_lastMidiControl = (mapping, now, _midiBurst);
		using IDisposable undo = BeginUndoGroup("MIDI Control", (mapping.Source, _midiBurst));
		using IDisposable _ = UserTouch();
		switch (target.Kind)
		{
			case MidiMapKind.Tempo:
				SetTempo(value, true);
				break;
			case MidiMapKind.Loop:
				SetLoop(value >= 0.5);
				break;
			case MidiMapKind.Mute:
				SetTrackMute(trackId, value >= 0.5);
				break;
			case MidiMapKind.Solo:
				SetTrackSolo(trackId, value >= 0.5);
				break;
			case MidiMapKind.Arm:
				SetTrackArm(trackId, value >= 0.5);
				break;
			case MidiMapKind.DeviceAction:
				// GetMidiMapRange proved the action is known; firing cannot miss now.
				if (LooperLayout.Parse(target.Param!.Param) is { } mapped)
					LooperAction(trackId, target.Param.Id, mapped);
				break;
			case MidiMapKind.Param when target.Param!.Kind == AutomationKind.Volume:
				if (trackId == 0) SetMasterVolume(value); else SetTrackVolume(trackId, value);
				break;
			case MidiMapKind.Param when target.Param!.Kind == AutomationKind.Pan:
				if (trackId == 0) SetMasterPan(value); else SetTrackPan(trackId, value);
				break;
			case MidiMapKind.Param when target.Param!.Kind == AutomationKind.Send:
				SetSend(trackId, target.Param.Id, value);
				break;
			case MidiMapKind.Param when target.Param!.Kind == AutomationKind.DeviceParam:
				AutomationTarget param = target.Param!;
				// A non-return track's own mix-space position moves through MidiMoveMixSpace.
				if (trackId != 0 && param.Param is "azimuth" or "distance" or "height" or "width"
					&& Project.FindTrack(trackId) is { IsReturn: false }
					&& MixSpaceDevice(trackId)?.Id == param.Id)
					MidiMoveMixSpace(trackId, param.Param, value);
				else SetDeviceParam(trackId, param.Id, param.Param, value);
				break;
		}
	}

	private double CurrentMidiValue(MidiMapping mapping)
	{
		ulong trackId = mapping.TrackId;
		TrackModel? track = Project.FindTrack(trackId);
		switch (mapping.Target.Kind)
		{
			case MidiMapKind.Tempo:
				return Project.Tempo;
			case MidiMapKind.Play:
				return _engine.GetTransportState().Playing ? 1 : 0;
			case MidiMapKind.Record:
				return _engine.GetTransportState().Recording ? 1 : 0;
			case MidiMapKind.Metronome:
				return _transportSettings.Metronome ? 1 : 0;
			case MidiMapKind.Loop:
				return Project.Loop.Enabled ? 1 : 0;
			case MidiMapKind.Mute:
				return track?.Mute == true ? 1 : 0;
			case MidiMapKind.Solo:
				return track?.Solo == true ? 1 : 0;
			case MidiMapKind.Arm:
				return track?.Arm == true ? 1 : 0;
			case MidiMapKind.DeviceAction:
				// An action has no state, so a note always finds it below the midpoint.
				return 0; // an action has no level; Value must stay parameter-shaped
		}
		return mapping.Target.Param!.Kind switch
		{
			AutomationKind.Volume => trackId == 0 ? Project.Master.VolumeDb : track?.VolumeDb ?? 0,
			AutomationKind.Pan => trackId == 0 ? Project.Master.Pan : track?.Pan ?? 0,
			AutomationKind.Send => track?.SendDb(mapping.Target.Param!.Id) ?? -70,
			_ => GetDeviceParam(trackId, mapping.Target.Param!.Id, mapping.Target.Param!.Param),
		};
	}
}
