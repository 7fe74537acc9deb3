/*
 * Registers commands for arrangement markers and the arranger chain: listing, adding, editing and
 * deleting markers, setting the ordered chain of section ids with repeat counts, and applying that
 * chain to the arrangement. Each handler converts its arguments and forwards them to DawSession.
 */
using System.Text.Json.Nodes;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    private static void RegisterMarkers(CommandRegistry r, DawSession s)
    {
        // Reads s.Project.Markers directly and lists each marker's id, name, start and length in
        // project order.
        r.Register(new CommandInfo("marker.list", "List Markers", "Arrangement point markers and sections.", [], "null", false), _ =>
            new JsonArray(s.Project.Markers.Select(m => (JsonNode)new JsonObject
            {
                ["id"] = m.Id, ["name"] = m.Name, ["start"] = m.Start, ["length"] = m.Length
            }).ToArray()));

        r.Register(new CommandInfo("marker.add", "Add Marker", "Add a point marker or section (length > 0).", [
            Param("name", CommandParamType.String, "Name.", true),
            Param("start", CommandParamType.Number, "Start beat.", true),
            Param("length", CommandParamType.Number, "Section length, zero for a point.", false)
        ], "null", true), a =>
        {
            var o = new JsonObject();
            // An absent length becomes 0, which makes a point marker rather than a section.
            o["id"] = s.AddMarker(a.String("name"), a.Number("start"), a.OptionalNumber("length") ?? 0);
            return o;
        });

        r.Register(new CommandInfo("marker.edit", "Edit Marker", "Rename, move or resize an arrangement marker.", [
            Param("id", CommandParamType.Integer, "Marker id.", true),
            Param("name", CommandParamType.String, "Name.", false),
            Param("start", CommandParamType.Number, "Start beat.", false),
            Param("length", CommandParamType.Number, "Length.", false)
        ], "null", true), a =>
        {
            // Fields not given reach EditMarker as null, whether the name or, through
            // OptionalNumber, start and length.
            s.EditMarker(a.Id("id"), a.Has("name") ? a.String("name") : null,
                a.OptionalNumber("start"), a.OptionalNumber("length"));
            return null;
        });

        r.Register(new CommandInfo("marker.delete", "Delete Marker", "Remove a marker and its arranger chain entries.", [
            Param("id", CommandParamType.Integer, "Marker id.", true)
        ], "null", true), a => { s.DeleteMarker(a.Id("id")); return null; });

        r.Register(new CommandInfo("arranger.setChain", "Set Arranger Chain", "Set ordered section ids and repeat counts.", [
            Param("entries", CommandParamType.Json, "[{sectionId,repeats}]", true)
        ], "null", true), a =>
        {
            var arr = a.Json("entries") as JsonArray ?? throw new ArgumentException("entries must be an array.");
            // A missing sectionId becomes 0 and missing repeats becomes 1. For example,
            // [{"sectionId":5}] yields the entry (5, 1), and a null element yields (0, 1).
            s.SetArrangerChain(arr.Select(e => new Model.ArrangerEntry(
                e?["sectionId"]?.GetValue<ulong>() ?? 0, e?["repeats"]?.GetValue<int>() ?? 1)));
            return null;
        });

        r.Register(new CommandInfo("arranger.apply", "Apply Arranger Chain",
            "Replace the arrangement with the chain, including clips, markers and automation; one Undo.",
            [], "null", true), _ => { s.ApplyArrangerChain(); return null; });
    }
}
