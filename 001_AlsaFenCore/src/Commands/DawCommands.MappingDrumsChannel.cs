/*
 * Registers the modulation, MIDI mapping, Drum Rack, Drum Synth and channel strip commands with a
 * CommandRegistry, and holds helpers that parse shared arguments and serialize transport state.
 * Each Register* method takes the registry and a DawSession. It pairs a CommandInfo with a handler
 * lambda that captures the session, reads typed values from CommandArgs, calls one session method
 * and returns a JSON node, or null for commands whose result shape is "null". Shared helpers turn
 * the section name into a device id, resolve drum model names and collect clip lists, throwing
 * ArgumentException on bad input.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;
using AlsaFen.Core.Music;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>
    /// Registers the four modulator-mapping commands; every handler forwards straight to the
    /// session, which owns the mapping list and its ids.
    /// </summary>
    private static void RegisterModulation(CommandRegistry r, DawSession s)
    {
        // Read-only listing: each mapping in session order is serialized through ModulationJson,
        // so an empty project yields an empty array rather than null.
        r.Register(new CommandInfo("modulation.list", "List Modulations",
            "Modulator mappings of the project.", Array.Empty<CommandParameter>(),
            "[{ id, sourceTrackId, sourceDeviceId, targetTrackId, targetDeviceId, param, depth, target }]"),
            _ => new JsonArray(s.Modulations.Select(m => ModulationJson(s, m)).ToArray()));

        // When depth is omitted, OptionalNumber yields null and the handler falls back to 0.5; the
        // new mapping's id from AddModulation is the only field returned.
        r.Register(new CommandInfo("modulation.map", "Map Modulator",
            "Map a modulator (LFO, Envelope Follower) to a device parameter; the parameter moves around its "
                + "value by depth × the modulator output.", new List<CommandParameter>
            {
                Param("sourceTrackId", CommandParamType.Integer, "Track of the modulator (0 — the master).", true),
                Param("sourceDeviceId", CommandParamType.Integer, "Modulator device id.", true),
                Param("targetTrackId", CommandParamType.Integer, "Track of the target device (0 — the master).", true),
                Param("targetDeviceId", CommandParamType.Integer, "Target device id (0 — the instrument).", true),
                Param("param", CommandParamType.String, "Target parameter id.", true),
                Param("depth", CommandParamType.Number, "Depth, -1..1 of the parameter range (default 0.5).", false),
            }, "{ id }", Undoable: true),
            a => new JsonObject { ["id"] = s.AddModulation(a.Id("sourceTrackId"), a.Id("sourceDeviceId"),
                a.Id("targetTrackId"), a.Id("targetDeviceId"), a.String("param"), a.OptionalNumber("depth") ?? 0.5) });

        // Depth is required here and passed unchanged; any range check against -1..1 is left to
        // SetModulationDepth.
        r.Register(new CommandInfo("modulation.setDepth", "Set Modulation Depth",
            "Depth of a modulator mapping, -1..1 of the parameter range.", new List<CommandParameter>
            {
                Param("id", CommandParamType.Integer, "Mapping id.", true),
                Param("depth", CommandParamType.Number, "Depth, -1..1.", true),
            }, "null", Undoable: true),
            a => { s.SetModulationDepth(a.Id("id"), a.Number("depth")); return null; });

        // Removes by mapping id, the same id that modulation.map returned and modulation.list
        // reports.
        r.Register(new CommandInfo("modulation.unmap", "Remove Modulation",
            "Remove a modulator mapping.", new List<CommandParameter>
            {
                Param("id", CommandParamType.Integer, "Mapping id.", true),
            }, "null", Undoable: true),
            a => { s.RemoveModulation(a.Id("id")); return null; });
    }

    /// <summary>
    /// Registers the MIDI controller mapping commands; source, track and target parsing is shared
    /// through the MidiSourceParam/MidiTrackParam/MidiTargetParam descriptors and the Source,
    /// MidiTrack and MidiTarget readers.
    /// </summary>
    private static void RegisterMidiMapping(CommandRegistry r, DawSession s)
    {
        // Each mapping is cast to JsonNode so the Select produces a uniform element type for the
        // JsonArray constructor.
        r.Register(new CommandInfo("midi.listMappings", "List MIDI Mappings",
            "MIDI controller mappings of the project.", Array.Empty<CommandParameter>(),
            "[{ source, name, trackId, target, min, max }]"),
            _ => new JsonArray(s.MidiMappings.Select(m => (JsonNode)new JsonObject
            {
                // The source is emitted twice: ToString gives a form that can be parsed back as a
                // source argument, while Display is the human-readable name.
                ["source"] = m.Source.ToString(),
                ["name"] = m.Source.Display,
                ["trackId"] = m.TrackId,
                ["target"] = m.Target.ToString(),
                ["min"] = m.Min,
                ["max"] = m.Max,
            }).ToArray()));

        // Omitted min or max reach MapMidi as null, which the parameter descriptions say means the
        // control's own minimum or maximum.
        r.Register(new CommandInfo("midi.map", "Map MIDI",
            "Map a MIDI controller or note to a control (replaces other mappings of both).", new List<CommandParameter>
            {
                MidiSourceParam,
                MidiTrackParam,
                MidiTargetParam,
                Param("min", CommandParamType.Number, "Value at the controller minimum (default: the control minimum).", false),
                Param("max", CommandParamType.Number, "Value at the controller maximum (default: the control maximum).", false),
            }, "null", Undoable: true),
            a => { s.MapMidi(Source(a), MidiTrack(a), MidiTarget(a), a.OptionalNumber("min"), a.OptionalNumber("max")); return null; });

        // Both bounds are required here, unlike midi.map, and swapping them (min greater than max)
        // inverts the controller's direction.
        r.Register(new CommandInfo("midi.setMappingRange", "Set MIDI Mapping Range",
            "Range a mapped controller moves through (min > max — inverted).", new List<CommandParameter>
            {
                MidiSourceParam,
                Param("min", CommandParamType.Number, "Value at the controller minimum.", true),
                Param("max", CommandParamType.Number, "Value at the controller maximum.", true),
            }, "null", Undoable: true),
            a => { s.SetMidiMappingRange(Source(a), a.Number("min"), a.Number("max")); return null; });

        // Only the source identifies the mapping to drop, since a source maps to at most one
        // control.
        r.Register(new CommandInfo("midi.unmap", "Remove MIDI Mapping",
            "Remove the mapping of a MIDI source.",
            new List<CommandParameter> { MidiSourceParam }, "null", Undoable: true),
            a => { s.UnmapMidi(Source(a)); return null; });

        // Registered without Undoable, so toggling map mode is not recorded as an edit.
        r.Register(new CommandInfo("midi.setMapMode", "MIDI Map Mode",
            "In map mode, controllers do not move controls; a selected control is mapped to the next controller "
                + "moved.", new List<CommandParameter>
            {
                Param("on", CommandParamType.Boolean, "On or off.", true),
            }, "null"),
            a => { s.SetMidiMapMode(a.Boolean("on")); return null; });

        // Learn is also not undoable; the mapping is made later, when the session sees the next
        // controller or note.
        r.Register(new CommandInfo("midi.learn", "MIDI Learn",
            "Map the next controller moved (or note played) to a control; turns on map mode.", new List<CommandParameter>
            {
                MidiTrackParam,
                MidiTargetParam,
            }, "null"),
            a => { s.StartMidiLearn(MidiTrack(a), MidiTarget(a)); return null; });
    }

    /// <summary>The pad (0…15, notes 36…51) parameter of the Drum Rack commands.</summary>
    private static CommandParameter PadParam => Param("pad", CommandParamType.Integer,
        "Pad 0…15 (notes 36…51, C1…D#2).", true);

    /// <summary>
    /// Registers the Drum Rack pad commands and the Drum Synth model commands; pad numbers are
    /// passed unchecked to the session methods.
    /// </summary>
    private static void RegisterDrumRack(CommandRegistry r, DawSession s)
    {
        // Always returns sixteen entries, one per pad, even when the track has no Drum Rack.
        r.Register(new CommandInfo("drumrack.pads", "Drum Rack Pads",
            "Pads of the track's Drum Rack.", new List<CommandParameter> { TrackIdParam },
            "[{ pad, note, sample, synth, name }]"),
            a =>
            {
                // An unknown track id fails the command with ArgumentException instead of
                // returning an empty list.
                var track = s.Project.FindTrack(a.Id("trackId")) ?? throw new ArgumentException("Unknown track id.");
                // Only an instrument whose Type is exactly "drumrack" counts; any other instrument
                // leaves rack null, so every pad is reported with null sample, synth and name.
                var rack = track.Instrument is {Type: "drumrack"} direct ? direct : null;
                return new JsonArray(Enumerable.Range(0, 16).Select(pad =>
                {
                    // The null-conditional call keeps sample null for a non-rack track without
                    // calling PadSample.
                    var sample = rack?.PadSample(pad);
                    // The synth model of a pad is read from the rack's parameters through
                    // DrumSynthLayout, not stored on the pad itself.
                    var synth = rack == null ? null : DrumSynthLayout.PadModel(rack.Param, pad);
                    return (JsonNode)new JsonObject
                    {
                        // The note is derived from the pad index: pad 0 is note 36 and pad 15 is
                        // note 51, so pad 5 reports note 41.
                        ["pad"] = pad,
                        ["note"] = 36 + pad,
                        ["sample"] = sample,
                        ["synth"] = synth?.Name,
                        // the synth's name, else the sample's name, else null
                        ["name"] = synth?.Name ?? (sample == null ? null : Path.GetFileNameWithoutExtension(sample)),
                    };
                }).ToArray());
            });

        // Loading a sample may create a Drum Rack on the track; that creation is part of the same
        // undoable step.
        r.Register(new CommandInfo("drumrack.loadPad", "Load Pad",
            "Put an audio file on a pad (the track gets a Drum Rack if needed).", new List<CommandParameter>
            {
                TrackIdParam,
                PadParam,
                Param("path", CommandParamType.String, "Audio file.", true),
            }, "null", Undoable: true),
            a => { s.LoadPadSample(a.Id("trackId"), a.Integer("pad"), a.String("path")); return null; });

        // Optional arguments become null when absent, and the model is only resolved when given,
        // so an unknown model name throws only if it was actually supplied.
        r.Register(new CommandInfo("drumrack.setPadSynth", "Set Pad Synth",
            "Put a synthesized drum on a pad, replacing its sample (the track gets a Drum Rack if needed).", new List<CommandParameter>
            {
                TrackIdParam,
                PadParam,
                Param("model", CommandParamType.String, "Model name (see drumsynth.models). Default: the preset's, or Round Kick.", false),
                Param("preset", CommandParamType.String, "A Drum Synth preset id to start from.", false),
                Param("deviceId", CommandParamType.Integer, "Branch Drum Rack; default the track's instrument.", false),
            }, "null", Undoable: true),
            a => { s.SetPadSynth(a.Id("trackId"), a.Integer("pad"),
                a.Has("model") ? DrumModelArg(a) : null, a.Has("preset") ? a.String("preset") : null,
                a.Has("deviceId") ? a.Id("deviceId") : null); return null; });

        // Unlike drumrack.setPadSynth, the device id defaults to 0 rather than null; the pad stays
        // null when omitted, which selects a Drum Synth device instead of a rack pad.
        r.Register(new CommandInfo("drumsynth.setModel", "Set Drum Model",
            "Change the model of a Drum Synth or of a synth pad; its own control and "
                + "Color start from the model's values.", new List<CommandParameter>
            {
                TrackIdParam,
                Param("model", CommandParamType.String, "Model name (see drumsynth.models).", true),
                Param("deviceId", CommandParamType.Integer, "Device; default the track's instrument.", false),
                Param("pad", CommandParamType.Integer, "Drum Rack pad 0…15; leave out for a Drum Synth device.", false),
            }, "null", Undoable: true),
            a => { s.SetDrumSynthModel(a.Id("trackId"),
                DrumModelArg(a), a.Has("deviceId") ? a.Id("deviceId") : 0L, a.Has("pad") ? a.Integer("pad") : null); return null; });

        // Lists DrumSynthLayout.Models in their stored order; the index field is what the model
        // enumeration carries.
        r.Register(new CommandInfo("drumsynth.models", "Drum Synth Models",
            "The models of Drum Synth with their drum type and own control.", Array.Empty<CommandParameter>(),
            "[{ index, name, kind, control }]"),
            _ => new JsonArray(DrumSynthLayout.Models.Select(m => (JsonNode)new JsonObject
            {
                // Kind is turned into a display name by KindName rather than emitted as its raw
                // value.
                ["index"] = m.Index,
                ["name"] = m.Name,
                ["kind"] = DrumSynthLayout.KindName(m.Kind),
                ["control"] = m.Control,
            }).ToArray()));

        // Clearing removes either content type, sample or synth, from the pad.
        r.Register(new CommandInfo("drumrack.clearPad", "Clear Pad",
            "Remove the sample or synthesized drum of a pad.",
            new List<CommandParameter> { TrackIdParam, PadParam }, "null", Undoable: true),
            a => { s.ClearPad(a.Id("trackId"), a.Integer("pad")); return null; });

        // Moving is a swap, so the destination pad's content ends up on the source pad rather than
        // being lost.
        r.Register(new CommandInfo("drumrack.movePad", "Move Pad", "Swap two pads (samples and settings).",
            new List<CommandParameter>
            {
                TrackIdParam,
                Param("from", CommandParamType.Integer, "Pad 0…15.", true),
                Param("to", CommandParamType.Integer, "Pad 0…15.", true),
            }, "null", Undoable: true),
            a => { s.SwapPads(a.Id("trackId"), a.Integer("from"), a.Integer("to")); return null; });
    }

    /// <summary>
    /// Resolves the required "model" argument by name; an unknown name throws ArgumentException
    /// quoting the name.
    /// </summary>
    private static DrumSynthModel DrumModelArg(CommandArgs a)
        => DrumSynthLayout.Find(a.String("model")) ?? throw new ArgumentException("Unknown drum model: " + a.String("model"));

    /// <summary>The section parameter of the channel strip commands: 'pre' or 'strip'.</summary>
    private static CommandParameter SectionParam => Param("section", CommandParamType.String,
        "'pre' (gain, phase, low/high cut) or 'strip' (gate, compressor, EQ, saturation, limiter).", true);

    /// <summary>The device id of a channel strip section.</summary>
    private static ulong Section(CommandArgs a) => a.String("section") switch
    {
        "pre" => ulong.MaxValue - 1,
        "strip" => ulong.MaxValue - 2,
        var s => throw new ArgumentException($"Unknown channel section '{s}'."),
    };

    /// <summary>
    /// Registers the channel strip section commands and the channel preset commands.
    /// </summary>
    private static void RegisterChannel(CommandRegistry r, DawSession s)
    {
        // Reports every parameter of one section with its live value, plus the section's bypass
        // state.
        r.Register(new CommandInfo("channel.params", "Channel Strip Parameters",
            "Parameters of a channel strip section with current values.",
            new List<CommandParameter> { TrackIdParam, SectionParam },
            "{ bypass, params: [{ id, name, unit, min, max, default, value, options }] }"),
            a =>
            {
                // The track id is read once and reused for every parameter lookup below.
                var track = a.Id("trackId");
                // Section throws on any name other than 'pre' or 'strip', so a bad section fails
                // before any parameters are read.
                ulong device = Section(a);
                var args = new JsonArray();
                // Each parameter's current value comes from a separate GetDeviceParam call rather
                // than from the descriptor's default.
                foreach (var p in s.DeviceParameters(track, device))
                    args.Add(new JsonObject
                    {
                        ["id"] = p.Id,
                        ["name"] = p.Name,
                        ["unit"] = p.Unit,
                        ["min"] = p.Min,
                        ["max"] = p.Max,
                        ["default"] = p.DefaultValue,
                        ["value"] = s.GetDeviceParam(track, device, p.Id),
                        ["options"] = p.EnumLabels.Count > 0 ? new JsonArray(p.EnumLabels.Select(l => (JsonNode)l).ToArray()) : null,
                    });
                // Bypass is read from the track's channel object rather than through the parameter
                // API.
                return new JsonObject
                {
                    ["bypass"] = s.ChannelOf(track).Get(device).Bypass,
                    ["params"] = args,
                };
            });

        // Value is passed in the parameter's own units; the example in the description is the form
        // the section and param arguments take.
        r.Register(new CommandInfo("channel.setParam", "Set Channel Strip Parameter",
            "Set a parameter of the channel strip (e.g. strip / eq2_gain).",
            new List<CommandParameter>
            {
                TrackIdParam, SectionParam,
                Param("param", CommandParamType.String, "Parameter id (see channel.params).", true),
                Param("value", CommandParamType.Number, "Value in the parameter's units.", true),
            }, "null", Undoable: true),
            a => { s.SetDeviceParam(a.Id("trackId"), Section(a), a.String("param"), a.Number("value")); return null; });

        // Bypass uses the same section-to-device mapping as the parameter commands, so it applies
        // to one section only.
        r.Register(new CommandInfo("channel.setBypass", "Bypass Channel Strip",
            "Bypass a channel strip section.",
            new List<CommandParameter> { TrackIdParam, SectionParam, Param("bypass", CommandParamType.Boolean, "Bypassed.", true) }, "null", Undoable: true),
            a => { s.SetDeviceBypass(a.Id("trackId"), Section(a), a.Boolean("bypass")); return null; });

        // Lists saved preset names and marks which one new channels receive.
        r.Register(new CommandInfo("channel.presets", "Channel Presets",
            "Saved channel chain presets (channel strip and inserts).", Array.Empty<CommandParameter>(),
            "[{ name, default }]"),
            _ =>
            {
                // The default name is read once; a name is flagged only when it equals it, so no
                // entry is flagged when no default is set.
                var defaultName = s.ChannelPresets.DefaultName;
                // The names come from the preset store's List in its own order.
                return new JsonArray(s.ChannelPresets.List().Select(n => (JsonNode)new JsonObject
                {
                    ["name"] = n,
                    ["default"] = n == defaultName,
                }).ToArray());
            });

        // An absent default flag means false; because && short-circuits, Boolean("default") is
        // only read when the argument exists.
        r.Register(new CommandInfo("channel.savePreset", "Save Channel Preset",
            "Save the channel chain (channel strip and inserts) as a preset.", new List<CommandParameter>
            {
                TrackIdParam,
                Param("name", CommandParamType.String, "Preset name.", true),
                Param("default", CommandParamType.Boolean, "New channels get this preset.", false),
            }, "null"),
            a => { s.SaveChannelPreset(a.Id("trackId"), a.String("name"), a.Has("default") && a.Boolean("default")); return null; });

        // Loading replaces both the strip and the inserts and is undoable, while saving and
        // deleting presets are not.
        r.Register(new CommandInfo("channel.loadPreset", "Load Channel Preset",
            "Replace the channel strip and inserts with a preset.",
            new List<CommandParameter> { TrackIdParam, Param("name", CommandParamType.String, "Preset name.", true) }, "null", Undoable: true),
            a => { s.LoadChannelPreset(a.Id("trackId"), a.String("name")); return null; });

        // Only the strip is set, the inserts stay, and timing comes from the tempo at the current
        // play position.
        r.Register(new CommandInfo("channel.loadFactoryPreset", "Load Factory Channel Preset",
            "Set the channel strip from a factory preset for a role and a key (e.g. Kick F, "
                + "Hi-Hat), timed to the tempo at the play position; the inserts stay.",
            new List<CommandParameter> { TrackIdParam,
                Param("id", CommandParamType.String, "Preset id, e.g. factory:channel/kick-f (channel.factoryPresets lists them).", true) }, "null", Undoable: true),
            a => { s.LoadFactoryChannelPreset(a.Id("trackId"), a.String("id")); return null; });

        // Filters the static factory preset table, optionally by role.
        r.Register(new CommandInfo("channel.factoryPresets", "Factory Channel Presets",
            "The factory channel-strip presets: role (Kick, Bass, Snare/Clap, Hi-Hat, Lead, "
                + "Pad, FX) and key (null for Hi-Hat and FX); they load at the project tempo.",
            new List<CommandParameter>
            {
                Param("role", CommandParamType.String, "Kick, Bass, Snare/Clap, Hi-Hat, Lead, Pad or FX (default all).", false),
            }, "[{ id, name, role, key }]"),
            a =>
            {
                // A missing role becomes null, which the filter below treats as no filtering.
                var role = a.Has("role") ? a.String("role") : null;
                // Role matching ignores case, so "kick" and "Kick" select the same presets.
                var presets = FactoryChannelPresets.All
                    .Where(p => role == null || string.Equals(p.Role, role, StringComparison.OrdinalIgnoreCase));
                return new JsonArray(presets.Select(p => (JsonNode)new JsonObject
                {
                    // Keys below zero mark presets without a key and become JSON null; others
                    // index TempoKeyTables.Keys, and the JsonNode cast lets both branches share a
                    // type.
                    ["id"] = p.Id,
                    ["name"] = p.Name,
                    ["role"] = p.Role,
                    ["key"] = p.Key < 0 ? null : (JsonNode)TempoKeyTables.Keys[p.Key],
                }).ToArray());
            });

        // Omitting name passes null, which clears the default so new channels get no preset.
        r.Register(new CommandInfo("channel.setDefaultPreset", "Default Channel Preset",
            "Preset new channels get (omit name — none).",
            new List<CommandParameter> { Param("name", CommandParamType.String, "Preset name.", false) }, "null"),
            a => { s.SetDefaultChannelPreset(a.Has("name") ? a.String("name") : null); return null; });

        // Deletes by name only; it is not undoable.
        r.Register(new CommandInfo("channel.deletePreset", "Delete Channel Preset",
            "Delete a saved channel preset.", new List<CommandParameter>
            {
                Param("name", CommandParamType.String, "Preset name.", true),
            }, "null"),
            a => { s.DeleteChannelPreset(a.String("name")); return null; });

        // Resets a single section, chosen the same way as in channel.params.
        r.Register(new CommandInfo("channel.reset", "Reset Channel Strip",
            "Reset a channel strip section to its defaults.",
            new List<CommandParameter> { TrackIdParam, SectionParam }, "null", Undoable: true),
            a => { s.ResetChannelDevice(a.Id("trackId"), Section(a)); return null; });
    }

    /// <summary>
    /// Returns the (trackId, clipId) pairs a clip command acts on, taken either from an explicit
    /// "clips" argument or from the current selection.
    /// </summary>
    private static List<(ulong TrackId, ulong ClipId)> ClipList(CommandArgs a, DawSession s)
    {
        // Without a "clips" argument the session's selection is used, and an empty selection is an
        // error rather than a no-op.
        if (!a.Has("clips"))
        {
            // The check uses Count <= 0, so zero selected clips throws.
            if (s.SelectedClips.Count <= 0)
                throw new ArgumentException("No clips are selected.");
            // ToList copies the selection, so later changes to the selection do not alter the
            // returned list.
            return s.SelectedClips.ToList();
        }

        // An explicit empty array passes through and yields an empty list; only a missing argument
        // falls back to the selection.
        var list = new List<(ulong, ulong)>();
        // Anything other than a JSON array, including an object or a number, throws.
        var raw = a.Json("clips") as JsonArray ?? throw new ArgumentException("clips must be an array.");
        foreach (var item in raw)
        {
            // Each element must be a two-element array; for example [[3, 7], [3, 9]] yields (3, 7)
            // and (3, 9).
            if (item is not JsonArray pair || pair.Count != 2)
                throw new ArgumentException("Each clip is [trackId, clipId].");
            // NumberOf reads each number under the given name for error messages, and the result
            // is cast to ulong.
            list.Add(((ulong)a.NumberOf(pair[0], "trackId"), (ulong)a.NumberOf(pair[1], "clipId")));
        }
        return list;
    }

    /// <summary>
    /// Builds the transport snapshot, adding a bar and beat-in-bar position derived from the
    /// absolute beat.
    /// </summary>
    internal static JsonObject TransportJson(TransportState t)
    {
        // The time signature is rebuilt from the state's numerator and denominator, so the bar
        // position follows the current meter.
        var signature = new TimeSignature(t.Numerator, t.Denominator);
        // FromBeats splits the absolute beat into a bar and a beat within that bar under this
        // signature.
        var bar = MusicalPosition.FromBeats(t.Beat, signature);
        // The raw beat and the derived bar/beatInBar are both sent, and the loop fields are
        // grouped in a nested object.
        return new JsonObject
        {
            ["playing"] = t.Playing,
            ["recording"] = t.Recording,
            ["countingIn"] = t.CountingIn,
            ["clockBeat"] = t.ClockBeat,
            ["timelineRevision"] = t.TimelineRevision,
            ["beat"] = t.Beat,
            ["bar"] = bar.Bar,
            ["beatInBar"] = bar.Beat,
            ["seconds"] = t.Seconds,
            ["tempo"] = t.Tempo,
            ["numerator"] = t.Numerator,
            ["denominator"] = t.Denominator,
            ["loop"] = new JsonObject
            {
                ["enabled"] = t.LoopEnabled,
                ["start"] = t.LoopStart,
                ["end"] = t.LoopEnd,
            },
        };
    }
}
