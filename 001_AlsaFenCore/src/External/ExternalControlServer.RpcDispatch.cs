/*
 * Turns one JSON-RPC request object into one reply object and emits change events to listeners.
 * ExecuteRpc dispatches on the method name. Clients with a device go to ExecutePhone, script
 * services go to ExecuteScriptRequest, and everything else passes the RequireTarget/RequireCommand
 * checks before ExecuteRemote. PollEvents compares the live session with baselines cached in
 * shared fields (set by ResetEvents and updated on each poll), then reports differences through
 * Publish. Applying a script first validates the whole plan, then runs it inside one undo group,
 * replacing "$result" references with fields from earlier results.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.Json;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Scripting;
using AlsaFen.Engine;

namespace AlsaFen.Core.External;

public sealed partial class ExternalControlServer : IAsyncDisposable
{
    /// <summary>
    /// A null client is the caller the script and compact services accept. Every exception other
    /// than OutOfMemoryException is caught below and turned into an error reply, so the caller
    /// always gets a node back.
    /// </summary>
    private JsonNode ExecuteRpc(Client? client, JsonObject request)
    {
        // Read before the try so error replies can echo it; a request without an id gets a null id
        // back.
        var id = request["id"];
        try
        {
            // A method that is not a string makes GetValue throw InvalidOperationException, which
            // the handlers below report as -32602.
            var method = request["method"]!.GetValue<string>();
            // Absent or non-object params become an empty object, so methods that take no
            // parameters still pass RequireFields.
            var args = request["params"] as JsonObject ?? new JsonObject();
            // A client with a device is handled only by ExecutePhone and never reaches the methods
            // below; its answer goes out in the same reply.
            JsonNode? result;
            if (client?.Device is not null) result = ExecutePhone(client, method, args);
            else switch (method)
            {
            case "daw.writeScript" or "daw.applyScript" or "daw.scriptSource" or "daw.inspectScript":
                if (client is not null) throw new RpcError(-32601, "Script services are MCP-only.");
                result = ExecuteScriptRequest(method, args);
                break;
            case "daw.catalog":
                // No allowed names are given, so any key in params is rejected.
                RequireFields(args);
                RequireTarget();
                // Only policy-allowed commands are listed. Each parameter type is reported as the
                // lowercased ToString of p.Type.
                result = new JsonArray(_registry!.Commands.Where(c => RemoteCommandPolicy.Allows(_registry, c.Name)).Select(c => (JsonNode)new JsonObject
                {
                    ["id"] = c.Id,
                    ["name"] = c.Name,
                    ["title"] = c.Title,
                    ["description"] = c.Description,
                    ["result"] = c.Result,
                    ["undoable"] = c.Undoable,
                    ["background"] = RemoteCommandPolicy.IsBackground(c.Name),
                    ["parameters"] = new JsonArray(c.Parameters.Select(p => (JsonNode)new JsonObject { ["name"] = p.Name, ["type"] = p.Type.ToString().ToLowerInvariant(), ["description"] = p.Description, ["required"] = p.Required }).ToArray()),
                }).ToArray());
                break;
            case "daw.state":
                RequireFields(args);
                RequireTarget();
                // The "id" under project is the current _epoch that daw.call and the script
                // services compare their "project" argument against.
                result = new JsonObject
                {
                    ["project"] = ProjectState(),
                    ["transport"] = _registry!.Execute("transport.state"),
                    ["selection"] = _registry.Execute("clip.selection"),
                    ["events"] = new JsonArray(Events.Select(e => (JsonNode)JsonValue.Create(e)!).ToArray()),
                };
                break;
            case "daw.unsubscribe" or "daw.subscribe":
                RequireFields(args, "events");
                // The array may be no longer than Events itself, which bounds the loop. Each entry
                // must be a string found in Events by ordinal comparison.
                if (args["events"] is not JsonArray events || events.Count > Events.Length) throw new RpcError(-32602, "events must be a short array of event names.");
                // Names are collected before any change, so one bad entry rejects the request and
                // leaves subscriptions as they were.
                var names = new List<string>();
                foreach (var value in events)
                {
                    if (value is not JsonValue watcher || !watcher.TryGetValue(out string? name) || !Events.Contains(name, StringComparer.Ordinal)) throw new RpcError(-32602, "Unknown event name.");
                    names.Add(name);
                }
                foreach (var name in names)
                    if (method == "daw.subscribe") client!.Subscriptions.Add(name);
                    else client!.Subscriptions.Remove(name);
                // The reply is the client's full subscription set after the change, sorted
                // ordinally. For example, subscribing ["tempo","play"] on an empty set returns
                // ["play","tempo"].
                result = new JsonArray(client!.Subscriptions.Order(StringComparer.Ordinal).Select(e => (JsonNode)JsonValue.Create(e)!).ToArray());
                break;
            case "daw.call":
                // Only "name" has to be present. "args" and "project" are optional, but each is
                // checked when given.
                RequireFields(args, "name", "args", "project");
                if (args["name"] is not JsonValue nameValue || !nameValue.TryGetValue(out string? externalName)) throw new RpcError(-32602, "Expected command name.");
                if (args.ContainsKey("args") && args["args"] is not JsonObject) throw new RpcError(-32602, "args must be an object.");
                if (args.ContainsKey("project"))
                {
                    // A client that read project id 3 from daw.state gets -32002 once _epoch has
                    // moved to 4.
                    if (args["project"] is not JsonValue epoch || !epoch.TryGetValue(out long expected) || expected != _epoch)
                        throw new RpcError(-32002, "Active project changed; query daw.state before retrying.");
                }
                RequireCommand(externalName);
                // When "args" is omitted, the command receives null arguments.
                result = ExecuteRemote(externalName, args["args"] as JsonObject);
                break;
            case "daw.compact":
                if (client is not null) throw new RpcError(-32601, "The compact tools are MCP-only.");
                result = ExecuteCompact(args);
                break;
            case "daw.job":
                RequireTarget();
                result = JobState(args);
                break;
            default:
                // Any other method name is treated as a remote command called with params as its
                // arguments, under the same policy check as daw.call.
                RequireCommand(method);
                result = ExecuteRemote(method, args);
                break;
            }
            // The id is deep-cloned because a JsonNode can belong to only one parent. Attaching
            // the request's own node would throw.
            return new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id?.DeepClone(), ["result"] = result };
        }
        catch (RpcError ex) { return Error(id, ex.Code, ex.Message); }
        catch (CommandException ex) { return Error(id, -32602, ex.Message); }
        catch (Exception ex) when (ex is JsonException or FormatException or OverflowException or ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Malformed input from these framework exceptions gets a fixed message rather than the
            // exception text.
            return Error(id, -32602, "Invalid command parameters.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Unexpected failures are traced with the full exception, and the client sees only
            // -32603.
            Trace.TraceError($"Remote command {request["method"]} failed: {ex}");
            return Error(id, -32603, "Internal error.");
        }
    }

    /// <summary>
    /// Only unknown keys are rejected. Missing keys pass here, and callers check for the ones they
    /// need.
    /// </summary>
    private static void RequireFields(JsonObject args, params string[] allowed)
    {
        if (args.Any(p => !allowed.Contains(p.Key, StringComparer.Ordinal))) throw new RpcError(-32602, "Unknown parameter.");
    }
    private void RequireTarget()
    {
        // Callers dereference _registry with "!" after this call, relying on this check.
        if (_session is null || _registry is null) throw new RpcError(-32001, "No active project.");
    }
    private void RequireCommand(string name)
    {
        RequireTarget();
        // RequireTarget runs first, so _registry is known to be non-null here.
        if (!RemoteCommandPolicy.Allows(_registry!, name)) throw new RpcError(-32601, "Unknown or unavailable remote command.");
    }
    private void RequireLoadable(string name, JsonObject args)
    {
        // In applyScript this runs after references are resolved, so CanLoad sees the real
        // argument values.
        if (!RemoteCommandPolicy.CanLoad(_registry!, name, args))
            throw new RpcError(-32602, "Use a built-in device (device.types) or a scanned plug-in (plugin.list).");
    }

    private static JsonNode Error(JsonNode? id, int code, string message) =>
        new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id?.DeepClone(), ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    private JsonObject ProjectState() => new() { ["id"] = _epoch, ["name"] = _session?.ProjectName };
    /// <summary>
    /// Joins "id:name" pairs with '|'. Tracks 1 "Bass" and 2 "Drums" give "1:Bass|2:Drums", so
    /// adding, removing, renaming or reordering tracks changes it. Without a session it is empty.
    /// </summary>
    private string TrackSignature() => _session is null ? "" : string.Join('|', _session.Project.Tracks.Select(t => $"{t.Id}:{t.Name}"));
    /// <summary>
    /// Stored as compact JSON, so it serves as the comparison key and is also parsed back as the
    /// selection event payload.
    /// </summary>
    private string SelectionSignature() => _session is null ? "" : new JsonObject { ["trackId"] = _session.SelectedTrackId, ["clips"] = _registry!.Execute("clip.selection") }.ToJsonString();
    /// <summary>
    /// Captures baselines so the next poll reports only changes made after this point.
    /// </summary>
    private void ResetEvents()
    {
        _tracks = TrackSignature();
        _selection = SelectionSignature();
        // A zero timestamp makes the elapsed time very large, so the next poll publishes transport
        // at once.
        _lastTransport = 0;
        _lastProject = _session?.Project;
        if (_session is { } session)
        {
            var transport = session.GetTransportState();
            (_playing, _tempo) = (transport.Playing, transport.Tempo);
        }
    }
    private void PollEvents()
    {
        // Polling stops early when there is no session or nobody is listening.
        if (_session is null || (_clients.IsEmpty && _watchers.IsEmpty)) return;
        // New watchers start unarmed. With no clients connected, baselines are refreshed first so
        // stale differences are not reported. With clients connected, each poll has kept them
        // current.
        if (_watchers.Keys.Any(w => !w.Armed))
        {
            // Arm from the current state in one poll; later changes remain discrete.
            if (_clients.IsEmpty) ResetEvents();
            foreach (var watcher in _watchers.Keys) watcher.Armed = true;
        }
        // Any new Project instance counts as an edit. It goes to Notify only, not to subscribed
        // clients.
        if (!ReferenceEquals(_session.Project, _lastProject))
        {
            _lastProject = _session.Project;
            Notify("edit", new JsonObject { ["undo"] = _session.UndoLabel });
        }
        var transport = _session.GetTransportState();
        if (transport.Playing != _playing) { _playing = transport.Playing; Publish(_playing ? "play" : "stop", _registry!.Execute("transport.state")); }
        if (transport.Tempo != _tempo) { _tempo = transport.Tempo; Publish("tempo", new JsonObject { ["bpm"] = transport.Tempo }); }
        string tracks = TrackSignature();
        if (tracks != _tracks) { _tracks = tracks; Publish("tracks", new JsonArray(_session.Project.Tracks.Select(t => (JsonNode)new JsonObject { ["trackId"] = t.Id, ["name"] = t.Name }).ToArray())); }
        string selection = SelectionSignature();
        if (selection != _selection) { _selection = selection; Publish("selection", JsonNode.Parse(selection)); }
        // Transport state is published every 100 ms or more of polling, whether or not it changed.
        if (Stopwatch.GetElapsedTime(_lastTransport).TotalMilliseconds >= 100) { _lastTransport = Stopwatch.GetTimestamp(); Publish("transport", _registry!.Execute("transport.state")); }
    }
    private void Publish(string eventName, JsonNode? data)
    {
        // Watchers are notified first. Then each client subscribed to the name gets a daw.event
        // notification with no id, and each receives its own clone of data.
        Notify(eventName, data);
        foreach (var client in _clients.Values)
            if (client.Subscriptions.Contains(eventName))
                client.Write(new JsonObject
                {
                    ["jsonrpc"] = "2.0",
                    ["method"] = "daw.event",
                    ["params"] = new JsonObject { ["event"] = eventName, ["project"] = _epoch, ["data"] = data?.DeepClone() },
                });
    }

    /// <summary>
    /// The checks run in this order for all four services: active target, script store present,
    /// then a matching "project" epoch. After that each method checks its own fields.
    /// </summary>
    private JsonNode ExecuteScriptRequest(string method, JsonObject args)
    {
        RequireTarget();
        if (_scripts is null) throw new RpcError(-32601, "Incoming scripts unavailable.");
        if (args["project"] is not JsonValue epoch || !epoch.TryGetValue(out long value) || value != _epoch)
            throw new RpcError(-32002, "Active project changed; refresh daw_state.");
        switch (method)
        {
        case "daw.writeScript":
        {
            RequireFields(args, "project", "name", "source");
            var entry = _scripts.Write(ScriptString(args, "name"), ScriptString(args, "source"));
            // A written script always starts unapproved and cannot be read or applied until it is
            // approved locally.
            return new JsonObject { ["id"] = entry.Id, ["sha256"] = entry.Sha256, ["name"] = entry.Name, ["approved"] = false, ["next"] = "Review in Scripts → Incoming. Approve the exact source locally, then call run_script with id, sha256 and projectEpoch." };
        }
        case "daw.scriptSource":
        {
            RequireFields(args, "project", "id", "sha256");
            // The id and sha256 must both match an approved entry.
            var entry = _scripts.RequireApproved(ScriptString(args, "id"), ScriptString(args, "sha256"));
            var commands = _registry!.Commands.Where(c => RemoteCommandPolicy.Allows(_registry, c.Name)).ToArray();
            return new JsonObject
            {
                ["source"] = entry.Source,
                ["reads"] = new JsonArray(commands.Where(c => McpReads.Contains(c.Name) && !_registry.IsAsync(c.Name)).Select(c => (JsonNode)c.Name).ToArray()),
                ["writes"] = new JsonArray(commands.Where(c => c.Undoable && !McpReads.Contains(c.Name)).Select(c => (JsonNode)c.Name).ToArray()),
            };
        }
        case "daw.inspectScript":
            RequireFields(args, "project", "name", "args");
            var name = args["name"]!.GetValue<string>();
            RequireCommand(name);
            // Planning may call only synchronous commands from McpReads.
            if (!McpReads.Contains(name) || _registry!.IsAsync(name))
                throw new RpcError(-32601, "Only queries are available during script planning.");
            // A null result becomes a JSON null value, so the reply still carries a result node.
            return _registry.Execute(name, args["args"]!.AsObject()) ?? JsonValue.Create((string?)null);
        case "daw.applyScript":
            RequireFields(args, "project", "id", "sha256", "commands", "logs");
            var approved = _scripts.RequireApproved(ScriptString(args, "id"), ScriptString(args, "sha256"));
            if (args["commands"] is not JsonArray plan || plan.Count > MaxMcpExports) throw new RpcError(-32602, "Invalid script plan.");
            // In this validation pass every command is checked before anything runs, so a bad plan
            // changes nothing. The position counter limits references to earlier commands.
            int position = 0;
            foreach (var node in plan)
            {
                var command = node!.AsObject();
                RequireFields(command, "name", "args");
                string commandName = command["name"]!.GetValue<string>();
                RequireCommand(commandName);
                if (!_registry!.Find(commandName).Undoable || McpReads.Contains(commandName)) throw new RpcError(-32601, "Script plan may contain only undoable remote edits.");
                // The CommandArgs instance is built only to run its constructor against the
                // command definition, and then it is discarded.
                _ = new CommandArgs(_registry.Find(commandName), command["args"]!.AsObject());
                // The command at position 2 may reference $result 0 or 1 only.
                CheckReferences(command["args"], position++);
            }
            var results = new JsonArray();
            CommandException? error = null;
            // Every edit runs in one undo group named after the script. A CommandException stops
            // the loop at the failing command. Other exceptions leave the loop and reach
            // ExecuteRpc's handlers.
            using (_session!.BeginUndoGroup("Remote Script: " + approved.Name))
                foreach (var node in plan)
                    try
                    {
                        var command = node!.AsObject();
                        var commandName = command["name"]!.GetValue<string>();
                        // Each success adds exactly one entry, so an index into results equals the
                        // plan position of the command that produced it.
                        var commandArgs = RemoteCommandPolicy.ForRemote(commandName, ResolveReferences(command["args"], results)!.AsObject());
                        RequireLoadable(commandName, commandArgs);
                        results.Add(_registry!.Execute(commandName, commandArgs));
                    }
                    catch (CommandException ex) { error = ex; break; }
            var result = new JsonObject { ["applied"] = results.Count, ["results"] = results };
            result["logs"] = args["logs"]?.DeepClone();
            // This is thrown after the using block has closed the undo group, and it reports how
            // many commands succeeded.
            if (error is not null) throw new RpcError(-32006, $"Script command failed after {results.Count} successful commands. Applied edits remain in one Undo step. {error.Message}");
            return result;
        default:
            throw new RpcError(-32601, "Unknown script service.");
        }
    }
    /// <summary>
    /// A missing or non-string value becomes -32602 naming the key.
    /// </summary>
    private static string ScriptString(JsonObject args, string key)
        => args[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : throw new RpcError(-32602, "Expected string parameter " + key);
    /// <summary>
    /// An object holding "$result" is a reference: it may contain only "$result" and "field", the
    /// index must be an int in [0, index), and the field a string of 1 to 64 characters. Reference
    /// objects are not walked further, while other objects and arrays are checked recursively.
    /// </summary>
    private static void CheckReferences(JsonNode? node, int index)
    {
        if (node is JsonObject obj)
        {
            if (obj.ContainsKey("$result"))
                RequireFields(obj, "$result", "field");
            if (obj.ContainsKey("$result"))
                if (obj["$result"] is not JsonValue reference || !reference.TryGetValue(out int i) || i < 0 || i >= index)
                    throw new RpcError(-32602, "Result references must point to an earlier queued command field.");
                else
                {
                    if (obj["field"] is not JsonValue field || !field.TryGetValue(out string? value) || value.Length is < 1 or > 64) throw new RpcError(-32602, "Result references must point to an earlier queued command field.");
                }
            else foreach (var property in obj) CheckReferences(property.Value, index);
        }
        else if (node is JsonArray array)
            foreach (var nested in array) CheckReferences(nested, index);
    }
    /// <summary>
    /// Returns a deep copy with each reference replaced by a clone of the named field. For example,
    /// {"trackId":{"$result":0,"field":"id"}} with results[0] = {"id":7} becomes {"trackId":7}. A
    /// result that is not an object or lacks the field raises a CommandException, which stops the
    /// apply loop.
    /// </summary>
    private static JsonNode? ResolveReferences(JsonNode? node, JsonArray results)
    {
        if (node is JsonObject obj)
        {
            if (obj.ContainsKey("$result"))
            {
                var result = results[obj["$result"]!.GetValue<int>()];
                var member = obj["field"]!.GetValue<string>();
                if (result is not JsonObject resultObject || !resultObject.TryGetPropertyValue(member, out var value))
                    throw new CommandException("run_script", "Queued result has no field " + member, null);
                return value?.DeepClone();
            }
            var copy = new JsonObject();
            foreach (var item in obj) copy[item.Key] = ResolveReferences(item.Value, results);
            return copy;
        }
        if (node is JsonArray arrayNode) return new JsonArray(arrayNode.Select(value => ResolveReferences(value, results)).ToArray());
        // Leaf values are cloned too, so the returned tree shares no nodes with the request or the
        // results.
        return node?.DeepClone();
    }
}
