namespace AlsaFen.Core.Editing;

/// <summary>
/// Snapshot-based undo/redo history for immutable state. Each step remembers the state the edit was
/// applied to, so states are swapped rather than replayed and identity-sharing structures (arrays,
/// immutable lists) only cost what they change. Grouping folds many applies into one step — a drag
/// commits once on release and a text-box session records a single step.
/// </summary>
public sealed class UndoHistory<TState> where TState : class
{
    /// <summary>
    /// Default cap on undo steps kept; the oldest steps are dropped once it is exceeded.
    /// </summary>
    public const int DefaultMaxSteps = 200;

    /// <summary>
    /// A list rather than a stack so PushUndo can trim the oldest entries from the front.
    /// </summary>
    private readonly List<Entry> _undo = [];
    private readonly Stack<Entry> _redo = [];
    private readonly int _maxSteps;

    private int _groupDepth;
    private string _groupLabel = "";
    private TState? _groupStart;
    private object? _groupMergeKey;
    private object? _groupNewKey;

    // The state the most recently closed group produced, for merging the next group onto its step.
    private TState? _lastMerged;

    public UndoHistory(TState initial, int maxSteps = DefaultMaxSteps)
    {
        Current = initial;
        // A cap below one is raised to one, so at least the latest step always survives trimming.
        _maxSteps = Math.Max(1, maxSteps);
    }

    /// <summary>The present state; render and apply against this.</summary>
    public TState Current { get; private set; }

    /// <summary>Optional source of the step cap, consulted as steps are pushed (e.g. a preference).</summary>
    public Func<int>? MaxStepsSource { get; set; }

    /// <summary>
    /// The source is read on every push, so lowering it trims the history at the next recorded step
    /// rather than at once.
    /// </summary>
    public int MaxSteps => MaxStepsSource is { } source ? Math.Max(1, source()) : _maxSteps;

    public int Count => _undo.Count;

    /// <summary>
    /// Undo and redo are refused while a group is open, since the group's start state would no
    /// longer match the present.
    /// </summary>
    public bool CanUndo => _undo.Count > 0 && _groupDepth == 0;

    public bool CanRedo => _redo.Count > 0 && _groupDepth == 0;

    public string? UndoLabel => _undo.Count > 0 ? _undo[^1].Label : null;

    public string? RedoLabel => _redo.TryPeek(out Entry entry) ? entry.Label : null;

    /// <summary>True while a group is open; edits are not recorded until it closes.</summary>
    public bool InGroup => _groupDepth > 0;

    /// <summary>
    /// Past states — the states held on the undo stack, most recent first.
    /// </summary>
    public IEnumerable<TState> PastStates => Enumerable.Range(0, _undo.Count).Select(i => _undo[_undo.Count - 1 - i].State);

    /// <summary>
    /// Records <paramref name="next"/> as the new present. <paramref name="label"/> names the edit.
    /// Outside a group the redo stack is cleared.
    /// </summary>
    public void Apply(TState next, string label)
    {
        // Applying the same instance records nothing, so a no-op edit leaves the redo stack
        // intact.
        if (ReferenceEquals(next, Current))
        {
            return;
        }

        if (_groupDepth == 0)
        {
            PushUndo(new Entry(Current, label));
            _redo.Clear();
        }

        Current = next;
    }

    /// <summary>
    /// Opens an undo group; dispose the result to close it. Only the outermost group records anything,
    /// as one step labelled <paramref name="label"/> (inner labels are discarded). Edits made while a
    /// group is open are applied immediately and do not record steps of their own. Passing the same
    /// non-null <paramref name="mergeKey"/> as the previous group merges this group's edits into that
    /// step — used for fields that commit one step per text-box session rather than per commit.
    /// </summary>
    public IDisposable BeginGroup(string label, object? mergeKey = null)
    {
        if (_groupDepth++ == 0)
        {
            _groupStart = Current;
            _groupLabel = label;
            // Merging needs no redo entries, a head step carrying the same key, and the present
            // still being exactly what the last keyed group produced; any undo or other edit in
            // between breaks the chain.
            _groupMergeKey = mergeKey is not null && _redo.Count == 0 && _undo.Count > 0
                             && Equals(_undo[^1].MergeKey, mergeKey) && ReferenceEquals(_lastMerged, Current)
                ? mergeKey
                : null;
            // The caller's key is kept even when merging is refused, so this group's step can
            // start a new chain.
            _groupNewKey = mergeKey;
        }

        return new GroupScope(this);
    }

    /// <summary>Steps the present back one step, moving the state onto the redo stack.</summary>
    public bool Undo()
    {
        if (!CanUndo)
        {
            return false;
        }

        Entry entry = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        _redo.Push(new Entry(Current, entry.Label));
        Current = entry.State;
        return true;
    }

    /// <summary>Steps the present forward one step.</summary>
    public bool Redo()
    {
        if (!CanRedo)
        {
            return false;
        }

        Entry entry = _redo.Pop();
        PushUndo(new Entry(Current, entry.Label));
        Current = entry.State;
        return true;
    }

    /// <summary>
    /// Makes <paramref name="previous"/> the present, dropping the step that produced it if that step
    /// is still the head of the history — for edits abandoned mid-gesture.
    /// </summary>
    public void Revert(TState previous)
    {
        // The head step is dropped only when it holds exactly this state, so reverting after
        // another edit leaves the history alone.
        if (_groupDepth == 0 && _undo.Count > 0 && ReferenceEquals(_undo[^1].State, previous))
        {
            _undo.RemoveAt(_undo.Count - 1);
        }

        Current = previous;
    }

    /// <summary>Replaces <see cref="Current"/> without recording a step — for absorbing render autosaves.</summary>
    public void ReplaceCurrent(TState state)
    {
        Current = state;
    }

    /// <summary>Discards both stacks and starts over with <paramref name="state"/> as the present.</summary>
    public void Reset(TState state)
    {
        _undo.Clear();
        _redo.Clear();
        _groupDepth = 0;
        _groupStart = null;
        Current = state;
    }

    private void EndGroup()
    {
        if (_groupDepth == 0)
        {
            throw new InvalidOperationException("Undo group is not open.");
        }

        if (--_groupDepth > 0)
        {
            return;
        }

        // A group that ended on its start state records nothing and keeps the redo stack.
        if (_groupStart is not null && !ReferenceEquals(_groupStart, Current))
        {
            // When merging, no step is pushed; the existing head step already holds the state
            // before the first merged session.
            if (_groupMergeKey is null)
            {
                PushUndo(new Entry(_groupStart, _groupLabel, _groupNewKey));
            }

            _redo.Clear();
            // Only the result of a keyed group can be merged onto, so an unkeyed group ends the
            // chain.
            _lastMerged = _groupNewKey is not null ? Current : null;
        }

        _groupStart = null;
        _groupMergeKey = _groupNewKey = null;
    }

    private void PushUndo(Entry entry)
    {
        _undo.Add(entry);
        if (_undo.Count > MaxSteps)
        {
            // Removes from the front so the newest MaxSteps entries remain.
            _undo.RemoveRange(0, _undo.Count - MaxSteps);
        }
    }

    private readonly record struct Entry(TState State, string Label, object? MergeKey = null);

    private sealed class GroupScope(UndoHistory<TState> owner) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            // A second Dispose is ignored so it cannot close an enclosing group.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            owner.EndGroup();
        }
    }
}
