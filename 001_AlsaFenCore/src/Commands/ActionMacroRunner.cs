using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace AlsaFen.Core.Commands;
public static class ActionMacroRunner
{
    public static readonly IReadOnlyList<string> ContextTokens =
        ["$trackId", "$clipId", "$sceneId", "$deviceId"];
    /// <summary>
    /// The table is keyed by session without keeping it alive, so a closed session's run state is
    /// collected with it and never needs explicit removal.
    /// </summary>
    private static readonly ConditionalWeakTable<DawSession, RunState> Runs = new();
    public static bool IsRunning(DawSession session) =>
        Runs.TryGetValue(session, out var state) && Volatile.Read(ref state.Running) != 0;

    private static IDisposable Enter(DawSession session, string id)
    {
        var state = Runs.GetValue(session, _ => new());
        // Only the caller that flips Running from 0 to 1 proceeds; a second run on the same
        // session, nested or concurrent, fails here instead of interleaving steps.
        if (Interlocked.CompareExchange(ref state.Running, 1, 0) != 0)
            throw new CommandException(id, "An action macro is already running in this project tab.");
        return new RunLease(state);
    }

    private static void CheckProject(DawSession session, long generation, string id,
        bool ownsGroup = false)
    {
        // The generation is captured before the first step; a project opened or reloaded in the
        // same session changes it, so later steps never land in a different document.
        if (session.IsDisposed || session.ProjectGeneration != generation)
            throw new CommandException(id, "The originating project was replaced or closed; remaining macro steps were stopped.");
        // A nested macro owns the *outer* undo gesture.  Its own group is allowed, but any other
        // operation/recording gesture that leaked through the failed gesture guard still stops it.
        if ((session.InUndoGroup && !ownsGroup) || session.GetTransportState().Recording)
            throw new CommandException(id, "Finish the current recording or editing gesture before running a macro.");
    }

    private sealed class RunState { public int Running; }
    private sealed class RunLease(RunState state) : IDisposable
    {
        /// <summary>
        /// Disposing always clears the flag, so a step that throws still releases the session for
        /// the next run.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref state.Running, 0);
    }

    /// <summary>
    /// Selection values are deep-cloned so later edits to the caller's selection nodes cannot
    /// change what this target resolves tokens to.
    /// </summary>
    private static ActionMacroTarget Freeze(ActionMacroTarget target) => target with
    {
        Selection = target.Selection.ToDictionary(p => p.Key, p => p.Value?.DeepClone())
    };
    /// <summary>
    /// True only for nulls, strings, booleans and containers built from them; any number makes the
    /// value count as project-bound, so numeric IDs from another tab's result are rejected at line
    /// 257.
    /// </summary>
    private static bool Independent(JsonNode? node) => node switch
    {
        null => true,
        JsonValue v => v.TryGetValue(out string? _) || v.TryGetValue(out bool _),
        JsonObject o => o.All(p => Independent(p.Value)),
        JsonArray a => a.All(Independent),
        _ => false
    };

    /// <summary>Whether an operation may be used as an action macro step.  Dialog and project
    /// boundaries are limited to a fixed set of operations; other steps must be allowed for
    /// synchronous or asynchronous macro use, or be script-safe edits, view changes or transport actions.</summary>
    public static bool CanUse(CommandRegistry registry, CommandInfo info) =>
        info.MacroBoundary switch
        {
            ActionMacroBoundary.Dialog =>
                !info.Undoable && !info.AllowInScripts && registry.IsAsync(info.Id) &&
                info.Id is "dialog.openFile" or "dialog.saveFile" or "dialog.selectFolder",
            ActionMacroBoundary.Project =>
                !info.Undoable && !registry.IsAsync(info.Id) &&
                info.Id is "workspace.newProject" or "workspace.openProject" or "workspace.activateProject",
            _ => info.AllowSyncInActionMacros && !registry.IsAsync(info.Id) && !info.Undoable &&
                 info.Id is "workspace.listProjects" or "workspace.copyTrack" or "workspace.copyClip" or
                 "workspace.transferClips" or "midi.listOutputs" or "midi.sendSysEx" or
                 "midi.sendMidi2" or "midi.closeOutputs" or "midi.sendSysEx8"
                 || (registry.IsAsync(info.Id)
                 ? info.AllowAsyncInActionMacros && !info.Undoable &&
                     !new[] { "workspace.", "script.", "actionMacro.", "actionMacros." }
                        .Any(prefix => info.Id.StartsWith(prefix, StringComparison.Ordinal))
                 : info.AllowInScripts &&
                     !new[] { "project.", "workspace.", "script.", "actionMacro.", "actionMacros." }
                        .Any(prefix => info.Id.StartsWith(prefix, StringComparison.Ordinal)) &&
                     (info.Undoable || info.Id.StartsWith("view.", StringComparison.Ordinal) ||
                      info.Id.StartsWith("zoom.", StringComparison.Ordinal) || info.Id.StartsWith("grid.", StringComparison.Ordinal) ||
                      info.Id.StartsWith("selection.", StringComparison.Ordinal) ||
                      info.Id is "track.select" or "clip.select" or "edit.copy" or "edit.copyRange" or "transport.play" or "transport.stop" or
                          "midi.releaseInputSource" or "transport.continue" or "session.launchClip" or
                         "transport.togglePlay" or "transport.locate" or "session.launchScene" or
                         "session.stopTrack" or "session.stopAll"))
        };
    public static bool RequiresAsync(CommandRegistry registry, ActionMacroDefinition macro) =>
        macro.Steps.Any(s => registry.IsAsync(s.OperationId) ||
            registry.Find(s.OperationId)?.MacroBoundary is ActionMacroBoundary.Dialog or ActionMacroBoundary.Project);

    /// <summary>Validate a complete macro before persistence.  Placeholder arguments are checked with
    /// a syntactically valid dummy selection and each step is immediately run through its
    /// operation's argument validator.  This rejects unknown operations, operations unavailable in
    /// macros and invalid arguments without ever mutating project state.</summary>
    public static void Validate(CommandRegistry registry, ActionMacroDefinition macro) =>
        Prepare(registry, macro, ContextTokens.ToDictionary(t => t, _ => (JsonNode?)JsonValue.Create(0)), false);
    private static List<ActionMacroStep> Prepare(CommandRegistry registry, ActionMacroDefinition macro,
        IReadOnlyDictionary<string, JsonNode?> context, bool deferredSelection = false)
    {
        // Shape checks run before any lookup so a malformed definition fails without naming a
        // step.
        macro.ValidateShape();
        var prepared = new List<ActionMacroStep>();
        bool projectBoundary = false;
        for (int i = 0; i < macro.Steps.Count; i++)
        {
            var s = macro.Steps[i];
            try
            {
                var info = registry.Find(s.OperationId) ?? throw new ArgumentException("Unknown operation: " + s.OperationId);
                if (!CanUse(registry, info)) throw new ArgumentException("Operation is unavailable in action macros: " + s.OperationId);
                // After a project-boundary step the caller's selection belongs to the old project,
                // so later steps are checked against dummy zero IDs rather than stale ones.
                var raw = Resolve(s.Arguments, projectBoundary
                    ? ContextTokens.ToDictionary(t => t, _ => (JsonNode?)JsonValue.Create(0))
                    : context);
                // The cast assumes the step's arguments are a JSON object, which Resolve preserves
                // for object input.
                var args = (JsonObject)raw!;
                registry.ValidateArguments(s.OperationId, ActionMacroResults.ValidationArguments(args, info, i + 1));
                // Validate symbolically, but preserve markers until the actual producing node exists.
                prepared.Add(new(s.OperationId, deferredSelection
                    ? (JsonObject)s.Arguments.DeepClone() : args));
                projectBoundary |= info.MacroBoundary == ActionMacroBoundary.Project;
            }
            catch (Exception ex) when (ex is ArgumentException or CommandException)
            {
                // Step numbers in messages are one-based, matching i + 1 used for result
                // references.
                throw new CommandException(macro.Id,
                    $"step {i + 1}: {ex.Message}", ex);
            }
        }
        return prepared;
    }
    private static JsonNode? Resolve(JsonNode? node, IReadOnlyDictionary<string, JsonNode?> context) => node switch
    {
        JsonValue v when v.TryGetValue(out string? s) && ContextTokens.Contains(s) =>
            context.TryGetValue(s, out var value) && value is not null ? value.DeepClone() :
            throw new ArgumentException("No selection for " + s),
        JsonObject o => new JsonObject(o.Select(p => new KeyValuePair<string, JsonNode?>(p.Key, Resolve(p.Value, context)))),
        JsonArray a => new JsonArray(a.Select(p => Resolve(p, context)).ToArray()),
        _ => node?.DeepClone()
    };

    /// <summary>Execute an atomic edit macro (no asynchronous, project-spawning or dialog steps) as one
    /// grouped undo transaction.  Asynchronous macros are handled by actionMacros.runAsync;
    /// attempting this synchronous method on such a macro is a usage error.</summary>
    public static JsonArray Run(DawSession session, CommandRegistry registry,
        ActionMacroDefinition macro, IReadOnlyDictionary<string, JsonNode?> context)
    {
        // A registry bound to another session would run steps against a model other than the one
        // being locked and checked.
        if (!ReferenceEquals(registry.OwnerSession, session)) throw new CommandException(macro.Id, "The macro registry belongs to another project.");
        using var _ = Enter(session, macro.Id);
        CheckProject(session, session.ProjectGeneration, macro.Id);
        var prepared = Prepare(registry, macro, context);
        // Preparation runs first so unknown or disallowed steps are reported before the async
        // check, and nothing has been executed when either fails.
        if (RequiresAsync(registry, macro))
            throw new CommandException(macro.Id, "This macro has async/dialog/project steps; use actionMacros.runAsync.");
        var results = new JsonArray(); int resultChars = 0;
        // A macro is not a macro if an inner operation silently opens a second transaction.
        using var group = session.BeginUndoGroup(macro.Name);
        for (int i = 0; i < prepared.Count; i++)
        {
            try
            {
                // Expand immediately before invocation so a step can consume the result returned by
                // any earlier step.
                var args = ActionMacroResults.Resolve(prepared[i].Arguments, i + 1, results);
                // The budget counts each step's serialized arguments plus its operation ID and
                // accumulates across steps; e.g. two steps of 600 and 500 characters use 1,100 of
                // the limit.
                resultChars += args.ToJsonString().Length + prepared[i].OperationId.Length;
                if (resultChars > MacroExecutionLimit.MaximumSerializedCharacters)
                    throw new ArgumentException("Expanded macro arguments exceed " + (MacroExecutionLimit.MaximumSerializedCharacters / 1024) + " KiB.");
                registry.ValidateArguments(prepared[i].OperationId, args);
                // Results are deep-cloned so a later step or the caller cannot mutate nodes the
                // operation still holds.
                results.Add(registry.Execute(prepared[i].OperationId, args)?.DeepClone());
            }
            catch (Exception ex) when (ex is ArgumentException or CommandException)
            {
                // The undo group is disposed by the using statement on the way out, so steps
                // already executed stay committed as one undoable edit.
                throw new CommandException(macro.Id,
                    $"stopped at step {i + 1}: {ex.Message}. Completed model changes can be undone together.", ex);
            }
        }
        return results;
    }

    private sealed class TargetBinding(ActionMacroTarget target)
    {
        public ActionMacroTarget Target { get; set; } = Freeze(target);
        public long Generation { get; } = target.Session.ProjectGeneration;
    }

    public static async Task<JsonArray> RunAsync(DawSession session, CommandRegistry registry,
        ActionMacroDefinition macro, IReadOnlyDictionary<string, JsonNode?> context,
        CancellationToken cancellationToken = default, Action<ActionMacroProgress>? progress = null,
        ActionMacroWorkspace? workspace = null, string? projectId = null)
    {
        if (!ReferenceEquals(registry.OwnerSession, session)) throw new CommandException(macro.Id, "The macro registry belongs to another project.");
        using var _ = Enter(session, macro.Id);
        CheckProject(session, session.ProjectGeneration, macro.Id);
        var prepared = Prepare(registry, macro, context);
        // Reference equality keeps bindings apart even if sessions override equality.
        var binding = new Dictionary<DawSession, TargetBinding>(ReferenceEqualityComparer.Instance)
        {
            [session] = new(new(session, registry, context, projectId))
        };
        var current = binding[session];
        IDisposable? group = null;
        var resultScopes = new List<TargetBinding?>();
        void CheckBinding()
        {
            foreach (var b in binding.Values)
                if (b.Target.Session.IsDisposed || b.Generation != b.Target.Session.ProjectGeneration)
                    throw new CommandException(macro.Id, "A workflow project was replaced or closed; remaining macro steps were stopped.");
            // The undo-group check is relaxed only while this run holds its own group.
            CheckProject(current.Target.Session, current.Generation, macro.Id, group is not null);
        }
        var results = new JsonArray(); int resultChars = 0;
        try
        {
            for (int i = 0; i < prepared.Count; i++)
            {
                progress?.Invoke(new(i + 1, prepared.Count, prepared[i].OperationId, registry.IsAsync(prepared[i].OperationId)));
                var rawArgs = ActionMacroResults.Resolve(prepared[i].Arguments, i + 1, results);
                resultChars += rawArgs.ToJsonString().Length + prepared[i].OperationId.Length;
                if (resultChars > MacroExecutionLimit.MaximumSerializedCharacters)
                    throw new ArgumentException("Expanded macro arguments exceed " + (MacroExecutionLimit.MaximumSerializedCharacters / 1024) + " KiB.");
                var info = registry.Find(prepared[i].OperationId)!;
                // The transfer source is read from the resolved arguments, so a source given as a
                // step result reference is compared by its actual value.
                string? transferSource = prepared[i].OperationId == "workspace.transferClips" ?
                    (string?)rawArgs?["source"] : null;
                // Automatically macro-target a workspace project only when its caller-specific setup
                // supplied a session.  Explicit model IDs are project-local; cross-project IDs are
                // therefore rejected unless the operation already accepts an explicit project.
                if (workspace is not null && info.MacroBoundary != ActionMacroBoundary.Project)
                {
                    bool explicitTarget = rawArgs?["project"] is not null;
                    bool copyDestination = (prepared[i].OperationId == "workspace.copyTrack" && rawArgs?["toIndex"] is not null) ||
                        (prepared[i].OperationId == "workspace.copyClip" && rawArgs?["toTrackId"] is not null);
                    // A step is retargeted only when it names no project and it either writes a
                    // copy destination or is not a transfer out of the current project.
                    // A step that resolves to the project it is already bound to runs there as it is.
                    if (rawArgs is not null && !explicitTarget && (copyDestination || transferSource is null || projectId != transferSource)
                        && workspace.ResolveProject(info, rawArgs, null) is var destination && !ReferenceEquals(destination.Session, current.Target.Session))
                    {
                        CheckBinding();
                        var project = destination;
                        var key = project.Session;
                        // Steps registered only in raw form cannot be retargeted across projects
                        // and are refused.
                        if (registry.FindRaw(prepared[i].OperationId) is not null)
                            throw new ArgumentException("Macros can select only versioned registry operations for cross-project steps.");
                        // A project already bound keeps its frozen target and generation, and
                        // TargetChanged fires only the first time a project is entered.
                        if (binding.TryGetValue(key, out var existing)) project = existing.Target;
                        else workspace.TargetChanged?.Invoke(project);
                        // ResolveProject must provide the owned registry for any cross-project step.
                        if (!ReferenceEquals(project.Commands.OwnerSession, project.Session))
                            throw new ArgumentException("Cross-project macro step has no owned registry.");
                        if (!CanUse(project.Commands, project.Commands.Find(prepared[i].OperationId)!))
                            throw new ArgumentException("Operation is unavailable in action macros: " + prepared[i].OperationId);
                        bool copy = prepared[i].OperationId == "workspace.copyTrack" || prepared[i].OperationId == "workspace.copyClip";
                        // Only the selection token the operation projects onto is passed; copy
                        // steps take both the track and clip tokens.
                        var selection = project.Selection.Where(p =>
                            (copy ? p.Key is "$trackId" or "$clipId" : p.Key == "$" + info.ProjectionKey))
                            .ToDictionary(p => p.Key, p => p.Value);
                        // The step's own arguments are resolved, as the prepared ones already carry
                        // the starting project's selection.
                        var resolved = (JsonObject)Resolve(macro.Steps[i].Arguments, selection)!;
                        project.Commands.ValidateArguments(prepared[i].OperationId,
                            ActionMacroResults.ValidationArguments(resolved, info, i + 1));
                        var key2 = project.Session;
                        registry = project.Commands; current = new(project);
                        if (!binding.TryAdd(key2, current)) current = binding[key2];
                        // The step runs with the target's selection; the project ID is written into
                        // the arguments so the owning registry sees an explicit target; the session
                        // name is used when the project has no ID.
                        rawArgs = ActionMacroResults.Resolve(resolved, i + 1, results);
                        rawArgs["project"] = project.ProjectId ?? key2.ProjectName;
                        prepared[i] = new(prepared[i].OperationId, rawArgs);
                    }
                }
                // Resolve references immediately before this controlled sequential step.
                JsonObject args = ActionMacroResults.Resolve(prepared[i].Arguments, i + 1, results,
                    (stepNumber, value, parameter) =>
                    {
                        // resultScopes has one entry per completed step, so stepNumber - 1 indexes
                        // the project that produced the referenced result.
                        var scope = resultScopes[stepNumber - 1];
                        if (scope is null || ReferenceEquals(scope, current) || Independent(value)) return;
                        // A foreign result is accepted only as the matching ID parameter of a copy
                        // or transfer whose source is that result's project.
                        bool copyScope = transferSource != null && transferSource == scope.Target.ProjectId &&
                            ((info.Id == "workspace.copyTrack" && parameter == "trackId") ||
                             (info.Id == "workspace.copyClip" && parameter is "trackId" or "clipId") ||
                             (info.Id == "workspace.transferClips" && parameter == "clips"));
                        if (!copyScope) throw new ArgumentException($"Result of step {stepNumber} belongs to another project; return to that tab or use an explicit workspace transfer with its source ID.");
                    });
                // The scope is recorded before invocation so it lines up with the result added at
                // line 275.
                resultScopes.Add(current);
                registry.ValidateArguments(prepared[i].OperationId, args);
                var result = await registry.InvokeAsync<JsonNode?>(prepared[i].OperationId, args, cancellationToken);
                // Only checked while a single project is bound; an undo group still open after the
                // step means it left a gesture unfinished.
                if (group is null && session.InUndoGroup && binding.Count == 1)
                {
                    if (rawArgs?["group"] is not JsonValue v || !v.TryGetValue(out bool nested) || nested)
                        throw new ArgumentException($"Failed asynchronous operation left edits open in step {i + 1}; include \"group\": false or use one atomic synchronous operation.");
                    // Macros are a single transaction.  If a nested asynchronous operation leaves an
                    // undo group open, stop here so every step committed so far can be undone together.
                    throw new ArgumentException($"Undo group could not be coordinated for step {i + 1}; use \"group\": false where supported, then run the atomic gesture once.");
                }
                results.Add(result?.DeepClone());
                // Checked after each step because the awaited operation may have closed or
                // replaced any bound project.
                CheckBinding();
            }
            return results;
        }
        catch (Exception ex) when (ex is ArgumentException or CommandException or OperationCanceledException or TimeoutException)
        {
            // Cancellation and timeouts are wrapped too, so callers see one exception type
            // carrying the macro ID.
            throw new CommandException(macro.Id, $"stopped: {ex.Message}.", ex);
        }
        finally { group?.Dispose(); group = null; }
    }
}
