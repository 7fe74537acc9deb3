/*
 * Imports a DAWproject archive into a Project model. Read opens the zip, loads project.xml with
 * DTDs prohibited, and hands the root element to a private Reader that lives for one import.
 * Reader.Run first collects tracks from Structure, numbering them and mapping document track and
 * channel IDs. It then builds each track and the master, which also registers volume, pan and send
 * parameter IDs so that the automation read afterwards can find its track. Clips, markers, the
 * tempo map and scenes come next. Media and plug-in state are pulled from the open archive as
 * needed, and warnings and missing media collect in shared fields that end up in the ImportReport.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

using AlsaFen.Core.Model;
using AlsaFen.Core.Plugins;

namespace AlsaFen.Core.Interchange;

/// <summary>
/// Reads a Bitwig <c>.dawproject</c> — a zip with <c>project.xml</c> beside its media
/// and plug-in state.
/// <para>
/// Tracks are created first and clips afterwards, so lanes, scenes and sends can refer
/// to them; the device role decides between instrument and effect; an instrument's
/// <c>sample: {path}</c> comment carries its sample and a <c>pads: 36=a.wav;37=d.wav</c>
/// one its pads; warps become <see cref="WarpMarker"/>s; automation targets resolve
/// parameter IDs back to tracks; tempo automation becomes the tempo map. Stock tools
/// keep their own device IDs and read their parameter lists; VST3, Audio Unit and CLAP
/// plug-ins carry their state blob and match their <see cref="PluginInfo"/> by ID or by
/// name; VST2 has no counterpart and falls back to another format's build of the same
/// name, stated in <see cref="ImportReport.Warnings"/>. Whatever is left out is reported
/// there too.
/// </para>
/// </summary>
public static class DawProjectReader
{
  /// <param name="installed">The installed plug-ins that plug-in devices are matched against.</param>
  public static ImportResult Read(string path, IReadOnlyList<PluginInfo>? installed = null, string? mediaFolder = null)
  {
    // Declared outside the try so the archive and the parsed document stay usable after the catch.
    // The archive must stay open through Run, because media and state are extracted from it while
    // clips and devices are read.
    ZipArchive zip;
    XDocument document;
    try
    {
      zip = ZipFile.OpenRead(path);
      // A zip without a project.xml entry is rejected here with its own message. That exception is
      // not one of the filtered types, so it propagates unwrapped.
      using var xml = (zip.GetEntry("project.xml")
        ?? throw new AbletonImportException($"“{Path.GetFileName(path)}” has no project.xml — not a DAWproject file."))
        .Open();
      // Prohibiting DTD processing and clearing the resolver make the reader reject DOCTYPE
      // declarations and never fetch external resources while parsing.
      using var reader = XmlReader.Create(xml, new XmlReaderSettings
      {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
      });
      // The whole XML tree is loaded into memory before the reader stream is disposed, so the rest
      // of the import works on the XDocument alone.
      document = XDocument.Load(reader);
    }
    catch (Exception ex) when (ex is IOException or InvalidDataException or XmlException or UnauthorizedAccessException)
    {
      // Only I/O, corrupt-archive, XML and access errors are wrapped with the file name. Any other
      // exception type passes through the filter unchanged.
      throw new AbletonImportException($"“{Path.GetFileName(path)}” is not a readable DAWproject file: {ex.Message}", ex);
    }

    // This disposes the archive once Run returns or throws, after all media and plug-in state have
    // been read from it.
    using (zip)
    {
      // The root element must be named Project. The local-name comparison ignores any XML
      // namespace.
      if (document.Root?.Name.LocalName != "Project")
        throw new AbletonImportException($"“{Path.GetFileName(path)}” is not a DAWproject file.");
      // The file name without its extension names both the default media folder and the
      // ImportResult.
      var name = Path.GetFileNameWithoutExtension(path);
      // When no media folder is given, one is placed beside the project. For example,
      // /songs/Demo.dawproject extracts into /songs/Demo Media.
      var media = mediaFolder
        ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".", $"{name} Media");
      // A null plug-in list becomes empty, so every plug-in device then falls into its "not
      // installed" warning path.
      return new Reader(document.Root, zip, media, Path.GetFileName(path), installed ?? []).Run(name);
    }
  }

  /// <summary>
  /// Holds all per-import state: warnings, missing media, extracted entries, the base tempo, clip
  /// and note counters, and the ID registries. Each import needs a fresh instance, since Run is not
  /// written to be called twice.
  /// </summary>
  private sealed class Reader(
    XElement root,
    ZipArchive zip,
    string mediaFolder,
    string fileName,
    IReadOnlyList<PluginInfo> installed)
  {
    /// <summary>
    /// Warnings may repeat, for example one per unresolved automation lane. Duplicates are removed
    /// only when the report is built.
    /// </summary>
    private readonly List<string> _warnings = new();
    /// <summary>
    /// Missing media paths are kept sorted in ordinal order and deduplicated, so the report lists
    /// each path once.
    /// </summary>
    private readonly SortedSet<string> _missing = new(StringComparer.Ordinal);
    /// <summary>
    /// This maps a normalized zip entry name to its extracted file path. It lets one sample used by
    /// many clips or pads be extracted once per import.
    /// </summary>
    private readonly Dictionary<string, string> _extracted = new(StringComparer.Ordinal);

    /// <summary>
    /// This is the base tempo that every seconds-to-beats conversion uses, including times inside
    /// clips. It is overwritten from Transport before anything else is read.
    /// </summary>
    private double _tempo = 120;
    /// <summary>
    /// Clip IDs are handed out from 1 across arrangement and session clips alike. The final value
    /// becomes the project's NextClipId.
    /// </summary>
    private ulong _nextClipId = 1;
    /// <summary>
    /// These count only clips and notes that were actually produced, for the import report.
    /// </summary>
    private int _clips;
    private int _notes;

    /// <summary>
    /// Order matters here: track collection must fill the ID maps before ReadTrack resolves
    /// destinations and sends. ReadTrack and ReadMaster must register parameters before ReadLanes
    /// resolves automation targets.
    /// </summary>
    public ImportResult Run(string name)
    {
      // The source label joins the application's name and version attributes. For example, name
      // "Host" with no version gives "Host" once the trailing space is trimmed.
      var application = root.Element("Application");
      var source = application is not null
        ? $"{application.Attribute("name")?.Value} {application.Attribute("version")?.Value}".Trim()
        : "DAWproject";
      var transport = root.Element("Transport");
      // A missing or unparsable tempo gives 120. Values are clamped into 20–999 BPM, so 10 becomes
      // 20.
      _tempo = Math.Clamp(D(transport?.Element("Tempo"), "value", 120), 20, 999);
      var signature = transport?.Element("TimeSignature");
      // An invalid numerator or denominator, such as 0, falls back to 4/4 rather than failing the
      // import.
      var timeSignature = TimeSignature.IsValid((int)D(signature, "numerator", 4), (int)D(signature, "denominator", 4))
        ? new TimeSignature((int)D(signature, "numerator", 4), (int)D(signature, "denominator", 4))
        : TimeSignature.FourFour;

      // Pending records gather every non-master track in document order before any TrackModel is
      // built.
      var pending = new List<Pending>();
      // Track IDs start at 1 because 0 is reserved for the master in outputs and automation keys.
      // The counter's final value is passed on as the next free track ID.
      var nextTrack = 1UL;
      // If several master channels appear, the last one found wins.
      XElement? masterChannel = null;

      // Walks the track tree depth first. A track with nested tracks becomes a group, and its
      // children record it as their parent; children of any other track inherit that track's own
      // parent.
      void Collect(XElement track, ulong? parent)
      {
        // The channel's role decides the kind of track. A missing role counts as "regular".
        var channel = track.Element("Channel");
        var children = track.Elements("Track").ToList();
        var role = channel?.Attribute("role")?.Value ?? "regular";
        // A master-role channel inside a track is taken as the master and is not itself turned
        // into a track.
        if (role == "master")
        {
          masterChannel = channel;
          return;
        }
        // For example, role "effect" gives a Return. Children or role "submix" give a Group. A
        // contentType that contains "notes" gives a Midi track, and anything else gives an Audio
        // track.
        var contentType = track.Attribute("contentType")?.Value ?? "";
        var type = role == "effect" ? TrackType.Return
          : children.Count > 0 || role == "submix" || contentType == "tracks" ? TrackType.Group
          : contentType.Contains("notes", StringComparison.Ordinal) ? TrackType.Midi
          : TrackType.Audio;
        // IDs are assigned in pre-order, so a group always gets a lower ID than its children.
        var id = nextTrack++;
        pending.Add(new Pending(track, channel, id, type, parent));
        // Both the track ID and the channel ID are mapped, because clip slots and lanes refer to
        // tracks while destinations and sends refer to channels.
        if (track.Attribute("id")?.Value is { } trackId)
          _trackOf[trackId] = id;
        if (channel?.Attribute("id")?.Value is { } channelId)
          _channelOf[channelId] = id;
        foreach (var child in children)
          Collect(child, type == TrackType.Group ? id : parent);
      }

      // Only the direct children of Structure are scanned. Nested tracks are reached through
      // Collect's recursion.
      foreach (var element in root.Element("Structure")?.Elements() ?? Enumerable.Empty<XElement>())
      {
        if (element.Name.LocalName == "Track")
          Collect(element, null);
        else if (element.Name.LocalName == "Channel" && element.Attribute("role")?.Value == "master")
          masterChannel = element;
      }

      // Mapping the master channel to 0 lets destinations and automation aimed at it resolve to
      // the master.
      if (masterChannel?.Attribute("id")?.Value is { } masterId)
        _channelOf[masterId] = 0;

      // Return tracks go last.
      var ordered = pending.Where(p => p.Type != TrackType.Return)
        .Concat(pending.Where(p => p.Type == TrackType.Return))
        .ToList();
      // Each track's position in the reordered list supplies its fallback name and colour index.
      var tracks = ImmutableList.CreateBuilder<TrackModel>();
      for (var i = 0; i < ordered.Count; i++)
        tracks.Add(ReadTrack(ordered[i], i, ordered));
      // Arrangement clips, automation, markers, scenes and the tempo map are filled in later by a
      // with-expression. The loop region is always this fixed default.
      var project = new Project(_tempo, timeSignature, new LoopRegion(false, 0, 16, false, false, false),
        tracks.ToImmutable(), ReadMaster(masterChannel), nextTrack);

      // ---- arrangement ----
      var arrangement = root.Element("Arrangement");
      // Clips and automation are gathered per track ID here and attached to the tracks in one pass
      // at the end. The key 0 collects master automation.
      var clipsByTrack = new Dictionary<ulong, List<ClipModel>>();
      var lanesByTrack = new Dictionary<ulong, List<AutomationLane>>();
      // The top-level arrangement lanes default to beats, and they have no track until a nested
      // Lanes element names one.
      ReadLanes(arrangement?.Element("Lanes"), null, "beats", clipsByTrack, lanesByTrack);

      // Markers are numbered from 1 in document order before they are sorted by start, so after
      // sorting the IDs need not rise with time. An unnamed third marker is called "Marker 3".
      var markers = (arrangement?.Element("Markers")?.Elements("Marker") ?? Enumerable.Empty<XElement>())
        .Select((m, i) => new ArrangementMarker(
          (ulong)(i + 1L),
          m.Attribute("name")?.Value is { Length: > 0 } markerName ? markerName : $"Marker {i + 1}",
          Math.Max(0, Beats(D(m, "time"), arrangement?.Element("Markers")?.Attribute("timeUnit")?.Value ?? "beats")),
          0))
        .OrderBy(m => m.Start)
        .ToImmutableList();
      // The tempo map is read after the tracks but uses only the base tempo fixed from Transport.
      var tempoMap = TempoMapOf(arrangement?.Element("TempoAutomation"));

      // ---- scenes ----
      var scenes = ImmutableList.CreateBuilder<SceneModel>();
      // This maps a track ID to a builder of scene ID to session clip, so each scene holds at most
      // one clip per track.
      var sessionClips = new Dictionary<ulong, ImmutableDictionary<ulong, SessionClipModel>.Builder>();
      var sceneElements = root.Element("Scenes")?.Elements("Scene").ToList() ?? new List<XElement>();
      // At least one scene always exists, even when the document has none. Scene IDs run from 1 in
      // document order.
      for (var s = 0; s < Math.Max(sceneElements.Count, 1); s++)
      {
        var sceneId = (ulong)s + 1;
        var scene = s < sceneElements.Count ? sceneElements[s] : null;
        scenes.Add(new SceneModel(sceneId,
          scene?.Attribute("name")?.Value is { Length: > 0 } sceneName ? sceneName : (s + 1).ToString(CultureInfo.InvariantCulture)));
        // Slots are searched at any depth under the scene. A slot whose track reference does not
        // resolve is skipped.
        foreach (var slot in scene?.Descendants("ClipSlot") ?? Enumerable.Empty<XElement>())
        {
          if (slot.Attribute("track")?.Value is not { } trackRef || !_trackOf.TryGetValue(trackRef, out var trackId))
            continue;
          var clipElement = slot.Element("Clip");
          if (clipElement is null)
            continue;
          // In session mode ReadClip yields at most one section per content element. Only the
          // first clip it returns is kept, and its start is reset to the slot's beginning.
          var read = ReadClip(clipElement, 0, "beats", true).ToList();
          if (read.Count == 0)
            continue;
          if (!sessionClips.TryGetValue(trackId, out var slots))
            slots = sessionClips[trackId] = ImmutableDictionary.CreateBuilder<ulong, SessionClipModel>();
          // A later slot for the same track and scene replaces an earlier one. The loop flag
          // depends only on whether loopEnd is present.
          slots[sceneId] = new SessionClipModel(read[0] with { Start = 0 })
          {
            Loop = clipElement.Attribute("loopEnd") is not null,
          };
        }
      }

      // Arrangement clips and session clips replace a track's own lists only when its HasClips is
      // true. Automation lanes are attached to any track that has them.
      project = project with
      {
        Tracks = project.Tracks.Select(t => t with
        {
          Clips = clipsByTrack.TryGetValue(t.Id, out var trackClips) && t.HasClips
            ? trackClips.OrderBy(x => x.Start).ToImmutableList()
            : t.Clips,
          Automation = lanesByTrack.TryGetValue(t.Id, out var trackLanes)
            ? trackLanes.ToImmutableList()
            : t.Automation,
          SessionClips = sessionClips.TryGetValue(t.Id, out var trackSlots) && t.HasClips
            ? trackSlots.ToImmutable()
            : t.SessionClips,
        }).ToImmutableList(),
        Master = lanesByTrack.TryGetValue(0, out var masterLanes)
          ? project.Master with { Automation = masterLanes.ToImmutableList() }
          : project.Master,
        TempoMap = tempoMap,
        NextClipId = _nextClipId,
        Markers = markers,
        NextMarkerId = (ulong)markers.Count + 1,
        Scenes = scenes.ToImmutable(),
        NextSceneId = (ulong)scenes.Count + 1,
      };

      // The missing-media array comes out in the sorted set's ordinal order. Distinct keeps the
      // first occurrence of each warning, so the report preserves the order in which warnings
      // arose.
      var report = new ImportReport(fileName, source, ordered.Count, _clips, _notes,
        [.. _missing], _warnings.Distinct().ToList());
      // The result carries the project name taken from the file name, not the source application
      // label.
      return new ImportResult(project, report, name);
    }

    /// <summary>
    /// Returns the path a clip or pad should use for a sound. Archive entries are extracted under
    /// the media folder, and external files are linked where they are.
    /// </summary>
    private string Media(string path, bool external)
    {
      // An external path is recorded as missing when the file cannot be found, but the path is
      // still returned, so the clip keeps pointing at it.
      if (external)
      {
        if (!File.Exists(path))
          _missing.Add(path);
        return path;  // media referenced from outside is linked as-is
      }
      // Backslashes are turned into forward slashes before lookup, so "audio\\kick.wav" and
      // "audio/kick.wav" find the same entry and share one cache slot.
      var entryName = path.Replace('\\', '/');
      // Only successful extractions are cached. Missing or rejected entries are checked again on
      // each use, and the sorted set absorbs the repeated missing entries.
      if (_extracted.TryGetValue(entryName, out var already))
        return already;
      // The entry is looked up before the path checks, but it is only used once the path has
      // passed them.
      var entry = zip.GetEntry(entryName);
      // Resolve first, then judge — the same entry reached through a directory ("x/..")
      // lands exactly where the link itself would have.
      var rootFull = Path.GetFullPath(mediaFolder);
      // This normalizes the combined path so that any ".." segments are resolved before the
      // containment check compares prefixes.
      var target = Path.GetFullPath(Path.Combine(
        rootFull,
        entryName.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
      // An entry is rejected if it is rooted, has any ".." segment, or resolves outside the media
      // folder. For example, "audio/../../x.wav" is refused because of its ".." segment, even
      // though its prefix looks nested.
      if (Path.IsPathRooted(entryName)
        || entryName.Split('/').Contains("..")
        || !target.StartsWith(rootFull.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
      {
        _warnings.Add($"The media entry “{entryName}” points outside the project — left out.");
        _missing.Add(entryName);
        // A refused entry still gets a path inside the media folder, built from its bare file
        // name, and nothing is written there.
        return Path.Combine(rootFull, Path.GetFileName(entryName));
      }
      // An absent entry is reported as missing, but it keeps the target path it would have had.
      if (entry is null)
      {
        _missing.Add(entryName);
        return target;
      }
      if (entry.Length > MaxMediaBytes)
      {
        // Shifting by 20 turns bytes into whole megabytes, rounded down. For example, 5 GiB is
        // reported as 5120 MB.
        _warnings.Add($"The media file {entryName} is too large ({entry.Length >> 20} MB) — left out.");
        _missing.Add(entryName);
        return target;
      }
      // The entry's subdirectories are recreated under the media folder before writing.
      Directory.CreateDirectory(Path.GetDirectoryName(target)!);
      // An existing file with the same length as the entry is reused without extracting again. Any
      // other existing file at the target is overwritten.
      if (!File.Exists(target) || new FileInfo(target).Length != entry.Length)
        entry.ExtractToFile(target, overwrite: true);
      _extracted[entryName] = target;
      return target;
    }


    /// <summary>
    /// Reads a plug-in state blob from the archive into memory. The result is null when the state
    /// is external, absent or larger than the limit.
    /// </summary>
    private byte[]? Bytes(string path, bool external)
    {
      if (external)
      {
        // External state is never read from disk. The warning shows only the file name.
        _warnings.Add($"A plug-in state outside the file ({Path.GetFileName(path)}) is not read; the plug-in starts from its defaults.");
        return null;
      }

      var entry = zip.GetEntry(path.Replace('\\', '/'));
      // A state path with no matching entry gives null without a warning, so the plug-in simply
      // loads with no state.
      if (entry is null)
        return null;
      // Bound the read: a crafted archive shouldn't get the importer buffering gigabytes.
      if (entry.Length > MaxStateBytes)
      {
        // Entries over 64 MB are refused before anything is opened or buffered.
        _warnings.Add($"The plug-in state {entry.FullName} is too large ({entry.Length >> 20} MB) — left out.");
        return null;
      }
      using var stream = entry.Open();
      // The size check above keeps the length within int range, so this cast cannot overflow and
      // the buffer is allocated once at full size.
      using var ms = new MemoryStream((int)entry.Length);
      stream.CopyTo(ms);
      return ms.ToArray();
    }

    /// <summary>Largest plug-in state the reader will buffer (64 MB) — bigger ones
    /// are left out, not loaded.</summary>
    public const long MaxStateBytes = 64L * 1024 * 1024;

    /// <summary>Largest media extraction (4 GB) — bigger entries are left out, not written.</summary>
    public const long MaxMediaBytes = 4L * 1024 * 1024 * 1024;

    // ---- parameter registry -------------------------------------------------

    private readonly Dictionary<string, (ulong Track, AutomationTarget Target, Func<double, string?, double> Convert)> _parameters = new(StringComparer.Ordinal);
    /// <summary>
    /// This maps a document track ID to its model track ID. Collect fills it, and scene slots and
    /// Lanes elements use it to find their track.
    /// </summary>
    private readonly Dictionary<string, ulong> _trackOf = new(StringComparer.Ordinal);
    /// <summary>
    /// This maps a document channel ID to a model track ID, with 0 for the master. Destinations and
    /// sends resolve through it.
    /// </summary>
    private readonly Dictionary<string, ulong> _channelOf = new(StringComparer.Ordinal);

    // ---- tracks -------------------------------------------------------------

    private TrackModel ReadTrack(Pending p, int index, List<Pending> all)
    {
      // The channel may be null for a track without one. Every read below then takes its default:
      // 0 dB, centre pan, unmuted and no devices.
      var channel = p.Channel;
      // An unnamed track is named from its 1-based position and kind. For example, the third
      // track, if it is audio, becomes "3-Audio".
      var name = p.Track.Attribute("name")?.Value is { Length: > 0 } trackName ? trackName : $"{index + 1}-{p.Type}";
      // Only a value starting with '#' and at least seven characters long counts. "#ff8800cc"
      // becomes "#FF8800", dropping anything past the RGB digits.
      var color = p.Track.Attribute("color")?.Value is { Length: >= 7 } raw && raw.StartsWith('#')
        ? raw[..7].ToUpperInvariant()
        : TrackColors.ForIndex(index);
      var volume = channel?.Element("Volume");
      var pan = channel?.Element("Pan");
      var track = new TrackModel(p.Id, p.Type, name, color, VolumeDb(volume), PanValue(pan),
        channel?.Element("Mute")?.Attribute("value")?.Value == "true",
        channel?.Attribute("solo")?.Value == "true",
        false);
      // Volume automation arrives either in decibels or as linear gain, depending on the lane's
      // unit. The converter normalizes both to decibels.
      Register(volume, p.Id, AutomationTarget.Volume, (v, unit) => unit == "decibel" ? v : Decibels.FromGain(v));
      // Pan automation in normalized units, or with no unit, is mapped from 0–1 onto −1–1. For
      // example, 0.75 becomes 0.5.
      Register(pan, p.Id, AutomationTarget.Pan, (v, unit) => unit is "normalized" or null
        ? Math.Clamp(v * 2 - 1, -1, 1)
        : Math.Clamp(v, -1, 1));

      // Only the master or a group can be a destination; anything else keeps the parent.
      var output = p.Parent ?? 0;
      // A destination is honoured only when it resolves to the master or to a group track. For
      // example, a destination pointing at an audio track leaves the output at the parent group,
      // or at the master for a top-level track.
      if (channel?.Attribute("destination")?.Value is { } destination && _channelOf.TryGetValue(destination, out var target))
        output = target == 0 ? 0 : all.FirstOrDefault(x => x.Id == target) is { Type: TrackType.Group } ? target : output;
      track = track with { Output = output };

      var sends = ImmutableDictionary.CreateBuilder<ulong, double>();
      foreach (var send in channel?.Element("Sends")?.Elements("Send") ?? Enumerable.Empty<XElement>())
      {
        // Sends with no destination, or one that does not resolve, are skipped silently.
        if (send.Attribute("destination")?.Value is not { } sendTo || !_channelOf.TryGetValue(sendTo, out var ret))
          continue;
        // Only return tracks can receive sends. A send aimed at any other kind of track is
        // dropped.
        if (all.FirstOrDefault(x => x.Id == ret) is not { Type: TrackType.Return })
          continue;
        // Send levels are capped at 0 dB. For example, +3 dB becomes 0.
        var level = Math.Min(VolumeDb(send.Element("Volume")), 0);
        // A level at or below −70 dB is left out of the send map, yet its parameter is still
        // registered below so automation can raise it.
        if (level > -70)
          sends[ret] = level;
        Register(send.Element("Volume"), p.Id, AutomationTarget.Send(ret),
          (v, unit) => Math.Min(unit == "decibel" ? v : Decibels.FromGain(v), 0));
      }
      track = track with { Sends = sends.ToImmutable() };

      // A return is pre-fader when any track's send to this return's channel is marked "pre".
      if (p.Type == TrackType.Return)
      {
        track = track with
        {
          PreFader = all.Any(o => o.Channel?.Element("Sends")?.Elements("Send")
            .Any(s => s.Attribute("destination")?.Value == channel?.Attribute("id")?.Value
              && s.Attribute("type")?.Value == "pre") == true),
        };
      }

      // Devices are read last. Only MIDI tracks may accept an instrument.
      var (instrument, devices, nextDevice) = ReadDevices(channel?.Element("Devices"), name, p.Type == TrackType.Midi);
      track = track with { Devices = devices, NextDeviceId = nextDevice };
      // A MIDI track whose devices yield no instrument gets the default synth.
      if (p.Type == TrackType.Midi)
        track = track with { Instrument = instrument ?? InstrumentModel.Synth };
      return track;
    }

    /// <summary>
    /// The master goes through the same volume, pan and device reads as a track, and registers its
    /// parameters under track ID 0.
    /// </summary>
    private MasterModel ReadMaster(XElement? channel)
    {
      var master = new MasterModel(VolumeDb(channel?.Element("Volume")), PanValue(channel?.Element("Pan")));
      Register(channel?.Element("Volume"), 0, AutomationTarget.Volume, (v, unit) => unit == "decibel" ? v : Decibels.FromGain(v));
      Register(channel?.Element("Pan"), 0, AutomationTarget.Pan, (v, unit) => unit is "normalized" or null
        ? Math.Clamp(v * 2 - 1, -1, 1)
        : Math.Clamp(v, -1, 1));
      var (_, devices, nextDevice) = ReadDevices(channel?.Element("Devices"), "Master", false);
      return master with { Devices = devices, NextDeviceId = nextDevice };
    }

    /// <summary>Registers a parameter under its document ID so automation lanes that
    /// target that ID land on <paramref name="track"/>.</summary>
    private void Register(XElement? parameter, ulong track, AutomationTarget target, Func<double, string?, double> convert)
    {
      // Parameters without an id attribute cannot be targeted, so they are not registered. A later
      // registration with the same id replaces an earlier one.
      var id = parameter?.Attribute("id")?.Value;
      if (id is not null)
        _parameters[id] = (track, target, convert);
    }

    /// <summary>
    /// A missing volume element means 0 dB. A value without a unit is treated as linear gain, with
    /// 1 as the default.
    /// </summary>
    private static double VolumeDb(XElement? volume)
    {
      if (volume is null)
        return 0;
      var v = D(volume, "value", 1);
      // Decibel values are clamped into −70..+6. Gain values pass to the conversion without
      // clamping here.
      return volume.Attribute("unit")?.Value switch
      {
        "decibel" => Math.Clamp(v, -70, 6),
        _ => Decibels.FromGain(v),
      };
    }

    /// <summary>
    /// A missing pan element means centre. The default value 0.5 in normalized units also gives 0.
    /// </summary>
    private static double PanValue(XElement? pan)
    {
      if (pan is null)
        return 0;
      var v = D(pan, "value", 0.5);
      // Normalized pan is mapped from 0–1 onto −1–1, so 0.25 becomes −0.5. Other units are only
      // clamped into −1..1.
      return pan.Attribute("unit")?.Value is "normalized" or null
        ? Math.Clamp(v * 2 - 1, -1, 1)
        : Math.Clamp(v, -1, 1);
    }

    // ---- devices ------------------------------------------------------------

    private (InstrumentModel? Instrument, ImmutableList<DeviceModel> Devices, ulong NextId) ReadDevices(XElement? list, string trackName, bool midi)
    {
      // A track keeps at most one instrument. Any later instrument is warned about and dropped.
      InstrumentModel? instrument = null;
      var devices = ImmutableList.CreateBuilder<DeviceModel>();
      // Device IDs run from 1 in document order. Skipped devices use no ID, and the returned value
      // is one past the last one used.
      var nextId = 1UL;
      foreach (var e in list?.Elements() ?? Enumerable.Empty<XElement>())
      {
        // A device without a role is treated as an audio effect.
        var role = e.Attribute("deviceRole")?.Value ?? "audioFX";
        // The label used for matching and warnings prefers deviceName, then name, then the
        // element's local name. The display name prefers a non-empty name.
        var label = e.Attribute("deviceName")?.Value ?? e.Attribute("name")?.Value ?? e.Name.LocalName;
        var displayName = e.Attribute("name")?.Value is { Length: > 0 } given ? given : label;
        // Only an explicit "false" disables a device. Such a device is kept but bypassed.
        var enabled = e.Element("Enabled")?.Attribute("value")?.Value != "false";
        var (type, parameters, state) = DeviceOf(e, trackName, label);
        if (type is null)
          continue;

        // A device is an instrument if its role says so or if its built-in type is in the
        // instrument category.
        if (role == "instrument"
          || DeviceTypes.FindBuiltIn(type)?.Category == DeviceCategory.Instrument
          || DeviceTypes.IsPlugin(type) && role == "instrument")
        {
          // An instrument on a non-MIDI track, or a second one on a MIDI track, is left out with a
          // warning.
          if (!midi || instrument is not null)
          {
            _warnings.Add($"{trackName}: instrument {label} on a track that cannot hold it is left out.");
          }
          else
          {
            instrument = new InstrumentModel(type, parameters, null) { Name = displayName, State = state };
            // Sample and pad paths are read from the device's comment attribute and extracted as
            // archive media.
            if (e.Attribute("comment")?.Value is { } comment)
              instrument = InstrumentSamples(instrument, comment);
          }
        }
        else if (DeviceTypes.FindBuiltIn(type)?.Category == DeviceCategory.MidiEffect && !midi)
        {
          // A built-in MIDI effect is dropped only on tracks that are not MIDI tracks.
          _warnings.Add($"{trackName}: MIDI effect {label} on an audio track is left out.");
        }
        else
        {
          devices.Add(new DeviceModel(nextId++, type, displayName) { Params = parameters, State = state, Bypass = !enabled });
        }
      }
      return (instrument, devices.ToImmutable(), nextId);
    }

    /// <summary>Reads an instrument's <c>sample: {path}</c> or
    /// <c>pads: 36=a.wav;37=d.wav</c> comment into its sample or pad samples.</summary>
    private InstrumentModel InstrumentSamples(InstrumentModel instrument, string comment)
    {
      // "sample: " is eight characters long, so the rest of the comment is the sample's archive
      // path.
      if (comment.StartsWith("sample: ", StringComparison.Ordinal))
        return instrument with { SamplePath = Media(comment[8..], false) };
      // Comments that start with neither prefix leave the instrument unchanged.
      if (!comment.StartsWith("pads: ", StringComparison.Ordinal))
        return instrument;
      var pads = ImmutableDictionary.CreateBuilder<int, string>();
      // For example, "36=a.wav;37=d.wav" gives note 36 → a.wav and note 37 → d.wav. Empty pieces
      // from a trailing ';' are skipped.
      foreach (var entry in comment[6..].Split(';', StringSplitOptions.RemoveEmptyEntries))
      {
        // Splitting at the first '=' only keeps any later '=' in the file name. Entries without an
        // integer key are skipped, and a repeated note keeps its last file.
        if (entry.Split('=', 2) is [var key, var file] && int.TryParse(key, CultureInfo.InvariantCulture, out var note))
          pads[note] = Media(file, false);
      }
      return instrument with { PadSamples = pads.ToImmutable() };
    }

    /// <summary>Turns a recorded device into its model form: a stock tool by its device ID
    /// with its parameter list, an exchange plug-in (VST3, Audio Unit, CLAP) matched among
    /// the installed ones with its state blob, a VST2 plug-in replaced by another format's
    /// build of the same name, or one of the standard devices mapped onto ours. Anything
    /// else is left out (<c>null</c> type) with a warning.</summary>
    /// <param name="d">The device element.</param>
    /// <param name="label">The device's label (deviceName, else name, else element name).</param>
    private (string? Type, ImmutableDictionary<string, double> Params, byte[]? State) DeviceOf(XElement d, string trackName, string label)
    {
      // Plug-ins and unmatched devices carry no parameter map. Plug-ins carry their state through
      // the blob instead.
      var noParams = ImmutableDictionary<string, double>.Empty;
      var deviceId = d.Attribute("deviceID")?.Value ?? "";

      // State is read lazily, so a device that is matched but then discarded never buffers its
      // blob.
      byte[]? StateBytes() =>
        d.Element("State")?.Attribute("path")?.Value is { } path
          ? Bytes(path, d.Element("State")?.Attribute("external")?.Value == "true")
          : null;

      // Stock devices are named "dradaza.<type>". An unknown type falls through to the
      // element-name switch below.
      if (deviceId.StartsWith("dradaza.", StringComparison.Ordinal))
      {
        // The part after the prefix is looked up as a built-in type name. An unknown name drops
        // through to the element-name switch.
        var builtIn = DeviceTypes.FindBuiltIn(deviceId["dradaza.".Length..]);
        if (builtIn is not null)
        {
          // Parameters are collected by their name attribute. A value that is missing or
          // unparsable becomes 0.
          var defaults = (d.Element("Parameters")?.Elements() ?? Enumerable.Empty<XElement>())
            .Where(p => p.Attribute("name") is not null)
            .ToImmutableDictionary(p => p.Attribute("name")!.Value, p => D(p, "value"));
          return (builtIn.Type, defaults, StateBytes());
        }
      }

      switch (d.Name.LocalName)
      {
        case "Vst3Plugin":
        {
          // The VST3 ID is compared with its dashes removed and ignoring case. If no installed
          // VST3 matches by ID, the name is tried next, and the first match in list order wins.
          var p = installed.FirstOrDefault(p => p.Format == "vst3" && string.Equals(p.Id,
            deviceId.Replace("-", "", StringComparison.Ordinal), StringComparison.OrdinalIgnoreCase))
            ?? installed.FirstOrDefault(p => p.Format == "vst3" && string.Equals(p.Name, label, StringComparison.OrdinalIgnoreCase));
          if (p is null)
          {
            _warnings.Add($"{trackName}: VST3 plug-in “{label}” is not installed (or not scanned) — left out.");
            return (null, noParams, null);
          }

          var raw = StateBytes();
          // A `.vstpreset` in the state slot is unwrapped; a bare ND3S blob is taken
          // as it is; anything else isn't this plug-in's state.
          var bytes = raw is null
            ? null
            : Vst3Preset.Read(raw)?.Item2 ?? (raw.AsSpan().StartsWith("ND3S"u8) ? raw : null);
          // A state blob in neither accepted form is discarded with a warning. The plug-in is
          // still kept, with default settings.
          if (raw is not null && bytes is null)
            _warnings.Add($"{trackName}: the state of “{label}” is not a VST3 preset; default settings.");
          return (p.TypeId, noParams, bytes);
        }
        case "AuPlugin":
        {
          // A single pass accepts either an ID or a name match, so an earlier installed entry
          // matching by name can win over a later one matching by ID.
          var p = installed.FirstOrDefault(p => p.Format == "au"
              && (p.Id == deviceId || string.Equals(p.Name, label, StringComparison.OrdinalIgnoreCase)));
          if (p is null)
          {
            _warnings.Add($"{trackName}: Audio Unit “{label}” is not installed (or not scanned) — left out.");
            return (null, noParams, null);
          }

          return (p.TypeId, noParams, StateBytes());
        }
        case "ClapPlugin":
        {
          // Matching works as for Audio Units: the first installed CLAP plug-in whose ID or name
          // matches.
          var p = installed.FirstOrDefault(p => p.Format == "clap" && (p.Id == deviceId || string.Equals(p.Name, label, StringComparison.OrdinalIgnoreCase)));
          if (p is null)
          {
            _warnings.Add($"{trackName}: CLAP plug-in “{label}” is not installed (or not scanned) — left out.");
            return (null, noParams, null);
          }

          return (p.TypeId, noParams, StateBytes());
        }
        case "Vst2Plugin":
        {
          // The replacement is the first installed VST3, AU or CLAP plug-in with the same name.
          // The VST2 state is not carried over, because it would not fit another format.
          var p = installed.FirstOrDefault(p => p.Format is "vst3" or "au" or "clap" && string.Equals(p.Name, label, StringComparison.OrdinalIgnoreCase));
          if (p is null)
          {
            _warnings.Add($"{trackName}: VST2 plug-in “{label}” — no VST3/AU/CLAP version installed; left out.");
            return (null, noParams, null);
          }

          _warnings.Add($"{trackName}: VST2 “{label}” → {p.Format.ToUpperInvariant()} “{p.Name}” with default settings.");
          return (p.TypeId, noParams, null);
        }

        case "Equalizer":
        {
          // Band by band onto our eight-band EQ; unused bands are switched off.
          var pitems = ImmutableDictionary.CreateBuilder<string, double>();
          // Bands are taken in document order. Any beyond the eighth are ignored after the
          // warning.
          var bands = d.Elements("Band").ToList();
          if (bands.Count > 8)
            _warnings.Add($"{trackName}: {label} has {bands.Count} bands — the first 8 are used.");
          // All eight slots are always written, so bands from a previous setting can never leak
          // through.
          for (var b = 1; b <= 8; b++)
          {
            if (b > bands.Count)
            {
              pitems[$"b{b}_on"] = 0;
              continue;
            }

            var band = bands[b - 1];
            // The filter order decides the cut type. For example, a highPass of order 2 gives type
            // 1 and one of order 4 gives type 0; a lowPass of order 2 gives 6 and one of order 4
            // gives 7.
            var order = (int)D(band, "order", 2);
            pitems[$"b{b}_type"] = band.Attribute("type")?.Value switch
            {
              "highPass" => order < 4 ? 1 : 0,
              "lowShelf" => 2,
              "bell" => 3,
              "notch" => 4,
              "highShelf" => 5,
              "lowPass" => order < 4 ? 6 : 7,
              _ => 3,
            };
            // Each band falls back to 1000 Hz, 0 dB gain and a Q of 0.71, and is clamped to the
            // ranges the eq8 accepts.
            pitems[$"b{b}_freq"] = Math.Clamp(D(band.Element("Freq"), "value", 1000), 20, 20000);
            pitems[$"b{b}_gain"] = Math.Clamp(D(band.Element("Gain"), "value"), -15, 15);
            pitems[$"b{b}_q"] = Math.Clamp(D(band.Element("Q"), "value", 0.71), 0.1, 18);
            pitems[$"b{b}_on"] = band.Element("Enabled")?.Attribute("value")?.Value != "false" ? 1 : 0;
            // Band-pass, like any other unlisted type, was mapped to type 3 above. Only band-pass
            // also gets this warning.
            if (band.Attribute("type")?.Value == "bandPass")
              _warnings.Add($"{trackName}: {label} band-pass band → bell.");
          }
          // Output gain is clamped into ±12 dB and defaults to 0.
          pitems["output"] = Math.Clamp(D(d.Element("OutputGain"), "value"), -12, 12);
          return ("eq8", pitems.ToImmutable(), null);
        }

        case "Compressor":
        {
          // A positive OutputGain becomes makeup gain of up to 24 dB, while a negative one becomes
          // output attenuation. The other slot stays at 0.
          var makeup = Math.Clamp(D(d.Element("OutputGain"), "value"), 0, 24);
          var output = Math.Clamp(Math.Min(D(d.Element("OutputGain"), "value"), 0), -24, 24);

          // Attack and release arrive in seconds and are stored ×1000. For example, the default
          // attack of 0.01 becomes 10 and the default release of 0.12 becomes 120.
          return ("compressor", new Dictionary<string, double>
          {
            ["threshold"] = Math.Clamp(D(d.Element("Threshold"), "value", -18), -60, 0),
            ["ratio"] = Math.Clamp(D(d.Element("Ratio"), "value", 4), 1, 20),
            ["attack"] = Math.Clamp(D(d.Element("Attack"), "value", 0.01) * 1000, 0.05, 100),
            ["release"] = Math.Clamp(D(d.Element("Release"), "value", 0.12) * 1000, 5, 3000),
            ["makeup"] = makeup,
            ["output"] = output,
            ["auto_makeup"] = d.Element("AutoMakeup")?.Attribute("value")?.Value == "true" ? 1 : 0,
          }.ToImmutableDictionary(), null);
        }
        // Range becomes the gate's floor. The attack default of 0.0001 s becomes 0.1 after the
        // ×1000 scaling.
        case "NoiseGate":
          return ("gate", new Dictionary<string, double>
          {
            ["threshold"] = Math.Clamp(D(d.Element("Threshold"), "value", -40), -80, 0),
            ["floor"] = Math.Clamp(D(d.Element("Range"), "value", -80), -80, 0),
            ["attack"] = Math.Clamp(D(d.Element("Attack"), "value", 0.0001) * 1000, 0.01, 50),
            ["release"] = Math.Clamp(D(d.Element("Release"), "value", 0.15) * 1000, 1, 2000),
          }.ToImmutableDictionary(), null);
        // InputGain becomes drive gain clamped to 0..24, and Threshold becomes the ceiling, which
        // defaults to −0.3.
        case "Limiter":
          return ("limiter", new Dictionary<string, double>
          {
            ["gain"] = Math.Clamp(D(d.Element("InputGain"), "value"), 0, 24),
            ["ceiling"] = Math.Clamp(D(d.Element("Threshold"), "value", -0.3), -24, 0),
            ["release"] = Math.Clamp(D(d.Element("Release"), "value", 0.05) * 1000, 1, 1000),
          }.ToImmutableDictionary(), null);

        // Any other element name, including a stock prefix with an unknown type, is dropped with a
        // warning.
        default:
          _warnings.Add($"{trackName}: device “{label}” ({d.Name.LocalName}) has no counterpart here — left out.");
          return (null, noParams, null);
      }
    }

    /// <summary>
    /// Parent is the model ID of the enclosing group, or null for a top-level track. Channel is
    /// null when the track has none.
    /// </summary>
    private sealed record Pending(XElement Track, XElement? Channel, ulong Id, TrackType Type, ulong? Parent);

    // ---- arrangement --------------------------------------------------------

    private void ReadLanes(XElement? lanes, ulong? track, string unit, Dictionary<ulong, System.Collections.Generic.List<ClipModel>> clips, Dictionary<ulong, System.Collections.Generic.List<AutomationLane>> automation)
    {
      // Lanes may nest. A timeUnit or track attribute on an outer Lanes element carries down to
      // every child unless a child overrides it.
      if (lanes is null)
        return;
      unit = lanes.Attribute("timeUnit")?.Value ?? unit;
      var fromTrack = lanes.Attribute("track")?.Value;
      // A track reference that does not resolve leaves the inherited track in place.
      if (fromTrack is not null && _trackOf.TryGetValue(fromTrack, out var onTrack))
        track = onTrack;
      foreach (var child in lanes.Elements())
      {
        switch (child.Name.LocalName)
        {
          case "Lanes":
            ReadLanes(child, track, unit, clips, automation);
            break;
          case "Clips":
            // Clips with no track in scope are dropped silently, without a warning or a count.
            if (track is null)  // no track to put them on
              break;
            // One track may carry several lanes — all their clips belong on its track.
            if (!clips.TryGetValue(track.Value, out var list))
              list = clips[track.Value] = new List<ClipModel>();
            // A Clips element may set its own time unit for the clips' positions. Otherwise the
            // lane's unit applies.
            var laneUnit = child.Attribute("timeUnit")?.Value ?? unit;
            foreach (var clip in child.Elements("Clip"))
              list.AddRange(ReadClip(clip, 0, laneUnit));
            break;
          case "Points":
            // Automation lanes pick their track from the parameter registry, not from the
            // enclosing lane's track.
            if (ReadPoints(child, unit) is (var trackId, var lane))
            {
              if (!automation.TryGetValue(trackId, out var envelopes))
                envelopes = automation[trackId] = new System.Collections.Generic.List<AutomationLane>();
              envelopes.Add(lane);
            }
            break;
        }
      }
    }

    /// <summary>
    /// Resolves a Points element through the parameter registry and converts each point's value
    /// with the registered converter, using the lane's unit attribute.
    /// </summary>
    private (ulong Track, AutomationLane Lane)? ReadPoints(XElement points, string unit)
    {
      unit = points.Attribute("timeUnit")?.Value ?? unit;
      var parameter = points.Element("Target")?.Attribute("parameter")?.Value;
      if (parameter is null || !_parameters.TryGetValue(parameter, out var target))
      {
        // Every unresolved lane adds the same text. The report's Distinct step leaves a single
        // line.
        _warnings.Add("Automation of a parameter that was not carried over (a plug-in or device parameter) is left out.");
        return null;
      }

      var valueUnit = points.Attribute("unit")?.Value;
      // Bool points read "true" and "false" as 1 and 0. Other points parse their value, with 0 for
      // anything unparsable.
      var pointList = points.Elements()
        .Where(x => x.Name.LocalName is "RealPoint" or "BoolPoint" or "IntegerPoint" or "EnumPoint")
        .Select(x => new AutomationPoint(
          Math.Max(0, Beats(D(x, "time"), unit)),
          target.Convert(x.Attribute("value")?.Value == "true" ? 1 : x.Attribute("value")?.Value == "false" ? 0 : D(x, "value"), valueUnit),
          0))
        .OrderBy(x => x.Beat)
        .ToImmutableList();
      // A lane with no usable points is dropped entirely.
      return pointList.Count == 0 ? null : (target.Track, new AutomationLane(target.Target, pointList));
    }

    // ---- tempo --------------------------------------------------------------

    private TempoMapModel TempoMapOf(XElement? points)
    {
      // Every point is read, converted into beats at the base tempo and clamped into 20–999 BPM. A
      // point without a value takes the base tempo.
      var list = (points?.Elements("RealPoint") ?? Enumerable.Empty<XElement>())
        .Select(x => (Beat: Math.Max(0, Beats(D(x, "time"), points?.Attribute("timeUnit")?.Value ?? "beats")),
                      Value: Math.Clamp(D(x, "value", _tempo), 20, 999),
                      Hold: x.Attribute("interpolation")?.Value == "hold"))
        .OrderBy(x => x.Beat)
        .ToList();
      // Fewer than two points, or points that all share one tempo within 1e-9, give an empty map.
      // The fixed project tempo then stands alone.
      if (list.Count < 2 || list.All(x => Math.Abs(x.Value - list[0].Value) < 1e-9))
        return TempoMapModel.Empty;
      // Only the first 4096 points by beat are kept. The next point ID is one past the last one
      // kept.
      const int max = 4096;
      // Hold points become steps. All other points become curves with handles at one third and two
      // thirds.
      return new TempoMapModel(true, list.Take(max).Select((x, i) => new TempoMapPoint(
        (ulong)i + 1, x.Beat, x.Value,
        x.Hold ? TempoShape.Step : TempoShape.Bezier, 1d / 3, null, 2d / 3, null)).ToImmutableList(), (ulong)Math.Min(list.Count, max) + 1);
    }
    /// <summary>
    /// Only "seconds" is converted; any other unit is taken as beats. For example, 3 seconds at 140
    /// BPM is 3 × 140 / 60 = 7 beats.
    /// </summary>
    private double Beats(double value, string? unit) => unit == "seconds" ? value * _tempo / 60d : value;
    // ---- clips --------------------------------------------------------------

    /// <summary>Picks a clip apart at the arrangement's loop bounds: inside the
    /// loop the material repeats, outside it plays once.</summary>
    private IEnumerable<ClipModel> ReadClip(XElement c, double offset, string unit, bool session = false)
    {
      // Position and length follow the lane's unit; the clip's own content follows
      // its contentTimeUnit when it names one.
      var contentUnit = c.Attribute("contentTimeUnit")?.Value ?? unit;
      // Content times, such as playStart and the loop bounds, use the content unit, while time and
      // duration use the lane's unit.
      double T(double v) => Beats(v, contentUnit);
      var start = offset + Beats(D(c, "time"), unit);
      var duration = Beats(D(c, "duration"), unit);
      var play = T(D(c, "playStart"));
      var loops = c.Attribute("loopEnd") is not null;
      var loopStart = T(D(c, "loopStart"));
      // With no loopEnd, the loop end defaults to playStart plus the clip's duration.
      var loopEnd = T(D(c, "loopEnd", play + duration));

      var name = c.Attribute("name")?.Value ?? "";
      var color = c.Attribute("color")?.Value is { Length: >= 7 } raw && raw.StartsWith('#') ? raw[..7].ToUpperInvariant() : null;
      var enabled = c.Attribute("enable")?.Value != "false";

      // Clips shorter than a sixteenth of a beat produce nothing and are not counted.
      if (duration < (double)1 / 16)
        yield break;

      var sections = new System.Collections.Generic.List<(double From, double To, double Offset)>();
      // A clip that does not loop, has an empty loop, or sits in a session slot becomes one
      // section. In a session a looping clip starts at loopStart instead of playStart.
      if (!loops || loopEnd - loopStart < 1e-9 || session)
      {
        sections.Add((session && loops ? loopStart : play, (session && loops ? loopStart : play) + duration, 0));
      }
      else
      {
        var covered = 0d;
        // For example, with play 1, loop 0–4 and duration 10, the sections are (1,4,0), (0,4,3)
        // and (0,3,7). Each section records how far into the clip it begins.
        var at = play < loopEnd ? play : loopStart;
        // At most 4096 sections are produced, however long the clip is relative to its loop.
        while (covered < duration - 1e-9 && sections.Count < 4096)  // Bounds the pathological
        {
          var take = Math.Min(loopEnd - at, duration - covered);
          sections.Add((at, at + take, covered));
          covered += take;
          at = loopStart;
        }
      }

      // The clip carries one content element; it decides what each section becomes.
      var content = c.Elements().FirstOrDefault(e => e.Name.LocalName
        is "Notes" or "Warps" or "Audio" or "Clips" or "Lanes");
      if (content is null)
        yield break;

      foreach (var (from, to, sourceOffset) in sections)
      {
        if (content.Name.LocalName == "Notes")
        {
          // Note times use the Notes element's own unit if it has one, then the clip's content
          // unit.
          var noteUnit = content.Attribute("timeUnit")?.Value ?? contentUnit;
          double At(double v) => Beats(v, noteUnit);
          // Only notes that start within a section belong to it. Their times are made relative to
          // the section start, and durations are cut at the section end, with a floor of 1/128
          // beat.
          var notes = content.Elements("Note")
            .Select(n => (Time: At(D(n, "time")), Duration: At(D(n, "duration", 0.25)), Note: n))
            .Where(n => n.Time >= from - 1e-9 && n.Time < to - 1e-9)
            .Select((n, i) => new NoteModel(i + 1,
              Math.Clamp((int)D(n.Note, "key", 60), 0, 127),
              n.Time - from,
              Math.Max(1d / 128, Math.Min(n.Duration, to - n.Time)),
              Math.Clamp((int)Math.Round(D(n.Note, "vel", 0.8) * 127), 1, 127))
            { Channel = Math.Clamp((int)D(n.Note, "channel", 0), 0, 15) })
            .ToImmutableList();
          // Each section becomes its own MIDI clip with its own ID, and note IDs restart at 1 in
          // every clip.
          _notes += notes.Count;
          _clips++;
          yield return new MidiClipModel(_nextClipId++, name, start + sourceOffset, to - from, notes, notes.Count + 1, color) { Enabled = enabled };
          continue;
        }

        if (content.Name.LocalName is "Warps" or "Audio")
        {
          // The Audio element is either the content itself or nested inside Warps.
          var audio = content.Name.LocalName == "Audio" ? content : content.Element("Audio");
          var file = audio?.Element("File");
          var soundPath = file?.Attribute("path")?.Value;
          if (soundPath is null)
          {
            _warnings.Add($"Audio clip “{name}” without a file is left out.");
            continue;
          }

          // Each section extracts or looks up its sound through Media. The extraction cache means
          // a looped clip writes its file only once.
          var sound = Media(soundPath, file!.Attribute("external")?.Value == "true");
          var clip = new AudioClipModel(_nextClipId++, name, start + sourceOffset, to - from, sound, 0, 0, 0, 0, false, color) { Enabled = enabled };
          if (content.Name.LocalName == "Warps")
          {
            var warpUnit = content.Attribute("timeUnit")?.Value ?? contentUnit;
            double W(double v) => Beats(v, warpUnit);
            // Warp content times are in seconds unless the element says otherwise.
            var secondsContent = (content.Attribute("contentTimeUnit")?.Value ?? "seconds") == "seconds";
            // Warp beats are made relative to the section start, so every section of a looped clip
            // carries the markers shifted to its own origin.
            var markers = content.Elements("Warp")
              .Select(w => new WarpMarker(W(D(w, "time")) - from,
                secondsContent ? D(w, "contentTime") : D(w, "contentTime") * 60 / _tempo))
              .OrderBy(w => w.Beat)
              .ToImmutableList();
            // One marker bends nothing, so the clip keeps its plain source start.
            if (markers.Count >= 2)
              clip = clip with { Warp = true, WarpMarkers = markers, SourceStart = Math.Max(0, WarpMath.Seconds(markers, 0)) };
          }
          else
          {
            // Without warps, the source offset is the section start converted to seconds at the
            // base tempo. For example, from 8 beats at 120 BPM starts 4 seconds into the file.
            clip = clip with { SourceStart = Math.Max(0, from * 60 / _tempo) };
          }

          // Fades are converted to beats in the clip's fade unit, or else the lane's unit. Each
          // fade is capped at half the clip's length, so fade-in and fade-out never overlap.
          var fadeUnit = c.Attribute("fadeTimeUnit")?.Value ?? unit;
          clip = clip with
          {
            FadeIn = Math.Min(Beats(D(c, "fadeInTime"), fadeUnit), clip.Length / 2),
            FadeOut = Math.Min(Beats(D(c, "fadeOutTime"), fadeUnit), clip.Length / 2),
          };
          _clips++;
          yield return clip;
          continue;
        }

        if (content.Name.LocalName == "Clips")
        {
          // Nested clips are read in content time from 0 and reuse the session flag. Pieces that
          // overlap this section are sliced out and moved onto the timeline.
          foreach (var inner in content.Elements("Clip")
            .SelectMany(i => ReadClip(i, 0, contentUnit, session)))
          {
            if (inner.End <= from || inner.Start >= to)
              continue;
            var piece = inner.Slice(Math.Max(inner.Start, from), Math.Min(inner.End, to), _tempo, null);
            if (piece is null)
              continue;
            // For example, for a section from 4 to 8 with a clip starting at 10, an inner piece at
            // beat 5 lands at 10 + sourceOffset + 1.
            yield return piece with { Start = start + sourceOffset + (piece.Start - from) };
          }

          continue;
        }

        if (content.Name.LocalName != "Lanes")
          continue;

        // Nested lanes are flattened: every Clip at any depth under them is read and then sliced
        // against the section in the same way as nested clips.
        foreach (var inner in content.Descendants("Clip")
          .SelectMany(i => ReadClip(i, 0, contentUnit, session)))
        {
          if (!(inner.End > from) || !(inner.Start < to))
            continue;
          var piece = inner.Slice(Math.Max(inner.Start, from), Math.Min(inner.End, to), _tempo, null);
          if (piece is null)
            continue;
          yield return piece with { Start = start + sourceOffset + (piece.Start - from) };
        }
      }
    }

    /// <summary>
    /// Parses an attribute as an invariant-culture double. A missing element or attribute, an
    /// unparsable text such as "1,5", or NaN and infinity all give the fallback.
    /// </summary>
    private static double D(XElement? e, string attribute, double fallback = 0)
      => e?.Attribute(attribute)?.Value is { } raw
        && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
        && double.IsFinite(value)
          ? value
          : fallback;
  }
}
