/*
 * Runs a script's millisecond and beat-based timers and its beat and bar event listeners against
 * the transport. It also keeps each script's settings as a small JSON object on disk.
 * ScriptScheduler.Tick receives the transport state and the beat ranges passed since the last
 * tick. It fires due wall-clock timers first, then each range's musical callbacks in beat order.
 * ScriptSettings reads the whole store, applies one operation and rewrites it through a temporary
 * file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Engine;

namespace AlsaFen.Core.Scripting;

internal sealed class ScriptScheduler(ScriptHost host)
{
    private ScriptHost _host = host;
    private readonly Dictionary<int,Timer> _timers = [];
    private int _nextId;
    /// <summary>
    /// Maps an event name to the clock beat and timeline revision at which listening began, so Tick
    /// skips earlier grid points in the same revision.
    /// </summary>
    private readonly Dictionary<string,(double Clock,ulong Revision)> _listeners = new(StringComparer.Ordinal);
    internal bool Listens(string eventName)=>_listeners.ContainsKey(eventName);
    internal void Listen(string name,bool enabled)
    {
        // TryAdd keeps the first start point if the event is enabled again.
        if(enabled){var s=_host.Session.GetTransportState();_listeners.TryAdd(name,(s.ClockBeat,s.TimelineRevision));}
        else _listeners.Remove(name);
    }
    internal int Add(Jint.Native.JsValue callback,double interval,string kind)
    {
        // Beat intervals must be 1/64..1024. Other kinds must be 0..86400000 ms and are then
        // raised to at least 16 ms, so 0 becomes 16.
        if(!double.IsFinite(interval)||kind=="beats"&&(interval<1.0/64||interval>1024)||kind!="beats"&&(interval<0||interval>86_400_000))
            throw new ArgumentException("Timer interval: beats 1/64..1024, milliseconds 0..86400000.");
        if(_timers.Count>=64)throw new ArgumentException("At most 64 timers per script.");
        if(kind!="beats")interval=Math.Max(16,interval);
        var state=_host.Session.GetTransportState();
        // Any kind other than "timeout" repeats. The creation clock and revision feed the skip
        // test in Tick.
        var timer=new Timer(++_nextId,callback,interval,kind=="beats",kind!="timeout",state.ClockBeat,state.TimelineRevision){Due=_host.Now+interval};
        _timers.Add(timer.Id,timer);return timer.Id;
    }
    internal void Cancel(int id) => _timers.Remove(id);
    internal void Tick(ScriptContext context,IReadOnlyList<BeatRange> ranges,TransportState state)
    {
        var callbacks=0;
        // One counter covers the whole tick, across wall-clock and musical callbacks, so the 65th
        // callback throws.
        void Budget(){if(++callbacks>64)throw new InvalidOperationException("Script timer backlog exceeds 64 callbacks per tick.");}
        // Callbacks may add or cancel timers. Iterating a copy leaves the dictionary free to
        // change, and timers added now wait for the next tick.
        var snapshot=_timers.Values.ToArray();
        foreach(var timer in snapshot.Where(t=>!t.Beats))
        {
            if(!_timers.ContainsKey(timer.Id)||timer.Due>_host.Now)continue;
            // A repeating timer is rescheduled from now, not from its old due time, so missed
            // periods are not replayed.
            if(timer.Repeat)timer.Due=_host.Now+timer.Interval;else _timers.Remove(timer.Id);
            Budget();context.InvokeTimer(timer.Callback,"null");
        }
        foreach(var range in ranges)
        {
            var pending=new List<(double Beat,Timer? Timer,string? Event)>();
            void Add(double interval,double created,ulong revision,Timer? timer,string? name)
            {
                // Timers or listeners from a later revision than the ticked state contribute
                // nothing.
                if(revision>state.TimelineRevision)return;
                // This is the first grid multiple at or after From. With From 2.0 and interval 1
                // it is 2, bumped to 3 when the start is excluded.
                var first=Math.Ceiling((range.From-1e-9)/interval)*interval;
                if(!range.IncludeStart&&first<=range.From+1e-9)first+=interval;
                for(var beat=first;beat<=range.To+1e-9;beat+=interval)
                {
                    if(!range.IncludeEnd&&beat>=range.To-1e-9)break;
                    // Grid points whose clock position lies before creation are skipped, but only
                    // while the timeline revision is unchanged.
                    if(revision==state.TimelineRevision&&range.Clock+beat-range.From+1e-9<created)continue;
                    if(pending.Count>=64)throw new InvalidOperationException("Script musical backlog exceeds 64 callbacks per segment.");
                    pending.Add((beat,timer,name));
                }
            }
            foreach(var timer in snapshot.Where(t=>t.Beats))Add(timer.Interval,timer.CreatedClock,timer.CreatedRevision,timer,null);
            // Beat events follow the denominator: in 6/8, quarter is 0.5 and the bar interval is
            // 3.
            var quarter=4.0/state.Denominator;
            if(_listeners.TryGetValue("beat",out var beat))Add(quarter,beat.Clock,beat.Revision,null,"beat");
            if(_listeners.TryGetValue("bar",out var bar))Add(quarter*state.Numerator,bar.Clock,bar.Revision,null,"bar");
            foreach(var item in pending.OrderBy(p=>p.Beat))
            {
                // An earlier callback in this loop may have cancelled the timer or removed the
                // listener.
                if(item.Timer is not null&&!_timers.ContainsKey(item.Timer.Id)||item.Event is not null&&!_listeners.ContainsKey(item.Event))continue;
                Budget();var inner=item.Beat/quarter;
                // For example, in 6/8 at beat 3.5, inner is 7, bar is floor(7/6)+1 = 2 and
                // beatInBar is 7%6+1 = 2.
                var json=new JsonObject{
                    ["beat"]=item.Beat,["clockBeat"]=range.Clock+item.Beat-range.From,
                    ["bar"]=(int)Math.Floor(inner/state.Numerator+1e-9)+1,
                    ["beatInBar"]=(int)Math.Floor(inner+1e-9)%state.Numerator+1,["tempo"]=state.Tempo}.ToJsonString();
                if(item.Timer is not null)context.InvokeTimer(item.Timer.Callback,json);
                else context.Emit(item.Event,json);
            }
        }
    }
    internal sealed record Timer(int Id,Jint.Native.JsValue Callback,double Interval,bool Beats,bool Repeat,double CreatedClock,ulong CreatedRevision){internal double Due{get;set;}}
}
internal sealed class ScriptSettings(string scriptsDirectory)
{
    private string _root = scriptsDirectory;
    internal const int MaxBytes=65_536;
    private readonly string _directory=Path.Combine(scriptsDirectory,"Settings");
    internal JsonNode? Execute(string name,string operation,string? key,JsonNode? value)
    {
        // Console is the only name exempt from the .js, separator and leading-dot rules.
        if(name!="Console"&&(string.IsNullOrWhiteSpace(name)||name.Length>100||name.StartsWith('.')||name.Contains('/')||name.Contains('\\')||!name.EndsWith(".js",StringComparison.OrdinalIgnoreCase)))throw new ArgumentException("Use Console or a plain .js script name.");
        if(operation is not("get" or "set" or "remove" or "keys" or "clear"))throw new ArgumentException("Unknown settings operation.");
        if(operation is "get" or "set" or "remove" && (string.IsNullOrEmpty(key)||Encoding.UTF8.GetByteCount(key)>128))throw new ArgumentException("Setting keys must contain 1..128 UTF-8 bytes.");
        // The file name is the hex SHA-256 of the script name, so every name maps to a
        // fixed-length file name.
        CheckLinks();var path=Path.Combine(_directory,Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)))+".json");RejectLink(path);
        // Clear skips reading, so even an unreadable store can be reset.
        var data=operation=="clear"?[]:Read(path);
        switch(operation)
        {
            // found tells a missing key apart from one stored as JSON null. The value is cloned so
            // it is detached from data.
            case "get":var output=new JsonObject{["found"]=data.ContainsKey(key!)};
                output["value"]=data[key!]?.DeepClone();return output;
            case "keys":return new JsonArray(data.Select(p=>JsonValue.Create(p.Key)).OrderBy(n=>n!.GetValue<string>(),StringComparer.Ordinal).ToArray());
            case "set": data[key!]=value?.DeepClone();break;
            // Removing an absent key returns false without rewriting the file.
            case "remove": if(!data.Remove(key!))return JsonValue.Create(false);break;
            case "clear":data.Clear();break;
        }
        // Limits are checked after the change. A set that would make 129 keys or exceed 64 KiB
        // throws, and nothing is written.
        if(data.Count>128)throw new ArgumentException("At most 128 settings per script.");
        var bytes=JsonSerializer.SerializeToUtf8Bytes(data);if(bytes.Length>MaxBytes)throw new ArgumentException("Script settings exceed 64 KiB.");
        // The new content goes to a fresh temporary file, which then replaces the store by move.
        // The finally deletes the temporary file if the move did not happen.
        Directory.CreateDirectory(_directory);CheckLinks();var temporary=Path.Combine(_directory,Guid.NewGuid().ToString("N")+".tmp");
        try
        {
            using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {stream.Write(bytes);stream.Flush(true);}
            RejectLink(path);File.Move(temporary,path,true);
        }finally{if(File.Exists(temporary))File.Delete(temporary);}
        return operation=="remove"?JsonValue.Create(true):null;
    }
    private static JsonObject Read(string path)
    {
        if(!File.Exists(path))return[];
        using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
        // It reads up to one byte past the limit, so an oversized file is detected without reading
        // it all.
        var buffer=new byte[MaxBytes+1];var length=0;while(length<buffer.Length){var read=stream.Read(buffer.AsSpan(length));if(read==0)break;length+=read;}
        if(length>MaxBytes)throw new ArgumentException("Script settings exceed 64 KiB.");
        try
        {
            if(JsonNode.Parse(buffer.AsSpan(0,length)) is not JsonObject output)throw new System.Text.Json.JsonException("Expected an object.");
            // The stored file must meet the same 128-key and 1..128-byte key limits as new input.
            if(output.Count>128||output.Any(p=>{var n=Encoding.UTF8.GetByteCount(p.Key);return n is <1 or >128;}))throw new System.Text.Json.JsonException("Invalid setting keys.");
            return output;
        }
        catch(System.Text.Json.JsonException e){throw new ArgumentException("Invalid script settings JSON: "+e.Message,e);}
    }
    private void CheckLinks(){RejectLink(_root);RejectLink(_directory);}
    /// <summary>
    /// A link target on either the file or the directory view of the path is rejected.
    /// </summary>
    private static void RejectLink(string path){if(new FileInfo(path).LinkTarget is not null || new DirectoryInfo(path).LinkTarget is not null)throw new ArgumentException("Script settings links are not supported.");}
}
