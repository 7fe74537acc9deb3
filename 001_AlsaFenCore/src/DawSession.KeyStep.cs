using AlsaFen.Core.Controllers;
using AlsaFen.Core.KeyStep;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AlsaFen.Engine;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace AlsaFen.Core;

/// <summary>
/// KeyStep hardware as a session member: its ports, its claim (one session owns it at a time), its
/// scan throttle, and its events. Only the session that holds the claim scans and reports; scanning runs
/// from the poll and from a forced rescan when new ports are set.
/// </summary>
public sealed partial class DawSession : IDisposable
{
	private bool KeyStepKnob(MidiMessage message)
	{
		KeyStepService? hardware = _keyStep;
		if (hardware is null || !hardware.Connected || message.SourceId != hardware.InputId
			|| !message.IsControlChange || !_keyStepKnobs)
			return false;
		IReadOnlyList<MidiSource> knobs = _syncedKeyStepKnobs;
		int slot = -1;
		for (int i = 0; i < knobs.Count; i++)
			if (knobs[i].Channel == message.Channel && knobs[i].Number == message.Data1)
			{
				slot = i;
				break;
			}
		if (slot < 0)
			return false;
		(ulong track, ulong device)? selected = KeyStepKnobDevice;
		if (selected is not (var trackId, var deviceId))
			return true;
		IReadOnlyList<DeviceParamInfo> parameters = ControllerBankParameters(trackId, deviceId);
		// A knob beyond the bank's parameter count, or a slot with no parameter, is still consumed
		// so it cannot fall through to another mapping.
		if (slot >= parameters.Count || parameters[slot] is not { } parameter)
			return true;
		MidiMapTarget target = MidiMapTarget.Device(deviceId, parameter.Id);
		MidiMapping mapping = ControllerMapping(trackId, target, message);
		double controller = ControllerCcPosition(message.Data2);
		double current = ControllerPosition(mapping);
		// Pickup state is kept per knob slot and reset whenever the slot now points at another
		// parameter or track, so a knob that was taken over on one device must be picked up again
		// on the next.
		var state = _keyStepPickups.TryGetValue(slot, out var existing)
			&& existing.Target == target && existing.Track == trackId
			? existing
			: (target, trackId, false, null);
		// Soft pickup: outside Jump mode, a knob more than about 1.5 steps of 127 away from the
		// parameter is ignored until it meets or crosses the current value. With the value at 0.5
		// and the knob at 0.2, nothing is applied until the knob reaches 0.5 or more.
		bool waiting = Controllers.Takeover != ControllerTakeover.Jump && !state.Taken
			&& Math.Abs(controller - current) > 1.5 / 127;
		// A product of zero or less means the previous knob position and this one lie on opposite
		// sides of the current value (or one sits on it), so the knob has swept through it and
		// takes over from here.
		if (!waiting || state.Last is { } last && (last - current) * (controller - current) <= 0)
		{
			state.Taken = true;
			ControllerApply(mapping, message);
		}
		// Remembered even while waiting, because the next message needs the previous position to
		// see whether the value has been crossed.
		state.Last = controller;
		_keyStepPickups[slot] = state;
		return true;
	}

	private void FollowKeyStep(byte status)
	{
		// In Lead mode this session drives the hardware, so the hardware's own transport messages
		// must not start or stop it in turn.
		if (_keyStepSync == KeyStepSyncMode.Lead || !KeyStepFollowTransport)
			return;
		switch (status)
		{
			case MidiStartStatus: Play(); break;
			case MidiContinueStatus: Continue(); break;
			case MidiStopStatus:
				// Stop is sent only while playing, so a Stop from the hardware while idle does not
				// act as a second press of Stop.
				if (GetTransportState().Playing)
					Stop();
				break;
		}
	}
	private void FollowKeyStepTempo()
	{
		if (_keyStepSync != KeyStepSyncMode.Follow || Project.TempoMap.Enabled)
			return;
		if (KeyStepLive.ClockTempo is not { } tempo)
		{
			// When the clock goes away, the time is reset and the burst number moves on, so the
			// next run of tempo changes opens a new undo group instead of merging into the last
			// one.
			if (_keyStepTempoAt != 0)
			{
				_keyStepTempoAt = 0;
				_keyStepTempoBurst++;
			}
			return;
		}
		long now = Stopwatch.GetTimestamp();
		// At most four tempo changes a second, and jitter under 0.05 BPM is ignored, so a drifting
		// clock does not flood the undo history.
		if (now - _keyStepTempoAt < Stopwatch.Frequency / 4 || Math.Abs(Project.Tempo - tempo) < .05)
			return;
		_keyStepTempoAt = now;
		// Updates sharing the same burst key go into one undo group, so a whole tempo sweep undoes
		// in a single step.
		using (BeginUndoGroup("Follow KeyStep Tempo", ("keystep-tempo", _keyStepTempoBurst)))
			SetTempo(Math.Round(tempo, 2));
	}
	/// <summary>True when another open tab holds the hardware.</summary>
	public bool KeyStepInOtherTab { get; private set; }
	/// <summary>Any change to the port list or the link.</summary>
	public event EventHandler? KeyStepChanged;

	/// <summary>Use these ports for the hardware and rescan at once.</summary>
	public void UseKeyStepPorts(IKeyStepPorts ports)
	{
		KeyStep.UsePorts(ports);
		_keyStepPortsSet = true;
		_keyStepNextScan = 0;
		ScanKeyStep(force: true);
	}

	private KeyStepService CreateKeyStep(IKeyStepPorts ports)
	{
		var service = new KeyStepService(ports);
		service.BusyChanged += (_, busy) => SetSystemPump(busy);
		service.Changed += (_, _) => KeyStepChanged?.Invoke(this, EventArgs.Empty);
		return service;
	}

	/// <summary>Seconds on the same clock as a note's <see cref="MidiMessage.ReceivedSeconds"/>.</summary>
	public static double KeyStepClock => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

	/// <summary>
	/// The heartbeat: match ports, read what the hardware sent, drive the clock. Works only while this
	/// session <b>holds</b> the claim.
	/// </summary>
	public void ScanKeyStep(bool force = false)
	{
		if (!KeyStepAutoScan && !_keyStepPortsSet)
			return; // scanning is off in Preferences
		long now = Stopwatch.GetTimestamp();
		if (!force && now < _keyStepNextScan)
			return;
		// The next automatic scan comes two seconds later; a forced scan skips the wait but still
		// pushes the next one back.
		_keyStepNextScan = now + 2 * Stopwatch.Frequency;
		KeyStepService hardware = KeyStep;
		// Explicitly set ports count as held without asking for the claim.
		bool held = _keyStepPortsSet || ClaimKeyStep();
		KeyStepInOtherTab = !held && hardware.Enabled;
		if (!held)
		{
			// Another tab holds the hardware: drop this session's link to its ports.
			if (hardware.Connected)
			{
				// Toggling Enabled around Detect makes the service drop its port link while
				// leaving the hardware enabled, so the other tab still sees it as in use.
				hardware.Enabled = false;
				hardware.Detect();
				hardware.Enabled = true;
			}
			SetDeviceSystemInput(false);
			return;
		}
		// Only a change in the connection resets the live state and pickups, because notes, knob
		// positions and clock belonged to the previous link.
		if (hardware.Detect())
		{
			KeyStepLive.Clear();
			_keyStepPickups.Clear();
			ApplyKeyStepClock();
			SyncMidiMappings();
			ReportControllerChange(hardware.Connected ? hardware.Port + " connected" : "KeyStep disconnected");
		}
		SetDeviceSystemInput(hardware.Connected);
	}

	/// <summary>Take the claim, unless another <i>open</i> tab with the hardware enabled holds it.</summary>
	private bool ClaimKeyStep()
	{
		using Lock.Scope _ = KeyStepClaimLock.EnterScope();
		// A claim held by a disposed tab, by a tab that no longer exists, or by a tab with the
		// hardware disabled is stale and is taken over.
		if (_keyStepOwner is { } owner && owner.TryGetTarget(out var other)
			&& !ReferenceEquals(other, this) && !other.IsDisposed && other.KeyStep.Enabled)
			return false;
		_keyStepOwner = new(this);
		return true;
	}

	/// <summary>Let go, so an open tab can pick the hardware up.</summary>
	internal void ReleaseKeyStep()
	{
		SetDeviceSystemInput(false);
		StopSystemPump();
		using Lock.Scope _ = KeyStepClaimLock.EnterScope();
		// Only the owner may clear the claim, so a tab that never held it cannot release another
		// tab's.
		if (_keyStepOwner is { } owner && owner.TryGetTarget(out var claimant) && ReferenceEquals(claimant, this))
			_keyStepOwner = null;
	}

	private void DispatchDeviceSystemInput(MidiSystemMessage message)
	{
		KeyStepService? hardware = _keyStep;
		if (hardware is null || message.SourceId != hardware.InputId)
			return;
		if (message.IsSysEx)
			hardware.Receive(message.Data.Span);
		else if (message.IsRealTime && message.Status is MidiClockStatus or MidiStartStatus
			or MidiContinueStatus or MidiStopStatus && _keyStepRealTime.Count < MaxChords)
			_keyStepRealTime.Enqueue((message.Status, message.ReceivedSeconds, KeyStepClock));
	}

	/// <summary>
	/// Drain notes, controller changes and real-time messages from the hardware into the live state, follow its
	/// transport and tempo, and report a change.
	/// </summary>
	private void PollKeyStep(IReadOnlyList<MidiMessage> input)
	{
		ScanKeyStep();
		KeyStepService? hardware = _keyStep;
		if (hardware is null || !hardware.Connected)
			return;
		double now = KeyStepClock;
		long revision = KeyStepLive.Revision;
		foreach (MidiMessage message in input)
		{
			if (message.SourceId != hardware.InputId || message.IsSourceReleased)
				continue;
			switch (message.Status & 0xF0)
			{
				case 0x90: KeyStepLive.NoteOn(message.Data1, message.Data2, now); break;
				case 0x80: KeyStepLive.NoteOff(message.Data1, now); break;
				case 0xB0: KeyStepLive.Controller(message.Data1, message.Data2); break;
			}
		}
		while (_keyStepRealTime.TryDequeue(out var clock))
			if (_keyStepSync != KeyStepSyncMode.Lead)
			{
				KeyStepLive.RealTime(clock.Status, clock.Arrived, clock.Now);
				if (clock.Status != MidiClockStatus)
					FollowKeyStep(clock.Status);
			}
		KeyStepLive.Tick(now);
		FollowKeyStepTempo();
		SyncMidiMappings();
		// The event is raised only when the live state changed, comparing the revision taken
		// before draining.
		if (KeyStepLive.Revision != revision)
			KeyStepChanged?.Invoke(this, EventArgs.Empty);
	}

	// ==================================================== pattern <-> clip

	/// <summary>
	/// Copy a pattern's notes into a track's clip. An existing <paramref name="sceneId"/> gives a session
	/// slot; no scene gives an arrangement clip.
	/// </summary>
	public (ulong TrackId, ulong ClipId) KeyStepPatternToClip(KeyStepPattern pattern, ulong trackId,
		ulong? sceneId, double start, string name)
	{
		var (notes, length) = KeyStepClipConverter.ToClip(pattern);
		using var _ = BeginUndoGroup("KeyStep Pattern to Clip");
		ulong clipId = sceneId is { } scene
			? CreateSessionClip(trackId, scene, length)
			: CreateMidiClip(trackId, start, length, name);
		UpdateMidiClip(trackId, clipId,
			c => c with { Notes = notes.Select((n, i) => new NoteModel(i + 1, n.Pitch, n.Start, n.Duration, n.Velocity)).ToImmutableList(), NextNoteId = notes.Count + 1 },
			"KeyStep Pattern to Clip");
		return (trackId, clipId);
	}

	/// <summary>
	/// Read a clip into a pattern; what a clip cannot hold comes from <paramref name="template"/>.
	/// </summary>
	public KeyStepPattern KeyStepClipToPattern(ulong trackId, ulong clipId, KeyStepPattern template)
	{
		MidiClipModel clip = RequireMidiClip(trackId, clipId);
		return KeyStepClipConverter.FromClip(
			clip.Notes.Select(n => new KeyStepClipNote(n.Pitch, n.Start, n.Duration, n.Velocity)),
			clip.Length, template);
	}

	/// <summary>The track's Kick Designer, or the one named by <paramref name="deviceId"/>: the device the batch tools work.</summary>
	private InstrumentModel RequireKick(ulong trackId, ulong deviceId)
	{
		// A device's Source is its instrument record; the device holds the live parameters.
		InstrumentModel instrument;
		if (deviceId != 0)
		{
			DeviceModel device = RequireDevice(trackId, deviceId);
			if (device?.Source is not { } source)
				throw new ArgumentException("Choose a Kick Designer.");
			instrument = source with { Params = device.Params };
		}
		else
			instrument = RequireInstrument(trackId);
		if (instrument.Type != "kick")
			throw new ArgumentException("Choose a Kick Designer: the device is another one.");
		TrackModel? track = Project.FindTrack(trackId);
		if (track is not null && track.IsFrozen)
			throw new ArgumentException("Unfreeze the track before changing its Kick Designer.");
		return instrument;
	}
	/// <summary>A Kick Designer's reference sample path, or null when none is set.</summary>
	public string KickReference(ulong trackId, ulong deviceId = 0) =>
		RequireKick(trackId, deviceId).SamplePath;

	/// <summary>
	/// Decode a sample to mono floats at its own rate. Throws when the file is missing, longer than
	/// <paramref name="maxSeconds"/> or cannot be read.
	/// </summary>
	public (float[] Mono, int SampleRate) ReadMono(string path, double maxSeconds)
	{
		string full = Path.GetFullPath(path);
		if (!File.Exists(full))
			throw new ArgumentException("File not found: " + path);
		var samples = Samples;
		try
		{
			// True means this call loaded the file itself, because the sample library does not
			// hold it already.
			bool loaded = !samples.TryGet(full, out var sample);
			if (loaded)
			{
				ulong handle = samples.Engine.LoadSampleFile(full);
				sample = (handle, samples.Engine.GetSampleInfo(handle));
			}
			try
			{
				var info = sample.Item2;
				if (info.Duration > maxSeconds)
					throw new ArgumentException(FormattableString.Invariant(
						$"Too long for a kick: {Path.GetFileName(full)} is {info.Duration:0.0} s."));
				// A rate of zero is raised to 1 so a caller dividing by it never divides by zero.
				int rate = Math.Max(1, info.SampleRate);
				int frames = (int)info.Frames;
				// Files with more than two channels are mixed from their first two; every channel
				// read adds its share, for example each stereo side at half.
				int channels = Math.Clamp(info.Channels, 1, 2);
				var mono = new float[frames];
				var chunk = new float[Math.Min(frames, 65_536)];
				for (int c = 0; c < channels; c++)
					for (int at = 0; at < frames;)
					{
						var window = chunk.AsSpan(0, Math.Min(chunk.Length, frames - at));
						samples.Engine.ReadFrames(sample.Item1, c, at, window);
						for (int i = 0; i < window.Length; i++)
							mono[at + i] += window[i] / channels;
						// The chunk length is added even on the last, shorter window; that only
						// moves the index past the end, which ends the loop.
						at += chunk.Length;
					}
				return (mono, rate);
			}
			finally
			{
				// Only the handle this loaded: one the library already holds stays.
				if (loaded)
					samples.Engine.ReleaseSample(sample.Item1);
			}
		}
		catch (EngineException failure)
		{
			// Engine failures become ArgumentException, the same kind the other checks throw, so
			// callers handle a single exception type.
			throw new ArgumentException(
				$"The sample cannot be read: {Path.GetFileName(full)} ({failure.Detail})");
		}
	}

	/// <summary>Decompose a drum hit into a pitched body, the body's tail, a click, noise and a clipper.</summary>
	public KickFit AnalyzeKick(string path, KickParams? current = null)
	{
		(float[] mono, int sampleRate) = ReadMono(path, 12);
		try { return KickFitter.Fit(mono, sampleRate, current); }
		catch (KickFitException failure) { throw new ArgumentException(Path.GetFileName(path) + ": " + failure.Message); }
	}

	/// <summary>Deconstruct the reference off the calling thread, then install the fitted sound as one undo step.</summary>
	public async Task<KickDeconstructResult> DeconstructKickAsync(ulong trackId, ulong deviceId, string path,
		CancellationToken cancel = default)
	{
		KickParams current = KickParams.From(RequireKick(trackId, deviceId).Param);
		string full = Path.GetFullPath(path);
		if (!File.Exists(full))
			throw new ArgumentException("File not found: " + path);
		KickFit fit = await Task.Run(() => AnalyzeKick(full, current), cancel);
		// Checked again after the analysis, because Task.Run only observes the token before the
		// work begins and a cancel during the fit must not still apply the result.
		cancel.ThrowIfCancellationRequested();
		ApplyKickFit(trackId, deviceId, full, fit);
		return new(trackId, deviceId, full, fit);
	}

	/// <summary>Apply a deconstruction's sound - parameters, referenced sample, effective playback - as one undo step.</summary>
	public void ApplyKickFit(ulong trackId, ulong deviceId, string referencePath, KickFit fit)
	{
		InstrumentModel instrument = RequireKick(trackId, deviceId);
		var known = EngineSync.Parameters("kick").ToDictionary(p => p.Id);
		var builder = instrument.Params.ToBuilder();
		(string Id, double Value)[] values = [.. fit.Params.Values(), ("follow", 0.0), ("reference", 0.0),
			// Line the reference's onset up with the beat.
			("ref_start", fit.OffsetSeconds * 1000)];
		foreach (var (id, value) in values)
			if (known.TryGetValue(id, out var spec))
			{
				// Fitted values are clamped to each parameter's range; non-number kinds such as
				// switches and choices are rounded to whole steps.
				double v = Math.Clamp(value, spec.Min, spec.Max);
				if (spec.Kind != DeviceParamKind.Number) v = Math.Round(v);
				// Only values that actually change touch automation, so parameters the fit left
				// alone keep their automation.
				if (Math.Abs((instrument.Param(id) ?? spec.DefaultValue) - v) > 1e-12)
					TouchAutomated(trackId, AutomationTarget.Device(deviceId, id), v);
				builder[id] = v;
			}
		SetKick(trackId, deviceId, builder.ToImmutable(), referencePath, DeconstructKickLabel);
	}

	/// <summary>Store the kick's parameters and the reference it points at, as one undo step.</summary>
	private void SetKick(ulong trackId, ulong deviceId,
		System.Collections.Immutable.ImmutableDictionary<string, double> parameters,
		string? reference, string label)
	{
		using var _ = BeginUndoGroup(label);
		if (deviceId == 0)
			UpdateTrack(trackId, t => t with { Instrument = t.Instrument with { Params = parameters, SamplePath = reference } }, label);
		else
			UpdateDevices(trackId, list => MapList(list, d => d.Id == deviceId
				? d with { Params = parameters, Source = d.Source with { SamplePath = reference } } : d), label);
	}

	/// <summary>Forget the reference; the body pitch is kept. False when there was none.</summary>
	public bool ClearKickReference(ulong trackId, ulong deviceId = 0)
	{
		InstrumentModel instrument = RequireKick(trackId, deviceId);
		if (instrument.SamplePath is null)
			return false;
		SetKick(trackId, deviceId, instrument.Params.SetItem("reference", 0.0).SetItem("ref_start", 0.0), null, ClearKickReferenceLabel);
		return true;
	}

	/// <summary>
	/// Move the kick's body tune to a note of the project's key, toward <paramref name="direction"/> when it is
	/// not zero. Refused while Follow Note is on; the result tells when the tune's range stopped it.
	/// </summary>
	public KickTuning TuneKickToKey(ulong trackId, ulong deviceId = 0, int direction = 0)
	{
		InstrumentModel instrument = RequireKick(trackId, deviceId);
		if ((instrument.Param("follow") ?? 0.0) >= 0.5)
			throw new ArgumentException("Follow Note is on: the tail is the played note. Turn it off to tune the kick to the key.");
		// A missing tune is taken as 4, and the value is kept within the tune range 0 to 35.
		int from = (int)Math.Clamp(Math.Round(instrument.Param("tune") ?? 4.0), 0, 35);
		(int target, bool stuck) = KickFitter.TuneToKey(from, Project.RootNote, Math.Sign(direction));
		if (target != from)
		{
			TouchAutomated(trackId, AutomationTarget.Device(deviceId, "tune"), target);
			// One undo step for the knob and the stored parameter.
			SetKick(trackId, deviceId, instrument.Params.SetItem("tune", target), instrument.SamplePath, TuneKickLabel);
		}
		int hz = KickLayout.FirstNote + target;
		return new(target, hz, KickLayout.NoteHz(hz), target - from, stuck);
	}

	/// <summary>What one slot of a track's <i>session</i> arrangement shows right now.</summary>
	public SessionSlotState SlotState(ulong trackId, ulong sceneId)
	{
		TrackModel? track = Project.FindTrack(trackId);
		int scene = Project.IndexOfScene(sceneId);
		if (track is null || !track.HasClips || scene < 0)
			return SessionSlotState.Empty;
		return SlotState(track, sceneId, scene, _engine.GetLauncherState(trackId),
			RecordingSlot == (trackId, sceneId),
			RecordingQueued(_engine.GetTransportState()));
	}

	/// <summary>A scene row as a whole: playing if any of its clips play, active only once all of them play.</summary>
	public SessionSceneState SceneState(ulong sceneId)
	{
		int scene = Project.IndexOfScene(sceneId);
		if (scene < 0)
			return SessionSceneState.Idle;
		// Tracks and launcher states are built in the same order, so index t in one matches index
		// t in the other.
		TrackModel[] tracks = [.. from t in Project.Tracks where t.HasClips select t];
		LauncherState[] states = [.. tracks.Select(t => _engine.GetLauncherState(t.Id))];
		return SceneState(tracks, states, sceneId, scene);
	}

	/// <summary>Whether the track's stop is queued and still waiting - what the stop button asks to cancel.</summary>
	public bool TrackStopQueued(ulong trackId)
	{
		TrackModel? track = Project.FindTrack(trackId);
		return track is not null && track.HasClips && StopQueued(_engine.GetLauncherState(trackId));
	}

	/// <summary>Whether any scene clip plays on the track.</summary>
	public bool TrackPlayingClip(ulong trackId)
	{
		TrackModel? track = Project.FindTrack(trackId);
		return track is not null && track.HasClips && _engine.GetLauncherState(trackId).Playing >= 0;
	}

	/// <summary>
	/// Whether a slot recording has not begun yet: the transport is stopped, counting in, or before the
	/// recording's start.
	/// </summary>
	public bool RecordingQueued(TransportState transport) =>
		_slotRecording is { } recording
		&& (!transport.Playing || transport.CountingIn || transport.Beat < recording.Start - 1e-9);
	/// <summary>Whether a queued launch blinks on at <paramref name="beat"/>: the first half of each beat.</summary>
	public static bool LaunchBlinkPhase(double beat) =>
		double.IsFinite(beat) && beat - Math.Floor(beat) < .5;

	/// <summary>True when the launcher waits to stop a clip that still plays.</summary>
	public static bool StopQueued(LauncherState state) => state.Queued == -1 && state.Playing >= 0;
	/// <summary>A slot's state, from its clip and where the track's launcher says it is - a pure rule, testable without an engine.</summary>
	public static SessionSlotState SlotState(TrackModel track, ulong sceneId, int sceneIndex,
		LauncherState state, bool recording, bool recordingQueued)
	{
		if (!track.HasClips || sceneIndex < 0)
			return SessionSlotState.Empty;
		if (recording)
			return recordingQueued ? SessionSlotState.RecordQueued : SessionSlotState.Recording;
		if (!track.SessionClips.ContainsKey(sceneId))
			return track.Arm ? SessionSlotState.ArmedEmpty : SessionSlotState.Empty;
		// Queued takes priority only when the slot is not already playing; a relaunch of the
		// playing slot still reads as Playing.
		if (state.Queued == sceneIndex && state.Playing != sceneIndex)
			return SessionSlotState.Queued;
		if (state.Playing == sceneIndex)
			return state.Queued == -1 ? SessionSlotState.StopQueued : SessionSlotState.Playing;
		return SessionSlotState.Stopped;
	}
	/// <summary>A scene row's state, from all its tracks - a pure rule.</summary>
	public static SessionSceneState SceneState(ReadOnlySpan<TrackModel> tracks,
		ReadOnlySpan<LauncherState> states, ulong sceneId, int sceneIndex)
	{
		bool active = false, allPlaying = true;
		for (int t = 0; t < tracks.Length; t++)
		{
			TrackModel track = tracks[t];
			if (track is null || !track.HasClips)
				continue;
			LauncherState state = states[t];
			// Any track with this scene queued makes the whole row read as Queued at once, ahead
			// of the play states.
			if (state.Queued == sceneIndex && state.Playing != sceneIndex)
				return SessionSceneState.Queued;
			// Disabled or absent clips are left out of both tests, so they neither make the row
			// active nor keep it from reaching full play.
			if (!track.SessionClips.TryGetValue(sceneId, out var slot) || !slot.Clip.Enabled)
				continue;
			bool playing = state.Playing == sceneIndex;
			active |= playing;
			// A track waiting to stop counts as not fully playing.
			allPlaying &= playing && state.Queued != -1;
		}
		return active
			? allPlaying ? SessionSceneState.Active : SessionSceneState.Playing
			: SessionSceneState.Idle;
	}

	// ==================================================== scene transition planes

	/// <summary>The plane a scene's arrival uses: its own style and span, or the project-wide default.</summary>
	public SceneTransition EffectiveTransition(ulong sceneId) =>
		RequireScene(sceneId).Transition ?? Project.SceneTransition;

	/// <summary>
	/// Store one scene's transition plane, as a single undo step. <c>null</c> clears the scene's own choice,
	/// so arriving follows the project-wide one again.
	/// </summary>
	public void SetSceneTransition(ulong sceneId, SceneTransition? transition)
	{
		SceneModel scene = RequireScene(sceneId);
		if (transition is not null)
			LiveTransitions.Validate(transition);
		if (scene.Transition == transition)
			return;
		Update(p => p with { Scenes = p.Scenes.Replace(scene, scene with { Transition = transition }) },
			SetSceneTransitionLabel);
	}

	/// <summary>Store the project-wide arrival default, as a single undo step.</summary>
	public void SetDefaultSceneTransition(SceneTransition transition)
	{
		LiveTransitions.Validate(transition);
		if (Project.SceneTransition == transition)
			return;
		Update(p => p with { SceneTransition = transition }, SetDefaultTransitionLabel);
	}

	/// <summary>
	/// Whether scene launches are held for a transition. Live state only, not saved with the project.
	/// Changed only through <see cref="SetTransitionHold"/>.
	/// </summary>
	public bool TransitionHold { get; private set; }

	/// <summary>Whether a live transition is scheduled and neither plays nor has been cancelled.</summary>
	public bool IsTransitionPending => _transition is not null;
	/// <summary>The scene a pending transition ends on, or none.</summary>
	public ulong? PendingTransitionSceneId => _transition?.SceneId;

	/// <summary>
	/// What the status surface shows of a live transition, or <c>null</c> when none is scheduled; it tells
	/// whether the transition has started at the current beat.
	/// </summary>
	public LiveTransitionStatus? LiveTransition
	{
		get
		{
			TransitionRun? run = _transition;
			if (run is null)
				return null;
			string name = Project.Scenes.Find(s => s.Id == run.SceneId)?.Name ?? "";
			double beat = _engine.GetTransportState().Beat;
			// A small tolerance marks the transition as started on its exact start beat despite
			// floating-point error.
			return new(run.SceneId, name, run.Style, run.Start, run.End, beat >= run.Start - 1e-9,
				TransitionHold, run.Note);
		}
	}

	/// <summary>
	/// Why the last launch went to the plain queue instead of a transition. <c>null</c> when there was nothing to say.
	/// </summary>
	public string? LiveTransitionNote { get; private set; }

	/// <summary>
	/// Turn the transition hold on or off. Turned on while a plain scene launch is still well ahead, it schedules
	/// a transition to that launch.
	/// </summary>
	public void SetTransitionHold(bool on)
	{
		if (TransitionHold == on)
			return;
		TransitionHold = on;
		if (on && _transition is null && _plainSceneLaunch is (var sceneId, var target, var due)
			&& Project.IndexOfScene(sceneId) == target && _engine.GetTransportState() is { Playing: true } holding
			&& due - holding.Beat > .125)
			// The plain launch is still ahead: run a transition to it after all.
			Schedule(RequireScene(sceneId), target, SceneTransition.Off, holding, due, true);
		// Cleared in every case, so an old plain launch can only be upgraded by the next hold.
		_plainSceneLaunch = null;
		RaiseChanged();
	}

	/// <summary>
	/// Schedule a transition for this launch instead of a plain one. False - plain launch - for the Off style
	/// without a hold, in DJ mode, when not playing, while counting in, without a launch quantization, or when the
	/// arrangement loop wraps before the launch point; <see cref="LiveTransitionNote"/> then tells why.
	/// </summary>
	private bool TryScheduleTransition(SceneModel scene, int index)
	{
		// Any remembered plain launch is forgotten first; a later hold can only upgrade the launch
		// recorded after this one.
		_plainSceneLaunch = null;

		SceneTransition transition = scene.Transition ?? Project.SceneTransition;
		if (transition.Style == SceneTransitionStyle.Off && !TransitionHold)
		{
			// A plain arrival forgets a report left by the attempt before it.
			LiveTransitionNote = null;
			return false;
		}

		TransportState state = _engine.GetTransportState();
		double quantization = Project.LaunchQuantization;
		if (DjEnabled || !state.Playing || state.CountingIn || quantization <= 0)
		{
			LiveTransitionNote = transition.Style == SceneTransitionStyle.Off
				? null : "No " + LiveTransitions.Title(transition.Style) + ": a transition needs the song playing and a launch quantization.";
			return false;
		}
		double due = Boundary(state, quantization);
		// A transition that ran past the loop end would jump back before it arrives.
		if (!LoopKeeps(state.Beat, due))
		{
			LiveTransitionNote = "No " + LiveTransitions.Title(transition.Style) + ": the Arrangement loop wraps before the launch.";
			return false;
		}
		return Schedule(scene, index, transition, state, due, TransitionHold);
	}
}
