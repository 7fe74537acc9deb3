/*
 * Turns compact tool requests into sequences of lower-level commands sent through Op, whose JSON
 * result supplies new ids and pattern state. EditClip maps one clip action to one command, or to a
 * chain of duplicates. Patterns parses every pattern's rows before any command runs, then writes
 * each pattern in order inside one Batch. WritePattern either reshapes an existing clip or creates
 * a new one, then reads pattern.state to learn the step count and existing row pitches before
 * adding, retuning, clearing and painting rows. Drums and AddDevice set up a track's drum rack
 * pads and add one device, replying with what they made.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;
using AlsaFen.Core.Music;

namespace AlsaFen.Core.External;

public sealed partial class ExternalControlServer : IAsyncDisposable
{
    private sealed partial class CompactTools
    {
        /// <summary>
        /// Builds the shared trackId and clipId arguments once for the simple actions; the reply
        /// always carries clipId, and only duplicate and split add more to it.
        /// </summary>
        private JsonNode EditClip(Fields e)
        {
            e.Only("trackId", "clipId", "action", "at", "toTrackId", "times", "bars", "name", "enabled");
            JsonObject args = new()
            {
                ["trackId"] = e.Id("trackId"),
                ["clipId"] = e.Id("clipId"),
            };
            JsonObject shown = new() { ["clipId"] = e.Id("clipId") };
            switch (e.Text("action"))
            {
                case "move":
                    // The new start is parsed with the current Signature; toTrackId is sent only
                    // when given, so without it the clip moves within its own track.
                    args["start"] = e.Position("at", Signature);
                    if (e.Has("toTrackId"))
                        args["toTrackId"] = e.Id("toTrackId");
                    Op("clip.move", args);
                    break;
                case "duplicate":
                    // The count defaults to 1 and is range-checked before any command runs, so a
                    // bad count duplicates nothing.
                    int times = e.IntOr("times", 1);
                    if (times < 1 || times > 256)
                        throw e.Fail("'times' is 1 to 256.");
                    JsonArray copies = new();
                    ulong id = e.Id("clipId");
                    // Each pass duplicates the clip made by the pass before, because id is
                    // replaced by each result; times = 3 returns three ids in creation order.
                    for (int nth = 0; nth < times; nth++)
                    {
                        id = Op("clip.duplicate", new JsonObject
                        {
                            ["trackId"] = e.Id("trackId"),
                            ["clipId"] = id,
                        })["clipId"]!.GetValue<ulong>();
                        copies.Add(id);
                    }
                    shown["copies"] = copies;
                    break;
                case "delete":
                    Op("clip.delete", args);
                    break;
                case "resize":
                    // Bars become a length in beats; with a Bar of 4, 1.5 bars gives 6.
                    args["length"] = e.Number("bars") * Bar;
                    Op("clip.resize", args);
                    break;
                case "rename":
                    args["name"] = e.Text("name");
                    Op("clip.rename", args);
                    break;
                case "enable":
                    // An absent 'enabled' means enable.
                    args["enabled"] = e.Flag("enabled", true);
                    Op("clip.setEnabled", args);
                    break;
                case "split":
                    args["beat"] = e.Position("at", Signature);
                    // DeepClone is needed because a JsonNode that already has a parent cannot be
                    // added to another JsonObject.
                    shown["newClipId"] = Op("clip.split", args)["clipId"]!.DeepClone();
                    break;
                default:
                    throw e.Fail("'action' is move, duplicate, delete, resize, rename, enable or split.");
            }
            return shown;
        }

        private JsonNode Patterns(Fields a)
        {
            // An empty list fails before any Batch is opened.
            List<Fields> patterns = a.Items("patterns");
            if (patterns.Count == 0)
                throw a.Fail("'patterns' is empty.");

            // Reject the invalid batch before making any pattern.
            List<(Fields Body, List<(int Pitch, int Steps, List<(int Pitch, int Step, int Velocity)> Cells)> Rows)> parsed =
                [.. patterns.Select(p => (p, ParseRows(p.Only("trackId", "clipId", "at", "sceneId", "bars", "steps", "stepBeats", "swing", "name", "rows", "replace"))))];
            // All writes share one Batch named "Write Patterns", and patterns are written in list
            // order.
            return Batch("Write Patterns", () =>
            {
                JsonArray written = [];
                foreach (var (p, rows) in parsed)
                    try { written.Add(WritePattern(p, rows)); }
                    catch (CommandException ex) when (ex.Command != ToolName) { throw p.Fail(ex.Message); }
                return new JsonObject { ["written"] = written };
            });
        }

        /// <summary>Reads one row of steps. A space or | is ignored, so 'x...x...|x...x...' keeps its bars.</summary>
        private static List<(int Pitch, int Step, int Velocity)> Cells(
            string text, int pitch, out int steps, out int badAt)
        {
            List<(int Pitch, int Step, int Velocity)> cells = [];
            int step = 0;
            badAt = -1;
            // Only characters other than separators advance the step. Rests add no cell, and a
            // digit d gives velocity d × 14 ('1' → 14, '9' → 126). "x...|x..." yields 8 steps with
            // cells at steps 0 and 4.
            for (int at = 0; at < text.Length; at++)
            {
                char mark = text[at];
                if (mark is ' ' or '|')
                    continue;
                int velocity = mark switch
                {
                    'x' => 100,
                    'X' => 127,
                    'o' => 60,
                    '1' or '2' or '3' or '4' or '5' or '6' or '7' or '8' or '9' => (mark - '0') * 14,
                    '-' or '.' => 0,
                    _ => -1,
                };
                if (velocity < 0)
                {
                    // badAt indexes the raw text, separators included, so the caller's column
                    // counts spaces and bars too; parsing stops at the first bad character.
                    badAt = at;
                    break;
                }
                if (velocity > 0)
                    cells.Add((pitch, step, velocity));
                step++;
            }
            steps = step;
            return cells;
        }

        /// <summary>
        /// Turns the 'rows' object into one entry per key, in key order; it returns an empty list
        /// when 'rows' is absent and throws on the first bad row.
        /// </summary>
        private static List<(int Pitch, int Steps, List<(int Pitch, int Step, int Velocity)> Cells)> ParseRows(Fields p)
        {
            List<(int, int, List<(int, int, int)>)> rows = [];
            if (!p.Has("rows"))
                return rows;
            foreach ((string name, JsonNode? value) in p.Object("rows"))
            {
                if (!NoteText.TryParsePitch(name, out int pitch))
                    throw p.Fail($"rows: unknown pitch '{name}': use a name such as C1 or a MIDI number.");
                if (value is not JsonValue word || !word.TryGetValue(out string? text))
                    throw p.Fail($"rows: '{name}' must be a string such as x...x...");
                var cells = Cells(text, pitch, out int steps, out int bad);
                // bad + 1 turns the zero-based index into a column counted from 1.
                if (bad >= 0)
                    throw p.Fail($"rows: '{name}' column {bad + 1}: '{text[bad]}' is not a step: x hit, X accent, o ghost, 1-9 velocity, . rest.");
                // An empty string, or one made only of spaces and bars, has no steps.
                if (steps == 0)
                    throw p.Fail($"rows: '{name}' has no steps.");
                rows.Add((pitch, steps, cells));
            }
            return rows;
        }

        /// <summary>
        /// Returns the clip's ids, its final step count and the number of hits written; every
        /// failure goes through p.Fail so it names this pattern.
        /// </summary>
        private JsonNode WritePattern(Fields p, List<(int Pitch, int Steps, List<(int Pitch, int Step, int Velocity)> Cells)> rows)
        {
            ulong trackId = p.Id("trackId");
            // Used only when a new pattern has no 'steps': the longest row, or 16 when there are
            // no rows.
            int defaultSteps = rows.Count == 0 ? 16 : rows.Max(r => r.Steps);
            ulong clipId;
            if (p.Has("clipId"))
            {
                // Placement fields apply only at creation. 'replace' clears the clip before
                // anything is written, so later rows paint onto an empty pattern.
                if (p.Has("at") || p.Has("sceneId"))
                    throw p.Fail("'at' and 'sceneId' are for a new pattern.");
                clipId = p.Id("clipId");
                if (p.Flag("replace", false))
                    Op("pattern.clear", new JsonObject { ["trackId"] = trackId, ["clipId"] = clipId });
                if (p.Has("steps") || p.Has("stepBeats"))
                {
                    JsonObject change = new() { ["trackId"] = trackId, ["clipId"] = clipId };
                    if (p.Has("steps"))
                        change["steps"] = p.Int("steps");
                    if (p.Has("stepBeats"))
                        change["stepBeats"] = p.Number("stepBeats");
                    Op("pattern.configure", change);
                }
                if (p.Has("bars"))
                    Op("clip.resize", new JsonObject
                    {
                        ["trackId"] = trackId,
                        ["clipId"] = clipId,
                        ["length"] = p.Number("bars") * Bar,
                    });
            }
            else
            {
                // A new pattern is empty, so 'replace' makes no sense here; stepBeats defaults to
                // .25 beats per step.
                if (p.Flag("replace", false))
                    throw p.Fail("'replace' needs 'clipId'.");
                JsonObject create = new()
                {
                    ["trackId"] = trackId,
                    ["steps"] = p.IntOr("steps", defaultSteps),
                    ["stepBeats"] = p.NumberOrNull("stepBeats") ?? .25,
                };
                if (p.Has("sceneId"))
                {
                    // 'sceneId' and 'at' are exclusive; without 'sceneId' the clip is placed by
                    // 'at'.
                    if (p.Has("at"))
                        throw p.Fail("pass 'at' or 'sceneId', not both.");
                    create["sceneId"] = p.Id("sceneId");
                }
                else
                    create["start"] = p.Position("at", Signature);
                if (p.Has("bars"))
                    create["length"] = p.Number("bars") * Bar;
                clipId = Op("pattern.create", create)["clipId"]!.GetValue<ulong>();
            }

            // Each command gets a clone of this template, so fields added for one command never
            // leak into the next.
            JsonObject target = new() { ["trackId"] = trackId, ["clipId"] = clipId };
            if (p.Has("swing"))
            {
                JsonObject change = (JsonObject)target.DeepClone();
                change["swing"] = p.Number("swing");
                Op("pattern.configure", change);
            }
            if (p.Has("name"))
            {
                JsonObject change = (JsonObject)target.DeepClone();
                change["name"] = p.Text("name");
                Op("clip.rename", change);
            }
            // State is read after any create or configure, so stepCount reflects a 'steps' set in
            // this same request.
            JsonNode state = Op("pattern.state", (JsonObject)target.DeepClone());
            int stepCount = state["steps"]!.GetValue<int>();
            HashSet<int> known = [.. state["rows"]!.AsArray().Select(r => r!["pitch"]!.GetValue<int>())];

            foreach (var (pitch, steps, cells) in rows)
            {
                // Row length must equal the pattern's step count exactly; a 16-step row against a
                // 32-step pattern fails.
                if (steps != stepCount)
                    throw p.Fail($"rows: '{NoteModel.Name(pitch)}' has {steps} steps and the pattern has {stepCount}: write them all, or set 'steps'.");
                if (!known.Contains(pitch))
                {
                    // addRow takes no pitch, so the new row is found as the first pitch in fresh
                    // state that is not yet known. If it is not the requested pitch, setRow
                    // retunes and names it.
                    Op("pattern.addRow", (JsonObject)target.DeepClone());
                    int newPitch = Op("pattern.state", (JsonObject)target.DeepClone())["rows"]!.AsArray()
                        .Select(r => r!["pitch"]!.GetValue<int>()).First(i => !known.Contains(i));
                    if (newPitch != pitch)
                    {
                        JsonObject moved = (JsonObject)target.DeepClone();
                        moved["pitch"] = newPitch;
                        moved["newPitch"] = pitch;
                        moved["name"] = NoteModel.Name(pitch);
                        Op("pattern.setRow", moved);
                    }
                    known.Add(pitch);
                }
                else if (p.Has("clipId"))
                {
                    // Replacing a row takes its old cells out with it.
                    JsonNode[] inRow = [.. state["cells"]!.AsArray()
                        .Where(c => c!["pitch"]!.GetValue<int>() == pitch)
                        .Select(c => (JsonNode)new JsonArray(pitch, c!["step"]!.GetValue<int>()))];
                    if (inRow.Length > 0)
                    {
                        JsonObject cut = (JsonObject)target.DeepClone();
                        cut["cells"] = new JsonArray(inRow);
                        cut["enabled"] = false;
                        Op("pattern.paint", cut);
                    }
                }
                // Every hit is first painted on; only cells whose velocity is not 100, such as X
                // (127) or o (60), are then sent to the velocity layer.
                if (cells.Count > 0)
                {
                    JsonObject paint = (JsonObject)target.DeepClone();
                    paint["cells"] = new JsonArray([.. cells.Select(c => (JsonNode)new JsonArray(c.Pitch, c.Step))]);
                    paint["enabled"] = true;
                    Op("pattern.paint", paint);
                    // Other velocities and accents are their own layer.
                    List<(int Pitch, int Step, int Velocity)> off = [.. cells.Where(c => c.Velocity != 100)];
                    if (off.Count > 0)
                    {
                        JsonObject layer = (JsonObject)target.DeepClone();
                        layer["layer"] = "velocity";
                        layer["cells"] = new JsonArray([.. off.Select(c => (JsonNode)new JsonArray(c.Pitch, c.Step, c.Velocity))]);
                        Op("pattern.setStepLayer", layer);
                    }
                }
            }
            // hits counts the non-rest steps across all rows.
            return new JsonObject
            {
                ["trackId"] = trackId,
                ["clipId"] = clipId,
                ["steps"] = stepCount,
                ["hits"] = rows.Sum(r => r.Cells.Count),
            };
        }


        /// <summary>
        /// The whole setup is one Batch, and an unknown track fails before any command runs.
        /// </summary>
        private JsonNode Drums(Fields a) => Batch("Set Drum Rack", () =>
        {
            ulong trackId = a.Id("trackId");
            if (S.Project.FindTrack(trackId) is not { } track)
                throw a.Fail("unknown trackId.");
            // The instrument is replaced only when it is not already a drum rack; a kit preset
            // goes to device 0.
            if (track.Instrument?.Type != "drumrack")
                Op("instrument.set", new JsonObject { ["trackId"] = trackId, ["type"] = "drumrack" });
            if (a.Has("kit"))
                Op("device.applyPreset", new JsonObject { ["trackId"] = trackId, ["deviceId"] = 0UL, ["preset"] = a.Text("kit") });
            Each(a.Items("pads"), p =>
            {
                p.Only("note", "pad", "model", "preset");
                JsonObject change = new() { ["trackId"] = trackId, ["pad"] = Pad(p) };
                if (p.Has("model"))
                    change["model"] = p.Text("model");
                if (p.Has("preset"))
                    change["preset"] = p.Text("preset");
                Op("drumrack.setPadSynth", change);
            });
            // Clearing runs after pad assignments, so a pad both set and listed in 'clear' ends up
            // cleared.
            if (a.Has("clear"))
                foreach (ulong pad in a.Ids("clear"))
                    Op("drumrack.clearPad", new JsonObject { ["trackId"] = trackId, ["pad"] = pad });
            return new JsonObject { ["pads"] = Pads(trackId) };
        });

        /// <summary>
        /// An explicit 'pad' wins over 'note'. A note maps as pitch − 36, so pitch 36 gives pad 0
        /// and 51 gives pad 15; no range check happens here.
        /// </summary>
        private static int Pad(Fields p)
        {
            if (p.Has("pad"))
                return p.Int("pad");
            if (p.Node("note") is JsonValue note && note.TryGetValue(out string? name)
                && NoteText.TryParsePitch(name, out int pitch))
                return pitch - 36;
            throw p.Fail("a pad needs 'note' (C1 to D#2) or 'pad' (0-15).");
        }

        /// <summary>Adds one device.</summary>
        private JsonObject AddDevice(ulong trackId, Fields d)
        {
            d.Only("trackIds", "type", "preset", "index", "isolated", "values", "sidechain");
            JsonObject change = new() { ["trackId"] = trackId, ["type"] = d.Text("type") };
            if (d.Has("preset"))
                change["preset"] = d.Text("preset");
            if (d.Has("index"))
                change["index"] = d.Int("index");
            if (d.Has("isolated"))
                change["isolated"] = d.Flag("isolated", false);
            // Values and sidechain are applied only after device.add, because both need the new
            // deviceId.
            ulong id = Op("device.add", change)["deviceId"]!.GetValue<ulong>();
            if (d.Has("values"))
                SetValues(trackId, id, d, d.Object("values"));
            if (d.Has("sidechain"))
                Sidechain(trackId, id, d.Node("sidechain"), d);
            return new JsonObject
            {
                ["trackId"] = trackId,
                ["deviceId"] = id,
                ["name"] = Short(S.DevicesOf(trackId).FirstOrDefault(x => x.Id == id)?.Name),
            };
        }
    }
}
