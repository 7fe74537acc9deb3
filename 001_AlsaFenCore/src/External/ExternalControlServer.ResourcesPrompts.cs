/*
 * Exposes the studio over MCP as resources and prompts, and checks incoming JSON-RPC envelopes.
 * RegisterResourcesAndPrompts installs handlers that list the StaticResources, Templates and
 * Prompts tables and serve reads through ReadResource and prompt text through PromptText. The
 * resource helpers send each tool call through McpRpc as a "daw.compact" request, turn an error
 * reply into an McpException, and page through long results until no nextOffset comes back.
 * GuideText is a fixed Markdown guide to the gas_ tools, and ValidateRequest rejects malformed
 * JSON-RPC requests with code -32600.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;

namespace AlsaFen.Core.External;

public sealed partial class ExternalControlServer : IAsyncDisposable
{
    private void RegisterResourcesAndPrompts(IMcpServerBuilder builder)
    {
        // The list handlers map the positional tuples to MCP types: for resources Item1 to Item5
        // are uri, name, title, description and MIME type. Templates carry only four fields and
        // always get the Json MIME type.
        builder
            .WithListResourcesHandler((_, _) => ValueTask.FromResult(new ListResourcesResult
            {
                Resources = StaticResources.Select(r => new Resource { Uri = r.Item1, Name = r.Item2, Title = r.Item3, Description = r.Item4, MimeType = r.Item5 }).ToList(),
            }))
            .WithListResourceTemplatesHandler((_, _) => ValueTask.FromResult(new ListResourceTemplatesResult
            {
                ResourceTemplates = Templates.Select(t => new ResourceTemplate { UriTemplate = t.Item1, Name = t.Item2, Title = t.Item3, Description = t.Item4, MimeType = Json }).ToList(),
            }))
            .WithReadResourceHandler(async (request, ct) =>
            {
                // A missing Params or a null Uri both end up here as an McpException.
                string uri = request.Params?.Uri ?? throw new McpException("Expected a resource uri.");
                var (text, mimeType) = await ReadResource(uri, ct).ConfigureAwait(false);
                // The limit counts UTF-8 bytes, not characters, so text with many multi-byte
                // characters can be refused while its string length is well under 520192.
                if (Encoding.UTF8.GetByteCount(text) > 520192)
                    throw new McpException("The resource exceeds 512 KiB; read it in pages with the gas_ tools.");
                return new ReadResourceResult
                {
                    Contents = new List<ResourceContents>(1) { new TextResourceContents { Uri = uri, MimeType = mimeType, Text = text } },
                };
            })
            .WithListPromptsHandler((_, _) => ValueTask.FromResult(new ListPromptsResult
            {
                Prompts = Prompts.Select(p => new Prompt
                {
                    Name = p.Item1,
                    Title = p.Item2,
                    Description = p.Item3,
                    Arguments = p.Item4.Select(a => new PromptArgument { Name = a.Item1, Description = a.Item2, Required = a.Item3 }).ToList(),
                }).ToList(),
            }))
            .WithGetPromptHandler((request, _) =>
            {
                string name = request.Params?.Name ?? throw new McpException("Expected a prompt name.");
                // Prompts holds value tuples, so a miss returns the default tuple, whose Item1 is
                // null; the next line relies on that to detect an unknown name.
                var prompt = Prompts.FirstOrDefault(p => p.Item1 == name);
                if (prompt.Item1 is null)
                    throw new McpException($"Unknown prompt '{name}': {string.Join(", ", Prompts.Select(p => p.Item1))}.");

                // String arguments are unwrapped, and any other JSON kind keeps its raw text. For
                // example, "genre":"house" becomes house, "bars":32 becomes 32, and true becomes
                // true.
                var args = (request.Params.Arguments ?? new Dictionary<string, JsonElement>()).ToDictionary(
                    p => p.Key,
                    p => p.Value.ValueKind != JsonValueKind.String ? p.Value.GetRawText() : p.Value.GetString() ?? "");

                // Unknown argument names are rejected before required ones are checked, so a
                // misspelled required argument reports the unknown name first.
                foreach (string key in args.Keys)
                {
                    if (!prompt.Item4.Any(a => a.Item1 == key))
                        throw new McpException($"Prompt '{name}' has no argument '{key}'.");
                }

                foreach (var required in prompt.Item4.Where(a => a.Item3))
                {
                    // A required argument that is present but only whitespace counts as missing.
                    if (!args.TryGetValue(required.Item1, out var value) || string.IsNullOrWhiteSpace(value))
                        throw new McpException($"Prompt '{name}' needs '{required.Item1}'.");
                }

                // The result is always one user message. McpFullTools only adds a trailing note to
                // it.
                return ValueTask.FromResult(new GetPromptResult
                {
                    Description = prompt.Item3,
                    Messages = new List<PromptMessage>(1)
                    {
                        new PromptMessage { Role = Role.User, Content = new TextContentBlock { Text = PromptText(name, args, _options.McpFullTools) } },
                    },
                });
            });
    }

    /// <summary>
    /// Every resource read goes through this helper, which wraps the tool name and arguments in a
    /// "daw.compact" call. An error object in the reply becomes an McpException carrying its
    /// message; otherwise the result node is returned and is assumed to be present.
    /// </summary>
    private async Task<JsonNode> ResourceNode(string tool, JsonObject args, CancellationToken ct)
    {
        JsonNode response = await McpRpc("daw.compact", new JsonObject { ["tool"] = tool, ["args"] = args }, ct).ConfigureAwait(false);
        if (response["error"] is JsonObject error)
            throw new McpException(error["message"]!.GetValue<string>());
        return response["result"]!;
    }

    private async Task<string> ResourceCall(string tool, JsonObject args, CancellationToken ct)
    {
        // Returns the result node serialized as compact JSON text.
        return (await ResourceNode(tool, args, ct).ConfigureAwait(false)).ToJsonString();
    }

    /// <summary>
    /// Collects every page of gas_library into one object with kind, total and items. Each page
    /// gets a fresh clone of the caller's args, so the offset and limit set here never leak into
    /// args. If the tool answers nextOffset 1000, then 2000, then none, three calls are made with
    /// offsets 0, 1000 and 2000.
    /// </summary>
    private async Task<string> LibraryResource(JsonObject args, CancellationToken ct)
    {
        var items = new JsonArray();
        int? offset = 0;
        while (offset is int next)
        {
            JsonObject page = args.DeepClone().AsObject();
            page["offset"] = next;
            page["limit"] = 1000;
            JsonNode result = await ResourceNode("gas_library", page, ct).ConfigureAwait(false);
            foreach (JsonNode? item in result["items"]!.AsArray())
                items.Add(item!.DeepClone());
            // A missing or JSON-null nextOffset yields null here, which ends the loop.
            offset = result["nextOffset"]?.GetValue<int>();
        }

        // kind must exist in args. total counts what was gathered, not any figure the tool
        // reported.
        return new JsonObject { ["kind"] = args["kind"]!.DeepClone(), ["total"] = items.Count, ["items"] = items }.ToJsonString();
    }

    /// <summary>
    /// Reads one clip in pages of 5000 and returns the first page's object with its text replaced
    /// by all pages joined.
    /// </summary>
    private async Task<string> ClipResource(JsonNode trackId, JsonNode clipId, CancellationToken ct)
    {
        JsonObject? clip = null;
        var text = new List<string>();
        int? offset = 0;
        // The loop runs at least once because offset starts at 0, so clip is never null after it.
        while (offset is int next)
        {
            JsonObject page = (await ResourceNode("gas_read", new JsonObject
            {
                ["what"] = "clip",
                ["trackId"] = trackId.DeepClone(),
                ["clipId"] = clipId.DeepClone(),
                ["offset"] = next,
                ["limit"] = 5000,
            }, ct).ConfigureAwait(false)).AsObject();
            // Only the first page supplies the clip's other fields; later pages contribute only
            // their text.
            clip ??= page;
            // Pages with no text or empty text add nothing, so no blank lines appear between
            // joined parts.
            if (page["text"] is JsonValue value && value.GetValue<string>() is { Length: > 0 } part)
                text.Add(part);
            offset = page["nextOffset"]?.GetValue<int>();
        }

        // nextOffset is dropped because the merged result is complete. Text is only written back
        // if the first page had a text property at all.
        clip!.Remove("nextOffset");
        if (clip["text"] is not null)
            clip["text"] = string.Join("\n", text);
        return clip.ToJsonString();
    }

    /// <summary>
    /// Replace applies only to the middle literal, doubling its newlines so each line becomes its
    /// own Markdown paragraph. The heading and the two trailing sections are used as written.
    /// </summary>
    internal static string GuideText =>
        "# GAS Music Studio over MCP\n\n"
        + "GAS Music Studio: write a track from scratch with the gas_ tools.\nOrder of work: 1) gas_overview: what is in the project. 2) gas_song: tempo, key, sections. gas_tracks: tracks with instruments; gas_drums: a Drum Rack and its pads; gas_clips: MIDI clips with notes as text; gas_pattern: step patterns. 3) gas_channel on every track: a role preset, then its channel strip (gain, low and high cut, gate, compressor, EQ, saturation, limiter); use what the channel already has before adding devices. gas_space: a place for each track on the near, middle or far plane. 4) gas_devices: effects from gas_library, a sidechain (the kick ducking the bass); gas_params: tune them. A loop becomes a song with gas_arrange plan, then build. 5) gas_analyze: an offline render of the song or a section with loudness, peaks, spectrum, the tracks that fight and each bar; gas_measure: a moment of what is playing. 6) gas_mix analyze, then apply_all. 7) gas_mix master. 8) gas_analyze again to check. Analysis, mix and master are long renders: gas_job until done.\nYou cannot hear the audio. Judge by gas_analyze, gas_measure and the mix reports, say what you measured rather than how it sounds, and ask the user to listen.\nNot possible: presets inside third-party plug-ins and their windows (only the parameters a plug-in shows, gas_read params), file access, plug-ins that were not scanned (gas_library plugins).\nRules: tools need projectEpoch from gas_connect or gas_overview; error -32002 gives the new one in error.data. Each write call is one Undo step and all or nothing (gas_undo); dryRun:true tries it and takes it back, answering with what would change. Track 0 is the master. Positions are 'bar|beat' from 1, or a number of quarter notes from 0; lengths are quarter notes. Lists come in pages: nextOffset. Also: gas_notes (quantize, humanize, arpeggiate, chords, grooves…), gas_modulation (LFOs, macros), gas_audio (warp, hitpoints, audio to MIDI), gas_render (files), gas_watch (wait for what the user does). Any other operation: gas_library commands, then gas_call; gas_script for what no tool does.".Replace("\n", "\n\n")
        + "\n\n## Notes as text (gas_clips)\n\nItems split by new lines or ';': `bar|beat pitch[,pitch] [length] [vVelocity] [pChance]`, positions from the clip start, bar and beat from 1. `1|1 C1 0.25 v110; 1-4|2,4 D1; 2|3.5 C3,Eb3,G3 1.5 v90; 3|1+1/3 A2 1/3 p0.5 // comment`. 60 is C3; MIDI numbers work. Length in quarter notes; length, velocity and chance keep their last value (from 1, v100, p1). `3-6|1,3` repeats in bars 3 to 6.\n\n## Step patterns (gas_pattern)\n\nRows `{pitch: steps}`: x hit, X accent, o ghost, 1-9 velocity, . rest; spaces and | are ignored.\n";

    /// <summary>
    /// Builds the user message for one prompt name from its arguments. The GetPrompt handler checks
    /// the name, unknown keys and required values before calling this; an unknown name here still
    /// throws.
    /// </summary>
    internal static string PromptText(string name, IReadOnlyDictionary<string, string> args, bool fullTools)
    {
        // The fallback is used only when the key is absent. A value that was supplied, even an
        // empty one, is inserted as given.
        string Arg(string key, string fallback) => args.TryGetValue(key, out var value) ? value : fallback;

        string text = name switch
        {
            "write_track" =>
                $"Write a {Arg("genre", "electronic")} track in GAS Music Studio, about {Arg("bars", "32")} bars, tempo {Arg("tempo", "typical of the genre")}, key {Arg("key", "of your choice")}"
                + (args.ContainsKey("mood") ? ", mood: " + Arg("mood", "") : "")
                + ".\n1. gas_connect, then gas_overview: work with what the project has.\n2. gas_song: tempo, key, scale and sections (intro, build, drop, break, outro or what the genre uses).\n3. gas_tracks: the tracks with instruments and a role each; gas_drums for the drums.\n4. gas_pattern for the beat, gas_clips for bass, chords, lead and pads; vary the parts between sections.\n5. gas_channel on every track (role preset, cuts, EQ, compression), then effects with gas_devices; a sidechain from the kick on the bass where the genre wants it.\n6. gas_analyze the whole song (gas_job until done): loudness per section and bar, conflicts, notes. Fix what it shows, then analyze again.\nTell me what you wrote and what you measured, and ask me to listen.",
            "check_mix" =>
                $"Check the mix of {(args.ContainsKey("section") ? "the section " + Arg("section", "") : "the whole song")} for {Arg("target", "streaming")}.\n"
                + "1. gas_analyze"
                + (args.ContainsKey("section") ? " with section \"" + Arg("section", "") + "\"" : "")
                + " and read the result with gas_job.\n2. Report the Master's LUFS, true peak, loudness range and stereo, the loudest and quietest tracks, the conflicts and the notes, and how the sections compare.\n3. Propose concrete fixes (which track, which parameter, how much) and do not change anything until I agree.",
            "mix_and_master" => string.Concat(
                "Mix and master the song.\n1. gas_analyze the whole song: remember the numbers before.\n2. gas_mix analyze with template ",
                Arg("template", "chosen by genre"),
                ", then apply_all; read each job with gas_job.\n",
                $"3. gas_mix master with target {Arg("target", "streaming")} and character {Arg("character", "clean")}.\n",
                "4. gas_analyze again and compare before and after: LUFS, true peak, conflicts, section loudness. Everything can be undone with gas_undo.\nTell me the numbers and ask me to listen."),
            "vary_clip" =>
                $"Write a variation of clip {Arg("clipId", "?")} on track {Arg("trackId", "?")}: {Arg("change", "keep the groove and key, change the rhythm and melody a little")}.\n"
                + "1. Read it with gas_read what clip (or the resource gas://clip/{trackId}/{clipId}).\n2. Write the variation with gas_clips on a new clip right after it, same length.\n3. Say what changed.",
            "arrange_loop" =>
                $"Turn the loop into an arrangement of about {Arg("minutes", "5")} minutes.\n"
                + $"1. gas_overview; gas_arrange action plan with {(args.ContainsKey("structure") ? "structure " + Arg("structure", "") : "a structure for the genre (gas_arrange action structures)")} and minutes {Arg("minutes", "5")}: check which layer plays in which section.\n"
                + "2. gas_arrange action build with the same arguments (one Undo step).\n3. gas_analyze the result: the loudness of the sections should follow the energy of the structure (gas_arrange action energy); fix what does not.\nTell me the sections and what you measured.",
            _ => throw new McpException("Unknown prompt '" + name + "'."),
        };

        // With fullTools set, a sentence is appended stating that the gas_ tool names in the text
        // still work while the server lists daw_ tools.
        return fullTools ? text + "\n(The gas_ tools named here work on this server even though it lists the daw_ tools.)" : text;
    }

    /// <summary>
    /// Checks the envelope before dispatch and throws RpcError -32600 on any breach. jsonrpc must
    /// be the string "2.0", and method must be a string of 1 to 128 characters. params may be
    /// absent, but if present it must be an object, so an array or an explicit null is refused.
    /// </summary>
    private static void ValidateRequest(JsonObject request)
    {
        if (request["jsonrpc"] is not JsonValue version || !version.TryGetValue<string>(out var jsonrpc) || jsonrpc != "2.0"
            || request["method"] is not JsonValue methodNode || !methodNode.TryGetValue<string>(out var method)
            || method.Length > 128 || method.Length == 0
            || request.ContainsKey("params") && request["params"] is not JsonObject)
        {
            throw new RpcError(-32600, "Expected JSON-RPC 2.0 with a method and named parameters.");
        }

        // A missing id and a JSON null id are both accepted without further checks.
        if (!request.TryGetPropertyValue("id", out var id) || id is null)
            return;

        // A string id of up to 128 characters or an integer that fits in a long passes. For
        // example, 7 and "abc" pass, while true, 1.5 or a 200-character string fall through to the
        // error.
        if (id is JsonValue idValue && (idValue.TryGetValue<string>(out var idText) && idText.Length <= 128 || idValue.TryGetValue<long>(out _)))
            return;

        throw new RpcError(-32600, "id must be an integer, short string or null.");
    }
}
