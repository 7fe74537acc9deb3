/*
 * Registers the fit-search command and the drum-pad audition commands; each handler reads its
 * arguments, calls one session method and turns the result or the session's state into JSON. Fit
 * search works out a reference sample from a path or a Drum Rack pad, picks a folder to search,
 * and awaits the session's ranking, which FitSearchJson shapes. The audition commands form a
 * sequence: auditionSample starts with a list, next and previous step through it, and commit or
 * cancel end it. Most of them answer with PadAuditionJson, which reads the session's PadAudition.
 */
namespace AlsaFen.Core.Commands;

using System.Text.Json.Nodes;

public static partial class DawCommands
{
	// Fit search and the drum-pad audition.

	private static void RegisterFitSearch(CommandRegistry r, DawSession s)
	{
		r.RegisterAsync(new CommandInfo("browser.fitSearch", "Find Samples That Fit",
			"Rank the audio files of a folder by how they fit the project: similarity to the reference sample, key against "
			+ "the project Root and the bass, tempo of loops, the bands the rest of the mix already fills, and for kicks "
			+ "the tail tone and lows against the bass. The reference is a file (path) or the sample of a Drum Rack pad "
			+ "(trackId and pad; the mix is then heard without that track). Analyses are cached in the user library.",
			[
				Param("path", CommandParamType.String, "Reference sample file.", false),
				Param("trackId", CommandParamType.Integer, "MIDI track with a Drum Rack.", false),
				Param("pad", CommandParamType.Integer, "Pad 0…15 whose sample is the reference.", false),
				Param("folder", CommandParamType.String, "Folder to search, with its subfolders (default: the reference sample's folder).", false),
				Param("limit", CommandParamType.Integer, "Results, 1…500 (default 50).", false)
			],
			"{ reference, trackId, pad, candidates, fromCache, decoded, unreadable, context: { tempo, root, scale, bassNote, mixBandDb, bassBandDb, source, from, to, tracks, renderSeconds, note }, results: [{ path, name, score, summary, parts: [{ part, value, weight, loss, reason }] }] }",
			false) { AllowInScripts = false, Category = "Browser" },
			async a =>
			{
				// Each optional argument becomes null when absent, so the checks below can tell
				// "not given" apart from a value.
				ulong? trackId = a.Has("trackId") ? a.Id("trackId") : null;
				int? pad = a.Has("pad") ? a.Integer("pad") : null;
				string? path = a.Has("path") ? a.String("path") : null;
				// Only when path is absent and both trackId and pad are given is the pad's sample
				// looked up; a missing track, instrument or pad sample leaves path null.
				if (path is null && trackId is ulong t && pad is int p)
				{
					if (s.Project.FindTrack(t)?.Instrument?.PadSample(p) is { } padSample)
						path = padSample;
				}
				// Without a folder argument the reference's own directory is searched, taken from
				// its full path so a relative path resolves against the current directory; with no
				// folder and no reference, folder stays null.
				string? folder = a.Has("folder")
					? a.String("folder")
					: (path is null ? null : Path.GetDirectoryName(Path.GetFullPath(path)));
				// A bad folder fails here, before any analysis starts.
				if (folder is not null && !Directory.Exists(folder))
					throw new ArgumentException("Folder not found: " + folder);
				// A path found from the pad only picks the default folder and is not sent as
				// referencePath, while trackId and pad are passed either way; a null folder gives
				// an empty candidate list, and limit defaults to 50.
				var result = await s.FitSearchAsync(
					referencePath: a.Has("path") ? path : null,
					trackId: trackId,
					pad: pad,
					candidates: folder is null ? [] : DawSession.FitCandidates(folder),
					limit: a.Integer("limit", 50));
				return FitSearchJson(result);
			});

		r.Register(new CommandInfo("drumrack.auditionSample", "Audition Sample on Pad",
			"Hear a sample on a Drum Rack pad without changing the project: the pad plays it while the transport goes on. "
			+ "With paths — a list to step through (drumrack.auditionNext / auditionPrevious); index −1 keeps the original "
			+ "sounding. drumrack.auditionCommit keeps the sample (one Undo step), drumrack.auditionCancel restores the pad.",
			[
				TrackIdParam, PadParam,
				Param("path", CommandParamType.String, "Audio file to hear.", false),
				Param("paths", CommandParamType.Json, "Array of audio files to step through (instead of path).", false),
				Param("index", CommandParamType.Integer, "Which of paths sounds first: 0… (default 0), −1 — the original.", false)
			],
			"{ active, trackId, pad, original, path, index, count }",
			false) { AllowInScripts = false },
			a =>
			{
				// A JSON array of paths becomes the list, with null items turned into empty
				// strings; a paths value that is not an array throws, a single path becomes a
				// one-item list, and neither gives an empty list.
				IReadOnlyList<string> paths = a.Json("paths") is JsonArray array
					? [.. array.Select(n => n?.GetValue<string>() ?? "")]
					: a.Has("paths") ? throw new ArgumentException("paths must be an array of file paths.")
					: a.Has("path") ? [a.String("path")]
					: [];
				// Checked after parsing, so an invalid paths value reports its own error first.
				if (a.Has("path") && a.Has("paths"))
					throw new ArgumentException("Give path or paths, not both.");
				// index defaults to 0, the first path of the list.
				s.AuditionPadSamples(a.Id("trackId"), a.Integer("pad"), paths, a.Integer("index", 0));
				return PadAuditionJson(s);
			});

		r.Register(new CommandInfo("drumrack.auditionNext", "Next Auditioned Sample",
			"While auditioning samples on a pad: the next one of the list (the last one stays).",
			[],
			"{ active, trackId, pad, original, path, index, count }",
			false) { AllowInScripts = false },
			_ =>
			{
				s.AuditionNextPadSample();
				return PadAuditionJson(s);
			});

		r.Register(new CommandInfo("drumrack.auditionPrevious", "Previous Auditioned Sample",
			"While auditioning samples on a pad: the previous one; before the first — the pad's original sample.",
			[],
			"{ active, trackId, pad, original, path, index, count }",
			false) { AllowInScripts = false },
			_ =>
			{
				s.AuditionPreviousPadSample();
				return PadAuditionJson(s);
			});

		r.Register(new CommandInfo("drumrack.auditionCommit", "Replace Pad Sample",
			"Keep the sample that is being auditioned on the pad: one Undo step. On the original nothing changes.",
			[],
			"{ kept }",
			true) { AllowInScripts = false },
			_ => new JsonObject { ["kept"] = s.CommitPadAudition() });

		r.Register(new CommandInfo("drumrack.auditionCancel", "Restore Pad Sample",
			"Stop auditioning samples on the pad: it plays its own sample again. No Undo step.",
			[],
			"{ cancelled }",
			false) { AllowInScripts = false },
			_ => new JsonObject { ["cancelled"] = s.CancelPadAudition() });

		r.Register(new CommandInfo("drumrack.auditionState", "Pad Audition State",
			"Whether samples are being auditioned on a pad, and which one sounds.",
			[],
			"{ active, trackId, pad, original, path, index, count }",
			false) { AllowInScripts = false },
			_ => PadAuditionJson(s));
	}

	/// <summary>The pad-audition state as JSON; { active: false } when none is running.</summary>
	public static JsonObject PadAuditionJson(DawSession s)
	{
		// With no audition running only active: false is returned; otherwise path is the sample
		// that sounds now and count is the length of the list.
		var audition = s.PadAudition;
		return audition is null
			? new JsonObject { ["active"] = false }
			: new JsonObject
			{
				["active"] = true,
				["trackId"] = audition.TrackId,
				["pad"] = audition.Pad,
				["original"] = audition.Original,
				["path"] = audition.Current,
				["index"] = audition.Index,
				["count"] = audition.Paths.Count
			};
	}

	// The JSON shape of a fit search; the part names are the FitPart enum lowercased.

	internal static JsonObject FitSearchJson(DawSession.FitSearchResult result)
	{
		var context = result.Context;
		// Root and bass note become note names, bassNote is null when the context has none, and
		// renderSeconds is rounded to two decimals, e.g. 3.14159 gives 3.14.
		return new JsonObject
		{
			["reference"] = result.Reference,
			["trackId"] = result.TrackId,
			["pad"] = result.Pad,
			["candidates"] = result.Candidates,
			["fromCache"] = result.FromCache,
			["decoded"] = result.Decoded,
			["unreadable"] = result.Unreadable,
			["context"] = new JsonObject
			{
				["tempo"] = context.Tempo,
				["root"] = FitScoring.PitchClassName(context.Root),
				["scale"] = AlsaFen.Core.Model.MusicalScale.DisplayName(context.Scale),
				["bassNote"] = context.BassNote is int b ? FitScoring.NoteName(b) : null,
				["mixBandDb"] = Band(context.MixBandDb),
				["bassBandDb"] = Band(context.BassBandDb),
				["source"] = context.Source,
				["from"] = context.From,
				["to"] = context.To,
				["tracks"] = context.Tracks,
				["renderSeconds"] = Math.Round(context.RenderSeconds, 2),
				["note"] = context.Note
			},
			["results"] = new JsonArray(result.Hits.Select(h => (JsonNode)new JsonObject
			{
				// name drops folder and extension, e.g. "/s/Kick 01.wav" gives "Kick 01".
				["path"] = h.Path,
				["name"] = Path.GetFileNameWithoutExtension(h.Path),
				["score"] = h.Score.Total,
				["summary"] = h.Score.Summary,
				["parts"] = new JsonArray(h.Score.Components.Select(p => (JsonNode)new JsonObject
				{
					// Each score component is written with its part name, value, weight, loss and
					// reason.
					["part"] = FitPartName(p.Part),
					["value"] = p.Value,
					["weight"] = p.Weight,
					["loss"] = p.Loss,
					["reason"] = p.Reason
				}).ToArray())
			}).ToArray())
		};
	}

	/// <summary>
	/// Lowercasing with the invariant culture keeps the part names the same under any system
	/// culture.
	/// </summary>
	public static string FitPartName(FitPart part) => part.ToString().ToLowerInvariant();
}
