/*
 * Implements three compact tools: a paged catalogue lookup, a batch track editor and a note-text
 * clip writer. Each handler reads its arguments through Fields and turns them into named
 * operations via Op or OpItems. Changes run inside Batch under one label. Tracks asks for
 * confirmation before EditTracks starts its batch. Clips parses every write's note text before its
 * batch opens, so bad text or an oversized call fails before anything changes.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;
using AlsaFen.Core.Music;

namespace AlsaFen.Core.External;

public sealed partial class ExternalControlServer
{
    private sealed partial class CompactTools
    {
        /// <summary>
        /// Builds the whole list for the chosen 'kind', then hands it to Page with 'query',
        /// 'offset' (default 0) and 'limit' (default 100); any other kind fails.
        /// </summary>
        private JsonNode Library(Fields a)
        {
            // Asks device.types for one category and keeps only each entry's type and name; an
            // entry missing either field throws here.
            JsonArray types(string category)
            {
                var found = OpItems("device.types", "types", new JsonObject { ["category"] = category });
                return new([.. found.Select(t => (JsonNode)new JsonObject { ["type"] = t!["type"]!.GetValue<string>(), ["name"] = t["name"]!.GetValue<string>() })]);
            }

            var kind = a.Text("kind");
            var query = a.TextOrNull("query");
            var offset = a.IntOr("offset", 0);
            var limit = a.IntOr("limit", 100);
            // Only "presets" requires 'type'; "channel_presets" sends 'role' only when it is
            // given, else no arguments.
            JsonArray all = kind switch
            {
                "instruments" => types("Instrument"),
                "effects" => types("AudioEffect"),
                "midi_effects" => types("MidiEffect"),
                "plugins" => OpItems("plugin.list", "plugins", null),
                "presets" => OpItems("device.presets", "presets", new JsonObject { ["type"] = a.Text("type") }),
                "channel_presets" => Op("channel.factoryPresets", a.Has("role") ? new JsonObject { ["role"] = a.Text("role") } : null).AsArray(),
                "drum_models" => Op("drumsynth.models", null).AsArray(),
                "scales" => Op("music.scales", null).AsArray(),
                "chords" => Op("music.chords", null).AsArray(),
                "commands" => Commands(),
                "track_templates" => Op("template.list", new JsonObject { ["kind"] = "track" }).AsArray(),
                "saved_channel_presets" => Op("channel.presets", null).AsArray(),
                "lfo_presets" => LfoPresetList(),
                "grooves" => Grooves(),
                _ => throw a.Fail("unknown 'kind': see this tool's description."),
            };
            return Page(all, query, offset, limit, a);
        }

        /// <summary>
        /// Lists only the registry commands that RemoteCommandPolicy allows, each with a one-line
        /// argument summary: an optional parameter named bars whose type prints as Number becomes
        /// "bars?: number".
        /// </summary>
        private JsonArray Commands()
        {
            return new([.. Server._registry.Commands.Where(c => RemoteCommandPolicy.Allows(Server._registry, c.Name)).Select(c => (JsonNode)new JsonObject
            {
                ["name"] = c.Name,
                ["what"] = c.Description,
                ["args"] = string.Join(", ", c.Parameters.Select(p => p.Name + (p.Required ? "" : "?") + ": " + p.Type.ToString().ToLowerInvariant())),
                ["result"] = c.Result
            })]);
        }

        /// <summary>
        /// Runs before the batch starts. Only deleted ids that resolve to a track with arrangement
        /// or session clips count; unknown ids are left for track.delete. Two such tracks holding 3
        /// and 1 clips give "Delete 2 tracks "A", "B" with 4 clips? Undo brings them back."
        /// </summary>
        private JsonNode Tracks(Fields a)
        {
            // Removing a track that still has clips costs a confirmation.
            if (a.Has("delete"))
            {
                var losing = a.Ids("delete").Select(id => S.Project.FindTrack(id)).Where(t => t is not null && (t.Clips.Count > 0 || t.SessionClips.Count > 0)).ToList()!;
                if (losing.Count > 0)
                {
                    Confirm($"Delete {(losing.Count == 1 ? "the track" : losing.Count + " tracks")} "
                        + $"{string.Join(", ", losing.Select(t => "\"" + Short(t!.Name) + "\""))} with {losing.Sum(t => t!.Clips.Count + t.SessionClips.Count)} clips? "
                        + "Undo brings them back.");
                }
            }
            return EditTracks(a);
        }

        /// <summary>
        /// Steps run in a fixed order inside one batch: creates, updates, grouping, template
        /// inserts, then deletes. Because deletes come last, earlier steps can still refer to
        /// tracks being removed. 'groupId' stays null when no group is asked for.
        /// </summary>
        private JsonNode EditTracks(Fields a) => Batch("Edit Tracks", () =>
        {
            var created = new JsonArray();
            Each(a.Items("create"), c =>
            {
                // A create entry may carry only these keys; 'mute', 'solo', 'sends' and 'index'
                // are for updates.
                c.Only("type", "name", "instrument", "preset", "isolated", "role", "key", "effects", "color", "volumeDb", "pan", "output");
                var kind = c.TextOrNull("type") ?? "midi";
                var track = new JsonObject { ["type"] = kind };
                // Non-return tracks go in before the returns.
                if (kind != "return")
                {
                    // ReturnsStart places the new track just before the return tracks; a return
                    // track gets no index, so track.create picks its place.
                    track["index"] = S.Project.ReturnsStart;
                }
                var trackId = Op("track.create", track)["trackId"]!.GetValue<ulong>();
                // Name, color, volume, pan and output are applied before any instrument, channel
                // preset or effects.
                SetTrack(trackId, c);
                var made = new JsonObject { ["trackId"] = trackId };
                // 'preset' and 'isolated' only describe the instrument, so either one without
                // 'instrument' is rejected rather than ignored.
                if (c.Has("instrument"))
                {
                    var instrument = new JsonObject { ["trackId"] = trackId, ["type"] = c.Text("instrument") };
                    if (c.Has("preset"))
                    {
                        instrument["preset"] = c.Text("preset");
                    }
                    if (c.Has("isolated"))
                    {
                        instrument["isolated"] = c.Flag("isolated", false);
                    }
                    Op("instrument.set", instrument);
                }
                else if (c.Has("preset") || c.Has("isolated"))
                {
                    throw c.Fail("'preset' and 'isolated' go with 'instrument'.");
                }
                // 'key' is only passed along with 'role'; LoadRole's result is reported as
                // channelPreset.
                if (c.Has("role"))
                {
                    made["channelPreset"] = LoadRole(trackId, c.Text("role"), c.TextOrNull("key"), c);
                }
                else if (c.Has("key"))
                {
                    throw c.Fail("'key' goes with 'role'.");
                }
                if (c.Has("effects"))
                {
                    var devices = new JsonArray();
                    // A string entry "x" becomes {type:"x"}; an object is used as given. The
                    // ".effects" path makes AddDevice failures point at the effects list.
                    foreach (var e in c.Array("effects"))
                    {
                        var value = e as JsonValue;
                        JsonObject effect;
                        if (value is not null && value.TryGetValue<string>(out var id))
                        {
                            effect = new JsonObject { ["type"] = id };
                        }
                        else
                        {
                            effect = e as JsonObject ?? throw c.Fail("an effect is a type id or {type,preset,values}.");
                        }
                        devices.Add(AddDevice(trackId, new(ToolName, effect, c.Path + ".effects")));
                    }
                    made["devices"] = devices;
                }
                created.Add(made);
            });
            Each(a.Items("update"), u =>
            {
                u.Only("trackId", "name", "color", "volumeDb", "pan", "mute", "solo", "output", "sends", "index");
                SetTrack(u.Id("trackId"), u);
            });
            JsonNode? groupId = null;
            if (a.Has("group"))
            {
                // The id node is cloned because a JsonNode can belong to only one parent, and this
                // one sits in the operation's result.
                groupId = Op("track.group", new JsonObject { ["trackIds"] = IdsJson(a.Ids("group")) })["groupId"]!.DeepClone();
            }
            Each(a.Items("templates"), t =>
            {
                t.Only("id", "index");
                var call = new JsonObject { ["id"] = t.Text("id") };
                if (t.Has("index"))
                {
                    call["index"] = t.Int("index");
                }
                // Every track a template inserts is added to 'created', tagged with the template
                // id.
                foreach (var id in Op("template.insertTracks", call)["trackIds"]!.AsArray())
                {
                    created.Add(new JsonObject { ["trackId"] = id!.DeepClone(), ["template"] = t.Text("id") });
                }
            });
            if (a.Has("delete"))
            {
                // Deletes run after every create, update and template insert.
                foreach (var id in a.Ids("delete"))
                {
                    Op("track.delete", new JsonObject { ["trackId"] = id });
                }
            }
            return new JsonObject { ["created"] = created, ["groupId"] = groupId };
        });

        private static JsonArray IdsJson(IEnumerable<ulong> ids) => new([.. ids.Select(i => (JsonNode)i)]);

        /// <summary>
        /// Each field present becomes one operation, in a fixed order with the move last, so
        /// earlier changes hit the track before it moves. Missing fields leave that property
        /// unchanged.
        /// </summary>
        private void SetTrack(ulong id, Fields f)
        {
            if (f.Has("name"))
            {
                Op("track.rename", new JsonObject { ["trackId"] = id, ["name"] = f.Text("name") });
            }
            if (f.Has("color"))
            {
                Op("track.setColor", new JsonObject { ["trackId"] = id, ["color"] = f.Text("color") });
            }
            if (f.Has("volumeDb"))
            {
                Op("track.setVolume", new JsonObject { ["trackId"] = id, ["db"] = f.Number("volumeDb") });
            }
            if (f.Has("pan"))
            {
                Op("track.setPan", new JsonObject { ["trackId"] = id, ["pan"] = f.Number("pan") });
            }
            if (f.Has("mute"))
            {
                Op("track.setMute", new JsonObject { ["trackId"] = id, ["mute"] = f.Flag("mute", false) });
            }
            if (f.Has("solo"))
            {
                // Solo is set non-exclusively, so other tracks keep their solo state.
                Op("track.setSolo", new JsonObject { ["trackId"] = id, ["solo"] = f.Flag("solo", false), ["exclusive"] = false });
            }
            if (f.Has("output"))
            {
                // 'output' may be a string or a numeric id; the number is sent as its invariant
                // decimal text, so 42 becomes "42".
                var output = f.Node("output") is JsonValue value && value.TryGetValue<string>(out var text) ? text : f.Id("output").ToString(CultureInfo.InvariantCulture);
                Op("track.setOutput", new JsonObject { ["trackId"] = id, ["output"] = output });
            }
            if (f.Has("sends"))
            {
                foreach (var (key, db) in f.Object("sends"))
                {
                    // NumberStyles.None accepts only plain digits: {"12": -6} sets the send to
                    // return 12 at -6 dB, while keys like "-1" or " 12" fail. The dB value is
                    // passed on unchecked.
                    if (!ulong.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out var returnId))
                    {
                        throw f.Fail("'sends' is {returnId: db}.");
                    }
                    Op("track.setSend", new JsonObject { ["trackId"] = id, ["returnId"] = returnId, ["db"] = db?.DeepClone() });
                }
            }
            if (f.Has("index"))
            {
                Op("track.move", new JsonObject { ["trackId"] = id, ["index"] = f.Int("index") });
            }
        }

        /// <summary>The notes of one write's text, or a failure naming the line that went wrong.</summary>
        private IReadOnlyList<TextNote> ParseNotes(Fields w)
        {
            // No 'notes' gives an empty list, which the callers treat as writing no notes.
            if (!w.Has("notes"))
            {
                return [];
            }
            try
            {
                return NoteText.Parse(w.Text("notes"), Signature);
            }
            catch (NoteTextException error)
            {
                // The parser's message is prefixed with "notes:" and raised against this write's
                // fields so it points at the entry that failed.
                throw w.Fail("notes: " + error.Message);
            }
        }

        /// <summary>
        /// All writes are checked and parsed before the batch. A total above 20000 notes across
        /// every write fails before any clip is touched. Writes run before edits.
        /// </summary>
        private JsonNode Clips(Fields a)
        {
            var writes = a.Items("write");
            var parsed = writes.Select(w => (w, notes: ParseNotes(w.Only("trackId", "clipId", "at", "sceneId", "bars", "name", "notes", "replace")))).ToList();
            if (parsed.Sum(p => p.notes.Count) > 20000)
            {
                throw a.Fail("more than 20000 notes in one call; send the rest in another.");
            }
            return Batch("Write Clips", () =>
            {
                var written = new JsonArray();
                foreach (var (w, notes) in parsed)
                {
                    try
                    {
                        written.Add(WriteClip(w, notes));
                    }
                    catch (CommandException error) when (error.Command != ToolName)
                    {
                        throw w.Fail(error.Message);
                    }
                }
                var edited = new JsonArray();
                Each(a.Items("edit"), e => edited.Add(EditClip(e)));
                return new JsonObject { ["written"] = written, ["edited"] = edited };
            });
        }

        /// <summary>
        /// Three cases: 'clipId' adds notes to an existing arrangement or session clip, 'sceneId'
        /// creates a session clip, and 'at' creates an arrangement clip. 'at' and 'sceneId'
        /// together, or neither without 'clipId', fail.
        /// </summary>
        private JsonNode WriteClip(Fields w, IReadOnlyList<TextNote> notes)
        {
            var trackId = w.Id("trackId");
            ulong clipId;
            double start, length;
            var name = w.TextOrNull("name");
            if (w.Has("clipId"))
            {
                if (w.Has("at") || w.Has("sceneId"))
                {
                    throw w.Fail("'at' and 'sceneId' are for a new clip; with 'clipId' the notes go into that clip.");
                }
                clipId = w.Id("clipId");
                var track = S.Project.FindTrack(trackId) ?? throw w.Fail("unknown trackId.");
                // Arrangement clips are searched first, then the track's session clips by clip id.
                var clip = track.FindClip(clipId) ?? track.SessionClips.Values.FirstOrDefault(c => c.Clip.Id == clipId)?.Clip ?? throw w.Fail("unknown clipId.");
                if (w.Has("bars"))
                {
                    Op("clip.resize", new JsonObject { ["trackId"] = trackId, ["clipId"] = clipId, ["length"] = w.Number("bars") * Bar });
                }
                // With 'bars' the clip is resized first and the new length is used for the note
                // check; otherwise the clip's current length is.
                length = w.Has("bars") ? w.Number("bars") * Bar : clip.Length;
                start = clip.Start;
                if (name is not null)
                {
                    Op("clip.rename", new JsonObject { ["trackId"] = trackId, ["clipId"] = clipId, ["name"] = name });
                }
            }
            else
            {
                if (w.Flag("replace", false))
                {
                    throw w.Fail("'replace' needs 'clipId'.");
                }
                // Default size: whole bars, enough for the notes.
                var end = notes.Count == 0 ? Bar : notes.Max(n => n.Start + n.Duration);
                // Rounds the last note end up to whole bars, at least one. With a 4-beat bar, an
                // end of 4.0 gives 1 bar, 4.5 gives 2, and no notes gives 1. The 1e-9 keeps an
                // exact bar end from rounding up on floating-point error.
                length = w.Has("bars") ? w.Number("bars") * Bar : Math.Max(1, Math.Ceiling(end / Bar - 1e-9)) * Bar;
                if (w.Has("sceneId"))
                {
                    if (w.Has("at"))
                    {
                        throw w.Fail("pass 'at' or 'sceneId', not both.");
                    }
                    // A session clip starts at 0 and has no 'at'; its name is set by a separate
                    // rename after creation.
                    start = 0;
                    clipId = Op("session.createClip", new JsonObject { ["trackId"] = trackId, ["sceneId"] = w.Id("sceneId"), ["length"] = length })["clipId"]!.GetValue<ulong>();
                    if (name is not null)
                    {
                        Op("clip.rename", new JsonObject { ["trackId"] = trackId, ["clipId"] = clipId, ["name"] = name });
                    }
                }
                else
                {
                    if (!w.Has("at"))
                    {
                        throw w.Fail("a new clip needs 'at' or 'sceneId'; to add to a clip pass 'clipId'.");
                    }
                    // 'at' is read as a position in the current time signature.
                    start = w.Position("at", Signature);
                    var create = new JsonObject { ["trackId"] = trackId, ["start"] = start, ["length"] = length };
                    if (name is not null)
                    {
                        create["name"] = name;
                    }
                    clipId = Op("clip.create", create)["clipId"]!.GetValue<ulong>();
                }
            }
            foreach (var note in notes)
            {
                // Only note starts are checked, so a note may run past the clip end. In a one-bar
                // clip, a note at the start of bar 2 fails and asks for more bars.
                if (note.Start >= length)
                {
                    throw w.Fail($"a note at {NoteText.FormatPosition(note.Start, Signature)} starts after the end of the clip "
                        + $"({Math.Round(length / Bar, 3)} bars): raise 'bars'.");
                }
            }
            var array = new JsonArray();
            foreach (var n in notes)
            {
                // Each note goes out as the array [pitch, start, duration, velocity, chance].
                array.Add(new JsonArray((JsonNode)n.Pitch, n.Start, n.Duration, n.Velocity, n.Chance));
            }
            // No 'replace' and no notes is just an empty clip: skip the edit rather than clear anything.
            if (notes.Count > 0 || w.Flag("replace", false))
            {
                // With 'replace' and no notes this empties the clip; otherwise notes are added to
                // what is there.
                Op("note.addMany", new JsonObject { ["trackId"] = trackId, ["clipId"] = clipId, ["notes"] = array, ["replace"] = w.Flag("replace", false) });
            }
            // Reports the clip's start as position text and its length in bars rounded to 3
            // decimals, plus the number of notes sent.
            return new JsonObject
            {
                ["trackId"] = trackId,
                ["clipId"] = clipId,
                ["at"] = NoteText.FormatPosition(start, Signature),
                ["bars"] = Math.Round(length / Bar, 3),
                ["added"] = notes.Count
            };
        }
    }
}
