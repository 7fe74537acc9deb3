using AlsaFen.Core.Mastering;
using AlsaFen.Core.Model;
using Project = AlsaFen.Core.Model.Project;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
	/// <summary>The placement a track's space has at a beat, with its place automation read in.</summary>
	public MixSpacePlacement MixSpacePlacementAt(ulong trackId, double beat)
	{
		var placement = MixSpacePlacementOf(trackId);

		if (placement.DeviceId is not { } deviceId ||
			Project.FindTrack(trackId) is not { } track)
		{
			return placement;
		}

		var lanes = PlaceLanes(track, deviceId);
		if (lanes.Count == 0) return placement;

		var still = Still(trackId);
		var point = PlaceAt(lanes, still, beat);
		return placement with { Azimuth = point.Azimuth, Distance = point.Distance, Height = point.Height, Width = point.Width };
	}

	/// <summary>Takes a space's automation off. What you placed stays.</summary>
	public void ClearMixSpaceMotion(ulong trackId)
	{
		RequireMixSpaceTrack(trackId);

		if (MixSpaceDevice(trackId) is not { } device ||
			Project.FindTrack(trackId) is not { } track ||
			PlaceLanes(track, device.Id).Count == 0)
		{
			return;
		}

		using var undoGroup = BeginUndoGroup(MixSpaceClearMotionLabel);

		var still = Still(trackId);
		// Writing a single key at beat 0 first pins the static placement before the lanes are
		// emptied.
		AutomateMixSpacePlace(trackId, [new(0, still.Azimuth, still.Distance, still.Height, still.Width)]);

		foreach (var id in PlaceParams)
		{
			SetAutomationPoints(trackId, AutomationTarget.Device(device.Id, id), [], MixSpaceClearMotionLabel);
		}

		// The track is looked up again because the writes above replace it in the project.
		track = Project.FindTrack(trackId);

		// Only enabled lanes with points are cleared, and the value the lane reads is set as the
		// fixed channel value so the level holds.
		if (track.FindLane(AutomationTarget.Volume) is { Enabled: true, Points.Count: > 0 } volume)
		{
			SetAutomationPoints(trackId, AutomationTarget.Volume, [], MixSpaceClearMotionLabel);
			SetTrackVolume(trackId, volume.ValueAt(_engine.GetTransportState().Beat) ?? track.VolumeDb);
		}

		if (track.FindLane(AutomationTarget.Pan) is { Enabled: true, Points.Count: > 0 } pan)
		{
			SetAutomationPoints(trackId, AutomationTarget.Pan, [], MixSpaceClearMotionLabel);
			SetTrackPan(trackId, pan.ValueAt(_engine.GetTransportState().Beat) ?? track.Pan);
		}

		if (MixSpaceRoomTrack is { } room &&
			track.FindLane(AutomationTarget.Send(room.Id)) is { Enabled: true, Points.Count: > 0 } send)
		{
			SetAutomationPoints(trackId, AutomationTarget.Send(room.Id), [], MixSpaceClearMotionLabel);
			SetSend(trackId, room.Id, send.ValueAt(_engine.GetTransportState().Beat) ?? track.SendDb(room.Id));
		}
	}

	/// <summary>The space's static placement, as a place at beat 0.</summary>
	private Place Still(ulong trackId)
	{
		var placement = MixSpacePlacementOf(trackId);
		return new(0, placement.Azimuth, placement.Distance, placement.Height, placement.Width);
	}

	/// <summary>The keyframes a space's place lanes trace, with the ease from each to the next read back.</summary>
	private List<Place> KeyframesOf(ulong trackId)
	{
		if (MixSpaceDevice(trackId) is not { } device ||
			Project.FindTrack(trackId) is not { } track)
		{
			return [];
		}

		var lanes = PlaceLanes(track, device.Id);
		var still = Still(trackId);
		// Points whose curve carries the inner mark are the subdivision frames written between
		// keys, not keys; their beats are gathered so the trace can set them apart.
		var inner = lanes.Values.SelectMany(l => l.Points.Where(p => Math.Abs(p.Curve - InnerMark) < 1e-9).Select(p => p.Beat)).ToHashSet();
		var beats = lanes.Values.SelectMany(l => l.Points.Select(p => p.Beat)).Distinct().Order();
		var traced = beats.Select(beat => PlaceAt(lanes, still, beat) with { Inner = inner.Contains(beat) }).ToList();
		var outer = traced.Where(p => !p.Inner).ToList();
		if (outer.Count == 0) return [];

		// keep only the traced points that change the motion
		var keys = new List<Place> { outer[0] };
		for (var i = 1; i < outer.Count - 1; i++)
		{
			var a = keys[^1];
			var c = outer[i + 1];
			var b = outer[i];
			// The place a straight ease from the last kept key to the next outer point would give
			// at b; a zero-length span falls back to the kept key.
			var sunk = c.Beat > a.Beat ? Lerp(a, c, (b.Beat - a.Beat) / (c.Beat - a.Beat), log: true) : a;

			// A point stays a key when inner frames lie between its neighbours, or when dropping
			// it would move the place beyond these tolerances. Distance is compared as a ratio, so
			// 2 against 2.02 differs by about 0.00995 in log terms.
			if (traced.Any(x => x.Inner && x.Beat > a.Beat && x.Beat < c.Beat) ||
				Math.Abs(sunk.Azimuth - b.Azimuth) > HoldGap ||
				Math.Abs(Math.Log(sunk.Distance / b.Distance)) > InnerMark ||
				Math.Abs(sunk.Height - b.Height) > InnerMark ||
				Math.Abs(sunk.Width - b.Width) > InnerMark)
			{
				keys.Add(b);
			}
		}

		// With a single outer point the first and last are the same key, so it is added only once.
		if (outer.Count > 1) keys.Add(outer[^1]);

		// inner points between two keys are read as the ease between them: a single one holding the first key's place is a hold, anything else smooth
		for (var i = 0; i + 1 < keys.Count; i++)
		{
			var transition = traced.Where(x => x.Inner && x.Beat > keys[i].Beat && x.Beat < keys[i + 1].Beat).ToList();
			if (transition.Count == 0) continue;

			// A hold is written as one inner frame repeating the first key's place, compared
			// within 1e-6 per value.
			var held = transition.Count == 1 &&
				Math.Abs(transition[0].Azimuth - keys[i].Azimuth) < 1e-6 &&
				Math.Abs(transition[0].Distance - keys[i].Distance) < 1e-6 &&
				Math.Abs(transition[0].Height - keys[i].Height) < 1e-6 &&
				Math.Abs(transition[0].Width - keys[i].Width) < 1e-6;

			keys[i] = keys[i] with { Ease = held ? "hold" : "smooth" };
		}

		return keys;
	}

	/// <summary>Writes a space's trajectory: keyframes of this space's own place, run at its beats and eased, through
	/// a fresh build of each place lane. Where <see cref="SetMixSpace"/> paints a single value, this paints the curve.</summary>
	public IReadOnlyList<MixSpaceKeyframe> AutomateMixSpacePlace(
		ulong trackId,
		IReadOnlyList<MixSpaceKeyframe> keyframes,
		bool replace = true,
		double? clearFrom = null)
	{
		RequireMixSpaceTrack(trackId);
		if (keyframes.Count == 0) throw new ArgumentException("Give at least one keyframe.");
		foreach (var keyframe in keyframes)
		{
			foreach (var value in (double?[])[keyframe.Beat, keyframe.Azimuth, keyframe.Distance, keyframe.Height, keyframe.Width])
			{
				if (value is { } number && !double.IsFinite(number)) throw new ArgumentException("Keyframe values must be numbers.");
			}
		}
		if (keyframes.Any(k => k.Beat < 0)) throw new ArgumentException("Keyframes start at beat 0.");
		if (keyframes.Any(k => k.Ease is not null && Array.IndexOf(MixSpaceEases, k.Ease) < 0))
		{
			throw new ArgumentException("An ease is linear, smooth or hold.");
		}

		using var undoGroup = BeginUndoGroup(MixSpaceAutomateLabel);
		var deviceId = EnsureMixSpace(trackId);
		var track = Project.FindTrack(trackId);
		var device = track.Devices.First(d => d.Id == deviceId);

		var still = Still(trackId);
		var oldLanes = PlaceLanes(track, deviceId);
		var existing = new SortedDictionary<double, Place>();
		var peak = keyframes.Max(k => k.Beat);

		// the place already written at a beat, where no kept keyframe comes before it
		Place PlaceBefore(double beat) => oldLanes.Count == 0 ? still with { Beat = beat } : PlaceAt(oldLanes, still, beat);

		if (!replace)
		{
			foreach (var old in KeyframesOf(trackId))
			{
				// With clearFrom set, old keys after it and up to the last new beat are dropped so
				// the new span replaces them; keys at clearFrom itself or beyond the new span
				// survive.
				if (clearFrom is { } clear && old.Beat > clear && old.Beat <= peak) continue;
				existing[old.Beat] = old;
			}
		}

		foreach (var keyframe in keyframes.OrderBy(k => k.Beat))
		{
			// Missing values come from the nearest earlier key already placed, else from the
			// motion traced before this write.
			var before = existing.Where(e => e.Key < keyframe.Beat).Select(e => e.Value).LastOrDefault() ?? PlaceBefore(keyframe.Beat);
			// A keyframe with no ease keeps the ease of an old key at the same beat; "linear" is
			// stored as no ease.
			var ease = keyframe.Ease is null ? existing.GetValueOrDefault(keyframe.Beat)?.Ease :
				keyframe.Ease == "linear" ? null : keyframe.Ease;

			// Values are clamped to the ranges the space accepts: azimuth −90…90, distance 0.5…40,
			// height −2…4, width 0…2.
			existing[keyframe.Beat] = new(
					keyframe.Beat,
					Math.Clamp(keyframe.Azimuth ?? before.Azimuth, -90, 90),
					Math.Clamp(keyframe.Distance ?? before.Distance, 0.5, 40),
					Math.Clamp(keyframe.Height ?? before.Height, -2, 4),
					Math.Clamp(keyframe.Width ?? before.Width, 0, 2)) { Ease = ease };
		}

		// the keys subdivided into the frames the lanes are written with
		var frames = Subdivide([.. existing.Values]);

		// each place parameter's lane gets the frames' values, inner frames marked
		foreach (var id in PlaceParams)
		{
			SetAutomationPoints(trackId, AutomationTarget.Device(deviceId, id),
				frames.Select(f => new AutomationPoint(f.Beat, f.Value(id), f.Inner ? InnerMark : 0)),
				MixSpaceAutomateLabel);
		}

		// Channel volume, pan and room send follow the motion only when the device's on_channel
		// switch is at or above half and a room track exists.
		if (device.Param("on_channel") is >= 0.5 && MixSpaceRoomTrack is { } rover)
		{
			var volume = track.FindLane(AutomationTarget.Volume) is { Enabled: true } v ? v : null;
			var sweep = track.FindLane(AutomationTarget.Pan) is { Enabled: true } p ? p : null;
			// The channel lanes are sampled at every frame beat and at every beat the enabled
			// volume and pan lanes already have, so no existing point is lost.
			var beats = frames.Select(f => f.Beat)
				.Concat((volume?.Points ?? []).Concat(sweep?.Points ?? []).Select(x => x.Beat));

			var points = beats.Distinct().Order().ToList();
			SetAutomationPoints(trackId, AutomationTarget.Volume, points.Select(p => MapOnChannel(AutomationKind.Volume, p, frames, oldLanes, still, track, volume)), MixSpaceAutomateLabel);
			SetAutomationPoints(trackId, AutomationTarget.Pan, points.Select(p => MapOnChannel(AutomationKind.Pan, p, frames, oldLanes, still, track, sweep)), MixSpaceAutomateLabel);

			// A device without a room parameter sends at full wetness.
			var wet = device.Param("room") ?? 1;
			SetAutomationPoints(trackId, AutomationTarget.Send(rover.Id),
				points.Select(p => MapSend(p, frames, oldLanes, still, track, wet)), MixSpaceAutomateLabel);
		}

		// Mirrored and following spaces are updated after this space's lanes are written, so they
		// read the new motion.
		MirrorPairMotion(trackId);
		FollowLeaderMotion(trackId);

		// The result lists every key now written, including the old ones kept when not replacing.
		return existing.Values.Select(k => k.Key).ToList();
	}

	/// <summary>Edits the ease drawn from one keyframe to the next. The shape the motion runs is recorded, so replaying
	/// the keyframes repaints the curve: the same positions, the lines redrawn.</summary>
	public IReadOnlyList<MixSpaceKeyframe> SetMixSpaceKeyframeEase(ulong trackId, double beat, string ease)
	{
		RequireMixSpaceTrack(trackId);
		if (Array.IndexOf(MixSpaceEases, ease) < 0) throw new ArgumentException("An ease is linear, smooth or hold.");

		var keyframes = MixSpaceKeyframesOf(trackId).ToList();
		var at = keyframes.FindIndex(k => Math.Abs(k.Beat - beat) < 1e-6);
		if (at < 0) throw new ArgumentException("No keyframe at that beat.");

		keyframes[at] = keyframes[at] with { Ease = ease };

		using var undoGroup = BeginUndoGroup(MixSpaceEaseLabel);
		// Replaying the full keyframe list with replace on rewrites the lanes with the new ease.
		return AutomateMixSpacePlace(trackId, keyframes);
	}

	/// <summary>The section around a beat: the shortest section marker holding it, else the span from the last marker
	/// start at or before it to the next one (or the mastering end). <c>null</c> when none holds it.</summary>
	public (double From, double To)? SectionAt(double beat)
	{
		if (Project.Markers.Where(m => m.IsSection && beat >= m.Start && beat < m.End).MinBy(m => m.Length) is { } under)
		{
			return (under.Start, under.End);
		}

		var bars = Project.Markers.Select(m => m.Start).Distinct().Order().ToList();
		// Without a section marker holding the beat, the span runs from the last marker start at
		// or before it; none before it gives no section.
		var at = bars.FindLastIndex(p => p <= beat);
		if (at < 0) return null;

		var next = at + 1 < bars.Count ? bars[at + 1] : MasteringEnd;
		// A mastering end at or before the beat gives no section.
		return next <= beat ? null : (bars[at], next);
	}

	/// <summary>Writes a repeating shape of travel — a full <c>orbit</c>, a <c>pendulum</c> swing, an <c>approach</c>
	/// that comes closer and returns, a slow random <c>drift</c> — from one beat to a later one at the given period,
	/// merged with the keyframes written outside that span.</summary>
	public IReadOnlyList<MixSpaceKeyframe> WriteMixSpacePattern(
		ulong trackId,
		string shape,
		double from,
		double to,
		double period,
		double? swing = null,
		double? depth = null)
	{
		RequireMixSpaceTrack(trackId);
		if (Array.IndexOf(MixSpacePatterns, shape) < 0) throw new ArgumentException($"Unknown pattern '{shape}': orbit, pendulum, approach or drift.");
		if (!double.IsFinite(from) || !double.IsFinite(to) || from < 0 || to <= from) throw new ArgumentException("A pattern runs from a beat ≥ 0 to a later one.");
		if (!double.IsFinite(period) || period < 0.25 || period > 256) throw new ArgumentException("The period is 0.25…256 beats.");

		// Defaults per shape: swing 0 for approach, 15 for drift, otherwise 30 degrees; depth 0.5
		// octaves for orbit, 1 for approach, 0.25 for drift, 0 for pendulum.
		var swingDegrees = Math.Clamp(swing ?? shape switch { "approach" => 0, "drift" => 15, _ => 30 }, 0, 90);
		var depthOctaves = Math.Clamp(depth ?? shape switch { "orbit" => 0.5, "approach" => 1, "drift" => 0.25, _ => 0 }, 0, 4);

		var rest = MixSpacePlacementAt(trackId, from); // the place the shape plays around

		if (shape == "drift")
		{
			// seeded from the track and the start, so the same drift over the same span repeats
			var walk = new Random(unchecked(((int)(trackId * 7919UL)) ^ (int)Math.Round(from * 16)));
			double Walk(double at) => Math.Clamp(at + (walk.NextDouble() - 0.5) * LearnShare, -1, 1);

			// bearing and loudness walk from zero, one step every half period
			var (bearings, loudness) = (0.0, 0.0);
			var frames = new List<MixSpaceKeyframe>();

			// At most 4097 frames, one every half period; the last frame is pinned to the span's
			// end and the loop stops there.
			for (var k = 0; k <= Math.Min(4096, Math.Ceiling((to - from) / (period / 2))); k++)
			{
				var frame = Math.Min(to, from + k * period / 2);

				if (k > 0)
				{
					// The bearing step is drawn before the loudness step, so the two walks consume
					// the seeded sequence in a fixed order and a replay gives the same drift.
					var nextBearings = Walk(bearings);
					loudness = Walk(loudness);
					bearings = nextBearings;
				}

				frames.Add(new MixSpaceKeyframe(
					Math.Round(frame, 4),
					Math.Round(Math.Clamp(rest.Azimuth + swingDegrees * bearings, -90, 90), 2),
					Math.Round(Math.Clamp(rest.Distance * Math.Pow(2, depthOctaves / 2 * loudness), 0.5, 40), 3),
					rest.Height,
					rest.Width,
					"smooth"));

				if (frame >= to) break;
			}

			using var driftGroup = BeginUndoGroup(MixSpacePatternLabel);
			// The clear starts just before from, so an old key at exactly from is replaced as
			// well.
			return AutomateMixSpacePlace(trackId, frames, replace: false, clearFrom: Math.Max(0, from - 1e-6));
		}

		// steps per period: twelve for an orbit, eight for the other shapes
		var steps = shape == "orbit" ? 12 : 8;
		// Steps are capped at 4096; an 8-beat orbit with period 4 gives 24 steps, 25 keyframes.
		var count = (int)Math.Min(4096, Math.Ceiling((to - from) / period * steps));
		var points = new List<MixSpaceKeyframe>();

		for (var k = 0; k <= count; k++)
		{
			var beat = Math.Min(to, from + k * period / steps);
			var phase = 2 * Math.PI * (beat - from) / period;

			var (azimuth, distance) = shape switch
			{
				"orbit" => (rest.Azimuth + swingDegrees * Math.Sin(phase), rest.Distance * Math.Pow(2, depthOctaves * (1 - Math.Cos(phase)) / 2)),
				"pendulum" => (rest.Azimuth + swingDegrees * Math.Sin(phase), rest.Distance),

				// the source comes closest halfway through each period and is back where it began at its end
				_ => (rest.Azimuth, rest.Distance * Math.Pow(2, -depthOctaves * (1 - Math.Cos(phase)) / 2)),
			};

			points.Add(new MixSpaceKeyframe(
				Math.Round(beat, 4),
				Math.Round(Math.Clamp(azimuth, -90, 90), 2),
				Math.Round(Math.Clamp(distance, 0.5, 40), 3),
				rest.Height,
				rest.Width));

			if (beat >= to) break;
		}

		using var groupUndo = BeginUndoGroup(MixSpacePatternLabel);
		return AutomateMixSpacePlace(trackId, points, replace: false, clearFrom: Math.Max(0, from - 1e-6));
	}

	/// <summary>Takes keys out of a span of written motion where the line between their neighbours already draws them.
	/// The span's first and last keys, and keys after a hold, stay. Returns how many keys were taken.</summary>
	public int ThinMixSpaceMotion(ulong trackId, double from, double to)
	{
		RequireMixSpaceTrack(trackId);
		var keys = KeyframesOf(trackId);
		// Keys within 1e-6 of the span's ends count as inside it. Fewer than three leave nothing
		// between the ends to remove.
		var span = Enumerable.Range(0, keys.Count).Where(i => keys[i].Beat >= from - 1e-6 && keys[i].Beat <= to + 1e-6).ToList();
		if (span.Count < 3) return 0;

		// keep everything outside the span and the span's ends; inside it, drop keys a straight line already draws
		var keep = new bool[keys.Count];

		for (var i = 0; i < keys.Count; i++)
		{
			keep[i] = i < span[0] || i > span[^1];
		}

		keep[span[0]] = keep[span[^1]] = true;

		void Mark(int a, int b)
		{
			// Recursion halves the span each time, so only the midpoint of each interval is tested
			// against the straight line between its ends.
			if (b <= a + 1) return;

			var x = keys[a];
			var y = keys[b];
			// A hold's segment is not a line, so its midpoint is never dropped, though the halves
			// below it are still tested.
			if (x.Ease != "hold")
			{
				var worst = 0.0;
				for (var i = a + 1; i < b; i++)
				{
					var truth = keys[i];
					var t = (truth.Beat - x.Beat) / (y.Beat - x.Beat);
					var predicted = Lerp(x, y, t, log: false);

					worst = Math.Max(worst, PlacePosition(predicted, truth));
				}

				// Error is measured against the motion-error limit the mastering report uses.
				if (worst < MixSpaceMotionError) keep[(a + b) / 2] = false;
			}

			Mark(a, (a + b) / 2);
			Mark((a + b) / 2, b);
		}

		Mark(span[0], span[^1]);

		var removed = keep.Count(k => !k);
		if (removed == 0) return 0;

		AutomateMixSpacePlace(trackId, keys.Where((_, i) => keep[i]).Select(k => k.Key).ToList(), replace: true);
		return removed;
	}
}
