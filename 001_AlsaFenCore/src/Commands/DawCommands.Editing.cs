/*
 * Registers time-selection, undo and redo, clipboard, and range-editing commands, each passing
 * request values to DawSession calls. The range commands get their bounds from ResolveRange.
 * copyRange and cutRange fall back to the current time selection's tracks when trackIds is absent.
 * deleteRange and duplicateRange take their tracks from TimeTracks instead. The paste commands
 * default the beat to the session's start marker and shape their reply through PastedJson.
 */
using System.Text.Json.Nodes;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands {
    /// <summary>Clipboard, time range, and edit-history operations.</summary>
    internal static void RegisterEditing(CommandRegistry r, Json js, DawSession s) {
        r.Register("edit.selectTime", "Select a time range; tracks omitted selects every track",
            [I("from", "number?"), I("to", "number?"), I("trackIds", "uint64[]?")], NoOut,
            j => {
                // The checked cast makes a negative id throw OverflowException instead of wrapping
                // to a huge ulong.
                s.SelectTime(j.Number("from"), j.Number("to"),
                    j.IntegerList("trackIds").Select(id => checked((ulong)id)));
                return null;
            });

        r.Register("edit.clearTimeSelection", "Clear time range selection", [], NoOut,
            _ => {
                s.ClearTimeSelection();
                return null;
            });

        // The boolean that Undo or Redo returns is passed back under undone or redone.
        r.Register("edit.undo", "Undo the last edit", [], Bool(),
            _ => new JsonObject { ["undone"] = s.Undo() });
        r.Register("edit.redo", "Redo the last undone edit", [], Bool(),
            _ => new JsonObject { ["redone"] = s.Redo() });

        r.Register("edit.copyClips", "Copy clips to the clipboard", [I("trackIds", "uint64[]?")], NoOut,
            _ => {
                s.CopyClips();
                return null;
            });

        r.Register("edit.cutClips", "Cut clips to the clipboard", [I("trackIds", "uint64[]?")], NoOut,
            _ => {
                s.CutClips();
                return null;
            }, "Paste the cut clips back");

        r.Register("edit.copyRange", "Copy a time range to the clipboard",
            [D("from?"), D("to?"), I("trackIds", "uint64[]?")], NoOut,
            j => {
                (double from, double to) = ResolveRange(j, s);
                // An explicit trackIds list is used first. Otherwise the time selection's tracks
                // are used, and null is passed when there is no selection.
                s.CopyRange(from, to, j.IdList("trackIds") ?? s.TimeSelection?.TrackIds);
                return null;
            });

        r.Register("edit.cutRange", "Cut a time range to the clipboard",
            [D("from?"), D("to?"), I("trackIds", "uint64[]?")], NoOut,
            j => {
                (double from, double to) = ResolveRange(j, s);
                s.CutRange(from, to, j.IdList("trackIds") ?? s.TimeSelection?.TrackIds);
                return null;
            }, "Paste the cut range back");

        r.Register("edit.deleteRange", "Delete a time range from clips and automation",
            [D("from?"), D("to?"), I("trackIds", "uint64[]?")], NoOut,
            j => {
                (double from, double to) = ResolveRange(j, s);
                // TimeTracks supplies the track set here, not the selection fallback used by
                // copyRange and cutRange.
                s.DeleteRange(from, to, TimeTracks(j, s));
                return null;
            }, "Undo to restore the range");

        r.Register("edit.duplicateRange", "Duplicate a time range",
            [D("from?"), D("to?"), I("trackIds", "uint64[]?"), B("keepClipboard?", "false")], NoOut,
            j => {
                (double from, double to) = ResolveRange(j, s);
                // keepClipboard defaults to false.
                s.DuplicateRange(from, to, TimeTracks(j, s), j.Boolean("keepClipboard", false));
                return null;
            }, "Undo to restore the range");

        r.Register("edit.paste", "Paste clips at a beat; returns the first clip id or null",
            [D("beat?"), I("trackId", "uint64?")], ReturnsId("clipId", optional: true),
            j => PastedJson(s.Paste(j.OptionalNumber("beat") ?? s.StartMarker,
                j.Has("trackId") ? j.Id("trackId") : null)),
            "Delete the pasted clips and restore the overwritten clips");

        r.Register("edit.pasteTime", "Paste a time range at a beat; returns the first clip id or null",
            [D("beat?"), I("trackId", "uint64?")], ReturnsId("clipId", optional: true),
            j => PastedJson(s.PasteTime(j.OptionalNumber("beat") ?? s.StartMarker,
                j.Has("trackId") ? j.Id("trackId") : null)),
            "Delete the pasted clips and restore the overwritten clips");

        r.Register("edit.insertSilence", "Insert silence on the selected tracks; omit beat and length for the loop",
            [D("beat?"), D("length?")], NoOut,
            j => {
                // Beat and length default to the loop independently. For example, a loop that
                // starts at beat 8 and is 4 beats long gives 4 beats of silence inserted at beat
                // 8.
                s.InsertSilence(j.OptionalNumber("beat") ?? s.Project.Loop.Start,
                    j.OptionalNumber("length") ?? s.Project.Loop.Length);
                return null;
            }, "Undo to restore the time range");
    }
}
