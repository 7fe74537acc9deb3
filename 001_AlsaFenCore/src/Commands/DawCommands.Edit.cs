/*
 * Registers the session's editing commands: time selection, undo and redo, clip copy and cut,
 * operations on time ranges, paste, and inserting silence. Each registration pairs a CommandInfo
 * with a handler lambda. The handler reads its arguments, calls the DawSession `s` that all
 * handlers capture, and returns either null or a small JsonObject. Range commands pass any omitted
 * bounds to `s.OperationSpan` as null. Paste and silence commands resolve their position through
 * `ClosestPositionOrPlayhead`. PastedJson builds the `{ clips }` result shape that the selection
 * and paste commands share.
 */
using System.Text.Json.Nodes;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>
    /// Every handler closes over the same session, so each command reads and changes shared session
    /// state, such as the selection, the clipboard and the undo history.
    /// </summary>
    private static void RegisterEdit(CommandRegistry r, DawSession s)
    {
        r.Register(new CommandInfo("selection.setTime", "Select Time",
            "Select a time region and the clips intersecting it on the specified tracks.",
            [
                Param("from", CommandParamType.Number, "First song beat.", true),
                Param("to", CommandParamType.Number, "Last song beat.", true),
                Param("trackIds", CommandParamType.IntegerList, "Tracks in the region.", true),
            ]), a =>
        {
            var from = a.Number("from");
            var to = a.Number("to");
            // The `!` relies on `trackIds` being required. Negative ids are dropped before the
            // cast to ulong, because an unchecked cast of a negative value would wrap to a huge
            // id. The HashSet also merges duplicates: [3, -1, 3] becomes {3}.
            var ids = a.IntegerList("trackIds")!
                .Where(id => id >= 0)
                .Select(id => (ulong)id)
                .ToHashSet();
            // SelectTime has to run before SelectedClips is read, so that the result lists the
            // clips of the new region.
            s.SelectTime(from, to, ids);
            return new JsonObject
            {
                ["from"] = from,
                ["to"] = to,
                ["clips"] = PastedJson([.. s.SelectedClips])["clips"]!.DeepClone(),
            };
        });
        r.Register(new CommandInfo("selection.clearTime", "Clear Time Selection",
            "Clear the time region while keeping selected clips."), _ =>
        {
            s.ClearTimeSelection();
            return null;
        });

        r.Register(new CommandInfo("edit.undo", "Undo", "Undo the last change.",
            Result: "{ undone }", Undoable: false), _ => new JsonObject { ["undone"] = s.Undo() });
        r.Register(new CommandInfo("edit.redo", "Redo", "Redo the last undone change.",
            Result: "{ redone }", Undoable: false), _ => new JsonObject { ["redone"] = s.Redo() });

        // Copy only fills the clipboard through CopyClips. Cut also deletes the clips, which is
        // why only cut is flagged Undoable.
        r.Register(new CommandInfo("edit.copy", "Copy", "Copy the selected clips."), _ =>
        {
            s.CopyClips();
            return null;
        });
        r.Register(new CommandInfo("edit.cut", "Cut", "Copy the selected clips and delete them.",
            Undoable: true), _ =>
        {
            s.CutClips();
            return null;
        });

        r.Register(new CommandInfo("edit.copyRange", "Global Copy",
            "Copy everything between two positions on all tracks (clips on the edges are cut).",
            [
                Param("start", CommandParamType.Number,
                    "Range start in beats (default: time selection or loop start).", false),
                Param("end", CommandParamType.Number,
                    "Range end in beats (default: time selection or loop end).", false),
            ]), a =>
        {
            // Optional gives null for a missing argument, so `?.` passes a null bound and
            // OperationSpan chooses that end itself. An argument that is present but is not a
            // number makes GetValue<double> throw.
            var (start, end) = s.OperationSpan(a.Optional("start")?.AsValue().GetValue<double>(),
                a.Optional("end")?.AsValue().GetValue<double>());
            s.CopyRange(start, end);
            return null;
        });
        r.Register(new CommandInfo("edit.cutTime", "Cut Time",
            "Cut a time span across tracks (clips on edges are split, following content shifts left), " +
            "copying it to the clipboard.",
            [
                Param("start", CommandParamType.Number,
                    "Range start in beats (default: time selection or loop start).", false),
                Param("end", CommandParamType.Number,
                    "Range end in beats (default: time selection or loop end).", false),
            ], Undoable: true), a =>
        {
            var (start, end) = s.OperationSpan(a.Optional("start")?.AsValue().GetValue<double>(),
                a.Optional("end")?.AsValue().GetValue<double>());
            // CutRange gets the same resolved span as copyRange above. Its behaviour differs only
            // inside the session method.
            s.CutRange(start, end);
            return null;
        });
        r.Register(new CommandInfo("edit.deleteTime", "Delete Time",
            "Delete a time span across tracks without copying, shifting following content left " +
            "to close the gap.",
            [
                Param("start", CommandParamType.Number,
                    "Range start in beats (default: time selection or loop start).", false),
                Param("end", CommandParamType.Number,
                    "Range end in beats (default: time selection or loop end).", false),
                Param("trackIds", CommandParamType.IntegerList,
                    "Only these tracks (default: the time selection's tracks, or every track).", false),
            ], Undoable: true), a =>
        {
            var (start, end) = s.OperationSpan(a.Optional("start")?.AsValue().GetValue<double>(),
                a.Optional("end")?.AsValue().GetValue<double>());
            // `trackIds` stays null when it is omitted, so DeleteRange applies its own default set
            // of tracks. IdList is read only when the argument is present.
            var trackIds = a.Optional("trackIds") == null ? null : a.IdList("trackIds");
            s.DeleteRange(start, end, trackIds);
            return null;
        });
        r.Register(new CommandInfo("edit.duplicateTime", "Duplicate Time",
            "Duplicate a time span across tracks, inserting a copy right after it and shifting " +
            "following content to the right.",
            [
                Param("start", CommandParamType.Number,
                    "Range start in beats (default: time selection or loop start).", false),
                Param("end", CommandParamType.Number,
                    "Range end in beats (default: time selection or loop end).", false),
                Param("trackIds", CommandParamType.IntegerList,
                    "Only these tracks (default: the time selection's tracks, or every track).", false),
                Param("keepClipboard", CommandParamType.Boolean,
                    "Leave the clipboard as it was (default false: it holds the copied span).", false),
            ], Undoable: true), a =>
        {
            var (start, end) = s.OperationSpan(a.Optional("start")?.AsValue().GetValue<double>(),
                a.Optional("end")?.AsValue().GetValue<double>());
            var trackIds = a.Optional("trackIds") == null ? null : a.IdList("trackIds");
            // A missing `keepClipboard` counts as false, so the clipboard normally ends up holding
            // the duplicated span.
            var keep = a.Optional("keepClipboard")?.AsValue().GetValue<bool>() ?? false;
            s.DuplicateRange(start, end, trackIds, keep);
            return null;
        });

        r.Register(new CommandInfo("edit.paste", "Paste",
            "Paste at a position: copied clips from the given (or selected) track down, a copied " +
            "range onto the same tracks.",
            [
                Param("beat", CommandParamType.Number, "Position in beats (default: insert marker).", false),
                Param("trackId", CommandParamType.Integer,
                    "First target track for copied clips (default: selected track).", false),
            ], "{ clips }", Undoable: true), a =>
        {
            var beat = a.Optional("beat")?.AsValue().GetValue<double>();
            // The cast to `(ulong?)` gives the conditional a nullable type shared with `a.Id`'s
            // result. Without it, the `null` branch would not compile.
            var trackId = a.Optional("trackId") == null ? (ulong?)null : a.Id("trackId");
            // Paste returns the track and clip id pairs it created, and PastedJson wraps them as
            // the `{ clips }` result. A null beat is resolved by ClosestPositionOrPlayhead.
            return PastedJson(s.Paste(s.ClosestPositionOrPlayhead(beat), trackId));
        });
        r.Register(new CommandInfo("edit.pasteTime", "Paste Time",
            "Insert the clipboard at a position, moving everything after it to the right by the " +
            "clipboard length.",
            [
                Param("beat", CommandParamType.Number, "Position in beats (default: insert marker).", false),
                Param("trackId", CommandParamType.Integer,
                    "First target track for copied clips (default: selected track).", false),
            ], "{ clips }", Undoable: true), a =>
        {
            var beat = a.Optional("beat")?.AsValue().GetValue<double>();
            var trackId = a.Optional("trackId") == null ? (ulong?)null : a.Id("trackId");
            // This works the same way as paste, except PasteTime also shifts the later content.
            return PastedJson(s.PasteTime(s.ClosestPositionOrPlayhead(beat), trackId));
        });

        r.Register(new CommandInfo("edit.insertSilence", "Insert Silence",
            "Move everything after a position to the right.",
            [
                Param("beat", CommandParamType.Number, "Position in beats (default: loop start).", false),
                Param("length", CommandParamType.Number, "Length in beats (default: loop length).", false),
            ], Undoable: true), a =>
        {
            var beat = a.Optional("beat")?.AsValue().GetValue<double>();
            var length = a.Optional("length")?.AsValue().GetValue<double>();
            // The default span is always computed, but it is used only when `length` is missing.
            // For example, a span from 8 to 16 gives 16 - 8 = 8 beats of silence. A missing `beat`
            // is resolved by ClosestPositionOrPlayhead, not taken from this span.
            var span = s.DefaultOperationSpan();
            s.InsertSilence(s.ClosestPositionOrPlayhead(beat), length ?? span.End - span.Start);
            return null;
        });
    }

    /// <summary>
    /// This maps each pair to one array entry. For example, [(2, 7)] becomes
    /// {"clips":[{"trackId":2,"clipId":7}]}, and an empty list gives {"clips":[]}. The cast to
    /// JsonNode makes the element type match the array argument that the JsonArray constructor
    /// takes.
    /// </summary>
    private static JsonObject PastedJson(IReadOnlyList<(ulong TrackId, ulong ClipId)> clips) =>
        new()
        {
            ["clips"] = new JsonArray(clips.Select(c =>
                (JsonNode)new JsonObject { ["trackId"] = c.TrackId, ["clipId"] = c.ClipId })
                .ToArray()),
        };
}
