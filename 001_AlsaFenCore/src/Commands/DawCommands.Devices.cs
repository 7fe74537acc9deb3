/*
 * Registers an autosave that runs only when the project has unsaved changes, commands that load
 * and save LFO presets on a device, and the listing of registered operations. Both LFO handlers
 * use the same lookup. A trackId of 0 selects a device on the master, and any other id selects a
 * device on that project track. The device must have type lfo before any parameter is read or
 * written.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands {
    /// <summary>Autosave, LFO presets, and operation catalog discovery.</summary>
    internal static void RegisterDevices(CommandRegistry r, Json js, DawSession session,
        CommandRegistry registry) {
        // capturePlugins defaults to true, and the returned path is declared nullable.
        r.Register("project.autosave", "Save the project if it has unsaved changes; returns the saved path",
            [B("capturePlugins", "true")], R("path", "string?"),
            async j => new JsonObject {
                ["path"] = await session.AutosaveIfDirtyAsync(j.Boolean("capturePlugins", true))
            });

        r.Register("lfo.applyPreset", "Load an LFO preset's settings",
            [I("trackId", "uint64?"), I("deviceId", "uint64"), S("preset")], NoOut,
            j => {
                ulong track = j.Id("trackId");
                ulong device = j.Id("deviceId");
                // A track id of 0 routes the lookup to the master's devices.
                DeviceModel? model = track != 0 ? session.Project.FindTrack(track)?.FindDevice(device)
                    : session.Project.Master.FindDevice(device);
                // A missing track or device leaves model null, which fails this check the same way
                // as a device of another type.
                if (model?.Type != "lfo")
                    throw new ArgumentException("Select an LFO.");
                LfoPreset preset = LfoPresets.All().FirstOrDefault(p => p.Id == j.String("preset"))
                                   ?? throw new ArgumentException("LFO preset not found.");
                IReadOnlyList<DeviceParamInfo> parameters = session.DeviceParameters(track, device);
                // The first pass only validates. Any preset value outside its parameter's Min..Max
                // throws before any parameter is set; for example, 1.5 against a range of 0..1
                // throws. Keys with no matching parameter are skipped here and in the write pass.
                foreach (var (key, value) in preset.Params) {
                    var parameter = parameters.FirstOrDefault(p => p.Id == key);
                    if (parameter != null && (value < parameter.Min || value > parameter.Max))
                        throw new ArgumentException("Invalid LFO preset parameter.");
                }

                // The second pass writes each preset value whose key exists among the device's
                // parameters.
                foreach (var (key, value) in preset.Params)
                    if (parameters.Any(p => p.Id == key))
                        session.SetDeviceParam(track, device, key, value);
                return null;
            },
            rollback: "Apply the previous LFO preset");

        r.Register("lfo.savePreset", "Save an LFO's settings as a preset",
            [I("trackId", "uint64?"), I("deviceId", "uint64"), S("name")], NoOut,
            j => {
                ulong track = j.Id("trackId");
                ulong device = j.Id("deviceId");
                DeviceModel? model = track != 0 ? session.Project.FindTrack(track)?.FindDevice(device)
                    : session.Project.Master.FindDevice(device);
                if (model?.Type != "lfo")
                    throw new ArgumentException("Select an LFO.");
                // The snapshot reads each parameter's current value by id, leaving out cv_out and
                // cv_range, so a saved preset never holds those two.
                LfoPresets.Save(j.String("name"), session.DeviceParameters(track, device)
                    .Where(p => p.Id is not "cv_out" and not "cv_range")
                    .ToImmutableDictionary(p => p.Id, p => session.GetDeviceParam(track, device, p.Id)));
                return null;
            });

        // The catalog is built from r, the registry these commands are registered on.
        r.Register("operation.list", "List commands and events", [], Rich("OperationCatalog"),
            _ => OperationCatalog(r));
    }
}
