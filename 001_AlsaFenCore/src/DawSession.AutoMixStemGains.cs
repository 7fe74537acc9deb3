using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.External;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
	/// <summary>Remembers an analysis's score and suggestion count under its listening
	/// identity; the first record for a listening is the one kept.</summary>
	void RememberScore(AutoMixListening listening, int score, int cards)
		=> _autoMixScores.TryAdd(listening, Tuple.Create(score, cards));

	/// <summary>Compares two versions of a track. When they differ at most by an Auto Mix
	/// gain — one device's "output" parameter, the fader, or a uniform shift of an enabled
	/// volume lane — returns that device gain change and the total volume trim; otherwise
	/// null.</summary>
	static (double Airiness, double Width)? AutoMixGains(TrackModel a, TrackModel b)
	{
		if (a.Id != b.Id || a.Pan != b.Pan || a.Mute != b.Mute || a.Disabled != b.Disabled
			|| a.Output != b.Output
			|| !Equals(a.Instrument, b.Instrument) || !Equals(a.Channel, b.Channel)
			|| !ReferenceEquals(a.ClipEffects, b.ClipEffects)
				&& !a.ClipEffects.SequenceEqual(b.ClipEffects)
			|| !ReferenceEquals(a.Clips, b.Clips) && !a.Clips.SequenceEqual(b.Clips)
			|| !DictionaryEquals(a.Sends, b.Sends) || a.Racks.Count != b.Racks.Count
			|| a.Racks.Zip(b.Racks).Any(r => r.First.Id != r.Second.Id
				|| r.First.Bypass != r.Second.Bypass)
			|| a.Devices.Count != b.Devices.Count || a.Automation.Count != b.Automation.Count)
			return null;
		// Only the last device that is not a "mixspace" may differ, and then only in
		// its "output" parameter.
		var space = b.Devices.FindLastIndex(d => d.Type != "mixspace");
		double undo = 0;
		for (var i = 0; i < a.Devices.Count; i++)
		{
			var (x, y) = (a.Devices[i], b.Devices[i]);
			if (x.Id != y.Id || x.Type != y.Type || x.Bypass != y.Bypass || !Equals(x.Sidechain, y.Sidechain)
				|| x.State != y.State)
				return null;
			if (!DictionaryEquals(x.Params, y.Params))
			{
				// Removing "output" from both maps and comparing the rest proves nothing else on
				// this device moved.
				if (i != space || !DictionaryEquals(x.Params.Remove("output"), y.Params.Remove("output")))
					return null;
				// The device gain is the difference of the "output" values, a missing value
				// counting as 0; only one device can reach here, since only index space may
				// differ.
				undo = (y.Param("output") ?? 0.0) - (x.Param("output") ?? 0.0);
			}
		}
		// A device gain change is refused while the channel strip is active with its
		// gate, compressor, saturator or limiter switched on, since those react to level.
		var strip = b.Channel.Strip;
		// Only a nonzero device gain is refused; a pure fader or lane trim passes even with
		// dynamics switched on.
		if (undo != 0 && !strip.Bypass
			&& new[] { "gate_on", "comp_on", "sat_on", "lim_on" }.Any(t => strip.Param(t) >= 0.5))
			return null;
		double trim = b.VolumeDb - a.VolumeDb;
		for (var i = 0; i < a.Automation.Count; i++)
		{
			var (x, y) = (a.Automation[i], b.Automation[i]);
			if (x.Target != y.Target || x.Enabled != y.Enabled || x.Points.Count != y.Points.Count)
				return null;
			if (ReferenceEquals(x.Points, y.Points) || x.Points.SequenceEqual(y.Points))
				continue;
			if (x.Target != AutomationTarget.Volume || !x.Enabled)
				return null;
			double? shift = null;
			foreach (var (p, q) in x.Points.Zip(y.Points))
			{
				// The lane may only move as a whole: same beats and curves, every point
				// shifted by the same amount, and none at the floor.
				if (p.Beat != q.Beat || p.Curve != q.Curve || p.Value <= -70 || q.Value <= -70)
					return null;
				// The first point fixes the shift; every later point must match it within 1e-9, so
				// a lane raised by 3 dB at every point adds 3 to the trim.
				shift ??= q.Value - p.Value;
				if (Math.Abs(q.Value - p.Value - shift.Value) > 1e-9)
					return null;
			}
			// An unchanged lane never reaches here, so the trim is the fader change plus one shift
			// per changed volume lane.
			trim += shift ?? 0;
		}
		return (undo, trim);
	}

	/// <summary>
	/// Sets each group bus's gain against its target level — from the bus's measured
	/// mixdown level where one is given, otherwise from the power sum of the stems and
	/// groups feeding it — then gives each stem the summed gain of its parent buses.
	/// </summary>
	internal static List<AutoMixStem> WithGroupGains(
		Project project, IReadOnlyDictionary<ulong, StemFeatures> groups,
		List<AutoMixStem> stems, IReadOnlyDictionary<ulong, double>? measured = null)
	{
		var byTrack = stems.ToDictionary(s => s.TrackId);
		var gain = new Dictionary<ulong, double>();
		foreach (var (id, start) in groups)
		{
			if (start.IsSilent)
				continue;
			var group = project.FindTrack(id);
			if (group is null)
				continue;
			// A usable measured level of the bus takes precedence over the sum of
			// its sources.
			if (measured is not null && measured.TryGetValue(id, out var read)
				&& double.IsFinite(read) && read > -70)
			{
				// Gain is target level minus measured level, clamped to -36…24 dB; a reading at or
				// below -70, or not finite, falls through to the source sum.
				gain[id] = Math.Clamp(start.LevelLufs - read, -36, 24);
				continue;
			}
			// A bus with nothing shaping its level and no enabled volume lane keeps
			// its gain.
			if (!AutoMixGroupShapes(group)
				&& group.FindLane(AutomationTarget.Volume) is not { Enabled: true })
				continue;
			var sources = new List<(StemFeatures Stem, double ParentGainDb)>();
			StemFeatures current;
			foreach (var t in project.Tracks)
				if (t.Output == id && t.Id != id
					&& (t.IsGroup ? groups.TryGetValue(t.Id, out current) && !current.IsSilent
					: byTrack.TryGetValue(t.Id, out var sibling) && !(current = sibling.Features).IsSilent))
					sources.Add((current, 0));
			// A group without audible sources keeps its old gain.
			if (sources.Count is 0)
				continue;
			var level = AutoMixPlanner.PowerSum(sources.Select(i => i.Item1.LevelLufs))
				+ AutoMixPlanner.TogetherCorrection(sources);
			gain[id] = Math.Clamp(start.LevelLufs - level, -36, 24);
		}
		// Each stem's parent gain is the sum over its parent buses of their new gain,
		// or their current volume where no new gain was set.
		return stems.Select(s =>
		{
			var parent = project.FindTrack(s.TrackId);
			if (parent is null)
				return s;
			// A stem whose parent buses got no new gain keeps their current volume in the sum.
			var padded = AutoMixParents(project, parent).Sum(p => gain.TryGetValue(p.Id, out var g) ? g : p.VolumeDb);
			return s with { ParentGainDb = padded };
		}).ToList();
	}

	/// <summary>Whether a bus carries anything that shapes its level: a device that is not
	/// bypassed, or an active channel strip or pre stage with parameters set.</summary>
	internal static bool AutoMixGroupShapes(TrackModel group)
		=> group.Devices.Any(d => !d.Bypass) || (!group.Channel.Strip.Bypass
			&& group.Channel.Strip.Params.Count > 0)
			|| (!group.Channel.Pre.Bypass && group.Channel.Pre.Params.Count > 0);

	/// <summary>
	/// Spreads each return's level over the stems that send to it, in proportion to each
	/// stem's power weighted by its send (see <see cref="ReturnWeight"/>), and sets each
	/// stem's return contribution in dB relative to its own level at its parent gain.
	/// </summary>
	internal static List<AutoMixStem> WithReturnShares(
		Project project, IReadOnlyDictionary<ulong, double> returns, List<AutoMixStem> stems)
	{
		var share = stems.ToDictionary(s => s.TrackId, _ => 0.0);
		foreach (var (retId, deficitDb) in returns)
		{
			if (!double.IsFinite(deficitDb) || deficitDb <= -70)
				continue;
			var ret = project.FindTrack(retId);
			if (ret is null)
				continue;
			var weights = stems.ToDictionary(
				s => s.TrackId, s =>
				{
					var track = project.FindTrack(s.TrackId);
					return track is null ? 0 : ReturnWeight(track, ret);
				});
			var mass = stems.Sum(s => weights[s.TrackId]
				* Math.Pow(10, s.Features.LevelLufs / 10));
			if (mass <= 0)
				continue;
			// The return's power is split so the shares sum to 10^(deficit/10); a stem with 10×
			// the weighted power gets 10× the share.
			var scale = Math.Pow(10, deficitDb / 10) / mass;
			foreach (var s in stems)
				share[s.TrackId] += scale * weights[s.TrackId]
					* Math.Pow(10, s.Features.LevelLufs / 10);
		}
		// ReturnsDb is the rise over the stem's own power at parent gain; equal share and own
		// power gives 10·log10(2) ≈ 3 dB.
		return stems.Select(s => share[s.TrackId] <= 0 ? s with { ReturnsDb = 0 }
			: s with { ReturnsDb = 10 * Math.Log10(1
				+ share[s.TrackId] / Math.Pow(10, (s.Features.LevelLufs + s.ParentGainDb) / 10)) }).ToList();
	}

	/// <summary>The power weight of a track's send to a return. A pre-fader send is taken
	/// relative to the track's fader. Into a return with a "spaceroom", the track's own
	/// "mixspace" device (outside any rack) sets the weight from its placement.</summary>
	internal static double ReturnWeight(TrackModel track, TrackModel ret)
	{
		if (!track.Sends.TryGetValue(ret.Id, out var sendDb) || sendDb <= -70)
			return 0;
		// A pre-fader send ignores the fader, so the fader is divided out to express it against
		// the post-fader level.
		var amp = Math.Pow(10, sendDb / 20) / (ret.PreFader ? Math.Pow(10, track.VolumeDb / 20) : 1);
		if (!ret.Devices.Any(d => d.Type == "spaceroom"))
			return amp * amp;
		// A mixspace held inside a rack does not set the weight; only a free one does.
		var inRacks = track.Racks.SelectMany(r => r.Devices).ToHashSet();
		var space = track.Devices.LastOrDefault(d => d.Type == "mixspace" && !inRacks.Contains(d.Id));
		if (space is null)
			return amp * amp;
		if (space.Bypass)
			return 0;
		// On-channel placement weighs four times the send amplitude, squared to power.
		if (space.Param("on_channel") >= 0.5)
			return Math.Pow(4 * amp, 2);
		// Distance is the straight line from horizontal distance (default 1.5) and height (default
		// 0).
		var distance = Math.Sqrt(Math.Pow(space.Param("distance") ?? 1.5, 2)
			+ Math.Pow(space.Param("height") ?? 0, 2));
		return Math.Pow(amp * MixSpaceLayout.RoomSendGain(distance, space.Param("room") ?? 1), 2);
	}

	/// <summary>How many stems to render at once: at least one and no more than
	/// <paramref name="tracks"/> or <paramref name="limit"/>, and no more files than fit in
	/// half of <paramref name="freeBytes"/> with one to spare. Throws when not even one
	/// fits.</summary>
	internal static int AutoMixStemBatch(int tracks, long bytesPerFile, long freeBytes, int limit)
	{
		// Half the free space is kept back and one file spared: with 10 GB free and 1 GB per file,
		// 4 stems fit. A non-positive file size means only limit bounds the batch.
		var fits = bytesPerFile <= 0 ? limit : freeBytes / 2 / bytesPerFile - 1;
		if (fits < 1)
			throw new IOException("Not enough free disk space to render the stems for Auto Mix.");
		// tracks or limit below 1 still yields 1, then fits caps it.
		return (int)Math.Min(Math.Max(1, Math.Min(tracks, limit)), fits);
	}

	/// <summary>Compares two analyses of the history by index, with the score and
	/// suggestion count remembered for each.</summary>
	public AutoMixComparison CompareAutoMixHistory(int a, int b)
	{
		var history = AutoMixHistory;
		if (a < 0 || b < 0 || a >= history.Count || b >= history.Count)
			throw new ArgumentException($"The history holds {history.Count} analyses (0…{history.Count - 1}).");
		var (scoreA, cardsA) = ListeningScores(a);
		var (scoreB, cardsB) = ListeningScores(b);
		return new AutoMixComparison(history[a], history[b], scoreA, scoreB, cardsA, cardsB);
	}

	/// <summary>The target tonal curve, in dB per third-octave band: a downward tilt of
	/// 4.5 dB per octave around 1 kHz, with 2 dB more below 120 Hz for club genres.</summary>
	public static double[] GenreCurve(string templateId)
	{
		var bass = templateId is "psytrance" or "techno" or "house" ? 2.0 : 0.0;
		return ThirdOctaveAnalyzer.Centers
			.Select(hz => -4.5 * Math.Log2(hz / 1000) + (hz < 120 ? bass : 0))
			.ToArray();
	}

	/// <summary>
	/// Takes back several accepted suggestions in one undo step, restoring each touched
	/// track (and the master) to its state before the earliest of them. Refuses when
	/// something was changed after one of them.
	/// </summary>
	public async Task<IReadOnlyList<AutoMixAccepted>> WithdrawAutoMixAcceptedAsync(
		IReadOnlyList<int> indices, IProgress<double>? progress = null, CancellationToken cancel = default)
	{
		// A single index goes to the one-suggestion overload, which does its own validation.
		if (indices.Count == 1)
			return await WithdrawAutoMixAcceptedAsync(indices[0], progress, cancel);
		EndAutoMixPreview();
		EndAutoMixCompare();
		var now = AutoMixAcceptedNow;
		if (indices.Count == 0)
			throw new ArgumentException("Choose at least one accepted suggestion.");
		var states = new List<AutoMixUndoState>();
		// Duplicates are ignored, and several indices sharing one undo state add it once.
		foreach (var index in indices.Distinct().Order())
		{
			if (index < 0 || index >= now.Count)
				throw new ArgumentException($"No accepted suggestion {index}.");
			var state = now[index].UndoState
				?? throw new InvalidOperationException("\"" + now[index].Title + "\" can only be taken back by Undo.");
			if (!states.Contains(state))
				states.Add(state);
		}
		// Undo states are applied in the order their suggestions were accepted, so the earliest
		// Before and the latest After of each track are found below.
		var order = states
			.OrderBy(s => now.ToList().FindIndex(a => ReferenceEquals(a.UndoState, s)))
			.ToList();
		var restore = new Dictionary<ulong, object>();
		foreach (var id in order.SelectMany(s => s.After.Keys).Distinct())
		{
			// Only the last state that touched a track holds its present form; if the project's
			// object differs by reference, something later changed it and nothing is restored.
			var latest = order.Last(s => s.After.ContainsKey(id));
			object? current = id != 0 ? Project.FindTrack(id) : Project.Master;
			if (current != latest.After[id])
			{
				var name = id != 0 ? Project.FindTrack(id)?.Name ?? "A track" : "The Master";
				throw new InvalidOperationException(name + " has changed since: take the later change back first.");
			}
			// The restore target is the Before of the earliest state touching the id; id 0 stands
			// for the master throughout.
			restore[id] = order.First(s => s.Before.ContainsKey(id)).Before[id];
		}
		using var run = BeginAutoMixRun(progress, cancel, out var report, out var token);
		var scoreBefore = AutoMix?.Score;
		var stateBefore = Project;
		Update(p => p with
		{
			Master = restore.TryGetValue(0, out var master) ? (MasterModel)master : p.Master,
			Tracks = p.Tracks.Select(t => restore.TryGetValue(t.Id, out var track) ? (TrackModel)track : t)
				.ToImmutableList(),
		}, WithdrawLabel);
		await ListenAutoMixAsync(report, 0, 1, token);
		_autoMixCache = null;
		// Entries past the snapshot taken at the start are dropped before removing the withdrawn
		// ones, so the remaining list matches the state being restored.
		_autoMixAccepted.RemoveRange(now.Count, _autoMixAccepted.Count - now.Count);
		var taken = _autoMixAccepted
			.Where(a => a.UndoState is { } state && order.Contains(state))
			.ToList();
		_autoMixAccepted.RemoveAll(a => a.UndoState is { } state && order.Contains(state));
		// The newest remaining entry is stamped with the fingerprint of the fresh listening, made
		// after the restore.
		if (_autoMixAccepted.Count > 0)
			_autoMixAccepted[^1] = _autoMixAccepted[^1] with { Fingerprint = AutoMix!.Listening.Fingerprint };
		LogAutoMix("Took back " + string.Join("; ", taken.Select(a => a.Title)),
			scoreBefore, AutoMix?.Score, stateBefore);
		report.Report(1);
		RaiseChanged();
		return taken;
	}
}
