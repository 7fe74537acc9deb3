using System.Linq;
using System.Text.Json.Nodes;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.External;

/// <summary>
/// One phone (or laptop) that has been paired and so holds a token. The display name is what the user
/// typed when pairing.
/// </summary>
public sealed record RemoteDevice(string Id, string Name, DateTime CreatedUtc, DateTime LastSeenUtc);

/// <summary>
/// A short pairing code. An eight-character code is shown on screen in two groups of four
/// (<c>XXXX-XXXX</c>).
/// </summary>
public sealed record RemotePairingCode(string Code, DateTime ExpiresUtc)
{
    /// <summary>
    /// An eight-character code such as "ABCD1234" shows as "ABCD-1234". Any other length, including
    /// an empty code, is shown unchanged.
    /// </summary>
    public string Display => Code.Length == 8 ? Code[..4] + "-" + Code[4..] : Code;
}

/// <summary>
/// The result of pairing: the new <see cref="RemoteDevice"/> and the bearer token it should send with
/// every later request.
/// </summary>
public sealed record RemotePairResult(RemoteDevice Device, string Token);

/// <summary>
/// Decides which commands a paired device may run and adjusts the arguments it sends.
/// </summary>
public static class RemoteCommandPolicy
{
    /// <summary>
    /// Commands that delete material from the project.
    /// </summary>
    public static readonly IReadOnlySet<string> DeletesMusic = new HashSet<string>(StringComparer.Ordinal)
    {
        "track.delete", "track.deleteTracks", "track.deleteUnused", "track.deleteAlternative",
        "clip.delete", "edit.cut", "edit.cutTime", "edit.deleteTime",
        "session.deleteClip", "session.deleteScene"
    };

    /// <summary>
    /// Returns <paramref name="args"/> with the controller-only switches cleared (see
    /// <see cref="WithoutControllers"/>) and, for notes, the origin set to "remote".
    /// </summary>
    public static JsonObject ForRemote(string name, JsonObject args)
    {
        // This must run before the origin is set below. WithoutControllers stamps notes with
        // "script", and the line that follows overwrites that with "remote". Swapping the two
        // steps would leave remote notes marked as scripted.
        args = WithoutControllers(name, args);
        // Notes added from a paired device are marked as remote.
        if (name is "notes.add" or "finish.toNotes")
            args["origin"] = "remote";
        // When args is not null, this is the same object the caller passed in, changed in place.
        // It is not a copy.
        return args;
    }

    /// <summary>Clears the switches that would otherwise run an automatic assignment or generation, and
    /// marks notes with the origin "script". Always returns an object, creating one when
    /// <paramref name="args"/> is null.</summary>
    public static JsonObject WithoutControllers(string name, JsonObject? args)
    {
        // A null args becomes a fresh empty object, so callers always get an object they can index
        // into. In that case the returned instance differs from the argument.
        args ??= new JsonObject();
        // These switches are overwritten whatever the caller sent. A caller asking for assignment
        // still ends up with "none".
        if (name == "device.buildSmartMacros")
            args["assign"] = "none";   // no automatic assignment
        // This is forced to false even when the caller sent true or left it out.
        if (name == "arrangement.applyAdvice")
            args["generate"] = false;  // no automatic generation
        // This applies to both note commands, so any origin the caller supplied is replaced.
        if (name is "notes.add" or "finish.toNotes")
            args["origin"] = "script";
        // When a non-null object was passed in, the caller's object itself has been changed.
        return args;
    }

    /// <summary>True when the name is registered as compact-only.</summary>
    public static bool IsCompactOnly(string name) => CompactOnly.Contains(name);

    /// <summary>True when the name is registered as a background command.</summary>
    public static bool IsBackground(string name) => Background.Contains(name);

    /// <summary>True when the name is registered as an awaited command.</summary>
    public static bool IsAwaited(string name) => Awaited.Contains(name);

    /// <summary>
    /// True when the named command may be run by a paired device. Unknown commands are refused;
    /// background and awaited commands are allowed when the registry runs them asynchronously; all
    /// others must be in the allowed list and not asynchronous.
    /// </summary>
    public static bool Allows(CommandRegistry registry, string name)
    {
        // A name that the registry does not know is refused before the lists are checked. Being
        // listed in Allowed, Background or Awaited is not enough on its own.
        if (registry.Find(name) is null) return false;
        // Background commands need no entry in Allowed. They pass only if the registry runs them
        // asynchronously, so a background name registered as synchronous is refused.
        if (Background.Contains(name))
            return registry.IsAsync(name);
        // Awaited commands follow the same rule as background ones: they are allowed only when
        // registered as asynchronous.
        if (Awaited.Contains(name))
            return registry.IsAsync(name);
        // A name in Allowed is refused if the registry marks it asynchronous. Only synchronous
        // handlers come through this list. CompactOnly membership is not consulted here.
        return Allowed.Contains(name) && !registry.IsAsync(name);
    }

    /// <summary>
    /// Gate for <c>instrument.set</c> and <c>device.add</c>: a built-in <see cref="DeviceTypes"/> id
    /// always loads; any other type id must be listed by <c>plugin.list</c>. Other commands, and calls
    /// without a string type, pass.
    /// </summary>
    public static bool CanLoad(CommandRegistry registry, string name, JsonObject? args)
    {
        // This is only a load gate and not a permission check. Every other command returns true
        // here and must be screened by Allows.
        if (name is not ("instrument.set" or "device.add")) return true;
        // If the type is missing, null, or not a string (for example a number), the call passes
        // this gate unchecked.
        if (args?["type"] is not JsonValue typeIdNode || !typeIdNode.TryGetValue<string>(out var type)) return true;
        // An empty type passes only for instrument.set. For device.add, an empty string goes on to
        // the built-in and plug-in lookups.
        if (type.Length == 0 && name == "instrument.set") return true;
        // Built-in ids are accepted without running plugin.list.
        if (DeviceTypes.FindBuiltIn(type) is not null) return true;     // built-in type — always loads
        // plugin.list is executed on every check, with null arguments. If it returns null or has
        // no "plugins" array, the load is refused.
        var list = registry.Execute("plugin.list")?["plugins"] as JsonArray;
        // The match is exact and case-sensitive on typeId. Null entries and entries without a
        // typeId never match, and an empty plug-in list refuses every non-built-in type.
        return list is not null && list.Any(p => p?["typeId"]?.GetValue<string>() == type);
    }

    /// <summary>The commands a paired device is allowed to run. Anything not listed here is refused.</summary>
    static readonly HashSet<string> Allowed = new(StringComparer.Ordinal)
    {
        "transport.play", "transport.continue", "transport.stop", "transport.togglePlay",
        "transport.locate", "transport.state", "tempo.state", "tempo.setEnabled", "tempo.addPoint",
        "tempo.movePoint", "tempo.removePoint", "tempo.clear", "tempo.setPoints",
        "song.info", "song.setTempo", "song.setTimeSignature", "song.setLoop", "song.toggleLoop",
        "song.setLoopSkip", "song.setRootNote", "song.setScale", "song.setScaleMode",
        "chord.list", "chord.add", "chord.edit", "chord.delete", "chord.clear", "chord.generate", "chord.progressions",
        "metronome.set", "metronome.toggle", "metronome.setCountIn",
        "automix.state", "automix.guessTemplate", "automix.devicesOff", "automix.streaming",
        "automix.compareHistory", "automix.saveSnapshot", "automix.recallSnapshot", "automix.deleteSnapshot", "automix.hearSnapshot", "automix.compareSnapshots", "automix.snapshotsToSections", "automix.speaker", "project.setExportTail", "automix.glideSnapshots", "automix.trackStory", "automix.setNote", "automix.deliverables", "automix.scoreBreakdown", "automix.revert", "automix.preflight", "automix.setStrength", "automix.colorByRole", "automix.whatIf", "automix.loudnessCurve", "automix.tilt", "automix.learned", "automix.snooze", "automix.sectionScores", "automix.cardHistory", "automix.scoreChange", "automix.bypassTrack", "automix.todo", "automix.previewPlan",
        "automix.lockParts", "automix.hearVersion", "automix.showFrom", "automix.compareTracks", "automix.roleNames", "automix.applyRoleNames", "automix.goal", "automix.scoreByRole", "automix.log", "automix.cardsHere", "automix.backToLog", "automix.hearProblem", "automix.hearLog", "automix.markProblems", "automix.logChanges", "automix.cardsLike", "automix.partsOptions", "automix.partsTable", "automix.logNote", "automix.lockTrack", "automix.listenReference", "automix.preview", "automix.compareBefore", "automix.setRole", "automix.setPlane", "automix.setTemplate", "automix.dismiss", "automix.restoreDismissed", "automix.compare", "automix.remove", "automix.cancel", "master.assistantBypass", "master.assistantRemove",
        "meter.cancelAnalysis",
        "track.create", "track.delete", "track.deleteTracks", "track.move", "track.group", "track.ungroup", "track.setOutput", "instrument.set",
        "device.add", "device.remove", "device.move", "device.types", "device.presets", "device.applyPreset", "plugin.list",
        "drumrack.pads", "drumrack.setPadSynth", "drumrack.clearPad", "drumrack.movePad",
        "drumsynth.setModel", "drumsynth.models",
        "track.rename", "track.setColor", "track.setVolume", "track.setPan", "track.setMute", "track.setSolo",
        "track.select", "track.setSend", "track.setPreFader",
        "edit.undo", "edit.redo",
        "clip.create", "clip.delete", "clip.move", "clip.resize", "clip.trimStart", "clip.duplicate", "clip.split",
        "clip.rename", "clip.setColor", "clip.setEnabled", "clip.select", "clip.selection", "clip.list",
        "clip.setGain", "clip.setFades", "clip.setPitch", "clip.setFormant",
        "clip.setPitchEnvelope", "clip.enablePitchEnvelope", "clip.clearPitchEnvelope",
        "clip.setVariAudio", "clip.quantizePitch", "clip.straightenPitch",
        "clip.resetVariAudio", "clip.transposeVariAudio", "clip.variAudioToMidi",
        "pattern.create", "pattern.convert", "pattern.configure", "pattern.setStep", "pattern.paint", "pattern.setRow",
        "pattern.addRow", "pattern.removeRow", "pattern.clear",
        "pattern.state", "pattern.setStepLayer",
        "marker.list", "marker.add", "marker.edit", "marker.delete", "marker.locate",
        "note.add", "note.addMany", "note.remove", "note.move", "note.resize", "note.setVelocity", "note.setVelocity16",
        "note.setExpression", "note.setChance", "note.setVelocityRange",
        "note.quantize", "note.transpose", "note.transposeInScale", "note.strum", "note.humanize",
        "note.arpeggiate", "note.stack", "note.generateRhythm", "note.generateMelody",
        "clip.magicWand", "clip.magicWandGroup", "clip.analyzeMotif", "automation.magicWand",
        "note.scale", "note.list", "note.editMany",
        "music.scales", "music.chords", "music.scale", "music.chord", "music.snap",
        "music.euclidean", "music.quantize", "music.humanize",
        "device.setBypass", "device.setParam", "device.list", "device.params",
        "instrument.setParam", "instrument.info",
        "channel.params", "channel.setParam", "channel.setBypass", "channel.reset",
        "channel.factoryPresets", "channel.loadFactoryPreset",
        "automation.list", "automation.setPoints", "automation.offsetVolume", "automation.addPoint", "automation.movePoint",
        "automation.setCurve", "automation.removePoint", "automation.clear",
        "automation.reenable",
        "session.info", "session.addScene", "session.duplicateScene", "session.deleteScene", "session.renameScene",
        "session.moveScene", "session.setSceneTempo", "session.setQuantization", "session.createClip", "session.deleteClip",
        "session.moveClip", "session.setClipLaunch", "session.setFollowAction", "session.setClipSend", "session.launchClip",
        "session.releaseClip", "session.launchScene", "session.stopTrack", "session.stopAll", "session.backToArrangement",
        "session.toArrangement", "session.fromArrangement", "session.setAutomation", "session.setAutomationEnabled",
        "scene.setTransition", "scene.setDefaultTransition", "scene.transitionHold",
        "structure.list", "structure.apply",
        "arrangement.autoArrangePlan", "arrangement.autoArrange", "arrangement.energy", "arrangement.presets", "edit.insertSilence", "edit.deleteTime", "edit.duplicateTime",
        "track.duplicate", "device.setSidechain", "note.generateChords", "note.ornament", "note.timeWarp",
        "note.shapeVelocity", "note.chop", "note.span", "note.connect", "note.recombine", "note.generateSeed", "note.generateShape",
        "groove.list", "groove.add", "groove.extract", "groove.update", "groove.remove", "groove.setAmount", "clip.setGroove", "clip.commitGroove",
        "modulation.list", "modulation.map", "modulation.setDepth", "modulation.unmap",
        "macro.map", "macro.setRange",
        "lfo.applyPreset", "template.list", "template.insertTracks", "channel.presets",
        "channel.loadPreset",
        "clip.setReverse", "clip.setWarp", "clip.setWarpMode", "warp.addMarker", "warp.moveMarker", "warp.removeMarker",
        "hitpoints.list", "hitpoints.setDetection", "hitpoints.add", "hitpoints.move", "hitpoints.remove",
        "hitpoints.reset", "hitpoints.toWarpMarkers", "hitpoints.toMidi",
        "mixspace.setPosition", "mixspace.reset", "mixspace.placeAll", "mixspace.state", "mixspace.automatePlace", "mixspace.keyframe", "mixspace.clearMotion", "mixspace.thinMotion", "mixspace.pattern",
        "mixspace.saveScene", "mixspace.recallScene", "mixspace.deleteScene", "mixspace.morphScene", "mixspace.scenes",
        "mixspace.fixMasking", "mixspace.spreadPairs", "mixspace.mirror", "mixspace.applyStage", "mixspace.scenesToSections", "mixspace.collisions",
        "mixspace.separateMotion", "mixspace.soloArea", "mixspace.untangle",
        "mixspace.hearScene", "mixspace.keyframeEase", "mixspace.quantizeMotion", "mixspace.copyMotion", "mixspace.rotate", "mixspace.spotlight", "mixspace.resetAll",
        "mixspace.monoCheck", "mixspace.heightFromNotes",
        "mixspace.loudnessMotion", "mixspace.copyPlace",
        "mixspace.keysToMarkers", "mixspace.pin",
        "mixspace.placePreset", "mixspace.editKeyframe", "mixspace.deleteKeyframe",
        "mixspace.transformMotion", "mixspace.roomPreset", "mixspace.link",
        "mixspace.shiftKeyframes", "mixspace.pasteKeyframes", "mixspace.spread", "mixspace.planeBalance",
        "mixspace.applyLayout", "mixspace.layouts", "mixspace.bake", "mixspace.makeWay", "mixspace.depthByTone", "mixspace.compareScenes", "mixspace.alternatives", "mixspace.hearPrevious", "mixspace.panFromNotes", "mixspace.placeHistory", "mixspace.hearPast", "mixspace.pairMotion", "mixspace.follow", "mixspace.exportCsv", "mixspace.importCsv", "mixspace.swap",
        "mixspace.humanize", "mixspace.distribute", "mixspace.sameDistance", "mixspace.saveSelection", "mixspace.deleteSelection", "mixspace.selections", "mixspace.moveBy", "mixspace.tracksOf", "mixspace.centreGroup", "mixspace.keyframeGroup",
        "mixspace.align", "mixspace.sameHeight", "mixspace.sameWidth",
        "mixspace.widthBySound",
        "mixspace.heightByTone",
        "mixspace.jumps", "mixspace.smoothJumps",
        "master.setVolume", "master.setPan",
        "device.buildSmartMacros",
        "transport.auditionTransitions", "transport.auditionNext", "transport.auditionPrevious", "transport.auditionReplay", "transport.auditionStop", "transport.auditionState", "transport.setAuditionBars",
        "marker.setTransitionState",
        "arrangement.transitions", "arrangement.advice", "arrangement.setEnergyTarget", "arrangement.setEnergyProfile", "arrangement.applyAdvice", "arrangement.matrix", "arrangement.setLayer", "arrangement.setLayers",
        "notes.list", "notes.add", "notes.update", "notes.remove", "notes.setStatus",
        "finish.status", "finish.setItemState", "finish.setDeadline", "finish.toNotes",
        "device.explainListen", "device.explainListenState", "device.cancelExplain"
    };

    // Commands registered as compact-only.
    private static readonly HashSet<string> CompactOnly = new(StringComparer.Ordinal)
    {
        "device.savePreset", "channel.savePreset", "project.exportAudio", "project.exportStems"
    };

    // Commands whose handler runs in the background.
    private static readonly HashSet<string> Background = new(StringComparer.Ordinal)
    {
        "automix.analyze", "automix.apply", "automix.accept", "automix.acceptMany", "automix.endPreview", "automix.withdraw", "automix.fixSafe", "automix.acceptLike", "automix.applyAll", "master.assistant", "meter.analyze",
        "device.explainChain", "meter.explainBand"
    };

    // Commands whose result is awaited before replying.
    private static readonly HashSet<string> Awaited = new(StringComparer.Ordinal)
    {
        "meter.measure", "meter.spectrum"
    };
}
