/*
 * Builds compact JSON views of the project for external clients. One is a paged overview of
 * markers, tracks and clips; the others are single reads of clip contents, device or mixer
 * parameters, drum pads, automation, modulation or the stage. Overview walks the ordered stream
 * from OverviewItems and stops once the reply reaches the PageChars budget, returning nextOffset
 * so the caller can resume at the same point in that order. Read picks a case on "what", passes
 * that case's accepted field names to a.Only, and then hands off to ReadClip, ReadParams, Pads or
 * an Op call. Page filters and pages mixer-section parameters locally.
 */
using System.Collections.Immutable;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.Core.Music;
using AlsaFen.Engine;

namespace AlsaFen.Core.External;

public sealed partial class ExternalControlServer : IAsyncDisposable
{
    private sealed partial class CompactTools
    {
        /// <summary>The structural items overview lists, in order: markers by start,
        /// then each track header followed by its arrangement clips and its session
        /// clips, which carry "sceneId" instead of "at".</summary>
        private IEnumerable<(string Kind, TrackModel? Track, JsonObject Item)> OverviewItems()
        {
            // Markers come first, sorted by start. A section also reports its length in bars,
            // rounded to 3 places; with Bar at 4, a 6-beat section gives 1.5.
            var p = S.Project;
            foreach (var m in p.Markers.OrderBy(m => m.Start))
            {
                var kind =  m.IsSection ? "section" : "marker";
	            var entry = !m.IsSection ? new JsonObject { ["id"] = m.Id, ["name"] = Short(m.Name), ["at"] = NoteText.FormatPosition(m.Start, p.TimeSignature)} : new JsonObject { ["id"] = m.Id, ["name"] = Short(m.Name), ["at"] = NoteText.FormatPosition(m.Start, p.TimeSignature), ["bars"] = Math.Round(m.Length / Bar, 3) };
	            
	            yield return (kind, null, entry);
            }

	        // Tracks keep project order, and each header is yielded before its clips. Overview
	        // depends on this to attach clips to the most recent header.
	        foreach (var t in p.Tracks)
            {
                var h = new JsonObject { ["id"] = t.Id, ["name"] = Short(t.Name), ["type"] = t.Type.ToString().ToLowerInvariant() };
                // When the instrument has no name, the default name for its device type is used.
                if (t.Instrument is {} d) h["instrument"] = Short(d.Name ?? DeviceTypes.DefaultName(d.Type));
                // "off" is true for a bypassed device and null otherwise.
                if (t.Devices.Count > 0) h["devices"] = new JsonArray(t.Devices.Select(d => (JsonNode)new JsonObject
                    { ["id"] = d.Id, ["name"] = Short(d.Name), ["off"] = d.Bypass ? true : null }).ToArray());
                h["volumeDb"] = Math.Round(t.VolumeDb, 2);
                if (t.Pan != 0) h["pan"] = Math.Round(t.Pan, 3);
                if (t.Mute) h["mute"] = true;
                if (t.Solo) h["solo"] = true;
                // An output of 0 is left out. ulong.MaxValue is written as "none", and any other
                // value as invariant-culture digits.
                if (t.Output != 0) h["output"] = t.Output == ulong.MaxValue ? "none" : t.Output.ToString(System.Globalization.CultureInfo.InvariantCulture);
                yield return ("track", t, h);
                foreach (var c in t.Clips)
                    yield return ("clip", t, ClipSummary(c, null));
                // Session clips come after arrangement clips and are keyed by scene, so their
                // summaries carry sceneId instead of a position.
                foreach (var (sceneId, sc) in t.SessionClips)
                    yield return ("clip", t, ClipSummary(sc.Clip, sceneId));
            }
        }

        /// <summary>
        /// Kind is "audio" for audio clips, "pattern" for MIDI clips with a Pattern, and "midi"
        /// otherwise. Only MIDI clips report a note count.
        /// </summary>
        private JsonObject ClipSummary(ClipModel c, ulong? scene)
        {
            var o = new JsonObject { ["id"] = c.Id, ["name"] = Short(c.Name),
                ["kind"] = c is AudioClipModel ? "audio" : c is MidiClipModel { Pattern: not null } ? "pattern" : "midi" };
            if (scene is { } s) o["sceneId"] = s; else o["at"] = NoteText.FormatPosition(c.Start, Signature);
            o["bars"] = Math.Round(c.Length / Bar, 3);
            if (c is MidiClipModel m) o["notes"] = m.Notes.Count;
            return o;
        }

        /// <summary>One page of everything OverviewItems lists: items stream in that
        /// order and the page cuts at the size budget. A track whose header fell on an
        /// earlier page comes back with continued=true, so its clips keep their owner.</summary>
        private JsonNode Overview(Fields a)
        {
            // Offset counts items in OverviewItems order. Skipped items add nothing to the size
            // budget.
            int offset = a.IntOr("offset", 0);
            if (offset < 0) throw a.Fail("'offset' must not be negative.");
            var root = Summary();
            var state = S.GetTransportState();
            root["playing"] = state.Playing;
            root["position"] = NoteText.FormatPosition(state.Beat, Signature);
            var loop = S.Project.Loop;
            root["loop"] = new JsonObject { ["enabled"] = loop.Enabled,
                ["from"] = NoteText.FormatPosition(loop.Start, Signature), ["to"] = NoteText.FormatPosition(loop.End, Signature) };
            var sections = new JsonArray(); var markers = new JsonArray(); var tracks = new JsonArray();
            JsonObject? track = null;
            // The budget starts at the size of the header fields already in root, so the limit
            // applies to the whole reply, not just the items.
            int used = root.ToJsonString().Length;
            int i = 0;
            int? next = null;
            foreach (var (kind, t, item) in OverviewItems())
            {
                if (i++ < offset) continue;
                // The budget is checked before an item is added, so the item that crosses
                // PageChars is still kept. For example, with offset 0, if the budget is reached
                // after items 0 to 2, item 3 makes i 4 and next becomes 3.
                if (used >= PageChars) { next = i - 1; break; }
                used += item.ToJsonString().Length;
                switch (kind)
                {
                    case "section": sections.Add(item); break;
                    case "marker": markers.Add(item); break;
                    case "track": track = item; tracks.Add(track); break;
                    default:
                        // If a page starts in the middle of a track, its first clip has no header
                        // on this page. A stub with only id, name and continued=true is added so
                        // the clip keeps its owner.
                        if (track?["id"]?.GetValue<ulong>() != t!.Id)
                        {
                            track = new JsonObject { ["id"] = t.Id, ["name"] = Short(t.Name), ["continued"] = true };
                            tracks.Add(track);
                        }
                        ((JsonArray)(track["clips"] ??= new JsonArray())).Add(item);
                        break;
                }
            }
            root["sections"] = sections; root["markers"] = markers; root["tracks"] = tracks;
            // nextOffset stays null when the stream ends before the budget does.
            root["offset"] = offset; root["nextOffset"] = next;
            return root;
        }

        /// <summary>Everything that is one entry instead of forty: one clip's notes (an
        /// overview hands out ids), one device's parameters or a mixer section's, a
        /// drum track's pads, and the modulations, the automation and the work area
        /// when a target points at them.</summary>
        private JsonNode Read(Fields a)
        {
            switch (a.Text("what"))
            {
                case "clip":
                    a.Only("what", "trackId", "clipId", "offset", "limit");
                    return ReadClip(a);
                case "params":
                    a.Only("what", "trackId", "deviceId", "section", "query", "offset", "limit");
                    return ReadParams(a);
                case "devices":
                    a.Only("what", "trackId");
                    return Op("device.list", new JsonObject { ["trackId"] = a.Id("trackId") });
                case "pads":
                    a.Only("what", "trackId");
                    return new JsonObject { ["pads"] = Pads(a.Id("trackId")) };
                case "space":
                    a.Only("what");
                    return Stage();
                case "modulation":
                    a.Only("what");
                    // The list is cloned because a JsonNode that already has a parent cannot be
                    // added to another object.
                    return new JsonObject { ["modulations"] = Op("modulation.list", null).DeepClone() };
                case "automation":
                    a.Only("what", "trackId", "target");
                    // When a target is given, only lanes whose target string matches exactly are
                    // kept. Each lane is cloned so it can join the new array.
                    var all = Op("automation.list", new JsonObject { ["trackId"] = a.Id("trackId") });
                    if (!a.Has("target")) return all;
                    var target = a.Text("target");
                    return new JsonObject { ["lanes"] = new JsonArray(all["lanes"]!.AsArray()
                        .Where(l => l!["target"]!.GetValue<string>() == target).Select(l => (JsonNode)l!.DeepClone()).ToArray()) };
                default:
                    throw a.Fail("'what' is clip, params, devices, pads, automation, modulation or space.");
            }
        }

        /// <summary>One clip's summary plus its content: a pattern's rows as step
        /// strings, or a page of a MIDI clip's notes as text.</summary>
        private JsonNode ReadClip(Fields a)
        {
            ulong trackId = a.Id("trackId"), clipId = a.Id("clipId");
            var track = S.Project.FindTrack(trackId) ?? throw a.Fail("unknown trackId.");
            // Arrangement clips are searched first, then session clips. An id found in neither
            // fails.
            var clip = track.FindClip(clipId) ?? track.SessionClips.Values.FirstOrDefault(c => c.Clip.Id == clipId)?.Clip
                ?? throw a.Fail("unknown clipId.");
            // Projecting to ulong? makes FirstOrDefault return null for an arrangement clip
            // instead of scene 0.
            ulong? scene = track.SessionClips.Where(c => c.Value.Clip.Id == clipId).Select(c => new ulong?(c.Key)).FirstOrDefault();
            var summary = ClipSummary(clip, scene);
            if (clip is not MidiClipModel midi) return summary;
            if (midi.Pattern != null)
            {
                // Each pattern row becomes a string with one character per step, '.' when empty.
                // The cells for that pitch fill in velocity characters, and steps outside the
                // row's length are ignored.
                var state = Op("pattern.state", new JsonObject { ["trackId"] = trackId, ["clipId"] = clipId });
                summary["steps"] = state["steps"]!.DeepClone();
                summary["stepBeats"] = state["stepBeats"]!.DeepClone();
                summary["swing"] = state["swing"]!.DeepClone();
                var rows = new JsonObject();
                foreach (var row in state["rows"]!.AsArray())
                {
                    int pitch = row!["pitch"]!.GetValue<int>();
                    var line = new char[row["steps"]!.GetValue<int>()];
                    Array.Fill(line, '.');
                    foreach (var cell in state["cells"]!.AsArray().Where(c => c!["pitch"]!.GetValue<int>() == pitch))
                    {
                        int step = cell!["step"]!.GetValue<int>();
                        if (step >= 0 && step < line.Length) line[step] = StepChar(cell["velocity"]!.GetValue<int>());
                    }
                    // Rows are keyed by note name, so two rows whose pitches share a name would
                    // overwrite each other.
                    rows[NoteModel.Name(pitch)] = new string(line);
                }
                summary["rows"] = rows;
                return summary;
            }
            // Notes are paged after sorting by start, then pitch. The limit defaults to 2000 and
            // must be between 1 and 5000.
            int offset = a.IntOr("offset", 0), limit = a.IntOr("limit", 2000);
            if (offset < 0 || limit < 1 || limit > 5000) throw a.Fail("'offset' must not be negative and 'limit' is 1 to 5000.");
            var notes = midi.Notes.OrderBy(n => n.Start).ThenBy(n => n.Pitch).ToList();
            summary["total"] = notes.Count;
            summary["text"] = NoteText.Format(notes.Skip(offset).Take(limit)
                .Select(n => new TextNote(n.Pitch, n.Start, n.Duration, n.Velocity, n.Chance)), Signature);
            // For example, with 4500 notes, offset 0 and limit 2000 give a nextOffset of 2000.
            // Offset 4000 gives null.
            summary["nextOffset"] = offset + limit < notes.Count ? offset + limit : null;
            return summary;
        }
        /// <summary>
        /// Velocities 100, 127 and 60 get the letters x, X and o. Any other velocity becomes a
        /// digit from velocity/14, rounded and clamped to 1–9: 90 gives 6.43, which becomes '6',
        /// and 5 rounds to 0, which is clamped to '1'.
        /// </summary>
        private static char StepChar(int velocity) => velocity switch
        {
            100 => 'x', 127 => 'X', 60 => 'o', _ => (char)('0' + Math.Clamp((int)Math.Round(velocity / 14.0), 1, 9)),
        };

        /// <summary>The parameters of one device, or of one mixer section (paged here).</summary>
        private JsonNode ReadParams(Fields a)
        {
            ulong trackId = a.Id("trackId");
            // Exactly one of section or deviceId is required. Passing both fails, and so does
            // passing neither.
            if (a.Has("section") == a.Has("deviceId")) throw a.Fail("pass deviceId (0 the instrument) or section.");
            string? query = a.TextOrNull("query");
            int offset = a.IntOr("offset", 0), limit = a.IntOr("limit", MaxWatchSeconds);
            if (a.Has("section"))
            {
                // Mixer-section parameters are paged locally. Page's "items" key is renamed to
                // "params", and the section's bypass flag is added.
                var r = Op("channel.params", new JsonObject { ["trackId"] = trackId, ["section"] = a.Text("section") });
                var page = Page(r["params"]!.AsArray(), query, offset, limit, a);
                page.Remove("items", out var items); page["params"] = items;
                page["bypass"] = r["bypass"]!.DeepClone();
                return page;
            }
            // Device parameters are paged by the device.params operation, which receives the
            // offset, limit and query as they are.
            var args = new JsonObject { ["trackId"] = trackId, ["deviceId"] = a.Id("deviceId"), ["offset"] = offset, ["limit"] = limit };
            if (query != null) args["query"] = query;
            return Op("device.params", args);
        }

        /// <summary>A Drum Rack's pads that hold something, mapped to its note.</summary>
        private JsonArray Pads(ulong trackId)
        {
            // Pads without a name are dropped. Each remaining pad reports its note as a pitch
            // name.
            var all = Op("drumrack.pads", new JsonObject { ["trackId"] = trackId }).AsArray();
            return new JsonArray(all.Where(p => p!["name"] != null).Select(p => (JsonNode)new JsonObject
                { ["pad"] = p!["pad"]!.GetValue<int>(), ["note"] = NoteModel.Name(p["note"]!.GetValue<int>()), ["sound"] = p["name"]!.GetValue<string>() }).ToArray());
        }

        /// <summary>One page of a list, narrowed to entries whose JSON mentions every
        /// space-separated term of <c>query</c> (ignoring case). The limit caps entries;
        /// a page also stops at the size budget.</summary>
        private JsonObject Page(JsonArray items, string? query, int offset, int limit, Fields a)
        {
            if (offset < 0 || limit < 1 || limit > 1000) throw a.Fail("'offset' must not be negative and 'limit' is 1 to 1000.");
            // A null or blank query has no terms and matches every entry. A term is matched
            // against the entry's whole serialized JSON, so it can also match key names.
            var words = query?.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? [];
            var matched = items.Where(i => words.Length == 0
                || words.All(w => i!.ToJsonString().Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();
            var page = new JsonArray();
            int used = 0, end = offset;
            // The loop stops at the limit, at the end of the matches, or once the budget is
            // reached. The budget is checked before each add, so the entry that crosses it is
            // still returned.
            while (end < matched.Count && page.Count < limit && used < PageChars)
            {
                var item = matched[end++]!.DeepClone();
                used += item.ToJsonString().Length; page.Add(item);
            }
            // nextOffset is the index of the first match that was not returned, or null when none
            // remain.
            return new JsonObject { ["total"] = matched.Count, ["offset"] = offset, ["nextOffset"] = end < matched.Count ? end : null, ["items"] = page };
        }
    }
}
