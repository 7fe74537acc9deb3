/*
 * Builds the command registry that maps stable dotted operation ids to handlers working on one
 * DawSession. CreateRegistry creates the registry and then calls a fixed sequence of Register
 * methods, each adding the commands of one feature area; a few commands are registered inline
 * between them. Each command pairs a descriptor with a handler lambda; the descriptor holds the
 * id, title, description, typed parameters, optional result shape and flags such as
 * AllowInScripts. The handler reads its arguments, calls the captured session or a controller, and
 * returns a JSON result or null. Bad input is rejected by throwing ArgumentException before the
 * session is changed.
 */
using AlsaFen.Core.Controllers;
using AlsaFen.Core.Model;
using AlsaFen.Core.Plugins;
using System.Text.Json.Nodes;

namespace AlsaFen.Core.Commands;

/// <summary>
/// Registers <see cref="DawSession"/> commands under stable dotted ids, with
/// named typed parameters.
/// </summary>
public static partial class DawCommands
{
    /// <summary>
    /// Adds the scale and chord-track commands. Each handler captures the session s, so all of them
    /// read and change the same project.
    /// </summary>
    static void RegisterChords(CommandRegistry r, DawSession s)
    {
        r.Register(
            new("song.setScale", "Set Scale",
                "Project scale from the root note (major, minor, dorian, phrygian, lydian, mixolydian, locrian, harmonicMinor, melodicMinor, majorPentatonic, minorPentatonic, blues, chromatic).",
                [Param("scale", CommandParamType.String, "Scale name.")]),
            args =>
            {
                // The scale name is parsed here rather than in the session, so an unknown name
                // throws before SetScale runs and the project scale stays as it was.
                if (!MusicalScale.TryParse(args.String("scale"), out var scale))
                {
                    throw new ArgumentException("Unknown scale.");
                }

                s.SetScale(scale);
                // A null result means the command returns no payload to the caller.
                return null;
            });
        // Takes a single boolean and hands it straight to the session. All highlighting and
        // snapping of notes follow from the session's scale-mode flag.
        r.Register(
            new("song.setScaleMode", "Scale Mode",
                "Highlight the project scale in the note editor and snap drawn, moved and transposed notes to it.",
                [Param("enabled", CommandParamType.Boolean, "On or off.")]),
            args =>
            {
                s.SetScaleMode(args.Boolean("enabled"));
                return null;
            });

        // Read-only listing that is not offered to scripts. Each chord is turned into JSON by
        // ChordJson together with the project, which lets the output include fields that depend on
        // the project, such as arrangement-time positions.
        r.Register(
            new("chord.list", "List Chords",
                "Chords of the chord track in arrangement time.",
                [],
                "[{ id, start, length, symbol, root, quality, bass, pitchClasses }]") { AllowInScripts = false },
            _ => new JsonArray([.. s.Project.Chords.Select(c => ChordJson(c, s.Project))]));

        // Lists only the names of the preset progressions. A name from this list is what
        // chord.generate accepts as its progression argument.
        r.Register(
            new("chord.progressions", "Chord Progressions",
                "Names of the ready-made progressions for chord.generate.",
                [],
                "[string]") { AllowInScripts = false },
            _ => new JsonArray([.. ChordProgressions.Presets.Select(p => (JsonNode?)JsonValue.Create(p.Name))]));

        // When length is omitted it falls back to 4.0. For example, symbol Am7 with start 8 and no
        // length becomes AddChord(8, 4.0, "Am7"). The id that AddChord returns is wrapped as { id
        // }.
        r.Register(
            new("chord.add", "Add Chord",
                "Add a chord to the chord track; overlapped chords are trimmed or split.",
                [
                    Param("symbol", CommandParamType.String, "Chord symbol: C, Am7, F#dim, Bbmaj7, Dsus4, C/E."),
                    Param("start", CommandParamType.Number, "Start beat."),
                    Param("length", CommandParamType.Number, "Length in beats; default 4.", required: false),
                ],
                "{ id }"),
            args => new JsonObject
            {
                ["id"] = s.AddChord(args.Number("start"), args.OptionalNumber("length") ?? 4.0, args.String("symbol")),
            });

        r.Register(
            new("chord.edit", "Edit Chord",
                "Change the symbol, start or length of a chord.",
                [
                    Param("id", CommandParamType.Integer, "Chord id."),
                    Param("symbol", CommandParamType.String, "Chord symbol.", required: false),
                    Param("start", CommandParamType.Number, "Start beat.", required: false),
                    Param("length", CommandParamType.Number, "Length.", required: false),
                ]),
            args =>
            {
                // Each optional field reaches EditChord as null when it is absent. A symbol is
                // read only when Has reports it, so a call with just id and start changes nothing
                // but the start.
                s.EditChord(args.Id("id"), args.Has("symbol") ? args.String("symbol") : null, args.OptionalNumber("start"), args.OptionalNumber("length"));
                return null;
            });

        r.Register(
            new("chord.delete", "Delete Chord",
                "Remove a chord from the chord track.",
                [Param("id", CommandParamType.Integer, "Chord id.")]),
            args =>
            {
                s.DeleteChord(args.Id("id"));
                return null;
            });

        // The defaults span the whole track: start 0 and end positive infinity. For example, start
        // 16 with no end clears every chord that starts at beat 16 or later. The count returned by
        // ClearChords is reported as removed.
        r.Register(
            new("chord.clear", "Clear Chords",
                "Remove the chords that start in a range (default: all).",
                [
                    Param("start", CommandParamType.Number, "From beat; default 0.", required: false),
                    Param("end", CommandParamType.Number, "To beat; default the end.", required: false),
                ],
                "{ removed }"),
            args => new JsonObject
            {
                ["removed"] = s.ClearChords(args.OptionalNumber("start") ?? 0.0, args.OptionalNumber("end") ?? double.PositiveInfinity),
            });

        // With no arguments the call becomes GenerateChords(0.0, 4, 4.0, null, 1, null). A missing
        // progression selects the seeded random path, and a missing sevenths flag stays null
        // rather than false. The same seed therefore gives the same random progression. Every
        // returned id is converted to a JSON node to fill the ids array.
        r.Register(
            new("chord.generate", "Generate Chords",
                "Write a chord progression in the project scale: a ready-made progression (chord.progressions) or, without one, a seeded random diatonic progression. Overlapped chords are replaced.",
                [
                    Param("start", CommandParamType.Number, "Start beat; default 0.", required: false),
                    Param("count", CommandParamType.Integer, "Number of chords; default 4.", required: false),
                    Param("beatsPerChord", CommandParamType.Number, "Chord length in beats; default 4.", required: false),
                    Param("progression", CommandParamType.String, "Progression name (e.g. Pop, Jazz, Epic).", required: false),
                    Param("seed", CommandParamType.Integer, "Seed of the random progression; default 1.", required: false),
                    Param("sevenths", CommandParamType.Boolean, "Seventh chords.", required: false),
                ],
                "{ ids }"),
            args => new JsonObject
            {
                ["ids"] = new JsonArray([.. s.GenerateChords(
                    args.OptionalNumber("start") ?? 0.0,
                    args.Integer("count", 4),
                    args.Number("beatsPerChord", 4.0),
                    args.Has("progression") ? args.String("progression") : null,
                    args.Integer("seed", 1),
                    args.Has("sevenths") ? args.Boolean("sevenths") : null).Select(id => (JsonNode?)id)]),
            });

        // An absent voicing passes default(ChordVoicingStyle), the enum's zero value. A given
        // voicing is parsed without regard to case. Enum.IsDefined is also checked because
        // Enum.TryParse accepts numeric strings such as "7" even when no member has that value.
        // Such strings throw here instead of reaching ChordsToMidiClip. Velocity defaults to 96,
        // and start and end stay null when omitted.
        r.Register(
            new("chord.toMidiClip", "Chords to MIDI Clip",
                "Create a MIDI clip on a MIDI track from the chords of a range, voiced with smooth voice leading.",
                [
                    TrackIdParam,
                    Param("voicing", CommandParamType.String, "close, open or bass; default close.", required: false),
                    Param("start", CommandParamType.Number, "From beat.", required: false),
                    Param("end", CommandParamType.Number, "To beat.", required: false),
                    Param("velocity", CommandParamType.Integer, "Velocity 1..127; default 96.", required: false),
                ],
                "{ clipId }"),
            args => new JsonObject
            {
                ["clipId"] = s.ChordsToMidiClip(
                    args.Id("trackId"),
                    args.Has("voicing")
                        ? Enum.TryParse<ChordVoicingStyle>(args.String("voicing"), ignoreCase: true, out var style) && Enum.IsDefined(style)
                            ? style
                            : throw new ArgumentException("Voicing must be close, open or bass.")
                        : default,
                    args.OptionalNumber("start"),
                    args.OptionalNumber("end"),
                    args.Integer("velocity", 96)),
            });
    }


    /// <summary>
    /// Adds one asynchronous command whose descriptor is marked Undoable: false. It is placed in
    /// the Clips category and is not allowed in scripts.
    /// </summary>
    static void RegisterClipLevels(CommandRegistry r, DawSession s)
    {
        // The clips argument is written out with ToJsonString and parsed again with
        // JsonNode.Parse. This produces a new node tree with no parent, separate from the argument
        // object, which the session may then keep or attach elsewhere. The session flag is true
        // only when it is present and true. The other optional values arrive as null when absent.
        r.RegisterAsync(
            new("clips.matchLevels", "Match Clip Levels",
                "Bring audio clips to one RMS level by clip gain, one Undo step: the sounding part of each clip is measured without its silence. They meet at the level of all their sound together, so the track stays as loud as it was; a clip whose peak would pass −0.3 dBFS or whose gain would pass the limit stays quieter. MIDI, muted, silent and unreadable clips are skipped and reported. The fader and the files are not touched.",
                [
                    Param("trackId", CommandParamType.Integer, "All clips of this track (default: the clips in `clips`, or the selected clips).", required: false),
                    Param("session", CommandParamType.Boolean, "With trackId: the track's Session clips instead of its Arrangement clips.", required: false),
                    Param("clips", CommandParamType.Json, "Array of [trackId, clipId]; Arrangement or Session clips.", required: false),
                    Param("target", CommandParamType.Number, "Level to bring them to, dBFS RMS −60…0 (default: the level of their sound together).", required: false),
                    Param("maxGain", CommandParamType.Number, "Highest clip gain the match may set, dB 0…24 (default +12).", required: false),
                ],
                "{ changed, target, summary, clips: [{ trackId, clipId, name, status, beforeDb, afterDb, changeDb, gainDb }] }",
                Undoable: false)
            { Category = "Clips", AllowInScripts = false },
            async args => await s.MatchClipLevelsAsync(
                args.Has("trackId") ? args.Id("trackId") : null,
                args.Has("session") && args.Boolean("session"),
                args.Has("clips") ? JsonNode.Parse(args.Json("clips").ToJsonString()) : null,
                args.OptionalNumber("target"),
                args.OptionalNumber("maxGain")));
    }

    /// <summary>
    /// Adds the tempo-by-hand commands and the control-surface commands. Most of them are marked
    /// not allowed in scripts.
    /// </summary>
    static void RegisterControllers(CommandRegistry r, DawSession s)
    {
        r.Register(
            new("transport.tapTempo", "Tap Tempo",
                "Set the tempo from the average interval of the last taps (a pause over 2 s starts over)."),
            _ =>
            {
                // Each call records one tap. The session works out the tempo from the sequence of
                // taps.
                s.TapTempo();
                return null;
            });

        r.Register(
            new("transport.nudgeTempo", "Nudge Tempo",
                "Temporarily run the engine 2% slower (-1) or faster (1); 0 returns to the project tempo. No Undo.",
                [Param("direction", CommandParamType.Integer, "-1, 0 or 1.")]) { AllowInScripts = false },
            args =>
            {
                var direction = args.Integer("direction");
                // Only -1, 0 and 1 pass. A value such as 2 or -5 throws before NudgeTempo is
                // called.
                if (direction is < -1 or > 1)
                {
                    throw new ArgumentException("Nudge direction must be -1, 0 or 1.");
                }

                s.NudgeTempo(direction);
                return null;
            });

        r.Register(
            new("controller.list", "List Controllers",
                "Detected control surfaces (APC40, APC40 mkII) and their session ring.",
                [],
                "[{ model, port, inputId, outputId, connected, trackOffset, sceneOffset, knobMode, sendIndex, deviceBank, deviceLocked, knobTrackId, knobDeviceId }]") { AllowInScripts = false },
            _ => new JsonArray([.. s.Controllers.Surfaces.Select(ControllerJson)]));

        r.Register(
            new("controller.setRing", "Move Session Ring",
                "Move a controller's session ring (track and scene offsets from the first Session track/scene).",
                [
                    Param("trackOffset", CommandParamType.Integer, "First track column (0-based)."),
                    Param("sceneOffset", CommandParamType.Integer, "First scene row (0-based)."),
                    Param("port", CommandParamType.String, "Controller port name or input ID; default the first connected.", required: false),
                ]) { AllowInScripts = false },
            args =>
            {
                // Find receives the port name or input id, or null when port is absent. The as
                // cast turns both a missing surface and a surface that is not an Apc40Surface into
                // null. Both cases end in the same ArgumentException.
                var surface = s.Controllers.Find(args.Has("port") ? args.String("port") : null) as Apc40Surface
                    ?? throw new ArgumentException("No such controller.");
                surface.MoveRing(args.Integer("trackOffset"), args.Integer("sceneOffset"));
                // Returns the surface's state after the move, so the caller sees the ring offsets
                // that were actually applied.
                return ControllerJson(surface);
            });

        r.Register(
            new("controller.setAutoDetect", "Auto-Detect Controllers",
                "Detect APC40 / APC40 mkII by MIDI port name; off releases the ports and turns the LEDs off.",
                [Param("enabled", CommandParamType.Boolean, "Enabled.")]) { AllowInScripts = false },
            args =>
            {
                // The flag is set before the forced scan, so that scan already runs with the new
                // auto-detect setting.
                s.Controllers.AutoDetect = args.Boolean("enabled");
                s.Controllers.Scan(force: true);
                return null;
            });

        r.Register(
            new("controller.setTakeover", "Controller Takeover",
                "Absolute faders: 'pickup' (default) waits until the fader reaches the value, 'jump' applies at once.",
                [Param("mode", CommandParamType.String, "pickup or jump.")]) { AllowInScripts = false },
            args =>
            {
                // The mode is lowercased first, so "Jump" and "PICKUP" are accepted. Any other
                // value throws and leaves the current Takeover setting unchanged.
                s.Controllers.Takeover = args.String("mode").ToLowerInvariant() switch
                {
                    "pickup" => ControllerTakeover.Pickup,
                    "jump" => ControllerTakeover.Jump,
                    _ => throw new ArgumentException("Takeover mode must be 'pickup' or 'jump'."),
                };
                return null;
            });

        r.Register(
            new("controller.rescan", "Rescan Controllers",
                "Look for controllers now and resend the handshake/LEDs of a reconnected one.") { AllowInScripts = false },
            _ =>
            {
                // force: true asks for a scan now, through the same call that
                // controller.setAutoDetect uses.
                s.Controllers.Scan(force: true);
                return null;
            });
    }

    /// <summary>
    /// Serializes one control surface. Every surface gets the model, port, ids and connected state.
    /// The ring, knob and device fields are added only for Apc40Surface, so other surfaces produce
    /// a shorter object.
    /// </summary>
    static JsonObject ControllerJson(ControlSurface c)
    {
        var o = new JsonObject
        {
            ["model"] = c.Model,
            ["port"] = c.PortName,
            ["inputId"] = c.InputId,
            ["outputId"] = c.OutputId,
            ["connected"] = c.Connected,
        };
        if (c is Apc40Surface a)
        {
            o["trackOffset"] = a.TrackOffset;
            o["sceneOffset"] = a.SceneOffset;
            // The knob mode enum name is lowercased, so a member named Sends is written as
            // "sends".
            o["knobMode"] = a.KnobMode.ToString().ToLowerInvariant();
            o["sendIndex"] = a.SendIndex;
            o["deviceBank"] = a.DeviceBank;
            o["deviceLocked"] = a.DeviceLocked;
            // Device() can return null. In that case both knob ids are stored as JSON null rather
            // than left out, so callers see the keys on every APC40.
            var device = a.Device();
            o["knobTrackId"] = device?.Track;
            o["knobDeviceId"] = device?.Device;
        }
        return o;
    }

    /// <summary>
    /// Adds the Convolution Reverb commands. Three of them address a device by trackId and
    /// deviceId, and one lists the built-in impulse responses.
    /// </summary>
    static void RegisterConvolution(CommandRegistry r, DawSession s)
    {
        // One parameter descriptor is shared by the impulse, setFactoryImpulse and loadImpulseFile
        // commands.
        var device = Param("deviceId", CommandParamType.Integer, "Convolution Reverb device id.");

        r.Register(
            new("convolution.impulse", "Convolution Impulse Response",
                "The impulse response a Convolution Reverb uses: reference (“factory:<id>” or a file), source channels and rate, shaped length and whether it is loaded.",
                [TrackIdParam, device],
                "{ reference, name, factory, channels, sourceRate, seconds, loaded, building, error }") { AllowInScripts = false },
            args =>
            {
                var trackId = args.Id("trackId");
                var deviceId = args.Id("deviceId");
                // The reference string and the info record are fetched separately. DisplayName and
                // IsFactory are worked out from the reference alone.
                var reference = s.ConvolutionReference(trackId, deviceId);
                var info = s.ConvolutionInfo(trackId, deviceId);
                // Info can be null. Every field then falls back to 0, false or an empty string, so
                // the result always carries the full set of keys.
                return new JsonObject
                {
                    ["reference"] = reference,
                    ["name"] = ConvolutionImpulse.DisplayName(reference),
                    ["factory"] = ConvolutionImpulse.IsFactory(reference),
                    ["channels"] = info?.Channels ?? 0,
                    ["sourceRate"] = info?.SourceRate ?? 0,
                    ["seconds"] = info?.Seconds ?? 0,
                    ["loaded"] = info?.Loaded ?? false,
                    ["building"] = info?.Building ?? false,
                    ["error"] = info?.Error ?? "",
                };
            });

        r.Register(
            new("convolution.factoryImpulses", "Factory Impulse Responses",
                "The built-in impulse responses (synthesized rooms, halls, plates and springs).",
                [],
                "[ { id, reference, name, category, channels } ]") { AllowInScripts = false },
            _ => new JsonArray([.. ConvolutionImpulse.FactorySet.Select(f => (JsonNode?)new JsonObject
            {
                // Copies each factory entry's fields into a plain JSON object, one per entry in
                // FactorySet.
                ["id"] = f.Id,
                ["reference"] = f.Reference,
                ["name"] = f.Name,
                ["category"] = f.Category,
                ["channels"] = f.Channels,
            })]));

        r.Register(
            new("convolution.setFactoryImpulse", "Load Factory Impulse Response",
                "Use a built-in impulse response (convolution.factoryImpulses lists the ids).",
                [TrackIdParam, device, Param("id", CommandParamType.String, "Factory id, e.g. large-hall.")]),
            args =>
            {
                // The id is normalised to a factory reference. "large-hall" becomes
                // "factory:large-hall", and "factory:large-hall" is kept as it is. The check is
                // ordinal and case-sensitive, so "Factory:x" would get a second prefix.
                var id = args.String("id");
                s.SetConvolutionImpulse(args.Id("trackId"), args.Id("deviceId"),
                    id.StartsWith("factory:", StringComparison.Ordinal) ? id : "factory:" + id);
                return null;
            });

        r.Register(
            new("convolution.loadImpulseFile", "Load Impulse Response File",
                "Use an impulse response file (WAV, AIFF or FLAC; 1 channel mono, 2 stereo, 4 true stereo). It becomes project media: Collect All copies it into the project.",
                [TrackIdParam, device, Param("path", CommandParamType.String, "Audio file.")]) { AllowInScripts = false },
            args =>
            {
                // The file path is used directly as the reference. It goes through the same
                // session setter as factory ids, and only the "factory:" prefix tells the two
                // kinds apart.
                s.SetConvolutionImpulse(args.Id("trackId"), args.Id("deviceId"), args.String("path"));
                return null;
            });
    }

    /// <summary>
    /// Creates the registry bound to one session and fills it with every command group. The
    /// optional plugin catalog is passed only to RegisterInstrument and RegisterDevices, and it may
    /// be null.
    /// </summary>
    public static CommandRegistry CreateRegistry(DawSession session, PluginCatalog? plugins = null)
    {
        var r = new CommandRegistry(session);
        RegisterTransport(r, session);
        RegisterDj(r, session);
        RegisterControllers(r, session);
        RegisterKeyStep(r, session);
        RegisterTempoMap(r, session);
        RegisterTakes(r, session);
        RegisterTrackStates(r, session);
        RegisterMasteringAssistant(r, session);
        RegisterAutoMix(r, session);
        RegisterMeters(r, session);
        RegisterSong(r, session);
        RegisterMarkers(r, session);
        RegisterAutoName(r, session);
        RegisterAutoArrange(r, session);
        RegisterStructures(r, session);
        RegisterGrooves(r, session);
        RegisterTransitionFx(r, session);
        RegisterTransitionAudition(r, session);
        RegisterLiveTransitions(r, session);
        RegisterEnergyTarget(r, session);
        RegisterMatrix(r, session);
        RegisterAnnotations(r, session);
        RegisterFinishLine(r, session);
        RegisterFitSearch(r, session);
        RegisterExplainChain(r, session);
        RegisterKickDeconstruct(r, session);
        RegisterStems(r, session);
        RegisterRemoteHelpers(r, session);
        RegisterChords(r, session);
        RegisterTracks(r, session);
        RegisterEdit(r, session);
        RegisterProject(r, session);
        RegisterAudio(r, session);
        RegisterAudioEditing(r, session);
        RegisterClipLevels(r, session);
        RegisterCapture(r, session);
        RegisterModular(r, session);
        RegisterConvolution(r, session);
        RegisterLoudnessMeter(r, session);
        RegisterRenderQueue(r, session);
        RegisterStereoImager(r, session);
        RegisterMaximizer(r, session);
        RegisterLinearMultiband(r, session);
        RegisterSpacer(r, session);

        // Registered inline as an async command that is barred from scripts but may run
        // asynchronously inside action macros. Plugin state is captured only when capturePlugins
        // is present and true. The path returned by AutosaveIfDirtyAsync is reported as path.
        r.RegisterAsync(
            new("project.autosave", "Autosave",
                "Write a crash recovery snapshot in the background.",
                [Param("capturePlugins", CommandParamType.Boolean, "Capture live plugin state.", required: false)],
                "{ path }", Undoable: false)
            { AllowInScripts = false, AllowAsyncInActionMacros = true },
            async args => new JsonObject
            {
                ["path"] = await session.AutosaveIfDirtyAsync(args.Has("capturePlugins") && args.Boolean("capturePlugins")),
            });

        // Loads a preset by id onto one LFO device, which is addressed by trackId and deviceId.
        r.Register(
            new("lfo.applyPreset", "Load LFO Preset",
                "Load a factory or user waveform preset.",
                [
                    TrackIdParam,
                    Param("deviceId", CommandParamType.Integer, "LFO device."),
                    Param("preset", CommandParamType.String, "Preset id."),
                ]),
            args =>
            {
                session.ApplyLfoPreset(args.Id("trackId"), args.Id("deviceId"), args.String("preset"));
                return null;
            });

        // Saves the device's current waveform and timing under the given name. This command is not
        // available to scripts.
        r.Register(
            new("lfo.savePreset", "Save LFO Preset",
                "Save the current LFO waveform and timing as a user preset.",
                [
                    TrackIdParam,
                    Param("deviceId", CommandParamType.Integer, "LFO device."),
                    Param("name", CommandParamType.String, "Preset name."),
                ]) { AllowInScripts = false },
            args =>
            {
                session.SaveLfoPreset(args.Id("trackId"), args.Id("deviceId"), args.String("name"));
                return null;
            });

        RegisterClipLibrary(r, session);
        RegisterClips(r, session);
        RegisterPatterns(r, session);
        RegisterGenerators(r, session);
        RegisterMidiTools(r, session);
        RegisterMidiToolsMore(r, session);
        RegisterMagicWand(r, session);
        RegisterNotes(r, session);
        // This group receives only the registry and no session, so its commands cannot capture
        // this session.
        RegisterMusic(r);
        RegisterInstrument(r, session, plugins);
        RegisterSampler(r, session);
        RegisterSequencer(r, session);
        RegisterVolumeShaper(r, session);
        RegisterSessionAutomation(r, session);
        RegisterDevices(r, session, plugins);
        RegisterDevicePresets(r, session);
        RegisterSidechain(r, session);
        RegisterMidiFrom(r, session);
        RegisterAudioEditor(r, session);
        RegisterPluginValidation(r, session);
        RegisterMacros(r, session);
        RegisterSmartMacros(r, session);
        RegisterRacks(r, session);
        RegisterRackChains(r, session);
        RegisterInsertSlots(r, session);
        RegisterAutomation(r, session);
        RegisterChannel(r, session);
        RegisterDrumRack(r, session);
        RegisterMidi(r, session);

        // The handler captures the registry r itself. OperationCatalog therefore runs each time
        // the command is invoked, reading whatever commands the registry holds at that moment,
        // including this one.
        r.Register(
            new("operation.catalog", "Operation IDs",
                "All stable operation IDs, typed parameters and capabilities.",
                [],
                "[{id,title,parameters,scriptAllowed,remoteAllowed}]") { AllowInScripts = false },
            _ => OperationCatalog(r));

        // The caller receives the fully populated registry, still bound to the session passed in.
        return r;
    }

    /// <summary>
    /// Short helper for parameter descriptors. Parameters are required unless required: false is
    /// given, which is how every optional argument above is declared.
    /// </summary>
    static CommandParameter Param(string name, CommandParamType type, string description, bool required = true) =>
        new(name, type, description, required);
}
