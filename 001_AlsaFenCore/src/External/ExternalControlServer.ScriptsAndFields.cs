/*
 * Handles the script and watch tool calls of the external control server, and checks the JSON
 * arguments that tools receive. ScriptToolCall forwards a staged script to daw.writeScript. For a
 * run, it fetches the reviewed source with daw.scriptSource, runs it in the separate script
 * process while daw.inspectScript answers its queries, and then sends the collected commands and
 * logs to daw.applyScript. WatchAsync holds at most two callers, each on a Watcher in the shared
 * _watchers dictionary, until Notify completes it with a matching event or the wait times out.
 * Fields wraps a JSON object with a tool name and a dotted path, so each typed accessor can throw
 * a CommandException that says where the bad value was.
 */
using ModelContextProtocol.Protocol;
using System.Net.Http;
using AlsaFen.Engine;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Scripting;

namespace AlsaFen.Core.External;

public sealed partial class ExternalControlServer : IAsyncDisposable
{
    /// <summary>
    /// Returns a JSON-RPC style node in every handled case. The catch clauses below turn validation
    /// failures, cancellation and a fixed set of I/O, JSON and process exceptions into Error
    /// results instead of letting them escape. Other exception types still propagate.
    /// </summary>
    async Task<JsonNode> ScriptToolCall(string tool, JsonObject args, CancellationToken ct)
    {
        // write_script identifies new source by name and text, while run_script identifies an
        // already staged script by id and its reviewed hash.
        string[] identity=tool=="write_script"?["projectEpoch","name","source"]:["projectEpoch","id","sha256"];
        try
        {
            RequireFields(args,identity);
            // projectEpoch must be an integer JSON value. Removing it detaches the node from args,
            // which allows it to be reattached under "project" on the next line.
            if(!args.Remove("projectEpoch",out JsonNode? epoch)||epoch is not JsonValue value||!value.TryGetValue<long>(out _))
                throw new RpcError(-32602,"Supply projectEpoch from daw_state.");
            // A JsonNode can have only one parent, so the callback below deep-clones epoch rather
            // than reusing this node.
            args["project"]=epoch;
            if(tool=="write_script") return await McpRpc("daw.writeScript",args,ct).ConfigureAwait(false);
            if(_scriptProcess==null) throw new RpcError(-32601,"Script worker unavailable.");
            // The run never sends the caller's source. It executes whatever daw.scriptSource
            // returns for the id and hash, and an error from that lookup is passed back unchanged.
            JsonNode read=await McpRpc("daw.scriptSource",args,ct).ConfigureAwait(false);
            if(read["error"]!=null)return read;
            // Cancels both when the caller gives up and when the whole server stops. The same
            // token also covers applying the plan, so a stop after execution discards the plan.
            using var cancel=CancellationTokenSource.CreateLinkedTokenSource(ct,_stop.Token);
            // Each daw.call query from the script reaches this callback. It is answered against
            // the same project epoch through daw.inspectScript.
            JsonObject execution=await _scriptProcess.RunAsync(read["result"]!.AsObject(),async(query,token)=>{
                JsonNode inspect=await McpRpc("daw.inspectScript",new JsonObject{["project"]=epoch.DeepClone(),["name"]=query["name"]!.DeepClone(),["args"]=query["args"]!.DeepClone()},token).ConfigureAwait(false);
                // Reshapes the RPC reply for the script as {ok:true,result} or
                // {ok:false,error:message}. Only the error message text crosses into the script
                // process.
                return inspect["error"]==null?new JsonObject{["ok"]=true,["result"]=inspect["result"]?.DeepClone()}:new JsonObject{["ok"]=false,["error"]=inspect["error"]!["message"]!.DeepClone()};
            },cancel.Token).ConfigureAwait(false);
            // The queued commands and logs ride along with the original id, sha256 and project
            // fields, so applyScript receives all of them in one request.
            args["commands"]=execution["commands"]!.DeepClone(); args["logs"]=execution["logs"]!.DeepClone();
            return await McpRpc("daw.applyScript",args,cancel.Token).ConfigureAwait(false);
        }
        catch(RpcError error){return Error(null,error.Code,error.Message);}
        catch(OperationCanceledException){return Error(null,-32003,"Script cancelled or exceeded its process deadline; unapplied plan discarded.");}
        catch(Exception error) when(error is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException or JsonException or Win32Exception)
        {return Error(null,-32602,"Isolated script failed: "+error.Message[..Math.Min(error.Message.Length,512)]);}
    }
    /// <summary>
    /// Builds the MCP tool description for write_script or run_script. The schema requires every
    /// listed property and rejects any others.
    /// </summary>
    static Tool ScriptTool(string name)
    {
        var properties=new JsonObject{["projectEpoch"]=new JsonObject{["type"]="integer"}};
        if(name=="write_script")
        {
            // The name length limit reuses the MaxMcpExports constant as its maxLength.
            properties["name"]=new JsonObject{["type"]="string",["maxLength"]=MaxMcpExports};
            properties["source"]=new JsonObject{["type"]="string",["description"]="One-shot JavaScript, max 16 KiB UTF-8. Not executed until local review."};
        }
        else
        {
            properties["id"]=new JsonObject{["type"]="string",["description"]="Incoming script ID returned by write_script."};
            properties["sha256"]=new JsonObject{["type"]="string",["description"]="Exact reviewed source hash returned by write_script."};
        }
        // Both tools are marked destructive and not read-only, because either one can change
        // project state.
        return new()
        {
            Name=name,Title=name=="write_script"?"Stage Script for Review":"Run Reviewed Script in Separate Process",
            Description=name=="write_script"
                ?"Store incoming source without executing, overwriting local scripts or enabling hot reload. Review and approve in Scripts → Incoming."
                :"Run approved source in a separate bounded process. daw.call reads query immediately; undoable edits are queued and applied after completion as one Undo step. Queued writes return {queued:index}; daw.result(ticket,field) references an earlier created ID. Transport/files/plugins/timers are unavailable. Queries do not see queued edits; runtime command failures can leave partial edits in one Undo step.",
            InputSchema=JsonSerializer.SerializeToElement(new JsonObject{["type"]="object",["properties"]=properties,
                ["required"]=new JsonArray(properties.Select(p=>(JsonNode)p.Key).ToArray()),["additionalProperties"]=false}),
            Annotations=new ToolAnnotations{ReadOnlyHint=false,DestructiveHint=true,OpenWorldHint=false}
        };
    }
    /// <summary>
    /// Counts only registered watchers whose Armed flag is set, and ignores those already removed
    /// from _watchers.
    /// </summary>
    internal int ArmedWatchers=>_watchers.Keys.Count(w=>w.Armed);
    /// <summary>
    /// Every armed watcher that subscribed to eventName gets the event, the current _epoch and its
    /// own clone of data.
    /// </summary>
    void Notify(string eventName,JsonNode? data)
    {
        // A watcher that has not settled yet hears once.
        foreach(var watcher in _watchers.Keys)
            if(watcher.Armed&&watcher.Events.Contains(eventName))
            watcher.Done.TrySetResult(new JsonObject{["event"]=eventName,["projectEpoch"]=_epoch,
                ["data"]=data?.DeepClone()});
    }
    /// <summary>
    /// Long-polls for one of the WatchEvents. It returns the first matching event, or
    /// {timeout:true,seconds} once the wait runs out.
    /// </summary>
    async Task<JsonNode> WatchAsync(JsonObject args,CancellationToken ct)
    {
        try
        {
            RequireFields(args,"events","seconds");
            // With no events list, the caller waits on every known event. A JSON null counts as
            // absent here.
            var events=new HashSet<string>(WatchEvents,StringComparer.Ordinal);
            if(args["events"] is {} listNode)
            {
                // A list that is empty, or is not an array at all, is rejected rather than treated
                // as "all events". Duplicate names collapse in the set.
                if(listNode is not JsonArray list||list.Count==0) throw new RpcError(-32602,"gas_watch: 'events' is a list of "+string.Join(", ",WatchEvents)+".");
                events.Clear();
                foreach(var item in list)
                {
                    if(item is not JsonValue name||!name.TryGetValue<string>(out var eventName)||!WatchEvents.Contains(eventName))
                        throw new RpcError(-32602,"gas_watch: unknown event; the events are "+string.Join(", ",WatchEvents)+".");
                    events.Add(eventName);
                }
            }
            // Used when seconds is missing or null. A supplied value must be finite and lie
            // between 1 and MaxWatchSeconds, so 0.5 is rejected while 1.5 is accepted.
            double seconds=25;
            if(args["seconds"] is {} timeNode)
            {
                if(timeNode is not JsonValue time||!time.TryGetValue<double>(out seconds)||!double.IsFinite(seconds)||seconds<1||seconds>MaxWatchSeconds)
                    throw new RpcError(-32602,$"gas_watch: 'seconds' is 1 to {MaxWatchSeconds}.");
            }
            // Allows at most two waits at once. A third caller takes the count to 3, undoes its
            // increment at once and gets -32004.
            if(Interlocked.Increment(ref _watcherCount)>2)
            {
                Interlocked.Decrement(ref _watcherCount);
                throw new RpcError(-32004,"gas_watch: other calls are already waiting; try again when they answer.");
            }
            var watcher=new Watcher(events);
            _watchers.TryAdd(watcher,0);
            try
            {
                using var linked=CancellationTokenSource.CreateLinkedTokenSource(ct,_stop.Token);
                var timeout=Task.Delay(TimeSpan.FromSeconds(seconds),linked.Token);
                // Whichever finishes first decides the reply. A watcher that completes after the
                // timeout has already won is simply dropped.
                if(await Task.WhenAny(watcher.Done.Task,timeout).ConfigureAwait(false)==watcher.Done.Task)
                    return new JsonObject{["jsonrpc"]="2.0",["id"]=null,["result"]=await watcher.Done.Task.ConfigureAwait(false)};
                // When the linked token was cancelled, this await throws
                // OperationCanceledException. That exception is answered below only if the server
                // is stopping, and a caller-only cancel propagates.
                await timeout.ConfigureAwait(false);
                return new JsonObject{["jsonrpc"]="2.0",["id"]=null,["result"]=new JsonObject{["timeout"]=true,["seconds"]=seconds}};
            }
            finally
            {
                // Runs on every exit path, so a later Notify no longer sees this watcher and its
                // slot in the two-wait limit is freed.
                _watchers.TryRemove(watcher,out _);
                Interlocked.Decrement(ref _watcherCount);
            }
        }
        catch(RpcError error){return Error(null,error.Code,error.Message);}
        catch(OperationCanceledException) when(_stop.IsCancellationRequested){return Error(null,-32003,"External control is stopping.");}
    }
    Task<JsonNode> CompactScript(JsonObject args,CancellationToken ct)
    {
        // Without script storage, the combined gas_script tool refuses before touching any
        // arguments.
        if(_scripts==null) return Task.FromResult<JsonNode>(Error(null,-32601,"Scripts are not available here."));
        // Action is removed from args so that only the fields of the chosen script tool are passed
        // on.
        if(args.Remove("action",out JsonNode? action)==false||action is not JsonValue value||!value.TryGetValue<string>(out var name)||(name!="write"&&name!="run"))
            return Task.FromResult<JsonNode>(Error(null,-32602,"gas_script: 'action' is write or run."));
        var tool=name=="write"?"write_script":"run_script";
        return ScriptToolCall(tool,args,ct);
    }

    sealed partial class Fields
    {
        /// <summary>
        /// Tool name used as the source in every CommandException.
        /// </summary>
        string tool;
        JsonObject node;
        /// <summary>
        /// Dotted location inside the request, such as "a.b", used as a prefix on error text. It is
        /// empty at the top level.
        /// </summary>
        string path;
        public Fields(string tool, JsonObject values, string path = "") { this.tool = tool; node = values; this.path = path; }
        /// <summary>
        /// At the top level the problem is reported bare. Nested objects get "path: problem".
        /// </summary>
        public CommandException Fail(string problem) => new(tool, path.Length == 0 ? problem : path + ": " + problem);
        public string Path { get { return path; } }
        /// <summary>
        /// A key that is present with a JSON null value counts as missing, so TextOrNull, IntOr,
        /// Flag and the others fall back for it.
        /// </summary>
        public bool Has(string name) { return node[name] != null; }
        /// <summary>
        /// Snapshots the keys into a list, so the caller may change node while iterating.
        /// </summary>
        public IEnumerable<string> Keys() { return node.Select(p => p.Key).ToList(); }
        public JsonNode? Node(string name) { return node[name]; }
        /// <summary>
        /// Uses ordinal (case-sensitive) comparison. The first unexpected key throws, and the error
        /// lists the allowed names.
        /// </summary>
        public Fields Only(params string[] names)
        {
            foreach (var (key, _) in node)
                if (!names.Contains(key, StringComparer.Ordinal))
                    throw Fail($"unknown field '{key}'; this takes {string.Join(", ", names)}.");
            return this;
        }
        public string Text(string name)
        {
            if (node[name] is not JsonValue value || !value.TryGetValue<string>(out var text))
                throw Fail($"'{name}' must be a string.");
            return text;
        }
        public string? TextOrNull(string name) => Has(name) ? Text(name) : null;
        /// <summary>
        /// Tries a finite double first, then long, int and ulong, so JSON values that hold other
        /// numeric types are still accepted.
        /// </summary>
        public double Number(string name)
        {
            if (node[name] is JsonValue value)
            {
                if (value.TryGetValue<double>(out var number) && double.IsFinite(number)) return number;
                if (value.TryGetValue<long>(out var whole)) return whole;
                if (value.TryGetValue<int>(out var small)) return small;
                if (value.TryGetValue<ulong>(out var big)) return big;
            }
            throw Fail($"'{name}' must be a number.");
        }
        public double? NumberOrNull(string name) => Has(name) ? Number(name) : null;
        /// <summary>
        /// Accepts whole numbers within int range. For example, 3.0 gives 3, while 3.5 or 3e10
        /// fail.
        /// </summary>
        public int Int(string name)
        {
            var number = Number(name);
            if (number != Math.Floor(number) || number < int.MinValue || number > int.MaxValue)
                throw Fail($"'{name}' must be an integer.");
            return (int)number;
        }
        public int IntOr(string name, int fallback) => Has(name) ? Int(name) : fallback;
        /// <summary>As IntOr, and the value must lie in min..max.</summary>
        public int IntOr(string name, int fallback, int min, int max)
        {
            // The fallback is range-checked too, so a fallback outside min..max throws even when
            // the field is missing.
            var value = IntOr(name, fallback);
            if (value < min || value > max) throw Fail($"'{name}' is {min} to {max}.");
            return value;
        }
        /// <summary>
        /// Any whole number of zero or more is accepted and converted to ulong. For example, -1 or
        /// 2.5 fail.
        /// </summary>
        public ulong Id(string name)
        {
            var number = Number(name);
            if (number != Math.Floor(number) || number < 0)
                throw Fail($"'{name}' must be an id.");
            return (ulong)number;
        }
        /// <summary>
        /// A present value must be a JSON boolean. Strings such as "true" are rejected.
        /// </summary>
        public bool Flag(string name, bool fallback = false)
        {
            if (!Has(name)) return fallback;
            if (node[name] is not JsonValue value || !value.TryGetValue<bool>(out var flag))
                throw Fail($"'{name}' must be true or false.");
            return flag;
        }
        public JsonObject Object(string name) =>
            node[name] as JsonObject ?? throw Fail($"'{name}' must be an object.");
        public JsonArray Array(string name) =>
            node[name] as JsonArray ?? throw Fail($"'{name}' must be an array.");
        /// <summary>
        /// The child keeps the tool name and extends the path, so a fault two levels down reads
        /// "outer.inner: ...".
        /// </summary>
        public Fields Sub(string name) =>
            new(tool, Object(name), path.Length == 0 ? name : path + "." + name);
        /// <summary>
        /// This method is a lazy iterator. Neither the array lookup nor the item checks run until
        /// enumeration starts, and earlier ids have already been yielded when a bad item throws.
        /// </summary>
        public IEnumerable<ulong> Ids(string name)
        {
            foreach (var item in Array(name))
            {
                if (item is JsonValue value && value.TryGetValue<double>(out var number) && number >= 0 && number == Math.Floor(number))
                    yield return (ulong)number;
                else
                    throw Fail($"'{name}' must be an array of ids.");
            }
        }
    }
}
