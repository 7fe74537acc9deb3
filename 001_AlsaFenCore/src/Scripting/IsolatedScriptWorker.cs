/*
 * Runs one untrusted script in a constrained Jint engine and talks to its host over line-delimited
 * JSON on the given reader and writer. The first input line is a request naming the source and the
 * permitted read and write command names. While the script runs, each read call is sent out as a
 * "read" frame and blocks for the host's reply line, and each write call is only appended to a
 * plan. The run ends with one "done" frame holding the plan and captured logs, or one "error"
 * frame, and returns 0 or 1 to match.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Jint;
using Jint.Constraints;
using Jint.Runtime;
using Jint.Runtime.Interop;

namespace AlsaFen.Core.Scripting;

public static class IsolatedScriptWorker
{
    public const int MaxCalls = 64, MaxLineBytes = 65_536;
    /// <summary>
    /// Reads characters up to '\n', keeping any '\r', and returns null only when input ends before
    /// any character. A final line without a newline is still returned.
    /// </summary>
    public static string? ReadLine(TextReader input)
    {
        var line = new StringBuilder();
        var bytes = 0;
        while (true)
        {
            var c = input.Read();
            if (c < 0) return line.Length == 0 ? null : line.ToString();
            if (c == '\n') return line.ToString();
            line.Append((char)c);
            // UTF-8 length is estimated per UTF-16 unit: 'a' adds 1, 'é' (0xE9) adds 2, and
            // anything above 0x7FF adds 3, including each half of a surrogate pair.
            bytes += c <= 127 ? 1 : c <= 2047 ? 2 : 3;
            if (bytes > MaxLineBytes) throw new ArgumentException("Worker frame exceeds 64 KiB.");
        }
    }
    public static int Run(TextReader input, TextWriter output)
    {
        // Every outgoing frame is one JSON line, flushed at once because the host may be waiting
        // on it before it answers a read.
        void Send(JsonObject frame)
        {
            var json = frame.ToJsonString();
            if (Encoding.UTF8.GetByteCount(json) > MaxLineBytes) throw new ArgumentException("Worker output exceeds 64 KiB.");
            output.WriteLine(json); output.Flush();
        }
        try
        {
            // An empty or missing request line parses as "" and throws, which still ends in an
            // error frame.
            var request = JsonNode.Parse(ReadLine(input) ?? "")!.AsObject();
            var source = request["source"]!.GetValue<string>();
            if (Encoding.UTF8.GetByteCount(source) > 16_384) throw new ArgumentException("Script exceeds 16 KiB.");
            // Ordinal sets, so command names must match the request exactly, including case.
            var reads = request["reads"]!.AsArray().Select(n => n!.GetValue<string>()).ToHashSet(StringComparer.Ordinal);
            var writes = request["writes"]!.AsArray().Select(n => n!.GetValue<string>()).ToHashSet(StringComparer.Ordinal);
            var plan = new JsonArray(); var logs = new JsonArray(); var calls = 0;
            using var engine = new Jint.Engine(o =>
            {
                o.LimitRecursion(MaxCalls).MaxStatements(20_000).LimitMemory(16L * 1024 * 1024).TimeoutInterval(TimeSpan.FromSeconds(2)).DisableStringCompilation();
                o.Interop.Enabled = false; o.Interop.AllowGetType = false; o.Interop.AllowSystemReflection = false; o.Interop.AllowWrite = false;
                o.Constraints.MaxArraySize = 65_536; o.Constraints.RegexTimeout = TimeSpan.FromMilliseconds(20); o.Constraints.PromiseTimeout = TimeSpan.FromMilliseconds(20);
            });
            // Single entry point from script to host; every reply is a JSON string with ok plus
            // result or error, and exceptions become ok:false so the script sees a JavaScript
            // Error.
            engine.SetValue("__bridge", new ClrFunction(engine, "__bridge", (_, args) =>
            {
                try
                {
                    var call = JsonNode.Parse(args[0].AsString())!.AsObject();
                    if (call["kind"]!.GetValue<string>() == "log")
                    {
                        // Logs are capped at 16 entries of 128 characters each; further log calls
                        // still succeed but are dropped.
                        var text = call["text"]!.GetValue<string>(); if (logs.Count < 16) logs.Add((JsonNode?)text[..Math.Min(text.Length, 128)]);
                        return """{"ok":true,"result":null}""";
                    }
                    // Only non-log calls count, so 64 reads and writes combined are allowed per
                    // run.
                    if (++calls > MaxCalls) throw new ArgumentException("Script exceeds 64 DAW calls.");
                    var name = call["name"]!.GetValue<string>();
                    var callArgs = call["args"]!.AsObject();
                    if (reads.Contains(name))
                    {
                        Send(new() { ["kind"]="read", ["name"]=name, ["args"]=callArgs.DeepClone() });
                        // The host's reply line is handed back verbatim, so it must itself be an
                        // ok/result JSON object for the script-side JSON.parse.
                        return ReadLine(input) ?? throw new ArgumentException("Worker bridge closed.");
                    }
                    // A name in both sets is treated as a read, because reads are checked first.
                    if (!writes.Contains(name)) throw new ArgumentException("Command unavailable in isolated scripts: " + name);
                    plan.Add(new JsonObject { ["name"]=name, ["args"]=callArgs.DeepClone() });
                    if (Encoding.UTF8.GetByteCount(plan.ToJsonString()) > 49_152) throw new ArgumentException("Script plan exceeds 48 KiB.");
                    // The returned index is the command's position in the plan; daw.result turns
                    // it into a {$result, field} reference.
                    return new JsonObject { ["ok"]=true, ["result"]=new JsonObject { ["queued"]=plan.Count - 1 } }.ToJsonString();
                }
                catch (Exception e) { return new JsonObject { ["ok"]=false, ["error"]=e.Message[..Math.Min(e.Message.Length,512)] }.ToJsonString(); }
            }));
            // Captures __bridge in a closure and deletes the global, so the user source only
            // reaches it through the frozen daw and console objects.
            engine.Execute("(() => {\n  const bridge = globalThis.__bridge; delete globalThis.__bridge;\n  const invoke = obj => { const r = JSON.parse(bridge(JSON.stringify(obj))); if (!r.ok) throw new Error(r.error); return r.result; };\n  globalThis.daw = Object.freeze({call: (name, args = {}) => invoke({kind:'call', name, args}), result: (ticket, field) => Object.freeze({$result: ticket.queued, field})});\n  globalThis.console = Object.freeze({log: (...args) => invoke({kind:'log', text: args.map(x => typeof x === 'string' ? x : JSON.stringify(x)).join(' ')})});\n})();");
            engine.Execute(source);
            Send(new() { ["kind"]="done", ["commands"]=plan, ["logs"]=logs });
            return 0;
        }
        catch (Exception e) { Send(new() { ["kind"]="error", ["message"]=e.Message[..Math.Min(e.Message.Length,512)] }); return 1; }
    }
}
