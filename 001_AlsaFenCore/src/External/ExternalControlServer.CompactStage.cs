using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;
using AlsaFen.Core.Music;
using AlsaFen.Core.Persistence;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace AlsaFen.Core.External;

public sealed partial class ExternalControlServer : IAsyncDisposable
{
    private sealed partial class CompactTools
    {
        /// <summary>
        /// The mix space: each track in a near / middle / far plane by its distance,
        /// with its position in the room (azimuth / distance / height / width), its
        /// motion, and which tracks overlap in which band.
        ///
        /// Bands come from playback while the engine is playing, from the auto-mix
        /// analysis while stopped, and are absent otherwise; `bandsFrom` names the
        /// source, so the client can show what it means.
        /// </summary>
        private JsonObject Stage()
        {
            var playing = S.GetTransportState().Playing;
            var autoMix = S.AutoMix != null;
            var (objects, overlaps) = S.MixSpaceAnalysis(
                // While playing, the analysis reads the live bands; stopped, it uses
                // the auto-mix analysis, or none.
                playing ? null : S.AutoMix != null ? S.AutoMixBandsOf : _ => [double.NaN, double.NaN, double.NaN],
                // How much of the time two tracks sound together is only known from
                // the auto-mix analysis, while stopped.
                playing || !autoMix ? null : S.AutoMixTogether);

            var planes = PlaneIds.Select(id => (id, new JsonArray())).ToArray();
            var unplaced = new JsonArray();
            // Sorting by azimuth puts each plane's tracks in left-to-right order, and the same
            // order carries into unplaced.
            foreach (var o in objects.OrderBy(o => o.Azimuth))
            {
                var device = S.MixSpaceDevice(o.TrackId);
                // A track without a mix-space device has no room or device id to report, so it is
                // listed by name only and left out of every plane.
                if (device == null)
                {
                    unplaced.Add(new JsonObject { ["trackId"] = o.TrackId, ["name"] = Short(o.Name) });
                    continue;
                }

                var entry = new JsonObject
                {
                    ["trackId"] = o.TrackId,
                    ["name"] = Short(o.Name),
                    ["deviceId"] = device.Id,
                    ["azimuth"] = Math.Round(o.Azimuth, 1),
                    ["distance"] = Math.Round(o.Distance, 2),
                    ["height"] = Math.Round(o.Height, 2),
                    ["width"] = Math.Round(o.Width, 2),
                    ["room"] = Math.Round(device.Param("room") ?? 1.0, 2),
                };
                // Non-finite values are not valid JSON.
                if (o.Bands.Any(double.IsFinite))
                    entry["bandsDb"] = new JsonArray([.. o.Bands.Select(b => double.IsFinite(b) ? (JsonNode)Math.Round(b, 1) : null)]);

                // The track's motion keyframes, the first 32; absent when it doesn't move.
                var keyframes = S.MixSpaceKeyframes(o.TrackId);
                if (keyframes is { Count: > 0 })
                    entry["keyframes"] = new JsonArray([.. keyframes.Take(32).Select(k => (JsonNode)new JsonObject
                    {
                        // A keyframe that leaves a coordinate unset reports 0 for it, not the
                        // track's current value.
                        ["at"] = NoteText.FormatPosition(k.Beat, Signature), ["azimuth"] = Math.Round(k.Azimuth.GetValueOrDefault(), 1),
                        ["distance"] = Math.Round(k.Distance.GetValueOrDefault(), 2), ["height"] = Math.Round(k.Height.GetValueOrDefault(), 2),
                        ["width"] = Math.Round(k.Width.GetValueOrDefault(), 2),
                    })]);
                // PlaneOf turns the distance into an index into planes, so it has to stay within
                // PlaneIds; planes follows the same order as MixSpaceLayout.Planes, which supplies
                // each plane's distance in the reply.
                planes[MixSpaceLayout.PlaneOf(o.Distance)].Item2.Add(entry);
            }

            // Keyed by track id for naming the overlaps. ToDictionary throws if the analysis
            // returns the same track twice.
            var names = objects.ToDictionary(o => o.TrackId, o => o.Name);
            // An overlap carries only its pair and band: its score is the band conflict of the
            // two levels there, and "together" the share of time both sound (auto-mix analysis
            // only, while stopped; 0 otherwise).
            var bandsOf = objects.ToDictionary(o => o.TrackId, o => o.Bands);
            double Score(MixSpaceOverlap o) => MixSpaceMasking.BandConflict(bandsOf[o.A][o.Band], bandsOf[o.B][o.Band]);
            double TimeShare(MixSpaceOverlap o) => playing || !autoMix ? 0 : S.AutoMixTogether(o.A, o.B, o.Band);
            return new JsonObject
            {
                ["planes"] = new JsonArray([.. planes.Select((p, i) => (JsonNode)new JsonObject
                {
                    ["plane"] = p.Item1, ["distance"] = MixSpaceLayout.Planes[i], ["tracks"] = p.Item2,
                })]),
                ["unplaced"] = unplaced,
                ["scenes"] = new JsonArray([.. S.MixSpaceScenes.Select(x => (JsonNode)new JsonObject
                {
                    ["name"] = x.Name, ["tracks"] = x.Places.Count })]),
                ["bands"] = new JsonArray([.. MixSpaceLayout.BandNames.Zip(MixSpaceLayout.BandRanges)
                    .Select(b => (JsonNode)$"{b.First} ({b.Second})")]),
                ["bandsFrom"] = playing ? "playing" : autoMix ? "analysis" : "none: play the song or run gas_mix analyze to see masking",
                // The overlaps, worst first: which tracks share a band, how much,
                // and how much of the time they sound together.
                ["overlaps"] = new JsonArray([.. overlaps.OrderByDescending(Score).Take(16).Select(o => (JsonNode)new JsonObject
                {
                    // GetValueOrDefault gives a null name for an overlap whose track is not in
                    // objects.
                    ["a"] = o.A, ["b"] = o.B, ["nameA"] = Short(names.GetValueOrDefault(o.A)), ["nameB"] = Short(names.GetValueOrDefault(o.B)),
                    ["band"] = MixSpaceLayout.BandNames[o.Band],
                    ["score"] = Math.Round(Score(o), 2), ["together"] = Math.Round(TimeShare(o), 2),
                })]),
                ["roomTrackId"] = S.MixSpaceRoomTrack?.Id is { } room ? (JsonValue.Create((ulong?)room)) : null,
            };
        }

        /// <summary>
        /// One round-trip instead of many for the song's frame: the tempo, time
        /// signature, root note, scale and loop, and the markers and sections
        /// (a section is a named span of bars) to add, edit or delete.
        /// Replies with the song summary and the ids of the markers added.
        /// </summary>
        private JsonNode Structure(Fields a)
        {
            // The settings go out one Op per field, in this order: tempo, meter, root, scale,
            // loop. An earlier Op stays applied even if a later field fails.
            if (a.Has("tempo"))
                Op("song.setTempo", new JsonObject { ["bpm"] = a.Number("tempo") });
            if (a.Has("timeSignature"))
            {
                var parts = a.Text("timeSignature").Split('/');
                // NumberStyles.None turns away signs and spaces, so "6/8" parses but " 6/8" and
                // "-6/8" do not. The values themselves are not range-checked here.
                if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var numerator) || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var denominator))
                    throw a.Fail("'timeSignature' looks like 6/8.");
                Op("song.setTimeSignature", new JsonObject { ["numerator"] = numerator, ["denominator"] = denominator });
            }
            if (a.Has("root"))
            {
                if (!NoteText.TryParseKey(a.Text("root"), out var root))
                    throw a.Fail("'root' looks like F# or Bb.");
                Op("song.setRootNote", new JsonObject { ["root"] = root });
            }
            if (a.Has("scale"))
                Op("song.setScale", new JsonObject { ["scale"] = a.Text("scale") });
            if (a.Has("loop"))
            {
                // Only the loop fields that are present are sent. An empty loop object still sends
                // song.setLoop with no arguments.
                var m = new Fields(ToolName, a.Object("loop"), "loop").Only("enabled", "from", "to");
                var loop = new JsonObject();
                if (m.Has("enabled")) loop["enabled"] = m.Flag("enabled");
                // Loop positions are read with the signature as it stands when parsing happens. A
                // new timeSignature in the same request was applied above, so it is used here if
                // Signature reflects it.
                if (m.Has("from")) loop["start"] = m.Position("from", Signature);
                if (m.Has("to")) loop["end"] = m.Position("to", Signature);
                Op("song.setLoop", loop);
            }

            // The ids of the markers added, so the caller can refer to them.
            var added = new JsonArray();
            Each(a.Items("sections"), m => Marker(m, true));
            Each(a.Items("markers"), m => Marker(m, false));
            // Deletes come after the adds and edits, so an id edited in this request can still be
            // deleted by it.
            if (a.Has("deleteMarkers"))
                foreach (var id in a.Ids("deleteMarkers"))
                    Op("marker.delete", new JsonObject { ["id"] = id });

            void Marker(Fields m, bool section)
            {
                m.Only("id", "name", "at", "bars");
                // With an id, the entry is an edit and changes only the fields given. For a
                // section, bars is optional here, and setting bars on a plain marker gives it a
                // length.
                if (m.Has("id"))
                {
                    var edit = new JsonObject { ["id"] = m.Id("id") };
                    if (m.Has("name")) edit["name"] = m.Text("name");
                    if (m.Has("at")) edit["start"] = m.Position("at", Signature);
                    // Length is in beats, bars times beats per bar. With Bar = 4, a value of 2.5
                    // bars gives 10.
                    if (m.Has("bars")) edit["length"] = m.Number("bars") * Bar;
                    Op("marker.edit", edit);
                    return;
                }
                // A new section spans bars, so it needs its length.
                if (section && !m.Has("bars"))
                    throw m.Fail("a section needs 'bars'.");
                added.Add(Op("marker.add", new JsonObject
                {
                    ["name"] = m.Text("name"), ["start"] = m.Position("at", Signature),
                    ["length"] = section ? m.Number("bars") * Bar : 0,
                })!["id"]!.GetValue<ulong>());
            }

            // The summary is read after every Op, so it reflects the new state.
            var result = Summary();
            result["markerIds"] = added;
            return result;
        }

        private JsonArray OpArray(string name, string field, JsonObject? args = null) => Op(name, args)[field]!.AsArray();
        private sealed class DryRunDone(JsonNode? result) : Exception { public JsonNode? Result { get; } = result; }
        internal static readonly string[] PlaneIds = ["near", "middle", "far"];
        private static readonly string[] ArrangeOptions = ["structure", "bars", "minutes", "from", "to", "sceneId", "genre", "progressive", "buildUps", "variation", "sends", "fills", "matrix"];
        /// <summary>Note-list mixers, generators and colourers, each by its own field name.</summary>
        private static readonly Dictionary<string, string> NoteOps = new(StringComparer.Ordinal) { ["quantize"] = "note.quantize", ["transpose"] = "note.transpose", ["transposeInScale"] = "note.transposeInScale", ["humanize"] = "note.humanize", ["strum"] = "note.strum", ["arpeggiate"] = "note.arpeggiate", ["stack"] = "note.stack", ["ornament"] = "note.ornament", ["timeWarp"] = "note.timeWarp", ["shapeVelocity"] = "note.shapeVelocity", ["chop"] = "note.chop", ["span"] = "note.span", ["connect"] = "note.connect", ["recombine"] = "note.recombine", ["chords"] = "note.generateChords", ["seed"] = "note.generateSeed", ["shape"] = "note.generateShape", ["rhythm"] = "note.generateRhythm", ["melody"] = "note.generateMelody", ["continue"] = "clip.magicWand", ["commitGroove"] = "clip.commitGroove" };
    }
}
