/*
 * Registers the device preset commands on the command registry, and each handler reads its
 * arguments and delegates the real work to the session. Listing presets first works out a device
 * type, either given directly or looked up from a track and device, then turns each preset into a
 * JSON object. Loading a preset, re-syncing tempo, Exciter auto set and Phase Align auto set are
 * marked undoable. Saving and deleting presets are registered without that flag.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    // --- Device presets (all built-in devices) --------------------------------

    static void RegisterDevicePresets(CommandRegistry r, DawSession s)
    {
        // Every parameter here is optional, so the handler has to check which way the caller named
        // the device before it can list anything.
        r.Register(
            new(
                "device.presets",
                "List Device Presets",
                "Factory and user presets of a built-in device type (or of the device at trackId/deviceId), grouped by category.",
                [
                    Param("type", CommandParamType.String, "Built-in device type id.", false),
                    Param(
                        "trackId",
                        CommandParamType.Integer,
                        "Track (0 — master), with deviceId.",
                        false
                    ),
                    Param(
                        "deviceId",
                        CommandParamType.Integer,
                        "Device id (0 — the instrument).",
                        false
                    ),
                ],
                "{ type, presets: [{ id, name, category, user, tempo }] }"
            ),
            a =>
            {
                // An explicit type wins when both forms are passed. Only the presence of deviceId
                // is checked before trackId is read, so {trackId: 3, deviceId: 0} lists presets
                // for the type of the instrument on track 3. A call that gives neither type nor
                // deviceId throws ArgumentException.
                var type = a.Has("type")
                    ? a.String("type")
                    : a.Has("deviceId")
                        ? s.DeviceTypeOf(a.Id("trackId"), a.Id("deviceId"))
                        : throw new ArgumentException(
                            "Pass type or trackId and deviceId."
                        );
                var list = new JsonArray();
                // Each preset from PresetsFor gives one object, in the order the session returns
                // them. The tempo field comes from a separate PresetTempoHint call made for each
                // preset.
                foreach (var p in s.PresetsFor(type))
                    list.Add(
                        new JsonObject
                        {
                            ["id"] = p.Id,
                            ["name"] = p.Name,
                            ["category"] = p.Category,
                            ["user"] = p.IsUser,
                            ["tempo"] = s.PresetTempoHint(p),
                        }
                    );
                // The resolved type is sent back, so a caller that passed only trackId and
                // deviceId learns which device type the list belongs to.
                return new JsonObject { ["type"] = type, ["presets"] = list };
            }
        );
        r.Register(
            new(
                "device.applyPreset",
                "Load Preset",
                "Load a factory or user preset into a built-in device: all parameters at once (CV routing and sample slices stay), and the device takes the preset name. A Drum Rack preset is a kit: it replaces all pads, samples included.",
                [TrackIdParam, DeviceIdParam, Param("preset", CommandParamType.String, "Preset id (see device.presets).")],
                "null",
                Undoable: true
            ),
            a =>
            {
                // The preset is addressed by id only, and the whole effect on the device is up to
                // ApplyDevicePreset. A null return gives the caller a JSON null.
                s.ApplyDevicePreset(a.Id("trackId"), a.Id("deviceId"), a.String("preset"));
                return null;
            }
        );
        r.Register(
            new(
                "device.resyncTempo",
                "Re-sync Preset to Tempo",
                "Set the lengths of the tempo preset the device was loaded from (compressor release, reverb decay, delay time) again at the tempo at the play position; other settings stay.",
                [TrackIdParam, DeviceIdParam],
                "null",
                Undoable: true
            ),
            a =>
            {
                // Takes no tempo argument. The resync is computed inside ResyncDeviceTempo from
                // the device and the current session.
                s.ResyncDeviceTempo(a.Id("trackId"), a.Id("deviceId"));
                return null;
            }
        );
        // Only the Summary of the session's auto-set result reaches the caller, and any other data
        // in that result is dropped.
        r.Register(
            new(
                "device.exciterAutoSet",
                "Exciter Auto Set",
                "Set an Exciter's crossovers, modes, amounts and blends from what its Learn heard (compared with its Target tilt); switches Learn off. Fails until Learn has heard a second of audio.",
                [TrackIdParam, DeviceIdParam],
                "{ summary }",
                Undoable: true
            ),
            a =>
                new JsonObject
                {
                    ["summary"] = s.AutoSetExciter(a.Id("trackId"), a.Id("deviceId")).Summary,
                }
        );
        r.Register(
            new(
                "device.phaseAlignAuto",
                "Phase Align Auto",
                "Set a Phase Align's Delay and Phase from what its Align heard against the sidechain (best lag and rotation of the low band); switches Align off. Fails until Align has heard two seconds of both signals.",
                [TrackIdParam, DeviceIdParam],
                "{ delay, phase, before, after }",
                Undoable: true
            ),
            a =>
            {
                // The session returns a four-value tuple, which is unpacked so each value can be
                // placed into its own JSON field.
                var (delay, phase, before, after) = s.AutoAlignPhase(
                    a.Id("trackId"),
                    a.Id("deviceId")
                );
                // Delay and phase are passed through as they come. Before and after are rounded to
                // three decimals with Math.Round's default to-even midpoint rule, so 0.123456
                // becomes 0.123.
                return new JsonObject
                {
                    ["delay"] = delay,
                    ["phase"] = phase,
                    ["before"] = System.Math.Round(before, 3),
                    ["after"] = System.Math.Round(after, 3),
                };
            }
        );
        // Registered without Undoable, unlike loading a preset. The response carries only the Id
        // of the preset that SaveDevicePreset returns.
        r.Register(
            new(
                "device.savePreset",
                "Save Preset",
                "Save the current settings of a built-in device as a user preset (same name replaces it).",
                [TrackIdParam, DeviceIdParam, Param("name", CommandParamType.String, "Preset name.")],
                "{ id }"
            ),
            a =>
                new JsonObject
                {
                    ["id"] = s.SaveDevicePreset(
                        a.Id("trackId"),
                        a.Id("deviceId"),
                        a.String("name")
                    ).Id,
                }
        );
        r.Register(
            new(
                "device.deletePreset",
                "Delete Preset",
                "Delete one of your presets of a built-in device type.",
                [
                    Param("type", CommandParamType.String, "Built-in device type id."),
                    Param("preset", CommandParamType.String, "User preset id."),
                ],
                "null"
            ),
            a =>
            {
                // Deletion is addressed by device type and preset id, not by a track or device, so
                // no device needs to exist to remove a preset.
                s.DeleteDevicePreset(a.String("type"), a.String("preset"));
                return null;
            }
        );
    }
}
