using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using AlsaFen.Core.Model;
using AlsaFen.Core.Plugins;

namespace AlsaFen.Core.Interchange;

/// <summary>
/// Brings a song out of Cubase (<c>.cpr</c>) into a new AlsaFen project. Cubase has no open format for a whole session,
/// so this reads the arrangement container directly: the chunk stream of <see cref="CubaseArchive"/>, the
/// <c>MTrackList</c> tree, and the mixer's chains. A layout this reader does not know is skipped with a report line,
/// never guessed at.
/// </summary>
public static class CubaseProjectReader
{
    /// <summary>
    /// Event positions and lengths in musical domains are stored in ticks at this rate. For
    /// example, 1920 ticks is beat 4.
    /// </summary>
    public const double TicksPerBeat = 480;

    /// <summary>
    /// The highest Cubase version this reader was checked against. A <c>.cpr</c> saved by a later version is read
    /// anyway, with a note in the report.
    /// </summary>
    private const int KnownMajorVersion = 15;

    /// <summary>Event colours are a fixed palette of sixteen; the project's own colour index picks from it.</summary>
    private static readonly string[] EventColors =
    {
        "#E53636", "#E57636", "#E5BA3B", "#D5E84C", "#8DE536", "#51D83C", "#35DD5F", "#33D697",
        "#30CCCC", "#40AAE8", "#5D80EA", "#796AED", "#A056EA", "#CF44E5", "#E536B9", "#E53679",
    };

    /// <summary>
    /// The fader law — a 43-point table (stored fader position → dB). The stored value is the fader position, not a
    /// gain, and the law is made of straight segments of uneven length, so no formula fits it.
    /// At or below the first point the fader is at −70 dB.
    /// </summary>
    private static readonly (double Pixel, double Db)[] FaderLaw =
    {
        (138.7, -91.2), (2393.3, -41.72), (3082.4, -37.33), (3766.3, -33.85), (4896.2, -29.29), (6402.7, -24.63),
        (7344.3, -22.25), (8016.7, -20.72), (8596.5, -19.51), (9397, -17.96), (10044, -16.81), (10748.6, -15.63),
        (11356.7, -14.67), (12052.2, -13.64), (12573.4, -12.91), (13473.1, -11.7), (14428.7, -10.51), (15237.2, -9.57),
        (15949.7, -8.77), (16383.5, -8.307), (16902.2, -7.77), (17890, -6.78), (18831.6, -5.85), (19378.8, -5.22),
        (19759.8, -4.81), (20293.2, -4.27), (20711.4, -3.86), (21093.4, -3.51), (21468, -3.17), (21825.8, -2.87),
        (22221.3, -2.54), (22711.5, -2.15), (23104.2, -1.85), (24217.7, -1.05), (24852.8, -0.63), (25471.6, -0.24),
        (25856, 0), (26699.3, 1), (27494.1, 1.85), (28326, 2.65), (29238, 3.46), (30318.9, 4.33), (32767, 6.021),
    };

    /// <summary>A colour from the event palette, or the track colour for <paramref name="fallback"/> when the index is outside it.</summary>
    public static string ColorOf(long index, int fallback) =>
        index < 0 || index >= EventColors.Length ? TrackColors.ForIndex(fallback) : EventColors[index];

    /// <summary>A stored fader position as dB, interpolated on the fader law; −70 dB stands for silence.</summary>
    public static double FaderDb(double value)
    {
        // NaN and non-positive positions count as silence, so a damaged value can never reach the
        // interpolation below.
        if (value <= 0 || double.IsNaN(value)) return -70;
        // Everything up to the first point is −70 dB, not the table's own first value, so the law
        // never goes below the floor the rest of the project uses for silence.
        if (value <= FaderLaw[0].Pixel) return -70;
        // The points are in ascending fader order, so the first point at or above the value closes
        // the segment that holds it.
        for (var i = 1; i < FaderLaw.Length; i++)
        {
            if (value <= FaderLaw[i].Pixel)
            {
                var (x0, y0) = FaderLaw[i - 1];
                var (x1, y1) = FaderLaw[i];
                // Straight-line interpolation inside one segment. For example, 26000 lies between
                // 25856 (0 dB) and 26699.3 (1 dB), giving 0 + 1 × 144 / 843.3 ≈ 0.17 dB. The
                // result is held at −70 so the low segments cannot return less.
                return Math.Max(-70, y0 + (y1 - y0) * (value - x0) / (x1 - x0));
            }
        }
        // Above the last point the fader is at its top.
        return 6;
    }

    /// <summary>Reads a <c>.cpr</c>, or throws <see cref="CubaseImportException"/> saying why it cannot.</summary>
    /// <param name="installed">The plug-ins installed on this computer. A plug-in the project uses is found among them by its VST3 id, and its saved state is brought along.</param>
    public static ImportResult Read(string path, IReadOnlyList<PluginInfo>? installed = null)
    {
        var name = Path.GetFileName(path);
        byte[] data;
        try { data = File.ReadAllBytes(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Every file-system failure is turned into the one exception type callers handle. The
            // message names only the file name, never the full path.
            throw new CubaseImportException($"“{name}” could not be read: {e.Message}", e);
        }
        CubaseArchive archive;
        try { archive = new CubaseArchive(data); }
        catch (CubaseFormatException e)
        {
            // A container that cannot be parsed at all is reported as "not a Cubase project, or
            // damaged". The two cases cannot be told apart here.
            throw new CubaseImportException($"“{name}” is not a Cubase project, or the file is damaged ({e.Message}).", e);
        }
        // The arrangement root is found by its name prefix. The first match wins when there are
        // several.
        var root = archive.Roots.FirstOrDefault(r => r.StartsWith("Arrangement", StringComparison.Ordinal));
        if (root is null) throw new CubaseImportException($"“{name}” has no arrangement: it is not a Cubase project, or the file is damaged.", null);

        // Relative media paths are resolved against the project file's own folder. An empty list
        // stands in for null so the reader never has to check it.
        try { return new Reader(archive, root, Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".", name, installed ?? Array.Empty<PluginInfo>()).Run(); }
        catch (CubaseFormatException e)
        {
            // Format errors that escape the reader's own per-track and per-event catches end the
            // whole import.
            throw new CubaseImportException($"“{name}” could not be read: the arrangement is damaged, or this Cubase version stores it differently ({e.Message}).", e);
        }
    }

    /// <summary>
    /// One track waiting to be built: its events stay unread until the tempo is known, since the tempo track may come
    /// anywhere in the arrangement.
    /// </summary>
    private sealed class PendingTrack
    {
        /// <summary>
        /// Names the track; an empty stored name has already been replaced.
        /// </summary>
        public required string Name { get; init; }
        public required TrackType Type { get; init; }
        public long? Color { get; init; }
        public bool Hidden { get; init; }
        /// <summary>
        /// The mixer channel's attributes. Null when none could be read, and then everything that
        /// depends on the channel (volume, pan, sends, chain) falls back to defaults.
        /// </summary>
        public CubaseAttributes? Channel { get; init; }
        /// <summary>
        /// Tracks without their own time domain are musical.
        /// </summary>
        public TimeDomain Domain { get; init; } = TimeDomain.Ticks;
        /// <summary>
        /// Raw event objects, kept unread until the tempo map exists, because time-domain positions
        /// need it.
        /// </summary>
        public List<CubaseObject> Events { get; } = new();
        /// <summary>The model id, given when the tracks are numbered.</summary>
        public ulong Id { get; set; }
        /// <summary>The owning folder's index among the pending tracks, or −1 for a track outside a folder.</summary>
        public int Folder { get; init; } = -1;
        /// <summary>The channel's own bus id, which other channels' outputs and sends name.</summary>
        public long BusUid => Channel?.Path("OwnInputBus", "Bus UID")?.Number ?? 0;
    }

    /// <summary>
    /// How event times in a track are written: musical ticks at 480 per beat, or a time value that
    /// <see cref="Scale"/> turns into seconds.
    /// </summary>
    private readonly record struct TimeDomain(bool Musical, double Scale) { public static readonly TimeDomain Ticks = new(true, 0); }

    /// <summary>
    /// An audio file the arrangement uses: the name Cubase gave it, its folder and file name, the domain its times are
    /// written in, the seconds one frame of it lasts, and its warp markers (frame, tick).
    /// </summary>
    private sealed record ClipFile(
        string Name, string Directory, string FileName, TimeDomain Domain, double SecondsPerFrame,
        ImmutableList<(double Frame, double Tick)> Warp);

    /// <summary>One note of a MIDI part, at its tick within the part.</summary>
    private sealed record MidiNote(double Tick, double Length, int Pitch, int Velocity, int Channel);

    /// <summary>A MIDI part's name, notes and colour, read once.</summary>
    private sealed record MidiPart(string Name, List<MidiNote> Notes, long? Color);

    /// <summary>
    /// The reader's working state, kept on the instance so the recursive walks do not thread it through every
    /// call — the file, the import's warnings, and the caches that keep a clip or part referenced twice from being
    /// read twice.
    /// </summary>
    private sealed class Reader
    {
        /// <summary>
        /// The archive is opened on different streams in turn (version, arrangement, devices), so
        /// its current position depends on the last Open.
        /// </summary>
        private CubaseArchive _archive;
        private readonly List<PendingTrack> _pending = new();
        /// <summary>
        /// Keyed by the clip object's payload offset. A clip referenced from several events is
        /// read, and warned about, only once.
        /// </summary>
        private readonly Dictionary<int, ClipFile> _clips = new();
        /// <summary>
        /// Keyed the same way as the clips, so a MIDI part shared by several events is parsed once.
        /// </summary>
        private readonly Dictionary<int, MidiPart> _parts = new();
        private readonly List<string> _warnings = new();
        /// <summary>
        /// Missing media paths, sorted and without duplicates, for the report.
        /// </summary>
        private readonly SortedSet<string> _missing = new(StringComparer.Ordinal);
        /// <summary>
        /// A stored path mapped to the file chosen for it, so each distinct path touches the disk
        /// only once.
        /// </summary>
        private readonly Dictionary<string, string> _resolved = new(StringComparer.Ordinal);
        /// <summary>
        /// Plug-in names with the number of times each was needed but not found. The counts become
        /// "×n" in the report.
        /// </summary>
        private readonly SortedDictionary<string, int> _missingPlugins = new(StringComparer.OrdinalIgnoreCase);
        private readonly SortedDictionary<string, int> _mappedPlugins = new(StringComparer.OrdinalIgnoreCase);
        private readonly SortedSet<string> _otherTracks = new(StringComparer.Ordinal);
        private readonly List<ArrangementMarker> _markers = new();
        /// <summary>
        /// The first tempo and signature objects met anywhere in the tree. Later ones are ignored.
        /// </summary>
        private CubaseObject? _tempo, _signature;
        /// <summary>
        /// 120 BPM is used until a tempo track says otherwise, and also when there is none at all.
        /// </summary>
        private double _baseTempo = 120;
        private TempoMapModel _tempoMap = TempoMapModel.Empty;
        private TimeSignature _timeSignature = TimeSignature.FourFour;
        /// <summary>
        /// Clip ids are shared by every track and start at 1. The next free id goes into the
        /// project.
        /// </summary>
        private ulong _nextClipId = 1;
        private int _clipCount, _noteCount, _controllers;
        private int _channelEqs, _patternEvents;
        private bool _automation;
        private string _creator = "Cubase";
        private readonly string _folder, _fileName;
        private readonly IReadOnlyList<PluginInfo> _installed;
        // Each marker track's events (start, count, end, domain), read once the tempo is known.
        private readonly List<(int Payload, uint Count, int End, TimeDomain Domain)> _pendingMarkers = new();

        public Reader(CubaseArchive archive, string root, string folder, string fileName, IReadOnlyList<PluginInfo> installed)
        { _archive = archive; _root = root; _folder = folder; _fileName = fileName; _installed = installed; }
        private readonly string _root;

        /// <summary>
        /// The order matters. Tracks are collected first, because the tempo and signature objects
        /// may turn up anywhere inside them. Then comes the tempo, and only then the markers and
        /// clips that convert times with it.
        /// </summary>
        public ImportResult Run()
        {
            // The container's metadata names the Cubase version that saved the file (for warnings, not control flow).
            ReadVersion();
            // Opening the arrangement stream positions the archive at its base. The document, root
            // and track list below are searched from there.
            if (!_archive.Open(_root, out var arrangement)) throw new CubaseFormatException("no arrangement");
            var document = _archive.TryHeader(_archive.Base, arrangement)
                ?? throw new CubaseFormatException("no document object");
            var root = _archive.FirstChild(document.Payload, document.End, c => c.Class == "MRoot")
                ?? throw new CubaseFormatException("no root object");
            var trackList = _archive.FirstChild(root.Payload, root.End, c => c.Class == "MTrackList")
                ?? throw new CubaseFormatException("no track list");
            // The top level has no folder (−1) and starts at nesting depth 0.
            ReadTrackList(trackList, parentFolder: -1, depth: 0);
            ReadTempoAndSignature();
            ReadMarkers();
            // Automation is not imported, but any parameter event anywhere in the file triggers
            // the report note.
            _automation = _archive.Contains("MParamEvent");

            // Tracks are built before the devices stream is opened, because building them reads
            // blobs from the arrangement stream.
            var tracks = BuildTracks();
            // The project's main output is the mixer's Stereo Out channel: its volume fader and its chain of inserts.
            var master = new MasterModel(0, 0);
            // The default cycle is off and covers beats 0 to 16. It is used when the transport has
            // no usable cycle.
            var cycle = new LoopRegion(false, 0, 16, false, false, false);
            var rack = ReadDevices();
            if (rack is not null)
            {
                master = ReadMaster(rack);
                cycle = ReadCycle(rack) ?? cycle;
                ReportRackInstruments(rack);
            }

            // The arrangement stream is reopened after the devices were read. Any later read of
            // arrangement offsets then resolves against it again.
            _ = _archive.Open(_root, out _);
            FinishWarnings();
            // Markers are sorted by start and renumbered from 1, so their ids follow their order
            // in the song.
            var markers = _markers.OrderBy(m => m.Start).Select((m, i) => m with { Id = (ulong)i + 1 }).ToImmutableList();
            // Track ids run 1..n, so the next free track id is n + 1.
            var project = new Project(_baseTempo, _timeSignature, cycle, tracks, master, (ulong)tracks.Count + 1)
            {
                TempoMap = _tempoMap, NextClipId = _nextClipId, Markers = markers, NextMarkerId = (ulong)markers.Count + 1,
            };
            var report = new ImportReport(_fileName, _creator, tracks.Count, _clipCount, _noteCount,
                _missing.ToArray(), _warnings.Distinct().ToList());
            return new ImportResult(project, report, Path.GetFileNameWithoutExtension(_fileName));
        }

        // ---- The tree -----------------------------------------------------

        /// <summary>The project container's metadata names the Cubase version (<c>Created by Cubase 15.0.40</c>).</summary>
        private void ReadVersion()
        {
            // The version is only informational. A damaged version stream leaves the default
            // creator "Cubase" and adds no warning.
            try
            {
                if (!_archive.Open("Version", out var at)) return;
                if (_archive.TryHeader(_archive.Base, at) is not { } o) return;
                var name = _archive.Text(o.Payload, out var p1);
                var version = _archive.Text(p1, out _);
                // "Version " is removed so the creator reads as a name followed by a number.
                _creator = (name + " " + version.Replace("Version ", "", StringComparison.Ordinal)).Trim();
                // Only the first run of digits is kept, i.e. the major version. For example,
                // "15.0.40" gives 15.
                var digits = new string(version.SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
                // A newer major version is still read; the only consequence is this warning.
                if (int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var major) && major > KnownMajorVersion)
                    _warnings.Add($"Saved by {_creator}; the import was checked with versions up to {KnownMajorVersion}, so some of it may be missing. DAWproject export from Cubase is the other route.");
            }
            catch (CubaseFormatException) { }
        }

        private void ReadTrackList(CubaseObject list, int parentFolder, int depth)
        {
            // Bounds the recursion through nested folders, so a cyclic or hostile tree cannot
            // overflow the stack.
            if (depth > 32) throw new CubaseFormatException("folders nested too deep");
            _archive.Text(list.Payload, out var afterName);
            // The six bytes after the list's own domain come before its children and are not
            // interpreted.
            var o = SkipDomain(afterName, list.End, out _) + 6;   // the track list's own domain, then six bytes
            foreach (var child in _archive.Children(o, list.End))
            {
                // A track that cannot be read is dropped with a warning. Its siblings are still
                // read.
                try { ReadTrack(child, parentFolder, depth); }
                catch (CubaseFormatException e) { _warnings.Add($"A track ({child.Class}) could not be read and was left out: {e.Message}."); }
            }
        }

        /// <summary>Skips a domain: a musical one is followed by the tempo and signature tracks, a time one by its scale.</summary>
        private int SkipDomain(int o, int limit, out TimeDomain domain)
        {
            // Flag 0 means a musical domain. Any other value means a time domain followed by an
            // 8-byte scale.
            var flag = _archive.U32(o);
            o += 4;
            if (flag == 0)
            {
                domain = TimeDomain.Ticks;
                // The first tempo track and signature track found this way are the project's.
                o = _archive.ObjectOrReference(o, limit, out var tempo);
                o = _archive.ObjectOrReference(o, limit, out var signature);
                if (tempo?.Class == "MTempoTrackEvent" && _tempo is null) _tempo = tempo;
                if (signature?.Class == "MSignatureTrackEvent" && _signature is null) _signature = signature;
                return o;
            }
            // The scale turns stored time values into seconds (value × Scale).
            domain = new TimeDomain(false, _archive.F64(o));
            return o + 8;
        }

        private void ReadTrack(CubaseObject track, int parentFolder, int depth)
        {
            switch (track.Class)
            {
                // Tempo and signature tracks are only remembered here; they are read once the
                // whole tree is known.
                case "MTempoTrackEvent":
                    _tempo ??= track;
                    return;
                case "MSignatureTrackEvent":
                    _signature ??= track;
                    return;
                case "MFolderTrack" or "MAudioTrackEvent" or "MMidiTrackEvent" or "MDrumTrackEvent" or "MInstrumentTrackEvent"
                    or "MSamplerTrackEvent" or "MDeviceTrackEvent" or "MMarkerTrackEvent":
                    break;
                default:
                    // The global time-scale track is Cubase's own, not a user track.
                    if (track.Class != "MTimeScaleTrack")
                        _otherTracks.Add(track.Class.Replace("TrackEvent", "", StringComparison.Ordinal).TrimStart('M'));
                    return;
            }

            // The 2 + 24 bytes between the track header and its inner node are skipped without
            // being read.
            int tail = track.Payload + 2 + 24;
            _archive.ObjectOrReference(tail, track.End, out var track2);
            if (track2 is not { } t2) return;

            var tags = new Dictionary<string, long>();
            // The tags after the inner node give colour ("Farb"), hidden ("Thid") and folder kind
            // ("DevF"). Reading them also returns where the channel object starts.
            int tail2 = _archive.ReadTags(t2.End, track.End, tags);

            if (track.Class == "MFolderTrack")
            {
                var name = _archive.Text(t2.Payload, out _);
                tags.TryGetValue("DevF", out var device);
                // A "DevF" above 0xff marks a folder that holds a track's sub-tracks. Its children
                // join the enclosing folder instead of getting a group of their own.
                if (device > 0xff) { ReadTrackList(t2, parentFolder, depth + 1); return; }   // a sub-track folder: flatten it
                _pending.Add(new PendingTrack
                {
                    Name = name.Length > 0 ? name : "Folder",
                    Type = TrackType.Group,
                    Color = Tag(tags, "Farb"),
                    Hidden = Tag(tags, "Thid") is > 0,
                    Folder = parentFolder,
                });
                // The folder's index is taken right after it is added, so its children can point
                // to it through Folder.
                int folder = _pending.Count - 1;
                ReadTrackList(t2, folder, depth + 1);
                return;
            }

            var name2 = _archive.Text(t2.Payload, out var nameEnd);
            int payload = SkipDomain(nameEnd, t2.End, out var domain);
            // This is the number of events stored for the track. The loop below also stops at the
            // node's end, so a count that is too large cannot run past it.
            var end = _archive.U32(payload);             // the event array's own count
            int events = payload + 4;

            if (track.Class == "MMarkerTrackEvent")
            {
                // Marker events are stored as an offset, count, end and domain. Reading them needs
                // the tempo, which may not be known yet.
                _pendingMarkers.Add((events, end, t2.End, domain));
                return;
            }

            var channel = ReadChannel(tail2, t2.End, track.End, out var objectName);
            TrackType type;
            switch (track.Class)
            {
                case "MAudioTrackEvent":
                    type = TrackType.Audio;
                    break;
                case "MDeviceTrackEvent":
                {
                    var id = channel?["IDString"]?.Text ?? "";
                    // The main output and the inputs: AlsaFen keeps the main output on the master already.
                    if (objectName.Contains("OutputChannel", StringComparison.Ordinal)
                        || objectName.Contains("InputChannel", StringComparison.Ordinal)
                        || id.StartsWith("OutputChannel", StringComparison.Ordinal)
                        || id.StartsWith("InputChannel", StringComparison.Ordinal)) return;
                    // Group channels become group tracks and FX channels become return tracks. Any
                    // other mixer channel is only named in the report.
                    if (id.StartsWith("GroupChannel", StringComparison.Ordinal)) type = TrackType.Group;
                    else if (id.StartsWith("FxChannel", StringComparison.Ordinal)) type = TrackType.Return;
                    else { _otherTracks.Add($"Mixer channel “{name2}”"); return; }
                    break;
                }
                case "MSamplerTrackEvent":
                    _warnings.Add($"{name2}: Sampler Track — the notes are carried over, the sample and its settings are not.");
                    type = TrackType.Midi;
                    break;
                default:
                    type = TrackType.Midi;
                    break;
            }

            var pending = new PendingTrack
            {
                Name = name2.Length > 0 ? name2 : $"{_pending.Count + 1}-{type}",
                Type = type,
                Color = Tag(tags, "Farb"),
                Hidden = Tag(tags, "Thid") is > 0,
                Folder = parentFolder,
                Channel = channel,
                Domain = domain,
            };
            try
            {
                var p = events;
                // Stops at whichever comes first: the stored count or the node's end.
                for (uint i = 0; i < end && p < t2.End; i++)
                {
                    p = _archive.ObjectOrReference(p, t2.End, out var e);
                    if (e is not null) pending.Events.Add(e.Value);
                }
            }
            catch (CubaseFormatException e)
            {
                // Events read before the error are kept, and the track is still added.
                _warnings.Add($"{pending.Name}: some events could not be read ({e.Message}).");
            }
            _pending.Add(pending);
        }

        private static long? Tag(Dictionary<string, long> tags, string tag) => tags.TryGetValue(tag, out var v) ? v : null;

        /// <summary>
        /// The track's mixer channel: the object after the track's tags, or else the first following object whose class
        /// ends in <c>Track</c>; <paramref name="deviceName"/> is the name that object carries.
        /// </summary>
        private CubaseAttributes? ReadChannel(int tail, int nodeEnd, int trackEnd, out string deviceName)
        {
            deviceName = "";
            // The channel is looked for first right after the tags (if that offset is inside the
            // track), and then by class name.
            var channel = tail >= 0 && tail < trackEnd ? _archive.TryHeader(tail, trackEnd) : null;
            channel ??= _archive.FirstChild(nodeEnd, trackEnd, c => c.Class.EndsWith("Track", StringComparison.Ordinal));
            if (channel is not { } c2) return null;
            try
            {
                deviceName = _archive.Text(c2.Payload + 2, out var p);
                // Channels with no name, too little room, or a zero count word carry no attributes
                // and are treated as having no channel.
                if (deviceName.Length == 0 || p + 12 > c2.End || _archive.U32(p) == 0) return null;
                // The attribute map starts 8 bytes past the count word.
                return _archive.ReadAttributes(p + 8, c2.End, out _);
            }
            catch (CubaseFormatException) { return null; }
        }

        // ---- Tempo and signature ------------------------------------------

        private void ReadTempoAndSignature()
        {
            if (_tempo is { } tempo)
            {
                // The number of 22-byte tempo events. Anything above 100000 is taken as damage
                // rather than read.
                var count = _archive.U32(tempo.Payload);
                if (count > 100000) throw new CubaseFormatException("bad tempo track");
                int p = tempo.Payload + 4;
                var events = new List<(double Beat, double Bpm, bool Curve)>();
                for (uint i = 0; i < count; i++)
                {
                    var bpm = _archive.F32(p);
                    // The stored value is the length of a beat, so 60 / value is BPM; 0.5 gives
                    // 120. The position is in ticks, so 1920 gives beat 4. Values outside 20..999
                    // BPM are clamped, and non-positive ones are skipped.
                    if (bpm > 0) events.Add((_archive.F64(p + 12) / TicksPerBeat, Math.Clamp((double)(60 / bpm), 20, 999),
                        _archive.U16(p + 20) == 1));
                    // Each tempo event takes 22 bytes.
                    p += 22;
                }
                // The fixed tempo follows the events, with a flag 4 bytes after it.
                var baseValue = _archive.F32(p);
                // A non-zero flag means the tempo track is off, so the fixed tempo is used and no
                // map is built. With no usable events the fixed tempo is used too, falling back to
                // 120.
                if (_archive.U16(p + 4) != 0 || events.Count == 0)
                    _baseTempo = baseValue > 0 ? Math.Clamp((double)baseValue, 20, 999) : events.Count > 0 ? events[0].Bpm : 120;
                else
                {
                    // With the tempo track in use its events are the tempo; the first is where the song starts.
                    _baseTempo = events[0].Bpm;
                    _tempoMap = TempoMapOf(events);
                }
            }
            else _warnings.Add("No tempo track was found; the project has 120 BPM.");

            if (_signature is { } sig)
            {
                var count = _archive.U32(sig.Payload);
                if (count > 0 && count < 100000)
                {
                    // The first signature entry keeps its numerator and denominator at offsets 4
                    // and 6 of a 16-byte entry that begins 4 bytes into the payload.
                    var first = _archive.U16(sig.Payload + 8);
                    var second = _archive.U16(sig.Payload + 10);
                    // An invalid pair keeps 4/4.
                    if (TimeSignature.IsValid(first, second)) _timeSignature = new TimeSignature(first, second);
                    for (uint i = 1; i < count; i++)
                    {
                        var o = sig.Payload + 4 + (int)i * 16;
                        // Only the first signature is imported. Any later one that differs
                        // produces a single warning.
                        if (_archive.U16(o + 4) != first || _archive.U16(o + 6) != second)
                        { _warnings.Add($"Time signature changes are not carried over; the project is in {first}/{second}."); break; }
                    }
                }
            }
        }

        /// <summary>The song's own tempo curve: one point per tempo event.</summary>
        private static TempoMapModel TempoMapOf(List<(double Beat, double Bpm, bool Curve)> events)
        {
            // A song at one steady tempo needs no map.
            if (events.Count < 2 || events.All(e => Math.Abs(e.Bpm - events[0].Bpm) < 1e-6)) return TempoMapModel.Empty;
            var points = new List<TempoMapPoint>();
            // The map is capped at 4096 points.
            for (int i = 0; i < events.Count && points.Count < 4096; i++)
            {
                // Two events on one beat: keep the later.
                if (points.Count > 0 && events[i].Beat - points[^1].Beat < 1e-9) points.RemoveAt(points.Count - 1);
                // A curve event ramps from the one before it.
                var shaped = i + 1 < events.Count && events[i + 1].Curve;
                points.Add(new TempoMapPoint((ulong)points.Count + 1, events[i].Beat, events[i].Bpm,
                    shaped ? TempoShape.Linear : TempoShape.Step));
            }
            // Point ids run 1..n; the next free id is n + 1.
            return new TempoMapModel(true, points.ToImmutableList(), (ulong)points.Count + 1);
        }

        /// <summary>A position's beat: ticks divide out, a time-domain one is measured on the song's own tempo curve.</summary>
        private double Beat(double value, TimeDomain domain) => domain.Musical
            ? value / TicksPerBeat : _tempoMap.BeatAtSeconds(value * domain.Scale, _baseTempo);

        /// <summary>A span's length in beats, starting at <paramref name="startBeat"/>.</summary>
        private double Span(double startBeat, double length, TimeDomain domain)
        {
            // Musical lengths do not depend on tempo.
            if (domain.Musical) return length / TicksPerBeat;
            // Time-domain lengths are measured in seconds from the start's own time. The resulting
            // length in beats therefore depends on where the span starts whenever the tempo
            // changes.
            var end = _tempoMap.SecondsAt(startBeat, _baseTempo) + length * domain.Scale;
            return _tempoMap.BeatAtSeconds(end, _baseTempo) - startBeat;
        }

        /// <summary>The seconds a span occupies, whatever unit it is written in.</summary>
        private double SecondsOf(double startBeat, double length, TimeDomain domain) =>
            domain.Musical ? _tempoMap.Duration(startBeat, startBeat + length / TicksPerBeat, _baseTempo) : length * domain.Scale;

        // ---- Markers ------------------------------------------------------

        /// <summary>Each marker track's events name the arrangement's sections; a region marker also has a length.</summary>
        private void ReadMarkers()
        {
            foreach (var (p0, count, end, domain) in _pendingMarkers)
            {
                int p = p0;
                // Stops at the stored count or at the track's end, whichever comes first.
                for (uint i = 0; i < count && p < end; i++)
                {
                    try
                    {
                        p = _archive.ObjectOrReference(p, end, out var e);
                        // Only plain and region markers are imported. Any other event is stepped
                        // over.
                        if (e is not { } marker || marker.Class is not "MMarkerEvent" and not "MRegionMarker") continue;
                        var at = marker.Payload;
                        var text = _archive.Text(at, out var o);
                        // The 32-bit value after the name is used only to label an unnamed marker,
                        // e.g. "Marker 5".
                        uint colour = _archive.U32(o);                          // names an unnamed marker
                        // The position is 6 bytes after that value; a region's length follows 8
                        // bytes later.
                        var position = Beat(_archive.F64(o + 6), domain);
                        var width = marker.Class == "MRegionMarker" ? Span(position, _archive.F64(o + 14), domain) : 0;
                        // Negative positions and widths are clamped to 0. The id is set later,
                        // after sorting.
                        _markers.Add(new ArrangementMarker(0, text.Length > 0 ? text : string.Create(CultureInfo.InvariantCulture, $"Marker {colour}"), Math.Max(0, position), Math.Max(0, width)));
                    }
                    catch (CubaseFormatException e)
                    {
                        _warnings.Add($"A marker could not be read ({e.Message}).");
                        // After a bad marker, the offset of the next one is unknown, so the rest
                        // of that marker track is given up.
                        break;
                    }
                }
            }
        }

        // ---- Tracks -------------------------------------------------------

        private ImmutableList<TrackModel> BuildTracks()
        {
            // The FX channels come last.
            var returns = _pending.Where(t => t.Type == TrackType.Return).ToList();
            // FX channels go after all other tracks. Group and folder tracks keep their order from
            // the file.
            var flow = _pending.Where(t => t.Type != TrackType.Return).Concat(returns).ToList();
            // Ids are handed out in this final order, before any routing is resolved, because
            // outputs and sends refer to them.
            for (int i = 0; i < flow.Count; i++) flow[i].Id = (ulong)i + 1;
            var groups = new Dictionary<long, ulong>();
            var fxChannels = new Dictionary<long, ulong>();
            foreach (var track in _pending)
            {
                // Only groups and FX channels with a non-zero bus id can be named by other
                // channels' outputs and sends.
                if (track.BusUid == 0 || track.Type is not (TrackType.Group or TrackType.Return)) continue;
                (track.Type == TrackType.Group ? groups : fxChannels)[track.BusUid] = track.Id;
            }

            var list = ImmutableList.CreateBuilder<TrackModel>();
            for (int n = 0; n < flow.Count; n++)
            {
                var pending = flow[n];
                try { list.Add(BuildTrack(pending, n, groups, fxChannels)); }
                catch (CubaseFormatException e) { _warnings.Add($"{pending.Name}: could not be read completely ({e.Message})."); list.Add(new TrackModel(pending.Id, pending.Type, pending.Name, ColorOf(pending.Color ?? -1, n), 0, 0, false, false, false)); }
            }
            return WithoutRoutingLoops(list.ToImmutable());
        }

        /// <summary>
        /// Tracks whose outputs lead round to each other would hang the engine and the save; each track whose output
        /// chain comes back into a loop goes to the main output instead.
        /// </summary>
        private ImmutableList<TrackModel> WithoutRoutingLoops(ImmutableList<TrackModel> tracks)
        {
            // Tracks are looked up by id, and the map is updated as outputs are reset, so later
            // checks see the corrected routing.
            var byId = tracks.ToDictionary(t => t.Id);
            for (int i = 0; i < tracks.Count; i++)
            {
                var seen = new HashSet<ulong> { tracks[i].Id };
                var id = tracks[i].Output;
                while (byId.TryGetValue(id, out var next) && seen.Add(id)) id = next.Output;
                // If the walk stopped on a track, the id repeated, so this track's chain runs into
                // a loop. The track is sent to the master, and the next tracks see that change.
                if (byId.ContainsKey(id))
                {
                    _warnings.Add($"{tracks[i].Name}: its output made a routing loop; it goes to the main output.");
                    tracks = tracks.SetItem(i, tracks[i] with { Output = 0 });
                    byId[tracks[i].Id] = tracks[i];
                }
            }
            return tracks;
        }

        private TrackModel BuildTrack(PendingTrack t, int index, IReadOnlyDictionary<long, ulong> groups, IReadOnlyDictionary<long, ulong> fxChannels)
        {
            var channel = t.Channel;
            // The fader position goes through the fader law and is then limited to the project's
            // dB range. Without a volume, the track is at 0 dB.
            double volume = channel?.Path("Volume", "Value") is { } vol ? Decibels.Clamp(FaderDb(vol.Double)) : 0;
            // Only bit 0 of "SoloFlag" is read.
            var soloing = ((channel?["SoloFlag"]?.Number ?? 0) & 1) != 0;
            var track = new TrackModel(
                t.Id, t.Type, t.Name, ColorOf(t.Color ?? -1, index),
                volume, ReadPan(channel), soloing, channel?["Solo"] is { Number: not 0 }, false)
            { Hidden = t.Hidden, Output = OutputOf(t, channel, groups), Sends = ReadSends(t, channel, fxChannels) };
            // The chain is read for every track type. Only MIDI tracks use the instrument.
            var (instrument, devices) = ReadChain(channel, t.Name, midi: t.Type == TrackType.Midi);
            track = track with { Devices = devices, NextDeviceId = (ulong)devices.Count + 1 };
            if (t.Type == TrackType.Midi) track = track with { Instrument = instrument };
            if (t.Type is TrackType.Audio or TrackType.Midi)
                track = track with { Clips = ReadClips(t).OrderBy(c => c.Start).ToImmutableList() };
            return track;
        }

        /// <summary>
        /// The track's own <c>OutputBusValue</c> when it names a group channel; otherwise a track inside a folder plays
        /// to the folder, and any other to the master. An FX channel always goes to the master. With
        /// <c>outputBusEnable</c> off the track has no output (<see cref="ulong.MaxValue"/>).
        /// </summary>
        private ulong OutputOf(PendingTrack t, CubaseAttributes? channel, IReadOnlyDictionary<long, ulong> groups)
        {
            // An output explicitly switched off maps to ulong.MaxValue, meaning no output.
            if (channel?.Path("outputBusEnable", "Value") is { Number: 0L }) return ulong.MaxValue;
            var bus = channel?.Path("OutputBusValue", "Value");
            // An output naming the track's own bus is ignored, so a group never feeds itself
            // directly.
            var group = (ulong)(bus is not null && groups.TryGetValue(bus.Number, out var g) && g != t.Id ? (long)g : 0);
            if (t.Type == TrackType.Return)
            {
                if (group != 0) _warnings.Add($"{t.Name}: this FX channel went to a group in Cubase; here it goes to the main output.");
                return 0;
            }
            if (group != 0) return group;
            // Without a group output, the track goes to its folder (whose id is already set), or
            // else to the master (0).
            return t.Folder >= 0 ? _pending[t.Folder].Id : 0;
        }

        /// <summary>The channel's pan: the panner's first stored float (0..1), as −1..1.</summary>
        private double ReadPan(CubaseAttributes? channel)
        {
            var a = channel?.Path("Panner", "audioComponent");
            // The pan is the first 4 bytes of the panner's blob, read as a little-endian float.
            if (a is null || a.BlobSize < 4) return 0;
            var b = _archive.Bytes(a.BlobAt, 4);
            var angle = BitConverter.IsLittleEndian ? BitConverter.ToSingle(b) : BitConverter.ToSingle(Enumerable.Reverse(b).ToArray());
            // 0..1 maps to −1..1: 0.5 is centre and 0 is hard left. Values that are not finite
            // give centre.
            return float.IsFinite(angle) ? Math.Clamp(angle * 2f - 1d, -1, 1) : 0;
        }

        /// <summary>
        /// The channel's sends: a "SendFolder" of slots, each with an on flag, a level on the fader law and an output
        /// naming an FX channel by its bus id. A send above unity is kept at 0 dB; a send to anything but an FX
        /// channel is left out.
        /// </summary>
        private ImmutableDictionary<ulong, double> ReadSends(PendingTrack t, CubaseAttributes? channel, IReadOnlyDictionary<long, ulong> returns)
        {
            var b = ImmutableDictionary.CreateBuilder<ulong, double>();
            foreach (var slot in channel?.Path("SendFolder", "Slot")?.Items ?? new List<CubaseAttributes>())
            {
                // Slots that are off are skipped.
                if (slot["On"] is not { Number: not 0 }) continue;
                // Only sends to a known FX channel, other than the track itself, are kept. A later
                // slot to the same FX channel overwrites an earlier one.
                if (slot.Path("Output", "Value") is not { Number: not 0 } output || !returns.TryGetValue(output.Number, out var target) || target == t.Id) continue;
                double db = slot.Path("Volume", "Value") is { } v ? FaderDb(v.Double) : 0;
                // A send at −70 dB or lower is silent and is left out. Levels above 0 dB are
                // capped at unity.
                if (db > -70) b[target] = Math.Min(db, 0);
            }
            return b.ToImmutable();
        }

        /// <summary>
        /// The channel's insert slots mapped device by device, with any Channel EQ placed where it sits in the slot
        /// order; a MIDI track whose instrument cannot be found falls back to AlsaFen's own Synth.
        /// </summary>
        private (InstrumentModel?, ImmutableList<DeviceModel>) ReadChain(CubaseAttributes? channel, string trackName, bool midi)
        {
            var devices = ImmutableList.CreateBuilder<DeviceModel>();
            // A track without a channel has no effects. A MIDI track still gets the Synth.
            if (channel is null) return (midi ? InstrumentModel.Synth : null, ImmutableList.Create<DeviceModel>());
            ulong next = 1;
            // SeparationPosition is the index of the slot the channel EQ sits before. When it is
            // missing, the EQ goes after all slots.
            long eqAt = channel.Path("InsertFolder", "SeparationPosition")?.Number ?? long.MaxValue;
            var slots = channel.Path("InsertFolder", "Slot")?.Items ?? new List<CubaseAttributes>();
            ImmutableDictionary<string, double>? eq = ReadChannelEq(channel);
            // The loop runs one past the last slot, so an EQ placed after every slot is still
            // added.
            for (int i = 0; i <= slots.Count; i++)
            {
                // The EQ is added once, at its position or at the end if the position is beyond
                // the slots, and then cleared.
                if (i == Math.Min(eqAt, slots.Count) && eq is not null)
                {
                    devices.Add(new DeviceModel(next++, "eq8", "Parametric EQ") { Params = eq });
                    _channelEqs++;
                    eq = null;
                }
                if (i < slots.Count && MapSlot(slots[i], ref next) is { } device) devices.Add(device);
            }
            InstrumentModel? instrument = null;
            if (midi)
            {
                instrument = InstrumentModel.Synth;
                // The instrument is taken only when its VST3 id is installed. Otherwise the name
                // is counted as missing and the Synth stays.
                if (channel["Synth Slot"]?.Map is { } synth && PluginOf(synth) is { } plugin)
                {
                    if (FindPlugin(plugin.Guid) is { } local)
                        instrument = new InstrumentModel(local.TypeId, ImmutableDictionary<string, double>.Empty, null) { Name = local.Name, State = StateOf(plugin) };
                    else Count(_missingPlugins, plugin.Name);
                }
                // This warning is only for a channel that says it has an instrument but has no
                // slot that could be read.
                if (instrument == InstrumentModel.Synth && channel["Synth Slot"] is null && channel["hasVSTi"] is { Number: not 0 })
                    _warnings.Add($"{trackName}: the instrument could not be read; the track has the Synth.");
            }
            return (instrument, devices.ToImmutable());
        }

        /// <summary>An insert slot's plug-in: its name and VST3 id, and where its two saved states — the component's and the controller's — sit in the file.</summary>
        private readonly record struct SlotPlugin(string Name, string Guid, int ComponentAt, int ComponentSize, int ControllerAt, int ControllerSize);

        private static SlotPlugin? PluginOf(CubaseAttributes slot)
        {
            // A slot without a plug-in, or whose plug-in has no name, counts as empty.
            if (slot["Plugin"]?.Map is not { } p) return null;
            var name = p["Plugin Name"]?.Text ?? "";
            if (name.Length == 0) return null;
            var component = p["audioComponent"];
            var controller = p["editController"];
            // A missing state blob gives offset 0 and size 0, which StateOf treats as "no state".
            return new SlotPlugin(name, p.Path("Plugin UID", "GUID")?.Text ?? "",
                component?.BlobAt ?? 0, component?.BlobSize ?? 0, controller?.BlobAt ?? 0, controller?.BlobSize ?? 0);
        }

        /// <summary>The installed plug-in the project named — matched by its VST3 id.</summary>
        private PluginInfo? FindPlugin(string guid) => guid.Length == 0 ? null
            : _installed.FirstOrDefault(p => p.Format == "vst3" && string.Equals(p.Id, guid, StringComparison.OrdinalIgnoreCase));

        /// <summary>The state a VST3 plug-in is restored from: its component's state and, when there is one, its controller's after it.</summary>
        private byte[]? StateOf(SlotPlugin plugin)
        {
            // Without a component state there is nothing to restore, so the controller state alone
            // is dropped as well.
            if (plugin.ComponentSize == 0) return null;
            var component = _archive.Bytes(plugin.ComponentAt, plugin.ComponentSize);
            return Vst3Preset.Join(component, plugin.ControllerSize > 0 ? _archive.Bytes(plugin.ControllerAt, plugin.ControllerSize) : Array.Empty<byte>());
        }

        /// <summary>One insert slot's device, or null when the plug-in is neither installed nor one AlsaFen knows by name.</summary>
        private DeviceModel? MapSlot(CubaseAttributes slot, ref ulong next)
        {
            if (PluginOf(slot) is not { } plugin) return null;
            // Any stored "State" other than 1 is taken as bypassed.
            bool bypassed = slot["State"] is { } state && state.Number != 1;
            // Installed instruments are not used as insert effects. Such a slot falls through to
            // the name mapping.
            if (FindPlugin(plugin.Guid) is { Instrument: false } installed)
                return new DeviceModel(next++, installed.TypeId, installed.Name) { State = StateOf(plugin), Bypass = bypassed };
            // Cubase's own effects become AlsaFen's built-ins, bypassed on their default settings.
            string? builtIn = BuiltInFor(plugin.Name);
            if (builtIn is not null && DeviceTypes.FindBuiltIn(builtIn) is { } type)
            {
                Count(_mappedPlugins, plugin.Name + " → " + type.Name);
                return new DeviceModel(next++, builtIn, type.Name) { Bypass = true };
            }
            Count(_missingPlugins, plugin.Name);
            return null;
        }

        /// <summary>The AlsaFen built-in that stands in for one of Cubase's own effects.</summary>
        private static string? BuiltInFor(string name) => name switch
        {
            "StudioEQ" or "Frequency" or "Frequency 2" or "GEQ-10" or "GEQ-30" or "CurveEQ" => "eq8",
            "Compressor" or "Tube Compressor" or "Vintage Compressor" or "VintageCompressor" or "TubeCompressor" or "MultibandCompressor" => "compressor",
            "Limiter" or "Brickwall Limiter" or "BrickwallLimiter" => "limiter",
            "Maximizer" => "maximizer",
            "Noise Gate" or "Gate" => "gate",
            "MonoDelay" or "StereoDelay" or "ModMachine" or "PingPongDelay" => "delay",
            "RoomWorks" or "REVerence" or "REVelation" or "RoomWorks SE" => "reverb",
            "Chorus" or "StudioChorus" => "chorus",
            "Flanger" => "flanger",
            "Phaser" => "phaser",
            "SoftClipper" or "Distortion" or "Tube Saturator" => "saturation",
            "AutoPan" => "autopan",
            "Envelope Shaper" or "EnvelopeShaper" => "transient",
            "Imager" or "StereoEnhancer" => "stereoimager",
            _ => null,
        };

        /// <summary>
        /// Adds 1 to the count for the name, starting from 0 when the name is new.
        /// </summary>
        private static void Count(SortedDictionary<string, int> counts, string name) =>
            counts[name] = counts.GetValueOrDefault(name) + 1;

        /// <summary>
        /// The channel's EQ module (<c>EQ</c> → <c>Band</c>), or null when it is bypassed or has no band on. AlsaFen's
        /// Parametric EQ has eight bands; a band Cubase has not enabled is written switched off. The first and last
        /// band map Cubase's cut and shelf types to the EQ's own; the others are bells.
        /// </summary>
        private static ImmutableDictionary<string, double>? ReadChannelEq(CubaseAttributes channel)
        {
            // A bypassed module, or one with no band enabled, adds no EQ device.
            if (channel.Path("EQ", "Bypass") is { Number: not 0 }) return null;
            if (channel.Path("EQ", "Band")?.Items is not { } bands || !bands.Any(b => b["Enable"] is { Number: not 0 })) return null;
            var b = ImmutableDictionary.CreateBuilder<string, double>();
            for (int i = 1; i <= 8; i++)
            {
                // Bands beyond those stored, and bands that are not enabled, are written switched
                // off, so all eight bands are always defined.
                if (i > bands.Count || bands[i - 1]["Enable"] is not { Number: not 0 })
                {
                    b[$"b{i}_on"] = 0;
                    continue;
                }
                var band = bands[i - 1];
                int type = (int)(band["Type"]?.Number ?? 0);
                // "Last" means the last stored band, which may be any of bands 1 to 8.
                bool first = i == 1, last = i == bands.Count;
                b[$"b{i}_type"] = (first || last) && type is 1 or (>= 5 and <= 7)
                    ? first ? 2 : 5
                    : first && type == 2 ? 1 : first && type == 3 ? 0 : last && type == 2 ? 6 : last && type == 3 ? 7 : 3;
                // Missing values default to 1 kHz and 0 dB, clamped to 20 Hz..20 kHz and ±15 dB.
                b[$"b{i}_freq"] = Math.Clamp(band["Freq"]?.Double ?? 1000, 20, 20000);
                b[$"b{i}_gain"] = Math.Clamp(band["Gain"]?.Double ?? 0, -15, 15);
                // The stored Q goes through a straight line, stored × 109/9 − 1/9. The default
                // 0.0917361 gives about 1.0, and the result is kept between 0.1 and 18.
                b[$"b{i}_q"] = Math.Clamp((band["Q"]?.Double ?? 0.0917361) * (109.0 / 9) - 1.0 / 9, 0.1, 18);
                b[$"b{i}_on"] = 1;
            }
            // The EQ's output level stays at 0.
            b["output"] = 0;
            return b.ToImmutable();
        }

        // ---- Clips --------------------------------------------------------

        /// <summary>An audio event's fades (beats), gain (dB) and name, from the part of it after the clip reference.</summary>
        private (double FadeIn, double FadeOut, double Gain, string Name) ReadEventTail(int o, int end, double startBeat, TimeDomain domain)
        {
            double fadeIn = 0, fadeOut = 0, gain = 0;
            var name = "";
            try
            {
                // 8 bytes after the clip reference are skipped before the two fade objects.
                o += 8;
                o = _archive.ObjectOrReference(o, end, out var fadeInObject);
                o = _archive.ObjectOrReference(o, end, out var fadeOutObject);
                fadeIn = FadeBeats(fadeInObject, startBeat, domain);
                fadeOut = FadeBeats(fadeOutObject, startBeat, domain);
                o += 8;
                name = _archive.Text(o, out o);
                // 4 bytes between the name and the linear gain are skipped.
                o += 4;
                var linear = _archive.F32(o);
                // Linear gain becomes dB (0.5 gives about −6.02), clamped to −70..24. Zero is
                // silence (−70); a negative or non-finite value gives 0 dB.
                gain = linear > 0 && float.IsFinite(linear) ? Math.Clamp(20 * Math.Log10(linear), -70, 24) : linear == 0 ? -70 : 0;
            }
            catch (CubaseFormatException) { }
            return (fadeIn, fadeOut, gain, name);
        }

        /// <summary>A fade's length in beats: the furthest point of its interpolator curve; a fade shorter than one unit is none.</summary>
        private double FadeBeats(CubaseObject? fade, double startBeat, TimeDomain domain)
        {
            if (fade is not { } o) return 0;
            var curve = _archive.FirstChild(o.Payload, o.End, c => c.Class.EndsWith("Interpolator", StringComparison.Ordinal));
            if (curve is not { } interpolator) return 0;
            var points = _archive.U32(interpolator.Payload);
            double length = 0;
            // Interpolator points are 32 bytes each, with the position at +16. Only points that
            // fit inside the object are read.
            for (int i = 0; i < points && interpolator.Payload + 4 + (i + 1) * 32 <= interpolator.End; i++)
                length = Math.Max(length, _archive.F64(interpolator.Payload + 4 + i * 32 + 16));
            // A curve shorter than one stored unit counts as no fade.
            return length >= 1 ? Math.Max(0, Span(startBeat, length, domain)) : 0;
        }

        /// <summary>
        /// The file a clip stands for: its <c>FNPath</c>, the seconds per frame of its <c>AudioFile</c>, and its warp
        /// markers (<c>PAudioWarpScale</c>), found in the clip's objects. A clip without a path is left out.
        /// </summary>
        private ClipFile? ClipOf(CubaseObject clip)
        {
            // The cache also holds null for clips without a file, so their warning is given only
            // once.
            if (_clips.TryGetValue(clip.Payload, out var cached)) return cached;

            var name = _archive.Text(clip.Payload, out var p);
            var domain = TimeDomain.Ticks;
            p = SkipDomain(p, clip.End, out domain);
            string directory = "", file = "";
            double perFrame = !domain.Musical && domain.Scale > 0 ? domain.Scale : 2.2675736961451248e-05;
            var warp = ImmutableList<(double, double)>.Empty;
            bool pathFound = false;

            void Scan(int from, int to, int depth)
            {
                foreach (var o in _archive.Children(from, to))
                {
                    switch (o.Class)
                    {
                        case "FNPath":
                            // Only the first path found is used. Later copies in nested objects
                            // are ignored.
                            if (!pathFound) { (file, directory) = ReadPath(o); pathFound = true; }
                            continue;
                        case "PAudioWarpScale":
                        {
                            var count = _archive.U32(o.Payload);
                            var markers = ImmutableList.CreateBuilder<(double, double)>();
                            // At most 65536 markers of 16 bytes (frame, then tick) are read, and
                            // only those that fit in the object.
                            for (int i = 0; i < count && o.Payload + 4 + (i + 1) * 16 <= o.End && i < 0x10000; i++)
                                markers.Add((_archive.F64(o.Payload + 4 + i * 16), _archive.F64(o.Payload + 12 + i * 16)));
                            warp = markers.ToImmutable();
                            continue;
                        }
                        // In a musical clip, a positive rate at +14 sets the seconds per frame (1
                        // / rate). The file's children are then searched for the path and warp
                        // markers.
                        case "AudioFile" when domain.Musical && o.Size >= 18:
                        {
                            float pps = _archive.F32(o.Payload + 14);
                            if (pps > 0) { perFrame = 1.0 / pps; Scan(o.Payload, o.End, depth + 1); continue; }
                            break;
                        }
                    }
                    // Containers are searched at most four levels down.
                    if (depth < 4 && o.Class is "AudioCluster" or "AudioFile" or "ACluster") Scan(o.Payload, o.End, depth + 1);
                }
            }
            Scan(p, clip.End, 0);

            var result = pathFound ? new ClipFile(name, directory, file, domain, perFrame, warp) : null;
            if (result is null) _warnings.Add($"{name}: an audio clip without a file was left out.");
            _clips[clip.Payload] = result!;
            return result;
        }

        /// <summary>A clip's <c>FNPath</c>: the file name, then after three more strings the folder.</summary>
        private (string FileName, string Directory) ReadPath(CubaseObject path)
        {
            var file = _archive.Text(path.Payload, out var p);
            // 4 bytes after the file name are skipped; the folder comes 6 bytes after the third
            // following string.
            p += 4;
            _archive.Text(p, out p);
            _archive.Text(p, out p);
            _archive.Text(p, out p);
            return (file, _archive.Text(p + 6, out _));
        }

        /// <summary>
        /// Where a clip's file is on this computer: the stored path, else the project folder's media folders, else the
        /// stored path's last parts under the project folder or the folders above it. When none exists the stored path
        /// is kept and reported missing.
        /// </summary>
        private string ResolveFile(ClipFile file)
        {
            // The same folder and file pair resolves once.
            var key = file.Directory + file.FileName;
            if (_resolved.TryGetValue(key, out var known)) return known;
            var name = file.FileName;
            // The stored path comes first and is also the one reported when nothing exists.
            // Backslashes are turned into the local separator.
            var candidates = new List<string> { key.Replace('\\', Path.DirectorySeparatorChar) };
            foreach (var sub in new[] { "Audio", "", "Edits", "Freeze", "Images" })
                candidates.Add(Path.Combine(_folder, sub, name));
            var parts = key.Split('/', 92, StringSplitOptions.RemoveEmptyEntries);
            string? folder = _folder;
            // The project folder and up to two folders above it are tried.
            for (int up = 0; up < 3 && folder != null; up++, folder = Path.GetDirectoryName(folder))
            {
                // For each of these folders, the stored path's last 2, 3 and 4 parts are tried
                // under it.
                for (int tail = 2; tail <= 4 && tail <= parts.Length; tail++)
                    candidates.Add(Path.Combine(new[] { folder }.Concat(parts[^tail..]).ToArray()));
            }
            // The first candidate that exists wins, so the order of the list above is the order of
            // preference.
            var found = candidates.FirstOrDefault(File.Exists);
            if (found is null) _missing.Add(candidates[0]);
            _resolved[key] = found ?? candidates[0];
            return _resolved[key];
        }

        private IEnumerable<ClipModel> ReadClips(PendingTrack t)
        {
            var clips = new List<ClipModel>();
            foreach (var e in t.Events)
            {
                try
                {
                    switch (e.Class)
                    {
                        // An event is used only on a track of the matching type. Other events on
                        // the track are ignored.
                        case "MAudioEvent" when t.Type == TrackType.Audio:
                            if (AudioClip(e, t.Domain) is { } clip) { clips.Add(clip); _clipCount++; }
                            break;
                        case "MAudioPartEvent" when t.Type == TrackType.Audio:
                        {
                            foreach (var partClip in AudioPart(e, t.Domain)) { clips.Add(partClip); _clipCount++; }
                            break;
                        }
                        case "MMidiPartEvent" when t.Type == TrackType.Midi:
                            if (MidiClip(e, t.Domain) is { } midi) { clips.Add(midi); _clipCount++; _noteCount += midi.Notes.Count; }
                            break;
                        // Pattern parts are only counted, for the report.
                        case "MPatternEvent":
                            _patternEvents++;
                            break;
                    }
                }
                // An event that cannot be read does not lose the track around it.
                catch (CubaseFormatException ex) { _warnings.Add($"{t.Name}: an event could not be read and was left out ({ex.Message})."); }
            }
            return clips;
        }

        /// <summary>An event's flags, start, length and offset, and where the rest of its body begins; flag bit 2 is its mute.</summary>
        private (int Flags, double StartBeats, double LengthBeats, double OffsetTicks, int After) EventHead(CubaseObject e) =>
            (_archive.U16(e.Payload), _archive.F64(e.Payload + 2), _archive.F64(e.Payload + 10), _archive.F64(e.Payload + 18), e.Payload + 26);

        /// <summary>
        /// An audio part is a container of <c>MAudioEvent</c>s; each is placed in the part's own range and clipped to
        /// the part's window.
        /// </summary>
        private IEnumerable<AudioClipModel> AudioPart(CubaseObject e, TimeDomain domain)
        {
            var (flags, start, length, offset, p) = EventHead(e);
            p = _archive.ObjectOrReference(p, e.End, out var partObject);
            if (partObject is not { } part) yield break;
            var partStart = Beat(start, domain);
            // The part's window is in beats. Its offset and mute apply to every event inside it.
            var window = new PartWindow(partStart, partStart + Span(partStart, length, domain), offset, (flags & 2) != 0);
            _archive.Text(part.Payload, out var q);
            // Events inside the part use the part's own domain, which can differ from the track's.
            q = SkipDomain(q, part.End, out var inner);
            var count = _archive.U32(q);                       // the part's own event count
            q += 4;
            for (uint i = 0; i < count && q < part.End; i++)
            {
                q = _archive.ObjectOrReference(q, part.End, out var child);
                if (child is { } c && c.Class == "MAudioEvent" && AudioClip(c, inner, window) is { } clip) yield return clip;
            }
        }

        private AudioClipModel? AudioClip(CubaseObject e, TimeDomain domain, PartWindow? part = null)
        {
            var (flags, start, length, offset, p) = EventHead(e);
            p = _archive.ObjectOrReference(p, e.End, out var clipObject);
            if (clipObject is not { } clip) return null;
            var file = ClipOf(clip);
            if (file is null) return null;

            double startBeat;
            if (part is { } w)
            {
                // An event inside a part is placed relative to the part's start, less the part's offset.
                startBeat = w.StartBeat + (Beat(start, domain) - w.OffsetTick / TicksPerBeat);
            }
            else
            {
                startBeat = Beat(start, domain);
            }
            // The length is measured in the clip file's domain, starting from where the event
            // lands.
            double lengthBeats = Span(startBeat, length, file.Domain);
            // Events shorter than 1/16 beat are dropped.
            if (lengthBeats < 0.0625) return null;
            double sourceStart = SecondsOf(startBeat, offset, file.Domain);

            // An event that starts before the part's window, or runs past it, is cut to it; the cut-off start moves
            // the source start along.
            var dropped = 0.0;
            if (part is { } win)
            {
                if (startBeat < win.StartBeat)
                {
                    // The part of the event cut off at the front moves the source start on by that
                    // span's seconds on the tempo curve, so the audio stays aligned.
                    dropped = win.StartBeat - startBeat;
                    sourceStart += _tempoMap.Duration(startBeat, win.StartBeat, _baseTempo);
                    startBeat = win.StartBeat;
                    lengthBeats -= dropped;
                }
                // The end is cut to the window; a cut that leaves less than 1/16 beat drops the
                // event.
                if (startBeat + lengthBeats > win.EndBeat) lengthBeats = win.EndBeat - startBeat;
                if (lengthBeats < 0.0625) return null;
            }

            // Fades, gain (dB) and the event's own name.
            var (fadeIn, fadeOut, eventGain, eventName) = ReadEventTail(p, e.End, startBeat, file.Domain);
            // An event is muted when it is muted itself or when its part is.
            bool muted = (flags & 2) != 0 || part is { Muted: true };

            var clipId = _nextClipId++;
            var clip2 = new AudioClipModel(
                clipId, eventName.Length > 0 ? eventName : file.Name, Math.Max(0, startBeat), lengthBeats,
                ResolveFile(file), 0, eventGain, Math.Min(fadeIn, lengthBeats / 2), Math.Min(fadeOut, lengthBeats / 2), false)
            { Enabled = !muted };
            if (file.Domain.Musical && file.Warp.Count >= 2)
            {
                // A warped clip follows its markers, re-based to the clip's kept start; its source start is the
                // markers' seconds there.
                var fromBeat = offset / TicksPerBeat + dropped;
                var curve = file.Warp.Select(m => new WarpMarker(m.Tick / TicksPerBeat - fromBeat, m.Frame * file.SecondsPerFrame)).ToImmutableList();
                // The source start is read from the warp curve at beat 0, so the stored offset is
                // not used again.
                clip2 = clip2 with { Warp = true, WarpMarkers = curve, SourceStart = Math.Max(0, WarpMath.Seconds(curve, 0)) };
            }
            else clip2 = clip2 with { SourceStart = Math.Max(0, sourceStart) };
            return clip2;
        }

        /// <summary>
        /// A MIDI part stores its notes at positions within itself; the notes inside the event's window are placed with
        /// the event.
        /// </summary>
        private MidiClipModel? MidiClip(CubaseObject e, TimeDomain domain)
        {
            var (flags, start, length, offset, p) = EventHead(e);
            _archive.ObjectOrReference(p, e.End, out var partObject);
            if (partObject is not { } partValue) return null;
            var part = MidiPartOf(partValue);
            double startBeat = Beat(start, domain);
            // A MIDI event's length is always in ticks, whatever the track's domain.
            double lengthBeats = Span(startBeat, length, TimeDomain.Ticks);
            if (lengthBeats < 0.0625) return null;
            double from = offset / TicksPerBeat;
            var notes = ImmutableList.CreateBuilder<NoteModel>();
            foreach (var note in part.Notes)
            {
                double beat = note.Tick / TicksPerBeat - from;
                // Only notes that start inside the event's window are kept, with a 1e-9 tolerance
                // at both edges.
                if (beat < -1e-9 || beat >= lengthBeats - 1e-9) continue;
                notes.Add(new NoteModel(notes.Count + 1, note.Pitch, Math.Max(0, beat),
                    Math.Clamp(note.Length / TicksPerBeat, 1.0 / 128, Math.Max(1.0 / 128, lengthBeats - Math.Max(0, beat))),
                    note.Velocity) { Channel = note.Channel });
            }
            return new MidiClipModel(_nextClipId++, part.Name, Math.Max(0, startBeat), lengthBeats, notes.ToImmutable(), notes.Count + 1,
                part.Color is { } c ? ColorOf(c, 0) : null) { Enabled = (flags & 2) == 0 };
        }

        /// <summary>A part's notes and colour, read once per part (a track may reference a part more than once).</summary>
        private MidiPart MidiPartOf(CubaseObject part)
        {
            if (_parts.TryGetValue(part.Payload, out var cached)) return cached;
            var name = _archive.Text(part.Payload, out var p);
            p = SkipDomain(p, part.End, out var domain);
            var count = _archive.U32(p);
            p += 4;
            var notes = new List<MidiNote>();
            long? color = null;
            try
            {
                if (count > 0)
                {
                    // A run of envelope objects comes before the events.
                    var runEnvelopes = _archive.U8(p++);
                    for (int i = 0; i < runEnvelopes; i++) p = _archive.ObjectOrReference(p, part.End, out _);
                    for (uint i = 0; i < count; i++) p = ReadMidiEvent(p, part.End, notes);
                }
                var tags = new Dictionary<string, long>();
                // The colour tag is read only if the tags parse. A failure leaves the part without
                // a colour.
                if (_archive.ReadTags(p, part.End, tags) >= 0) color = Tag(tags, "Farb");
            }
            catch (CubaseFormatException e) { _warnings.Add($"{(name.Length > 0 ? name : "A MIDI part")}: read {notes.Count} of its events ({e.Message})."); }
            // The part is cached even after an error, so the warning comes only once.
            return _parts[part.Payload] = new MidiPart(name, notes, color);
        }

        private int ReadMidiEvent(int o, int end, List<MidiNote> notes)
        {
            byte status = _archive.U8(o);
            // A zero byte is padding; the real status is the byte after it.
            if (status == 0) status = _archive.U8(++o);                 // padding before an explicit-class event
            if (status is 0x80 or 0xFF && _archive.TryHeader(o, end) is { } h)
                ReadMidiBody(h.Payload, h.End, h.Class == "MMidiNote" ? 0x90 : 0xB0, notes);   // a note, or a controller
            else
                return ReadMidiBody(o + 1, end, status, notes);
            return h.End;
        }

        private int ReadMidiBody(int o, int end, int status, List<MidiNote> notes)
        {
            var kind = status & 0xF0;
            // Only channel messages 0x90..0xE0 are known. Anything else ends the part's reading
            // with an error.
            if (kind is not 0x90 and not 0xA0 and not 0xB0 and not 0xC0 and not 0xD0 and not 0xE0)
                throw new CubaseFormatException($"unknown MIDI event {status:X2}");
            // Each event keeps its tick at +0, the note at +9 and the velocity at +10; its tags
            // start at +13.
            double tick = _archive.F64(o);
            int note = _archive.U8(o + 9), velocity = _archive.U8(o + 10);
            o = _archive.ReadTags(o + 13, end, new Dictionary<string, long>());
            if (o < 0) throw new CubaseFormatException("unreadable MIDI event");
            // Non-note events are only counted for the report, but their bodies are still stepped
            // over.
            if (kind != 0x90) { _controllers++; return o; }            // pressure, controllers, program changes, pitch bend
            double length = _archive.F64(o);
            // Notes with velocity 0 or with values above 127 are dropped. The channel is the
            // status byte's low nibble.
            if (note <= 127 && velocity is > 0 and <= 127) notes.Add(new MidiNote(tick, length, note, velocity, status & 0x0F));
            // After the 8-byte length come 17 more bytes that belong to the note.
            return o + 8 + 17;
        }

        // ---- Master, cycle, racks ------------------------------------------

        private CubaseAttributes? ReadDevices()
        {
            try
            {
                if (!_archive.Open("Devices", out var at) || _archive.TryHeader(_archive.Base, at) is not { } o) return null;
                return _archive.ReadAttributes(o.Payload, o.End, out _);
            }
            catch (CubaseFormatException) { _warnings.Add("The mixer's main output and the cycle could not be read."); return null; }
        }

        /// <summary>The Stereo Out channel (<c>channels[0]</c> of "Output Channels"): its volume fader and its chain of insert slots.</summary>
        private MasterModel ReadMaster(CubaseAttributes devices)
        {
            // Without output channels, the master stays at 0 dB with no devices.
            if (devices.Path("VST Mixer", "Output Channels")?.Items is not { Count: > 0 } channels) return new MasterModel(0, 0);
            var stereo = channels[0];
            var volume = stereo.Path("Volume", "Value") is { } vol ? Decibels.Clamp(FaderDb(vol.Double)) : 0;
            // The master has no instrument; only its insert chain is used.
            var devicesOut = ReadChain(stereo, "Stereo Out", midi: false).Item2;
            return new MasterModel(volume, 0) { Devices = devicesOut, NextDeviceId = (ulong)devicesOut.Count + 1 };
        }

        private LoopRegion? ReadCycle(CubaseAttributes devices)
        {
            if (devices["Transport"]?.Map is not { } transport) return null;
            if (CyclePoint(transport["Cycle Left"]?.Map) is not { } left || CyclePoint(transport["Cycle Right"]?.Map) is not { } right) return null;
            // A cycle shorter than 1/16 beat is ignored, and the default cycle stays.
            if (right - left < 0.0625) return null;
            return new LoopRegion(transport["CycleOn"] is { Number: not 0 }, Math.Max(0, left), right, false, false, false);
        }

        /// <summary>One cycle marker's beat: a musical one is ticks, a time one is seconds turned into beats on the song's own tempo curve.</summary>
        private double? CyclePoint(CubaseAttributes? point)
        {
            if (point?["Time"] is not { } time) return null;
            // A missing domain type counts as time (not 0) and a missing period as 1, so the value
            // is then taken as seconds.
            long type = point.Path("Domain", "Type")?.Number ?? 1;
            double period = point.Path("Domain", "Period")?.Double ?? 1;
            return type == 0 ? time.Double / TicksPerBeat : _tempoMap.BeatAtSeconds(time.Double * period, _baseTempo);
        }

        /// <summary>The rack instruments are not connected to tracks here; their names go into the report.</summary>
        private void ReportRackInstruments(CubaseAttributes devices)
        {
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rack in new[] { "Synth Rack", "Project Instruments Rack" })
            {
                // Slots are looked for under "Slot" first, then directly under the rack.
                var entries = devices.Path("VST Mixer", rack, "Slot")?.Items ?? devices.Path("VST Mixer", rack)?.Items ?? new List<CubaseAttributes>();
                foreach (var s in entries) if (PluginOf(s) is { } p) names.Add(p.Name);
            }
            if (names.Count > 0) _warnings.Add("Rack instruments are not connected to tracks: " + string.Join(", ", names) + ".");
        }

        private void FinishWarnings()
        {
            if (_missingPlugins.Count > 0)
                _warnings.Add("Plug-ins not installed here, left out: " + Listing(_missingPlugins) + ".");
            if (_mappedPlugins.Count > 0)
                _warnings.Add("Cubase's own effects replaced by built-in devices, bypassed with default settings: " + Listing(_mappedPlugins) + ".");
            if (_channelEqs > 0) _warnings.Add($"Channel EQ on {_channelEqs} channel(s) became Parametric EQ with the same frequency, gain and Q; the curves of its filter types differ a little.");
            if (_controllers > 0) _warnings.Add($"{_controllers} MIDI controller events are not carried over.");
            if (_patternEvents > 0) _warnings.Add($"{_patternEvents} Pattern Editor parts are not carried over.");
            if (_otherTracks.Count > 0) _warnings.Add("Not carried over: " + string.Join(", ", _otherTracks) + ".");
            if (_automation) _warnings.Add("Automation is not carried over.");
        }

        private static string Listing(SortedDictionary<string, int> counts) =>
            string.Join(", ", counts.Select(c => c.Value <= 1 ? c.Key : string.Create(CultureInfo.InvariantCulture, $"{c.Key} ×{c.Value}")));

        /// <summary>The window of a part that its audio events fall inside — beats, the part's offset in ticks, and its mute.</summary>
        private readonly record struct PartWindow(double StartBeat, double EndBeat, double OffsetTick, bool Muted);
    }
}
