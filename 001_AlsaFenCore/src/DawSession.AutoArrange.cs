/*
 * Turns a project's material into a full-length arrangement. A source range, or a scene flattened
 * into clips, is chosen, and a structure is scaled into back-to-back sections. Each audio or MIDI
 * track then gets a role, a per-section on/off row and staggered entry and exit times.
 * AutoArrangePlan only computes and validates this plan, against the current project or a
 * flattened copy of it. ApplyArrangement recomputes the plan against the live Project and writes
 * tiled clips, tiled automation and section markers in one undo group. AutoArrange is the entry
 * point: it first flattens a given scene into the live project, then fixes the source range for
 * the second planning pass.
 */
using System.Collections.Immutable;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable {
	/// <summary>
	/// Picks the source range in beats. An explicit pair wins and is returned as given, skipping
	/// the checks and bar snapping below. Otherwise it uses the time selection, then a loop about a
	/// bar or longer, then the span of all clips on non-return, non-group tracks. The selection and
	/// loop count only when `project` is the session's own Project.
	/// </summary>
	ValueTuple<double, double> AutoArrangeSource(Project project, double? from, double? to) {
		var barLength = project.TimeSignature.BeatsPerBar;
		if (from != null || to != null) {
			if (from == null || to == null)
				throw new ArgumentException("Give both from and to, or neither.");
			return (from.Value, to.Value);
		}
		var (lo, hi) = (0.0, 0.0);
		if (project == Project && TimeSelection is { } selection)
			(lo, hi) = (selection.From, selection.To);
		else if (project == Project && project.Loop.Enabled && project.Loop.End - project.Loop.Start >= barLength - TransitionBeatTolerance)
			(lo, hi) = (project.Loop.Start, project.Loop.End);
		else {
			var clips = project.Tracks.Where(x => !x.IsReturn && !x.IsGroup).SelectMany(x => x.Clips).ToList();
			if (clips.Count == 0)
				throw new ArgumentException("Put the peak section's clips on the arrangement first, or select a time range.");
			(lo, hi) = (clips.Min(c => c.Start), clips.Max(c => c.End));
		}
		if (!double.IsFinite(lo) || !double.IsFinite(hi) || lo < 0 || hi <= lo)
			throw new ArgumentException("The source range must be a positive span.");
		// Snaps outward to whole bars, the tolerance letting a value just off a bar line count as
		// on it. With 4-beat bars, 5..13 becomes 4..16, and the span is never shorter than one
		// bar.
		lo = Math.Floor(lo / barLength + TransitionBeatTolerance) * barLength;
		hi = Math.Max(lo + barLength, Math.Ceiling(hi / barLength - TransitionBeatTolerance) * barLength);
		return (lo, hi);
	}
	/// Scene lanes become plain arrangement material. Scene tempo/signature are
	/// ignored. Each track is repeated to one shared end rounded up to whole
	/// bars. The input project is unchanged.
	internal static Project SceneAsArrangement(Project project, ulong sceneId) {
		// Only audio and MIDI tracks holding a session clip in this scene are repeated, and each
		// repeat takes a fresh id from NextClipId.
		if (project.IndexOfScene(sceneId) < 0) throw new ArgumentException("Scene not found.");
		var barLength = project.TimeSignature.BeatsPerBar;
		// Clip-less tracks have nothing to arrange.
		var held = project.Tracks.Where(t => t.Type is TrackType.Audio or TrackType.Midi)
			.Select(t => (Track: t, Clip: t.SessionClips.TryGetValue(sceneId, out var s) ? s.Clip : null))
			.Where(x => x.Clip is not null).ToList();
		if (held.Count == 0) throw new ArgumentException("The scene has no clips.");
		// At least one bar (a one-beat hit still fills a bar) and whole bars, so
		// repetition keeps the groove lined up against the grid.
		var shared = Math.Max(barLength, Math.Ceiling(held.Max(x => x.Clip!.Length) / barLength - 1e-9) * barLength);
		var nextClip = project.NextClipId;
		var byTrack = new Dictionary<ulong, ImmutableList<ClipModel>>();
		foreach (var (track, scene) in held) {
			var clips = ImmutableList.CreateBuilder<ClipModel>();
			// The 1e-9 keeps a float just below `shared` from starting a sliver copy.
			for (var x = 0.0; x < shared - 1e-9; x += scene!.Length) {
				var part = scene with { Id = nextClip++, Start = x };
				var sliced = part.Slice(x, Math.Min(x + scene.Length, shared), project.Tempo, project.TempoMap);
				if (sliced is not null) clips.Add(sliced);
			}
			byTrack[track.Id] = clips.ToImmutable();
		}
		// Audio and MIDI tracks without a clip in the scene end up with no arrangement clips;
		// other track types keep theirs.
		return project with {
			Tracks = project.Tracks.Select(t => t.Type is TrackType.Audio or TrackType.Midi
				? t with { Clips = byTrack.TryGetValue(t.Id, out var c) ? c : ImmutableList<ClipModel>.Empty }
				: t).ToImmutableList(),
			// Continue the source id space, new clips stay distinct from theirs.
			NextClipId = nextClip,
		};
	}
	/// <summary>
	/// Guesses the role in three tiers: a track named exactly after a role gets it with confidence
	/// 1.0, then a known name-based guess is used, then GuessTrackRole.
	/// </summary>
	TrackRoleGuess ArrangeRole(TrackModel track) {
		if (TrackRoles.FromRoleName(track.Name) is { } role)
			return new(role, TrackRoleSource.Name, 1.0, track.Name);
		var guess = TrackRoles.FromName(track.Name);
		return guess is { Known: true } ? guess : GuessTrackRole(track);
	}
	public AutoArrangePlan AutoArrangePlan(AutoArrangeOptions options) {
		// With a scene, planning runs on a flattened copy; the session's Project is not changed
		// here.
		var project = options.SceneId is { } scene ? SceneAsArrangement(Project, scene) : Project;
		var structure = Structures.Find(options.StructureId ?? "factory:psytrance")
			?? throw new ArgumentException($"Unknown structure: {options.StructureId}");
		double barLength, from, to;
		if (options.SceneId is null) {
			(from, to) = AutoArrangeSource(project, options.From, options.To);
			barLength = project.TimeSignature.BeatsPerBar;
		} else {
			// Scene lanes start at the beginning and all share `to`.
			barLength = project.TimeSignature.BeatsPerBar;
			// `to` is the latest clip end in the flattened project, or one bar when there are no
			// clips.
			to = project.Tracks.SelectMany(t => t.Clips).Select(c => c.End).DefaultIfEmpty(barLength).Max();
			from = 0;
		}
		barLength = project.TimeSignature.BeatsPerBar;
		var sourceBars = Math.Round((to - from) / barLength);
		// Minutes become bars only when no bar count is given, since tempo times minutes gives
		// beats. For example, 6 minutes at 145 is 870 beats, or 217.5 bars, which rounds to 54
		// groups of four: 216 bars.
		if (options.TargetBars is null && options.TargetMinutes is { } minutes) {
			if (!double.IsFinite(minutes) || minutes <= 0 || minutes > MaxWarpSeconds) throw new ArgumentException("Target length must be 0..120 minutes.");
			// Round to four bars: phrases stay intact and snapping keeps up.
			options = options with { TargetBars = Math.Round(minutes * project.Tempo / barLength / 4) * 4 };
		}
		if (options.TargetBars is { } wanted && (!double.IsFinite(wanted) || wanted <= 0 || wanted > 4096))
			throw new ArgumentException("Target length must be 1..4096 bars.");
		if (!double.IsFinite(options.Variation) || options.Variation is < 0 or > 1)
			throw new ArgumentException("Variation must be 0..1.");
		// Scale yields (name, kind, bars) entries. The loop below lays them back to back from beat
		// 0, converting bars to beats.
		var blueprint = AutoArranger.Scale(structure, sourceBars, options.TargetBars);
		var sections = new List<AutoArrangeSection>();
		var start = 0.0;
		foreach (var (name, kind, length) in blueprint) {
			sections.Add(new AutoArrangeSection(name, kind, start, length * barLength));
			start += length * barLength;
		}
		// Only tracks with a clip overlapping the source range get a layer; audio or MIDI tracks
		// with clips only elsewhere are listed as dropped below.
		var tracks = project.Tracks.Where(t => t.Type is TrackType.Audio or TrackType.Midi
			&& t.Clips.Any(c => c.Start < to && c.End > from)).ToList();
		if (tracks.Count == 0) throw new ArgumentException("No clips inside the source range.");
		// A preset (named in the genre slot, as "user:...") supplies both the
		// arranging style and the role×section matrix.
		ArrangePreset? preset = null;
		if (options.Genre is { } genreName && genreName.StartsWith("user:", StringComparison.Ordinal))
			preset = ArrangePresetStore.Find(genreName)
				?? throw new ArgumentException($"Unknown matrix preset: {options.Genre}");
		// Genre order is the preset's base, then the structure's own genre for "", "auto" or null,
		// else the named genre.
		var genre = preset?.Base ?? (options.Genre is "" or "auto" or null
			? AutoArranger.GenreOf(structure.Genre)
			: AutoArranger.GenreOf(options.Genre));
		var roles = tracks.Select(ArrangeRole).ToList();
		// A caller's matrix row overrides the computed row for that track and must hold one entry
		// per section. Otherwise each section asks the preset, or AutoArranger.Plays with the
		// track's role and genre.
		var plays = tracks.Select((track, i) => options.Matrix is { } matrix
			&& matrix.TryGetValue(track.Id, out var row)
			? row.Count == sections.Count ? row.ToArray() : throw new ArgumentException($"Matrix row of track {track.Id} needs {sections.Count} entries.")
			: sections.Select(s => preset is not null ? preset.PlaysRole(s.Kind, roles[i].Role) : AutoArranger.Plays(s.Kind, roles[i].Role, genre)).ToArray()).ToList();
		var enter = tracks.Select(_ => new double[sections.Count]).ToList();
		var exit = tracks.Select(_ => new double[sections.Count]).ToList();
		// Staggering works on one section across all tracks at once, so entries and exits can be
		// spaced against each other; its arrays are indexed like `tracks`.
		for (var s = 0; s < sections.Count; s++) {
			var inputs = tracks.Select((t, i) => (i, roles[i].Role, plays[i][s])).ToList();
			var (entries, exits) = AutoArranger.Staggering(sections[s].Kind, sections[s].Length, inputs, barLength, options.Progressive, genre);
			for (var i = 0; i < tracks.Count; i++) { enter[i][s] = entries[i]; exit[i][s] = exits[i]; }
		}
		var layers = tracks.Select((track, i) => new AutoArrangeLayer(track.Id, track.Name, roles[i].Role, roles[i].Source, plays[i], enter[i], exit[i])).ToList();
		var dropped = project.Tracks
			.Where(t => t.Type is TrackType.Audio or TrackType.Midi && t.Clips.Count > 0 && !tracks.Contains(t))
			.Select(t => new AutoArrangeDropped(t.Id, t.Name, t.Clips.Count)).ToList();
		var warnings = new List<string>();
		if (dropped.Count > 0)
			warnings.Add($"{dropped.Count} track(s) have clips only outside the peak section and will be empty: {string.Join(", ", dropped.Select(d => d.TrackName))}.");
		// Gives the result length in bars from the last section's end; the warning fires only when
		// it overshoots the target by more than two bars.
		var result = sections.Count == 0 ? 0 : sections[^1].End / barLength;
		if (options.TargetBars is { } exact && result > exact + 2)
			warnings.Add($"The drops alone take {blueprint.Where(x => x.Item2 == SectionKind.Drop).Sum(x => x.Item3):0.##} bars and every other part at least 4: the result is {result:0.##} bars, longer than the {exact:0.##} asked. Shorten the peak section or choose a longer target.");
		return new AutoArrangePlan(structure.Id, structure.Name, from, to, sections, layers, barLength, genre) {
			Energy = ArrangementEnergy.OfPlan(sections, layers), Preset = preset?.Id, Dropped = dropped, Warnings = warnings,
			SourceScene = options.SceneId is { } sceneId ? project.Scenes.First(x => x.Id == sceneId).Name : null,
		};
	}
	/// <summary>
	/// Builds a new store over arrange-presets.json under the templates root on each access.
	/// </summary>
	public ArrangePresetStore ArrangePresetStore => new(Path.Combine(Templates.Root, "arrange-presets.json"));
	/// Arranges with `options` and keeps the matrix it produced as a named preset.
	public ArrangePreset SaveArrangePreset(string name, AutoArrangeOptions options)
		=> ArrangePresetStore.Save(ArrangePreset.FromPlan(name, AutoArrangePlan(options)));

	/// One undoable step: optionally flatten a scene into arrangement clips
	/// first, then lay the structure on the tracks as a single undo entry.
	public AutoArrangePlan AutoArrange(AutoArrangeOptions options) {
		if (_recordingActive || _slotRecording is not null) throw new ArgumentException("Stop recording before auto-arranging.");
		// The plan is computed before anything changes, so invalid options throw with the project
		// untouched.
		var plan = AutoArrangePlan(options);
		if (options.SceneId is { } scene) {
			Stop();
			using var group = BeginUndoGroup("Auto-Arrange");
			Update(p => SceneAsArrangement(p, scene), "Auto-Arrange");
			// The second pass gets the plan's source range explicitly, so it skips the selection,
			// loop and clip-span fallbacks and plans against the flattened clips now in the
			// project. SourceScene is copied back because that pass has no scene.
			return ApplyArrangement(options with { SceneId = null, From = plan.SourceFrom, To = plan.SourceTo }) with { SourceScene = plan.SourceScene };
		}
		return ApplyArrangement(options);
	}
	AutoArrangePlan ApplyArrangement(AutoArrangeOptions options) {
		// Plans again against the live Project, which in the scene path already holds the
		// flattened clips.
		var plan = AutoArrangePlan(options);
		var source = Project; var from = plan.SourceFrom; var to = plan.SourceTo; var length = to - from;
		var nextClip = source.NextClipId; var nextMarker = source.NextMarkerId;
		var layers = plan.Layers.ToDictionary(l => l.TrackId);
		// The source range's automation is laid along every section in whole tiles, as the clips are.
		var everywhere = plan.Sections.SelectMany(s => Enumerable.Range(0, (int)Math.Ceiling(s.Length / length - 1e-9))
			.Select(i => (Start: from, End: from + Math.Min(length, s.Length - i * length), At: s.Start + i * length))).ToList();
		var tracks = source.Tracks.Select(track => {
			// Non-audio/MIDI tracks and tracks without a layer are returned unchanged.
			if (track.Type is not (TrackType.Audio or TrackType.Midi) || !layers.TryGetValue(track.Id, out var layer)) return track;
			var clips = ImmutableList.CreateBuilder<ClipModel>();
			// The clips whose start lies inside the source range, less than one source length from `from`.
			var sourceClips = track.Clips.Where(c => (int)Math.Floor((c.Start - from) / length + 1e-9) == 0).ToList();
			// `everywhere` has ceil(section/length) tiles per section. A 32-beat source in a
			// 48-beat section gives 32 beats at the section start and 16 beats at start+32.
			var automation = TiledAutomation(source, track.Id, track.Automation, null, everywhere);
			for (var x = 0; x < plan.Sections.Count; x++) {
				if (!layer.Plays[x]) continue;
				var section = plan.Sections[x];
				// The layer's staggered window inside the section: 0 and the section's length leave it whole.
				var enter = section.Start + Math.Max(layer.Enter[x], 0);
				var exit = section.Start + Math.Min(layer.Exit[x], section.Length);
				// Enter and Exit are offsets from the section start.
				var staggered = layer.Enter[x] > 0 || layer.Exit[x] < section.Length;
				for (var start = section.Start; start < section.End - 1e-9; start += length) {
					// Every tile repeats the clips of the source range.
					foreach (var original in sourceClips) {
						// Each copy takes a new id even when it is later discarded, so ids stay
						// unique.
						var latter = original with { Id = nextClip++, Start = start + original.Start - from };
						if (staggered) {
							// Staggered copies are first cut to the layer's window and skipped if
							// nothing is left.
							if (latter.Slice(enter, exit, source.Tempo, source.TempoMap) is not { } cropped) continue;
							latter = cropped;
						}
						// Then each copy is cut to its tile and the section end, so a clip running
						// past its tile doesn't overlap the next tile's copy or the next section.
						var sliced = latter.Slice(start, Math.Min(start + length, section.End), source.Tempo, source.TempoMap);
						if (sliced is not null) clips.Add(sliced);
					}
				}
			}
			return track with { Clips = clips.ToImmutable(), Automation = automation };
		}).ToImmutableList();
		// Master automation is tiled the same way, under id 0.
		var master = source.Master with {
			Automation = TiledAutomation(source, 0, source.Master.Automation, null, everywhere),
		};
		var markers = ImmutableList.CreateBuilder<ArrangementMarker>();
		// Automatically made markers are replaced; user labels in the source range are copied into
		// every drop.
		var labels = source.Markers.Where(IsNotAuto).ToList();
		foreach (var section in plan.Sections) {
			markers.Add(new ArrangementMarker(nextMarker++, section.Name, section.Start, section.Length));
			if (section.Kind == SectionKind.Drop)
				foreach (var label in labels.Where(m => m.Start >= from - 1e-9 && m.Start < to - 1e-9))
					markers.Add(label with { Id = nextMarker++, Start = section.Start + label.Start - from });
		}
		Stop();
		using (BeginUndoGroup("Auto-Arrange")) {
			// The add-ons run after this Update, in this order and inside the same group, each
			// working on the laid-out project. Transitions also need a drop that starts after beat
			// 0.
			Update(p => p with { Tracks = tracks, Master = master, Markers = markers.ToImmutable(), NextClipId = nextClip, NextMarkerId = nextMarker }, "Auto-Arrange");
			if (options.BuildUps) AddBuildUps(plan, options.Sends);
			if (options.Variation > 0) VaryLaterDrops(plan, options.Variation);
			if (options.Fills) AddFills(plan);
			if (options.Transitions && plan.Sections.Any(s => s.Kind == SectionKind.Drop && s.Start > 0))
				AddTransitionsToStructure(8, "Noise Riser", "Impact");
		}
		// Clears the selection because AutoArrangeSource would otherwise take it as the next
		// source range.
		ClearTimeSelection(); Locate(0);
		return plan;
	}
}
