/*
 * Registers the device-chain, plug-in and automation commands. Each handler reads its arguments
 * from CommandArgs, calls one DawSession method and builds a JsonObject or JsonArray result, or
 * returns null. The two Register methods close over the registry, the session and the optional
 * plugin catalog, so each handler works on the session's state at the time it runs. Device
 * commands name a device by track id plus device id, and device id 0 is treated as the instrument
 * where the instrument is queried. Automation handlers share TargetParam and Target, so every
 * automation command parses and rejects target strings the same way.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;
using AlsaFen.Core.Plugins;

namespace AlsaFen.Core.Commands;

/// <summary>Registration of the standard DAW commands. Edits go through DawSession (undo/redo).</summary>
public static partial class DawCommands
{
    /// <summary>Device chain commands (instrument, audio effects, MIDI effects).</summary>
    private static void RegisterDevices(CommandRegistry r, DawSession s, PluginCatalog? plugins)
    {
        r.Register(new CommandInfo("device.add",
            "Add Device",
            "Add an audio effect or MIDI effect (built-in or plugin type id) to a track's device chain.",
            [
                TrackIdParam,
                Param("type", CommandParamType.String, "Device type id (see device.types, e.g. 'utility') or a plugin type id from plugin.list.", true),
                Param("index", CommandParamType.Integer, "Position in the chain (default: the end).", false),
                PresetParam,
                Param("isolated", CommandParamType.Boolean, "External effect only: run it in a separate process from the start.", false),
            ], "{ deviceId }", Undoable: true), a =>
            {
                // The type id is looked up both as a plug-in and as a built-in; if neither lookup
                // finds it, it still goes to AddDevice unchecked here.
                string type = a.String("type");
                var plugin = plugins?.Find(type);
                var builtIn = DeviceTypes.FindBuiltIn(type);
                // Instruments are refused whether they come from the plug-in catalog or the
                // built-in list, so a track's instrument can only change through instrument.set.
                if (plugin?.Instrument == true || builtIn?.Category == DeviceCategory.Instrument)
                {
                    throw new ArgumentException("This is an instrument; use instrument.set.");
                }
                // A missing index becomes null, leaving the position to AddDevice. The name passed
                // is the plug-in's name when the type is a plug-in id and null for built-ins.
                // Isolation is on only when the flag is present and true.
                ulong id = s.AddDevice(a.Id("trackId"), type, a.Has("index") ? a.Integer("index") : null,
                    plugins?.Find(type)?.Name, a.Has("isolated") && a.Boolean("isolated"));
                // The preset is applied after AddDevice because it needs the id of the device that
                // was just created.
                ApplyOptionalPreset(a, s, a.Id("trackId"), id);
                return new JsonObject { ["deviceId"] = id };
            });
        r.Register(new CommandInfo("device.remove",
            "Delete Device",
            "Remove a device from a track's chain.",
            [TrackIdParam, DeviceIdParam], "null", Undoable: true), a =>
        {
            s.RemoveDevice(a.Id("trackId"), a.Id("deviceId"));
            return null;
        });
        r.Register(new CommandInfo("device.move",
            "Move Device",
            "Move a device to a new position in the chain.",
            [TrackIdParam, DeviceIdParam, Param("index", CommandParamType.Integer, "New position (0 — first).", true)],
            "null", Undoable: true), a =>
        {
            s.MoveDevice(a.Id("trackId"), a.Id("deviceId"), a.Integer("index"));
            return null;
        });

        // copy defaults to false, so by default the device is moved. The result carries the id
        // that TransferDevice returns, which is the one to use at the destination.
        r.Register(new CommandInfo("device.transfer",
            "Transfer Insert",
            "Swap slots in one channel, move to another channel, or copy with all settings.",
            [TrackIdParam, DeviceIdParam, Param("toTrackId", CommandParamType.Integer, "Destination channel.", true), Param("index", CommandParamType.Integer, "Destination slot (0 — first).", true), Param("copy", CommandParamType.Boolean, "Copy instead of move.", false)],
            "{ deviceId }", Undoable: true), a => new JsonObject { ["deviceId"] = s.TransferDevice(a.Id("trackId"), a.Id("deviceId"), a.Id("toTrackId"), a.Integer("index"), a.OptionalBoolean("copy") ?? false) });

        r.Register(new CommandInfo("device.setBypass",
            "Device On/Off",
            "Turn a device off (bypass) or on (device activator).",
            [TrackIdParam, DeviceIdParam, Param("bypass", CommandParamType.Boolean, "True — off.", true)],
            "null", Undoable: true), a =>
        {
            s.SetDeviceBypass(a.Id("trackId"), a.Id("deviceId"), a.Boolean("bypass"));
            return null;
        });

        // The command is registered with AllowInScripts = false. Switching isolation is undoable,
        // unlike the restart and window commands below.
        r.Register(new CommandInfo("device.setIsolated",
            "Run in Separate Process",
            "Run an external audio effect in its own process (a crash does not stop GAS Music Studio) or back inside GAS Music Studio. The plug-in state moves along.",
            [TrackIdParam, DeviceIdParam, Param("enabled", CommandParamType.Boolean, "True — separate process.", true)],
            "null", Undoable: true) { AllowInScripts = false }, a =>
        {
            s.SetDeviceIsolated(a.Id("trackId"), a.Id("deviceId"), a.Boolean("enabled"));
            return null;
        });

        // Restarting changes no project data, so it is not undoable and leaves the undo history
        // alone.
        r.Register(new CommandInfo("device.restartIsolated",
            "Restart Plug-in Process",
            "Start a crashed or stopped isolated effect again with its last saved state.",
            [TrackIdParam, DeviceIdParam],
            "null", Undoable: false) { AllowInScripts = false }, a =>
        {
            s.RestartIsolatedDevice(a.Id("trackId"), a.Id("deviceId"));
            return null;
        });

        r.Register(new CommandInfo("device.openIsolatedWindow",
            "Open Plug-in Window (Separate Process)",
            "Open the own window of an isolated effect or instrument (deviceId 0); its process shows it.",
            [TrackIdParam, DeviceIdParam],
            "null", Undoable: false) { AllowInScripts = false }, a =>
        {
            // The check runs before the asynchronous open so that a device without isolation or
            // without an editor fails with an error the caller sees.
            if (!s.IsolatedHasEditor(a.Id("trackId"), a.Id("deviceId")))
            {
                throw new ArgumentException("The device does not run in a separate process or has no window.");
            }
            // The task is discarded, so the command returns null at once and any error raised
            // while the window opens does not reach the caller.
            _ = s.OpenIsolatedWindowAsync(a.Id("trackId"), a.Id("deviceId"));
            return null;
        });

        r.Register(new CommandInfo("device.isolation",
            "Plug-in Process Status",
            "State of an isolated effect: starting, running or crashed, error, process id, delivered and missed audio blocks.",
            [TrackIdParam, DeviceIdParam],
            "{ state, error, processId, delivered, underruns } or null", Undoable: false), a =>
        {
            // When DeviceIsolation returns null the command answers null instead of an object.
            // Otherwise the state is sent as its lower-cased enum name.
            var status = s.DeviceIsolation(a.Id("trackId"), a.Id("deviceId"));
            return status == null ? null : new JsonObject
            {
                ["state"] = status.State.ToString().ToLowerInvariant(),
                ["error"] = status.Error,
                ["processId"] = status.ProcessId,
                ["delivered"] = status.Delivered,
                ["underruns"] = status.Underruns,
            };
        });

        r.Register(new CommandInfo("device.setParam",
            "Set Device Parameter",
            "Set a device parameter (value in its units).",
            [TrackIdParam, DeviceIdParam, Param("param", CommandParamType.String, "Parameter id (see device.params).", true), Param("value", CommandParamType.Number, "New value.", true)], "null", Undoable: true), a =>
        {
            s.SetDeviceParam(a.Id("trackId"), a.Id("deviceId"), a.String("param"), a.Number("value"));
            return null;
        });

        r.Register(new CommandInfo("device.list",
            "List Devices",
            "Instrument and audio effects of a track with plugin delay.",
            [TrackIdParam],
            "{ instrument, devices: [{ id, type, name, bypass, missing, sidechain, midiFrom, isolated }], latency, projectLatency }", Undoable: false), a =>
        {
            ulong trackId = a.Id("trackId");
            // Track id 0 skips the lookup, so the result has no instrument, while DevicesOf and
            // TrackLatency are still asked about id 0. Any other unknown id throws.
            var track = trackId == 0 ? null : s.Project.FindTrack(trackId) ?? throw new ArgumentException("Unknown track id.");
            var devices = new JsonArray();
            // The missing flag comes from the session for each device, not from the device object.
            foreach (var device in s.DevicesOf(trackId))
            {
                devices.Add(new JsonObject
                {
                    ["id"] = device.Id,
                    ["type"] = device.Type,
                    ["name"] = device.Name,
                    ["bypass"] = device.Bypass,
                    ["missing"] = s.IsDeviceMissing(trackId, device.Id),
                    ["sidechain"] = SidechainJson(device.Sidechain),
                    ["midiFrom"] = device.MidiFrom,
                    ["isolated"] = device.Isolated,
                });
            }
            // instrument is null when there is no track (id 0) or the track has no instrument. Its
            // missing flag uses device id 0.
            return new JsonObject
            {
                ["instrument"] = track?.Instrument is { } inst ? new JsonObject
                {
                    ["type"] = inst.Type,
                    ["name"] = inst.DisplayName,
                    ["missing"] = s.IsDeviceMissing(trackId, 0),
                    ["isolated"] = inst.Isolated,
                    ["sidechain"] = SidechainJson(inst.Sidechain),
                } : null,
                ["devices"] = devices,
                ["latency"] = s.TrackLatency(trackId),
                ["projectLatency"] = s.ProjectLatency,
            };
        });

        // The shared paging parameters are spread into this command's parameter list. ParamsPage
        // builds the page for the given track and device ids.
        r.Register(new CommandInfo("device.params",
            "Device Parameters",
            "Parameters of a device with current values, one page at a time: a plug-in can have thousands. " +
            "Use query to find them, nextOffset for the next page.",
            [TrackIdParam, DeviceIdParam, .. ParamsPageParams],
            "{ total, offset, nextOffset, params: [{ id, name, unit, min, max, default, value, options }] }", Undoable: false), a => ParamsPage(a, s, a.Id("trackId"), a.Id("deviceId")));

        r.Register(new CommandInfo("device.types",
            "List Device Types",
            "Built-in instruments, audio effects and MIDI effects for instrument.set and device.add.",
            [Param("category", CommandParamType.String, "'Instrument', 'AudioEffect' or 'MidiEffect' (default: all).", false)],
            "{ types: [{ type, name, category }] }", Undoable: false), a =>
        {
            // An empty category means no filter.
            string category = a.String("category", "");
            return new JsonObject
            {
                ["types"] = new JsonArray(DeviceTypes.BuiltIn
                    .Where(d => d.Category is DeviceCategory.Instrument or DeviceCategory.AudioEffect or DeviceCategory.MidiEffect)
                    .Where(d => category.Length == 0 || d.Category.ToString().Equals(category, StringComparison.OrdinalIgnoreCase))
                    .Select(d => (JsonNode?)new JsonObject { ["type"] = d.Type, ["name"] = d.Name, ["category"] = d.Category.ToString() })
                    .ToArray()),
            };
        });

        r.Register(new CommandInfo("plugin.list", "List Plug-ins", "Installed plug-ins found by the last scan.",
            [Param("query", CommandParamType.String, "Filter by name or vendor.", false)],
            "{ scanning, plugins: [{ typeId, name, vendor, format, version, instrument }] }",
            Undoable: false), a =>
        {
            // An empty query lists every plug-in.
            string query = a.String("query", "");
            var list = new JsonArray();
            // Without a catalog the list is empty and scanning is reported as false.
            foreach (var p in plugins?.Plugins ?? [])
            {
                // The query is a case-insensitive substring match against name or vendor, so
                // "verb" matches any plug-in whose name contains "Reverb".
                if (query.Length == 0 || p.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || p.Vendor.Contains(query, StringComparison.OrdinalIgnoreCase))
                {
                    list.Add(new JsonObject
                    {
                        ["typeId"] = p.TypeId,
                        ["name"] = p.Name,
                        ["vendor"] = p.Vendor,
                        ["format"] = p.Format,
                        ["version"] = p.Version,
                        ["instrument"] = p.Instrument,
                    });
                }
            }
            return new JsonObject
            {
                ["scanning"] = plugins?.IsScanning ?? false,
                ["plugins"] = list,
            };
        });

        r.Register(new CommandInfo("plugin.scan", "Rescan Plug-ins", "Scan plug-in folders in the background (full — rescan unchanged files too).",
            [Param("full", CommandParamType.Boolean, "Rescan everything.", false)], "{ started }", Undoable: false),
            a =>
            {
                // Instead of throwing, the command reports started = false when there is no
                // catalog, the catalog cannot scan, or a scan is already running, so a second
                // request never starts a parallel scan.
                if (plugins == null || !plugins.CanScan || plugins.IsScanning)
                {
                    return new JsonObject { ["started"] = false };
                }
                // The scan runs in the background and its task is discarded. full defaults to
                // false.
                _ = plugins.ScanAsync(a.Boolean("full", false), null);
                return new JsonObject { ["started"] = true };
            });
    }

    /// <summary>
    /// The property builds a new parameter description on each access. It is shared by every
    /// automation command that takes a target.
    /// </summary>
    private static CommandParameter TargetParam => Param("target", CommandParamType.String,
        "'volume', 'pan', 'send:<returnId>' or 'device:<deviceId>:<paramId>' (device 0 — the instrument).", true);

    /// <summary>
    /// TryParse yields null for a malformed string. This turns that into an ArgumentException that
    /// quotes the raw text. Each handler calls it once, when it runs.
    /// </summary>
    private static AutomationTarget Target(CommandArgs a) =>
        AutomationTarget.TryParse(a.String("target")) ?? throw new ArgumentException($"Invalid automation target '{a.String("target")}'.");

    /// <summary>Automation envelopes read or change without playback.</summary>
    private static void RegisterAutomation(CommandRegistry r, DawSession s)
    {
        r.Register(new CommandInfo("automation.list", "List Automation",
            "Automation envelopes of a track (0 — the master).",
            [TrackIdParam], "{ lanes: [{ target, overridden, points: [[beat, value, curve]] }], overridden }", Undoable: false), a =>
        {
            // Track id 0 stands for the master here.
            ulong id = a.Id("trackId");
            var lanes = new JsonArray();
            foreach (var lane in s.AutomationOf(id))
            {
                lanes.Add(new JsonObject
                {
                    ["target"] = lane.Target.ToString(),
                    ["overridden"] = s.IsAutomationOverridden(id, lane.Target),
                    ["points"] = new JsonArray(lane.Points.Select(p => (JsonNode?)new JsonArray(p.Beat, p.Value, p.Curve)).ToArray()),
                });
            }
            // The top-level overridden flag is the session-wide state, next to the per-lane flags.
            return new JsonObject { ["lanes"] = lanes, ["overridden"] = s.HasOverriddenAutomation };
        });
        r.Register(new CommandInfo("automation.setPoints", "Set Automation",
            "Replace all points of an envelope (empty — remove it).",
            [TrackIdParam, TargetParam, Param("points", CommandParamType.Json, "Array of [beat, value] or [beat, value, curve].", true)], "null", Undoable: true), a =>
        {
            var points = new List<AutomationPoint>();
            // A points value that is not a JSON array is rejected before anything is changed.
            foreach (var node in a.Json("points") as JsonArray ?? throw new ArgumentException("points must be an array."))
            {
                // Each entry must be an array of two or three numbers. For example, [4, 0.5]
                // becomes beat 4, value 0.5, curve 0.
                if (node is not JsonArray pair || pair.Count is < 2 or > 3)
                {
                    throw new ArgumentException("Each point is [beat, value] or [beat, value, curve].");
                }
                // Every point is parsed before SetAutomationPoints runs, so one bad entry leaves
                // the envelope untouched. An empty array is passed through, which the command
                // description treats as removing the envelope.
                points.Add(new AutomationPoint(a.NumberOf(pair[0], "beat"), a.NumberOf(pair[1], "value"), pair.Count > 2 ? a.NumberOf(pair[2], "curve") : 0));
            }
            // "Edit Automation" is the label passed along with the edit.
            s.SetAutomationPoints(a.Id("trackId"), Target(a), points, "Edit Automation");
            return null;
        });
        r.Register(new CommandInfo("automation.offsetVolume", "Offset Volume Automation",
            "Move every point of the track's volume envelope by dB (points at silence stay).",
            [TrackIdParam, Param("db", CommandParamType.Number, "Offset in dB.", true)], "{ }", Undoable: true), a =>
        {
            // The result is an empty object, not null, as the result description "{ }" promises.
            s.OffsetVolumeAutomation(a.Id("trackId"), a.Number("db"), "Offset Volume Automation");
            return new JsonObject();
        });
        r.Register(new CommandInfo("automation.addPoint", "Add Automation Point",
            "Add a breakpoint to an envelope.",
            [TrackIdParam, TargetParam, Param("beat", CommandParamType.Number, "Position in beats.", true), Param("value", CommandParamType.Number, "Value in the target's units.", true),
             Param("curve", CommandParamType.Number, "Segment shape to the next point (-1 … 1).", false)], "{ index }", Undoable: true), a =>
        {
            // curve defaults to 0. The returned index is the one AddAutomationPoint reports, which
            // is the position to use in movePoint, setCurve and removePoint.
            int index = s.AddAutomationPoint(a.Id("trackId"), Target(a), a.Number("beat"), a.Number("value"), a.Number("curve", 0));
            return new JsonObject { ["index"] = index };
        });
        r.Register(new CommandInfo("automation.movePoint", "Move Automation Point",
            "Move a breakpoint.",
            [TrackIdParam, TargetParam, Param("index", CommandParamType.Integer, "Point index.", true), Param("beat", CommandParamType.Number, "New position.", true), Param("value", CommandParamType.Number, "New value.", true)],
            "null", Undoable: true), a =>
        {
            // The point is addressed by index in the envelope, as returned by automation.list or
            // addPoint.
            s.MoveAutomationPoint(a.Id("trackId"), Target(a), a.Integer("index"), a.Number("beat"), a.Number("value"));
            return null;
        });
        r.Register(new CommandInfo("automation.setCurve", "Change Automation Curve",
            "Shape of the segment after a breakpoint.",
            [TrackIdParam, TargetParam, Param("index", CommandParamType.Integer, "Point index.", true), Param("curve", CommandParamType.Number, "-1 … 1 (0 — straight).", true)],
            "null", Undoable: true), a =>
        {
            s.SetAutomationCurve(a.Id("trackId"), Target(a), a.Integer("index"), a.Number("curve"));
            return null;
        });
        r.Register(new CommandInfo("automation.removePoint", "Delete Automation Point",
            "Delete a breakpoint.",
            [TrackIdParam, TargetParam, Param("index", CommandParamType.Integer, "Point index.", true)], "null", Undoable: true), a =>
        {
            s.RemoveAutomationPoint(a.Id("trackId"), Target(a), a.Integer("index"));
            return null;
        });
        r.Register(new CommandInfo("automation.clear", "Clear Automation",
            "Delete an envelope.",
            [TrackIdParam, TargetParam], "null", Undoable: true), a =>
        {
            s.ClearAutomation(a.Id("trackId"), Target(a));
            return null;
        });
        // Takes no arguments and is not undoable. It works on every overridden envelope at once,
        // not on one track.
        r.Register(new CommandInfo("automation.reenable", "Re-Enable Automation",
            "Envelopes overridden by manual changes take control again.",
            [], "null", Undoable: false), _ =>
        {
            s.ReEnableAutomation();
            return null;
        });
        // Arming is session state used during arrangement recording. It does not edit the project,
        // so it is not undoable.
        r.Register(new CommandInfo("automation.setArm", "Automation Arm",
            "Record control movements into envelopes during arrangement recording.",
            [Param("arm", CommandParamType.Boolean, "On or off.", true)], "null", Undoable: false), a =>
        {
            s.SetAutomationArm(a.Boolean("arm"));
            return null;
        });
    }
}
