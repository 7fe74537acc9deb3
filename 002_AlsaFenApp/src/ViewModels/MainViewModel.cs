/*
 * Manages saved action macros for a project tab: it stores their definitions in profile settings,
 * exposes each one as a command, and runs them in this tab. The list, save, validate and delete
 * commands in RegisterActionMacroOperations check input with ParseMacro and
 * ActionMacroRunner.Validate. SaveMacroSettings then writes the settings and calls
 * Settings.NotifyActionMacrosChanged, and RefreshActionMacros, subscribed to ActionMacrosChanged,
 * re-registers one command and UI operation per macro. An asynchronous run makes its tab the owner
 * of every tab it touches, so state queries, stop requests and status text on any of those tabs go
 * through the owner. When the run ends, its final status is copied to every participating tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using AlsaFen.Core;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Persistence;
using AlsaFen.App.Infrastructure;

namespace AlsaFen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    public event Action<ulong?>? NotesWindowRequested;
    /// <summary>
    /// Invokes the event only when a handler is attached; a null noteId is passed through
    /// unchanged.
    /// </summary>
    public void ShowNotes(ulong? noteId = null) => NotesWindowRequested?.Invoke(noteId);
    /// <summary>
    /// Non-null only while an asynchronous run started from this tab is in progress;
    /// IsActionMacroRunning depends on it. Synchronous runs never set it.
    /// </summary>
    private CancellationTokenSource? _actionMacroCancellation;
    /// <summary>
    /// The tab that started the asynchronous run this tab takes part in. It is this tab for the
    /// starter and the starter for destination tabs, and it is reset to null when the run ends.
    /// </summary>
    private MainViewModel? _macroRunOwner;
    private string? _macroProjectId;
    /// <summary>
    /// Set by AttachActionMacroWorkspace; while the project resolver is null, asynchronous runs get
    /// no workspace and cannot reach other tabs.
    /// </summary>
    private Func<CommandInfo, JsonObject, JsonNode?, ActionMacroTarget>? _macroProjectResolver;
    private Func<ActionMacroTarget, MainViewModel?>? _macroViewResolver;
    private string? _runningMacroId;
    /// <summary>
    /// Progress of the current or last asynchronous run, updated from the runner's progress
    /// callback and reported by MacroRunState.
    /// </summary>
    private int _macroStep, _macroTotal;

    private bool _audioEditing;
    private int _loudnessRequest;
    private bool _showMasterCapture;

    private DispatcherTimer? _collabTimer;
    private Action<DawSession>? _collabChanged;
    private Action<DawSession>? _collabWake;
    private Action<DawSession, string>? _collabNotice;
    private readonly EventHandler _pluginChanged, _sessionChanged;
    private readonly EventHandler<string> _sessionWarning;
    private bool _disposed;

    private bool _isPlaying;
    private bool _isRecording;
    private bool _isCountingIn;
    private double _tempo;
    private bool _metronome;
    private int _countInBars;
    private bool _loopEnabled;
    private double _loopStart;
    private double _loopLength;
    private bool _ownsExternal;
    private readonly bool _ownsLicense;
    private readonly Action _licenseChanged;
    private bool _showSessionEnvelope;
    private bool _showBrowser;
    private bool _wasScanning;
    private int _tickCount;
    private bool _showMasterZone;
    private bool _djStackedWaves;
    private bool _showDisabledTracks;
    private bool _boldDevices;
    private bool _showDevices;
    private bool _computerKeyboard;
    private bool _mixerInsertsExpanded;
    private bool _showScripts;
    public const double MinDetailPanelHeight = 120;
    public const double MinMixerPanelHeight = 160;
    public const double CollapsedDetailPanelHeight = 160;
    public const double DefaultDetailPanelHeight = 260;
    private DeviceBoxViewModel? _expandedDevice;
    private bool _showMixer = true;
    private int _preRollBars;
    private bool _punchIn;
    private bool _punchOut;
    private double _cpuPercent;
    private bool _workTimeActive;
    private bool _automationMode;
    private bool _wasMidiMapMode;
    private bool _showAllAutomation;
    private uint _audioDeviceEvents;
    private ulong _streamMisses;
    private bool _loadingCvCalibrations;
    private DateOnly _finishDay;
    private bool _showChordLane;
    private int _kickDeconstructRun;
    private string? _liveTransitionNote;
    private static Task? _wandModelsLoading;
    private bool _showMatrix;
    private bool _showSession;
    private bool _showHybrid;
    private (ulong Track, ulong Scene)? _selectedSessionSlot;
    private (ulong Track, ulong Scene)? _sessionPasteTarget;
    private long _sessionPasteGeneration;
    public const double DefaultHybridWidth = 260;
    public const double MinHybridWidth = 160;
    public const double MaxHybridWidth = 1200;
    public const double DefaultTrackHeaderWidth = 236;
    public const double MinTrackHeaderWidth = 236;
    public const double MaxTrackHeaderWidth = 420;
    private double _updateProgress;

    /// <summary>
    /// These read through the owner, so a destination tab reports a run that was started in another
    /// tab.
    /// </summary>
    public bool IsActionMacroRunning => (_macroRunOwner ?? this)._actionMacroCancellation is not null;
    public bool IsActionMacroStopping => (_macroRunOwner ?? this)._actionMacroCancellation?.IsCancellationRequested == true;
    public string ActionMacroStatus => (_macroRunOwner ?? this)._actionMacroStatus;
    public IReadOnlyList<ActionMacroDefinition> ActionMacros => Settings.ActionMacros;

    private void RegisterActionMacroOperations()
    {
        // Returns every stored macro in settings order, converted with MacroJson.
        Commands.Register(new("actionMacros.list", "List Action Macros", "Profile sequences of stable operation IDs and JSON arguments.", [], "[{id,name,steps}]", false)
        { AllowInScripts = false, Category = "Action Macros" },
        _ => new JsonArray(ActionMacros.Select(MacroJson).ToArray()));
        Commands.Register(new("actionMacros.save", "Save Action Macro", "Create or replace a profile macro; id omitted creates a stable new ID.",
            [new("id", CommandParamType.String, "Existing macro ID.", false), new("name", CommandParamType.String, "Name."),
             new("steps", CommandParamType.Json, "Array of {operationId,arguments}.")], "{id}", false)
        { AllowInScripts = false, Category = "Action Macros" },
        a => { string id = a.Has("id") ? a.String("id") : ActionMacroDefinition.NewId();
            // An existing macro can only be replaced through a supplied id; when no id is given, a
            // fresh one is generated, so a new macro never gets a caller-chosen id.
            if (a.Has("id") && !ActionMacros.Any(m => m.Id == id)) throw new ArgumentException("Unknown macro ID.");
            // Validation happens before anything changes, so an invalid macro leaves the settings
            // untouched.
            var macro = ParseMacro(id, a.String("name"), a.Json("steps")); ActionMacroRunner.Validate(Commands, macro);
            var next = ActionMacros.Where(m => m.Id != id).ToList();
            // A replaced macro keeps its place and a new one is appended. For [A,B,C] with B
            // replaced, next is [A,C], at is 1, and the result is [A,B',C]. A Copy() of the parsed
            // macro is stored.
            int at = Settings.ActionMacros.FindIndex(m => m.Id == id); next.Insert(at < 0 ? next.Count : at, macro.Copy());
            // The limit is checked after insertion: replacing a macro in a full list of 64 passes,
            // but adding a 65th throws before anything is saved.
            if (next.Count > 64) throw new ArgumentException("The profile supports up to64 action macros."); SaveMacroSettings(next);
            return new JsonObject { ["id"] = id }; });
        // Parses under a throwaway id and validates only; it saves nothing and returns null.
        Commands.Register(new("actionMacros.validate", "Validate Action Macro", "Check operation IDs, literal argument types and backward result references without executing steps; result values/types are checked during Run.",
            [new("name", CommandParamType.String, "Name."), new("steps", CommandParamType.Json, "Array of {operationId,arguments}.")], "null", false)
        { AllowInScripts = false, Category = "Action Macros" },
        a => { ActionMacroRunner.Validate(Commands, ParseMacro(ActionMacroDefinition.NewId(), a.String("name"), a.Json("steps"))); return null; });
        Commands.Register(new("actionMacros.delete", "Delete Action Macro", "Remove the sequence and its shortcut from the profile.", [new("id", CommandParamType.String, "Macro ID.")], "null", false)
        { AllowInScripts = false, Category = "Action Macros" },
        a => { string id = a.String("id");
            if (!ActionMacros.Any(m => m.Id == id)) throw new ArgumentException("Unknown macro ID.");
            // The key dictionary is copied before the macro's shortcut is removed, so a failed
            // save restores every shortcut before the exception is rethrown.
            var oldKeys = new Dictionary<string, string>(Settings.KeyCommands); Settings.KeyCommands.Remove(id);
            try { SaveMacroSettings(ActionMacros.Where(m => m.Id != id).ToList()); }
            catch { Settings.KeyCommands = oldKeys; throw; }
            return null; });
        // Synchronous path: it cannot be stopped and does not update the run status.
        Commands.Register(new("actionMacros.run", "Run Action Macro", "Run a saved macro in this project tab; model edits share one Undo.", [new("id", CommandParamType.String, "Macro ID.")], "[results]", false)
        { AllowInScripts = false, Category = "Action Macros" },
        a => RunActionMacro(a.String("id")));
        // Only this path sets the cancellation source, run owner and progress fields.
        Commands.RegisterAsync(new("actionMacros.runAsync", "Run Action Macro with Async Steps", "Await a saved local workflow. Synchronous segments have separate Undo around file steps.", [new("id", CommandParamType.String, "Macro ID.")], "[results]", false)
        { AllowInScripts = false, Category = "Action Macros" },
        async a => await RunActionMacroAsync(a.String("id")));
        Commands.Register(new("actionMacros.state", "Action Macro Run State", "Current project tab's workflow progress and stop request.", [], "null", false)
        { AllowInScripts = false, Category = "Action Macros" },
        _ => MacroRunState());
        Commands.Register(new("actionMacros.stop", "Stop Action Macro", "Skip later steps after the current file operation completes; retain completed files and Undo segments.", [], "null", false)
        { AllowInScripts = false, Category = "Action Macros" },
        _ => { StopActionMacro(); return null; });
        // The UI operation goes through Execute, so it takes the same route as the registered stop
        // command.
        RegisterUiOperation("actionMacros.stop", "Action Macros", "Stop Action Macro", null, () => Execute("actionMacros.stop"));
        // Registers the macros that already exist, then subscribes so that later saves rebuild the
        // registrations.
        RefreshActionMacros();
        Settings.ActionMacrosChanged += OnActionMacrosChanged;
    }
    private void SaveMacroSettings(List<ActionMacroDefinition> next)
    {
        // The list is swapped before saving because SettingsStore.Save writes Settings. On failure
        // the old list is restored, so memory still matches what was last stored.
        var old = Settings.ActionMacros; Settings.ActionMacros = next;
        try { SettingsStore.Save(Settings); } catch { Settings.ActionMacros = old; throw; }
        // Listeners are notified only after a successful save.
        Settings.NotifyActionMacrosChanged();
    }
    private void OnActionMacrosChanged(object? sender, EventArgs e) => RefreshActionMacros();
    private void RefreshActionMacros()
    {
        // Unregisters every command and key command added by the previous refresh, so deleted or
        // renamed macros leave nothing behind.
        foreach (string id in _actionMacroIds) { Commands.Unregister(id); KeyCommands.Remove(id); }
        _actionMacroIds.Clear();
        foreach (var macro in ActionMacros)
        {
            _actionMacroIds.Add(macro.Id);
            var opInfo = new CommandInfo(macro.Id, macro.Name, "Saved action macro in the current project tab.", [], "[results]", false)
            { AllowInScripts = false, Category = "Action Macros" };
            // Each command looks up the macro by id when it runs, so it uses whichever definition
            // is current at that moment. RequiresAsync decides whether the command is registered
            // as asynchronous.
            if (ActionMacroRunner.RequiresAsync(Commands, macro))
                Commands.RegisterAsync(opInfo, async _ => await RunActionMacroAsync(macro.Id));
            else
                Commands.Register(opInfo, _ => RunActionMacro(macro.Id));
            RegisterUiOperation(macro.Id, "Action Macros", macro.Name, null, () => Execute(macro.Id));
        }
        // Scripts may be null, in which case only the key commands are notified.
        Scripts?.RefreshCommandCatalog();
        KeyCommands.NotifyChanged();
    }
    private JsonArray RunActionMacro(string id)
    {
        // A closed tab or a run already active in this tab is rejected before the macro is looked
        // up.
        if (_disposed) throw new ArgumentException("This project tab is closed.");
        if (IsActionMacroRunning) throw new ArgumentException("An action macro is already running in this project tab.");
        var macro = ActionMacros.FirstOrDefault(m => m.Id == id) ?? throw new ArgumentException("Unknown macro ID.");
        return ActionMacroRunner.Run(Session, Commands, macro, ActionMacroContext());
    }
    /// <summary>
    /// Uses the tab's current selection as the context; when no projectId is passed, the attached
    /// project id is used.
    /// </summary>
    internal ActionMacroTarget CaptureActionMacroTarget(string? projectId = null)
        => new(Session, Commands, ActionMacroContext(), projectId ?? _macroProjectId);

    internal void AttachActionMacroWorkspace(string projectId,
        Func<CommandInfo, JsonObject, JsonNode?, ActionMacroTarget> resolveProject,
        Func<ActionMacroTarget, MainViewModel?> resolveView)
    {
        // Runs started after this call can reach other project tabs; the registrations are rebuilt
        // straight away.
        _macroProjectId = projectId; _macroProjectResolver = resolveProject; _macroViewResolver = resolveView;
        RefreshActionMacros();
    }
    private JsonObject MacroRunState()
    {
        // Reads the owner's id and progress, so a destination tab shows the step counts of the run
        // that claimed it.
        var owner = _macroRunOwner ?? this;
        return new()
        {
            ["running"] = IsActionMacroRunning,
            ["id"] = owner._runningMacroId,
            ["step"] = owner._macroStep,
            ["total"] = owner._macroTotal,
            ["stopping"] = IsActionMacroStopping,
            ["status"] = ActionMacroStatus,
        };
    }
    private Dictionary<string, JsonNode?> ActionMacroContext()
    {
        // A selected session slot takes precedence. For slot (5, 9), $trackId is 5, $sceneId is 9,
        // and $clipId is the id of the clip in that slot, or null if the slot is empty. Without a
        // slot, the selected track and the selected clip's second item are used and $sceneId is
        // null.
        var slot = SelectedSessionSlot;
        ulong? clipId = slot is { } s ? Session.SessionClip(s.Item1, s.Item2)?.Clip.Id : Session.SelectedClip?.Item2;
        return new()
        {
            ["$trackId"] = JsonValue.Create(slot?.Item1 ?? Session.SelectedTrackId),
            ["$clipId"] = JsonValue.Create(clipId),
            ["$sceneId"] = JsonValue.Create(slot?.Item2),
            ["$deviceId"] = JsonValue.Create(Device.Devices.FirstOrDefault(d => d.IsSelected)?.DeviceId),
        };
    }
    private async Task<JsonArray> RunActionMacroAsync(string id)
    {
        if (_disposed) throw new ArgumentException("This project tab is closed.");
        // Also rejects a run while ActionMacroRunner reports one on this Session, even if this
        // tab's own fields are clear.
        if (IsActionMacroRunning || ActionMacroRunner.IsRunning(Session))
            throw new ArgumentException("An action macro is already running in this project tab.");
        // The run works on a copy taken at start, so saving or deleting the macro during the await
        // does not change the steps being executed.
        var macro = ActionMacros.FirstOrDefault(m => m.Id == id)?.Copy()
            ?? throw new ArgumentException("Unknown macro ID.");
        // The source is disposed when the method returns, after the finally block has already
        // cleared the field that referenced it.
        using var stop = new CancellationTokenSource();
        var context = ActionMacroContext();
        // Claims this tab as owner and first participant before any status update, because
        // UpdateMacroStatus writes only to participants.
        _macroRunOwner = this; _macroParticipants.Add(this); _actionMacroCancellation = stop;
        _runningMacroId = id; _macroStep = 0; _macroTotal = macro.Steps.Count;
        UpdateMacroStatus("Running " + macro.Name + "…");
        try
        {
            var workspace = _macroProjectResolver is null ? null : new ActionMacroWorkspace(_macroProjectResolver,
                target =>
                {
                    // Each destination tab is claimed for this run. A tab owned by a different run
                    // is refused, while a second claim by the same run passes.
                    var view = _macroViewResolver(target);
                    var owner = view._macroRunOwner;
                    if (owner is not null && !ReferenceEquals(owner, this))
                        throw new ArgumentException("A workflow is already running in the destination tab.");
                    view._macroRunOwner = this; _macroParticipants.Add(view);
                    // Re-sends the current status so a tab that just joined shows it at once.
                    UpdateMacroStatus(_actionMacroStatus);
                });
            var results = await ActionMacroRunner.RunAsync(Session, Commands, macro, context, stop.Token,
                p => { _macroStep = p.Step; _macroTotal = p.Total;
                    UpdateMacroStatus($"{macro.Name}: step {p.Step}/{p.Total} — {p.OperationId}" +
                        (p.Asynchronous ? " (waiting)." : ".")); }, workspace, _macroProjectId);
            // A CommandException puts its message in the status and is rethrown; other exceptions
            // leave the last progress status in place.
            UpdateMacroStatus($"Completed {results.Count} steps. Model edits are grouped between file/dialog/project boundaries.");
            return results;
        }
        catch (CommandException ex) { UpdateMacroStatus(ex.Message); throw; }
        finally
        {
            // The cancellation reference is cleared first so that IsActionMacroRunning is already
            // false when participants are notified. Each participant then receives the final
            // status and progress and is released from ownership.
            _actionMacroCancellation = null;
            foreach (var view in _macroParticipants)
            {
                view._actionMacroStatus = _actionMacroStatus; view._runningMacroId = _runningMacroId;
                view._macroStep = _macroStep; view._macroTotal = _macroTotal;
                view._macroRunOwner = null; view.NotifyMacroState();
            }
            _macroParticipants.Clear();
        }
    }
    private void StopActionMacro()
    {
        var owner = _macroRunOwner;
        // A stop request in a destination tab is forwarded to the owning tab.
        if (owner is not null && !ReferenceEquals(owner, this)) { owner.StopActionMacro(); return; }
        var cancellation = _actionMacroCancellation;
        // Returns without action when nothing is running or a stop was already requested, so
        // repeated stops change nothing.
        if (cancellation is null || cancellation.IsCancellationRequested) return;
        // Cancel only signals the token passed to RunAsync; the current step is left to finish.
        cancellation.Cancel();
        UpdateMacroStatus("Stopping after the current step completes…");
    }
    private void UpdateMacroStatus(string text)
    {
        _actionMacroStatus = text;
        foreach (var view in _macroParticipants)
        {
            // Closed tabs get no InfoText, but property-change notifications are still raised for
            // every participant.
            if (!view._disposed) view.InfoText = text;
            view.NotifyMacroState();
        }
    }
    private void NotifyMacroState()
    {
        // Raises all three properties together because each of them can change on any status or
        // ownership update.
        Raise(nameof(IsActionMacroRunning)); Raise(nameof(IsActionMacroStopping)); Raise(nameof(ActionMacroStatus));
    }

    public static JsonObject MacroJson(ActionMacroDefinition macro) => new()
    {
        ["id"] = macro.Id, ["name"] = macro.Name,
        ["steps"] = new JsonArray(macro.Steps.Select(s => (JsonNode?)new JsonObject
            { ["operationId"] = s.OperationId, ["arguments"] = s.Arguments.DeepClone() }).ToArray()),
    };
    public static ActionMacroDefinition ParseMacro(string id, string? name, JsonNode? steps)
    {
        // Anything that is not an array, or an array with fewer than 1 or more than 64 entries, is
        // rejected before any step is read.
        if (steps is not JsonArray arr || arr.Count is < 1 or > 64)
            throw new ArgumentException("A macro needs an array of1..64 steps.");
        var parsed = new List<ActionMacroStep>();
        foreach (var node in arr)
        {
            // A step must have exactly two properties, a string operationId and an object
            // arguments, so extra keys are rejected too.
            if (node is not JsonObject o || o.Count != 2 || o["operationId"] is not JsonValue id2
                || !id2.TryGetValue<string>(out string? op) || o["arguments"] is not JsonObject args)
                throw new ArgumentException("Each step must contain operationId (string) and arguments (JSON object).");
            // The arguments are cloned so the step does not take the node away from its parent in
            // the input array.
            parsed.Add(new ActionMacroStep(op!, (JsonObject)args.DeepClone()));
        }
        // The name is trimmed before the definition is built.
        return new ActionMacroDefinition(id, name!.Trim(), parsed);
    }
}
