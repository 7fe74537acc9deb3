/*
 * Loads an .als file, either gzip-compressed or plain XML, checks for the Ableton/LiveSet root,
 * and gives the LiveSet element to a Reader that builds the Project and an ImportReport. Run reads
 * the master tempo and time signature first, assigns engine track ids, and builds the scenes.
 * Next, each track goes through ReadTrack, which reads devices through ReadChain before automation
 * so device lanes can find their targets, then reads arrangement and session clips. _tempo is set
 * early in Run and is used later to convert unwarped audio between seconds and beats. The clip and
 * note counters, the next clip id, the warnings and the missing-file set grow across all tracks
 * and end up in the Project and the report.
 */
namespace AlsaFen.Core.Interchange;

using System.Collections.Immutable;
using System.Globalization;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using AlsaFen.Core.Model;
using AlsaFen.Core.Plugins;

/// <summary>
/// Reads an Ableton Live set (<c>.als</c>) into a <see cref="Project"/>: tracks, scenes,
/// volume/pan/send/device automation, clips, and devices.
/// The format is undocumented and its numbers are unit-laden (dB, seconds, beats); everything
/// that cannot be carried over yet is reported rather than silently dropped.
/// </summary>
public static partial class AbletonSetReader
{
    /// <summary>Reads the set at <paramref name="path"/>.</summary>
    /// <param name="installed">
    /// The plug-ins known to be installed right now (scanner results): a VST3 plug-in is
    /// restored by its uid, an Audio Unit by its component id; a VST2 plug-in is stood in for
    /// by an installed plug-in of that name in another format, with a warning; anything else is
    /// left out with a warning. Empty by default: installed plug-ins then never resolve.
    /// </param>
    public static ImportResult Read(
        string path,
        IReadOnlyList<PluginInfo>? installed = null)
    {
        XDocument document;
        // The reader prohibits DTDs and has no resolver, so no external entities or documents are
        // fetched. Whitespace-only text is dropped while loading.
        try
        {
            using FileStream file = File.OpenRead(path);
            using Stream stream =
                IsGzip(file)
                    ? new GZipStream(file, CompressionMode.Decompress)
                    : file;
            using XmlReader reader =
                XmlReader.Create(
                    stream,
                    new XmlReaderSettings
                    {
                        DtdProcessing = DtdProcessing.Prohibit,
                        XmlResolver = null,
                        IgnoreWhitespace = true,
                    });
            // The whole document is loaded before the streams are disposed, so nothing reads from
            // the file afterwards.
            document = XDocument.Load(reader);
        }
        catch (Exception exception) when (
            exception is IOException
            or InvalidDataException
            or XmlException
            or UnauthorizedAccessException)
        {
            // Only I/O, decompression, XML and access errors are wrapped into an
            // AbletonImportException; other exceptions pass through unchanged.
            throw new AbletonImportException(
                $"“{Path.GetFileName(path)}” is not a readable Ableton Live set: "
                + exception.Message,
                exception);
        }

        XElement? root = document.Root;
        // A null root also fails this test, because the comparison is against null.
        if (root?.Name.LocalName != "Ableton")
        {
            throw new AbletonImportException(
                $"“{Path.GetFileName(path)}” is not an Ableton Live set.");
        }

        XElement? liveSet = root.Element("LiveSet");
        if (liveSet is null)
        {
            throw new AbletonImportException(
                $"“{Path.GetFileName(path)}” is not an Ableton Live set.");
        }

        // The folder is the set's absolute directory, and ResolveSample walks upward from it. A
        // null installed list becomes an empty one.
        return
            new Reader(
                    liveSet,
                    root.Attribute("Creator")?.Value ?? "Ableton Live",
                    Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".",
                    Path.GetFileName(path),
                    installed ?? [])
                .Run();
    }

    private static bool IsGzip(FileStream file)
    {
        // The two gzip header bytes 1F 8B decide the format. The stream is rewound afterwards so
        // the decompressor or the XML reader starts at byte 0. A file shorter than two bytes
        // counts as plain XML.
        Span<byte> magic = stackalloc byte[2];
        int read = file.Read(magic);
        file.Position = 0;
        return read == 2 && magic[0] == 0x1F && magic[1] == 0x8B;
    }

    /// <summary>
    /// Ableton's fixed color palette as a lookup: the set's <c>Color</c> index picks the hue.
    /// </summary>
    private static readonly string[] LivePalette =
    [
        "#FF94A6", "#FFA529", "#CC9927", "#F7F47C", "#BFFB00", "#1AFF2F", "#25FFA8", "#5CFFE8",
        "#8BC5FF", "#5480E4", "#92A7FF", "#D86CE4", "#E553A0", "#FFFFFF", "#FF3636", "#F66C03",
        "#99724B", "#FFF034", "#87FF67", "#3DC300", "#00BFAF", "#19E9FF", "#10A4EE", "#007DC0",
        "#886CE4", "#B677C6", "#FF39D4", "#D0D0D0", "#E2675A", "#FFA374", "#D3AD71", "#EDFFAE",
        "#D2E498", "#BAD074", "#9BC48D", "#D4FDE1", "#CDF1F8", "#B9C1E3", "#CDBBE4", "#AE98E5",
        "#E5DCE1", "#A9A9A9", "#C6928B", "#B78256", "#99836A", "#BFBA69", "#A6BE00", "#7DB04D",
        "#88C2BA", "#9BB3C4", "#85A5C2", "#8393CC", "#A595B5", "#BF9FBE", "#BC7196", "#7B7B7B",
        "#AF3333", "#A95131", "#724F41", "#DBC300", "#85961F", "#539F31", "#0A9C8E", "#236384",
        "#1A2F96", "#2F52A2", "#624BAD", "#A34BAD", "#CC2E6E", "#3C3C3C",
    ];

    /// <summary>The app's color for Ableton <c>Color</c> index <paramref name="index"/>.</summary>
    public static string ColorOf(int index, int fallback) =>
        index is >= 0 and < 70 ? LivePalette[index] : TrackColors.ForIndex(fallback);

    /// <summary>
    /// Ableton's linear gain as the engine's dB, floored at -70 (Live's "-infdB").
    /// </summary>
    public static double GainDb(double gain) =>
        gain <= 0.000317 ? -70.0 : Math.Max(-70, (20 * Math.Log10(gain)));

    /// <summary>Decodes Live's encoded time signature ("TimeSignature/Manual").</summary>
    public static TimeSignature DecodeTimeSignature(int value)
    {
        // Live encodes numerator - 1 + 99 × log2(denominator).
        int numerator = (value % 99) + 1;
        // For example, 201 gives numerator 201 % 99 + 1 = 4 and denominator 1 << (201 / 99) = 4,
        // which is 4/4; Run uses 201 as its fallback for this reason. The exponent is clamped to
        // 0–5, so denominators range from 1 to 32.
        int denominator = 1 << Math.Clamp(value / 99, 0, 5);
        // Combinations that TimeSignature rejects fall back to 4/4.
        return TimeSignature.IsValid(numerator, denominator) ? new TimeSignature(numerator, denominator) : TimeSignature.FourFour;
    }

    /// <summary>One <c>.als</c> in, a <see cref="Project"/> + report out.</summary>
    private sealed partial class Reader
    {
        private readonly XElement _set;
        private readonly string _creator;
        private readonly string _folder;
        private readonly string _fileName;
        private readonly IReadOnlyList<PluginInfo> _installed;
        /// <summary>
        /// Warnings can repeat here; duplicates are removed only when the report is built.
        /// </summary>
        private readonly List<string> _warnings = [];
        /// <summary>
        /// Each missing sample path is recorded once and listed in ordinal order.
        /// </summary>
        private readonly SortedSet<string> _missing = new(StringComparer.Ordinal);
        /// <summary>
        /// Clip ids are shared by the arrangement and session clips of all tracks, so they are
        /// unique across the project.
        /// </summary>
        private ulong _nextClipId = 1;
        private int _clips;
        private int _notes;
        /// <summary>
        /// The value 120 only applies until Run reads the set tempo; every clip conversion happens
        /// after that.
        /// </summary>
        private double _tempo = 120;
        /// <summary>
        /// The major version is passed to LiveDevices.Map for every mapped effect.
        /// </summary>
        private readonly int _liveMajor;

        public Reader(XElement set, string creator, string folder, string fileName,
            IReadOnlyList<PluginInfo> installed)
        {
            _set = set;
            _creator = creator;
            _folder = folder;
            _fileName = fileName;
            _installed = installed;
            // "Ableton Live 12.2" → 12.
            _liveMajor = int.TryParse(
                new string([.. creator.SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit)]), out int major)
                ? major : 12;
        }

        public ImportResult Run()
        {
            // Either element name is accepted for the master track; a set with neither still
            // imports, with default tempo, volume and pan.
            XElement? master = _set.Element("MainTrack") ?? _set.Element("MasterTrack");
            XElement? masterMixer = master?.Element("DeviceChain")?.Element("Mixer");
            // A missing or unparsable tempo gives 120, and the result is clamped to 20–999 BPM.
            _tempo = Math.Clamp(Num(masterMixer, "Tempo/Manual", 120), 20, 999);
            TimeSignature time = DecodeTimeSignature((int)Num(masterMixer, "TimeSignature/Manual", 201));

            XElement? tracksElement = _set.Element("Tracks");
            // Only these four track kinds are read; other children of Tracks are ignored. Document
            // order sets the engine ids.
            List<XElement> trackElements =
                tracksElement?.Elements()
                    .Where(e => e.Name.LocalName is "AudioTrack" or "MidiTrack" or "GroupTrack" or "ReturnTrack")
                    .ToList() ?? [];

            // Ableton Ids → engine ids (1-based: 0 means master here and none in Ableton).
            Dictionary<string, ulong> ids = [];
            for (int i = 0; i < trackElements.Count; i++)
            {
                // A track without an Id attribute is keyed "#index" so it still gets an id. If two
                // tracks share an Id, the later one wins.
                ids[trackElements[i].Attribute("Id")?.Value ?? $"#{i}"] = (ulong)(i + 1);
            }

            List<ulong> returnIds =
                trackElements
                    .Where(t => t.Name.LocalName == "ReturnTrack")
                    .Select(t => ids[t.Attribute("Id")?.Value ?? ""])
                    .ToList();
            // One flag per return, in order; ReadTrack pairs them with the returns by position.
            List<bool> sendsPre =
                _set.Element("SendsPre")?.Elements("SendPreBool")
                    .Select(e => Bool(e, ""))
                    .ToList() ?? [];

            List<XElement> liveScenes = _set.Element("Scenes")?.Elements("Scene").ToList() ?? [];
            // This is the largest slot count on any track, or 0 when there are no tracks.
            int slotCount =
                trackElements.Select(t => Seq(t)?.Element("ClipSlotList")?.Elements("ClipSlot").Count() ?? 0)
                    .DefaultIfEmpty(0).Max();
            // Enough scenes are made to hold every slot on every track, and always at least one.
            // Scenes beyond Live's own list are unnamed and are numbered from 1.
            ImmutableList<SceneModel> scenes =
                Enumerable.Range(0, Math.Max(Math.Max(liveScenes.Count, slotCount), 1)).Select(
                    i =>
                    {
                        XElement? scene = i < liveScenes.Count ? liveScenes[i] : null;
                        string? name = Str(scene, "Name");
                        // A scene tempo is only set when the scene enables it. It is clamped like
                        // the set tempo and falls back to the set tempo if missing.
                        bool tempoOn = Bool(scene, "IsTempoEnabled");
                        // Scenes use the same palette as the tracks.
                        int color = (int)Num(scene, "Color", -1);
                        // An empty or missing name becomes the scene's 1-based number, such as
                        // "3".
                        return new SceneModel((ulong)(i + 1), name is { Length: > 0 } ? name : (i + 1).ToString(CultureInfo.InvariantCulture))
                        {
                            Tempo = tempoOn ? Math.Clamp(Num(scene, "Tempo", _tempo), 20, 999) : null,
                            Color = color >= 0 ? ColorOf(color, i) : null,
                        };
                    })
                .ToImmutableList();

            ImmutableList<TrackModel>.Builder tracks = ImmutableList.CreateBuilder<TrackModel>();
            for (int i = 0; i < trackElements.Count; i++)
            {
                // Each track's engine id is its 1-based position, the same value stored in ids.
                tracks.Add(
                    ReadTrack(
                        trackElements[i],
                        (ulong)(i + 1),
                        i,
                        ids,
                        returnIds,
                        sendsPre,
                        scenes));
            }

            // The master's volume is converted by GainDb like a track's; a missing volume reads as
            // 1, which is 0 dB.
            MasterModel master1 = new(GainDb(Num(masterMixer, "Volume/Manual", 1)), Num(masterMixer, "Pan/Manual"));

            // The MainTrack chain becomes the master's devices.
            (InstrumentModel? inert, ImmutableList<DeviceModel> chain, ulong nextChainId, DeviceTargets chainTargets) =
                ReadChain(master, "Main", isMidi: false);
            var devices = chain;
            ulong nextDeviceId = nextChainId;
            var deviceTargets = chainTargets;
            // The master gets no send targets. This is the only call whose tempo events reach the
            // tempo map.
            ImmutableList<AutomationLane> masterAutomation = ReadMixerAutomation(master, masterMixer, [], deviceTargets, out List<(double Beat, double Bpm)> tempo);
            master1 = master1 with { Automation=masterAutomation, Devices=devices, NextDeviceId=nextDeviceId };

            XElement? transport = _set.Element("Transport");
            double loopStart = Num(transport, "LoopStart", 0);
            // The loop is at least 1/16 beat long and defaults to 16 beats.
            double loopLength = Math.Max(1.0 / 16, Num(transport, "LoopLength", 16));
            // Marker ids follow document order and the list is then sorted by start, so ids need
            // not rise along the timeline. Negative times clamp to 0.
            ImmutableList<ArrangementMarker> markers =
                _set.Element("Locators")?.Element("Locators")?.Elements("Locator")
                    .Select(
                        (locator, i) => new ArrangementMarker(
                            (ulong)(i + 1),
                            Str(locator, "Name") is { Length: > 0 } name ? name : $"Locator {i + 1}",
                            Math.Max(0, Num(locator, "Time", 0)))
                    )
                    .OrderBy(m => m.Start)
                    .ToImmutableList() ?? [];

            // The next free track id is the track count + 1, because track ids run from 1 to the
            // count.
            Project project = new(
                _tempo,
                time,
                new LoopRegion(Bool(transport, "LoopOn"), loopStart, loopStart + loopLength),
                tracks.ToImmutable(),
                master1,
                (ulong)trackElements.Count + 1)
                {
                    // The next clip id is read only now, after every track's clips have been
                    // built.
                    TempoMap = TempoMapOf(tempo),
                    NextClipId = _nextClipId, Markers=markers,
                    NextMarkerId = (ulong)markers.Count + 1,
                    Scenes = scenes,
                    NextSceneId = (ulong)scenes.Count + 1,
                };
            ImportReport report = new(
                _fileName,
                _creator,
                trackElements.Count,
                _clips,
                _notes,
                [.. _missing],
                [.. _warnings.Distinct()]);
            // The project name is the file name without its extension.
            return new ImportResult(project, report, Path.GetFileNameWithoutExtension(_fileName));
        }

        private TrackModel ReadTrack(
            XElement track,
            ulong id,
            int index,
            Dictionary<string, ulong> ids,
            List<ulong> returnIds,
            List<bool> sendsPre,
            ImmutableList<SceneModel> scenes)
        {
            // Any track element that is not MIDI, group or return is read as an audio track.
            TrackType kind = track.Name.LocalName switch
                {
                    "MidiTrack" => TrackType.Midi,
                    "GroupTrack" => TrackType.Group,
                    "ReturnTrack" => TrackType.Return,
                    _ => TrackType.Audio,
                };
            // The effective name is preferred, then the user name. A third track of kind MIDI with
            // neither is called "3-Midi".
            string name =
                Str(track, "Name/EffectiveName") is { Length: > 0 } effective
                    ? effective
                    : Str(track, "Name/UserName") is { Length: > 0 } user ? user : $"{index + 1}-{kind}";
            XElement? mixer = track.Element("DeviceChain")?.Element("Mixer");
            // Speaker on means not muted; a missing value defaults to on. Pan is clamped to -1…1.
            TrackModel model =
                new(
                    id,
                    kind,
                    name,
                    ColorOf((int)Num(track, "Color", -1), index),
                    GainDb(Num(mixer, "Volume/Manual", 1)),
                    Math.Clamp(Num(mixer, "Pan/Manual"), -1, 1),
                    !Bool(mixer, "Speaker/Manual", true),
                    Bool(mixer, "SoloSink"),
                    false);

            // Routing: into the track's group, or nowhere when the output target is None.
            string targetGroup = Str(track, "TrackGroupId") ?? "-1";
            // A group id of "-1", or one that is not in ids, routes the track to 0, the master.
            ulong output = ids.TryGetValue(targetGroup, out ulong grouped) && targetGroup != "-1" ? grouped : 0;
            if ((Str(track, "DeviceChain/AudioOutputRouting/Target") ?? "").EndsWith("/None", StringComparison.Ordinal))
            {
                // An output target ending in "/None" sets ulong.MaxValue, which means no output.
                output = ulong.MaxValue;
            }

            model = model with { Output=output };

            // Sends: the send holders pair up with the returns by position.
            ImmutableDictionary<ulong, double>.Builder sends = ImmutableDictionary.CreateBuilder<ulong, double>();
            List<XElement> sendHolders = mixer?.Element("Sends")?.Elements("TrackSendHolder").ToList() ?? [];
            var mapped = new List<(string?, ulong)>();
            // Sends pair with returns by position and stop at the shorter list.
            for (int i = 0; i < sendHolders.Count && i < returnIds.Count; i++)
            {
                if (kind == TrackType.Return && returnIds[i] == id)
                {
                    continue; // a return's send into itself
                }

                double db = GainDb(Num(sendHolders[i], "Send/Manual"));
                // A send at -70 dB is silent and is left out of the send map, and louder sends are
                // capped at 0 dB. Its automation target is still recorded below, so automation of
                // a send that starts silent is still matched.
                if (db > -70)
                {
                    sends[returnIds[i]] = Math.Min(db, 0);
                }

                mapped.Add((sendHolders[i].Element("Send")?.Element("AutomationTarget")?.Attribute("Id")?.Value,
                    returnIds[i]));
            }

            // Devices first: automation lanes of this track may target their parameters, and
            // those targets carry the engine device ids.
            (InstrumentModel? instrument, ImmutableList<DeviceModel> devices, ulong nextDeviceId, DeviceTargets deviceTargets) =
                ReadChain(track, name, kind == TrackType.Midi);
            // Tempo events found on a track are not used; only the master's are.
            ImmutableList<AutomationLane> automation =
                ReadMixerAutomation(track, mixer, mapped, deviceTargets, out List<(double Beat, double Bpm)> tempo);
            model = model with { Sends=sends.ToImmutable(), Automation=automation, Devices=devices, NextDeviceId=nextDeviceId };
            if (kind == TrackType.Return)
            {
                int position = returnIds.IndexOf(id);
                // A return's pre-fader flag is the sendsPre entry at its position among the
                // returns. A missing entry means post-fader.
                model = model with { PreFader=position >= 0 && position < sendsPre.Count && sendsPre[position] };
            }

            if (kind is TrackType.Audio or TrackType.Midi)
            {
                // Both collections are built immediately with collection expressions, so clip ids
                // and counters advance track by track, in order.
                model = model with { Clips = [.. ReadArrangementClips(track, kind)], SessionClips = ReadSessionClips(track, kind, scenes) };
                if (Bool(track, "Freeze"))
                {
                    // Only audio and MIDI tracks are checked for the frozen flag.
                    _warnings.Add(
                        $"{name}: the track was frozen in Live; it plays from its devices here.");
                }
            }

            if (kind == TrackType.Midi)
            {
                // Any instrument found on a non-MIDI chain is not used.
                model = model with { Instrument=instrument };
            }

            return model;
        }

        private static XElement? Seq(XElement track) => track.Element("DeviceChain")?.Element("MainSequencer");

        private IEnumerable<ClipModel> ReadArrangementClips(XElement t, TrackType kind)
        {
            XElement? seq = Seq(t);
            // MIDI clips are listed under ClipTimeable and audio clips under Sample.
            XElement? events = kind == TrackType.Midi
                ? seq?.Element("ClipTimeable")?.Element("ArrangerAutomation")?.Element("Events")
                : seq?.Element("Sample")?.Element("ArrangerAutomation")?.Element("Events");
            if (events is null)
            {
                yield break;
            }

            foreach (XElement e in events.Elements())
            {
                // The start comes from CurrentStart's Value, or else the event's own Time
                // attribute.
                double start = Num(e, "CurrentStart", Num(e, "", 0, "Time"));
                double length = Num(e, "CurrentEnd", start) - start;
                // Events shorter than 1/16 beat are skipped, including those whose end comes
                // before their start.
                if (length < 1.0 / 16)
                {
                    continue;
                }

                // One Live clip can yield several engine clips, one per pass over its loop, and
                // each is counted.
                foreach (ClipModel clip in ReadClip(e, start, length, false))
                {
                    _clips++;
                    yield return clip;
                }
            }
        }

        private ImmutableDictionary<ulong, SessionClipModel> ReadSessionClips(XElement t, TrackType kind,
            ImmutableList<SceneModel> scenes)
        {
            ImmutableDictionary<ulong, SessionClipModel>.Builder slots = ImmutableDictionary.CreateBuilder<ulong, SessionClipModel>();
            XElement? seq = Seq(t);
            List<XElement> entries = seq?.Element("ClipSlotList")?.Elements("ClipSlot").ToList() ?? [];
            // Scenes are never fewer than any track's slot count, so this bound does not drop
            // filled slots.
            for (int index = 0; index < entries.Count && index < scenes.Count; index++)
            {
                // The clip sits at ClipSlot/ClipSlot/Value. Slots with no clip element are
                // skipped.
                XElement? clip = entries[index].Element("ClipSlot")?.Element("Value")?.Elements()
                    .FirstOrDefault(e => e.Name.LocalName is "MidiClip" or "AudioClip");
                if (clip is null)
                {
                    continue;
                }

                XElement? loop = clip.Element("Loop");
                bool looping = Bool(loop, "LoopOn", true);
                bool isMidi = clip.Name.LocalName == "MidiClip";
                // With the loop on, the length is LoopEnd − LoopStart. With it off, playback
                // begins at the visible start. For example, LoopStart 0, LoopEnd 4 and
                // StartRelative 1 give 3 with the loop off.
                double loopLength = Num(loop, "LoopEnd", 4) - (looping ? Num(loop, "LoopStart") : Num(loop, "LoopStart") + Num(loop, "StartRelative"));
                // Unwarped audio is measured in seconds, so it is converted to beats. At 120 BPM,
                // 2 seconds become 4 beats.
                double length = isMidi || Bool(clip, "IsWarped", true) ? loopLength : loopLength * _tempo / 60;
                if (length < 1.0 / 16)
                {
                    continue;
                }

                // A session read gives at most one clip. It gives none when the audio window comes
                // out under 1/16 beat.
                ClipModel? inner = ReadClip(clip, 0, length, true).FirstOrDefault();
                if (inner is null)
                {
                    continue;
                }

                _clips++;
                // Unlisted launch mode numbers are read as Trigger.
                LaunchMode mode = (int)Num(clip, "LaunchMode") switch
                {
                    1 => LaunchMode.Gate,
                    2 => LaunchMode.Toggle,
                    3 => LaunchMode.Repeat,
                    _ => LaunchMode.Trigger,
                };
                // Slots are keyed by scene id, not by slot index.
                slots[scenes[index].Id] = new SessionClipModel(inner){ Loop=looping, Mode=mode };
            }

            return slots.ToImmutable();
        }

        /// <summary>
        /// The source ranges an Ableton clip plays: with the loop on, an arrangement event gives
        /// one window per pass over the loop; a session slot gives a single window (the loop, or
        /// the visible part when the loop is off).
        /// </summary>
        private static List<(double from, double to, double offset)> Windows(XElement clip, double length, bool session,
            bool seconds, double tempo)
        {
            // LoopEnd defaults to LoopStart plus the clip length; LoopOn defaults to off.
            XElement? loop = clip.Element("Loop");
            double loopStart = Num(loop, "LoopStart");
            double loopEnd = Num(loop, "LoopEnd", loopStart + length);
            bool on = Bool(loop, "LoopOn");
            double visibleStart = loopStart + Num(loop, "StartRelative");
            // For unwarped audio the source is in seconds, so lengths in beats are divided by
            // tempo/60.
            double perUnit = seconds ? tempo / 60 : 1;

            List<(double, double, double)> result = [];
            if (session)
            {
                // A session window starts at offset 0.
                result.Add(on ? (loopStart, loopEnd, 0) : (visibleStart, visibleStart + length / perUnit, 0));
                return result;
            }

            // A loop that is off or empty plays once from the visible start.
            if (!on || loopEnd - loopStart <= 1e-9)
            {
                result.Add((visibleStart, visibleStart + length / perUnit, 0));
                return result;
            }

            double covered = 0;
            // A visible start at or past the loop end restarts at the loop start.
            double position = visibleStart < loopEnd ? visibleStart : loopStart;
            // With loop 0–4, visible start 2 and length 10, the windows are (2,4,0), (0,4,2) and
            // (0,4,6), and covered reaches 10. At most 4096 windows are made.
            while (covered < length - 1e-9 && result.Count < 4096)
            {
                double step = Math.Min(loopEnd - position, (length - covered) / perUnit);
                result.Add((position, position + step, covered));
                covered += step * perUnit;
                position = loopStart;
            }

            return result;
        }

        private IEnumerable<ClipModel> ReadClip(XElement e, double start, double length, bool session)
        {
            string name = Str(e, "Name") ?? "";
            // Only non-negative color indexes give a color. An index of 70 or more takes the app
            // color for index 0.
            string? color = (int)Num(e, "Color", -1) is >= 0 and var c ? ColorOf(c, 0) : null;
            bool on = !Bool(e, "Disabled");

            if (e.Name.LocalName == "MidiClip")
            {
                // Notes are read once and then sliced for each window.
                List<NoteModel> notes = ReadNotes(e).ToList();
                foreach ((double from, double to, double offset) in Windows(e, length, session, false, _tempo))
                {
                    // Notes starting inside the window are moved to the window's start and
                    // numbered from 1 in each slice. Durations are cut at the window end: in
                    // window (0,4), a note at 3.5 lasting 1 keeps 0.5.
                    ImmutableList<NoteModel> slice =
                        [
                            .. notes.Where(n => n.Start >= from - 1e-9 && n.Start < to - 1e-9)
                                .Select(
                                    (n, i) => n with
                                    {
                                        Id = i + 1,
                                        Start = n.Start - from,
                                        Duration = Math.Max(1.0 / 128, Math.Min(n.Duration, to - n.Start)),
                                    }),
                        ];
                    _notes += slice.Count;
                    yield return
                        new MidiClipModel(
                                _nextClipId++,
                                name,
                                start + offset,
                                session ? to - from : Math.Min(to - from, length - offset),
                                slice,
                                slice.Count + 1,
                                color) { Enabled=on };
                }

                yield break;
            }

            string file = ResolveSample(e.Element("SampleRef")?.Element("FileRef"), name);
            bool warped = Bool(e, "IsWarped", true);
            // Warp markers are sorted by beat; missing attributes read as 0.
            List<(double Beat, double Second)> markers =
                e.Element("WarpMarkers")?.Elements("WarpMarker").Select(
                        w => (Beat: Num(w, "", 0, "BeatTime"), Second: Num(w, "", 0, "SecTime")))
                    .OrderBy(m => m.Beat).ToList() ?? [];
            // Clip gain is clamped to −70…+24 dB. Fine pitch is read as cents, so 50 adds half a
            // semitone.
            double gain = Math.Clamp(GainDb(Num(e, "SampleVolume", 1)), -70, 24);
            double semitones = Num(e, "PitchCoarse") + Num(e, "PitchFine") / 100;
            XElement? fades = e.Element("Fades");
            // Fade lengths are scaled by the same factor as the clip and then capped at half the
            // clip.
            double secondsPerUnit = warped ? 1 : _tempo / 60;

            foreach ((double from, double to, double offset) in Windows(e, length, session, !warped, _tempo))
            {
                // Warped windows are in beats; unwarped windows are in seconds and are converted
                // to beats.
                double clipLength = (warped ? to - from : (to - from) * _tempo / 60);
                double engineLength = session ? clipLength : Math.Min(clipLength, length - offset);
                if (engineLength < 1.0 / 16)
                {
                    continue;
                }

                AudioClipModel built =
                    new AudioClipModel(
                            _nextClipId++,
                            name,
                            start + offset,
                            engineLength,
                            file,
                            0,
                            gain,
                            Math.Min(Num(fades, "FadeInLength") * secondsPerUnit, engineLength / 2),
                            Math.Min(Num(fades, "FadeOutLength") * secondsPerUnit, engineLength / 2),
                            false,
                            color) { Enabled=on };
                // With at least two markers, the markers are shifted so that beat 0 is the window
                // start. SourceStart becomes the second at that beat, floored at 0.
                if (warped && markers.Count >= 2)
                {
                    built = built with
                    {
                        Warp = true,
                        WarpMarkers = [.. markers.Select(m => new WarpMarker(m.Beat - from, m.Second))],
                        SourceStart = Math.Max(0, WarpMath.Seconds(markers.Select(m => new WarpMarker(m.Beat - from, m.Second)).ToList(), 0)),
                    };
                    if (Math.Abs(semitones) > 1e-6)
                    {
                        // Warped clips are pitched by stretching; unwarped clips are pitched by
                        // repitching, in the branch below.
                        built = built with { PitchSemitones = semitones, Stretch=true };
                    }
                }
                else
                {
                    if (warped)
                    {
                        // Run removes duplicate warnings, so a clip split into several windows
                        // reports this once.
                        _warnings.Add($"{name}: warped without warp markers; plays at its own speed.");
                    }

                    // A warped window start is in beats and is converted to seconds: beat 8 at 120
                    // BPM gives 4 s. An unwarped start is already in seconds.
                    built = built with { SourceStart=Math.Max(0, warped ? from * 60 / _tempo : from) };
                    if (Math.Abs(semitones) > 1e-6)
                    {
                        built = built with { PitchSemitones = semitones, Repitch=true };
                    }
                }

                if (Bool(e, "IsReversed"))
                {
                    built = built with { Reverse=true };
                }

                yield return built;
            }
        }

        private static IEnumerable<NoteModel> ReadNotes(XElement clip)
        {
            IEnumerable<XElement> trackElements =
                clip.Element("Notes")?.Element("KeyTracks")?.Elements("KeyTrack") ?? [];
            foreach (XElement keytrack in trackElements)
            {
                // The pitch comes from the key track, defaulting to 60. Key tracks outside 0–127
                // are dropped whole.
                int pitch = (int)Num(keytrack, "MidiKey", 60);
                if (pitch is < 0 or > 127)
                {
                    continue; // outside the MIDI range
                }

                IEnumerable<XElement> noteElements =
                    keytrack.Element("Notes")?.Elements("MidiNoteEvent") ?? [];
                foreach (XElement note in noteElements)
                {
                    // Only an explicit "false" skips a note.
                    if (note.Attribute("IsEnabled")?.Value == "false")
                    {
                        continue;
                    }

                    // Velocity defaults to 100, is clamped to 1–127 and rounded.
                    int velocity = (int)Math.Round(Math.Clamp(Num(note, "", 100, "Velocity"), 1, 127));
                    // Note ids are given later, per slice, in ReadClip. Durations have a floor of
                    // 1/128 beat and default to 0.25.
                    yield return new NoteModel(
                            0,
                            pitch,
                            Num(note, "", 0, "Time"),
                            Math.Max(1.0 / 128, Num(note, "", 0.25, "Duration")),
                            velocity)
                            {
                                // Probability is clamped to 0–1. The velocity deviation's absolute
                                // value, rounded and clamped to 127, becomes the range.
                                Chance = Math.Clamp(Num(note, "", 1, "Probability"), 0, 1),
                                VelocityRange = (int)Math.Round(Math.Clamp(Math.Abs(Num(note, "", 0, "VelocityDeviation")), 0, 127)),
                            };
                }
            }
        }

        /// <summary>Resolves an audio file reference to a physical path, recording it as missing otherwise.</summary>
        private string ResolveSample(XElement? fileRef, string clipName)
        {
            if (fileRef is null)
            {
                _warnings.Add($"{clipName}: audio clip without a sample reference.");
                // No path means nothing is checked on disk and nothing is recorded as missing.
                return "";
            }

            List<string> candidates = [];
            string? absolute = Str(fileRef, "Path");
            if (absolute is { Length: > 0 })
            {
                candidates.Add(absolute);
            }

            string? relative = Str(fileRef, "RelativePath");
            if (relative is { Length: > 0 })
            {
                // The relative path is tried against the set's folder and then each parent folder
                // in turn, stopping at 8 candidates in total, the absolute path included.
                for (string? folder = _folder; folder is not null && candidates.Count < 8; folder = Path.GetDirectoryName(folder))
                {
                    candidates.Add(Path.GetFullPath(Path.Combine(folder, relative)));
                }
            }

            // Each empty Dir value stands for a parent folder, "..".
            List<string>? pathElements = fileRef.Element("RelativePath")?.Elements("RelativePathElement")
                .Select(x => x.Attribute("Dir")?.Value ?? "").ToList();
            if (pathElements is not null && pathElements.Count > 0)
            {
                string? name = Str(fileRef, "Name");
                if (name is { Length: > 0 })
                {
                    candidates.Add(
                        Path.GetFullPath(
                            Path.Combine(
                                [
                                    _folder,
                                    .. pathElements.Select(d => d.Length == 0 ? ".." : d),
                                    name,
                                ])));
                }
            }

            // The first file that exists wins, checked in order: absolute path, relative path
            // walks, path elements.
            foreach (string path in candidates)
            {
                if (File.Exists(path))
                {
                    return path;
                }
            }

            // The missing path is still returned, so the clip or pad keeps a reference. Without
            // candidates, the clip name is used instead.
            string missing = candidates.FirstOrDefault() ?? clipName;
            _missing.Add(missing);
            return missing;
        }

        /// <summary>
        /// Reads a track's devices: its instrument, its effect chain, the next device id, and
        /// the automation targets of the mapped parameters, which the track's lanes refer to.
        /// </summary>
        private (InstrumentModel? instrument, ImmutableList<DeviceModel> chain, ulong nextDeviceId, DeviceTargets targets) ReadChain(
            XElement? track,
            string trackName,
            bool isMidi)
        {
            // Only the top-level devices are listed here; rack contents are reached by recursing
            // through AddDevice.
            List<XElement> devices =
                track?.Element("DeviceChain")?.Element("DeviceChain")?.Element("Devices")?.Elements().ToList() ?? [];
            InstrumentModel? instrument = null;
            ImmutableList<DeviceModel>.Builder effects = ImmutableList.CreateBuilder<DeviceModel>();
            var targets = new DeviceTargets();
            // Effect ids start at 1, since DeviceTargets uses 0 for the instrument.
            ulong nextId = 1;
            for (int i = 0; i < devices.Count; i++)
            {
                // Only the top-level first device is flagged first. Devices lifted out of racks
                // never are.
                AddDevice(devices[i], i == 0);
            }

            return (instrument, effects.ToImmutable(), nextId, targets);

            // AddDevice updates the instrument, effects, targets and nextId declared above, and
            // calls itself for the devices inside racks.
            void AddDevice(XElement d, bool first)
            {
                string kind = d.Name.LocalName;
                // A missing On value counts as on.
                bool on = Bool(d, "On/Manual", true);

                // Racks: a single chain is flattened into the track's chain; an instrument rack
                // with more chains keeps only its first; anything else is left out.
                if (kind is "AudioEffectGroupDevice" or "InstrumentGroupDevice" or "MidiEffectGroupDevice")
                {
                    var chains = d.Element("Branches")?.Elements().ToList() ?? [];
                    if (chains.Count == 1)
                    {
                        _warnings.Add($"{trackName}: {DeviceLabel(d)} flattened into the chain (macros are not carried over).");
                        // The first chain's devices are added in place through recursion, so
                        // nested racks are handled the same way.
                        foreach (XElement child in chains[0].Element("DeviceChain")?.Elements().FirstOrDefault()?.Element("Devices")?.Elements() ??
                                 [])
                        {
                            AddDevice(child, false);
                        }
                    }
                    else if (kind == "InstrumentGroupDevice" && chains.Count > 1)
                    {
                        _warnings.Add($"{trackName}: {DeviceLabel(d)} with {chains.Count} chains — only the first chain is carried over.");
                        foreach (XElement child in chains[0].Element("DeviceChain")?.Elements().FirstOrDefault()?.Element("Devices")?.Elements() ??
                                 [])
                        {
                            AddDevice(child, false);
                        }
                    }
                    else
                    {
                        // This covers audio and MIDI effect racks with zero or several chains, and
                        // instrument racks with no chains.
                        _warnings.Add($"{trackName}: {DeviceLabel(d)} with {chains.Count} chains is not carried over yet.");
                    }

                    return;
                }

                // Samplers carry their sample and root note, drum racks their first sample per
                // pad; only while the MIDI track has no instrument yet.
                if (isMidi && instrument is null && kind is "OriginalSimpler" or "MultiSampler" or "DrumGroupDevice")
                {
                    // On an audio track, or once an instrument exists, samplers fall through to
                    // LiveDevices.Map below.
                    instrument = SamplerInstrument(d, trackName);
                    return;
                }

                if (kind is "PluginDevice" or "AuPluginDevice")
                {
                    ResolvedPlugin? plugin = ResolvePlugin(d, trackName);
                    // Without a resolved plug-in, the device counts as an instrument if
                    // IsInstrument says so or it comes first in the chain.
                    bool isInstrument = plugin?.Instrument ?? (IsInstrument(d) || first);
                    if (isMidi && instrument is null && isInstrument)
                    {
                        if (plugin is null)
                        {
                            // An unresolved instrument plug-in gives the built-in Synth, so the
                            // MIDI track still plays.
                            _warnings.Add($"{trackName}: the track has the Synth instead of {DeviceLabel(d)}.");
                        }

                        instrument = plugin is not null
                            ? new InstrumentModel(plugin.TypeId, ImmutableDictionary<string, double>.Empty, null)
                                { Name=plugin.Name, State=plugin.State }
                            : InstrumentModel.Synth;
                    }
                    else if (plugin is not null)
                    {
                        // An unresolved effect plug-in adds nothing here, because ResolvePlugin
                        // has already warned. An off device is kept but bypassed.
                        var restored = plugin;
                        effects.Add(
                            new DeviceModel(nextId++, restored.TypeId, restored.Name)
                            {
                                State = restored.State, Bypass=!on,
                            });
                    }

                    // Any other plug-in rides the effect chain.
                    return;
                }

                // The first native instrument on a MIDI track becomes the track's instrument;
                // later ones ride the effect chain.
                if (isMidi && instrument is null && IsInstrument(d))
                {
                    var mapped = new LiveDevices.Targets();
                    InstrumentModel? slotValue = LiveDevices.MapInstrument(d, _warnings, trackName, mapped);
                    if (slotValue is not null)
                    {
                        instrument = slotValue;
                        // Instrument parameters are registered under device id 0.
                        targets.Add(mapped, 0);
                    }
                    else
                    {
                        _warnings.Add($"{trackName}: instrument {DeviceLabel(d)} is not available here — the track has the Synth instead.");
                        // A native instrument that cannot be mapped also gives the Synth.
                        instrument = InstrumentModel.Synth;
                    }

                    return;
                }

                LiveDevices.Targets deviceTargets = new();
                DeviceModel? model = LiveDevices.Map(d, nextId, _warnings, trackName, _liveMajor, isMidi, deviceTargets);
                if (model is not null)
                {
                    // Targets are registered under the id the device was given. nextId advances
                    // only when a device is added, so effect ids have no gaps.
                    targets.Add(deviceTargets, nextId);
                    effects.Add(model with { Bypass=!on }); nextId++;
                }
                else
                {
                    _warnings.Add($"{trackName}: {DeviceLabel(d)} is not carried over yet.");
                }
            }
        }

        /// <summary>Simpler/Sampler body or a Drum Rack's first-sample-per-pad (root note).</summary>
        private InstrumentModel SamplerInstrument(XElement d, string trackName)
        {
            if (d.Name.LocalName == "DrumGroupDevice")
            {
                ImmutableDictionary<int, string>.Builder pads = ImmutableDictionary.CreateBuilder<int, string>();
                int skipped = 0; // pads outside the 16 or without a sample
                foreach (XElement branch in d.Element("Branches")?.Elements("DrumBranch") ?? [])
                {
                    // The pad index is 128 − ReceivingNote − 36. A ReceivingNote of 92 gives pad 0
                    // and 77 gives pad 15; only pads 0–15 are kept.
                    int pad = 128 - (int)Num(branch, "BranchInfo/ReceivingNote") - 36;
                    XElement? part = branch.Descendants("MultiSamplePart").FirstOrDefault(); // first zone only
                    if (pad is < 0 or >= 16 || part is null)
                    {
                        skipped++;
                        continue;
                    }

                    // If two branches land on the same pad, the later one wins. The track name
                    // labels any warning about the sample.
                    pads[pad] = ResolveSample(part.Element("SampleRef")?.Element("FileRef"), trackName);
                }

                if (skipped > 0)
                {
                    _warnings.Add($"{trackName}: Drum Rack — {skipped} pad(s) outside C1…D#2 or without a sample were left out.");
                }

                _warnings.Add($"{trackName}: Drum Rack → Drum Rack (pad samples; pad devices and chains are not carried over).");
                return new InstrumentModel("drumrack", ImmutableDictionary<string, double>.Empty, null) { PadSamples=pads.ToImmutable() };
            }

            var zones = d.Descendants("MultiSamplePart").ToList();
            if (zones.Count == 0)
            {
                _warnings.Add($"{trackName}: empty {DeviceLabel(d)} — the track has the Sampler without a sample.");
                return new InstrumentModel("sampler", ImmutableDictionary<string, double>.Empty, null);
            }

            if (zones.Count > 1)
            {
                _warnings.Add($"{trackName}: {DeviceLabel(d)} with {zones.Count} samples — only the first is used by the Sampler.");
            }

            string file = ResolveSample(zones[0].Element("SampleRef")?.Element("FileRef"), trackName);
            _warnings.Add($"{trackName}: {DeviceLabel(d)} → Sampler (sample and root note; envelopes and filter at their defaults).");
            // Only the first zone's sample and root key are kept. The root key defaults to 60 and
            // is clamped to 0–127.
            return new InstrumentModel("sampler", ImmutableDictionary<string, double>.Empty.Add("root_note", Math.Clamp(Num(zones[0], "RootKey", 60), 0, 127)), file);
        }
    }
}
