/*
 * Registers two commands that create and adjust macro mappings on the session, each handler
 * reading its arguments and passing them straight to DawSession, which does the mapping work. The
 * id that macro.map returns is the one macro.setRange later takes.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Generators;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    private static void RegisterMacros(CommandRegistry r, DawSession s)
    {
        // The macro number arrives as 1..8 and is shifted down by one before reaching
        // AddMacroMapping, so macro 1 becomes index 0 and macro 8 becomes index 7. Absent min or
        // max reach the session as null, leaving the defaults to it.
        r.Register(new CommandInfo("macro.map", "Map Macro",
            "Assign one of eight macro knobs to a target's Min/Max range; endpoints use the target's units. "
            + "Reversed ranges and acyclic Macro-to-Macro links are allowed.", [
                Param("sourceTrackId", CommandParamType.Integer, "Track of Macro Rack.", true),
                Param("sourceDeviceId", CommandParamType.Integer, "Macro Rack device id.", true),
                Param("macro", CommandParamType.Integer, "Macro number 1..8.", true),
                Param("targetTrackId", CommandParamType.Integer, "Target track (0 — Master).", true),
                Param("targetDeviceId", CommandParamType.Integer, "Target device (0 — instrument).", true),
                Param("param", CommandParamType.String, "Target parameter id.", true),
                Param("min", CommandParamType.Number, "Value at 0% (default: target minimum).", false),
                Param("max", CommandParamType.Number, "Value at 100% (default: target maximum).", false)],
            "{ id }", true), a => new JsonObject
            {
                ["id"] = s.AddMacroMapping(a.Id("sourceTrackId"), a.Id("sourceDeviceId"), a.Integer("macro") - 1,
                    a.Id("targetTrackId"), a.Id("targetDeviceId"), a.String("param"), a.OptionalNumber("min"), a.OptionalNumber("max"))
            });

        // Unlike macro.map, both endpoints are required here. The handler returns null, matching
        // the "null" result it declares.
        r.Register(new CommandInfo("macro.setRange", "Set Macro Range",
            "Change the target values at 0% and 100% of a macro knob.", [
                Param("id", CommandParamType.Integer, "Mapping id.", true),
                Param("min", CommandParamType.Number, "Value at 0%.", true),
                Param("max", CommandParamType.Number, "Value at 100%.", true)],
            "null", true), a => { s.SetMacroMappingRange(a.Id("id"), a.Number("min"), a.Number("max")); return null; });
    }
}
