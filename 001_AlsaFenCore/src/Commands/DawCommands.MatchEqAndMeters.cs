/*
 * Registers the commands for Match EQ devices, the arrangement matrix, the Maximizer and metering
 * on a command registry. Each handler reads its arguments, calls into the shared DawSession
 * captured by its closure, and shapes the result as a JsonObject. Device commands first resolve
 * the track and device id with Owner(args) and pass that pair to the session. Cells and TryId turn
 * client JSON into matrix edits and reject malformed input before any edit runs. MatrixJson
 * renders matrix data for two of the commands, and meter.analyze must load its reference sample
 * before starting the offline render.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands {
	/// <summary>
	/// The deviceId and target parameter descriptors are built once here and reused by several of
	/// the Match EQ commands below.
	/// </summary>
	static void RegisterMatchEq(CommandRegistry r, DawSession s) {
		var device = Param(
			"deviceId",
			CommandParamType.Integer,
			"Match EQ device id.",
			true);

		var target = Param(
			"target",
			CommandParamType.String,
			"reference, input or both.",
			true);

		r.Register(new CommandInfo(
			"matcheq.state",
			"Match EQ State",
			"The captured reference and input (length, source) and the live capture: what is "
			+ "running, seconds so far, whether a sidechain signal arrives.",
			[TrackIdParam, device],
			"{ reference, input, capturing, referenceSeconds, inputSeconds, sidechain, text }"), args => {
			// Owner(args) yields the owning track and device id, and every Match EQ handler passes
			// that pair to the session.
			var (track, id) = Owner(args);
			MatchEqState state = s.MatchEqOf(track, id);
			// The capture status is null when no capture exists for the device. In that case
			// "capturing" reads "none", both second counts read 0 and sidechain reads false.
			MatchCaptureStatus? capture = s.MatchCaptureStatusOf(track, id);
			return new JsonObject {
				["reference"] = CaptureJson(state.Reference),
				["input"] = CaptureJson(state.Input),
				["capturing"] = capture is { } c
					? c.Running.ToString().ToLowerInvariant()
					: "none",
				["referenceSeconds"] = capture?.ReferenceSeconds ?? 0,
				["inputSeconds"] = capture?.InputSeconds ?? 0,
				["sidechain"] = capture?.Sidechain ?? false,
				["text"] = state.ToText(),
			};
		});

		r.Register(new CommandInfo(
			"matcheq.startCapture",
			"Start Match Capture",
			"Start averaging the spectrum of the reference (the device's sidechain), the input, or "
			+ "both; play the material, then matcheq.stopCapture.",
			[TrackIdParam, device, target],
			"null"), args => {
			var (track, id) = Owner(args);
			s.StartMatchCapture(track, id, MatchTargetOf(args));
			return null;
		});

		// This command is registered as async because stopping waits on the session. The state it
		// returns is the one the session stored, so the reply shows what the device now holds.
		r.RegisterAsync(new CommandInfo(
			"matcheq.stopCapture",
			"Capture Match Spectrum",
			"Stop capturing and store the captured spectra in the device (one Undo step).",
			[TrackIdParam, device, target],
			"{ reference, input }"), async args => {
			var (track, id) = Owner(args);
			MatchEqState state = await s.StopMatchCaptureAsync(track, id, MatchTargetOf(args));
			return new JsonObject {
				["reference"] = CaptureJson(state.Reference),
				["input"] = CaptureJson(state.Input),
			};
		});

		// AllowInScripts is false for this file-reading command, as it is for the meter commands
		// further down.
		r.Register(new CommandInfo(
			"matcheq.loadReferenceFile",
			"Load Match Reference File",
			"Use the long-term spectrum of an audio file (WAV, AIFF, FLAC, MP3, OGG) as the "
			+ "reference.",
			[TrackIdParam, device, Param(
				"path", CommandParamType.String, "Audio file.", true)],
			"null",
			Undoable: true) {
			AllowInScripts = false,
		}, args => {
			var (track, id) = Owner(args);
			s.LoadMatchReferenceFile(track, id, args.String("path"));
			return null;
		});

		r.Register(new CommandInfo(
			"matcheq.clear",
			"Clear Match Captures",
			"Forget the captured reference, input or both (the filter becomes flat).",
			[TrackIdParam, device, target],
			"null",
			Undoable: true), args => {
			var (track, id) = Owner(args);
			s.ClearMatch(track, id, MatchTargetOf(args));
			return null;
		});

		r.Register(new CommandInfo(
			"matcheq.setState",
			"Set Match EQ",
			"Replace the captures with state text (see matcheq.state → text).",
			[TrackIdParam, device, Param(
				"text", CommandParamType.String, "State text.", true)],
			"null",
			Undoable: true), args => {
			var (track, id) = Owner(args);
			s.SetMatchEqText(track, id, args.String("text"));
			return null;
		});

		r.Register(new CommandInfo(
			"matcheq.curves",
			"Match EQ Curves",
			"The match curve and the smoothed reference and input (dB) on the analysis grid, per "
			+ "channel pair (left/right or mid/side; Stereo: both the same).",
			[TrackIdParam, device],
			"{ hz: [...], pairs: [ { correction: [...], reference: [...], input: [...] } ] } or "
			+ "null without both captures"), args => {
			var (track, id) = Owner(args);
			// Only the pair-0 correction curve is probed. A null result stands for "no usable
			// curves" and makes the whole reply null, so pair 1 is read without its own check.
			if (s.MatchCurve(track, id, MatchCurve.Correction, 0) is null) {
				return null;
			}

			var pairs = new JsonArray();
			// Exactly two pairs are emitted, indexes 0 and 1, and each carries the correction,
			// reference and input curves for that pair.
			for (int pair = 0; pair < 2; pair++) {
				pairs.Add(new JsonObject {
					["correction"] = Values(s.MatchCurve(track, id, MatchCurve.Correction, pair)),
					["reference"] = Values(s.MatchCurve(track, id, MatchCurve.Reference, pair)),
					["input"] = Values(s.MatchCurve(track, id, MatchCurve.Input, pair)),
				});
			}

			// The frequency grid is emitted once and shared by both pairs, so every curve array
			// lines up with hz index by index.
			return new JsonObject {
				["hz"] = Values(AudioEngine.MatchEqGrid()),
				["pairs"] = pairs,
			};
		});
	}

	// --- Arrangement matrix ---

	static void RegisterMatrix(CommandRegistry r, DawSession s) {
		// This command takes no parameters and renders the session's current matrix through
		// MatrixJson.
		r.Register(new CommandInfo(
			"arrangement.matrix",
			"Arrangement Matrix",
			"The arrangement as sections × tracks: each section (marker with a length) with its "
			+ "energy and target, each audio and MIDI track (not hidden; groups and returns are "
			+ "not rows) with one cell per section — fill 0..1 (the share of the section its "
			+ "active clips cover), density (16 values 0..1 along the section: "
			+ "MIDI note onsets, two a beat is full; audio: clip coverage), automation (a point "
			+ "of the track's automation inside the section), deactivated (a deactivated clip "
			+ "lies there). Turn cells on and off with arrangement.setLayer(s).",
			[], "{ bins, sections: [{ markerId, name, kind, bar, bars, start, length, energy, "
				+ "target, layers }], tracks: [{ trackId, name, type, group, depth, locked, "
				+ "cells: [{ on, fill, notes, automation, deactivated, density }] }] }"),
			_ => MatrixJson(s, s.ArrangementMatrix()));

		r.Register(new CommandInfo(
			"arrangement.setLayer",
			"Set Layer",
			"Turn a track on or off in a section, as Energy Target's fixes do: off deactivates its "
			+ "clips inside the section (split at the section's edges; nothing is deleted); on "
			+ "plays its deactivated clips there again, or, with none, repeats its active clips "
			+ "from the section where it plays most over the section. One Undo step; nothing "
			+ "changes when the cell already is so.",
			[Param(
				"trackId", CommandParamType.Integer,
				"Track id (an audio or MIDI track, not frozen).",
				true),
			Param(
				"sectionId", CommandParamType.Integer,
				"Section marker id (arrangement.matrix markerId).",
				true),
			Param(
				"on", CommandParamType.Boolean,
				"true — the track plays in the section, false — it does not.",
				true)],
			"{ changed, trackId, sectionId, on, fill }",
			Undoable: true), args => {
			ulong track = args.Id("trackId");
			ulong marker = args.Id("sectionId");
			bool on = args.Boolean("on");
			// SetLayer reports whether anything changed. The matrix is then rebuilt after the
			// edit, so the returned fill reflects the new state rather than the old one.
			bool changed = s.SetLayer(track, marker, on);

			// RowOf and ColumnOf can return a negative index when the track or marker has no place
			// in the matrix. In that case fill is null instead of indexing the cell. For example,
			// a track that is not a row gives row -1 and a null fill.
			ArrangementMatrixData matrix = s.ArrangementMatrix();
			int row = matrix.RowOf(track);
			int column = matrix.ColumnOf(marker);
			return new JsonObject {
				["changed"] = changed,
				["trackId"] = track,
				["sectionId"] = marker,
				["on"] = on,
				["fill"] = row >= 0 && column >= 0
					? Math.Round(matrix.Cell(row, column).Fill, 3)
					: null,
			};
		});

		r.Register(new CommandInfo(
			"arrangement.setLayers",
			"Set Layers",
			"Several cells of the matrix at once, in order, as one Undo step (a drag over the "
			+ "matrix): each as arrangement.setLayer. A cell that cannot be done (a frozen track, "
			+ "nothing to bring in) is skipped and named.",
			[Param(
				"cells", CommandParamType.Json, "[{ trackId, sectionId, on }] — at most 4096.",
				true)],
			"{ changed, skipped: [{ trackId, sectionId, reason }] }",
			Undoable: true), args => {
			(int changed, IReadOnlyList<(MatrixEdit Edit, string Reason)> skipped) =
				s.SetLayers(Cells(args.Json("cells")));

			// Cells parses and validates the whole list before SetLayers runs, so one malformed
			// cell rejects the call with no edit made. The skipped cells come back from the
			// session paired with the reason for each.
			return new JsonObject {
				["changed"] = changed,
				["skipped"] = new JsonArray([.. skipped.Select(x => (JsonNode)new JsonObject {
					// Each skipped entry echoes the ids of the edit the session could not apply,
					// next to its reason.
					["trackId"] = x.Edit.TrackId,
					["sectionId"] = x.Edit.MarkerId,
					["reason"] = x.Reason,
				})]),
			};
		});
	}

	/// <summary>
	/// Turns the "cells" JSON into matrix edits in their given order, keeping any duplicates. An
	/// empty array gives an empty list.
	/// </summary>
	internal static IReadOnlyList<MatrixEdit> Cells(JsonNode node) {
		if (node is not JsonArray array) {
			throw new ArgumentException("cells must be an array of { trackId, sectionId, on }.");
		}

		// The size limit is checked before any element is parsed, so an oversized request fails
		// without reading its cells.
		if (array.Count > MaxMatrixCells) {
			throw new ArgumentException($"At most {MaxMatrixCells} cells at once.");
		}

		var cells = new List<MatrixEdit>(array.Count);
		foreach (JsonNode? node2 in array) {
			// Every element must be an object with two readable ids and an "on" value readable as
			// a bool. The first element that fails throws for the whole list.
			if (node2 is not JsonObject c
				|| !TryId(c["trackId"], out ulong track)
				|| !TryId(c["sectionId"], out ulong marker)
				|| c["on"] is not JsonValue v
				|| !v.TryGetValue(out bool on)) {
				throw new ArgumentException(
					"Each cell is { trackId, sectionId, on } with integer ids and a boolean on.");
			}

			cells.Add(new MatrixEdit(track, marker, on));
		}

		return cells;
	}

	/// <summary>An id as clients send it: an unsigned or non-negative integer, or a whole
	/// non-negative number.</summary>
	static bool TryId(JsonNode? node, out ulong id) {
		// id is set to zero first so that every false return leaves it defined.
		id = 0;
		if (node is not JsonValue value) {
			return false;
		}

		// Reads are tried from the most exact to the loosest: unsigned integer, then non-negative
		// long, then a whole non-negative double.
		if (value.TryGetValue(out id)) {
			return true;
		}

		if (value.TryGetValue(out long asLong) && asLong >= 0) {
			id = (ulong)asLong;
			return true;
		}

		// A number sent as 4.0 passes this check and becomes 4. A value of 4.5 fails the
		// whole-number test, and -1 fails every branch, so both return false.
		if (value.TryGetValue(out double asDouble) && asDouble is >= 0
			&& asDouble == Math.Floor(asDouble) && asDouble <= ulong.MaxValue) {
			id = (ulong)asDouble;
			return true;
		}

		return false;
	}

	/// <summary>
	/// Builds the matrix reply. Sections come from m.Columns, and tracks come from m.Rows, where
	/// m.Cells[i] holds row i's cells in column order. "bins" is fixed at 16, the length the
	/// description gives for each density array.
	/// </summary>
	internal static JsonObject MatrixJson(DawSession s, ArrangementMatrixData m) {
		// The project's time signature turns each section's beat positions into a bar number and a
		// bar count.
		TimeSignature signature = s.Project.TimeSignature;
		return new JsonObject {
			["bins"] = 16,
			["sections"] = new JsonArray([.. m.Columns.Select(c => (JsonNode)new JsonObject {
				// bars divides the length in beats by the beats per bar, rounded to three places.
				// For example, 16 beats in a 4-beat bar give 4, and 6 beats give 1.5.
				["markerId"] = c.MarkerId,
				["name"] = c.Name,
				["kind"] = c.Kind.ToString().ToLowerInvariant(),
				["bar"] = MusicalPosition.FromBeats(c.Start, signature).Bar,
				["bars"] = Math.Round(c.Length / signature.BeatsPerBar, 3),
				["start"] = c.Start,
				["length"] = c.Length,
				["energy"] = Math.Round(c.Energy, 3),
				["target"] = c.Target >= 0 ? (JsonNode)Math.Round(c.Target, 3) : null,
				["layers"] = c.Layers,
			})]),
			["tracks"] = new JsonArray([
				.. m.Rows.Select((row, i) => (JsonNode)new JsonObject {
					// Row i of m.Rows pairs with m.Cells[i], so the rows and the cell lists must
					// stay in the same order.
					["trackId"] = row.TrackId,
					["name"] = row.Name,
					["type"] = row.Type.ToString().ToLowerInvariant(),
					["group"] = row.Group,
					["depth"] = row.Depth,
					["locked"] = row.Locked,
					["cells"] = new JsonArray([.. m.Cells[i].Select(c => (JsonNode)new JsonObject {
						// Fill is rounded to three places and each density value to two.
						["on"] = c.On,
						["fill"] = Math.Round(c.Fill, 3),
						["notes"] = c.Notes,
						["automation"] = c.Automation,
						["deactivated"] = c.Deactivated,
						["density"] = new JsonArray([.. c.Density.Select(d => (JsonNode)Math.Round(d, 2))]),
					})]),
				})]),
		};
	}

	/// <summary>
	/// The Maximizer commands: meters and matching the loudness target.
	/// </summary>
	static void RegisterMaximizer(CommandRegistry r, DawSession s) {
		// This device parameter is the Maximizer's own descriptor, shared by both Maximizer
		// commands.
		var device = Param(
			"deviceId",
			CommandParamType.Integer,
			"Maximizer device id.",
			true);

		r.Register(new CommandInfo(
			"maximizer.meters",
			"Maximizer Meters",
			"Gain reduction in dB (total and per stage: Leveler, Clip, Limiter), output true peak in "
			+ "dBTP, short-term (3 s) and 10-second loudness in LUFS, input peak in dB.",
			[TrackIdParam, device],
			"{ reductionDb, levelerDb, clipDb, limiterDb, truePeakDb, shortTermLufs, loudnessLufs, "
			+ "inputPeakDb }"), args => {
			// The device type is checked before the meters are read, so a different kind of device
			// fails with an ArgumentException instead of returning another device's values.
			var (track, id) = Owner(args);
			RequireMaximizer(s, track, id);
			// The meter list is read by fixed position 0 to 7. Gain reductions are rounded to two
			// decimals and peaks and loudness to one, so the order must match what MeterValuesOf
			// returns.
			IReadOnlyList<float> v = s.MeterValuesOf(track, id);
			return new JsonObject {
				["reductionDb"] = MachineJson.Value(v[0], 2),
				["levelerDb"] = MachineJson.Value(v[1], 2),
				["clipDb"] = MachineJson.Value(v[2], 2),
				["limiterDb"] = MachineJson.Value(v[3], 2),
				["truePeakDb"] = MachineJson.Value(v[4], 1),
				["shortTermLufs"] = MachineJson.Value(v[5], 1),
				["loudnessLufs"] = MachineJson.Value(v[6], 1),
				["inputPeakDb"] = MachineJson.Value(v[7], 1),
			};
		});

		r.Register(new CommandInfo(
			"maximizer.matchTarget",
			"Match Loudness Target",
			"Move Threshold so the output loudness of the last 10 seconds reaches the Target (LUFS). "
			+ "Play the loudest part first; press again to refine.",
			[TrackIdParam, device],
			"{ threshold, measuredLufs, targetLufs }",
			Undoable: true), args => {
			var (track, id) = Owner(args);
			RequireMaximizer(s, track, id);
			// The session returns the new threshold and reports the measured and target loudness
			// through out parameters. All three are rounded to 0.1 for the reply.
			double threshold = s.MaximizerMatchTarget(track, id, out double measured, out double target);
			return new JsonObject {
				["threshold"] = Math.Round(threshold, 1),
				["measuredLufs"] = Math.Round(measured, 1),
				["targetLufs"] = Math.Round(target, 1),
			};
		});
	}

	/// <summary>
	/// Compares the session's type string for the device with "maximizer". Any other result throws
	/// an ArgumentException.
	/// </summary>
	static void RequireMaximizer(DawSession s, ulong track, ulong id) {
		if (s.DeviceTypeOf(track, id) != "maximizer") {
			throw new ArgumentException($"Device {id} is not a Maximizer.");
		}
	}

	/// <summary>The listening parameters of meter.measure and meter.spectrum.</summary>
	static CommandParameter[] MeterParams => [
		Param("trackIds", CommandParamType.Json,
			"Only these tracks, e.g. [1, 2] (default: every track). The master is always included.", false),
		Param("seconds", CommandParamType.Number, "How long to listen, 0.2-10 (default 1).", false),
	];

	/// <summary>The metering commands: levels and spectra of the playing song, and the offline
	/// analysis.</summary>
	static void RegisterMeters(CommandRegistry r, DawSession s) {
		// meter.measure and meter.spectrum share MeasureAsync and differ only in the spectrum
		// flag. Both are kept out of scripts and filed under Mix.
		r.RegisterAsync(new CommandInfo(
			"meter.measure",
			"Measure Levels",
			"Listen to the playing song for a moment and report each track's level after its fader "
			+ "and the master's. The transport must be playing; a reading covers only these seconds.",
			MeterParams,
			"{ playing, beat, seconds, tracks: [{ trackId, name, peakDb, rmsDb, balanceDb, "
			+ "correlation }], master: { peakDb, rmsDb, balanceDb, correlation, truePeakDb } }") {
			AllowInScripts = false, Category = "Mix" },
			args => MeasureAsync(args, s, spectrum: false));

		r.RegisterAsync(new CommandInfo(
			"meter.spectrum",
			"Read Spectrum",
			"Listen to the playing song for a moment and report each track's mean spectrum in 31 "
			+ "third-octave bands (a full-scale sine reads about 0 dB, floor -90). The transport "
			+ "must be playing.",
			MeterParams,
			"{ playing, beat, seconds, centers: [Hz...], tracks: [{ trackId, name, bandsDb: [...] }],"
			+ " master: { bandsDb: [...] } }") {
			AllowInScripts = false, Category = "Mix" },
			args => MeasureAsync(args, s, spectrum: true));

		r.RegisterAsync(new CommandInfo(
			"meter.analyze",
			"Analyze Offline",
			"Render a range of the arrangement on a copy of the project, faster than it plays, and "
			+ "report the Master and each track there: integrated loudness (LUFS), true peak, loudness "
			+ "range, 31 third-octave bands, stereo correlation, six-band levels, the tracks that "
			+ "fight in a band, and the loudness of each section and bar. Needs no playing "
			+ "transport; the same project gives the same answer. The project does not change.",
			[Param("from", CommandParamType.Number, "Start, beats (default 0).", false),
				Param("to", CommandParamType.Number,
					"End, beats (default the end of the last clip).", false), Param("trackIds",
						CommandParamType.IntegerList,
						"Only these tracks (default every audio and MIDI track that plays). The Master is always "
						+ "measured.", false), Param("conflicts",
							CommandParamType.Boolean, "Report the tracks that fight in a band (default true).", false),
				Param("sections", CommandParamType.Boolean,
					"Loudness of each section in the range (default true).", false), Param(
						"bars", CommandParamType.Boolean,
						"Loudness of each bar, up to 512 bars (default true).", false),
				Param(
					"trackSpectrum", CommandParamType.Boolean,
					"Also the 31 bands of each track (default false: the six bands).", false), Param(
						"reference", CommandParamType.Boolean,
						"Compare the sections with the reference track loaded in a Loudness Meter of "
						+ "the project (default false).", false)],
			"{ from, to, seconds, master: { lufs, truePeakDb, lra, maxShortTermLufs, "
			+ "maxMomentaryLufs, correlation, lowCorrelation, bandsDb }, centers, bands, "
			+ "tracks: [{ trackId, name, lufs, peakDb, truePeakDb, crestDb, activeShare, "
			+ "correlation, bandsDb, spectrumDb? }], skipped, "
			+ "conflicts: [{ a, b, nameA, nameB, band, range, score, timeShare }], "
			+ "sections: [{ markerId, name, start, end, lufs, peakDb, maxShortTermLufs, "
			+ "energy, note? }], bars: [{ bar, lufs, peakDb }], "
			+ "reference?: { name, lufs, correlation, sections: [{ name, oursLu, referenceLu }], "
			+ "notes }, notes }") { AllowInScripts = false, Category = "Mix" }, async args => {
				// trackIds stays null when the argument is omitted. ToList runs the projection at
				// once, so a negative id throws here, before any rendering starts.
				IReadOnlyList<int>? ids = args.IntegerList("trackIds");
				List<ulong>? trackIds = ids?.Select(id => {
					if (id < 0) {
						throw new ArgumentException("trackIds must be track ids.");
					}

					return (ulong)id;
				}).ToList();

				// Options the caller omits fall back to their defaults here: conflicts, sections
				// and bars are on, and trackSpectrum is off.
				var options = new DawSession.AnalysisOptions(
					args.OptionalNumber("from"),
					args.OptionalNumber("to"),
					trackIds,
					args.Boolean("conflicts", true),
					args.Boolean("sections", true),
					args.Boolean("bars", true),
					args.Boolean("trackSpectrum", false));
				string? referencePath = null;
				// Asking for a reference comparison with no reference found throws an
				// ArgumentException before the analysis begins.
				if (args.Boolean("reference", false)) {
					referencePath = s.LoudnessMeterReference()
						?? throw new ArgumentException(
							"Load a reference track into a Loudness Meter of the project first.");
					s.Samples.Load(referencePath); // Before the render snapshot of the project.
				}

				// No cancellation token is passed here. meter.cancelAnalysis stops a run through
				// s.CancelAnalysis instead.
				DawSession.OfflineAnalysis analysis =
					await s.AnalyzeOfflineAsync(options, cancellationToken: default);
				JsonObject json = AnalysisJson(analysis, s.Project.TimeSignature.BeatsPerBar,
					options.TrackSpectrum);
				if (referencePath is not null) {
					// The reference loudness curve is built on the thread pool after the analysis
					// finishes, from the sample loaded earlier.
					LoudnessCurve curve = await Task.Run(() => LoudnessCurve.FromFile(
						s.Samples, referencePath, 200));
					DawSession.ReferenceComparison comparison =
						DawSession.CompareSectionsWithReference(analysis, curve);
					// The reference correlation is null when it is not a finite number.
					json["reference"] = new JsonObject {
						["name"] = comparison.Name,
						["lufs"] = Lufs(comparison.ReferenceLufs),
						["correlation"] = double.IsFinite(comparison.Correlation)
							? Math.Round(comparison.Correlation, 2)
							: null,
						["sections"] = new JsonArray([
							.. comparison.Sections.Select((s2, i) => {
								// The sections come in the analysis's order; ours is the section
								// against the Master, the reference's is ours less the delta.
								double oursLu = analysis.Sections[i].Lufs - analysis.Master.IntegratedLufs;
								// Worked example: a section at -10 LUFS with the Master at -12
								// gives oursLu +2. A delta of 1.5 then gives referenceLu 0.5. If
								// the difference is not finite, referenceLu is null.
								return (JsonNode)new JsonObject {
									["name"] = s2.Name,
									["oursLu"] = Math.Round(oursLu, 1),
									["referenceLu"] = double.IsFinite(oursLu - s2.Delta)
										? Math.Round(oursLu - s2.Delta, 1)
										: null,
								};
							}),
						]),
						["notes"] = new JsonArray([.. comparison.Notes.Select(n => (JsonNode)n)]),
					};
				}

				return json;
			});

		// This command is synchronous, delegates to the session and always returns null.
		r.Register(new CommandInfo(
			"meter.cancelAnalysis",
			"Cancel Offline Analysis",
			"Stop the running offline analysis (meter.analyze).",
			[],
			"null") { Category = "Mix" }, _ => {
				s.CancelAnalysis();
				return null;
			});
	}

	/// <summary>A loudness the way reports show it: a rounded number, or null at or below
	/// -90 LUFS (silence).</summary>
	static JsonNode? Lufs(double v) => double.IsFinite(v) && v > -90
		? Math.Round(v, 1)
		: null;
}
