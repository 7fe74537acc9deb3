/*
 * Registers the commands that edit rack branches: adding MIDI effects and instruments to a branch,
 * loading and swapping branch samples and pads, switching a rack between parallel and serial, and
 * adding, zoning, fading, renaming, assigning and deleting branches. Each handler reads ids and
 * values from the command arguments and passes them unchanged to one session method. It then
 * returns null, or a small object carrying the id that was created or kept. The file also defines
 * PresetParam, an optional preset argument, and ApplyOptionalPreset, which loads that preset into
 * a device only when a non-empty id was given.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Commands;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    /// <summary>
    /// Expression-bodied, so each access builds a new optional CommandParameter through Param
    /// instead of sharing one instance.
    /// </summary>
    static CommandParameter PresetParam =>
        Param(
            "preset",
            CommandParamType.String,
            "Preset id to load right away (see device.presets).",
            false
        );

    /// <summary>
    /// Needs the track and device ids of a device that already exists, because it hands them
    /// straight to ApplyDevicePreset.
    /// </summary>
    static void ApplyOptionalPreset(CommandArgs a, DawSession s, ulong trackId, ulong deviceId)
    {
        // The property pattern requires a non-null string of length at least 1, so an absent
        // preset or "" loads nothing and an id like "warm" is applied.
        if (a.Has("preset") && a.String("preset") is { Length: > 0 } preset)
            s.ApplyDevicePreset(trackId, deviceId, preset);
    }

    static void RegisterRackChains(CommandRegistry r, DawSession s)
    {
        // Marked AllowInScripts = true, unlike the plug-in commands. A missing name becomes null,
        // and the response carries the device id returned by AddRackChainMidiEffect.
        r.Register(
            new(
                "rack.addChainMidiEffect",
                "Add Branch MIDI Effect",
                "Insert a built-in MIDI effect before the branch instrument, after its zone.",
                [
                    TrackIdParam,
                    Param("rackId", CommandParamType.Integer, "Instrument rack."),
                    Param("chainId", CommandParamType.Integer, "Branch."),
                    Param("type", CommandParamType.String, "MIDI effect type."),
                    Param("name", CommandParamType.String, "Display name.", false),
                ],
                "{ deviceId }",
                Undoable: true
            )
            {
                AllowInScripts = true,
            },
            a =>
                new JsonObject
                {
                    ["deviceId"] = s.AddRackChainMidiEffect(
                        a.Id("trackId"),
                        a.Id("rackId"),
                        a.Id("chainId"),
                        a.String("type"),
                        a.Has("name") ? a.String("name") : null
                    ),
                }
        );
        // One call both sets and clears the branch instrument: the type description says an empty
        // string clears it. This is left to SetRackChainInstrument.
        r.Register(
            new(
                "rack.setChainInstrument",
                "Set Branch Instrument",
                "Set or clear one instrument in a parallel MIDI rack branch.",
                [
                    TrackIdParam,
                    Param("rackId", CommandParamType.Integer, "Rack."),
                    Param("chainId", CommandParamType.Integer, "Branch."),
                    Param("type", CommandParamType.String, "Instrument type, or empty to clear."),
                    Param("name", CommandParamType.String, "Display name.", false),
                    Param(
                        "isolated",
                        CommandParamType.Boolean,
                        "External instrument only: run it in a separate process from the start.",
                        false
                    ),
                ],
                "{ deviceId }",
                Undoable: true
            ),
            a =>
            {
                // Isolated is true only when the argument is present and true, so leaving it out
                // runs the instrument without isolation. A missing name is sent as null.
                var result = new JsonObject
                {
                    ["deviceId"] = s.SetRackChainInstrument(
                        a.Id("trackId"),
                        a.Id("rackId"),
                        a.Id("chainId"),
                        a.String("type"),
                        a.Has("name") ? a.String("name") : null,
                        a.Has("isolated") && a.Boolean("isolated")
                    ),
                };
                // The response carries whatever device id SetRackChainInstrument returns.
                return result;
            }
        );
        // Shares LoadBranchSample with the pad command, and the last argument tells the two apart:
        // null here for a Sampler, a pad index there for a Drum Rack.
        r.Register(
            new(
                "device.loadInstrumentSample",
                "Load Branch Sample",
                "Load a sample in an addressed branch Sampler.",
                [
                    TrackIdParam,
                    Param("deviceId", CommandParamType.Integer, "Instrument."),
                    Param("path", CommandParamType.String, "Audio file."),
                ],
                "null",
                Undoable: true
            ),
            a =>
            {
                // The null pad argument is what makes this a Sampler load, not a Drum Rack pad
                // load.
                s.LoadBranchSample(
                    a.Id("trackId"),
                    a.Id("deviceId"),
                    a.String("path"),
                    null
                );
                return null;
            }
        );
        // The pad index is passed unchecked, so the 0..15 range and the empty-path clear rely on
        // LoadBranchSample.
        r.Register(
            new(
                "device.loadInstrumentPad",
                "Load Branch Pad",
                "Load/clear one branch Drum Rack pad.",
                [
                    TrackIdParam,
                    Param("deviceId", CommandParamType.Integer, "Instrument."),
                    Param("pad", CommandParamType.Integer, "Pad0..15."),
                    Param("path", CommandParamType.String, "File, empty to clear."),
                ],
                "null",
                Undoable: true
            ),
            a =>
            {
                // Passing a.Integer("pad") instead of null selects the Drum Rack pad path of the
                // same session method.
                s.LoadBranchSample(
                    a.Id("trackId"),
                    a.Id("deviceId"),
                    a.String("path"),
                    a.Integer("pad")
                );
                return null;
            }
        );
        // From and to are sent in the given order. Both are plain integers and are not compared or
        // range-checked here.
        r.Register(
            new(
                "device.swapInstrumentPads",
                "Swap Branch Pads",
                "Swap samples and parameters of two branch Drum Rack pads.",
                [
                    TrackIdParam,
                    Param("deviceId", CommandParamType.Integer, "Instrument."),
                    Param("from", CommandParamType.Integer, "Pad."),
                    Param("to", CommandParamType.Integer, "Pad."),
                ],
                "null",
                Undoable: true
            ),
            a =>
            {
                s.SwapBranchPads(
                    a.Id("trackId"),
                    a.Id("deviceId"),
                    a.Integer("from"),
                    a.Integer("to")
                );
                return null;
            }
        );
        // Shared definitions for the remaining registrations. This rackId is described as a rack
        // controller, while the earlier commands define their own rackId inline with other
        // wording.
        var rackId = Param("rackId", CommandParamType.Integer, "Rack controller.");
        var chainId = Param("chainId", CommandParamType.Integer, "Chain mixer.");
        // A single Boolean picks the direction. The description says switching to serial removes
        // mixers and merges effects, and Undoable lets that be reversed.
        r.Register(
            new(
                "rack.setParallel",
                "Parallel Rack",
                "Split audio effects into branches; converting to serial removes mixers and merges effects.",
                [TrackIdParam, rackId, Param("parallel", CommandParamType.Boolean, "Parallel.")],
                "null",
                Undoable: true
            ),
            a =>
            {
                s.SetRackParallel(a.Id("trackId"), a.Id("rackId"), a.Boolean("parallel"));
                return null;
            }
        );
        // Name is optional and sent as null when absent. The new branch's id comes back as chainId
        // for later zone, rename and assign calls.
        r.Register(
            new(
                "rack.addChain",
                "Add Rack Chain",
                "Add an empty muted branch.",
                [
                    TrackIdParam,
                    rackId,
                    Param("name", CommandParamType.String, "Name.", false),
                ],
                "{ chainId }",
                Undoable: true
            ),
            a =>
                new JsonObject
                {
                    ["chainId"] = s.AddRackChain(
                        a.Id("trackId"),
                        a.Id("rackId"),
                        a.Has("name") ? a.String("name") : null
                    ),
                }
        );
        // All four bounds are inclusive and passed unchecked. For example keyLow 36 and keyHigh 47
        // cover 12 keys, and velocityLow 1 with velocityHigh 127 lets every note-on through.
        r.Register(
            new(
                "rack.setChainZone",
                "Set Branch MIDI Zone",
                "Inclusive note/velocity zone after common MIDI FX; releases and controllers always pass.",
                [
                    TrackIdParam,
                    rackId,
                    chainId,
                    Param("keyLow", CommandParamType.Integer, "Lowest MIDI key 0..127."),
                    Param("keyHigh", CommandParamType.Integer, "Highest MIDI key 0..127."),
                    Param("velocityLow", CommandParamType.Integer, "Lowest velocity 1..127."),
                    Param("velocityHigh", CommandParamType.Integer, "Highest velocity 1..127."),
                ],
                "null",
                Undoable: true
            )
            {
                AllowInScripts = true,
            },
            a =>
            {
                s.SetRackChainZoneBounds(
                    a.Id("trackId"),
                    a.Id("rackId"),
                    a.Id("chainId"),
                    a.Integer("keyLow"),
                    a.Integer("keyHigh"),
                    a.Integer("velocityLow"),
                    a.Integer("velocityHigh")
                );
                return null;
            }
        );
        // The four fade widths are passed unchanged to SetRackChainZoneFades. With a key range of
        // 36..47, which spans 11 semitones, key fades of 4 and 4 together take 8 semitones of that
        // range.
        r.Register(
            new(
                "rack.setChainZoneFades",
                "Set Branch Zone Fades",
                "Linear attack velocity fades inside note/velocity ranges. Each fade pair must fit its range.",
                [
                    TrackIdParam,
                    rackId,
                    chainId,
                    Param("keyFadeLow", CommandParamType.Integer, "Lower key fade in semitones."),
                    Param("keyFadeHigh", CommandParamType.Integer, "Upper key fade in semitones."),
                    Param("velocityFadeLow", CommandParamType.Integer, "Lower velocity fade."),
                    Param("velocityFadeHigh", CommandParamType.Integer, "Upper velocity fade."),
                ],
                "null",
                Undoable: true
            )
            {
                AllowInScripts = true,
            },
            a =>
            {
                s.SetRackChainZoneFades(
                    a.Id("trackId"),
                    a.Id("rackId"),
                    a.Id("chainId"),
                    a.Integer("keyFadeLow"),
                    a.Integer("keyFadeHigh"),
                    a.Integer("velocityFadeLow"),
                    a.Integer("velocityFadeHigh")
                );
                return null;
            }
        );
        r.Register(
            new(
                "rack.renameChain",
                "Rename Chain",
                "Rename a branch.",
                [TrackIdParam, rackId, chainId, Param("name", CommandParamType.String, "Name.")],
                "null",
                Undoable: true
            ),
            a =>
            {
                // Only the name changes. The branch keeps its id, so calls that stored chainId
                // keep working.
                s.RenameRackChain(a.Id("trackId"), a.Id("rackId"), a.Id("chainId"), a.String("name"));
                return null;
            }
        );
        r.Register(
            new(
                "rack.assignChain",
                "Assign Effect to Chain",
                "Move an effect or complete child rack into a branch; MIDI effects require an instrument rack. Retain ids and mappings.",
                [TrackIdParam, rackId, chainId, Param("deviceId", CommandParamType.Integer, "Effect or child rack controller.")],
                "{ deviceId }",
                Undoable: true
            ),
            a =>
            {
                // The device keeps its id when it moves into the branch, as the description says,
                // so the response simply echoes the deviceId the caller passed in.
                s.AssignRackChain(a.Id("trackId"), a.Id("rackId"), a.Id("chainId"), a.Id("deviceId"));
                return new JsonObject { ["deviceId"] = a.Id("deviceId") };
            }
        );
        r.Register(
            new(
                "rack.deleteChain",
                "Delete Chain",
                "Delete the branch and its effects. Undo restores settings.",
                [TrackIdParam, rackId, chainId],
                "null",
                Undoable: true
            ),
            a =>
            {
                // Undoable, and the description says undo restores the branch settings together
                // with the removed effects.
                s.DeleteRackChain(a.Id("trackId"), a.Id("rackId"), a.Id("chainId"));
                return null;
            }
        );
    }
}
