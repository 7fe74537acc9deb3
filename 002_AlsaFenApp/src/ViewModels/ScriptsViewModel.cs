/*
 * Drives the script editor and the inbox of incoming scripts. Run, save-and-run, stop, clear-log
 * and the inbox actions (approve, revoke, remove) go by name through the owner's command registry.
 * File reads, the file list, logs and errors come straight from the ScriptHost. Changed events
 * from the host and the inbox call Refresh or RefreshIncoming, which rebuild the observable lists
 * and restore the selection by name or id. Dispose unsubscribes both handlers and disposes the
 * host that the constructor created.
 */
using System.Collections.ObjectModel;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core.Scripting;
using AlsaFen.Core.Commands;
using System.Text.Json.Nodes;
namespace AlsaFen.App.ViewModels;
public sealed class ScriptsViewModel : ObservableObject, IDisposable
{
    readonly MainViewModel _owner;
    readonly List<string> _history = [];
    /// <summary>
    /// Cursor into _history; Remember sets it to Count, one past the newest entry, so the first
    /// Previous shows the newest source.
    /// </summary>
    int _historyIndex;
    string _source = "// Run edits as one Undo step.\ndaw.setTempo(124);\nconsole.log('Tracks:', daw.song.tracks().map(t => t.name));\n// daw.song.track('Bass').volume = 0.7;\n";
    string _fileName = "MyScript.js";
    string _status = "Ready • local scripts run only when you press Run";
    string _consoleText = "";
    string _commandFilter = "";
    /// <summary>
    /// _commandKeys holds the last seen newline-joined Host.UserCommands; Refresh compares against
    /// it so UserCommandsChanged fires only when that joined text changes.
    /// </summary>
    string _catalogText = "", _commandKeys = "";
    public ObservableCollection<RemoteScriptEntry> IncomingFiles { get; } = [];
    public ObservableCollection<ScriptListItem> Files { get; } = [];
    public ScriptsViewModel(MainViewModel owner)
    {
        _owner = owner;
        // The Scripts folder sits beside the settings file; the null-forgiving operator assumes
        // the settings path has a directory part.
        Host = new(owner.Session,owner.Commands,Path.Combine(Path.GetDirectoryName(owner.SettingsStore.FilePath)!,"Scripts"));
        Host.Changed += OnHostChanged;
        Inbox.Changed += OnIncomingChanged;
        // The inbox actions are registered as commands so the buttons below and any other caller
        // of the registry share one path; approve passes both the id and the reviewed hash to the
        // store, and each handler returns null.
        owner.Commands.Register(new("script.approveIncoming", "Approve Incoming Script", "Approve the exact locally reviewed source hash.", [new("id", CommandParamType.String,"Incoming ID.",true), new("sha256",CommandParamType.String,"Reviewed hash.",true)]),a=>{Inbox.Approve(a.String("id"),a.String("sha256"));return null;});
        owner.Commands.Register(new("script.revokeIncoming", "Revoke Incoming Script", "Revoke future runs and pending apply of an incoming script.", [new("id",CommandParamType.String,"Incoming ID.",true)]),a=>{Inbox.Revoke(a.String("id"));return null;});
        owner.Commands.Register(new("script.removeIncoming", "Remove Incoming Script", "Remove an incoming script without changing the project.", [new("id",CommandParamType.String,"Incoming ID.",true)]),a=>{Inbox.Remove(a.String("id"));return null;});
        RefreshIncoming();
        Refresh();
        RefreshCatalog();
    }
    RemoteScriptStore Inbox => _owner.External.ScriptInbox;
    RemoteScriptEntry? _incoming;
    public RemoteScriptEntry? SelectedIncoming { get => _incoming; set { if (Set(ref _incoming, value)) { Raise(nameof(IncomingSource));Raise(nameof(IncomingHash));Raise(nameof(HasIncoming));Raise(nameof(IncomingStatus)); } } }
    public bool HasIncoming => SelectedIncoming is not null;
    public string IncomingSource => SelectedIncoming?.Source ?? "Use MCP write_script to stage a script here. Incoming scripts never auto-run.";
    public string IncomingHash => SelectedIncoming is { } s?"SHA-256 "+s.Sha256:"";
    public string IncomingStatus => SelectedIncoming is { Approved:true } ? "Approved for MCP run_script • revoke to stop future apply" : "Review source before approving • runs in a separate process";
    void OnIncomingChanged(object? sender,EventArgs e)=>RefreshIncoming();
    /// <summary>
    /// Keeps the selected id across the rebuild and reselects the entry with that id, or null if it
    /// is gone; Try turns store errors into Status text.
    /// </summary>
    void RefreshIncoming()=>Try(()=>{var id=SelectedIncoming?.Id;var items=Inbox.List();IncomingFiles.Clear();foreach(var item in items)IncomingFiles.Add(item);SelectedIncoming=items.FirstOrDefault(s=>s.Id==id);});
    /// <summary>
    /// Sends the Sha256 of the entry currently shown, so the approval is tied to that exact source.
    /// </summary>
    public void ApproveIncoming()=>Try(()=>{if(SelectedIncoming is { } s)_owner.Commands.Execute("script.approveIncoming",new JsonObject{["id"]=s.Id,["sha256"]=s.Sha256});});
    public void RevokeIncoming()=>Try(()=>{if(SelectedIncoming is { } s)_owner.Commands.Execute("script.revokeIncoming",new JsonObject{["id"]=s.Id});});
    public void RemoveIncoming()=>Try(()=>{if(SelectedIncoming is { } s)_owner.Commands.Execute("script.removeIncoming",new JsonObject{["id"]=s.Id});});
    public ScriptHost Host { get; }
    public string DirectoryPath => Host.DirectoryPath;
    public string Source { get => _source; set => Set(ref _source, value); }
    public string FileName { get => _fileName; set => Set(ref _fileName, value); }
    public string Status { get => _status;private set => Set(ref _status,value); }
    public string ConsoleText { get => _consoleText;private set => Set(ref _consoleText,value); }
    public string CatalogText { get => _catalogText;private set => Set(ref _catalogText,value); }
    public string CommandFilter { get => _commandFilter; set { if (Set(ref _commandFilter,value)) RefreshCatalog(); } }
    ScriptListItem? _selected;
    /// <summary>
    /// Choosing a file replaces FileName and the editor Source with its contents; a null selection
    /// leaves the editor alone. Refresh writes _selected directly so restoring the selection does
    /// not re-read the file.
    /// </summary>
    public ScriptListItem? SelectedFile { get => _selected; set { if (Set(ref _selected,value) && value is not null) Try(()=>{FileName=value.Name;Source=Host.Read(value.Name);}); } }
    public event EventHandler? UserCommandsChanged;
    void OnHostChanged(object? sender,EventArgs e) => Refresh();
    public void Refresh()
    {
        var selected = _selected?.Name;
        // A file is flagged as failed only when it is not running and has an Error.
        var items = Host.Files().Select(f=>new ScriptListItem(f.Name,f.Running,!f.Running&&f.Error is not null)).ToList();
        if (Host.LastError is { } e) Status = "Error: "+e;
        // Checked after LastError, so a folder error wins the Status when both are set.
        if (Host.DirectoryError is { } d) Status = "Scripts folder: "+d;
        // Rebuilds only when the item sequences differ, using ScriptListItem equality, then
        // restores the selection by name without going through the SelectedFile setter.
        if (!Files.SequenceEqual(items)){Files.Clear();foreach(var item in items)Files.Add(item);_selected=Files.FirstOrDefault(f=>f.Name==selected);Raise(nameof(SelectedFile));}
        ConsoleText = string.Join('\n',Host.Logs.Select(l=>$"{l.Time:HH:mm:ss} [{l.Script}] {l.Level}: {l.Message}"));
        var keys=string.Join('\n',Host.UserCommands);
        if(_commandKeys!=keys)
        {
            _commandKeys=keys;
            UserCommandsChanged?.Invoke(this,EventArgs.Empty);
        }
    }
    public void RefreshCommandCatalog()=>RefreshCatalog();
    /// <summary>
    /// An empty filter matches every command, because Contains with an empty string is true. A
    /// required String parameter named id renders as "id: String"; an optional one renders as "id?:
    /// String".
    /// </summary>
    void RefreshCatalog() => CatalogText = string.Join("\n\n",_owner.Commands.Commands.Where(c=>c.Name.Contains(CommandFilter,StringComparison.OrdinalIgnoreCase)||c.Description.Contains(CommandFilter,StringComparison.OrdinalIgnoreCase))
        .Select(c=>$"{c.Name}({string.Join(", ",c.Parameters.Select(p=>p.Name+(p.Required?"":"?")+": "+p.Type))}) → {c.Result}{(Host.IsCommandAvailable(c)?"":" [unavailable in local sandbox]")}\n{c.Description}"));
    public void Run()
    {
        Remember();
        var response = _owner.Commands.Execute("script.run",new JsonObject{["source"]=Source});
        Status = response["success"]!.GetValue<bool>() ? "Console running • edits saved in Undo" : "Error: "+response["error"]?.GetValue<string>();
    }
    public void SaveAndRun() => Try(() =>
    {
        Remember();
        // Saves before loading so script.load runs the current editor text stored under FileName.
        _owner.Commands.Execute("script.save", new JsonObject{["name"]=FileName,["source"]=Source});
        var response=_owner.Commands.Execute("script.load",new JsonObject{["name"]=FileName});
        Status=response["success"]!.GetValue<bool>()?"Running "+FileName+" • hot reload on":"Error: "+response["error"]?.GetValue<string>();
    });
    public void Stop()
    {
        _owner.Commands.Execute("script.stop",new JsonObject{["name"]=FileName});
        // Also stops the script named Console, so one Stop halts both the file script and the
        // Console one.
        _owner.Commands.Execute("script.stop",new JsonObject{["name"]="Console"});
        Status="Stopped • event handlers and commands removed";
    }
    public void ClearLog()=>_owner.Commands.Execute("script.clearLog");
    /// <summary>
    /// Skips a source equal to the newest entry and drops the oldest entry past 20. Example:
    /// history [A,B] with Source B adds nothing and sets the index to 2.
    /// </summary>
    void Remember(){if(_history.LastOrDefault()!=Source)_history.Add(Source);if(_history.Count>20)_history.RemoveAt(0);_historyIndex=_history.Count;}
    /// <summary>
    /// Decrements, then clamps at 0. From index 2 with [A,B], the first call shows B, the second
    /// shows A, and later calls stay on A.
    /// </summary>
    public void Previous(){if(_history.Count>0)Source=_history[Math.Max(0,--_historyIndex)];_historyIndex=Math.Max(0,_historyIndex);}
    /// <summary>
    /// Increments, then clamps to the last entry, so stepping past the end keeps showing the newest
    /// source.
    /// </summary>
    public void Next(){if(_history.Count>0)Source=_history[Math.Min(_history.Count-1,++_historyIndex)];_historyIndex=Math.Min(_historyIndex,_history.Count-1);}
    /// <summary>
    /// Only the listed exception types become Status text; any other exception propagates.
    /// </summary>
    void Try(Action action){try{action();}catch(Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException or AlsaFen.Core.Commands.CommandException){Status="Error: "+exception.Message;}}
    public void Dispose(){Inbox.Changed-=OnIncomingChanged;Host.Changed-=OnHostChanged;Host.Dispose();}
}
