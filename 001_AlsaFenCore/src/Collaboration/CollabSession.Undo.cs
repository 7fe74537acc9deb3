using System.Text.Json.Nodes;

namespace AlsaFen.Core.Collaboration;

public sealed partial class CollabSession
{
    private sealed class Upload
    {
        public required string Peer;
        public required string Hash;
        public long Offset;
    }

    /// <summary>
    /// Requests waiting for a file that is still downloading here, by hash, each with the peer and
    /// offset it asked for.
    /// </summary>
    private readonly Dictionary<string, List<(string Peer, long Offset)>> _parked = new(StringComparer.Ordinal);
    private readonly HashSet<string> _reload = new(StringComparer.Ordinal);

    private enum UndoMode { None, Undo, Redo }

    /// <summary>A replayable change of an operation: its position within a keyed array (anchored), or a value.</summary>
    /// <remarks>
    /// Anchored entries identify the moved element (its position anchor path) and are applied as a <b>remove +
    /// insert-at-anchor</b> on this client, so undoing or redoing reorders relative to whatever the peers kept
    /// arranged.
    /// </remarks>
    private sealed class UndoEntry
    {
        public required string[] Path;
        public bool Position;
        public bool HadBefore;
        public JsonNode? Before;
        public string? BeforeAnchor; // element identity for `Before` (position entries)
        public bool HadAfter;
        public JsonNode? After;
        public string? AfterAnchor;
    }

    private sealed class UndoRecord
    {
        public required string Label;
        public bool Open;
        public readonly List<UndoEntry> Entries = [];
        public readonly HashSet<string> Operations = new(StringComparer.Ordinal);
    }

    private readonly List<UndoRecord> _undo = [];
    private readonly List<UndoRecord> _redo = [];
    private UndoMode _undoMode;
    private string _undoLabel = "";
    /// <summary>
    /// Each stack keeps at most 200 records and drops the oldest first.
    /// </summary>
    private const int MaxUndo = 200;

    public bool CanUndo => !IsEnded && _canonical is not null && _undo.Count > 0;
    public bool CanRedo => !IsEnded && _canonical is not null && _redo.Count > 0;
    public string? UndoLabel => _undo.Count > 0 ? _undo[^1].Label : null;
    public string? RedoLabel => _redo.Count > 0 ? _redo[^1].Label : null;
    public bool Undo() => Step(UndoMode.Undo);
    public bool Redo() => Step(UndoMode.Redo);

    private bool Step(UndoMode mode)
    {
        if (IsEnded || _canonical is null || !_session.CanApplyRemoteChanges)
        {
            return false;
        }

        // Make sure everything we did since the last check is counted before we look at the history.
        Flush(true);

        var stack = mode == UndoMode.Undo ? _undo : _redo;
        if (stack.Count == 0)
        {
            return false;
        }

        var record = stack[^1];
        // The record is taken off the stack before it is applied; the flush below files its
        // inverse on the opposite stack.
        stack.RemoveAt(stack.Count - 1);
        var steps = Inverse(record, _localDoc);
        // An empty inverse still removes the record and counts as done, so the user moves on to
        // older history.
        if (steps.Count == 0)
        {
            // A collaborator (or this client) changed everything this operation touched since; say so instead of
            // silently resurrecting unrelated changes.
            Notice?.Invoke($"“{record.Label}” was changed by a collaborator since; nothing to {(mode == UndoMode.Undo ? "undo" : "redo")}.");
            Changed?.Invoke();
            return true;
        }

        var candidate = (JsonObject)_localDoc.DeepClone();
        DocumentPatch.Apply(candidate, steps);
        try
        {
            var project = _doc.ToProject(candidate, Math.Max(0, Slot), _session.Project);
            _undoMode = mode;
            _undoLabel = record.Label;
            _session.ApplyCollaborationProject(project, initial: false);
            // The flush runs in undo or redo mode, so RecordUndo puts the result on the opposite
            // stack with this record's label.
            Flush(true);
        }
        catch (CollabProtocolException ex)
        {
            Notice?.Invoke($"“{record.Label}” cannot be {(mode == UndoMode.Undo ? "undone" : "redone")}: {ex.Message}");
            return false;
        }
        finally
        {
            _undoMode = UndoMode.None;
        }

        Changed?.Invoke();
        return true;
    }

    /// <summary>Files the operation on the undo (or redo) stack, recording what it changed.</summary>
    private void RecordUndo(CollabOperation op, JsonObject before, JsonObject after)
    {
        var mode = _undoMode;
        // Operations made by an undo go to the redo stack, and all others go to the undo stack.
        var stack = mode == UndoMode.Undo ? _redo : _undo;
        if (mode == UndoMode.None)
        {
            _redo.Clear(); // a new edit discards the redo future
        }

        UndoRecord record;
        // An ordinary edit is merged into an undo record that is still open, so a grouped gesture
        // is undone as one.
        if (mode == UndoMode.None && _undo.Count > 0 && _undo[^1].Open)
        {
            record = _undo[^1];
        }
        else
        {
            record = new UndoRecord { Label = mode == UndoMode.None ? op.Label : _undoLabel };
            stack.Add(record);
            if (stack.Count > MaxUndo)
            {
                stack.RemoveAt(0);
            }
        }

        // A record stays open only while the session's undo group is open; undo and redo records
        // are always closed.
        record.Open = mode == UndoMode.None && _session.InUndoGroup;
        record.Operations.Add(op.Id);
        foreach (var step in op.Steps)
        {
            // Position entries are replayed as remove + insert-at-anchor (see UndoEntry) rather than a positional
            // overwrite, so a later re-drag of a different element never replaces one we recorded earlier.
            var position = step.HasAfter && !step.HasValue;
            // An entry for a path already in the record keeps its first before value, so the
            // record reverts to the state before the whole group.
            var entry = record.Entries.Find(e => e.Position == position && e.Path.SequenceEqual(step.Path));
            if (entry is null)
            {
                entry = new UndoEntry { Path = step.Path.ToArray(), Position = position };
                if (position)
                {
                    // Identify the moved element by the anchor it had just before this drag, so undo/redo move
                    // *that* element rather than whatever happens to sit at the slot now.
                    DocumentPatch.TryGetAnchor(before, step.Path, out entry.BeforeAnchor);
                }
                else
                {
                    entry.HadBefore = DocumentPatch.TryGet(before, step.Path, out var b);
                    entry.Before = b?.DeepClone();
                    if (entry.HadBefore)
                    {
                        DocumentPatch.TryGetAnchor(before, step.Path, out entry.BeforeAnchor);
                    }
                }

                record.Entries.Add(entry);
            }

            if (position)
            {
                DocumentPatch.TryGetAnchor(after, step.Path, out entry.AfterAnchor);
            }
            else
            {
                entry.HadAfter = DocumentPatch.TryGet(after, step.Path, out var a);
                entry.After = a?.DeepClone();
            }
        }
    }

    /// <summary>
    /// The change that turns the current document into the state the record started from — only for what the
    /// record's own operations last wrote and that is unchanged since; everything else is left alone. Anchored
    /// (position) entries come out as steps that insert at the recorded anchor.
    /// </summary>
    private static List<PatchStep> Inverse(UndoRecord record, JsonObject current)
    {
        var steps = new List<PatchStep>();
        // Entries are inverted newest first, so the later changes of a group are undone before the
        // earlier ones.
        for (var i = record.Entries.Count - 1; i >= 0; i--)
        {
            var entry = record.Entries[i];
            var positional = entry.Path[^1].StartsWith('#');
            if (entry.Position)
            {
                if (DocumentPatch.TryGetAnchor(current, entry.Path, out var position)
                    && position == entry.AfterAnchor && entry.BeforeAnchor != entry.AfterAnchor)
                {
                    steps.Add(new PatchStep(entry.Path, null, HasValue: false, HasAfter: true,
                        After: entry.BeforeAnchor));
                }
            }
            else if (DocumentPatch.TryGet(current, entry.Path, out var now) is var present
                && present == entry.HadAfter && (!present || JsonNode.DeepEquals(now, entry.After)))
            {
                if (!entry.HadBefore)
                {
                    steps.Add(PatchStep.Remove(entry.Path));
                }
                else if (positional && !present)
                {
                    // Re-insert the content behind its *own* element so removed concurrent neighbours return with it.
                    steps.Add(new PatchStep(entry.Path, Value: entry.Before?.DeepClone(), HasValue: true, HasAfter: true,
                        After: entry.BeforeAnchor));
                }
                else
                {
                    steps.Add(PatchStep.Set(entry.Path, entry.Before?.DeepClone()));
                }
            }
        }

        return steps;
    }

    /// <summary>An operation was not accepted: drop it from the undo history so that undo cannot diverge.</summary>
    private void ForgetUndo(string opId)
    {
        foreach (var stack in new[] { _undo, _redo })
        {
            var index = stack.FindLastIndex(r => r.Operations.Contains(opId));
            // Only a record made of this one operation is removed; a record that merged several
            // operations stays.
            if (index >= 0 && stack[index].Operations.Count == 1)
            {
                stack.RemoveAt(index);
            }
        }
    }
}
