/*
 * Wires the modular.* commands into the registry. Each registration pairs a CommandInfo (name,
 * title, description, parameters, result shape and a trailing flag) with a handler lambda. The
 * handler reads its arguments from a, calls a DawSession method on s, and either turns the result
 * into JSON or returns null. Track and device ids are read with a.Id as ulong values, and module
 * ids with a.Integer. Apart from modular.patch itself, only connect and disconnect read the patch
 * before changing it, so they can resolve port names against it. modular.library and
 * modular.modules take no track or device, and several parameter objects are built once and shared
 * across registrations.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using AlsaFen.Core.Modular;

namespace AlsaFen.Core.Commands;

/// <summary>
/// Registers the DAW commands; the handlers work through the <see cref="DawSession"/>.
/// </summary>
public static partial class DawCommands
{
    /// <summary>
    /// The commands of the modular patch: inspect and edit a Modular device, manage its patches, and expose a
    /// knob as the device's automatable parameter. Most of them take the track id and the device id
    /// (0 — the track's Modular instrument).
    /// </summary>
    private static void RegisterModular(CommandRegistry r, DawSession s)
    {
        // These two parameter objects are reused by most registrations below, so editing one
        // changes every command that lists it.
        CommandParameter device = Param("deviceId", CommandParamType.Integer, "Modular device id; 0 — the track's Modular instrument.", required: true);
        CommandParameter module = Param("moduleId", CommandParamType.Integer, "Module id in the patch.", required: true);

        // modular.patch — the chosen device's patch: its modules and cables.
        r.Register(new CommandInfo(
            "modular.patch",
            "Modular Patch",
            "The patch of a Modular device: modules (id, type, position, parameters) and cables.",
            [TrackIdParam, device],
            "{ text, modules: [...], cables: [...] }",
            false),
            a => PatchJson(s.ModularPatchOf(a.Id("trackId"), a.Id("deviceId"))));

        // modular.setPatch — replace the whole patch with patch text.
        r.Register(new CommandInfo(
            "modular.setPatch",
            "Set Modular Patch",
            "Replace the whole patch with patch text (lines \u201cm id type x y param=value \u2026\u201d and \u201cc from output to input amount\u201d).",
            [TrackIdParam, device, Param("text", CommandParamType.String, "Patch text.", required: true)],
            "null",
            true),
            a =>
            {
                // The arguments are evaluated left to right, so the patch text is parsed into a
                // ModularPatch before SetModularPatch is entered; the session only ever receives
                // parsed patch objects, never raw text.
                s.SetModularPatch(a.Id("trackId"), a.Id("deviceId"), ModularPatch.Parse(a.String("text")), "Set Patch");
                return null;
            });

        // modular.generatePatch — replace the patch with a freshly generated one for a category, seeded: the
        // same seed gives the same patch.
        r.Register(new CommandInfo(
            "modular.generatePatch",
            "Generate Modular Patch",
            "Replace the Modular instrument's patch with one generated for a category — subtractive Lead, Bass, " +
            "Pad, Pluck, Keys or West Coast Bell, Texture, Drone, FX — from what synthesis tutorials teach; the same seed gives the same patch.",
            [TrackIdParam, device,
             Param("category", CommandParamType.String, "Lead, Bass, Pad, Pluck, Keys, Bell, Texture, Drone or Fx.", required: true),
             Param("seed", CommandParamType.Integer, "1…999999; a new one when left out.", required: false)],
            "{ name, category, seed }",
            true),
            a =>
            {
                // TryParse with ignoreCase accepts "lead" or "PAD", but it also accepts numeric
                // strings; IsDefined then rejects a number such as "42" that names no member of
                // ModularPatchCategory.
                if (!Enum.TryParse(a.String("category"), ignoreCase: true, out ModularPatchCategory category) ||
                    !Enum.IsDefined(category))
                    throw new ArgumentException("Category must be Lead, Bass, Pad, Pluck, Keys, Bell, Texture, Drone or Fx.");
                // A given seed is clamped, so 0 becomes 1 and 1234567 becomes 999999. When seed is
                // absent, Random.Shared.Next uses an exclusive upper bound and yields 1 to 999998.
                int seed = a.Has("seed") ? Math.Clamp(a.Integer("seed"), 1, 999999) : Random.Shared.Next(1, 999999);
                GeneratedModularPatch patch = s.GenerateModularPatch(a.Id("trackId"), a.Id("deviceId"), category, seed);
                // The reply reports the name, category and seed held by the returned
                // GeneratedModularPatch, not the local values read above.
                return new JsonObject { ["name"] = patch.Name, ["category"] = patch.Category.ToString(), ["seed"] = patch.Seed };
            });

        // modular.loadFactoryPatch — load one of the bundled patches by name (an instrument patch for a
        // Modular device, an effect patch for Modular FX).
        r.Register(new CommandInfo(
            "modular.loadFactoryPatch",
            "Load Modular Patch",
            "Load a factory patch by name (instrument patches for Modular, effect patches for Modular FX).",
            [TrackIdParam, device, Param("name", CommandParamType.String, "Factory patch name.", required: true)],
            "null",
            true),
            a =>
            {
                string name = a.String("name");
                // The name match ignores case, and the first catalog entry that matches wins. When
                // nothing matches, the throw happens before the session is touched.
                ModularCatalog.FactoryPatch patch = ModularCatalog.Patches
                    .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException($"No factory patch “{name}”.");
                // The label string is built from the catalog's spelling of the name, so "pad"
                // typed by the caller still yields "Load Pad" if the catalog spells it that way.
                s.SetModularPatch(a.Id("trackId"), a.Id("deviceId"), patch.Patch, $"Load {patch.Name}");
                return null;
            });

        // modular.addModule / modular.removeModule / modular.moveModule / modular.setParam — editing the
        // patch.
        r.Register(new CommandInfo(
            "modular.addModule",
            "Add Module",
            "Add a module to the patch.",
            [TrackIdParam, device,
             Param("type", CommandParamType.String, "Module type (modular.modules lists them).", required: true),
             Param("x", CommandParamType.Number, "Canvas x.", required: false),
             Param("y", CommandParamType.Number, "Canvas y.", required: false)],
            "{ moduleId }",
            true),
            a => new JsonObject { ["moduleId"] = s.AddModularModule(a.Id("trackId"), a.Id("deviceId"),
                    a.String("type"), a.OptionalNumber("x") ?? 40, a.OptionalNumber("y") ?? 40) });
        // Deleting a module passes only its id; removing the cables attached to it is left to
        // RemoveModularModule.
        r.Register(new CommandInfo(
            "modular.removeModule",
            "Delete Module",
            "Delete a module and its cables.",
            [TrackIdParam, device, module],
            "null",
            true),
            a =>
            {
                s.RemoveModularModule(a.Id("trackId"), a.Id("deviceId"), a.Integer("moduleId"));
                return null;
            });
        // Unlike modular.addModule, where x and y default to 40, both coordinates are required
        // here.
        r.Register(new CommandInfo(
            "modular.moveModule",
            "Move Module",
            "Move a module on the canvas.",
            [TrackIdParam, device, module, Param("x", CommandParamType.Number, "Canvas x.", required: true),
             Param("y", CommandParamType.Number, "Canvas y.", required: true)],
            "null",
            true),
            a =>
            {
                // The coordinates are passed as given; any snapping is done only by
                // modular.snapToGrid.
                s.MoveModularModule(a.Id("trackId"), a.Id("deviceId"), a.Integer("moduleId"),
                    a.Number("x"), a.Number("y"));
                return null;
            });
        // The value is forwarded unchanged from here; any range handling happens inside
        // SetModularParam.
        r.Register(new CommandInfo(
            "modular.setParam",
            "Set Module Parameter",
            "Set a module knob (clamped to its range).",
            [TrackIdParam, device, module, Param("param", CommandParamType.String, "Parameter id.", required: true),
             Param("value", CommandParamType.Number, "Value.", required: true)],
            "null",
            true),
            a =>
            {
                // The param argument is a parameter id string, matching the id field listed by
                // modular.modules.
                s.SetModularParam(a.Id("trackId"), a.Id("deviceId"), a.Integer("moduleId"),
                    a.String("param"), a.Number("value"));
                return null;
            });

        // modular.connect / modular.disconnect — cables between module ports (index or name).
        r.Register(new CommandInfo(
            "modular.connect",
            "Connect Cable",
            "Connect an output port to an input port (connecting again changes the amount). Ports are indices or names.",
            [TrackIdParam, device,
             Param("from", CommandParamType.Integer, "Source module.", required: true),
             Param("output", CommandParamType.String, "Output port index or name.", required: true),
             Param("to", CommandParamType.Integer, "Destination module.", required: true),
             Param("input", CommandParamType.String, "Input port index or name.", required: true),
             Param("amount", CommandParamType.Number, "Cable amount (default 1).", required: false)],
            "null",
            true),
            a =>
            {
                // The patch is read once and used to resolve both port names, so a name is looked
                // up against the patch as it stands before this connection.
                ulong track = a.Id("trackId"), deviceId = a.Id("deviceId");
                ModularPatch patch = s.ModularPatchOf(track, deviceId);
                int from = a.Integer("from"), to = a.Integer("to");
                // Port is given the source module and a true flag for the output side; the same
                // call with false resolves the input side on the destination module.
                int output = Port(patch, from, a.String("output"), true);
                int input = Port(patch, to, a.String("input"), false);
                // When amount is omitted the cable is created with 1.0. Resolving the ports first
                // means a bad port name fails before ConnectModular runs.
                s.ConnectModular(track, deviceId, new ModularCable(from, output, to, input,
                    a.OptionalNumber("amount") ?? 1.0));
                return null;
            });
        // Disconnect takes no amount, since it identifies a cable only by its two module ids and
        // two ports.
        r.Register(new CommandInfo(
            "modular.disconnect",
            "Delete Cable",
            "Remove the cable between two ports.",
            [TrackIdParam, device,
             Param("from", CommandParamType.Integer, "Source module.", required: true),
             Param("output", CommandParamType.String, "Output port index or name.", required: true),
             Param("to", CommandParamType.Integer, "Destination module.", required: true),
             Param("input", CommandParamType.String, "Input port index or name.", required: true)],
            "null",
            true),
            a =>
            {
                ulong track = a.Id("trackId"), deviceId = a.Id("deviceId");
                ModularPatch patch = s.ModularPatchOf(track, deviceId);
                int from = a.Integer("from"), to = a.Integer("to");
                // The ports are resolved inline while the argument list is built, output before
                // input. A failing lookup aborts the call before DisconnectModular is entered.
                s.DisconnectModular(track, deviceId, from, Port(patch, from, a.String("output"), true),
                    to, Port(patch, to, a.String("input"), false));
                return null;
            });

        // modular.assignMacro / modular.unassignMacro — drive a module knob with one of the eight macros of
        // the chosen Modular device (1–8), from its value at macro 0 to its value at macro 1.
        CommandParameter moduleIds = Param("moduleIds", CommandParamType.Json, "Module ids: [1, 2, …].", required: true);
        // min and max arrive as nullable numbers and reach the session as null when omitted; the
        // default to the whole knob range is applied there. The macro number is not range-checked
        // here.
        r.Register(new CommandInfo(
            "modular.assignMacro",
            "Assign to Macro",
            "Drive a module knob with one of the device's macros 1–8 (Min at 0, Max at 1; the whole knob range by default).",
            [TrackIdParam, device, module,
             Param("param", CommandParamType.String, "Parameter id.", required: true),
             Param("macro", CommandParamType.Integer, "Macro 1–8.", required: true),
             Param("min", CommandParamType.Number, "Value at macro 0.", required: false),
             Param("max", CommandParamType.Number, "Value at macro 1.", required: false)],
            "null",
            true),
            a =>
            {
                // The argument order here is macro before moduleId, which differs from the order
                // of the parameter list declared above.
                s.AssignModularMacro(a.Id("trackId"), a.Id("deviceId"), a.Integer("macro"),
                    a.Integer("moduleId"), a.String("param"), a.OptionalNumber("min"), a.OptionalNumber("max"));
                return null;
            });
        // Unassigning needs only the module and parameter id, because a knob is bound to at most
        // one macro slot as the session keys it.
        r.Register(new CommandInfo(
            "modular.unassignMacro",
            "Remove Macro Assignment",
            "Free a module knob from its macro.",
            [TrackIdParam, device, module,
             Param("param", CommandParamType.String, "Parameter id.", required: true)],
            "null",
            true),
            a =>
            {
                // No macro number is passed, so whichever macro drives the knob is released.
                s.UnassignModularMacro(a.Id("trackId"), a.Id("deviceId"),
                    a.Integer("moduleId"), a.String("param"));
                return null;
            });

        // modular.expose / unexpose / exposed — make a knob of a module an automatable parameter of its device
        // (the knob value as position 0–1) and list the device's exposed knobs, by slot.
        r.Register(new CommandInfo(
            "modular.expose",
            "Expose Module Knob",
            "Expose a module knob as device parameter x1…x64 (its position 0–1 on the knob's scale) for automation, MIDI Map, Macro Rack and modulators; returns its id (the same one if it already is).",
            [TrackIdParam, device, module, Param("param", CommandParamType.String, "Parameter id.", required: true)],
            "{ paramId }",
            true),
            a => new JsonObject { ["paramId"] = s.ExposeModularParam(a.Id("trackId"), a.Id("deviceId"),
                    a.Integer("moduleId"), a.String("param")) });
        // This reverses modular.expose for one knob, taking the same module and parameter id
        // rather than the returned paramId.
        r.Register(new CommandInfo(
            "modular.unexpose",
            "Unexpose Module Knob",
            "Return an exposed knob to the patch at its current value; its automation, MIDI and Macro Rack mappings and modulations are removed.",
            [TrackIdParam, device, module, Param("param", CommandParamType.String, "Parameter id.", required: true)],
            "null",
            true),
            a =>
            {
                // The handler passes only the knob identity; restoring the current value and
                // dropping the mappings described above all happen in UnexposeModularParam.
                s.UnexposeModularParam(a.Id("trackId"), a.Id("deviceId"), a.Integer("moduleId"), a.String("param"));
                return null;
            });
        // Each exposed entry is flattened into a five-field object. The cast to JsonNode lets
        // Select produce an array that JsonArray's constructor accepts.
        r.Register(new CommandInfo(
            "modular.exposed",
            "Exposed Module Knobs",
            "The device parameters exposed from module knobs, by slot.",
            [TrackIdParam, device],
            "{ params: [{ paramId, slot, moduleId, param, name }] }",
            false),
            a => new JsonObject { ["params"] = new JsonArray(s.ModularExposedParams(a.Id("trackId"), a.Id("deviceId"))
                .Select(e => (JsonNode)new JsonObject
                {
                    // The slot and paramId are both reported, so a caller can map a slot back to
                    // the module knob it came from.
                    ["paramId"] = e.ParamId, ["slot"] = e.Slot, ["moduleId"] = e.ModuleId,
                    ["param"] = e.Param, ["name"] = e.Name,
                }).ToArray()) });

        // modular.setFile — the sample of a Sample module (omit the path to clear it).
        r.Register(new CommandInfo(
            "modular.setFile",
            "Load Sample into Module",
            "Set the audio file of a Sample module (WAV/AIFF/FLAC/MP3/OGG); omit path to clear it.",
            [TrackIdParam, device, module,
             Param("path", CommandParamType.String, "Audio file.", required: false)],
            "null",
            true)
            { AllowInScripts = false },
            a =>
            {
                // When path is omitted, null is passed rather than an empty string. Like the other
                // commands here that take or list files, this one is registered with
                // AllowInScripts = false.
                s.SetModularFile(a.Id("trackId"), a.Id("deviceId"), a.Integer("moduleId"),
                    a.Has("path") ? a.String("path") : null);
                return null;
            });

        // modular.duplicate / modular.paste — copy modules (with their cables and macro assignments) in the
        // same device or paste them from patch text; both return the new ids.
        r.Register(new CommandInfo(
            "modular.duplicate",
            "Duplicate Modules",
            "Copy modules with the cables and macro assignments among them; returns the new ids.",
            [TrackIdParam, device, moduleIds,
             Param("dx", CommandParamType.Number, "Offset x (default 40).", required: false),
             Param("dy", CommandParamType.Number, "Offset y (default 40).", required: false)],
            "{ moduleIds }",
            true),
            a => new JsonObject { ["moduleIds"] = new JsonArray(s.DuplicateModularModules(a.Id("trackId"),
                    a.Id("deviceId"), IntList(a), a.OptionalNumber("dx") ?? 40, a.OptionalNumber("dy") ?? 40)
                .Select(i => (JsonNode)i).ToArray()) });
        // Paste defaults both offsets to 40, like duplicate. The text is parsed before
        // PasteModularModules runs, and the ids it returns are copied into a JsonArray in the
        // order given.
        r.Register(new CommandInfo(
            "modular.paste",
            "Paste Modules",
            "Paste patch text (modules, cables, assignments) with new ids at an offset; returns the new ids.",
            [TrackIdParam, device, Param("text", CommandParamType.String, "Patch text.", required: true),
             Param("dx", CommandParamType.Number, "Offset x.", required: false),
             Param("dy", CommandParamType.Number, "Offset y.", required: false)],
            "{ moduleIds }",
            true),
            a => new JsonObject { ["moduleIds"] = new JsonArray(s.PasteModularModules(a.Id("trackId"),
                    a.Id("deviceId"), ModularPatch.Parse(a.String("text")), a.OptionalNumber("dx") ?? 40,
                    a.OptionalNumber("dy") ?? 40).Select(i => (JsonNode)i).ToArray()) });
        // IntList(a) supplies the ids from the shared moduleIds parameter, which is declared
        // required.
        r.Register(new CommandInfo(
            "modular.removeModules",
            "Delete Modules",
            "Delete several modules and their cables.",
            [TrackIdParam, device, moduleIds],
            "null",
            true),
            a => { s.RemoveModularModules(a.Id("trackId"), a.Id("deviceId"), IntList(a)); return null; });
        // Both offsets are required, and they are relative to each module's current position,
        // unlike the absolute x and y of modular.moveModule.
        r.Register(new CommandInfo(
            "modular.moveModules",
            "Move Modules",
            "Move several modules by an offset.",
            [TrackIdParam, device, moduleIds,
             Param("dx", CommandParamType.Number, "Offset x.", required: true),
             Param("dy", CommandParamType.Number, "Offset y.", required: true)],
            "null",
            true),
            a =>
            {
                // The same dx and dy are applied to every listed module.
                s.MoveModularModules(a.Id("trackId"), a.Id("deviceId"), IntList(a), a.Number("dx"), a.Number("dy"));
                return null;
            });
        // A separate, optional moduleIds parameter is declared here because the shared one is
        // required.
        r.Register(new CommandInfo(
            "modular.snapToGrid",
            "Snap Modules to Grid",
            "Move modules onto the 20-pixel grid of the patch editor; all modules when moduleIds is omitted.",
            [TrackIdParam, device,
             Param("moduleIds", CommandParamType.Json, "Module ids: [1, 2, …]; omit for all.", required: false)],
            "null",
            true),
            a =>
            {
                // When moduleIds is absent, null is passed, which selects every module as the
                // description states; IntList is not called in that case.
                s.SnapModularModules(a.Id("trackId"), a.Id("deviceId"), a.Has("moduleIds") ? IntList(a) : null);
                return null;
            });

        // modular.savePatch / modular.exportPatch / modular.loadPatchFile — the patch file.
        r.Register(new CommandInfo(
            "modular.savePatch",
            "Save Modular Patch",
            "Save the patch into your patch library under a name; returns its file.",
            [TrackIdParam, device, Param("name", CommandParamType.String, "Patch name.", required: true)],
            "{ path }",
            false)
            { AllowInScripts = false },
            a => new JsonObject { ["path"] = s.SaveModularPatch(a.Id("trackId"), a.Id("deviceId"), a.String("name")) });
        // The trailing flag is false, as on every command here that only reads the patch or writes
        // it out.
        r.Register(new CommandInfo(
            "modular.exportPatch",
            "Export Modular Patch",
            "Write the patch to a .vdpatch file.",
            [TrackIdParam, device, Param("path", CommandParamType.String, "Target file.", required: true)],
            "{ path }",
            false)
            { AllowInScripts = false },
            a =>
            {
                // The reply echoes the caller's path as given rather than a path produced by the
                // session, whereas modular.savePatch returns the session's path.
                s.ExportModularPatch(a.Id("trackId"), a.Id("deviceId"), a.String("path"));
                return new JsonObject { ["path"] = a.String("path") };
            });
        // The patch is loaded from a file path, so unlike modular.setPatch and modular.paste it
        // never sees patch text directly.
        r.Register(new CommandInfo(
            "modular.loadPatchFile",
            "Load Modular Patch File",
            "Load a .vdpatch file (from the library or anywhere) into the device.",
            [TrackIdParam, device, Param("path", CommandParamType.String, "Patch file.", required: true)],
            "null",
            true)
            { AllowInScripts = false },
            a =>
            {
                // Loading is done entirely by LoadModularPatchFile; the handler returns null on
                // success.
                s.LoadModularPatchFile(a.Id("trackId"), a.Id("deviceId"), a.String("path"));
                return null;
            });

        // modular.library — your saved instrument/effect patches; give the file to modular.loadPatchFile to
        // load one.
        r.Register(new CommandInfo(
            "modular.library",
            "Modular Patch Library",
            "Your saved patches: instrument or effect.",
            [Param("effect", CommandParamType.Boolean, "Effect patches (Modular FX) instead of instrument patches.", required: false)],
            "[ { name, path } ]",
            false)
            { AllowInScripts = false },
            a => new JsonArray(s.ModularLibrary.List(a.Has("effect") && a.Boolean("effect"))
                .Select(e => (JsonNode)new JsonObject { ["name"] = e.Name, ["path"] = e.Path }).ToArray()));

        // modular.setPost — a module's post flag (run once for all voices).
        r.Register(new CommandInfo(
            "modular.setPost",
            "Run Module Once",
            "Run a module (and everything after it) once for all voices — the post section — or per voice again.",
            [TrackIdParam, device, module,
             Param("post", CommandParamType.Boolean, "True: once for all voices; false: per voice.", required: true)],
            "null",
            true),
            a =>
            {
                // The boolean is required, so switching a module back to per-voice processing
                // needs an explicit false.
                s.SetModularPost(a.Id("trackId"), a.Id("deviceId"), a.Integer("moduleId"),
                    a.Boolean("post"));
                return null;
            });

        // modular.vocoderRouting — a Vocoder module's sixteen band routes from a preset; Random takes a seed
        // for a repeatable permutation.
        r.Register(new CommandInfo(
            "modular.vocoderRouting",
            "Vocoder Band Routing",
            "Set the sixteen band routes of a Vocoder module from a preset: Normal, Inverted, Shift Up, Shift Down, Odd/Even Swap or Random.",
            [TrackIdParam, device, module,
             Param("preset", CommandParamType.String, "Preset name.", required: true),
             Param("seed", CommandParamType.Integer, "Random: seed for a repeatable permutation.", required: false)],
            "null",
            true),
            a =>
            {
                // The target-typed conditional passes an int? that is null when seed is absent.
                // Unlike generatePatch, the seed is not clamped here.
                s.SetModularVocoderRouting(a.Id("trackId"), a.Id("deviceId"), a.Integer("moduleId"),
                    a.String("preset"), a.Has("seed") ? a.Integer("seed") : null);
                return null;
            });

        // modular.importNordModular / modular.importNordModularG2 — convert a Nord Modular patch file and load
        // it; the reply lists what was converted, approximated or skipped.
        r.Register(new CommandInfo(
            "modular.importNordModular",
            "Import Nord Modular Patch",
            "Convert a Nord Modular (G1) patch file (.pch, versions 3.0 and 2.10) and load it; returns what was converted, approximated or skipped.",
            [TrackIdParam, device, Param("path", CommandParamType.String, "Patch file (.pch).", required: true)],
            "{ converted, modules, created, approximate: { type: reason }, skipped: { type: count }, summary }",
            true)
            { AllowInScripts = false },
            a => NordModularResult(s.ImportNordModularPatch(a.Id("trackId"), a.Id("deviceId"), a.String("path"))));
        // Both Nord Modular registrations call the same ImportNordModularPatch and
        // NordModularResult. They differ only in name, title, description and the file kinds they
        // mention.
        r.Register(new CommandInfo(
            "modular.importNordModularG2",
            "Import Nord Modular G2 Patch",
            "Convert a Nord Modular G2 patch (.pch2) or performance (.prf2, its slots together) and load it; returns what was converted, approximated or skipped.",
            [TrackIdParam, device, Param("path", CommandParamType.String, "Patch or performance file (.pch2, .prf2).", required: true)],
            "{ converted, modules, created, approximate: { type: reason }, skipped: { type: count }, summary }",
            true)
            { AllowInScripts = false },
            a => NordModularResult(s.ImportNordModularPatch(a.Id("trackId"), a.Id("deviceId"), a.String("path"))));

        // modular.modules — the module catalog: type, name, category, ports, parameters.
        r.Register(new CommandInfo(
            "modular.modules",
            "Modular Modules",
            "Module types with their ports and parameters.",
            System.Array.Empty<CommandParameter>(),
            "[ { type, name, category, inputs, outputs, params } ]",
            false),
            _ => new JsonArray(ModularCatalog.Modules.Select(m => (JsonNode)new JsonObject
            {
                // Each catalog module becomes one object, with its category converted to a display
                // name by CategoryName. It also carries a hint field that the result shape string
                // does not list.
                ["type"] = m.Type,
                ["name"] = m.Name,
                ["category"] = ModularCatalog.CategoryName(m.Category),
                ["hint"] = m.Hint,
                ["inputs"] = new JsonArray(m.Inputs.Select(i => (JsonNode)i).ToArray()),
                ["outputs"] = new JsonArray(m.Outputs.Select(o => (JsonNode)o).ToArray()),
                ["params"] = new JsonArray(m.Params.Select(p => (JsonNode)new JsonObject
                {
                    // Each parameter reports its id, name, min, max and default, which callers can
                    // use for setParam and assignMacro values.
                    ["id"] = p.Id, ["name"] = p.Name, ["min"] = p.Min, ["max"] = p.Max, ["default"] = p.Default,
                }).ToArray()),
            }).ToArray()));
    }
}
