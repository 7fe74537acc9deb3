/*
 * Turns a Bitwig Studio project file into the project model plus an import report. Read loads the
 * bytes, checks the magic and parses the container with BitwigArchive, then hands the object tree
 * to the private Reader. Reader's Run works in a fixed order: tempo and time signature, then the
 * track tree (groups and tracks in order, then FX channels gathered from every level), then
 * scenes, then each track's mixer, devices, arrangement clips and launcher clips. Across those
 * steps Reader shares id counters, maps from source objects to track ids that outputs and sends
 * look up later, a cache of resolved sample paths, and the counters and warnings that become
 * report lines. Most content it cannot carry over is dropped and listed in the report.
 * AbletonImportException is thrown when the file cannot be read or parsed, the root has an
 * unexpected class, or the tempo or track tree is missing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Interchange;

/// <summary>Reads a Bitwig Studio project (.bwproject) into the project model.</summary>
/// <remarks>Checked against Bitwig Studio 5.1 and 5.2; other versions are read with a warning.</remarks>
public static class BitwigProjectReader
{
    /// <summary>Bitwig's own export, used when a file is only partly understood.</summary>
    public const string DawProjectAdvice =
        "To carry over more, export from Bitwig with File → Export → DAWproject and use File → Import DAWproject.";

    /// <summary>
    /// The tempo parameter's name must equal this text, or Run throws instead of guessing a tempo.
    /// </summary>
    private const string TempoParam = "TEMPO";
    /// <summary>
    /// Layout-node classes that DefaultType uses to choose MIDI or audio when a track has no clips
    /// to decide.
    /// </summary>
    private const uint StructureInstrument = 648;
    private const uint StructureAudio = 647;
    /// <summary>
    /// Only a version string whose part before the first dot parses to this number passes
    /// CheckVersion without a warning.
    /// </summary>
    private const int KnownMajorVersion = 5;
    /// <summary>
    /// Caps the windows one looped clip can produce, so a very short loop across a long clip cannot
    /// create an unbounded number of clip models.
    /// </summary>
    private const int MaxLoopWindows = 4096;
    /// <summary>
    /// Resolve tries a relative sample path against the project folder and then its parents, this
    /// many folders in total.
    /// </summary>
    private const int MaxFoldersUp = 3;
    /// <summary>
    /// Tolerance, in BPM, for deciding that a beat map runs at the project tempo.
    /// </summary>
    private const double SameTempo = 0.01;

    // Class ids kept apart so the classification below reads against the file's own keys.
    private static class C
    {
        /// <summary>
        /// Class ids are compared against BitwigObject.Class; the literal 0x1DD that Walk tests for
        /// groups has the same value as Group.
        /// </summary>
        public const uint Root = 46; public const uint Group = 477;
        public const uint Track = 144; public const uint NoteClip = 71;
        public const uint AudioClip = 238; public const uint AudioEvent = 212;
    }

    private static class F   // field ids shared by every object
    {
        public const uint Transport = 3033, RootGroup = 1245;
        public const uint Tempo = 529, TimeSignature = 530, TimeSignatureValue = 7358;
        public const uint ParamName = 701, ParamValue = 712;
        public const uint ParamBool = 210, Name = 347, Color = 1356, Kind = 2343;
        public const uint Children = 1246, Effects = 1247, GroupMaster = 1248;
        public const uint Scenes = 1250, SceneList = 659, SceneName = 265;
        public const uint Timeline = 349, MainLane = 568, ExtraLanes = 569;
        public const uint Items = 543, Slots = 350, SlotList = 561, SlotClip = 576;
        public const uint DeviceChain = 356, DeviceList = 324, DeviceInfo = 407;
        public const uint DeviceName = 154, DeviceVendor = 155, DeviceRole = 157;
        public const uint DeviceContents = 164;
        public const uint ContentList = 524, ContentName = 697;
        public const uint Mixer = 357, Volume = 420, Pan = 421, Mute = 422;
        public const uint Sends = 165, SendAmount = 2739, SendTarget = 3024;
        public const uint Output = 2199, OutputTarget = 2203;
        public const uint Start = 687, Length = 38, ClipName = 646, ClipColor = 640, Muted = 4344;
        public const uint Content = 648, Region = 2447, LoopOn = 2449, Loop = 2450;
        public const uint PlayStart = 2444;
        public const uint Lanes = 1180, LaneList = 6347, Key = 238, Channel = 9857, Velocity = 239;
        public const uint SourceOffset = 3076, Sample = 525, SampleFile = 1204;
        public const uint BeatMap = 402, MapSeconds = 166;
        public const uint StretchMode = 1200;
        public const uint FileEntry = 4766;
        public const uint FileName = 1298, RelativePath = 3386, Location = 3387, Locations = 21,
                          LocationList = 3163, AbsolutePath = 59;
        public const uint StructureRoot = 2770, StructureName = 2769,
                         StructureChildren = 2766, StructureEffects = 2767;
        public const uint MarkersHolder = 96, MarkerList = 382;

        /// <summary>
        /// Raw field keys on an audio event's content; if any of them is present, the event counts
        /// toward the envelope tally.
        /// </summary>
        public static readonly uint[] EventEnvelopes = [0xC33, 0xC34, 0xC35]; // gain, pan, pitch
    }

    /// <summary>
    /// The time-signature code of 4/4: bits 4-7 are the denominator's exponent and
    /// bits 0-3 the numerator.
    /// </summary>
    private const uint FourFourCode = 0x1000_0024;

    /// <summary>Reads the file; throws <see cref="AbletonImportException"/> on failure.</summary>
    public static ImportResult Read(string path)
    {
        byte[] data;
        // Only I/O and access errors are turned into an import error that names the file; other
        // exceptions pass through unchanged.
        try { data = File.ReadAllBytes(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new AbletonImportException(
                $"“{Path.GetFileName(path)}” could not be read: {exception.Message}", exception);
        }
        // The magic check runs before parsing, so a file that is not a Bitwig project gets a short
        // message instead of a format error.
        if (!BitwigArchive.HasMagic(data))
            throw new AbletonImportException(
                $"“{Path.GetFileName(path)}” is not a Bitwig project.");

        BitwigArchive archive;
        try { archive = BitwigArchive.Read(data); }
        catch (BitwigFormatException exception)
        {
            throw new AbletonImportException(
                $"“{Path.GetFileName(path)}” could not be read as a Bitwig project: {exception.Message}. " +
                $"The file may be damaged or from a Bitwig version this import does not know yet. {DawProjectAdvice}",
                exception);
        }

        // Resolve uses this folder as the base for relative sample paths; "." is the fallback when
        // the full path has no directory part.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";
        // The report shows the file name with its extension, while the project is named without
        // it.
        return new Reader(archive, folder, Path.GetFileName(path)).Run(Path.GetFileNameWithoutExtension(path));
    }

    /// <summary>The project file in a folder (.bwproject), preferring the most recent one.</summary>
    public static string? ProjectIn(string path)
    {
        // An explicit project path is returned only when the file exists. For a folder, the newest
        // .bwproject by last write time is returned, or null when there is none.
        if (IsProjectFile(path)) return File.Exists(path) ? path : null;
        if (!Directory.Exists(path)) return null;
        return Directory.EnumerateFiles(path, "*.bwproject")
                        .Where(IsProjectFile)
                        .OrderByDescending(File.GetLastWriteTimeUtc)
                        .FirstOrDefault();
    }

    /// <summary>True if the path names a Bitwig project file.</summary>
    public static bool IsProjectFile(string path) =>
        path.EndsWith(".bwproject", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Bitwig's stored volume is a cube root of the linear gain (1.0 is 0 dB).
    /// <c>dB = 20·log10(s³)</c>.
    /// </summary>
    public static double VolumeDb(double stored) =>
        Decibels.FromGain(stored * stored * stored);

    /// <summary>Decodes the time-signature assignment exactly as assigned.</summary>
    public static TimeSignature DecodeTimeSignature(uint value, out bool confirmed)
    {
        // Only the exact 4/4 code counts as confirmed. Any other value is still decoded but makes
        // ReadSignature warn.
        confirmed = value == FourFourCode;
        // Worked example: 0x37 has 3 in bits 4-7, giving a denominator of 1<<3 = 8, and 7 in bits
        // 0-3, so 7/8. Exponent bits of 8 or more give a denominator of 0, which
        // TimeSignature.IsValid is left to reject, and then 4/4 is returned.
        var denominatorBits = (int)(value >> 4) & 0xF;
        var denominator = denominatorBits < 8 ? 1 << denominatorBits : 0;
        var numerator = (int)value & 0xF;
        return TimeSignature.IsValid(numerator, denominator) ? new TimeSignature(numerator, denominator) : TimeSignature.FourFour;
    }

    /// <summary>
    /// Builds the exception Run throws when the tree's structure is not as expected. The message
    /// ends with the DAWproject advice.
    /// </summary>
    private static AbletonImportException Unknown(string displayName, string what) =>
        new(
            $"“{displayName}” could not be read as a Bitwig project: {what}. " +
            $"It may be from a Bitwig version this import does not know yet. {DawProjectAdvice}");

    /// <summary>A track waiting to be built, with the kinds of clip it takes.</summary>
    private sealed record Pending(BitwigObject Source, BitwigObject? Mixer, ulong Id, TrackType Type, ulong? Parent, string Name)
    {
        /// <summary>
        /// Both flags are true for every track except the two halves of a split track, where
        /// AddTrack clears one on each half. Fits reads them to send each clip to the right half.
        /// </summary>
        public bool TakesNotes { get; init; } = true;
        public bool TakesAudio { get; init; } = true;
    }

    /// <summary>Builds the project from the tree, attaching clips, notes and audio to tracks.</summary>
    private sealed class Reader(BitwigArchive archive, string folder, string fileName)
    {
        /// <summary>
        /// Free-text warnings. The same text can be added several times, because clip enumerations
        /// are repeated; Run removes the duplicates.
        /// </summary>
        private readonly List<string> _warnings = [];
        /// <summary>
        /// An ordinal sorted set, so each missing file is reported once and in a stable order.
        /// </summary>
        private readonly SortedSet<string> _missing = new(StringComparer.Ordinal);
        /// <summary>
        /// Resolve caches by file object, so a sample used by many events is looked up and reported
        /// only once.
        /// </summary>
        private readonly Dictionary<BitwigObject, string> _files = [];
        /// <summary>
        /// Maps every group, group master, track and FX channel to its track id. A split track maps
        /// to its MIDI half's id. SendsOf depends on this map being complete, which it is once Walk
        /// and the FX loop in Run have finished.
        /// </summary>
        private readonly Dictionary<BitwigObject, ulong> _trackOf = [];
        /// <summary>
        /// Maps each group master object to the id of the group whose bus it is. Run adds the root
        /// group's master as 0, which stands for the project master output in OutputOf.
        /// </summary>
        private readonly Dictionary<BitwigObject, ulong> _masterOf = [];
        private readonly Dictionary<string, int> _plugins = new(StringComparer.Ordinal);
        /// <summary>
        /// The default of 120 is replaced in Run before any clip is read. Placed divides by this
        /// value and compares beat maps against it.
        /// </summary>
        private double _tempo = 120;
        /// <summary>
        /// Both counters start at 1. Ids are taken with post-increment, so each counter ends as the
        /// next free id and is handed to Project. A track id of 0 is used only to mean the master
        /// output.
        /// </summary>
        private ulong _nextClipId = 1, _nextTrack = 1;
        private int _clips, _notes, _muted, _mutedNotes, _envelopes;
        /// <summary>
        /// Every stretch mode seen on audio events. Run reports a tally when more than one mode
        /// appears or when any mode is not 2.
        /// </summary>
        private readonly HashSet<int> _stretchModes = [];

        public ImportResult Run(string name)
        {
            var root = archive.Root;
            // The tree must be rooted in the expected class; anything else is treated as an
            // unknown format rather than read partially.
            if (root.Class != C.Root) throw Unknown(fileName, $"the root object has an unexpected class 0x{root.Class:X}");

            var transport = root.Obj(F.Transport);
            var tempo = transport?.Obj(F.Tempo);
            // Example: a stored tempo of 1200 is clamped to 999, and 10 becomes 20.
            if (tempo?.Str(F.ParamName) != TempoParam || tempo.Num(F.ParamValue) is not { } bpm)
                throw Unknown(fileName, "the tempo was not where expected");
            _tempo = Math.Clamp(bpm, 20, 999);

            var rootGroup = root.Obj(F.RootGroup) ?? throw Unknown(fileName, "the track tree is missing");
            // An absent version gives "", which CheckVersion reports as an unknown version and
            // which leaves the software name without a version.
            var version = archive.MetaString("application_version_name") ?? "";
            CheckVersion(version);
            var signature = ReadSignature(transport);

            var pending = new List<Pending>();
            // The structure metadata is optional. When it is missing or is not a nested archive,
            // layout is null: tracks are then named only from their own Name field and typed from
            // their Kind field.
            var structure = archive.Meta.TryGetValue("structure", out var raw) ? raw as byte[] : null;
            var layout = structure is null ? null : Nested(structure)?.Obj(F.StructureRoot);

            // The tree first: tracks in order inside each group, then every FX channel after them.
            var returns = new List<(BitwigObject Fx, BitwigObject? Node)>();
            // The root group's master is read here because Walk only records the masters of nested
            // groups.
            var groupMaster = rootGroup.Obj(F.GroupMaster);
            // Walk adds groups and tracks to pending in tree order. FX channels at every depth are
            // collected in returns and added after all tracks, so they come last and get the
            // highest ids.
            Walk(rootGroup, layout, null, pending, returns, 0);
            foreach (var (fx, node) in returns) AddTrack(fx, null, node, pending, isReturn: true);
            // This entry makes OutputOf send any track routed to the root master to 0. It is set
            // before the ReadTrack loop, which is the first code that reads it.
            if (groupMaster is not null) _masterOf[groupMaster] = 0;   // outputs to the master
            // Scenes are read before the tracks because ReadTrack places launcher clips by scene
            // id and row.
            var scenes = ReadScenes(rootGroup, pending);
            var tracks = ImmutableList.CreateBuilder<TrackModel>();
            // The list index becomes the fallback name number and color for tracks that have
            // neither stored.
            for (var index = 0; index < pending.Count; index++)
                tracks.Add(ReadTrack(pending[index], index, pending, scenes));

            var mixer = groupMaster?.Obj(F.Mixer);
            var master = new MasterModel(Volume(mixer), Pan(mixer));
            // The loop region is always imported switched off with default bounds. _nextTrack is
            // handed on as the next free track id.
            var project = new Project(_tempo, signature, new LoopRegion(false, 0, 16, false, false, false),
                                      tracks.ToImmutable(), master, _nextTrack) { NextClipId = _nextClipId };
            project = project with { Scenes = scenes, NextSceneId = (ulong)scenes.Count + 1 };
            if (Mute(mixer)) _warnings.Add("The master channel was muted in Bitwig; here it is not.");
            // Markers are only detected, never imported.
            if (root.Obj(F.MarkersHolder)?.List(F.MarkerList).Any() == true)
                _warnings.Add("The project has entries that look like cue markers; no test project had " +
                              "any, so they are left out.");
            // The DAWproject advice always comes first, followed by the tallies and then the
            // collected warnings.
            var tallies = new List<string> { DawProjectAdvice };
            // Example: Reverb on three tracks and EQ on one become "Reverb ×3, EQ", ordered by
            // count and then by name.
            if (_plugins.Count > 0)
                tallies.Add("Devices left out: " + string.Join(", ",
                    _plugins.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal)
                           .Select(p => p.Value > 1 ? $"{p.Key} ×{p.Value}" : p.Key))
                    + ". Mixer levels are carried over without them.");
            if (_muted > 0) tallies.Add($"{_muted} clip(s) came in muted, as stored in the file.");
            if (_mutedNotes > 0) tallies.Add($"{_mutedNotes} muted note(s) were left out.");
            if (_envelopes > 0) tallies.Add(
                $"{_envelopes} audio event(s) have gain, pan or pitch curves that are not carried over.");
            if (_stretchModes.Count > 1 || _stretchModes.Any(m => m != 2))
                tallies.Add("Some audio uses another stretch mode; it plays with the import's default stretching.");
            // Trailing bytes that the archive parser did not consume are counted and reported, not
            // read.
            if (archive.RootEnd != archive.ContentEnd)
                tallies.Add(
                    $"{archive.ContentEnd - archive.RootEnd} byte(s) after the project data were not read.");

            var software = "Bitwig Studio" + (version.Length > 0 ? " " + version : "");
            // Distinct collapses repeated warnings. ArrangementClips and SlotClips run in
            // AddTrack, ReadScenes and ReadTrack, and each run adds its unknown-kind warnings
            // again.
            var report = new ImportReport(fileName, software, pending.Count, _clips, _notes, _missing.ToArray(),
                                          [..tallies.Concat(_warnings).Distinct()]);
            return new ImportResult(project, report, name);
        }

        private void CheckVersion(string version)
        {
            // Example: "5.2.1" yields major 5 and no warning. An empty version splits to "", which
            // fails to parse and is reported as an unknown version.
            if (!int.TryParse(version.Split('.')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var major) || major != KnownMajorVersion)
                _warnings.Add("Saved by Bitwig " + (version.Length > 0 ? version : "of an unknown version") +
                              "; this import was checked with 5.1 and 5.2, so check the result.");
            // The container format version is checked separately from the application version.
            if (archive.FormatMajor != 3 || archive.FormatMinor != 2)
                _warnings.Add($"The container version is {archive.FormatMajor}.{archive.FormatMinor}; this import was checked with 3.2.");
        }

        /// <summary>The time signature as the transport assigns it; only the 4/4 code is confirmed.</summary>
        private TimeSignature ReadSignature(BitwigObject? transport)
        {
            // When no time-signature value is stored, 4/4 is used without a warning.
            if (transport?.Obj(F.TimeSignature)?.Hex(F.TimeSignatureValue) is not { } value) return TimeSignature.FourFour;
            var signature = BitwigProjectReader.DecodeTimeSignature(value, out var confirmed);
            if (!confirmed)
                _warnings.Add($"The time signature was read as {signature.Numerator}/{signature.Denominator} " +
                              "from an unconfirmed code; check it.");
            return signature;
        }

        /// <summary>An embedded archive within a block, or null when it is not one.</summary>
        private static BitwigObject? Nested(byte[] block)
        {
            // A block that fails to parse as a nested archive gives null, so the layout is ignored
            // rather than failing the import.
            try { return BitwigArchive.ReadNested(block); }
            catch (BitwigFormatException) { return null; }
        }

        /// <summary>
        /// Walks the tree in order, pairing each track and FX channel with its layout node
        /// when the counts agree. FX channels are collected to be added after all tracks.
        /// </summary>
        private void Walk(BitwigObject group, BitwigObject? node, ulong? parent, List<Pending> pending,
                          List<(BitwigObject Fx, BitwigObject? Node)> returns, int depth)
        {
            // Layout nodes are paired with tracks only by position. If the counts differ, all
            // nodes at this level are dropped, so a layout that does not match the tree is never
            // applied.
            var nodes = node?.List(F.StructureChildren).ToList() ?? [];
            var trackObjects = group.List(F.Children).ToList();
            if (nodes.Count != trackObjects.Count) nodes = [];

            for (var index = 0; index < trackObjects.Count; index++)
            {
                var track = trackObjects[index];
                var trackNode = index < nodes.Count ? nodes[index] : null;
                // 0x1DD is a group: it is added first so that it gets a lower id than its
                // children, and then walked with that id as the children's parent.
                if (track.Class == 0x1DD)
                {
                    var id = AddGroup(track, parent, trackNode, pending);
                    Walk(track, trackNode, id, pending, returns, depth + 1);
                }
                else if (track.Class == C.Track) AddTrack(track, parent, trackNode, pending, isReturn: false);
                else _warnings.Add($"A track of an unknown kind (0x{track.Class:X}) was left out.");
            }

            // The same positional pairing is used for FX channels and their layout nodes.
            var fxNodes = node?.List(F.StructureEffects).ToList() ?? [];
            var fxObjects = group.List(F.Effects).ToList();
            if (fxNodes.Count != fxObjects.Count) fxNodes = [];
            // FX channels inside nested groups are lifted to project level, with a warning;
            // root-level ones are not reported.
            if (depth > 0 && fxObjects.Count > 0)
                _warnings.Add($"{fxObjects.Count} FX channel(s) inside a group became project FX channels.");
            for (var index = 0; index < fxObjects.Count; index++)
                returns.Add((fxObjects[index], index < fxNodes.Count ? fxNodes[index] : null));
        }

        private ulong AddGroup(BitwigObject group, ulong? parent, BitwigObject? node, List<Pending> pending)
        {
            var master = group.Obj(F.GroupMaster);
            // The group and its master both map to the group's id, so a send or output that points
            // at either one finds the group.
            var id = _nextTrack++;
            _trackOf[group] = id;
            if (master is not null) { _trackOf[master] = id; _masterOf[master] = id; }
            pending.Add(new Pending(group, master?.Obj(F.Mixer), id, TrackType.Group, parent, DisplayName(group, node)));
            return id;
        }

        /// <summary>A track's type: instrument and audio become two tracks when both kinds of clip are present.</summary>
        private void AddTrack(BitwigObject track, ulong? parent, BitwigObject? node,
                              List<Pending> pending, bool isReturn)
        {
            // Clips are counted from the arrangement lane and from the launcher slots together, so
            // a note clip in either one makes the track take notes.
            var clips = ArrangementClips(track).Concat(SlotClips(track).Select(s => s.Clip)).ToList();
            var hasNotes = clips.Any(c => c.Class == C.NoteClip);
            var hasAudio = clips.Any(c => c.Class == C.AudioClip);
            var name = DisplayName(track, node);
            var id = _nextTrack++;
            _trackOf[track] = id;

            // An FX channel always becomes a Return with no parent, even when it came from inside
            // a group, and all of its clips are dropped.
            if (isReturn)
            {
                if (clips.Count > 0) _warnings.Add(name + ": clips on an FX channel are left out.");
                pending.Add(new Pending(track, track.Obj(F.Mixer), id, TrackType.Return, null, name));
                return;
            }

            // Example: only note clips gives Midi, only audio clips gives Audio, and no clips at
            // all lets DefaultType decide from the layout node or Kind.
            var type = hasNotes && !hasAudio ? TrackType.Midi
                     : hasAudio && !hasNotes ? TrackType.Audio
                     : DefaultType(track, node);
            if (!hasNotes || !hasAudio)
            {
                pending.Add(new Pending(track, track.Obj(F.Mixer), id, type, parent, name));
                return;
            }

            // A track with both kinds splits in two. Both halves share the same source object and
            // mixer, so both get the same volume, pan and sends. _trackOf keeps only the MIDI
            // half's id.
            _warnings.Add(name + ": notes and audio on one track became two tracks.");
            pending.Add(new Pending(track, track.Obj(F.Mixer), id, TrackType.Midi, parent, name) { TakesAudio = false });
            pending.Add(new Pending(track, track.Obj(F.Mixer), _nextTrack++, TrackType.Audio, parent, name + " (audio)") { TakesNotes = false });
        }

        /// <summary>With no clips to tell, the layout node's class or the track's kind decides.</summary>
        private static TrackType DefaultType(BitwigObject track, BitwigObject? node) =>
            node?.Class switch
            {
                StructureAudio => TrackType.Audio,
                StructureInstrument => TrackType.Midi,
                _ => track.Int(F.Kind) == 0 ? TrackType.Midi : TrackType.Audio,
            };

        /// <summary>
        /// The track's own non-empty name wins. Otherwise the layout node's name is used, and then
        /// "", which ReadTrack replaces.
        /// </summary>
        private static string DisplayName(BitwigObject track, BitwigObject? node) =>
            track.Str(F.Name) is { Length: > 0 } text ? text : node?.Str(F.StructureName) ?? "";

        /// <summary>Builds one project track: its mixer, device and clips, going through the report.</summary>
        private TrackModel ReadTrack(Pending p, int index, List<Pending> all, ImmutableList<SceneModel> scenes)
        {
            // Example: an unnamed MIDI track at index 2 becomes "3-Midi".
            var name = p.Name.Length > 0 ? p.Name : $"{index + 1}-{p.Type}";
            // A stored color with zero alpha, or no color at all, falls back to the palette color
            // for this index.
            var track = new TrackModel(p.Id, p.Type, name, ColorText(p.Source.Color(F.Color)) ?? TrackColors.ForIndex(index),
                                       Volume(p.Mixer), Pan(p.Mixer), Mute(p.Mixer)) with
            {
                Output = OutputOf(p, name),
                Sends = SendsOf(p.Mixer, name, all),
            };

            // Groups take no clips. Their devices are read from the group master and only
            // reported, never turned into an instrument.
            if (p.Type == TrackType.Group)
            {
                ReportDevices(p.Source.Obj(F.GroupMaster), name, false); // group devices are left out, and said so
                return track;
            }

            // An instrument is only built on MIDI tracks. When neither a Sampler nor a Drum
            // Machine could be built, the default Synth is used.
            var instrument = ReportDevices(p.Source, name, p.Type == TrackType.Midi);
            if (p.Type == TrackType.Midi) track = track with { Instrument = instrument ?? InstrumentModel.Synth };
            if (!track.HasClips) return track;

            // Positions within a track are restored exactly: notes are chart beats of one
            // tempo. Audio files can carry their own tempo, so their positions go through
            // the file's own tempo map instead.
            var clips = ImmutableList.CreateBuilder<ClipModel>();
            // Each arrangement clip can yield several models (one per loop window and audio
            // event); Fits drops the kind that the other half of a split track holds.
            foreach (var clip in ArrangementClips(p.Source))
            {
                if (Fits(clip, p)) clips.AddRange(ReadClip(clip, name, session: false));
            }
            // Only the main lane is read; the presence of extra lanes is only reported.
            if (p.Source.Obj(F.Timeline)?.List(F.ExtraLanes).Any() == true)
                _warnings.Add(name + ": extra timeline lanes are left out.");

            // Launcher slots become the session clips of the scene in the same row; slots
            // past the scene count are skipped, and a launcher clip keeps only its first model.
            var sessionClips = ImmutableDictionary.CreateBuilder<ulong, SessionClipModel>();
            // Row numbers count empty slots too, so a clip in row 3 lands on the fourth scene.
            foreach (var (row, clip) in SlotClips(p.Source))
            {
                if (!Fits(clip, p) || row >= scenes.Count) continue;
                // A launcher clip is read with session set, so Windows keeps just its loop and the
                // start is 0.
                var models = ReadClip(clip, name, session: true);
                if (models.Count == 0) continue;
                if (models.Count > 1) _warnings.Add(name + ": a launcher clip with several audio events keeps only its first.");
                var looping = clip.Obj(F.Content)?.Obj(F.Region)?.Bool(F.LoopOn) == true;
                sessionClips[scenes[row].Id] = new SessionClipModel(models[0] with { Start = 0 }) { Loop = looping };
            }
            // The models are sorted by Start, because windows and audio events are appended in
            // source order rather than in time order.
            return track with { Clips = [..clips.ToArray().OrderBy(c => c.Start)], SessionClips = sessionClips.ToImmutable() };
        }

        /// <summary>True for the clip kind a track with this arrangement keeps.</summary>
        private static bool Fits(BitwigObject clip, Pending p) => clip.Class == C.NoteClip ? p.TakesNotes : p.TakesAudio;

        /// <summary>Every note and audio clip on a track's main timeline lane; other kinds are reported.</summary>
        private IEnumerable<BitwigObject> ArrangementClips(BitwigObject track)
        {
            // The enumeration is lazy and adds its warning on every pass, which is why Run removes
            // duplicate warnings.
            foreach (var clip in track.Obj(F.Timeline)?.Obj(F.MainLane)?.List(F.Items) ?? [])
                if (clip.Class is C.NoteClip or C.AudioClip) yield return clip;
                else _warnings.Add($"A clip of an unknown kind (0x{clip.Class:X}) was left out.");
        }

        /// <summary>Launcher slots in order; empty slots are placeholders only and are skipped.</summary>
        private IEnumerable<(int Slot, BitwigObject Clip)> SlotClips(BitwigObject track)
        {
            // The counter advances for empty entries as well, so the slot number always matches
            // the row position.
            var slot = 0;
            foreach (var entry in track.Obj(F.Slots)?.List(F.SlotList) ?? [])
            {
                if (entry.Obj(F.SlotClip) is { } clip)
                {
                    if (clip.Class is C.NoteClip or C.AudioClip) yield return (slot, clip);
                    else _warnings.Add($"A launcher clip of an unknown kind (0x{clip.Class:X}) was left out.");
                }
                slot++;
            }
        }

        /// <summary>
        /// The channel's volume: Bitwig stores the cube root of the linear gain, so
        /// 1.0 is 0 dB.
        /// </summary>
        private static double Volume(BitwigObject? mixer) =>
            mixer?.Obj(F.Volume)?.Num(F.ParamValue) is { } stored ? VolumeDb(stored) : 0;

        /// <summary>
        /// The stored pan is clamped to -1…1; 0 (centre) is used when it is absent.
        /// </summary>
        private static double Pan(BitwigObject? mixer) => Math.Clamp(mixer?.Obj(F.Pan)?.Num(F.ParamValue) ?? 0, -1, 1);

        /// <summary>
        /// Only a stored true counts as muted; a missing mixer or value means unmuted.
        /// </summary>
        private static bool Mute(BitwigObject? mixer) => mixer?.Obj(F.Mute)?.Bool(F.ParamBool) == true;

        /// <summary>An RGBA color of floats (0–1) as #RRGGBB, or null when it is absent.</summary>
        private static string? ColorText(float[]? color)
        {
            // Example: (1, 0.5, 0, 1) gives FF, Math.Round(127.5) = 128 = 80, and 00, so
            // "#FF8000". A color with zero alpha or not exactly four components gives null.
            if (color is not { Length: 4 } || color[3] <= 0) return null;
            string Byte(float v) => ((int)Math.Round(Math.Clamp(v, 0f, 1f) * 255)).ToString("X2", CultureInfo.InvariantCulture);
            return $"#{Byte(color[0])}{Byte(color[1])}{Byte(color[2])}";
        }

        /// <summary>The track's output: its group when it has one, otherwise the master channel.</summary>
        private ulong OutputOf(Pending p, string name)
        {
            // The fallback is the parent group, or 0 (the master) at top level. A group's own
            // routing is read from its group master, not from the group object.
            var fallback = p.Parent ?? 0;
            // Example: a track inside group 4 that has no routing target returns 4.
            var target = (p.Type == TrackType.Group ? p.Source.Obj(F.GroupMaster) : p.Source)?.Obj(F.Output)?.Obj(F.OutputTarget);
            if (target is null) return fallback;
            // A target that is the track's own group master falls back to the parent instead of
            // routing the group into itself.
            if (_masterOf.TryGetValue(target, out var master))
                return master == p.Id ? fallback : master;
            if (target.Class == C.Root) return 0;
            _warnings.Add(name + ": its output goes somewhere that is not a group or the master; it stays with its group.");
            return fallback;
        }

        /// <summary>Sends to FX channels as levels in decibels, keyed by the receiving track; others are reported.</summary>
        private ImmutableDictionary<ulong, double> SendsOf(BitwigObject? mixer, string name, List<Pending> all)
        {
            var sends = ImmutableDictionary.CreateBuilder<ulong, double>();
            foreach (var send in mixer?.List(F.Sends) ?? [])
            {
                // Sends with no amount or an amount of 0 or less are skipped without a warning.
                if (send.Obj(F.SendAmount)?.Num(F.ParamValue) is not { } amount || amount <= 0) continue;
                var target = send.Obj(F.SendTarget);
                // The target must map through _trackOf to a Return. Sends to groups or ordinary
                // tracks are only reported.
                if (target is { } o && _trackOf.TryGetValue(o, out var id)
                    && all.FirstOrDefault(t => t.Id == id) is { Type: TrackType.Return })
                {
                    // The send level uses the same cube-root scale as the volume. Example: 0.5
                    // gives about -18 dB and is kept; amounts above 1 are capped at 0 dB; 0.05
                    // gives about -78 dB and is dropped by the -70 dB floor.
                    var value = Math.Min(VolumeDb(amount), 0);
                    if (value > -70) sends[id] = value;
                    continue;
                }
                _warnings.Add(name + ": a send to something that is not an FX channel was left out.");
            }
            return sends.ToImmutable();
        }

        /// <summary>The project's scenes by index: stored names, or numbers, enough for every lane.</summary>
        private ImmutableList<SceneModel> ReadScenes(BitwigObject rootGroup, List<Pending> pending)
        {
            // Example: two stored scenes and a MIDI clip in slot row 4 give five scenes, the
            // stored names for the first two, then "3", "4" and "5". With neither, one scene is
            // still created.
            var stored = rootGroup.Obj(F.Scenes)?.List(F.SceneList).ToList() ?? [];
            // Only MIDI and audio tracks are counted, matching ReadTrack, which reads slots only
            // for them. FX channels' slots, whose clips are dropped, add no scenes.
            var used = pending.Where(p => p.Type is TrackType.Midi or TrackType.Audio)
                              .SelectMany(p => SlotClips(p.Source)).Select(s => s.Slot + 1).DefaultIfEmpty(0).Max();
            var count = Math.Max(Math.Max(stored.Count, used), 1);
            return [..Enumerable.Range(0, count).Select(i =>
                new SceneModel((ulong)i + 1, i < stored.Count && stored[i].Str(F.SceneName) is { Length: > 0 } text
                    ? text : (i + 1).ToString(CultureInfo.InvariantCulture)))];
        }

        /// <summary>
        /// A track's devices: on an instrument track a Bitwig Sampler or Drum Machine
        /// becomes the instrument when its samples are found; every other device is left
        /// out and reported by name.
        /// </summary>
        private InstrumentModel? ReportDevices(BitwigObject? track, string trackName, bool midi)
        {
            // Devices without a name are skipped silently. Only the first Bitwig Sampler or Drum
            // Machine on a MIDI track that yields samples becomes the instrument; later ones are
            // reported like any other device.
            InstrumentModel? instrument = null;
            var fx = new List<string>();
            foreach (var device in track?.Obj(F.DeviceChain)?.List(F.DeviceList) ?? [])
            {
                // The info object is used when it exists, and otherwise the device object itself
                // is read for its name and vendor.
                var info = device.Obj(F.DeviceInfo) ?? device;
                var kind = info.Str(F.DeviceName) ?? "";
                if (kind.Length == 0) continue;
                if (midi && instrument is null && (info.Str(F.DeviceVendor) ?? "") == "Bitwig" &&
                    kind is "Sampler" or "Drum Machine")
                {
                    instrument = kind == "Sampler" ? SamplerOf(info, trackName) : DrumsOf(info, trackName);
                    if (instrument is not null) continue;
                }
                var vendor = info.Str(F.DeviceVendor) ?? "";
                // Non-Bitwig devices are reported as "Name (Vendor)" and Bitwig ones by name only.
                // The same text is counted in _plugins for the summary line.
                var name = vendor is { Length: > 0 } and not "Bitwig" ? kind + " (" + vendor + ")" : kind;
                fx.Add(name);
                _plugins[name] = _plugins.GetValueOrDefault(name) + 1;
            }
            if (fx.Count > 0) _warnings.Add(trackName + ": " + string.Join(", ", fx) + " not carried over.");
            return instrument;
        }

        /// <summary>A Sampler: only its sample is read; envelopes and filter stay at their defaults.</summary>
        private InstrumentModel? SamplerOf(BitwigObject device, string trackName)
        {
            // A Sampler with no sample file is not an instrument; ReportDevices then lists it as a
            // device that was left out.
            var sample = SampleOf(device);
            if (sample is null) return null;
            _warnings.Add(trackName + ": Sampler → Sampler (the sample; envelopes and filter at their defaults).");
            // The root note is always 60; no root note is read from the device.
            return new InstrumentModel("sampler", ImmutableDictionary<string, double>.Empty.Add("root_note", 60), sample);
        }

        /// <summary>A Drum Machine's pads that hold a Sampler with a sample, keyed from C1.</summary>
        private InstrumentModel? DrumsOf(BitwigObject device, string trackName)
        {
            var pads = ImmutableDictionary.CreateBuilder<int, string>();
            var outside = 0;
            // Pads are found anywhere under the device by a content name starting with "PAD"; the
            // rest of the name must be an integer, or the pad is skipped.
            foreach (var pad in Descendants(device).Where(o => o.Str(F.ContentName) is { } n && n.StartsWith("PAD", StringComparison.Ordinal)))
            {
                if (!int.TryParse(pad.Str(F.ContentName)![3..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)) continue;
                var sampler = Descendants(pad).FirstOrDefault(o => o.Str(F.DeviceName) == "Sampler");
                if (sampler is null || SampleOf(sampler) is not { } file) continue;
                // Example: PAD36 gives key 0 and PAD38 gives key 2. Numbers outside 36…51 are
                // counted and reported, and a later pad with the same number replaces an earlier
                // one.
                var key = number - 36;
                if (key is >= 0 and < 16) pads[key] = file; else outside++;
            }
            // With no usable pads, null is returned and ReportDevices lists the Drum Machine as a
            // device that was left out.
            if (pads.Count == 0) return null;
            if (outside > 0) _warnings.Add($"{trackName}: {outside} Drum Machine pad(s) outside C1…D#2 were left out.");
            _warnings.Add(trackName + ": Drum Machine → Drum Rack (pad samples; pad devices are not carried over).");
            return new InstrumentModel("drumrack", ImmutableDictionary<string, double>.Empty, null) { PadSamples = pads.ToImmutable() };
        }

        /// <summary>Every object below one, children in order (depth-first).</summary>
        private static IEnumerable<BitwigObject> Descendants(BitwigObject start)
        {
            // An explicit stack gives a pre-order walk. Children are pushed in reverse so they
            // come off the stack in their stored order, and the start object itself is not
            // yielded.
            var pending = new Stack<BitwigObject>();
            pending.Push(start);
            while (pending.Count > 0)
            {
                var o = pending.Pop();
                if (!ReferenceEquals(o, start)) yield return o;
                foreach (var child in o.Children().Reverse()) pending.Push(child);
            }
        }

        /// <summary>A Sampler's sample as a file path, or null when it has none.</summary>
        private string? SampleOf(BitwigObject sampler)
        {
            // The first object named SAMPLE is used, and then the first object under it that has a
            // file entry. sample is non-null whenever file is, which is what the ! relies on.
            var sample = Descendants(sampler).FirstOrDefault(o => o.Str(F.ContentName) == "SAMPLE");
            var file = sample is null ? null : Descendants(sample).FirstOrDefault(o => o.Obj(F.FileEntry) is not null);
            return file is null ? null : Resolve(file, sample!.Str(F.ContentName) ?? "SAMPLE");
        }

        /// <summary>A stretch of clip content, From to To, placed At beats into the clip.</summary>
        private readonly record struct Window(double From, double To, double At);

        /// <summary>
        /// Example: with playStart 2, a loop over 0…4 and a clip length of 10, the windows are (2–4
        /// at 0), (0–4 at 2) and (0–4 at 6). A playStart at or past the loop end starts at the loop
        /// start.
        /// </summary>
        private static List<Window> Windows(BitwigObject? region, double length, bool session)
        {
            var playStart = region?.Obj(F.PlayStart)?.Num(F.Start) ?? 0;
            var looping = region?.Bool(F.LoopOn) == true;
            var loop = region?.Obj(F.Loop);
            var loopFrom = loop?.Num(F.Start) ?? 0;
            var loopLength = loop?.Num(F.Length) ?? 0;
            // A region that does not loop, or a loop shorter than 1e-9 beats, plays straight
            // through from the play start.
            if (!looping || loopLength < 1e-9) return [new Window(playStart, playStart + length, 0)];
            // A launcher clip keeps just its loop.
            if (session) return [new Window(loopFrom, loopFrom + loopLength, 0)];
            var loopTo = loopFrom + loopLength;
            var windows = new List<Window>();
            for (double at = 0, from = playStart < loopTo ? playStart : loopFrom;
                 at < length - 1e-9 && windows.Count < MaxLoopWindows;
                 from = loopFrom)
            {
                var take = Math.Min(loopTo - from, length - at);
                windows.Add(new Window(from, from + take, at));
                at += take;
            }
            return windows;
        }

        /// <summary>A clip as models, one per playback window, in project beats from its start.</summary>
        private List<ClipModel> ReadClip(BitwigObject clip, string trackName, bool session)
        {
            // Launcher clips start at 0; arrangement clips start at their stored position.
            var result = new List<ClipModel>();
            var start = session ? 0 : clip.Num(F.Start) ?? 0;
            var length = clip.Num(F.Length) ?? 0;
            // Clips shorter than a sixteenth of a beat give no models, and are not counted as
            // muted or as clips.
            if (length < 1.0 / 16) return result;
            var name = clip.Str(F.ClipName) ?? "";
            var color = ColorText(clip.Color(F.ClipColor));
            var muted = clip.Bool(F.Muted) == true;

            var content = clip.Obj(F.Content);
            if (content is null)
            {
                _warnings.Add(trackName + ": a clip without content was left out.");
                return result;
            }
            var lanes = content.Obj(F.Lanes)?.List(F.LaneList).ToList() ?? [];
            foreach (var w in Windows(content.Obj(F.Region), length, session))
            {
                var first = result.Count;
                if (clip.Class == C.NoteClip) result.Add(NoteClip(lanes, w, start, name, color));
                else AudioClips(lanes, w, start, name, color, trackName, result);
                // A muted clip keeps every window's models but disables them, and it is counted
                // once in _muted however many models it produced.
                if (muted)
                    for (var i = first; i < result.Count; i++) result[i] = result[i] with { Enabled = false };
            }
            if (muted && result.Count > 0) _muted++;
            return result;
        }

        /// <summary>A note clip: notes keep their beat positions and are clipped to the playback window.</summary>
        private MidiClipModel NoteClip(List<BitwigObject> lanes, Window w, double start, string name, string? color)
        {
            var notes = new List<NoteModel>();
            foreach (var lane in lanes)
            {
                // Every note in a lane shares the lane's key and channel; a missing key defaults
                // to 60, and both are clamped to valid MIDI ranges.
                var pitch = Math.Clamp(lane.Int(F.Key) ?? 60, 0, 127);
                var channel = Math.Clamp(lane.Int(F.Channel) ?? 0, 0, 15);
                foreach (var item in lane.List(F.Items))
                {
                    if (item.Num(F.Start) is not { } from || item.Num(F.Length) is not { } all) continue;
                    // A note belongs to the window its start falls in, with a 1e-9 tolerance, so a
                    // note starting exactly at the window's end goes to the next window.
                    if (from < w.From - 1e-9 || from >= w.To - 1e-9) continue;
                    if (item.Bool(F.Muted) == true) { _mutedNotes++; continue; }
                    // Example: the default velocity 0.8 gives round(101.6) = 102; the result is
                    // clamped so no note ever has velocity 0.
                    var velocity = (int)Math.Clamp(Math.Round((item.Num(F.Velocity) ?? 0.8) * 127), 1, 127);
                    // The note's start is measured from the window start, and its length is cut at
                    // the window end, with a minimum of 1/128 beat.
                    notes.Add(new NoteModel(0, pitch, from - w.From, Math.Max(1.0 / 128, Math.Min(all, w.To - from)), velocity) { Channel = channel });
                }
            }
            // Note ids are assigned 1…n after sorting by start and then by pitch, and n+1 is
            // passed on as the clip's next note id.
            var stored = ImmutableList.ToImmutableList(notes.OrderBy(n => n.Start).ThenBy(n => n.Pitch)
                                                            .Select((n, i) => n with { Id = i + 1 }));
            _notes += stored.Count; _clips++;
            return new MidiClipModel(_nextClipId++, name, start + w.At, w.To - w.From, stored, stored.Count + 1, color);
        }

        /// <summary>An audio event against its file; the event's warp map decides warp and stretching.</summary>
        private void AudioClips(List<BitwigObject> lanes, Window w, double start, string name,
                                string? color, string trackName, List<ClipModel> models)
        {
            // Events from all lanes are merged. Each event is cut to its overlap with the window,
            // and an overlap shorter than a sixteenth of a beat is skipped.
            foreach (var item in lanes.SelectMany(l => l.List(F.Items)))
            {
                if (item.Class is not C.AudioEvent)
                {
                    _warnings.Add($"{trackName}: an unknown audio item (0x{item.Class:X}) was left out.");
                    continue;
                }
                if (item.Num(F.Start) is not { } from || item.Num(F.Length) is not { } all) continue;
                var a = Math.Max(from, w.From);
                var b = Math.Min(from + all, w.To);
                if (b - a < 1.0 / 16) continue;
                var source = item.Obj(F.Content);
                var file = source?.Obj(F.Sample)?.Obj(F.SampleFile);
                if (file is null) { _warnings.Add(trackName + ": an audio event without a file was left out."); continue; }
                if (F.EventEnvelopes.Any(f => source!.Raw(f) is not null)) _envelopes++;
                if (source!.Int(F.StretchMode) is { } mode) _stretchModes.Add(mode);
                // The file's own timing: (beat, seconds) pairs. Where they move at the project
                // tempo, source positions are seconds; otherwise the positions become warp markers.
                var map = source.Obj(F.BeatMap)?.List(F.Items)
                              .Select(p => (Beat: p.Num(F.Start) ?? double.NaN, Seconds: p.Num(F.MapSeconds) ?? double.NaN))
                              .Where(p => double.IsFinite(p.Beat) && double.IsFinite(p.Seconds))
                              .OrderBy(p => p.Beat).ToList() ?? [];
                // The source offset moves by the part of the event cut off at the front. Example:
                // an event starting at beat 3 in a window from 4 has one beat trimmed, so its
                // source position is one beat later.
                var sourceBeat = (item.Num(F.SourceOffset) ?? 0) + (a - from);
                // The clip is placed at the window's spot in the clip plus the trim from the
                // window start. The file path falls back to the track name as owner text when the
                // clip has no name.
                models.Add(Placed(new AudioClipModel(_nextClipId++, name,
                    start + w.At + (a - w.From), b - a, Resolve(file, name.Length > 0 ? name : trackName),
                    0, 0, 0, 0, false, color), map, sourceBeat));
                _clips++;
            }
        }

        /// <summary>
        /// An audio clip over the file's timing map: a constant-tempo stretch is played
        /// with the clip's own timing; anything else becomes warp markers on the clip.
        /// </summary>
        private AudioClipModel Placed(AudioClipModel clip, List<(double Beat, double Seconds)> map, double sourceBeat)
        {
            // Without at least two map points, the source start is converted at the project tempo.
            // Example: at 120 BPM, source beat 4 becomes 2 seconds.
            if (map.Count < 2) return clip with { SourceStart = Math.Max(0, sourceBeat * 60 / _tempo) };
            var stretch = true;
            for (var i = 1; i < map.Count && stretch; i++)
            {
                // Every segment must run forward and match the tempo. Example: points (0 beats, 0
                // s) and (8 beats, 4 s) give 8/4·60 = 120, which matches a project tempo of 120.
                var file = map[i].Seconds - map[i - 1].Seconds;
                var beats = map[i].Beat - map[i - 1].Beat;
                // The same rate as the project tempo, within a small tolerance.
                stretch = beats > 0 && file > 0 && Math.Abs(beats / file * 60 - _tempo) <= SameTempo;
            }
            if (stretch) return clip with { SourceStart = Math.Max(0, SecondsAt(map, sourceBeat)) };
            // Marker beats are shifted so that beat 0 is the clip's start in the source; WarpMath
            // then gives the source start in seconds at that beat.
            var markers = ImmutableList.ToImmutableList(map.Select(p => new WarpMarker(p.Beat - sourceBeat, p.Seconds)));
            return clip with { Warp = true, WarpMarkers = markers, SourceStart = Math.Max(0, WarpMath.Seconds(markers, 0)) };
        }

        /// <summary>Piece-wise linear seconds at a beat, continuing past the ends with the edge slopes.</summary>
        private static double SecondsAt(List<(double Beat, double Seconds)> map, double beat)
        {
            // Example: for the map (0,0), (4,2), (8,3), beat 6 uses the segment from 4 to 8 and
            // gives 2.5 s. Beat 10 uses the same last segment and extends it to 3.5 s. A segment
            // whose beats do not increase returns its start seconds.
            var i = 1; while (i < map.Count - 1 && beat > map[i].Beat) i++;
            var (b0, s0) = map[i - 1]; var (b1, s1) = map[i];
            return b1 - b0 > 0 ? s0 + (beat - b0) / (b1 - b0) * (s1 - s0) : s0;
        }

        /// <summary>The file a clip plays: the first candidate path that exists, else the first one, reported missing.</summary>
        private string Resolve(BitwigObject file, string owner)
        {
            // The cache also fixes one result per file object, so that object is added to _missing
            // at most once.
            if (_files.TryGetValue(file, out var known)) return known;
            var entry = file.Obj(F.FileEntry);
            var candidates = new List<string>();
            if (entry?.Str(F.RelativePath) is { Length: > 0 } relative)
            {
                // The relative path is tried against the project folder and its parents, nearest
                // first.
                string? probe = folder;
                for (var i = 0; probe is not null && i < MaxFoldersUp; i++, probe = Path.GetDirectoryName(probe))
                    candidates.Add(Path.GetFullPath(Path.Combine(probe, relative)));
            }
            if (entry?.Obj(F.Location)?.Str(F.AbsolutePath) is { Length: > 0 } at) candidates.Add(at);
            foreach (var location in entry?.Obj(F.Locations)?.List(F.LocationList) ?? [])
                if (location.Str(F.AbsolutePath) is { Length: > 0 } from) candidates.Add(from);
            // Only the file's base name is tried in the samples, recordings and bounce subfolders
            // and then in the project folder itself.
            if (entry?.Str(F.FileName) is { Length: > 0 } name)
                foreach (var sub in new[] { "samples", "recordings", "bounce", "" })
                    candidates.Add(Path.GetFullPath(Path.Combine(folder, sub, Path.GetFileName(name))));
            // The first candidate that exists wins. Failing that, the first candidate is kept so
            // the report shows the expected path. With no candidates, the owner text stands in,
            // and it is reported as missing unless a file by that name happens to exist.
            var result = candidates.FirstOrDefault(File.Exists)
                      ?? candidates.FirstOrDefault() ?? owner;
            if (!File.Exists(result)) _missing.Add(result);
            return _files[file] = result;
        }
    }
}
