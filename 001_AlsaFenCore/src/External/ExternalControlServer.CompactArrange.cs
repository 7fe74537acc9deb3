/*
 * Turns compact tool requests into calls on the session. Arrange picks an arrangement operation by
 * its 'action' field, Mix maps action names to automix and master method names, Undo steps through
 * the edit history, Call runs any named method, and Annotations handles project notes. Each
 * handler first lists the fields it accepts, then either reads through Op or runs its edits inside
 * a named Batch. Edits that cut music ask Confirm before the batch starts, with a count of the
 * clips the span would cut. Range and Place turn section names, ids or positions into spans that
 * several actions share.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;
using AlsaFen.Core.Music;

namespace AlsaFen.Core.External;

public sealed partial class ExternalControlServer : IAsyncDisposable
{
	/// <summary>A compact read of what the methods would report at more length: the
	/// song's map, the suggested changes and the energy curve, compatible positions,
	/// the structure and the separate checks.</summary>
	private sealed partial class CompactTools
	{
		/// <summary>The one composition tool.</summary>
		private JsonNode Arrange(Fields a)
		{
			// Every case calls Only with the fields it accepts before it reads any of them.
			switch (a.Text("action"))
			{
				case "structures":
					a.Only("action");
					return new JsonObject
					{
						["structures"] = Op("structure.list")!.DeepClone(),
						["presets"] = Op("arrangement.presets")!.DeepClone()
					};
				case "energy":
					a.Only("action", "loudness");
					return new JsonObject
					{
						["sections"] = Op("arrangement.energy", new JsonObject
						{
							["loudness"] = a.Flag("loudness")
						})!.DeepClone()
					};
				case "advice":
					a.Only("action", "genre");
					return Op("arrangement.advice", GenreArg(a))!;
				case "fix":
				{
					a.Only("action", "id", "genre");
					var id = a.Text("id");
					// The question is asked before Batch opens, and with the same genre that is
					// applied, so the advice it looks up is the advice the session will apply.
					ConfirmAdviceFix(id, a.Has("genre") ? a.Text("genre") : null);
					return Batch("Apply Advice", () =>
					{
						var args = GenreArg(a);
						args["id"] = id;
						return Op("arrangement.applyAdvice", args)!;
					});
				}
				case "target":
					a.Only("action", "section", "target");
					return Batch("Set Energy Target", () => SetEnergy(a));
				case "profile":
					a.Only("action", "genre");
					// The reply from setting the profile is discarded, and the advice computed
					// under the new profile is returned in its place.
					Op("arrangement.setEnergyProfile", new JsonObject { ["genre"] = a.Text("genre") });
					return Op("arrangement.advice")!.DeepClone();
				case "matrix":
					a.Only("action");
					return CompactMatrix(Op("arrangement.matrix")!);
				case "layer":
				{
					a.Only("action", "trackIds", "section", "on");
					if (!a.Has("section"))
						throw a.Fail("'section' (name or id) is required.");
					// Only the start of the resolved span is used; the marker is then found again
					// by that start, and Range has already proved that such a section exists.
					var (start, _) = Range(a);
					// Only section markers are searched, so a point marker at the same position
					// within Geometry.Near is passed over.
					var section = S.Project.Markers
						.First(m => m.IsSection && Geometry.Near(m.Start, start)).Id;
					var ids = a.Ids("trackIds").ToList();
					if (ids.Count == 0) throw a.Fail("'trackIds' is empty.");
					// 'on' defaults to true, so leaving it out turns the layers on.
					var on = a.Flag("on", true);
					return Batch("Set Layers", () =>
					{
						// Each track gets its own setLayer call, all inside one batch.
						foreach (var track in ids)
							ApplyRemote("arrangement.setLayer", new JsonObject
							{
								["sectionId"] = section,
								["trackId"] = track,
								["on"] = on
							});
						return (JsonNode)new JsonObject
						{
							["trackIds"] = new JsonArray(ids.Select(x => (JsonNode)x).ToArray()),
							["section"] = section.ToString(),
							["on"] = on
						};
					});
				}
				case "plan":
					a.Only(["action", .. ArrangeOptions]);
					return Op("arrangement.autoArrangePlan", AutoArrangeArgs(a))!;
				case "build":
					a.Only(["action", .. ArrangeOptions, "transitions"]);
					return Batch("Auto-Arrange", () => AutoArrange(a));
				case "sections":
					a.Only("action", "structure", "at", "replace", "setTempo");
					// Without 'at', the transport's current beat is snapped to Bar with
					// Geometry.Quantize.
					return Batch("Insert Song Structure", () => Op("structure.apply",
						new JsonObject
						{
							["id"] = a.Text("structure"),
							["start"] = a.Has("at")
								? a.Position("at", Signature)
								: Geometry.Quantize(S.GetTransportState().Beat, Bar),
							["replace"] = a.Flag("replace"),
							["setTempo"] = a.Flag("setTempo")
						})!);
				case "insert":
					a.Only("action", "at", "bars");
					return Batch("Insert Bars", () => InsertBars(a));
				case "delete":
				case "duplicate":
				{
					a.Only("action", "section", "from", "to");
					var (from, to) = Range(a);
					if (a.Text("action") == "delete")
					{
						// Only clips that overlap the open interval are counted, with a 1e-9
						// tolerance. With from 16 and to 32, a clip from 8 to 16 is not counted,
						// but one from 30 to 40 is. Duplicate never asks.
						var cut = S.Project.Tracks.Sum(t => t.Clips.Count(c =>
							c.Start < to - 1e-9 && c.End > from + 1e-9));
						if (cut > 0)
							Confirm($"Delete bars {NoteText.FormatPosition(from, Signature)} to " +
								$"{NoteText.FormatPosition(to, Signature)} on every track " +
								$"({cut} clips are cut)? Undo brings them back.");
					}
					return Batch(a.Text("action") == "delete" ? "Delete Bars" : "Duplicate Bars",
						() => EditSpan(a, from, to));
				}
				case "duplicate_tracks":
					a.Only("action", "trackIds");
					return Batch("Duplicate Tracks", () => DuplicateBranch(a));
				default:
					throw a.Fail("'action' is structures, sections, plan, build, energy, " +
						"advice, fix, target, profile, matrix, layer, insert, delete, duplicate " +
						"or duplicate_tracks.");
			}
		}

		/// <summary>'sections' holds the section markers in order and 'tracks' each track's cells
		/// in that order, reduced to their fill and whether they hold automation.</summary>
		private JsonObject CompactMatrix(JsonNode matrix) => new()
		{
			["sections"] = new JsonArray(matrix["sections"]!.AsArray().Select(c => (JsonNode)new JsonObject
			{
				// Each section and track in the matrix must carry these keys; the null-forgiving
				// reads expect them to be present.
				["id"] = c!["markerId"]!.DeepClone(),
				["name"] = Short(c["name"]!.GetValue<string>()),
				["at"] = NoteText.FormatPosition(c["start"]!.GetValue<double>(), Signature),
				["bars"] = c["bars"]!.DeepClone(),
				["energy"] = c["energy"]!.DeepClone()
			}).ToArray()),
			["tracks"] = new JsonArray(matrix["tracks"]!.AsArray().Select(t => (JsonNode)new JsonObject
			{
				["trackId"] = t!["trackId"]!.DeepClone(),
				["name"] = Short(t["name"]!.GetValue<string>()),
				["locked"] = t["locked"]!.DeepClone(),
				["fill"] = new JsonArray(t["cells"]!.AsArray().Select(c =>
					(JsonNode)Math.Round(c!["fill"]!.GetValue<double>(), 2)).ToArray()),
				["automation"] = new JsonArray(t["cells"]!.AsArray().Select(c =>
					(JsonNode)c!["automation"]!.GetValue<bool>()).ToArray())
			}).ToArray())
		};

		/// <summary>
		/// When 'genre' is absent, no 'genre' key is sent at all.
		/// </summary>
		private static JsonObject GenreArg(Fields a)
			=> !a.Has("genre") ? new JsonObject() : new JsonObject { ["genre"] = a.Text("genre") };

		private void ConfirmAdviceFix(string id, string? genre)
		{
			AdviceFix? fix;
			try
			{
				// This recomputes the advice the way the session would, so the span a Shorten fix
				// cuts is known before it is applied.
				fix = S.ArrangementAdvice(genre == null ? null : EnergyTargets.ParseProfile(genre),
						genre == null)
					.Advice.FirstOrDefault(x => x.Id == id)?.Fix;
			}
			catch (ArgumentException)
			{
				// A genre that cannot be parsed skips the question only; the operation itself
				// still runs afterwards.
				return;
			}

			// An unknown id leaves fix null, so only a Shorten fix that was found can lead to a
			// question.
			if (fix is not { Kind: AdviceFixKind.Shorten })
				return;
			// This uses the same overlap count as the delete action, over the span the fix would
			// remove.
			var cut = S.Project.Tracks.Sum(t => t.Clips.Count(c =>
				c.Start < fix.To - 1e-9 && c.End > fix.From + 1e-9));
			if (cut > 0)
				Confirm($"Delete bars {NoteText.FormatPosition(fix.From, Signature)} to " +
					$"{NoteText.FormatPosition(fix.To, Signature)} on every track ({cut} clips are cut)? " +
					"Undo brings them back.");
		}

		/// <summary>
		/// Tool field names are renamed to the session's own: structure becomes structureId, bars
		/// becomes targetBars, and minutes becomes targetMinutes. A field that is not given is left
		/// out of the arguments.
		/// </summary>
		private JsonObject AutoArrangeArgs(Fields a)
		{
			var args = new JsonObject();
			if (a.Has("structure")) args["structureId"] = a.Text("structure");
			if (a.Has("bars")) args["targetBars"] = a.Number("bars");
			if (a.Has("minutes")) args["targetMinutes"] = a.Number("minutes");
			// The check runs after both keys are set, but the throw discards the arguments anyway.
			if (a.Has("bars") && a.Has("minutes"))
				throw a.Fail("pass 'bars' or 'minutes', not both.");
			if (a.Has("from")) args["from"] = a.Position("from", Signature);
			if (a.Has("to")) args["to"] = a.Position("to", Signature);
			if (a.Has("sceneId")) args["sceneId"] = a.Id("sceneId");
			if (a.Has("genre")) args["genre"] = a.Text("genre");
			foreach (var key in new[] { "progressive", "buildUps", "sends", "fills" })
				if (a.Has(key)) args[key] = a.Flag(key);
			if (a.Has("variation")) args["variation"] = a.Number("variation");
			if (a.Has("matrix")) args["matrix"] = a.Object("matrix").DeepClone();
			return args;
		}

		/// <summary>
		/// Returns a span of (start, end) from either a named or numbered section or from 'from'
		/// and 'to'; mixing the two forms is rejected.
		/// </summary>
		private (double, double) Range(Fields a)
		{
			if (a.Has("section"))
			{
				if (a.Has("from") || a.Has("to"))
					throw a.Fail("pass 'section' or 'from' and 'to', not both.");
				var sections = S.Project.Markers.Where(m => m.IsSection).ToList();
				// A JSON string is matched as a name, ignoring case, and the first match wins. Any
				// other value is read as an id.
				var found = a.Node("section") is JsonValue v && v.TryGetValue<string>(out var name)
					? sections.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase))
					: sections.FirstOrDefault(m => m.Id == a.Id("section"));
				return found == null
					? throw a.Fail("no such section; the sections are " +
						(sections.Count == 0 ? "none" : string.Join(", ", sections.Select(m => $"{m.Name} ({m.Id})"))) + ".")
					: (found.Start, found.Start + found.Length);
			}

			var from = a.Position("from", Signature);
			var to = a.Position("to", Signature);
			// 'to' must be strictly after 'from'; with from 8 and to 8 the call fails.
			return to <= from
				? throw a.Fail("'to' must be after 'from'.")
				: (from, to);
		}

		/// <summary>Every section marker with its id and where it starts and how long it is,
		/// so what a layer change or an insertion refers to is a number the answer has already
		/// said rather than one to invent or look up.</summary>
		private JsonArray SectionsNow() => new(S.Project.Markers.Where(m => m.IsSection)
			.OrderBy(m => m.Start).Select(m => (JsonNode)new JsonObject
			{
				["id"] = m.Id,
				["name"] = Short(m.Name),
				["at"] = NoteText.FormatPosition(m.Start, Signature),
				["bars"] = Math.Round(m.Length / Bar, 3)
			}).ToArray());
		private JsonNode Mix(Fields a)
		{
			// An unknown action throws here, before any method is called.
			var method = a.Text("action") switch
			{
				"analyze" => "automix.analyze",
				"apply" => "automix.apply",
				"apply_all" => "automix.applyAll",
				"accept" => "automix.accept",
				"accept_many" => "automix.acceptMany",
				"listen_reference" => "automix.listenReference",
				"preview" => "automix.preview",
				"end_preview" => "automix.endPreview",
				"compare_before" => "automix.compareBefore",
				"guess_template" => "automix.guessTemplate",
				"withdraw" => "automix.withdraw",
				"master" => "master.assistant",
				"state" => "automix.state",
				"cancel" => "automix.cancel",
				"set_role" => "automix.setRole",
				"compare" => "automix.compare",
				"remove" => "automix.remove",
				"set_plane" => "automix.setPlane",
				"set_template" => "automix.setTemplate",
				"dismiss" => "automix.dismiss",
				"restore_dismissed" => "automix.restoreDismissed",
				"master_bypass" => "master.assistantBypass",
				"master_remove" => "master.assistantRemove",
				_ => throw a.Fail("unknown 'action': see this tool's description.")
			};
			// The 'args' object is cloned before it is passed on, and an empty object is sent when
			// it is missing.
			return Op(method, a.Has("args") ? (JsonObject)a.Object("args").DeepClone() : new JsonObject())!;
		}

		private JsonNode Undo(Fields a)
		{
			// The action defaults to undo and the step count to 1.
			var action = a.TextOrNull("action") ?? "undo";
			if (action is not ("undo" or "redo")) throw a.Fail("'action' is undo or redo.");
			var steps = a.IntOr("steps", 1);
			if (steps is < 1 or > 100) throw a.Fail("'steps' is 1 to 100.");
			var done = 0;
			for (var i = 0; i < steps; i++)
			{
				var result = Op(action == "undo" ? "edit.undo" : "edit.redo")!;
				// The loop stops at the first step that reports nothing was done, so 'steps'
				// counts the real steps. Asking for 5 with 3 in the history returns 3.
				if (!result[action == "undo" ? "undone" : "redone"]!.GetValue<bool>())
					break;
				done++;
			}

			return new JsonObject
			{
				["steps"] = done,
				["nextUndo"] = S.UndoLabel,
				["nextRedo"] = S.RedoLabel
			};
		}

		/// <summary>The methods that throw the music away, named so a caller that has not said
		/// so hears the answer before anything happens rather than after.</summary>
		private static IReadOnlySet<string> Deleting => RemoteCommandPolicy.DeletesMusic;

		private JsonNode Call(Fields a)
		{
			var name = a.Text("name");
			// The question comes before Op, so a refused confirmation stops the call before any
			// music is deleted.
			if (Deleting.Contains(name))
				Confirm($"Run {name}? It deletes music; Undo brings it back.");
			// Advice is applied by its id - that is what arrangement.advice showed - and the session
			// works out what it cuts, so the same act carries the same check here.
			if (name == "arrangement.applyAdvice" && a.Has("args") && a.Object("args") is { } argument)
			{
				// The check runs only when 'id' is a JSON string; a genre that is not a string is
				// treated as absent.
				var id = argument["id"] is JsonValue idNode && idNode.TryGetValue<string>(out var value) ? value : null;
				var genre = argument["genre"] is JsonValue genreNode && genreNode.TryGetValue<string>(out var g) ? g : null;
				if (id != null) ConfirmAdviceFix(id, genre);
			}
			return Op(name, a.Has("args") ? (JsonObject)a.Object("args").DeepClone() : new JsonObject())!;
		}

		private JsonNode Annotations(Fields a)
		{
			switch (a.Text("action"))
			{
				case "list":
					a.Only("action", "status", "label", "trackId", "from", "to");
					// Only the fields that are given become filters.
					var filter = new JsonObject();
					if (a.Has("status")) filter["status"] = a.Text("status");
					if (a.Has("label")) filter["label"] = a.Text("label");
					if (a.Has("trackId")) filter["trackId"] = a.Id("trackId");
					if (a.Has("from")) filter["from"] = a.Position("from", Signature);
					if (a.Has("to")) filter["to"] = a.Position("to", Signature);
					return Op("notes.list", filter)!;
				case "add":
				{
					a.Only("action", "text", "label", "status", "author", "at", "to",
						"length", "trackId", "deviceId", "fix");
					// Place adds the start, length, track and device to the arguments.
					var args = Place(a, new JsonObject { ["text"] = a.Text("text") });
					if (a.Has("label")) args["label"] = a.Text("label");
					if (a.Has("status")) args["status"] = a.Text("status");
					if (a.Has("author")) args["author"] = a.Text("author");
					if (a.Has("fix")) args["fix"] = a.Object("fix").DeepClone();
					return Batch("Add Project Note", () => Op("notes.add", args)!);
				}
				case "update":
				{
					a.Only("action", "id", "text", "label", "status", "at", "to",
						"length", "trackId", "deviceId");
					// Update also goes through Place, so a note's position can be changed together
					// with its text.
					var args = Place(a, new JsonObject { ["id"] = a.Id("id") });
					if (a.Has("text")) args["text"] = a.Text("text");
					if (a.Has("label")) args["label"] = a.Text("label");
					if (a.Has("status")) args["status"] = a.Text("status");
					return Batch("Edit Project Note", () => Op("notes.update", args)!);
				}
				case "done":
				case "reopen":
				{
					a.Only("action", "id");
					// The 'reopen' action sets the status to 'open'.
					var status = a.Text("action") == "done" ? "done" : "open";
					return Batch("Set Project Note Status", () => Op("notes.setStatus",
						new JsonObject { ["id"] = a.Id("id"), ["status"] = status })!);
				}
				case "remove":
					a.Only("action", "id");
					return Batch("Remove Project Note", () => Op("notes.remove",
						new JsonObject { ["id"] = a.Id("id") })!);
				default:
					throw a.Fail("'action' is list, add, update, done, reopen or remove.");
			}
		}

		/// <summary>'at' is in seconds or as bar.beat.tick, exactly as the readback writes
		/// positions; 'to' or 'length' makes it a note with a span.</summary>
		private JsonObject Place(Fields a, JsonObject args)
		{
			if (a.Has("at"))
			{
				var at = a.Position("at", Signature);
				args["start"] = at;
				// 'to' takes precedence over 'length'. An 'at' of 4.0 with a 'to' of 6.5 gives a
				// length of 2.5.
				if (a.Has("to"))
				{
					var to = a.Position("to", Signature);
					if (to <= at) throw a.Fail("'to' must be after 'at'.");
					args["length"] = to - at;
				}
				else if (a.Has("length"))
					args["length"] = a.Number("length");
			}
			else if (a.Has("to") || a.Has("length"))
				throw a.Fail("'to' and 'length' need 'at'.");
			if (a.Has("trackId")) args["trackId"] = a.Id("trackId");
			if (a.Has("deviceId")) args["deviceId"] = a.Id("deviceId");
			return args;
		}

	}
}
