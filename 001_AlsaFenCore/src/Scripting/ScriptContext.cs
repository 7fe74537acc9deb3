/*
 * Runs one named script in its own Jint engine with interop disabled and fixed statement, memory,
 * time, recursion, array, regex and promise limits. Host functions are installed as
 * double-underscore globals before the embedded bootstrap script runs, and most of them return a
 * JSON envelope string instead of throwing. Every entry point (Run, Emit, InvokeTimer,
 * InvokeCommand) goes through Invocation, which resets the per-call quotas, records the project
 * generation and opens one undo group. Timers and event listening are delegated to
 * ScriptScheduler.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Jint;
using Jint.Native;
using Jint.Runtime.Descriptors;
using Jint.Runtime.Interop;
using AlsaFen.Core.Commands;
using AlsaFen.Engine;

namespace AlsaFen.Core.Scripting;

internal sealed class ScriptContext : IDisposable
{
    private readonly ScriptHost _host;
    private readonly Jint.Engine _engine;
    private readonly JsValue _dispatch;
    private readonly ScriptScheduler _scheduler;
    private readonly Dictionary<string,JsValue> _commands=new(StringComparer.Ordinal);
    private int _calls;
    private int _logCount;
    private int _settingsCalls;
    private long _invocationGeneration;

    /// <summary>
    /// Read only when an engine is built, so changing it affects contexts created afterwards.
    /// </summary>
    internal static TimeSpan TimeLimit{get;set;}=TimeSpan.FromMilliseconds(250);
    public string Name{get;}
    public IEnumerable<string> UserCommandNames=>_commands.Keys;

    public ScriptContext(ScriptHost host,string name)
    {
        _host=host;Name=name;_scheduler=new ScriptScheduler(host);
        _engine=new Jint.Engine(options=>
        {
            options.MaxStatements(20000).LimitMemory(16_777_216).TimeoutInterval(TimeLimit).LimitRecursion(64).DisableStringCompilation();
            options.Interop.Enabled=false;
            options.Interop.AllowGetType=false;
            options.Interop.AllowSystemReflection=false;
            options.Interop.AllowWrite=false;
            options.Constraints.MaxArraySize=65536;
            options.Constraints.RegexTimeout=TimeSpan.FromMilliseconds(20);
            options.Constraints.PromiseTimeout=TimeSpan.FromMilliseconds(20);
        });
        Bind("__call",args=>
        {
            // The generation is captured when the invocation starts, so a project switch
            // mid-script refuses every later DAW call.
            if(_invocationGeneration!=_host.Session.ProjectGeneration)throw new InvalidOperationException("Project changed during this script invocation.");
            // The counter is reset per invocation, so the 257th call fails.
            if(++_calls>256)throw new ArgumentException("Script exceeds 256 DAW calls per invocation.");
            return _host.Execute(args[0].AsString(),args[1].AsString(),Name);
        });
        _engine.SetValue("__catalog",new ClrFunction(_engine,"__catalog",(_,values)=>_host.CatalogEnvelope()));
        Bind("__commandNames",_=>JsonSerializer.Serialize(_host.Commands.Commands.Select(c=>c.Name)));
        Bind("__log",args=>
        {
            // Past 32 entries, calls still succeed but write nothing.
            if(++_logCount>32)return "null";
            _host.Log(Name,args[0].AsString(),args[1].AsString());return "null";
        });
        Bind("__register",args=>
        {
            string name=args[0].AsString();
            // The cap is checked before assignment, so once 32 names exist even re-registering an
            // existing name is refused; below the cap, an existing name has its callback replaced.
            if(name.Length is<1 or>80||_commands.Count>=32)throw new ArgumentException("Use a command name up to 80 characters (max 32 commands).");
            _commands[name]=args[1];return "null";
        });
        Bind("__listen",args=>
        {
            _scheduler.Listen(args[0].AsString(),args[1].AsBoolean());
            _host.SyncMidiCapture();
            return "null";
        });
        Bind("__timer",args=>_scheduler.Add(args[0],args[1].AsNumber(),args[2].AsString()).ToString(CultureInfo.InvariantCulture));
        Bind("__cancelTimer",args=>{_scheduler.Cancel((int)args[0].AsNumber());return "null";});
        Bind("__settings",args=>
        {
            if(++_settingsCalls>16)
                throw new ArgumentException("Script exceeds 16 settings operations per invocation.");
            string value=args[2].AsString();
            // Counted in UTF-8 bytes, so 30,000 two-byte characters (60,000 bytes) pass while
            // 40,000 (80,000 bytes) fail.
            if(System.Text.Encoding.UTF8.GetByteCount(value)>64*1024)
                throw new ArgumentException("Script setting exceeds 64 KiB.");
            JsonObject request=new()
            {
                ["name"] = Name,
                ["operation"] = args[0].AsString(),
                ["key"] = args[1].AsString(),
                ["value"] = JsonNode.Parse(value)
            };
            // A null command result is returned as the literal JSON "null".
            return _host.Commands.Execute("script.settings",request)?.ToJsonString()??"null";
        });
        using var stream=typeof(ScriptContext).Assembly.GetManifestResourceStream("AlsaFen.Core.Scripting.Bootstrap.js")!;
        using var reader=new StreamReader(stream);
        // The dispatcher is kept in a field and then deleted from the global object, so later
        // script source cannot reach it by name. A failed bootstrap disposes the engine because
        // the caller never receives an object to dispose.
        try{_engine.Execute(reader.ReadToEnd());_dispatch=_engine.GetValue("__dispatch");_engine.Execute("delete globalThis.__dispatch;");}
        catch{_engine.Dispose();throw;}
    }
    /// <summary>
    /// Listed exception types become {"ok":false,"error":message}; any other exception propagates
    /// into the engine.
    /// </summary>
    private void Bind(string name,Func<JsValue[],string> function)=>_engine.SetValue(name,new ClrFunction(_engine,name,(_,args)=>
    {
        try{return new JsonObject{["ok"]=true,["json"]=function(args)}.ToJsonString();}
        catch(Exception exception) when(exception is ArgumentException or InvalidOperationException
            or IOException or UnauthorizedAccessException or JsonException or CommandException or AlsaFen.Engine.EngineException)
        {return new JsonObject{["ok"]=false,["error"]=exception.Message}.ToJsonString();}
    }));
    /// <summary>
    /// The undo group is disposed when the action returns or throws, so all edits from one
    /// invocation share one group.
    /// </summary>
    private void Invocation(Action action)
    {
        _calls=0;_logCount=0;_settingsCalls=0;
        _invocationGeneration=_host.Session.ProjectGeneration;
        using var group=_host.Session.BeginUndoGroup("Script: "+Name);
        action();
    }
    public void Run(string source)=>Invocation(()=>_engine.Execute(source,Name));
    public bool Listens(string name)=>_scheduler.Listens(name);
    public bool Emit(string name,string json)
    {
        if(!Listens(name))return false;
        JsValue result=JsValue.Undefined;
        Invocation(()=>result=_engine.Invoke(_dispatch,name,json));
        return result.AsBoolean();
    }
    public void InvokeTimer(JsValue callback,string json)=>Invocation(()=>_engine.Invoke(callback,json));
    public void TickTimers(IReadOnlyList<BeatRange> ranges,TransportState state)=>_scheduler.Tick(this,ranges,state);
    public void InvokeCommand(string name)
    {
        if(!_commands.TryGetValue(name,out JsValue callback))throw new ArgumentException("Unknown script command.");
        Invocation(()=>_engine.Invoke(callback));
    }
    public void Dispose()=>_engine.Dispose();
}
