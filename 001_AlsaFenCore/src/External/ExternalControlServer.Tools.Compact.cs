/*
 * Turns the compact tool arguments into runs of lower-level operations through Op, each with its
 * own JsonObject of arguments. Fields reads each argument and reports errors against a dotted
 * path. Devices, Params, Channel and Automation run their operations inside Batch under one label,
 * and the items of each section run in a fixed order. Sidechain, SetValues and LoadRole are
 * helpers for those methods. Transport, Measure and Analyze issue their operations directly and
 * return what the last Op gives back.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Music;

namespace AlsaFen.Core.External;

public sealed partial class ExternalControlServer
{
    private sealed partial class CompactTools
    {
        /// <summary>
        /// Builds one device.setSidechain operation for a device. The source may be absent, an
        /// object with trackId, point and gain, or a bare id.
        /// </summary>
        private void Sidechain(ulong trackId, ulong deviceId,
            JsonNode? key, Fields f)
        {
            var args = new JsonObject
            {
                ["trackId"] = trackId,
                ["deviceId"] = deviceId
            };
            // If the source is absent, sourceTrackId is sent as 0. A bare value such as 7 is
            // wrapped as {"sidechain": 7} and read with Id("sidechain"), so it is parsed and
            // reported like a named field.
            if (key is null)
                args["sourceTrackId"] = 0;
            else if (key is JsonObject o)
            {
                // The nested Fields gets the path "sidechain" at top level or "<parent>.sidechain"
                // below it, so an error names where the bad value sits.
                var g = new Fields(ToolName, o, f.Path.Length == 0
                    ? "sidechain" : f.Path + ".sidechain")
                    .Only("trackId", "point", "gain");
                args["sourceTrackId"] = g.Id("trackId");
                // Aliases are folded to one spelling: "pre" or "preFx" become preFx, "post" or
                // "postFx" become postFx, and "mixer" or "postMixer" become postMixer. Any other
                // text throws.
                if (g.Has("point"))
                    args["point"] = g.Text("point")
                        is "pre" or "preFx" ? "preFx"
                        : g.Text("point") is "post" or "postFx" ? "postFx"
                        : g.Text("point") is "mixer" or "postMixer" ? "postMixer"
                        : throw g.Fail("'point' is pre, post or mixer.");
                if (g.Has("gain")) args["gain"] = g.Number("gain");
            }
            else args["sourceTrackId"] = new Fields(ToolName,
                new JsonObject { ["sidechain"] = key.DeepClone() },
                f.Path).Id("sidechain");
            Op("device.setSidechain", args);
        }

        /// <summary>
        /// Sends one device.setParam for each entry of values, in the object's own order.
        /// </summary>
        private void SetValues(ulong trackId, ulong deviceId, Fields f,
            JsonObject values)
        {
            // A null, object or array value throws; any JsonValue passes. Each value is
            // deep-cloned because a System.Text.Json node can belong to only one parent.
            foreach (var (param, value) in values)
                if (value is not JsonValue)
                    throw f.Fail($"'{param}' must be a number.");
                else Op("device.setParam", new JsonObject
                {
                    ["trackId"] = trackId, ["deviceId"] = deviceId,
                    ["param"] = param, ["value"] = value.DeepClone()
                });
        }

        /// <summary>
        /// Each section runs as its own pass over its items. The order is instrument, add, preset,
        /// bypass, move, save, sidechain, remove, so removals come after every other change in the
        /// same call.
        /// </summary>
        private JsonNode Devices(Fields a) => Batch("Edit Devices", () =>
        {
            var added = new JsonArray();
            Each(a.Items("instrument"), i =>
            {
                i.Only("trackId", "type", "preset", "isolated");
                var args = new JsonObject
                {
                    ["trackId"] = i.Id("trackId"),
                    ["type"] = i.Text("type")
                };
                if (i.Has("preset")) args["preset"] = i.Text("preset");
                if (i.Has("isolated")) args["isolated"] =
                    i.Flag("isolated", false);
                Op("instrument.set", args);
            });
            Each(a.Items("add"), d =>
            {
                // One add item fans out over all its track ids. Each AddDevice result is appended
                // to added, so two ids give two entries.
                var ids = d.Ids("trackIds").ToList();
                if (ids.Count == 0) throw d.Fail("'trackIds' is empty.");
                foreach (var t in ids) added.Add(AddDevice(t, d));
            });
            Each(a.Items("preset"), p =>
            {
                p.Only("trackId", "deviceId", "preset");
                Op("device.applyPreset", new JsonObject
                {
                    ["trackId"] = p.Id("trackId"),
                    ["deviceId"] = p.Id("deviceId"),
                    ["preset"] = p.Text("preset")
                });
            });
            Each(a.Items("bypass"), b =>
            {
                b.Only("trackId", "deviceId", "bypass");
                Op("device.setBypass", new JsonObject
                {
                    ["trackId"] = b.Id("trackId"),
                    ["deviceId"] = b.Id("deviceId"),
                    ["bypass"] = b.Flag("bypass", true)
                });
            });
            Each(a.Items("move"), m =>
            {
                m.Only("trackId", "deviceId", "index");
                Op("device.move", new JsonObject
                {
                    ["trackId"] = m.Id("trackId"),
                    ["deviceId"] = m.Id("deviceId"),
                    ["index"] = m.Int("index")
                });
            });
            // Each save item appends one SaveDevicePreset result to saved, which is returned next
            // to added.
            var saved = new JsonArray();
            Each(a.Items("save"), p => saved.Add(
                SaveDevicePreset(p)));
            Each(a.Items("sidechain"), k =>
            {
                k.Only("trackId", "deviceId", "source");
                Sidechain(k.Id("trackId"), k.Id("deviceId"),
                    k.Node("source"), k);
            });
            Each(a.Items("remove"), r =>
            {
                r.Only("trackId", "deviceId");
                Op("device.remove", new JsonObject
                {
                    ["trackId"] = r.Id("trackId"),
                    ["deviceId"] = r.Id("deviceId")
                });
            });
            // Both arrays are always present in the result, even when empty.
            return new JsonObject { ["added"] = added, ["saved"] = saved };
        });

        private JsonNode Params(Fields a) => Batch("Set Parameters", () =>
        {
            var changed = 0;
            Each(a.Items("set"), p =>
            {
                p.Only("trackId", "deviceId", "values");
                var values = p.Object("values");
                SetValues(p.Id("trackId"), p.Id("deviceId"), p, values);
                // The count grows only after SetValues returns. A values object of three entries
                // adds 3, and an item that throws adds nothing.
                changed += values.Count;
            });
            return new JsonObject { ["changed"] = changed };
        });

        //  The factory preset for a role takes the project's key unless
        //  one is given; a preset with no key fits any key.
        private string LoadRole(ulong trackId, string role, string? key,
            Fields f)
        {
            // An empty list of factory presets is the only sign of an unknown role.
            var all = Op("channel.factoryPresets",
                new JsonObject { ["role"] = role }).AsArray();
            if (all.Count == 0) throw f.Fail($"unknown role '{role}': Kick, Bass, " +
                "Snare/Clap, Hi-Hat, Lead, Pad or FX.");
            // want starts as the project's root note. TryParseKey replaces it only when a key is
            // given and parses.
            var want = S.Project.RootNote;
            if (key is not null && !NoteText.TryParseKey(key, out want))
                throw f.Fail($"unknown key '{key}': C, F#, Bb and so on.");
            // The double modulo keeps the index in 0..11 for negative or large notes. For -1, (-1
            // % 12 + 12) % 12 gives 11; for 14 it gives 2.
            var tonic = TempoKeyTables.Keys[
                ((want % 12) + 12) % 12];
            // The first preset in list order that has no key or matches the tonic wins. That can
            // be a keyless one, even if a keyed match comes later.
            var preset = all.FirstOrDefault(p => p["key"] is null
                || p["key"]!.GetValue<string>() == tonic);
            if (preset is null)
                throw f.Fail($"no preset for {role} in {tonic}.");
            // The chosen preset's id is loaded and also returned, so Channel can report it.
            var id = preset!["id"]!.GetValue<string>();
            Op("channel.loadFactoryPreset", new JsonObject
            {
                ["trackId"] = trackId, ["id"] = id
            });
            return id;
        }

        /// <summary>
        /// Every step inside the loop is repeated for each id in trackIds. A save runs once, after
        /// the loop.
        /// </summary>
        private JsonNode Channel(Fields a) => Batch("Set Channel Strip", () =>
        {
            var ids = a.Ids("trackIds").ToList();
            if (ids.Count == 0) throw a.Fail("'trackIds' is empty.");
            var presets = new JsonArray();
            foreach (var t in ids)
            {
                // Sections named in reset are reset before anything is loaded or set, so a later
                // load or parameter lands on a cleared strip.
                if (a.Has("reset")) foreach (var s in a.Array("reset"))
                    Op("channel.reset", new JsonObject
                    {
                        ["trackId"] = t, ["section"] = s?.DeepClone()
                    });
                //  The factory kit - Kick, Bass, Snare/Clap, Hi-Hat, Lead,
                //  Pad, FX - loaded by role. No key gives the one for the
                //  project's key; 'key' picks the same role in another one.
                if (a.Has("role")) presets.Add(
                    LoadRole(t, a.Text("role"), a.TextOrNull("key"), a));
                else if (a.Has("key")) throw a.Fail(
                    "'key' goes with 'role'.");
                // role, preset and load are exclusive. Each later option checks the earlier ones,
                // so any pair fails.
                if (a.Has("preset"))
                {
                    if (a.Has("role")) throw a.Fail(
                        "pass 'role' or 'preset', not both.");
                    Op("channel.loadFactoryPreset", new JsonObject
                    {
                        ["trackId"] = t, ["id"] = a.Text("preset")
                    });
                }
                if (a.Has("load"))
                {
                    if (a.Has("role") || a.Has("preset")) throw a.Fail(
                        "pass one of 'role', 'preset' and 'load'.");
                    Op("channel.loadPreset", new JsonObject
                    {
                        ["trackId"] = t, ["name"] = a.Text("load")
                    });
                }
                // Parameters are written after any preset load, so they override what the preset
                // set. pre is done before strip.
                foreach (var section in new[] { "pre", "strip" })
                    if (a.Has(section))
                        foreach (var (param, value) in a.Object(section))
                            if (value is not JsonValue)
                                throw a.Fail($"'{param}' must be a number.");
                            else Op("channel.setParam", new JsonObject
                            {
                                ["trackId"] = t, ["section"] = section,
                                ["param"] = param,
                                ["value"] = value.DeepClone()
                            });
                // Each key of bypass is a section name, and its value is passed through as given.
                if (a.Has("bypass")) foreach (var (section, value) in
                    a.Object("bypass"))
                    Op("channel.setBypass", new JsonObject
                    {
                        ["trackId"] = t, ["section"] = section,
                        ["bypass"] = value?.DeepClone()
                    });
            }
            // save needs exactly one track. With ids [3, 5] it throws, whatever else was asked.
            if (a.Has("save"))
            {
                if (ids.Count != 1) throw a.Fail("'save' takes the strip " +
                    "of one track: one id in 'trackIds'.");
                SaveChannelPreset(ids[0], a.Text("save"), a);
            }
            // presets holds one id per track only when role was given; otherwise it is empty.
            return new JsonObject
            {
                ["tracks"] = ids.Count, ["presets"] = presets
            };
        });

        /// <summary>
        /// lanes counts write and clear items together. Two writes and one clear give 3.
        /// </summary>
        private JsonNode Automation(Fields a) => Batch("Write Automation", () =>
        {
            var lanes = 0;
            Each(a.Items("write"), w =>
            {
                w.Only("trackId", "target", "points");
                var pts = new JsonArray();
                foreach (var (pt, i) in w.Array("points").Select(
                    static (p, i) => (p, i)))
                {
                    // A point is [at, value] or [at, value, curve]. The index from Select lets the
                    // error say which point failed.
                    if (pt is not JsonArray { Count: 2 or 3 } row)
                        throw w.Fail($"points[{i}] is [at, value] "
                            + "or [at, value, curve].");
                    // A one-field Fields wraps the point's first element so Position can parse it
                    // against Signature. Errors then read as "<path>.points[i]".
                    var point = new Fields(ToolName,
                        new JsonObject { ["at"] = row[0]?.DeepClone() },
                        $"{w.Path}.points[{i}]");
                    var at = (JsonNode)point.Position("at", Signature);
                    var value = row[1]?.DeepClone();
                    // Only at is converted. value and curve are copied unchanged, and the result
                    // has the same length as the input row.
                    var withCurve = new JsonArray(at, value);
                    if (row.Count == 3) withCurve.Add(row[2]?.DeepClone());
                    pts.Add(withCurve);
                }
                Op("automation.setPoints", new JsonObject
                {
                    ["trackId"] = w.Id("trackId"),
                    ["target"] = w.Text("target"),
                    ["points"] = pts
                });
                lanes++;
            });
            Each(a.Items("clear"), c =>
            {
                c.Only("trackId", "target");
                Op("automation.clear", new JsonObject
                {
                    ["trackId"] = c.Id("trackId"),
                    ["target"] = c.Text("target")
                });
                lanes++;
            });
            return new JsonObject { ["lanes"] = lanes };
        });

        /// <summary>
        /// If at is given, the transport locates there before the action runs. locate with no at
        /// fails.
        /// </summary>
        private JsonNode Transport(Fields a)
        {
            var action = a.Text("action");
            if (a.Has("at"))
                Op("transport.locate", new JsonObject
                {
                    ["beat"] = (JsonNode)a.Position("at", Signature)
                });
            else if (action == "locate") throw a.Fail("'locate' needs 'at'.");
            switch (action)
            {
                // play with at sends transport.continue, so playback starts from the new position;
                // without at it sends transport.play.
                case "play": Op(a.Has("at")
                    ? "transport.continue" : "transport.play");
                    break;
                case "stop": Op("transport.stop"); break;
                case "locate": break;
                default: throw a.Fail("'action' is play, stop or locate.");
            }
            // The returned state gets a position field formatted from its numeric beat with the
            // current Signature.
            var state = Op("transport.state");
            state["position"] = (JsonNode)NoteText.FormatPosition(
                state["beat"]!.GetValue<double>(), Signature);
            return state;
        }

        private JsonNode Measure(Fields a)
        {
            // kind defaults to levels. It only picks which meter operation runs.
            var kind = a.TextOrNull("kind") ?? "levels";
            if (kind is not ("levels" or "spectrum"))
                throw a.Fail("'kind' is levels or spectrum.");
            var args = new JsonObject();
            if (a.Has("seconds")) args["seconds"] = a.Number("seconds");
            if (a.Has("trackIds")) args["trackIds"] = IdsJson(a.Ids("trackIds"));
            return Op(kind == "levels" ? "meter.measure" : "meter.spectrum", args);
        }

        private JsonNode Analyze(Fields a)
        {
            // cancel must come alone. Its result is fixed and does not come from the meter.
            if (a.Flag("cancel", false))
            {
                if (a.Has("section") || a.Has("from") || a.Has("to")
                    || a.Has("trackIds")) throw a.Fail("'cancel' goes alone.");
                Op("meter.cancelAnalysis");
                return new JsonObject { ["cancelled"] = true };
            }
            var args = new JsonObject();
            // section fills from and to through Range. An explicit from or to is read afterwards
            // and replaces that end.
            if (a.Has("section")) (args["from"], args["to"]) = Range(a);
            if (a.Has("from")) args["from"] = a.Position("from", Signature);
            if (a.Has("to")) args["to"] = a.Position("to", Signature);
            if (a.Has("trackIds")) args["trackIds"] = IdsJson(a.Ids("trackIds"));
            // Only the flags that are given are sent, each defaulting to false when read.
            foreach (var k in new[] { "conflicts", "bars", "trackSpectrum", "reference" })
                if (a.Has(k)) args[k] = a.Flag(k, false);
            return Op("meter.analyze", args);
        }
    }
}
