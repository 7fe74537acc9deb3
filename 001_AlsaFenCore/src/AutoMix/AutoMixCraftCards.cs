using System.Collections.Immutable;
using System.Globalization;

using AlsaFen.Core.Model;

namespace AlsaFen.Core.AutoMix;

/// <summary>
/// The craft cards: the detectors a beginner is let down by without naming it. A delay that repeats in
/// free time rather than at the tempo; compression that flattens a part instead of catching its peaks;
/// a song that starts or ends on a cut. Each one names the craft and changes as little as it can.
/// </summary>
public static class AutoMixCraftCards
{
	/// <summary>How long a song ending on a cut is faded over when a whole clip is taken.</summary>
	public const double EndFadeBeats = 2;

	/// <summary>The fade a clip already has, beyond which it is not a cut.</summary>
	public const double NoFade = 0.05;

	/// <summary>How close to the tempo a delay must already be before it is left alone.</summary>
	public const double SyncTolerance = 0.05;

	/// <summary>The interval below which a delay is at the tempo already: a slap or faster engages the ear at its own rate.</summary>
	public const double SlapBeats = 0.2;

	/// <summary>The over-compression ratio.</summary>
	public const double HeavyRatio = 8;

	/// <summary>The threshold a heavy ratio has to sit at before it is cleanup.</summary>
	public const double LowThresholdDb = -30;

	/// <summary>The dynamic range an over-compressed part has left.</summary>
	public const double FlatCrestDb = 8;

	/// <summary>The ratio the over-compression is eased to.</summary>
	public const double EasedRatio = 4;

	/// <summary>How far the threshold is raised when the compression is eased.</summary>
	public const double ThresholdEaseDb = 6;

	/// <summary>The note/division grid a delay's repeat time snaps to, the divisions the sync control reaches.</summary>
	private static readonly double[] DivisionBeats = [0.25, 1.0 / 3, 0.5, 0.75, 2.0 / 3, 1, 1.5, 2, 3, 4, 8];

	private static readonly string[] DivisionNames =
		["1/16", "1/8T", "1/8", "1/8D", "1/4T", "1/4", "1/4D", "1/2", "1/2D", "1 bar", "2 bars"];

	private static string T(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

	/// <summary>
	/// Roles are taken as drums when their value is 0 through 4, so this relies on the order of the
	/// role enum.
	/// </summary>
	private static bool IsDrum(AutoMixRole role) => (uint)role <= 4;

	/// <summary>The song ends on a cut: the last clip has no fade out and is full when the transport stops.</summary>
	public static AutoMixFinding? AbruptEnd(Project project)
	{
		var enabled = project.Tracks.Where(t => !t.Mute && !t.IsReturn && !t.Disabled).ToList();
		// With no enabled clip the end is 0 and nothing is reported.
		var end = enabled.SelectMany(t => t.Clips).Where(c => c.Enabled).Select(c => c.End).DefaultIfEmpty(0).Max();

		if (end <= 0) return null;

		// The clips that end the transport, and are cut rather than faded out. A shared fade out is a choice
		// a human keeps; only a clip still at full level at the very end gets the fix.
		const double endSlack = 0.001;
		const double second = 0.5; // Not a cut if there is only a blink of it to hear.
		var stops = enabled.Select(t => (t, clips: t.Clips.OfType<AudioClipModel>().Where(c =>
			c.Enabled && c.End >= end - endSlack && c.FadeOut < NoFade && c.Length > second).ToList())).Where(x => x.clips.Count > 0)
			.ToList();

		if (stops.Count == 0) return null;

		var names = string.Join(", ", stops.Take(3).Select(x => x.t.Name))
			+ (stops.Count > 3 ? T($" and {stops.Count - 3} more") : "");

		var fix = new AutoMixFix("fade", T($"Fade the last clips out over {EndFadeBeats:0} beats"),
			"Only the fades of those clips change; their fade in, length and gain stay.",
			[..stops.Select(x => (AutoMixAction)new AutoMixClipFades(x.t.Id,
				[..x.clips.Select(c => ((ulong, double?, double?))(c.Id, null, Math.Round(Math.Min(EndFadeBeats, c.Length / 2), 3)))]))]);

		// The finding's second number reuses SlapBeats as a fixed value, not as a beat count.
		return new AutoMixFinding("abruptend", AutoMixFindingKind.Ends, SlapBeats,
			T($"The song stops on a cut: {names} end{(stops.Count == 1 ? "s" : "")} with no fade"),
			"A sound stopped at full level ends on a click and a jolt; a short fade out lets the last note go, and the effects' tails carry on after it.",
			[.. stops.Select(x => x.t.Id)], [fix]);
	}

	/// <summary>The song begins inside a sound: the first clip starts part way into its recording, so it opens on a cut it never had when it was written.</summary>
	public static AutoMixFinding? AbruptStart(Project project)
	{
		var enabled = project.Tracks.Where(t => !t.Mute && !t.IsReturn && !t.Disabled).ToList();
		// -1 stands for no clips, since a real start is never below 0.
		var first = enabled.SelectMany(t => t.Clips).Where(c => c.Enabled).Select(c => c.Start).DefaultIfEmpty(-1).Min();

		if (first < 0) return null;

		const double sourceSlack = 0.01;
		var late = enabled.Where(t => t.Clips.OfType<AudioClipModel>().Any(c =>
			c.Enabled && Math.Abs(c.Start - first) < 0.001 && c.SourceStart > sourceSlack && c.FadeIn < NoFade)).ToList();

		if (late.Count == 0) return null;

		return new AutoMixFinding("abruptstart", AutoMixFindingKind.Ends, 0.1,
			T($"The song starts mid-sound: {string.Join(", ", late.Take(3).Select(t => t.Name))} start{(late.Count == 1 ? "s" : "")} inside {(late.Count == 1 ? "its" : "their")} file with no fade"),
			"The first clip begins part way into its recording, so the song starts on a cut. Give it a short fade in, or move its start back to where the sound begins.",
			[.. late.Select(t => t.Id)], System.Array.Empty<AutoMixFix>());
	}

	/// <summary>The note/division a beat count is nearest to, and how far off it is as a fraction of the beat.</summary>
	public static (int Division, double Off) NearestDivision(double beats)
	{
		// Distance is measured on a log scale, so a ratio counts the same either way: 0.375 beats
		// is as far from 0.25 (x1.5) as 0.5625 is from 0.375. Ties go to the earlier, shorter
		// division.
		var division = Enumerable.Range(0, DivisionBeats.Length).MinBy(i => Math.Abs(Math.Log(beats / DivisionBeats[i])));
		// Off is relative to the chosen division: 0.55 beats against 0.5 gives 0.1, a 10 % miss.
		return (division, Math.Abs(beats / DivisionBeats[division] - 1));
	}

	/// <summary>A delay keeps repeating at its own time, so against the tempo it drifts: the only fix the delay offers is to fall with the song.</summary>
	public static IEnumerable<AutoMixFinding> UnsyncedDelay(Project project)
	{
		// Clamped so a zero or wild tempo cannot divide by zero or throw the beat counts off; the
		// message and fix report this clamped tempo.
		var tempo = Math.Clamp(project.Tempo, 20, 999);

		foreach (var track in project.Tracks.Where(t => !t.Mute))
		foreach (var device in track.Devices.Where(d => d.Type == "delay" && !d.Bypass && (d.Param("sync") ?? 0) < 0.5))
		{
			// With no time set, the delay is read as 250 ms.
			var time = device.Param("time") ?? 250;
			// Milliseconds to beats: 375 ms at 120 BPM is 0.375 * 2 = 0.75 beats, a dotted eighth
			// with no drift.
			var beats = time / 1000 * tempo / 60;

			// Faster than a sixteenth is a slap, which is at the tempo already.
			if (beats < SlapBeats || beats > 9) continue;

			var (division, off) = NearestDivision(beats);

			if (off <= SyncTolerance) continue;

			// Severity rises with the miss and is held between 0.15 and 0.40: 10 % off scores
			// 0.25.
			yield return new AutoMixFinding(
				$"unsynced:{track.Id}:{device.Id}", AutoMixFindingKind.Space,
				Math.Round(Math.Clamp(0.15 + off, 0.15, 0.40), 3),
				T($"{device.Name ?? "Delay"} on {track.Name} repeats every {time:0} ms, {off * 100:0} % off the beat at {tempo:0} BPM"),
				"Echoes in free time drift against the beat and blur the groove; at the song's tempo they fall with it.",
				[track.Id],
				[new AutoMixFix("sync", T($"Sync it to {DivisionNames[division]} ({DivisionBeats[division] * 60000 / tempo:0} ms)"),
					"Only its timing changes; its feedback, tone and mix stay.",
					[new AutoMixSetDeviceParam(track.Id, device.Id, "sync", 1),
					 new AutoMixSetDeviceParam(track.Id, device.Id, "division", division)])]);
		}
	}

	/// <summary>Over-compression: a high ratio from a low threshold on a part that plays throughout, so the part is pressed flat and its peaks are gone.</summary>
	public static IEnumerable<AutoMixFinding> HeavyCompression(IReadOnlyList<AutoMixStem> stems, IReadOnlyDictionary<ulong, AutoMixRole> roles, Project project)
	{
		// Silent stems are skipped; only a part whose crest is already under 8 dB is tested
		// against its compressor settings.
		foreach (var stem in stems.Where(s => !s.Features.IsSilent && s.Features.CrestDb < FlatCrestDb))
		{
			// The bus is where this is meant to be done, and the rhythm section is held to its dynamics on purpose.
			if (roles.TryGetValue(stem.TrackId, out var role) && IsDrum(role)) continue;

			var track = project.FindTrack(stem.TrackId);
			if (track is null) continue;

			// Sidechained compressors are left out, since they answer to another signal.
			foreach (var device in track.Devices.Where(d => d.Type == "compressor" && !d.Bypass && d.Sidechain is null))
			{
				var ratio = device.Param("ratio") ?? 4;
				var threshold = device.Param("threshold") ?? -18;
				// Both must hold: a ratio of 8 or more and a threshold of -30 dB or lower.
				if (ratio < HeavyRatio || threshold > LowThresholdDb) continue;

				// Raised by 6 dB but never above 0 dB: -36 becomes -30.
				var eased = Math.Min(0, threshold + ThresholdEaseDb);

				yield return new AutoMixFinding(
					$"squashed:{track.Id}:{device.Id}", AutoMixFindingKind.Tone,
					Math.Round(Math.Clamp(0.20 + (HeavyRatio - stem.Features.CrestDb) * 0.04, 0.20, 0.45), 3),
					T($"{stem.Name} is squashed flat: {device.Name ?? "Compressor"} at {ratio:0.#}:1 from {threshold:0} dB, {stem.Features.CrestDb:0.0} dB of crest left"),
					"A high ratio from a low threshold presses every note to the same level: the part stops breathing, sounds small, and its loud moments no longer stand out.",
					[track.Id],
					[new AutoMixFix("ease", T($"Ease it: {EasedRatio:0}:1 from {eased:0} dB"),
						"The compressor stays where it is; only its ratio and threshold change, so the part keeps some control and gets its peaks back.",
						[new AutoMixSetDeviceParam(track.Id, device.Id, "ratio", EasedRatio),
						 new AutoMixSetDeviceParam(track.Id, device.Id, "threshold", eased)])]);
			}
		}
	}
}
