/*
 * Turns compact tool arguments into sequences of registered project commands for finish-list
 * items, MIDI note transforms, modulation and macro mapping, audio clip editing and rendering.
 * Each handler checks its input through Fields, where Only rejects keys outside the listed set,
 * and then builds a JsonObject of command arguments and passes it to Op. Most edits run inside
 * Batch under a readable name, so the steps of one tool call are grouped. After editing, handlers
 * read project state or command results back and return a short summary. Render instead starts a
 * background export job into McpExportFolder, picking unused names and calling PruneMcpExports
 * afterwards.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;
using AlsaFen.Core.Music;
using AlsaFen.Core.Persistence;

namespace AlsaFen.Core.External;

public sealed partial class ExternalControlServer
{
    private sealed partial class CompactTools
    {
        /// <summary>
        /// Dispatches on 'action', and each action allows its own set of keys; every action except
        /// status sends exactly one command wrapped in Batch.
        /// </summary>
        private JsonNode Finish(Fields a)
        {
            string action = a.Text("action");
            switch (action)
            {
                case "status":
                    a.Only("action", "open");
                    // Status is the only action sent outside Batch, and 'open' defaults to false
                    // when it is absent.
                    return Op("finish.status", new JsonObject { ["open"] = a.Flag("open", false) });
                case "snooze":
                    a.Only("action", "id", "days", "until");
                    JsonObject snooze = new() { ["id"] = a.Text("id"), ["state"] = "snoozed" };
                    // Neither days nor until is required, and both are forwarded together when
                    // both are given.
                    if (a.Has("days")) snooze["days"] = a.Int("days");
                    if (a.Has("until")) snooze["until"] = a.Text("until");
                    return Batch("Snooze Finish Item", () => Op("finish.setItemState", snooze));
                case "na" or "clear":
                    a.Only("action", "id");
                    // Both actions share the finish.setItemState command and differ only in the state
                    // value sent.
                    string state = a.Text("action") == "na" ? "notApplicable" : "clear";
                    return Batch(state == "clear" ? "Clear Finish Item" : "Mark Finish Item Not Applicable", () =>
                        Op("finish.setItemState", new JsonObject { ["id"] = a.Text("id"), ["state"] = state }));
                case "deadline":
                    a.Only("action", "date", "target", "clear");
                    // Starts empty, so a call with none of date, target or clear sends
                    // finish.setDeadline with no fields.
                    JsonObject deadline = [];
                    if (a.Has("date")) deadline["date"] = a.Text("date");
                    if (a.Has("target")) deadline["target"] = a.Int("target");
                    if (a.Has("clear")) deadline["clear"] = a.Flag("clear", false);
                    return Batch("Set Finish Deadline", () => Op("finish.setDeadline", deadline));
                case "note":
                    a.Only("action", "id");
                    return Batch("Finish Line to Notes", () => Op("finish.toNotes", new JsonObject { ["id"] = a.Text("id") }));
                default:
                    // nameof(action) evaluates to the text "action", so the message names the
                    // field the caller sent.
                    throw a.Fail($"'{nameof(action)}' is status, snooze, na, clear, deadline or note.");
            }
        }
        /// <summary>
        /// Runs a list of note ops on one arrangement MIDI clip, or on a copy of it, and returns
        /// the resulting notes as text read back from the clip.
        /// </summary>
        private JsonNode Notes(Fields a)
        {
            return Batch("Transform Notes", () =>
            {
                ulong trackId = a.Id("trackId"), clipId = a.Id("clipId");
                // A missing track or clip gives null, which fails the pattern match; a non-null
                // Pattern marks a step-pattern clip and is rejected too.
                bool isMidi = S.Project.FindTrack(trackId)?.FindClip(clipId) is MidiClipModel { Pattern: null };
                if (!isMidi) throw a.Fail("'clipId' must be a MIDI clip (not a step pattern) in the arrangement of that track.");
                if (a.Flag("copy", false))
                {
                    // When copying, clipId is replaced with the duplicate's id, so every op that
                    // follows and the final read edit the copy and leave the source untouched.
                    clipId = Op("clip.duplicate", new JsonObject { ["trackId"] = trackId, ["clipId"] = clipId })["clipId"]!.GetValue<ulong>();
                }
                // The top-level noteIds act as a default selection for each op that accepts
                // noteIds and does not supply its own.
                JsonArray? noteIds = a.Has("noteIds") ? IdsJson(a.Ids("noteIds")) : null;
                Each(a.Items("ops"), o =>
                {
                    string opName = o.Text("op");
                    if (opName == "groove")
                    {
                        o.Only("op", "grooveId", "name");
                        JsonNode? newId = null;
                        // A name creates a new groove and uses its id, and it wins over grooveId
                        // when both are present; with neither, clip.setGroove is sent without
                        // grooveId.
                        if (o.Has("name")) newId = Op("groove.add", new JsonObject { ["name"] = o.Text("name") })["id"]!.DeepClone();
                        else if (o.Has("grooveId")) newId = o.Id("grooveId");
                        Op("clip.setGroove", newId is null ? new JsonObject { ["trackId"] = trackId, ["clipId"] = clipId } : new JsonObject
                        {
                            ["trackId"] = trackId, ["clipId"] = clipId, ["grooveId"] = newId
                        });
                        return;
                    }
                    if (!NoteOps.TryGetValue(opName, out string? command))
                        throw o.Fail($"unknown op '{opName}': {string.Join(", ", NoteOps.Keys.Append("groove"))}.");
                    // The allowed keys for an op are the parameter names of its registered
                    // command, so new command parameters become usable here without changes to
                    // this code.
                    HashSet<string> legal = Server._registry.Find(command).Parameters.Select(p => p.Name).ToHashSet(StringComparer.Ordinal);
                    JsonObject arguments = new() { ["trackId"] = trackId, ["clipId"] = clipId };
                    foreach (string name in o.Keys().Where(k => k != "op"))
                    {
                        // trackId and clipId are always taken from the tool's own fields, so an op
                        // that tries to override them is refused.
                        if (!legal.Contains(name) || name is "trackId" or "clipId")
                            throw o.Fail($"'{opName}' takes {string.Join(", ", legal.Where(p => p is not ("trackId" or "clipId")))}; not '{name}'.");
                        // The node is cloned because a System.Text.Json node can belong to only
                        // one parent, and attaching the caller's node directly would throw.
                        arguments[name] = o.Node(name)?.DeepClone();
                    }
                    // A fresh clone is needed for each op, because the same noteIds array is
                    // reused across every op in the list.
                    if (noteIds is not null && legal.Contains("noteIds") && !arguments.ContainsKey("noteIds")) arguments["noteIds"] = noteIds.DeepClone();
                    Op(command, arguments);
                });
                // Looks the clip up again by the current clipId, which is the duplicate's id when
                // copy was set, so the result reflects the edited clip.
                MidiClipModel clip = (MidiClipModel)S.Project.FindTrack(trackId)!.FindClip(clipId)!;
                // Notes are ordered by start and then by pitch; only the first 400 go into text,
                // and 'more' stays null unless the count exceeds 400.
                List<NoteModel> sorted = [.. clip.Notes.OrderBy(n => n.Start).ThenBy(n => n.Pitch)];
                return new JsonObject
                {
                    ["clipId"] = clipId, ["at"] = NoteText.FormatPosition(clip.Start, Signature),
                    ["notes"] = sorted.Count,
                    ["text"] = NoteText.Format(sorted.Take(400).Select(n => new TextNote(n.Pitch, n.Start, n.Duration, n.Velocity, n.Chance)), Signature),
                    ["more"] = sorted.Count > 400 ? "gas_read what clip for the rest" : null,
                };
            });
        }

        /// <summary>
        /// Reads a nested object field as its own Fields, so error paths read "source" at the top
        /// level or "parent.source" inside a nested item.
        /// </summary>
        private (JsonNode Track, JsonNode Device) Endpoint(Fields f, string name)
        {
            Fields o = new(this.ToolName, f.Object(name), f.Path is [] ? name : $"{f.Path}.{name}");
            return (o.Id("trackId"), o.Id("deviceId"));
        }

        /// <summary>
        /// Runs the groups in a fixed order (map, depth, unmap, macro, macroRange, lfoPreset),
        /// whatever order the keys had in the request, and returns new mapping and macro ids with
        /// the full modulation list.
        /// </summary>
        private JsonNode Modulation(Fields a) => Batch("Edit Modulation", () =>
        {
            JsonArray mapped = [];
            JsonArray macros = [];
            Each(a.Items("map"), m =>
            {
                m.Only("source", "target", "depth");
                JsonNode sourceTrack, sourceDevice;
                (sourceTrack, sourceDevice) = Endpoint(m, "source");
                Fields target = new(this.ToolName, m.Object("target"), $"{m.Path}.target");
                target.Only("trackId", "deviceId", "param");
                JsonObject arguments = new()
                {
                    ["sourceTrackId"] = sourceTrack, ["sourceDeviceId"] = sourceDevice,
                    ["targetTrackId"] = target.Id("trackId"), ["targetDeviceId"] = target.Id("deviceId"), ["param"] = target.Text("param"),
                };
                if (m.Has("depth")) arguments["depth"] = m.Number("depth");
                // Each new mapping id is cloned out of the command result so it can be placed in
                // the mapped array.
                mapped.Add(Op("modulation.map", arguments)["id"]!.DeepClone());
            });
            Each(a.Items("depth"), d =>
            {
                d.Only("id", "depth");
                Op("modulation.setDepth", new JsonObject { ["id"] = d.Id("id"), ["depth"] = d.Number("depth") });
            });
            // Each id to unmap is sent as its own modulation.unmap command.
            if (a.Has("unmap"))
                foreach (ulong id in a.Ids("unmap"))
                    Op("modulation.unmap", new JsonObject { ["id"] = id });
            Each(a.Items("macro"), m =>
            {
                m.Only("trackId", "deviceId", "macro", "target", "min", "max");
                Fields target = new(this.ToolName, m.Object("target"), $"{m.Path}.target");
                target.Only("trackId", "deviceId", "param");
                JsonObject arguments = new()
                {
                    ["sourceTrackId"] = m.Id("trackId"), ["sourceDeviceId"] = m.Id("deviceId"), ["macro"] = m.Int("macro"),
                    ["targetTrackId"] = target.Id("trackId"), ["targetDeviceId"] = target.Id("deviceId"), ["param"] = target.Text("param"),
                };
                if (m.Has("min")) arguments["min"] = m.Number("min");
                if (m.Has("max")) arguments["max"] = m.Number("max");
                macros.Add(Op("macro.map", arguments)["id"]!.DeepClone());
            });
            Each(a.Items("macroRange"), m =>
            {
                m.Only("id", "min", "max");
                Op("macro.setRange", new JsonObject { ["id"] = m.Id("id"), ["min"] = m.Number("min"), ["max"] = m.Number("max") });
            });
            Each(a.Items("lfoPreset"), l =>
            {
                l.Only("trackId", "deviceId", "preset");
                Op("lfo.applyPreset", new JsonObject { ["trackId"] = l.Id("trackId"), ["deviceId"] = l.Id("deviceId"), ["preset"] = l.Text("preset") });
            });
            // modulation.list is called with null arguments after all edits, so the returned list
            // includes every change made above.
            return new JsonObject { ["mapped"] = mapped, ["macros"] = macros, ["modulations"] = Op("modulation.list", null).DeepClone() };
        });

        /// <summary>
        /// Applies audio clip edits in a fixed order (gain, reverse, warp, warp mode, hitpoint
        /// detection, warp markers, hitpoint quantize, MIDI conversion) and then reports the
        /// hitpoints.
        /// </summary>
        private JsonNode Audio(Fields a) => Batch("Edit Audio Clip", () =>
        {
            ulong trackId = a.Id("trackId"), clipId = a.Id("clipId");
            // Builds a new argument object for each command, because one JsonObject cannot be
            // shared between commands; key and value are optional.
            JsonObject ArgumentsWithTrackAndClip(string? key = null, JsonNode? value = null)
            {
                JsonObject arguments = new() { ["trackId"] = trackId, ["clipId"] = clipId };
                if (key is not null) arguments[key] = value;
                return arguments;
            }
            bool isAudio = S.Project.FindTrack(trackId)?.FindClip(clipId) is AudioClipModel;
            if (!isAudio) throw a.Fail("'clipId' must be an audio clip in the arrangement of that track.");
            if (a.Has("gain")) Op("clip.setGain", ArgumentsWithTrackAndClip("db", a.Number("gain")));
            if (a.Has("reverse")) Op("clip.setReverse", ArgumentsWithTrackAndClip("reverse", a.Flag("reverse", false)));
            if (a.Has("warp")) Op("clip.setWarp", ArgumentsWithTrackAndClip("warp", a.Flag("warp", false)));
            if (a.Has("warpMode")) Op("clip.setWarpMode", ArgumentsWithTrackAndClip("mode", a.Text("warpMode")));
            if (a.Has("hitpoints"))
            {
                Fields h = new(this.ToolName, a.Object("hitpoints"), "hitpoints");
                h.Only("sensitivity", "grid");
                // When hitpoints is given, sensitivity is required and grid is optional.
                JsonObject detection = ArgumentsWithTrackAndClip("sensitivity", h.Number("sensitivity"));
                if (h.Has("grid")) detection["grid"] = h.Number("grid");
                Op("hitpoints.setDetection", detection);
            }
            if (a.Has("warpMarkers"))
            {
                Fields markers = new(this.ToolName, a.Object("warpMarkers"), "warpMarkers");
                markers.Only("add", "remove");
                // Remove the highest index first so the lower ones do not shift.
                if (markers.Has("remove")) foreach (ulong index in markers.Ids("remove").OrderByDescending(i => i))
                    Op("warp.removeMarker", ArgumentsWithTrackAndClip("index", index));
                // Adds run after removals, so the indexes given in remove refer to the markers
                // present before this call added any; each added entry is wrapped in a temporary
                // Fields so Position can parse it against Signature.
                if (markers.Has("add")) foreach (JsonNode? added in markers.Array("add"))
                    Op("warp.addMarker", ArgumentsWithTrackAndClip("beat", new Fields(this.ToolName, new JsonObject { ["beat"] = added?.DeepClone() }, "warpMarkers.add").Position("beat", Signature)));
            }
            JsonObject result = [];
            if (a.Has("quantize"))
            {
                Fields q = new(this.ToolName, a.Object("quantize"), "quantize");
                q.Only("grid", "strength");
                // The grid value is sent under the command's 'quantize' parameter, and the count
                // of markers added is returned as warpMarkersAdded.
                JsonObject conversion = ArgumentsWithTrackAndClip("quantize", q.Number("grid"));
                if (q.Has("strength")) conversion["strength"] = q.Number("strength");
                result["warpMarkersAdded"] = Op("hitpoints.toWarpMarkers", conversion)["added"]!.DeepClone();
            }
            if (a.Has("toMidi"))
            {
                Fields m = new(this.ToolName, a.Object("toMidi"), "toMidi");
                m.Only("pitch", "dynamicVelocity", "noteLength");
                JsonObject conversion = ArgumentsWithTrackAndClip();
                if (m.Has("pitch")) conversion["pitch"] = m.Int("pitch");
                if (m.Has("dynamicVelocity")) conversion["dynamicVelocity"] = m.Flag("dynamicVelocity", false);
                if (m.Has("noteLength")) conversion["noteLength"] = m.Number("noteLength");
                result["midi"] = Op("hitpoints.toMidi", conversion).DeepClone();
            }
            // The hitpoints are listed after all edits; only the first 32 beats are returned,
            // rounded to three places, so 1.23456 becomes 1.235.
            JsonObject listed = Op("hitpoints.list", ArgumentsWithTrackAndClip()).AsObject();
            result["hitpoints"] = listed["hitpoints"]!.AsArray().Count;
            result["firstHits"] = new JsonArray([.. listed["hitpoints"]!.AsArray().Take(32).Select(x => (JsonNode)Math.Round(x!["beat"]!.GetValue<double>(), 3))]);
            return result;
        });

        /// <summary>
        /// Checks the target, the range and the format, estimates the output size, refuses renders
        /// above MaxMcpExportBytes, and then starts a mix export job or a stems export job.
        /// </summary>
        private JsonNode Render(Fields a)
        {
            // Format has already been checked to be non-empty when this runs, so "wav" becomes
            // "Wav" as the stems options expect.
            string FirstUpper(string text)
            {
                char first = char.ToUpperInvariant(text[0]);
                return $"{first}{text[1..]}";
            }
            string what = a.TextOrNull("what") ?? "mix";
            if (what is not ("mix" or "stems"))
                throw a.Fail($"'{nameof(what)}' is mix or stems.");
            double startBeats, endBeats;
            if (a.Has("section")) (startBeats, endBeats) = Range(a);
            else
            {
                startBeats = a.Has("from") ? a.Position("from", Signature) : 0;
                // With no 'to', the end is S.MasteringEnd, so an empty song gives an end at or
                // before the start and is refused just below.
                endBeats = a.Has("to") ? a.Position("to", Signature) : S.MasteringEnd;
            }
            if (endBeats <= startBeats) throw a.Fail(a.Has("to") ? "'to' must be after 'from'." : "the song is empty: there is nothing to render.");
            string format = a.TextOrNull("format") ?? "wav";
            if (format is not ("wav" or "flac" or "aiff")) throw a.Fail($"'{nameof(format)}' is wav, flac or aiff.");
            string baseName = FileName(a.TextOrNull("name") ?? S.ProjectName ?? "Render");
            // Length in seconds is the difference of the tempo-map times at both ends, so tempo
            // changes inside the range are counted.
            double seconds = S.Project.TempoMap.SecondsAt(endBeats, S.Project.Tempo) - S.Project.TempoMap.SecondsAt(startBeats, S.Project.Tempo);
            // A mix is one file; stems count the given trackIds, or else the tracks in the project
            // with a minimum of one.
            int files = what == "mix" ? 1 : a.Has("trackIds") ? a.Ids("trackIds").Count() : Math.Max(1, S.Project.Tracks.Count);
            // Example: 180 s of mix gives 180 × 48000 × 8 = 69,120,000 bytes; for stems this is
            // multiplied by the file count.
            long estimate = (long)(seconds * 48000 * 8) * files;
            // Shifting right by 30 gives whole gigabytes rounded down, so a 1.5 GB estimate is
            // reported as 1.
            if (estimate > MaxMcpExportBytes) throw a.Fail($"this render would take about {estimate >> 30} GB, more than the {MaxMcpExportBytes >> 30} GB kept for renders from MCP; render a shorter range or fewer tracks, or use the Export window.");
            Directory.CreateDirectory(McpExportFolder);
            if (what == "mix")
            {
                if (a.Has("trackIds")) throw a.Fail("'trackIds' goes with stems.");
                // Gets a free file name so an earlier render with the same name is not
                // overwritten.
                string path = Unique(Path.Combine(McpExportFolder, $"{baseName}.{format}"), true);
                JsonObject job = new()
                {
                    ["path"] = path, ["start"] = startBeats, ["end"] = endBeats, ["format"] = format, ["analyze"] = true,
                };
                if (a.Has("normalize")) job["normalize"] = a.Text("normalize");
                if (a.Has("target")) job["target"] = a.Number("target");
                JsonObject started = Started(Server.StartCompactOnlyJob("project.exportAudio", job), path);
                // PruneMcpExports is called only after the job has started, and it receives the
                // estimate and the new output path.
                PruneMcpExports(McpExportFolder, estimate, path);
                return started;
            }
            // Normalize and target apply only to a mix, and both are refused for stems with one
            // message.
            if (a.Has("normalize") || a.Has("target")) throw a.Fail("'normalize' goes with mix.");
            string folder = Unique(Path.Combine(McpExportFolder, baseName), false);
            Directory.CreateDirectory(folder);
            JsonObject options = new()
            {
                ["name"] = baseName, ["start"] = startBeats, ["end"] = endBeats, ["format"] = FirstUpper(format),
            };
            if (a.Has("trackIds")) options["tracks"] = IdsJson(a.Ids("trackIds"));
            // The stems job gets the unique folder and the options nested under 'job'.
            JsonObject result = Started(Server.StartCompactOnlyJob("project.exportStems", new JsonObject { ["folder"] = folder, ["job"] = options }), folder);
            PruneMcpExports(McpExportFolder, estimate, folder);
            return result;
        }

        /// <summary>
        /// Adds the output path and a polling hint to the job result object and returns that same
        /// object.
        /// </summary>
        private static JsonObject Started(JsonObject job, string path)
        {
            job["path"] = path;
            job["next"] = "Read gas_job with this jobId every few seconds until its status is done; the file stays on this computer.";
            return job;
        }

        /// <summary>
        /// Replaces every character other than letters, digits, space, '-' and '_' with '_', trims
        /// the ends, strips leading dots and underscores, falls back to "Render" when nothing is
        /// left, and cuts the result to 60 characters; "My Song: v2" becomes "My Song_ v2".
        /// </summary>
        internal static string FileName(string name)
        {
            string cleaned = new([.. name.Select(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_' ? c : '_')]);
            cleaned = cleaned.Trim().TrimStart('.', '_');
            return cleaned.Length == 0 ? "Render" : cleaned[..Math.Min(cleaned.Length, 60)];
        }

        /// <summary>
        /// Returns the path unchanged when it is free; otherwise it tries " 2", " 3" and so on
        /// before the extension until a name is free, so an existing "Mix.wav" gives "Mix 2.wav".
        /// </summary>
        private static string Unique(string path, bool file)
        {
            bool Exists(string candidate) => file ? File.Exists(candidate) : Directory.Exists(candidate);
            if (!Exists(path)) return path;
            string folder = Path.GetDirectoryName(path)!;
            string baseName = Path.GetFileNameWithoutExtension(path), extension = file ? Path.GetExtension(path) : "";
            // Folders keep their full name with no extension split, so a folder named "v1.0"
            // becomes "v1.0 2" rather than "v1 2.0".
            if (!file) baseName = Path.GetFileName(path);
            for (int serial = 2; ; serial++)
            {
                string candidate = Path.Combine(folder, $"{baseName} {serial.ToString(CultureInfo.InvariantCulture)}{extension}");
                if (!Exists(candidate)) return candidate;
            }
        }

        /// <summary>
        /// Lists every LFO preset as an object holding its id, name and category.
        /// </summary>
        private static JsonArray LfoPresetList() => new([.. LfoPresets.All().Select(p => (JsonNode)new JsonObject { ["id"] = p.Id, ["name"] = p.Name, ["category"] = p.Category })]);
    }
}
