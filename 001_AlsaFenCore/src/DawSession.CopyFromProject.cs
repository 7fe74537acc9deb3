using System.Collections.Immutable;
using System.Globalization;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AlsaFen.Core.Modular;
using AlsaFen.Core.Music;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;

namespace AlsaFen.Core;

/// <summary>
/// Owns the current project, audio engine, and undoable editing commands.
/// </summary>
public sealed partial class DawSession : IDisposable
{
	/// <summary>
	/// Loads a saved preset onto a built-in device: its parameters, and the state that a
	/// modular, convolution, room-correction or Match EQ device keeps beside them.
	/// Plug-ins keep their own presets and are refused.
	/// </summary>
	public void ApplyDevicePreset(ulong trackId, ulong deviceId, string presetId)
	{
		var type = DeviceType(trackId, deviceId);
		if (DeviceTypes.IsPlugin(type))
			throw new ArgumentException("Presets are available for built-in devices; plug-ins keep their own presets.");
		var preset = DevicePresets.Find(type, presetId)
			?? throw new ArgumentException("Preset not found for this device.");
		var parameters = DeviceParameters(trackId, deviceId);
		var current = deviceId == 0 ? RequireInstrument(trackId).Params : RequireDevice(trackId, deviceId).Params;
		var values = current.ToBuilder();
		var tempo = PresetTempo;
		foreach (var info in parameters)
		{
			// Parameters kept by the preset rules hold their current value and are neither read
			// from the preset nor automated.
			if (DevicePresetRules.Keeps(info.Id, info.Unit)) continue;
			var beats = preset.Beats.TryGetValue(info.Id, out var b) ? b : (double?)null;
			// A missing or non-finite stored value falls back to the parameter default.
			var stored = preset.Params.TryGetValue(info.Id, out var v) && double.IsFinite(v) ? v : info.DefaultValue;
			// A beat length in the preset wins over the stored value and is turned into the unit
			// at the current tempo before clamping to the parameter range.
			var value = Math.Clamp(beats is { } own ? TempoKeyTables.FromBeats(own, tempo, info.Unit) : stored, info.Min, info.Max);
			// Stepped and switch parameters take whole values after clamping.
			if (info.Kind != DeviceParamKind.Continuous) value = Math.Round(value);
			// Only values that really change touch automation, so unchanged parameters leave their
			// automation lanes alone.
			if (Math.Abs((current.TryGetValue(info.Id, out var now) ? now : info.DefaultValue) - value) > 1e-12)
				TouchAutomated(trackId, AutomationTarget.Device(deviceId, info.Id), value);
			values[info.Id] = value;
		}
		// A strata device is re-keyed to the project's root note and scale after the preset values
		// are set.
		var next = type == "strata" ? StrataKey.Follow(values.ToImmutable(), Project.RootNote, Project.Scale) : values.ToImmutable();
		var load = new DeviceEdit("Load Preset", next, preset.Patch is { } code && ModularCatalog.IsModular(type)
				? ModularPatch.Parse(code).ToState()
				: preset.Patch is { } clip && ConvolutionImpulse.Is(type) ? ConvolutionImpulse.ToState(clip) : null);

		// A room-correction preset carries its text, which is processed at this session's rate.
		if (preset.Patch is { } calibration && IsRoomCorrection(type))
		{
			var full = AudioEngine.ProcessRoomCorrection(calibration, RoomRate, false);
			load = load with { Patch = System.Text.Encoding.UTF8.GetBytes(full) };
		}

		// A Match EQ preset carries its captured state as text.
		if (preset.Patch is { } match && IsMatchEq(type))
			load = load with { Patch = MatchEqState.Parse(match).ToState() };

		// Device id 0 addresses the track's instrument; channel devices have their own update
		// path.
		if (deviceId == 0)
			UpdateTrack(trackId, track => track with { Instrument = load.Apply(track.Instrument) }, "Load Preset");
		else if (ChannelModel.IsChannelDevice(deviceId))
			UpdateChannel(trackId, deviceId, d => (DeviceModel)load.Apply(d), "Load Preset");
		else
			UpdateDevices(trackId, list => MapList(list, d => d.Id != deviceId ? d : (DeviceModel)load.Apply(d)), "Load Preset");
	}

	/// <summary>The tempo a tempo-synced parameter reads: the tempo map at the engine's current
	/// transport beat, with the project tempo as its fallback.</summary>
	public double PresetTempo => Project.TempoMap.BpmAt(_engine.GetTransportState().Beat, Project.Tempo);

	/// <summary>
	/// The factory tempo preset this device was loaded from, when there is one.
	/// Instruments and channel devices have none.
	/// </summary>
	public DevicePreset? TempoPresetOf(ulong trackId, ulong deviceId)
	{
		// Instruments and channel devices are never loaded from a tempo preset, so they have none.
		if (deviceId == 0 || ChannelModel.IsChannelDevice(deviceId)) return null;
		var device = RequireDevice(trackId, deviceId);
		// Matched by name within the device type.
		return PresetsFor(device.Type).FirstOrDefault(p => p.FollowsTempo && !p.IsUser && p.Name == device.Name);
	}

	/// <summary>
	/// Sets a device's tempo-synced parameters to what its tempo preset means at the current
	/// tempo; every other parameter keeps its value.
	/// </summary>
	public void ResyncDeviceTempo(ulong trackId, ulong deviceId)
	{
		var preset = TempoPresetOf(trackId, deviceId) ?? throw new ArgumentException("The device was not loaded from a tempo preset.");
		var tempo = PresetTempo;
		var values = RequireDevice(trackId, deviceId).Params.ToBuilder();
		// Only parameters the preset stores as beats change; the rest keep their current values.
		foreach (var info in DeviceParameters(trackId, deviceId).Where(i => preset.Beats.ContainsKey(i.Id)))
		{
			var value = Math.Clamp(TempoKeyTables.FromBeats(preset.Beats[info.Id], tempo, info.Unit), info.Min, info.Max);
			TouchAutomated(trackId, AutomationTarget.Device(deviceId, info.Id), value);
			values[info.Id] = value;
		}
		var next = values.ToImmutable();
		UpdateDevices(trackId, list => MapList(list, d => d.Id != deviceId ? d : d with { Params = next }), $"Re-sync {preset.Name} to {tempo:0.##} BPM");
	}

	/// <summary>
	/// A short note of what loading a tempo preset will give at the current tempo.
	/// Null for a preset that does not follow the tempo.
	/// </summary>
	public string? PresetTempoHint(DevicePreset preset)
	{
		if (!preset.FollowsTempo) return null;
		var tempo = PresetTempo;
		// The hint shows the longest beat value, for example the delay with the most beats; a
		// tempo preset is expected to hold at least one, since MaxBy on an empty set fails.
		var (id, beats) = preset.Beats.MaxBy(b => b.Value);
		// A parameter the engine does not list is shown in milliseconds.
		var unit = EngineSync.Parameters(preset.DeviceType).FirstOrDefault(p => p.Id == id)?.Unit ?? "ms";
		var value = TempoKeyTables.FromBeats(beats, tempo, unit);
		var rendered = unit == "s" ? value.ToString("0.00", CultureInfo.InvariantCulture) + " s" : TempoKeyTables.Ms(value);
		return rendered + " @ " + tempo.ToString("0.##", CultureInfo.InvariantCulture) + " BPM";
	}

	/// <summary>Saves the current values as a named preset for this device type.</summary>
	public DevicePreset SaveDevicePreset(ulong trackId, ulong deviceId, string name)
	{
		var type = DeviceType(trackId, deviceId);
		if (DeviceTypes.IsPlugin(type))
			throw new ArgumentException("Presets are available for built-in devices; plug-ins keep their own presets.");
		var parameters = DeviceParameters(trackId, deviceId)
			.Where(p => !DevicePresetRules.Keeps(p.Id, p.Unit))
			.ToDictionary(p => p.Id, p => GetDeviceParam(trackId, deviceId, p.Id));
		// Devices whose state lives outside their parameters save it as text beside them.
		var impulse = ModularCatalog.IsModular(type) ? ModularPatchOf(trackId, deviceId).ToText()
			: ConvolutionImpulse.Is(type) ? ConvolutionReference(trackId, deviceId)
			: IsRoomCorrection(type) ? RoomCorrectionText(trackId, deviceId)
			: IsMatchEq(type) && MatchEqOf(trackId, deviceId) is { } h && (h.Reference is not null || h.Input is not null) ? h.ToText()
			: null;
		var pads = type == "drumrack"
			? deviceId == 0 ? RequireInstrument(trackId).PadSamples : RequireDevice(trackId, deviceId).Source?.PadSamples
			: null;
		var result = DevicePresets.Save(type, name, parameters, impulse, pads);
		// Cached preset names for this type are dropped so the new preset appears in lists.
		ForgetPresetNames(type);
		return result;
	}

	/// <summary>Removes one of the user's own presets for a device type.</summary>
	public void DeleteDevicePreset(string type, string presetId)
	{
		DevicePresets.Delete(type, presetId);
		ForgetPresetNames(type);
	}

	/// <summary>
	/// Brings one track, with the tracks under it, from another project into this one and
	/// returns that track's id here. Copying from this same session duplicates the track.
	/// </summary>
	public ulong CopyTrackFrom(DawSession source, ulong trackId)
	{
		// Copying from this same session duplicates, so ids and media stay within one project.
		if (ReferenceEquals(source, this)) return DuplicateTrack(trackId);
		// Fails early for a track the source does not have, before any state is captured.
		source.RequireTrackIndex(trackId);
		return CopyTracksFrom(source, trackId)[0];
	}

	/// <summary>
	/// Brings every track of another project into this one, with its scenes, modulations
	/// and controller mappings, and returns the new track ids.
	/// </summary>
	public IReadOnlyList<ulong> CopyProjectTracksFrom(DawSession source)
	{
		if (ReferenceEquals(source, this)) throw new ArgumentException("Choose a different source project.");
		return CopyTracksFrom(source, null);
	}

	private IReadOnlyList<ulong> CopyTracksFrom(DawSession source, ulong? trackId)
	{
		// Plug-in states are captured first so the copies carry the source's current plug-in
		// settings.
		source.CapturePluginStates();
		var originals = trackId is { } id ? source.Project.Subtree(id) : source.Project.Tracks;
		return CopyTracks(source.Project, originals, trackId is null,
			null, trackId is null ? "Import Project Tracks" : "Copy Track from Project");
	}

	private IReadOnlyList<ulong> CopyTracks(Project sourceProject, IReadOnlyList<TrackModel> originals,
		bool wholeProject, IReadOnlyDictionary<ulong, ulong>? joined, string label, int? insertAt = null)
	{
		joined ??= new Dictionary<ulong, ulong>();
		if (originals.Count == 0) return [];
		var originalIds = originals.Select(t => t.Id).ToHashSet();

		// Ids are issued from the target's own counters, one after the next.
		var nextTrack = Project.NextTrackId;
		var nextClip = Project.NextClipId;
		var nextMod = Project.NextModulationId;
		// Copied tracks get consecutive ids starting at the target's NextTrackId, in source order;
		// tracks already joined keep the id they map to and use no new id.
		var ids = originals.Where(t => !joined.ContainsKey(t.Id)).ToDictionary(t => t.Id, t => nextTrack++);
		var copiedIds = ids.Keys.ToHashSet();
		// Joined entries are added after numbering so parent lookups below resolve to existing
		// tracks, while copiedIds still lists only the newly numbered ones.
		foreach (var (original, copy) in joined) ids[original] = copy;

		// The roots are the copied tracks whose group is not copied with them; every copied track
		// that was not joined to one already here is brought over once.
		var roots = originals.Where(t => !joined.ContainsKey(t.Id)
			&& (sourceProject.ParentGroup(t) is not { } group || !originalIds.Contains(group.Id))).ToList();
		if (roots.Count == 0) return [];

		// A whole project brings all of its scenes; single tracks bring the scenes their
		// session clips and follow actions use.
		var scenes = Project.Scenes;
		var nextScene = Project.NextSceneId;
		var sceneIds = new Dictionary<ulong, ulong>();
		var tracks = originals.Where(t => copiedIds.Contains(t.Id)).ToArray();
		if (wholeProject)
		{
			foreach (var scene in sourceProject.Scenes)
			{
				var copy = nextScene++;
				sceneIds[scene.Id] = copy;
				scenes = scenes.Add(scene with { Id = copy });
			}
		}
		else
		{
			var used = tracks
				.SelectMany(t => t.SessionClips.Keys)
				.Concat(tracks.SelectMany(t => t.SessionClips.Values).SelectMany(s => new[] { s.Follow?.JumpA, s.Follow?.JumpB }).OfType<ulong>())
				.Distinct();
			foreach (var scene in used)
			{
				var index = sourceProject.IndexOfScene(scene);
				// A scene id that the source project no longer has is skipped, and follow jumps to
				// it become null in RemapFollow.
				if (index < 0) continue;
				while (scenes.Count <= index) scenes = scenes.Add(sourceProject.Scenes[scenes.Count] with { Id = nextScene++ });
				sceneIds[scene] = scenes[index].Id;
			}
		}

		// Clip ids are drawn from one counter across timeline, take-lane and session clips, so
		// every copied clip gets a distinct id in enumeration order.
		// Outputs, sends and sidechains that point at tracks brought along follow their copies;
		// the rest point at tracks of the other project and are let go (outputs go to the master).
		ulong? Mapped(ulong source) => ids.TryGetValue(source, out var copy) ? copy : null;
		var copies = tracks.Select(t => t with
		{
			Id = ids[t.Id],
			Output = t.Output is TrackModel.MasterOutput or TrackModel.NoOutput ? t.Output
				: Mapped(t.Output) ?? TrackModel.MasterOutput,
			Sends = t.Sends.Where(kv => ids.ContainsKey(kv.Key)).ToImmutableDictionary(kv => ids[kv.Key], kv => kv.Value),
			Devices = RemapDeviceSources(t.Devices, Mapped),
			Instrument = RemapInstrumentSource(t.Instrument, Mapped),
			Clips = [.. t.Clips.Select(c => c with { Id = nextClip++ })],
			TakeLanes = [.. t.TakeLanes.Select(takeLane => takeLane with
			{
				Clips = [.. takeLane.Clips.Select(c => c with { Id = nextClip++ })],
			})],
			SessionClips = t.SessionClips.ToImmutableDictionary(
				pair => sceneIds.TryGetValue(pair.Key, out var scene) ? scene : pair.Key,
				pair => pair.Value with
				{
					Clip = pair.Value.Clip with { Id = nextClip++ },
					Follow = RemapFollow(pair.Value.Follow, sceneIds),
				}),
		}).ToImmutableList();

		// Media is collected on a scratch project that holds only the copies, so only their files
		// are brought beside this project or the temporary recordings folder.
		var media = ProjectMedia.Collect(Project.CreateDefault() with { Tracks = copies }, ProjectPath ?? _tempRecordings);
		copies = media.Tracks;

		var mods = sourceProject.Modulations
			.Where(m => ids.ContainsKey(m.TargetTrackId) && ids.ContainsKey(m.SourceTrackId))
			.Select(m => m with { Id = nextMod++, TargetTrackId = ids[m.TargetTrackId], SourceTrackId = ids[m.SourceTrackId] })
			.ToImmutableList();
		// Controller mappings come only with a whole project; mapped project targets other than
		// the mixer are dropped, and automation targets are moved to the new track ids.
		var mappings = wholeProject
			? sourceProject.MidiMappings
				.Where(m => ids.ContainsKey(m.TrackId))
				.Select(m => m with { TrackId = ids[m.TrackId] })
				.ToImmutableList()
			: [];

		Update(project =>
		{
			// The copies go in at the given place, else before the returns; returns go at the end,
			// where returns are kept.
			var plain = copies.Where(t => !t.IsReturn).ToList();
			var at = Math.Clamp(insertAt ?? project.ReturnsStart, 0, project.ReturnsStart);
			var placed = project with
			{
				Tracks = project.Tracks.InsertRange(at, plain).AddRange(copies.Where(t => t.IsReturn)),
			};
			return placed with
			{
				Scenes = scenes,
				NextTrackId = Math.Max(nextTrack, project.NextTrackId),
				NextClipId = Math.Max(nextClip, project.NextClipId),
				NextSceneId = Math.Max(nextScene, project.NextSceneId),
				NextModulationId = Math.Max(nextMod, project.NextModulationId),
				Modulations = [.. project.Modulations, .. mods],
				MidiMappings = [.. project.MidiMappings, .. mappings],
			};
		}, label);
		// The first root copied becomes the selection.
		SelectTrack(ids[roots[0].Id]);
		return roots.Select(t => ids[t.Id]).ToArray();
	}

	private static FollowActionModel? RemapFollow(FollowActionModel? follow, IReadOnlyDictionary<ulong, ulong> scenes) =>
		follow is null ? null : follow with
		{
			JumpA = follow.JumpA is { } a && scenes.TryGetValue(a, out var mappedA) ? mappedA : null,
			JumpB = follow.JumpB is { } b && scenes.TryGetValue(b, out var mappedB) ? mappedB : null,
		};

	/// <summary>Brings one clip from another project's timeline and responds with its track and id here.</summary>
	public (ulong TrackId, ulong ClipId) CopyClipFrom(
		DawSession source,
		ulong trackId,
		ulong clipId,
		double beat,
		ulong? toTrackId = null,
		ulong? sceneId = null)
	{
		// Negative, NaN or infinite beats are refused before anything is changed.
		if (!double.IsFinite(beat) || beat < 0) throw new ArgumentException("Destination beat must be nonnegative.");
		var clip = source.RequireEditableClip(trackId, clipId);
		// The destination must hold clips and match the clip kind: MIDI clips need a MIDI track,
		// audio clips an audio track.
		if (toTrackId is { } checkedDestination && (Project.FindTrack(checkedDestination) is not { HasClips: true }
			|| Project.FindTrack(checkedDestination).Type != (clip as MidiClipModel is not null ? TrackType.Midi : TrackType.Audio)))
			throw new ArgumentException("The destination track must match the clip type.");
		if (sceneId is { } checkedScene) RequireScene(checkedScene);
		// A clip going into a scene slot starts at beat 0; on the timeline it starts at the given
		// beat.
		var moved = TransferTempo(clip, source.Project.Tempo) with { Start = sceneId is null ? beat : 0 };

		// The clip travels on a bare copy of its track so its media is collected into this project.
		var source0 = source.Project.FindTrack(trackId) with
		{
			Clips = [moved],
			SessionClips = ImmutableDictionary<ulong, SessionClipModel>.Empty,
			TakeLanes = [],
			Instrument = null,
			Frozen = null,
		};
		var copiedTrack = ProjectMedia.Collect(Project.CreateDefault() with { Tracks = [source0] }, ProjectPath ?? _tempRecordings).Tracks[0];
		moved = copiedTrack.Clips[0];
		// Creating the track and placing the clip fall in one undo group, so a single undo removes
		// both.
		using var _ = BeginUndoGroup("Copy Clip from Project");
		var destination = toTrackId ?? CreateTrack(clip is MidiClipModel ? TrackType.Midi : TrackType.Audio, Project.ReturnsStart);
		var nextClip = Project.NextClipId;
		moved = moved with { Id = nextClip };
		var originalTrack = source.Project.FindTrack(trackId);
		var session = originalTrack.SessionClips.Values.FirstOrDefault(c => c.Clip.Id == clipId);
		// Unwarped audio keeps its real time, so its automation is scaled by the tempo ratio; at
		// 120 BPM here and 60 in the source it stretches by 2.
		var beatsPerSecond = clip is AudioClipModel { IsWarped: false } ? Project.Tempo / source.Project.Tempo : 1;
		// A session clip brings its own automation; a timeline clip takes the enabled, non-empty
		// track lanes sliced to the clip's span.
		var slicedAutomation = session?.Automation
			?? originalTrack.Automation.Where(l => l.Enabled && l.Points.Count > 0).Select(
				l => source.SliceAutomation(trackId, l, clip.Start, clip.End)).ToImmutableList();
		var automation = TransferAutomation(originalTrack, Project.FindTrack(destination), slicedAutomation,
			ReferenceEquals(source, this), beatsPerSecond);
		if (sceneId is { } checkedSlot)
		{
			// Sends are kept only within the same session, because send ids refer to that
			// project's returns; follow actions are cleared in the new slot.
			SetSessionClip(destination, checkedSlot, (session ?? new SessionClipModel(moved))
				with { Clip = moved, Automation = automation, SendsDb = ReferenceEquals(source, this) && session is not null ? session.SendsDb : ImmutableDictionary<ulong, double>.Empty, Follow = null }, "Copy Clip from Project", nextClip + 1);
		}
		else
		{
			PlaceClip(destination, moved, "Copy Clip from Project");
			BakeSessionAutomation(destination, moved.Start, moved.Length, automation);
		}
		if (sceneId is null) SelectClip(destination, moved.Id);
		return (destination, moved.Id);
	}
}
