/*
 * Holds the catalogue of MCP tools the server advertises and turns each entry into a
 * ModelContextProtocol Tool. Each entry is one tuple: name, title, read-only flag, epoch flag,
 * description, and a JSON Schema string for its arguments. Definition parses that string afresh,
 * adds the shared arguments the tool qualifies for (projectEpoch, dryRun, image) and closes the
 * schema. It then pairs the schema with an output schema from OutputSchemas, wrapped in a
 * result/error envelope, and sets hints from the read-only flag and the Idempotent set. List and
 * Connect expose these definitions, and Known, Guarded and DryRuns answer per-name checks from the
 * same tables, so the advertised schemas and those checks agree.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;

namespace AlsaFen.Core.External;

/// <summary>The server's tool list: a guide up front, the everyday tools with their own shapes, later ones through gas_call and
/// gas_library. Every tool's description says when to reach for it.</summary>
internal static class CompactToolSet
{
    /// <summary>The guide answered first: how to work with the server.</summary>
    public const string Guide = "GAS Music Studio: write a track from scratch with the gas_ tools.\n"
                                + "Order of work: 1) gas_overview: what is in the project. 2) gas_song: tempo, key, sections. "
                                + "gas_tracks: tracks with instruments; gas_drums: a Drum Rack and its pads; gas_clips: MIDI "
                                + "clips with notes as text; gas_pattern: step patterns. 3) gas_channel on every track: a role "
                                + "preset, then its channel strip (gain, low and high cut, gate, compressor, EQ, saturation, "
                                + "limiter); use what the channel already has before adding devices. gas_space: a place for "
                                + "each track on the near, middle or far plane. 4) gas_devices: effects from gas_library, a "
                                + "sidechain (the kick ducking the bass); gas_params: tune them. A loop becomes a song with gas_arrange plan, then build. 5) gas_analyze: an "
                                + "offline render of the song or a section with loudness, peaks, spectrum, the tracks that "
                                + "fight and each bar; gas_measure: a moment of what is playing. 6) gas_mix analyze, then "
                                + "apply_all. 7) gas_mix master. 8) gas_analyze again to check. Analysis, mix and master are "
                                + "long renders: gas_job until done.\n"
                                + "You cannot hear the audio. Judge by gas_analyze, gas_measure and the mix reports, say what "
                                + "you measured rather than how it sounds, and ask the user to listen.\n"
                                + "Not possible: presets inside third-party plug-ins and their windows (only the parameters a "
                                + "plug-in shows, gas_read params), file access, plug-ins that were not scanned (gas_library plugins).\n"
                                + "Rules: tools need projectEpoch from gas_connect or gas_overview; error -32002 gives the new "
                                + "one in error.data. Each write call is one Undo step and all or nothing (gas_undo); dryRun:true "
                                + "tries it and takes it back, answering with what would change. Track 0 is the master. "
                                + "Positions are 'bar|beat' from 1, or a number of quarter notes from 0; lengths are quarter notes. "
                                + "Lists come in pages: nextOffset. Also: gas_notes (quantize, humanize, arpeggiate, chords, "
                                + "grooves…), gas_modulation (LFOs, macros), gas_audio (warp, hitpoints, audio to MIDI), gas_render "
                                + "(files), gas_watch (wait for what the user does). Any other operation: gas_library commands, "
                                + "then gas_call; gas_script for what no tool does.";

    /// <summary>
    /// Description given to the projectEpoch argument that Definition adds to the input schema of
    /// each tool whose NeedsEpoch flag is true. Tools with the flag false (gas_connect,
    /// gas_overview, gas_watch, gas_job) never carry the argument. That is why a client that has no
    /// projectEpoch yet can still call gas_connect or gas_overview to obtain one, and can poll
    /// gas_job or wait on gas_watch without it.
    /// </summary>
    private const string Epoch = "Active project id from gas_connect.";

    /// <summary>id, title, read-only, needs project, description, JSON Schema.</summary>
    private static readonly (string Name, string Title, bool ReadOnly, bool NeedsEpoch, string Description, string Schema)[] Tools =
    [
        ("gas_connect", "Connect", true, false,
            "Start here: how to work with GAS Music Studio, the project summary and projectEpoch.",
            """{"properties":{}}"""),
        ("gas_overview", "Project Overview", true, false,
            "The whole project in one answer: projectEpoch, tempo, meter, key, loop, sections, markers, "
            + "tracks with instruments, devices and clips. Large projects come in pages: pass nextOffset as offset.",
            """{"properties":{"offset":{"type":"integer"}}}"""),
        ("gas_read", "Read Details", true, true,
            "Details overview leaves out. what: clip (trackId, clipId; notes as text, or a pattern's rows; offset, limit in notes), "
            + "params (trackId with deviceId, 0 the instrument, or section pre|strip; query finds by words; offset, limit), "
            + "devices (trackId), pads (trackId), automation (trackId, target), modulation, space (the Mix Space stage).",
            """{"properties":{"what":{"enum":["clip","params","devices","pads","automation","modulation","space"]},"trackId":{"type":"integer"},"clipId":{"type":"integer"},"deviceId":{"type":"integer"},"section":{"enum":["pre","strip"]},"target":{"type":"string"},"query":{"type":"string"},"offset":{"type":"integer"},"limit":{"type":"integer"}},"required":["what"]}"""),
        ("gas_library", "What Can Be Loaded", true, true,
            "Searchable lists in pages. kind: instruments, effects, midi_effects (type ids); plugins (scanned plug-ins, typeId); "
            + "presets (of a built-in type; drumrack presets are kits); channel_presets (role); drum_models; scales; chords; "
            + "commands (every operation for gas_call); track_templates (gas_tracks templates); "
            + "saved_channel_presets (gas_channel load); lfo_presets; grooves (gas_notes groove).",
            """{"properties":{"kind":{"enum":["instruments","effects","midi_effects","plugins","presets","channel_presets","drum_models","scales","chords","commands","track_templates","saved_channel_presets","lfo_presets","grooves"]},"type":{"type":"string","description":"For presets."},"role":{"type":"string","description":"For channel_presets: Kick, Bass, Snare/Clap, Hi-Hat, Lead, Pad, FX."},"query":{"type":"string"},"offset":{"type":"integer"},"limit":{"type":"integer"}},"required":["kind"]}"""),
        ("gas_song", "Song", false, true,
            "Tempo, meter, key, loop, sections and markers. sections and markers items: new {name,at,bars}; change {id,name,at,bars}. A section spans bars, a marker is a point.",
            """{"properties":{"tempo":{"type":"number"},"timeSignature":{"type":"string","description":"3/4, 6/8."},"root":{"type":"string","description":"F#, Bb."},"scale":{"type":"string"},"loop":{"type":"object","properties":{"enabled":{"type":"boolean"},"from":{},"to":{}}},"sections":{"type":"array","items":{"type":"object"}},"markers":{"type":"array","items":{"type":"object"}},"deleteMarkers":{"type":"array","items":{"type":"integer"}}}}"""),
        ("gas_tracks", "Tracks", false, true,
            "Create, change, delete tracks in one call. create items: type (midi default, audio, group, return), name, "
            + "instrument (type id; drumrack), preset, isolated, role and key (channel preset), effects ([type or {type,preset,values}]), "
            + "color, volumeDb, pan, output. update items: trackId, name, color, volumeDb, pan, mute, solo, "
            + "output (master, none, group id), sends ({returnId:db}), index. group: track ids for a new group. "
            + "templates items: id (gas_library track_templates), index.",
            """{"properties":{"create":{"type":"array","items":{"type":"object"}},"update":{"type":"array","items":{"type":"object"}},"delete":{"type":"array","items":{"type":"integer"}},"group":{"type":"array","items":{"type":"integer"}},"templates":{"type":"array","items":{"type":"object"}}}}"""),
        ("gas_clips", "Clips with Notes", false, true,
            "Write MIDI clips with notes as text. write items: trackId; at for a new clip (overlapped clips are trimmed) "
            + "or sceneId for a Session slot, or clipId to add to a clip (replace:true removes its notes first); "
            + "bars (default what the notes need); name; notes. notes: items split by new lines or ';', "
            + "'bar|beat pitch[,pitch] [length] [vVelocity] [pChance]', from the clip start: "
            + "'1|1 C1 0.25 v110; 1-4|2,4 D1; 2|3.5 C3,Eb3,G3 1.5 v90; 3|1+1/3 A2 1/3 p0.5 // comment'. "
            + "60 is C3; MIDI numbers work. Length in quarter notes (0.25 a sixteenth, 1/3 a third of a quarter); length, velocity "
            + "and chance keep their last value (from 1, v100, p1). 3-6|1,3 repeats in bars 3 to 6. "
            + "A request holds 64 KiB, about 3000 notes: send a longer part in pieces, the first with at and bars, the rest with clipId. "
            + "A mistake names its line, item and column and changes nothing. "
            + "edit items: trackId, clipId, action: move (at, toTrackId), duplicate (times), delete, resize (bars), rename (name), enable (enabled), split (at).",
            """{"properties":{"write":{"type":"array","items":{"type":"object"}},"edit":{"type":"array","items":{"type":"object"}}}}"""),
        ("gas_pattern", "Step Patterns", false, true,
            "Write step patterns that repeat for the length of the clip. patterns items: trackId; at or sceneId for a new one, "
            + "clipId to change one (replace:true clears it); bars (default one pass); steps; stepBeats (default 0.25); swing 0..0.5; "
            + "name; rows: {pitch: steps}, such as {\"C1\":\"x...x...x...x...\",\"F#1\":\"..o...X.\"}: "
            + "x hit, X accent, o ghost, 1-9 velocity, . rest; spaces and | are ignored.",
            """{"properties":{"patterns":{"type":"array","items":{"type":"object"}}},"required":["patterns"]}"""),
        ("gas_drums", "Drum Rack", false, true,
            "Give a MIDI track a Drum Rack and its sounds: kit (a drumrack preset id, gas_library presets), "
            + "pads ([{note or pad 0-15, model (gas_library drum_models) or preset}]; pads play C1 to D#2), clear (pads). "
            + "Answers with the pads that sound.",
            """{"properties":{"trackId":{"type":"integer"},"kit":{"type":"string"},"pads":{"type":"array","items":{"type":"object"}},"clear":{"type":"array","items":{"type":"integer"}}},"required":["trackId"]}"""),
        ("gas_devices", "Devices and Plug-ins", false, true,
            "Devices of tracks, the master too. add items: trackIds (the same device on each), type (built-in type or plug-in typeId from gas_library), preset, "
            + "index, isolated, values ({param:value}), sidechain. instrument items: trackId, type, preset, isolated. "
            + "remove and bypass items: trackId, deviceId, bypass. move items: trackId, deviceId, index. "
            + "preset items: trackId, deviceId, preset. sidechain items: trackId, deviceId, source: the track "
            + "a compressor, gate, Glue, Multiband, Auto Filter, Envelope Follower or Vocoder listens to — a track id, "
            + "{trackId, point: pre|post|mixer, gain dB}, or 0 for none. Kick ducking the bass: a compressor on the bass with source the kick track. "
            + "save items: trackId, deviceId, name: the settings of a built-in device as a new user preset (a taken name is refused).",
            """{"properties":{"add":{"type":"array","items":{"type":"object"}},"instrument":{"type":"array","items":{"type":"object"}},"remove":{"type":"array","items":{"type":"object"}},"bypass":{"type":"array","items":{"type":"object"}},"move":{"type":"array","items":{"type":"object"}},"preset":{"type":"array","items":{"type":"object"}},"sidechain":{"type":"array","items":{"type":"object"}},"save":{"type":"array","items":{"type":"object"}}}}"""),
        ("gas_arrange", "Arrangement", false, true,
            "From a loop to a whole song. action: structures (song structures and layer presets); sections (structure id, at, "
            + "replace, setTempo: lay a structure out as sections); plan (preview, nothing changes) and build (one Undo): "
            + "Auto-Arrange takes the peak loop (from, to, or sceneId; default loop or all clips) and spreads it over a structure — "
            + "structure, bars or minutes, genre, progressive, buildUps, fills, sends, variation 0..1, "
            + "matrix {trackId: [plays per section]}, transitions (build only); "
            + "energy (each section's energy and target, loudness:true to estimate it); "
            + "advice (what the form says against the energy target, each with a bar and an id; genre: a profile for this call) "
            + "and fix (id from advice: brings a layer in, mutes one, shortens an intro or outro — one Undo; a fix marked local runs only in the app); "
            + "profile (genre or off: the genre whose layer matrix gives the sections their targets) and target "
            + "(section, target 0..1; without target clears it, without section clears all); "
            + "matrix (sections × tracks: each track's fill of every section 0..1 and where it has automation) and layer "
            + "(trackIds, section, on: those tracks play in the section or not — clips deactivated or repeated from where the track plays most, one Undo); "
            + "insert (at, bars of silence); delete and duplicate (section name or id, or from and to: across all tracks, later content moves); "
            + "duplicate_tracks (trackIds).",
            """{"properties":{"action":{"enum":["structures","sections","plan","build","energy","advice","fix","target","profile","matrix","layer","insert","delete","duplicate","duplicate_tracks"]},"id":{"type":"string"},"target":{"type":"number"},"structure":{"type":"string"},"at":{},"bars":{"type":"number"},"minutes":{"type":"number"},"from":{},"to":{},"section":{},"sceneId":{"type":"integer"},"genre":{"type":"string"},"progressive":{"type":"boolean"},"buildUps":{"type":"boolean"},"fills":{"type":"boolean"},"sends":{"type":"boolean"},"variation":{"type":"number"},"matrix":{"type":"object"},"transitions":{"type":"boolean"},"replace":{"type":"boolean"},"setTempo":{"type":"boolean"},"loudness":{"type":"boolean"},"on":{"type":"boolean"},"trackIds":{"type":"array","items":{"type":"integer"}}},"required":["action"]}"""),
        ("gas_annotations", "Project Notes", false, true,
            "Notes on the project for the user, each with label idea|todo|blocker, status open|done, author, "
            + "an optional place and an optional Fix. action: list (status, label, trackId, from, to); add "
            + "(text, label, author, at, to or length, trackId, deviceId, fix {operation, args, title}: "
            + "an operation the user may run with one press in the app; it must be one you could call yourself and not delete music; you cannot run it); "
            + "update (id, text, label, at, to, length, trackId, deviceId); done and reopen (id); remove (id). Writes are one Undo step.",
            """{"properties":{"action":{"enum":["list","add","update","done","reopen","remove"]},"id":{"type":"integer"},"text":{"type":"string"},"label":{"enum":["idea","todo","blocker"]},"status":{"enum":["open","done"]},"author":{"type":"string"},"at":{},"to":{},"length":{"type":"number"},"from":{},"trackId":{"type":"integer"},"deviceId":{"type":"integer"},"fix":{"type":"object","properties":{"operation":{"type":"string"},"args":{"type":"object"},"title":{"type":"string"}},"required":["operation"]}},"required":["action"]}"""),
        ("gas_channel", "Channel Strip", false, true,
            "The channel strip of tracks: role with key (the project's by default) or preset id loads a factory preset; pre ({param:value}: gain, phase, hpf_on, hpf_freq, lpf_on, lpf_freq…) "
            + "and strip ({param:value}: gate_on, gate_threshold, comp_on, comp_threshold, comp_ratio, eq_on, eq1_on, eq1_freq, eq1_gain, sat_on, sat_drive, lim_on, lim_ceiling…), the rest in gas_read params; "
            + "bypass ({pre:true}); reset ([\"strip\"]); load (a saved channel preset by name, gas_library saved_channel_presets); save (a name: the strip and inserts of one track as a new preset; a taken name is refused).",
            """{"properties":{"trackIds":{"type":"array","items":{"type":"integer"}},"role":{"type":"string"},"key":{"type":"string"},"preset":{"type":"string"},"pre":{"type":"object"},"strip":{"type":"object"},"bypass":{"type":"object"},"reset":{"type":"array","items":{"type":"string"}},"load":{"type":"string"},"save":{"type":"string"}},"required":["trackIds"]}"""),
        ("gas_params", "Parameters", false, true,
            "Set parameters of devices and instruments: set items {trackId, deviceId (0 the instrument), values:{param:value}}. "
            + "Find ids with gas_read params.",
            """{"properties":{"set":{"type":"array","items":{"type":"object"}}},"required":["set"]}"""),
        ("gas_automation", "Automation", false, true,
            "Write envelopes. write items: trackId, target (volume, pan, send:<returnId>, device:<deviceId>:<param>), points [[at, value, curve?]]; they replace the lane. "
            + "clear items: trackId, target.",
            """{"properties":{"write":{"type":"array","items":{"type":"object"}},"clear":{"type":"array","items":{"type":"object"}}}}"""),
        ("gas_transport", "Transport", false, true,
            "action: play (from at, if given), stop, locate (at). Answers with the transport state.",
            """{"properties":{"action":{"enum":["play","stop","locate"]},"at":{}},"required":["action"]}"""),
        ("gas_measure", "Measure", true, true,
            "Listen to what is playing, for seconds (0.2-10, default 1): kind levels (peak, RMS, balance, correlation per "
            + "track and master) or spectrum (31 third-octave bands). Start the transport first; it covers only those seconds.",
            """{"properties":{"kind":{"enum":["levels","spectrum"]},"seconds":{"type":"number"},"trackIds":{"type":"array","items":{"type":"integer"}}}}"""),
        ("gas_analyze", "Analyze Offline", true, true,
            "Render the song or a range offline, faster than it plays, and measure it: the Master's LUFS, true peak, loudness range, "
            + "31 bands and stereo; each track's LUFS, peaks, crest, six bands; the tracks that fight in a band; the loudness of each "
            + "section and bar; notes on what stands out. No playing needed, the project does not change. "
            + "Range: section (name or id), or from and to ('bar|beat' or quarter notes; default the whole song). "
            + "Sections carry their energy and a note when loudness does not follow it. "
            + "reference:true compares the sections with the reference track the user loaded into a Loudness Meter. "
            + "A long render: answers with a jobId for gas_job. cancel:true stops it.",
            """{"properties":{"section":{},"from":{},"to":{},"trackIds":{"type":"array","items":{"type":"integer"}},"conflicts":{"type":"boolean"},"bars":{"type":"boolean"},"trackSpectrum":{"type":"boolean"},"reference":{"type":"boolean"},"cancel":{"type":"boolean"}}}"""),
        ("gas_mix", "Mix and Master", false, true,
            "action with its args. Long renders that answer with a jobId for gas_job: analyze (template psytrance, techno, house, pop, or a template of the user's own from state ownTemplates), "
            + "apply and apply_all (levels, space, trackIds), accept (id, fix), accept_many (items [{id, fix}]: one Undo step, one render), withdraw (index in state accepted: take that one back alone), "
            + "end_preview (accept: true to accept the fix being heard, as accept does), master (character clean, warm, punch, open; target streaming, apple, loud, club or reference; eqAmount). At once: "
            + "state (the analysis with its cards: balance, conflicts, depth, parts of the song, returns, and against the reference loaded in a Loudness Meter tone, width, density and parts; a card with no fixes is advice), "
            + "cancel, set_role (trackId, role), set_plane (trackId, plane near|middle|far|auto), set_template (template), dismiss (id), restore_dismissed, compare (off), remove, master_bypass (bypass), master_remove, "
            + "listen_reference (on; id of a part's card to go there first: A/B against the reference at the mix's loudness), "
            + "preview (id, fix: hear a fix before accepting it; end_preview accept false takes it back), "
            + "compare_before (on: the mix before Auto Mix at today's loudness), "
            + "guess_template (the genre it sounds like). "
            + "The analysis is kept with the project when it is saved; saving and deleting the user's own templates is for the user (in the Auto Mix window).",
            """{"properties":{"action":{"enum":["analyze","apply","apply_all","accept","accept_many","listen_reference","preview","end_preview","compare_before","guess_template","withdraw","master","state","cancel","set_role","set_plane","set_template","dismiss","restore_dismissed","compare","remove","master_bypass","master_remove"]},"args":{"type":"object"}},"required":["action"]}"""),
        ("gas_notes", "Transform Notes", false, true,
            "Change a MIDI clip's notes with the DAW's own tools, in order, in one Undo step; copy:true works on a copy placed right after the clip. "
            + "noteIds limits the ops that take notes (default all). ops items: {op, ...the operation's arguments (gas_library commands)}: "
            + "quantize (grid, strength), transpose (semitones), transposeInScale (steps), humanize, strum, arpeggiate (style, rate, gate), "
            + "stack, ornament (flam|grace), timeWarp (amount), shapeVelocity (shape, low, high), chop (parts), span (legato|fixed|scale), "
            + "connect, recombine, chords (progression, chordBeats, voicing, rhythm), seed, shape (rise, fall, arch…), rhythm (pitch, steps, pulses), "
            + "melody (style, complexity), continue (Magic Wand from, to), groove (name of a factory groove or grooveId; none removes), commitGroove. "
            + "Answers with the notes as text.",
            """{"properties":{"trackId":{"type":"integer"},"clipId":{"type":"integer"},"copy":{"type":"boolean"},"noteIds":{"type":"array","items":{"type":"integer"}},"ops":{"type":"array","items":{"type":"object"}}},"required":["trackId","clipId","ops"]}"""),
        ("gas_modulation", "Modulation and Macros", false, true,
            "Make sounds move. map items: source {trackId, deviceId of an LFO or Envelope Follower}, target {trackId, deviceId (0 the instrument), param}, "
            + "depth -1..1. depth items: id, depth. unmap: ids. macro items: trackId, deviceId of a Macro Rack, macro 1-8, "
            + "target {trackId, deviceId, param}, min, max. macroRange items: id, min, max. lfoPreset items: trackId, deviceId, preset (gas_library lfo_presets). "
            + "Read with gas_read what modulation.",
            """{"properties":{"map":{"type":"array","items":{"type":"object"}},"depth":{"type":"array","items":{"type":"object"}},"unmap":{"type":"array","items":{"type":"integer"}},"macro":{"type":"array","items":{"type":"object"}},"macroRange":{"type":"array","items":{"type":"object"}},"lfoPreset":{"type":"array","items":{"type":"object"}}}}"""),
        ("gas_audio", "Audio Clip", false, true,
            "Edit an audio clip in one Undo step: gain (dB), reverse, warp, warpMode (complex|beats), hitpoints {sensitivity 0..1, grid beats}, "
            + "warpMarkers {add: positions in the clip, remove: indexes}, quantize {grid, strength}: audio quantize by warp markers at the hitpoints, "
            + "toMidi {pitch, dynamicVelocity, noteLength}: a new MIDI track with a note at every hit. Answers with the hitpoints.",
            """{"properties":{"trackId":{"type":"integer"},"clipId":{"type":"integer"},"gain":{"type":"number"},"reverse":{"type":"boolean"},"warp":{"type":"boolean"},"warpMode":{"enum":["complex","beats"]},"hitpoints":{"type":"object"},"warpMarkers":{"type":"object"},"quantize":{"type":"object"},"toMidi":{"type":"object"}},"required":["trackId","clipId"]}"""),
        ("gas_space", "Mix Space",  false, true,
            "Place tracks in the room as a listener hears them: left-right (azimuth −90…90°), front-back on three planes "
            + "(plane near 1.5 m, middle 4 m, far 10 m, or distance 0.5…40 m), height −2…4 m (low sounds low, bright ones high), "
            + "width 0…2, room 0…2 (reverb by distance, 1 as the plane gives it). On the channel the fader, pan and the send "
            + "into Mix Space Room follow the place: further is quieter and wetter. "
            + "place items: trackId or trackIds (azimuth [from, to] spreads them over that arc), azimuth, "
            + "plane or distance, height, width, room. reset: track ids. placeAll: Mix Space on every track. "
            + "motion items move a track over time: trackId, keyframes [{at ('bar|beat' or quarter notes), azimuth, plane or distance, height, width}] "
            + "(a missing value as the keyframe before), merge true to join the keyframes there are; or "
            + "clear true to take its movement away, or thin true to drop the keyframes its path does without; or pattern "
            + "{shape: orbit|pendulum|approach, from, to (positions), period (quarter notes a cycle, default 4), swing (degrees), depth (octaves of distance)} "
            + "to write a movement by pattern around its place at from. "
            + "scene {action: save|recall|delete|morph, name, from (a scene to start from), start, end (positions)}: "
            + "named scenes of every track's place, recalled in one step or morphed to over time. "
            + "stage: club|band|orchestra|podcast — every track with a known role where that stage puts it, then the magnet. "
            + "pairs true: doubled parts to both sides. mirror: true (every placed track) or track ids — left for right. The volume, pan and room send follow the movement, "
            + "and a fader or pan ride keeps its shape. "
            + "Answers with the stage: planes front to back with their tracks (where they stand; a moving track with its keyframes), tracks not placed, and "
            + "pairs that mask each other (from what plays, or from the last gas_mix analyze). No arguments: just the stage. "
            + "Air, reflections and arrival are parameters of the Mix Space device (gas_params).",
            """{"properties":{"place":{"type":"array","items":{"type":"object"}},"motion":{"type":"array","items":{"type":"object"}},"reset":{"type":"array","items":{"type":"integer"}},"placeAll":{"type":"boolean"},"scene":{"type":"object"},"stage":{"enum":["club","band","orchestra","podcast"]},"mirror":{},"pairs":{"type":"boolean"}}}"""),
        ("gas_render", "Render to a File", false, true,
            "Render the mix (with its loudness) or stems into the app's own MCP export folder on this computer, never elsewhere; an existing file is never replaced. what mix|stems, "
            + "name, section or from and to (default the song), format wav|flac|aiff, normalize none|peak|loudness with target (mix), "
            + "trackIds (stems). A long render: gas_job; the answer has the path.",
            """{"properties":{"what":{"enum":["mix","stems"]},"name":{"type":"string"},"section":{},"from":{},"to":{},"format":{"enum":["wav","flac","aiff"]},"normalize":{"enum":["none","peak","loudness"]},"target":{"type":"number"},"trackIds":{"type":"array","items":{"type":"integer"}}}}"""),
        ("gas_watch", "Wait for the User", true, false,
            "Wait until the user does something in the DAW, up to seconds (1-60, default 25), and answer with what: "
            + "selection (clips or track selected), play, stop, tempo, tracks (added, removed, renamed), project "
            + "(another tab or file), edit (any change, with the Undo label). events limits what to wait for. Answers "
            + "{timeout:true} when nothing happened.",
            """{"properties":{"events":{"type":"array","items":{"enum":["selection","play","stop","tempo","tracks","project","edit"]}},"seconds":{"type":"number"}}}"""),
        ("gas_script", "Script", false, true,
            "For what the tools cannot do: action write stages JavaScript (name, source) in Scripts → Incoming for the user to "
            + "review; action run runs a script the user approved (id, sha256) in a bounded separate process, one Undo step. "
            + "The script API is the operations of gas_library commands.",
            """{"properties":{"action":{"enum":["write","run"]},"name":{"type":"string"},"source":{"type":"string"},"id":{"type":"string"},"sha256":{"type":"string"}},"required":["action"]}"""),
        ("gas_job", "Background Job", true, false,
            "Progress of a long render and, at status done, its result. Read it every few seconds.",
            """{"properties":{"jobId":{"type":"string"}},"required":["jobId"]}"""),
        ("gas_finish", "Finish Line", false, true,
            "How ready the song is, 0-100 %, by stage (kickBass, groove, arrange, fills, mix, master), from checks the project answers without rendering; each item pass, fail, snoozed, notApplicable or unknown with a reason, a bar or track and maybe a Fix the user may run in the app. "
            + "action: status (open: only failing or unknown items); snooze (id, days or until yyyy-MM-dd; neither: until cleared); na (id: not applicable to this song); clear (id); deadline (date yyyy-MM-dd, target 1-100, clear); note (id: a note for the user at the item's bar, with its Fix only if a Fix of yours would be allowed). Writes are one Undo step. You cannot run a Fix.",
            """{"properties":{"action":{"enum":["status","snooze","na","clear","deadline","note"]},"id":{"type":"string"},"open":{"type":"boolean"},"days":{"type":"integer"},"until":{"type":"string"},"date":{"type":"string"},"target":{"type":"integer"},"clear":{"type":"boolean"}},"required":["action"]}"""),
        ("gas_undo", "Undo", false, true,
            "Undo or redo whole calls: action undo or redo, steps (default 1).",
            """{"properties":{"action":{"enum":["undo","redo"]},"steps":{"type":"integer"}}}"""),
        ("gas_call", "Any Operation", false, true,
            "Run any operation open to remote control by its id, under the same rules: name from gas_library commands, args as it lists them.",
            """{"properties":{"name":{"type":"string"},"args":{"type":"object"}},"required":["name"]}"""),
    ];

    /// <summary>
    /// Write tools that accept dryRun:true. The set serves two readers. Definition adds the
    /// optional dryRun boolean to the input schema of each tool named here, and DryRuns answers the
    /// same question by name at call time. A name added here therefore gets both the schema
    /// property and the check. Write tools left out, such as gas_transport, gas_mix, gas_render,
    /// gas_script, gas_undo and gas_call, get no dryRun property. Because every schema is closed
    /// with additionalProperties false, a client that checks arguments against the schema would not
    /// send dryRun to them.
    /// </summary>
    private static readonly HashSet<string> DryRunTools = new()
        { "gas_song", "gas_tracks", "gas_clips", "gas_pattern", "gas_drums", "gas_devices", "gas_channel", "gas_params",
          "gas_automation", "gas_arrange", "gas_notes", "gas_modulation", "gas_audio", "gas_space", "gas_annotations", "gas_finish" };

    /// <summary>
    /// Write tools that Definition marks as idempotent rather than destructive. For a tool that is
    /// not read-only, DestructiveHint is true exactly when the name is absent here, and
    /// IdempotentHint is true exactly when it is present. Traced: gas_params (ReadOnly false,
    /// listed) gives destructive false, idempotent true. gas_song (ReadOnly false, not listed)
    /// gives destructive true, idempotent false. gas_overview (ReadOnly true) gives destructive
    /// false, idempotent true whether listed or not. So a write tool is always one or the other,
    /// never both or neither.
    /// </summary>
    private static readonly HashSet<string> Idempotent =
        ["gas_params", "gas_channel", "gas_automation", "gas_transport"];

    /// <summary>What each tool answers: its result and an error object inside.</summary>
    private static readonly Dictionary<string, JsonObject> OutputSchemas = new()
    {
        ["gas_connect"] = Obj(("projectEpoch", "integer"), ("name", "string"), ("tempo", "number"),
            ("timeSignature", "string"), ("key", "string"), ("trackCount", "integer"), ("guide", "string")),
        ["gas_overview"] = Obj(("projectEpoch", "integer"), ("tempo", "number"), ("sections", "array"), ("markers", "array"),
            ("tracks", "array"), ("offset", "integer")),
        ["gas_read"] = new(),
        ["gas_library"] = Obj(("total", "integer"), ("offset", "integer"), ("items", "array")),
        ["gas_song"] = Obj(("projectEpoch", "integer"), ("tempo", "number"), ("timeSignature", "string")),
        ["gas_tracks"] = Obj(),
        ["gas_clips"] = Obj(),
        ["gas_pattern"] = Obj(),
        ["gas_drums"] = Obj(),
        ["gas_devices"] = Obj(),
        ["gas_channel"] = Obj(),
        ["gas_params"] = Obj(),
        ["gas_automation"] = Obj(),
        ["gas_arrange"] = Obj(),
        ["gas_annotations"] = Obj(),
        ["gas_finish"] = Obj(("overall", "integer"), ("text", "string"), ("stages", "array"), ("items", "array")),
        ["gas_transport"] = Obj(("playing", "boolean"), ("beat", "number"), ("position", "string")),
        ["gas_measure"] = Obj(("playing", "boolean"), ("seconds", "number"), ("tracks", "array"), ("master", "object")),
        ["gas_analyze"] = Obj(("jobId", "string"), ("status", "string")),
        ["gas_mix"] = new(),
        ["gas_job"] = Obj(("jobId", "string"), ("name", "string"), ("status", "string")),
        ["gas_undo"] = Obj(("steps", "integer")),
        ["gas_notes"] = Obj(("clipId", "integer"), ("notes", "integer"), ("text", "string")),
        ["gas_modulation"] = Obj(("mapped", "array"), ("macros", "array"), ("modulations", "array")),
        ["gas_audio"] = Obj(("hitpoints", "integer")),
        ["gas_render"] = Obj(("jobId", "string"), ("path", "string")),
        ["gas_space"] = Obj(("planes", "array"), ("unplaced", "array"), ("overlaps", "array")),
        ["gas_watch"] = Obj(("event", "string")),
        ["gas_script"] = new(),
    };

    /// <summary>
    /// Builds a small object schema: type object, with one property per field, each property
    /// carrying only its type name. For example, Obj(("steps", "integer")) gives {type:object,
    /// properties:{steps:{type:integer}}}. With no fields it still declares type object and an
    /// empty properties object. A bare new JsonObject, as used in OutputSchemas for gas_read,
    /// gas_mix and gas_script, declares nothing and so leaves the result unconstrained. No field is
    /// marked required, so each listed field only describes what may appear. A repeated field name
    /// would make the JsonObject constructor throw.
    /// </summary>
    private static JsonObject Obj(params (string Name, string Type)[] fields) => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject(fields.Select(f => new KeyValuePair<string, JsonNode?>(f.Name, new JsonObject { ["type"] = f.Type }))),
    };

    /// <summary>
    /// Puts a tool's result schema into the envelope that every output schema shares: an object
    /// with result and error, where error has integer code, string message and object data. The
    /// result node is deep-cloned because a JsonNode can have only one parent. The entries in
    /// OutputSchemas are shared static objects, and attaching one directly would tie it to this
    /// envelope. A second definition for the same tool, from another List call or Connect after
    /// List, would then throw. The clone keeps the static entries parentless and reusable on every
    /// call.
    /// </summary>
    private static JsonObject Wrap(JsonObject result) => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["result"] = result.DeepClone(),
            ["error"] = Obj(("code", "integer"), ("message", "string"), ("data", "object")),
        },
    };

    /// <summary>
    /// True only for names in DryRunTools; any other name, unknown ones included, gives false. The
    /// answer matches whether Definition put a dryRun property into that tool's input schema, since
    /// both read the same set.
    /// </summary>
    public static bool DryRuns(string name) => DryRunTools.Contains(name);
    /// <summary>
    /// Finds the name in the Tools array by exact, case-sensitive comparison in a linear scan.
    /// gas_script counts as known even when List leaves it out because scripts is false.
    /// </summary>
    public static bool Known(string name) => Tools.Any(t => t.Name == name);
    /// <summary>
    /// True only for a known tool whose NeedsEpoch flag is set, which is exactly a tool whose input
    /// schema lists projectEpoch as required. Unknown names give false. So do gas_connect,
    /// gas_overview, gas_watch and gas_job, the tools a client can call without a current
    /// projectEpoch.
    /// </summary>
    public static bool Guarded(string name) => Tools.Any(t => t.Name == name && t.NeedsEpoch);
    /// <summary>
    /// Builds a Tool for each entry in the order of the Tools array, so gas_connect comes first.
    /// With scripts false, only gas_script is dropped and every other tool stays. Nothing is
    /// cached: every call parses, edits and serializes each schema again, so repeated calls return
    /// equal but separately built definitions.
    /// </summary>
    public static List<Tool> List(bool scripts = true) => Tools.Where(t => scripts || t.Name != "gas_script").Select(Definition).ToList();
    /// <summary>Offered before a project works, so Connect can say how to start.</summary>
    public static Tool Connect() => Definition(Tools[0]);

    /// <summary>
    /// Turns one catalogue entry into the protocol's Tool. The steps run in order: parse the
    /// argument schema, declare it an object and close it, add projectEpoch when the tool needs an
    /// epoch, and add dryRun when the tool is in DryRunTools. It then adds image for gas_measure
    /// and gas_job, serializes the schema, and attaches the wrapped output schema and the hints.
    /// Every schema string must hold a properties object. The added arguments are written into it
    /// through a non-null assertion, so a tool needing any of them without properties would fail
    /// with a null reference here.
    /// </summary>
    private static Tool Definition((string Name, string Title, bool ReadOnly, bool NeedsEpoch, string Description, string Schema) t)
    {
        // The schema is parsed from the string on every call, so the edits below land on a private
        // copy and never build up. Calling Definition twice for one tool gives the same schema,
        // not projectEpoch added twice to its required list.
        var schema = JsonNode.Parse(t.Schema)!.AsObject();
        // Insert at index 0 puts type first in the serialized schema, ahead of properties and
        // required, where an Add would place it last. The schema strings in Tools leave the
        // top-level type out and rely on this line. A string that set type itself would make this
        // insert fail, since a JsonObject key can appear only once.
        schema.Insert(0, "type", "object");
        // Closes every input schema at the top level: only the properties named in it are allowed.
        // That is why projectEpoch, dryRun and image are written into properties below instead of
        // simply being read by the server; a client validating against the schema would otherwise
        // refuse a call that carries them. Nested objects such as loop, matrix or fix are not
        // closed, because the flag is set on the top level only.
        schema["additionalProperties"] = false;
        // Tools with NeedsEpoch get projectEpoch as a required integer argument. Traced: gas_read
        // starts with required ["what"] and ends with ["what","projectEpoch"]. gas_song has no
        // required list, so one is created holding projectEpoch alone. gas_job has required
        // ["jobId"] and NeedsEpoch false, so it skips this block and keeps only jobId.
        if (t.NeedsEpoch)
        {
            // Inserted at index 0, so projectEpoch is listed first among the arguments, before the
            // tool's own properties. None of the schema strings defines projectEpoch itself, so
            // the key is new here.
            schema["properties"]!.AsObject().Insert(0, "projectEpoch", new JsonObject
                { ["type"] = "integer", ["description"] = Epoch });
            // An existing required array is extended in place, keeping the tool's own required
            // arguments first and in their order. The else branch covers schemas with no required
            // list. A required value that is not an array also falls to the else branch and is
            // replaced by a list holding only projectEpoch.
            if (schema["required"] is JsonArray required)
                required.Add("projectEpoch");
            else
                schema["required"] = new JsonArray("projectEpoch");
        }
        // dryRun is added as an optional boolean, never required, and only to tools in
        // DryRunTools, the set DryRuns also reads. The indexer appends it at the end of
        // properties. No schema string defines dryRun, so this adds the property and overwrites
        // nothing.
        if (DryRunTools.Contains(t.Name))
            schema["properties"]!.AsObject()["dryRun"] = new JsonObject
            {
                ["type"] = "boolean",
                ["description"] = "Try the call and take it back: answers with what it would change (wouldChange) and its result; nothing stays.",
            };
        // Only gas_measure and gas_job get the optional image flag, which asks for a PNG chart
        // alongside the data. An analysis started by gas_analyze answers with a jobId and is read
        // back through gas_job, so the chart for an analysis is requested there and not on
        // gas_analyze.
        if (t.Name is "gas_measure" or "gas_job")
            schema["properties"]!.AsObject()["image"] = new JsonObject
            {
                ["type"] = "boolean",
                ["description"] = "Also a PNG chart of the spectrum (31 bands) and, for an analysis, the loudness of each bar.",
            };
        // InputSchema is the edited schema serialized to a JsonElement. OutputSchema always has
        // the result/error envelope. A tool found in OutputSchemas gets its entry as result, and a
        // tool with no entry, gas_call here, gets an empty result schema that allows any result.
        // ReadOnlyHint copies the flag. DestructiveHint and IdempotentHint come from the read-only
        // flag and the Idempotent set, as traced there. OpenWorldHint is false for every tool.
        return new Tool
        {
            Name = t.Name,
            Title = t.Title,
            Description = t.Description,
            InputSchema = JsonSerializer.SerializeToElement(schema),
            OutputSchema = JsonSerializer.SerializeToElement(OutputSchemas.TryGetValue(t.Name, out var out_) ? Wrap(out_) : Wrap(new JsonObject())),
            Annotations = new ToolAnnotations
            {
                ReadOnlyHint = t.ReadOnly,
                DestructiveHint = !t.ReadOnly && !Idempotent.Contains(t.Name),
                IdempotentHint = t.ReadOnly || Idempotent.Contains(t.Name),
                OpenWorldHint = false,
            },
        };
    }
}
