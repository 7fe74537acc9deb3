using System.Collections.Immutable;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
	/// <summary>Up to 12 earlier Mix Space places of a track from the undo history, newest first, each with how many steps back it lies.</summary>
	public IReadOnlyList<PastPlace> MixSpacePlaceHistory(ulong trackId)
	{
		RequireMixSpaceTrack(trackId);
		var places = new List<PastPlace>();
		var now = MixSpacePlacementOf(trackId);
		var last = (now.Azimuth, now.Distance, now.Height, now.Width);
		var steps = 0;
		foreach (var past in _history.PastStates)
		{
			steps++;
			var space = past.FindTrack(trackId)?.Devices.FirstOrDefault(d => d.Type == "mixspace");
			// The walk stops at the first past state where the track or its Mix Space device is
			// missing, since older states cannot be reached without passing through it.
			if (space is null) break;
			var place = (
				Azimuth: space.Param("azimuth").GetValueOrDefault(),
				Distance: space.Param("distance").GetValueOrDefault(MaxStrength),
				Height: space.Param("height").GetValueOrDefault(),
				Width: space.Param("width").GetValueOrDefault(1));
			// Consecutive undo states whose place differs by less than the tolerance on every axis
			// are folded into one entry, so repeated steps that did not move the track are not
			// listed.
			if (Math.Abs(place.Azimuth - last.Azimuth) < TransitionBeatTolerance
				&& Math.Abs(place.Distance - last.Distance) < TransitionBeatTolerance
				&& Math.Abs(place.Height - last.Height) < TransitionBeatTolerance
				&& Math.Abs(place.Width - last.Width) < TransitionBeatTolerance)
				continue;
			places.Add(new PastPlace(steps, place.Azimuth, place.Distance, place.Height, place.Width));
			last = place;
			if (places.Count >= 12) break;
		}
		return places;
	}

	/// <summary>Plays the track from the song as it stood <paramref name="steps"/> undo steps back; without steps, its previous place.</summary>
	public bool HearPastPlace(ulong trackId, int? steps)
	{
		if (steps is not { } back) return HearPreviousPlace(trackId, false);
		RequireMixSpaceTrack(trackId);
		// Steps are counted from 1, matching the step numbers returned by the history list, so
		// step 1 is the first past state.
		var song = _history.PastStates.Skip(back - 1).FirstOrDefault();
		if (song is null) return false;
		_previousPlace = (trackId, song, ProjectGeneration);
		_previousView = null;
		_sync.Apply(Project, false);
		RaiseChanged();
		return true;
	}

	public void SetMixSpacePairMotion(ulong trackId, bool mirrored)
	{
		RequireMixSpaceTrack(trackId);
		// Nothing is written when the stored flag already matches, so no empty undo step is
		// recorded.
		if (Project.FindTrack(trackId)!.SpaceLinkMotionOff == !mirrored) return;
		UpdateTrack(trackId, t => t with { SpaceLinkMotionOff = !mirrored }, PairMotionLabel);
	}

	private void MirrorPairMotion(ulong trackId)
	{
		// The guard flag stops the partner's automation from mirroring back onto this track and
		// recursing.
		if (_mirroringPair || MixSpaceLinkOf(trackId) is not { } partner) return;
		var other = Project.FindTrack(partner);
		if (other is null || other.SpacePinned || other.SpaceLinkMotionOff) return;
		var keyframes = MixSpaceKeyframesOf(trackId);
		if (keyframes.Count == 0) return;
		_mirroringPair = true;
		try
		{
			AutomateMixSpacePlace(partner, [.. keyframes.Select(MirroredKeyframe)], true, null);
		}
		finally
		{
			_mirroringPair = false;
		}
	}

	/// <summary>
	/// Adds render jobs for Auto Mix's versions of the analyzed song, following its roles;
	/// <paramref name="versions"/> picks which (keys of <see cref="Deliverables"/>), all by default.
	/// Returns the names of the jobs added.
	/// </summary>
	public IReadOnlyList<string> AddAutoMixDeliverables(IReadOnlyCollection<string>? versions = null)
	{
		var analysis = AutoMix ?? throw new InvalidOperationException("Analyze in Auto Mix first: the versions follow its roles.");
		var chosen = versions?.Select(v => v.Trim().ToLowerInvariant()).ToHashSet()
			?? new HashSet<string>(Deliverables.Select(d => d.Item1));
		var unknown = chosen.FirstOrDefault(v => Deliverables.All(d => d.Item1 != v));
		if (unknown is not null)
			throw new ArgumentException($"Unknown version '{unknown}': {string.Join(", ", Deliverables.Select(d => d.Item1))}.");
		var vocals = analysis.Roles.Where(r => r.Value == AutoMixRole.Vocal).Select(r => r.Key).ToHashSet();
		// The main version needs no vocals; every other version depends on the Vocal role.
		if (vocals.Count == 0 && chosen.Any(v => v != "main"))
			throw new InvalidOperationException("No track has the Vocal role: give the vocals their role first.");
		var leadVocal = analysis.Listening.Stems
			.Where(s => vocals.Contains(s.TrackId))
			.MaxBy(s => s.LevelLufs)?.TrackId;
		var mutedNow = Project.Tracks.Where(t => t.Mute).Select(t => t.Id).ToList();
		var withClips = Project.Tracks.Where(t => t.Clips.Count > 0 && !t.IsReturn).Select(t => t.Id).ToList();

		var jobs = new List<RenderJob>();
		foreach (var (key, name) in Deliverables.Where(d => chosen.Contains(d.Item1)))
		{
			jobs.Add(key switch
			{
				"instrumental" => DeliverableJob(name, mutedNow, vocals, null),
				"acappella" => DeliverableJob(name, mutedNow, withClips.Where(id => !vocals.Contains(id)), null),
				"vocalup" => DeliverableJob(name, mutedNow, null, vocals.ToDictionary(v => v, _ => 1.0)),
				"vocaldown" => DeliverableJob(name, mutedNow, null, vocals.ToDictionary(v => v, _ => -1.0)),
				"tv" => DeliverableJob(name, mutedNow, leadVocal is { } lead ? new HashSet<ulong> { lead } : vocals, null),
				_ => DeliverableJob(name, mutedNow, null, null),
			});
		}
		// All jobs are added in one undo group so a single undo removes them.
		using (BeginUndoGroup(DeliverablesLabel))
		{
			Update(p => WithRenderJobs(p, jobs), DeliverablesLabel);
		}
		return [.. jobs.Select(j => j.Name)];
	}

	/// <summary>Findings grouped by kind with their points, highest first; kinds worth no points are left out.</summary>
	public static IReadOnlyList<(AutoMixFindingKind Kind, int Points, int Count)> AutoMixScoreBreakdown(IReadOnlyList<AutoMixFinding> findings) =>
		[.. findings.GroupBy(f => f.Kind)
			.Select(g => (Kind: g.Key, Points: (int)Math.Round(g.Sum(f => f.Severity) * SingingBelowPeakDb), Count: g.Count()))
			.Where(x => x.Points > 0)
			.OrderByDescending(x => x.Points)];

	/// <summary>Each heard take's score when it was taken: what the history and the review print next to "Heard after."</summary>
	public IReadOnlyList<(AutoMixHeard Heard, int? Score)> AutoMixScoreHistory =>
		[.. AutoMixHistory.Select(h =>
			(h, _autoMixScores.TryGetValue(_autoMixListenings[h.Index], out var score) ? score.Item1 : (int?)null))];

	/// <summary>Undoes what Auto Mix did to the current project: the tracks' levels, sends, devices and routing and the master
	/// revert to before it, and empty returns and groups it added that nothing routes to are deleted. One undo step.</summary>
	public void RevertToBeforeAutoMix()
	{
		if (!CanCompareBeforeAutoMix || _autoMixBefore is not { } before)
			throw new InvalidOperationException("Auto Mix has not changed this project yet.");
		EndAutoMixPreview();
		EndAutoMixCompare();
		// The project as it stood before reverting is kept for the log entry.
		var reverted = Project;
		var then = before.Item1.Tracks.ToDictionary(t => t.Id);
		var master = before.Item1.Master;
		using (BeginUndoGroup(RevertAutoMixLabel))
		{
			Update(p => p with
			{
				Tracks = p.Tracks.Select(t => then.TryGetValue(t.Id, out var was)
					? t with
					{
						VolumeDb = was.VolumeDb,
						Pan = was.Pan,
						Sends = was.Sends.Where(kv => p.FindTrack(kv.Key) is not null).ToImmutableDictionary(),
						Devices = was.Devices,
						Racks = was.Racks,
						Channel = was.Channel,
						Automation = was.Automation,
						Output = was.Output == 0 || was.Output == ulong.MaxValue || p.FindTrack(was.Output) is not null ? was.Output : 0ul,
					}
					: t).ToImmutableList(),
				Master = p.Master with
				{
					VolumeDb = master.VolumeDb,
					Pan = master.Pan,
					Devices = master.Devices,
					Racks = master.Racks,
					Channel = master.Channel,
					Automation = master.Automation,
					NextDeviceId = Math.Max(p.Master.NextDeviceId, master.NextDeviceId),
				},
			}, RevertAutoMixLabel);
			// Only added returns and groups with no clips and no track routed into them are
			// removed; this runs after the update so routing reflects the restored outputs.
			var added = Project.Tracks
				.Where(t => !then.ContainsKey(t.Id) && t.Clips.Count == 0 && (t.IsReturn || t.IsGroup)
					&& !Project.Tracks.Any(o => o.Output == t.Id))
				.Select(t => t.Id)
				.ToList();
			foreach (var id in added) DeleteTrack(id);
		}
		LogAutoMix("Reverted to before Auto Mix", null, null, reverted);
	}

	/// <summary>The master gain, in dB, that lines a loaded preview up against the current mix.</summary>
	public double AutoMixPreviewMatchDb { get; private set; }
	private void MatchAutoMixPreview(AutoMixAnalysis analysis, Project before)
	{
		_previewView = null;
		var signal = 0.0;
		var gap = 0.0;
		// Silent stems and non-finite levels are skipped so they add no power; a −inf LUFS would
		// otherwise turn into zero power but a NaN would poison both sums.
		foreach (var stem in analysis.Listening.Stems.Where(s => !s.Features.IsSilent && double.IsFinite(s.LevelLufs)))
		{
			// LUFS is converted to linear power so stems can be summed; −20 LUFS becomes 0.01.
			var power = Math.Pow(10, stem.LevelLufs / 10);
			signal += power;
			var now = Project.FindTrack(stem.TrackId);
			var then = now is null ? null : before.FindTrack(stem.TrackId);
			if (now is null || then is null)
			{
				gap += power; // gone or added: counted as unchanged
				continue;
			}
			if (now.Mute && !then.Mute) continue; // newly muted: contributes nothing now
			// Each stem's power is scaled by its fader change since before, so a +6 dB move counts
			// about four times its analyzed power.
			gap += power * Math.Pow(10, (now.VolumeDb - then.VolumeDb) / 10);
		}
		// The match is 10·log10(gap/signal) in spirit, clamped to ±6 dB and rounded to 0.1; e.g.
		// one stem turned down 3 dB gives gap/signal ≈ 0.5, so about −3 dB when the factor is 10.
		AutoMixPreviewMatchDb = signal > 0 && gap > 0
			? Math.Round(Math.Clamp(SpotlightDb * Math.Log10(gap / signal), -6, 6), 1)
			: 0;
		if (Math.Abs(AutoMixPreviewMatchDb) < 0.05) AutoMixPreviewMatchDb = 0;
		_sync.Apply(Project, false);
	}

	/// <summary>The project the engine plays for a comparison: its master lifted by the match, cached per project.</summary>
	private Project PreviewMatchPlaybackView(Project project)
	{
		if (_autoMixPreview is null || AutoMixPreviewMatchDb == 0) return project;
		// The lifted view is reused while the same project instance is played, avoiding a new
		// project on every request.
		if (_previewView is { } cached && ReferenceEquals(cached.Item1, project)) return cached.Item2;
		var lifted = project with { Master = project.Master with
		{
			VolumeDb = Decibels.Clamp(project.Master.VolumeDb + AutoMixPreviewMatchDb),
		} };
		_previewView = (project, lifted);
		return lifted;
	}
}
