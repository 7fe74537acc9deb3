/*
 * Turns compact tool arguments, wrapped in Fields, into calls to named operations through Op and
 * Server.ExecuteCompactOnly, and returns JSON built from their results. Space is the entry for
 * mix-space edits: when none of its keys is set it only reports Stage(), otherwise it runs the
 * requested steps inside one Batch and reports Stage() afterwards. Place, Motion and Scene each
 * handle one entry of that request, and each starts by calling Only with the keys it accepts. The
 * two preset savers read the existing preset list first and refuse a name that already exists,
 * ignoring case.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol.AspNetCore;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.External;

#pragma warning disable CS1591
public sealed partial class ExternalControlServer : IAsyncDisposable
{
    private sealed partial class CompactTools
    {
        private JsonArray Grooves()
        {
            // One list call: user grooves become { grooveId, name }, factory grooves { name, factory }.
            JsonNode grooves = Op("groove.list");
            List<JsonNode> list = [];
            // DeepClone is needed because a JsonNode can have only one parent, and these nodes
            // still belong to the list result.
            list.AddRange(grooves["grooves"]!.AsArray().Select(g =>
                (JsonNode)new JsonObject { ["grooveId"] = g!["id"]!.DeepClone(), ["name"] = g["name"]!.DeepClone() }));
            list.AddRange(grooves["factory"]!.AsArray().Select(n =>
                (JsonNode)new JsonObject { ["name"] = n!.DeepClone(), ["factory"] = true }));
            // User grooves come first in the result, then factory ones.
            return new JsonArray(list.ToArray());
        }

        private JsonNode SaveDevicePreset(Fields s)
        {
            // Saves a device's current state under a new name; an existing user preset is never replaced.
            s.Only("trackId", "deviceId", "name");
            ulong track = s.Id("trackId"), device = s.Id("deviceId");
            string name = s.Text("name").Trim();
            // Length is checked after trimming, so a name of only spaces fails as empty, while "
            // Pad  " is saved as "Pad".
            if (name.Length > 80 || name.Length == 0) throw s.Fail("'name' is 1 to 80 characters.");
            // Only entries whose "user" is true count, and a missing "user" counts as false, so a
            // factory preset called "Warm" does not block "warm"; a user preset called "Warm"
            // does.
            if (Op("device.presets", new JsonObject { ["trackId"] = track, ["deviceId"] = device })["presets"]!.AsArray()
                .Any(p => (p!["user"]?.GetValue<bool>() ?? false) && string.Equals(p["name"]!.GetValue<string>(), name, StringComparison.OrdinalIgnoreCase)))
                throw s.Fail($"a preset named '{name}' exists: choose another name (presets are not replaced from MCP).");
            return Server.ExecuteCompactOnly("device.savePreset", new JsonObject { ["trackId"] = track, ["deviceId"] = device, ["name"] = name });
        }

        // Saves a track's channel strip as a named preset; an existing name is never replaced.
        private void SaveChannelPreset(ulong trackId, string name, Fields f)
        {
            name = name.Trim();
            if (name.Length is 0 or > 80) throw f.Fail("'save' is a name of 1 to 80 characters.");
            // Unlike device presets, every channel preset counts here, with no user flag, and the
            // Op result is itself the array.
            if (Op("channel.presets").AsArray().Any(p => string.Equals(p!["name"]!.GetValue<string>(), name, StringComparison.OrdinalIgnoreCase)))
                throw f.Fail($"a channel preset named '{name}' exists: choose another name (presets are not replaced from MCP).");
            Server.ExecuteCompactOnly("channel.savePreset", new JsonObject { ["trackId"] = trackId, ["name"] = name });
        }

        private JsonNode Space(Fields a)
        {
            // placeAll and pairs are read with Flag, so {"placeAll": false} alone counts as no
            // edit and only returns Stage().
            if (!a.Has("place") && !a.Has("motion") && !a.Has("reset") && !a.Flag("placeAll") && !a.Has("scene")
                && !a.Has("stage") && !a.Has("mirror") && !a.Flag("pairs")) return Stage();
            // Steps run in this fixed order, whatever order the keys arrive in: placeAll, place
            // entries, motion entries, reset, scene, stage, pairs, then mirror.
            return Batch("Set Mix Space", () =>
            {
                if (a.Flag("placeAll")) Op("mixspace.placeAll", null);
                Each(a.Items("place"), Place);
                Each(a.Items("motion"), Motion);
                if (a.Has("reset")) foreach (ulong t in a.Ids("reset")) Op("mixspace.reset", new JsonObject { ["trackId"] = t });
                if (a.Has("scene")) Scene(a.Sub("scene"));
                if (a.Has("stage")) Op("mixspace.applyStage", new JsonObject { ["stage"] = a.Text("stage") });
                if (a.Flag("pairs")) Op("mixspace.spreadPairs");
                // An array gives the track ids to mirror; any other value, such as true, sends an
                // empty object.
                if (a.Has("mirror")) Op("mixspace.mirror", a.Node("mirror") is JsonArray ? new JsonObject { ["trackIds"] = new JsonArray(a.Ids("mirror").Select(id => (JsonNode)(long)id).ToArray()) } : new JsonObject());
                return Stage();
            });
        }

        private void Scene(Fields s)
        {
            s.Only("action", "name", "from", "start", "end");
            // The name is read before the action is checked, so every action, including an unknown
            // one, needs 'name'.
            string name = s.Text("name");
            switch (s.Text("action"))
            {
                case "save":
                    Op("mixspace.saveScene", new JsonObject { ["name"] = name });
                    break;
                case "recall":
                    Op("mixspace.recallScene", new JsonObject { ["name"] = name });
                    break;
                case "delete":
                    Op("mixspace.deleteScene", new JsonObject { ["name"] = name });
                    break;
                case "morph":
                    // For morph the name is the target scene; 'start' and 'end' are beat positions
                    // read against Signature, and 'from' is sent only when given.
                    JsonObject morph = new() { ["to"] = name, ["start"] = s.Position("start", Signature), ["end"] = s.Position("end", Signature) };
                    if (s.Has("from")) morph["from"] = s.Text("from");
                    Op("mixspace.morphScene", morph);
                    break;
                default:
                    throw s.Fail("'action' is save, recall, delete or morph.");
            }
        }

        private void Motion(Fields m)
        {
            m.Only("trackId", "keyframes", "merge", "clear", "thin", "pattern");
            ulong track = m.Id("trackId");
            // 'clear' wins: it returns before 'pattern', 'keyframes' or 'thin' are looked at.
            if (m.Flag("clear")) { Op("mixspace.clearMotion", new JsonObject { ["trackId"] = track }); return; }
            // With a pattern, any 'keyframes' are ignored; only 'thin' still runs, after the
            // pattern is written.
            if (m.Has("pattern"))
            {
                Fields p = m.Sub("pattern");
                p.Only("shape", "from", "to", "period", "swing", "depth");
                JsonObject pattern = new() { ["trackId"] = track, ["shape"] = p.Text("shape") };
                if (p.Has("from")) pattern["from"] = p.Position("from", Signature);
                if (p.Has("to")) pattern["to"] = p.Position("to", Signature);
                foreach (string key in new[] { "period", "swing", "depth" })
                    if (p.Has(key)) pattern[key] = p.Number(key);
                Op("mixspace.pattern", pattern);
                if (m.Flag("thin")) Op("mixspace.thinMotion", new JsonObject { ["trackId"] = track });
                return;
            }
            if (m.Has("keyframes"))
            {
                JsonArray keyframes = [];
                foreach (Fields k in m.Items("keyframes"))
                {
                    k.Only("at", "azimuth", "distance", "plane", "height", "width");
                    JsonObject frame = new() { ["beat"] = k.Position("at", Signature) };
                    if (k.Has("distance") && k.Has("plane")) throw k.Fail("pass 'distance' or 'plane', not both.");
                    if (k.Has("plane"))
                    {
                        // PlaneIds and MixSpaceLayout.Planes share indexes, so the plane's
                        // position in PlaneIds picks its distance.
                        int p = Array.IndexOf(PlaneIds, k.Text("plane"));
                        if (p < 0) throw k.Fail("'plane' is near, middle or far.");
                        frame["distance"] = MixSpaceLayout.Planes[p];
                    }
                    // 'distance' in this loop cannot overwrite a plane's distance, because passing
                    // both already failed above.
                    foreach (string key in new[] { "azimuth", "distance", "height", "width" })
                        if (k.Has(key)) frame[key] = k.Number(key);
                    keyframes.Add(frame);
                }
                // An empty 'keyframes' array fails here rather than sending an empty automation.
                if (keyframes.Count == 0) throw m.Fail("'keyframes' is empty.");
                Op("mixspace.automatePlace", new JsonObject { ["trackId"] = track, ["keyframes"] = keyframes, ["merge"] = m.Flag("merge") });
            }
            // Thinning runs after the keyframes are written, so it also acts on them.
            if (m.Flag("thin")) Op("mixspace.thinMotion", new JsonObject { ["trackId"] = track });
            if (!m.Has("keyframes") && !m.Flag("thin")) throw m.Fail("pass 'keyframes', 'pattern', 'clear' or 'thin'.");
        }

        private void Place(Fields p)
        {
            p.Only("trackId", "trackIds", "azimuth", "distance", "plane", "height", "width", "room");
            // The two Has results are equal when both keys or neither are present, and either case
            // is refused.
            if (p.Has("trackId") == p.Has("trackIds")) throw p.Fail("pass 'trackId' or 'trackIds'.");
            List<ulong> ids = p.Has("trackId") ? [p.Id("trackId")] : [.. p.Ids("trackIds")];
            if (ids.Count == 0) throw p.Fail("'trackIds' is empty.");

            if (p.Has("distance") && p.Has("plane")) throw p.Fail("pass 'distance' or 'plane', not both.");
            double? distance = p.Has("distance") ? p.Number("distance") : null;
            if (p.Has("plane"))
            {
                int plane = Array.IndexOf(PlaneIds, p.Text("plane"));
                if (plane < 0) throw p.Fail("'plane' is near, middle or far.");
                distance = MixSpaceLayout.Planes[plane];
            }
            double[]? perTrack = null;
            if (p.Node("azimuth") is JsonArray spread)
            {
                if (spread.Count != 2) throw p.Fail("'azimuth' is a number, or [from, to] to spread several tracks.");
                // The endpoints are wrapped in a new Fields so Number validates them and reports
                // errors under the path ".azimuth".
                Fields endpoints = new(ToolName, new JsonObject { ["from"] = spread[0]?.DeepClone(), ["to"] = spread[1]?.DeepClone() }, p.Path + ".azimuth");
                double from = endpoints.Number("from"), to = endpoints.Number("to");
                // Azimuths are spaced evenly from 'from' to 'to' in track order: from -60 to 60
                // with three tracks, i=1 gives -60 + 120*1/2 = 0, so the result is -60, 0 and 60.
                // A single track gets the midpoint.
                perTrack = ids.Select((_, i) => ids.Count == 1 ? (from + to) / 2 : from + (to - from) * i / (ids.Count - 1)).ToArray();
            }
            else if (p.Has("azimuth")) perTrack = ids.Select(_ => p.Number("azimuth")).ToArray();
            // 'room' is checked before the loop, so a bad value fails before any track is moved.
            if (p.Has("room") && (p.Number("room") is < 0 or > 2)) throw p.Fail("'room' is 0 to 2 (1 as the plane gives it).");

            // Each track gets its own setPosition; distance, height and width are the same for all
            // of them, and only azimuth can differ.
            for (int i = 0; i < ids.Count; i++)
            {
                JsonObject move = new() { ["trackId"] = ids[i] };
                if (perTrack is not null) move["azimuth"] = perTrack[i];
                if (distance is double d) move["distance"] = d;
                if (p.Has("height")) move["height"] = p.Number("height");
                if (p.Has("width")) move["width"] = p.Number("width");
                JsonNode r = Op("mixspace.setPosition", move);
                // Room rides the device's own parameter, not the layout: setPosition named the space send's device.
                if (p.Has("room"))
                {
                    Op("device.setParam", new JsonObject { ["trackId"] = ids[i], ["deviceId"] = r["deviceId"]!.DeepClone(), ["param"] = "room", ["value"] = p.Number("room") });
                    Op("mixspace.setPosition", new JsonObject { ["trackId"] = ids[i] }); // re-sync the dial readouts
                }
            }
        }
    }
}
#pragma warning restore CS1591
