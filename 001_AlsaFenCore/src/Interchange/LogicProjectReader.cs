// Imports an Apple Logic Pro X project (a .logicx package) as a AlsaFen arrangement.
//
// Audio is referenced where it already sits in the project, not copied: a .logicx
// package keeps its media inside it or beside it.

using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using AlsaFen.Core.Model;
using AlsaFen.Core.Plugins;

namespace AlsaFen.Core.Interchange;

/// <summary>
/// A Logic project on disk: Logic Pro X's .logicx package. The older .logic format is a
/// plain file and is not read (see <see cref="AbletonImportException"/>).
/// </summary>
public static class LogicProjectReader
{
    /// <summary>ProjectData versions the import was tested with.</summary>
    private static readonly int[] TestedVersions = [1750, 1771, 2509];

    /// <summary>Ticks per quarter note (Logic's master resolution).</summary>
    private const double TicksPerBeat = 960;

    /// <summary>
    /// The global sequence's own origin: the tempo and signature events, the markers,
    /// the notes inside a MIDI region and the song cycle are written in ticks from it.
    /// </summary>
    private const double GlobalOrigin = 38400;

    /// <summary>
    /// Where region positions start counting when the project does not hold its own
    /// origin; the number in the file is read instead when there is one.
    /// </summary>
    private const double DefaultRegionOrigin = 34560;

    /// <summary>
    /// The .logicx packages at <paramref name="path"/>: the package itself, or those inside
    /// a folder, most recently changed first.
    /// </summary>
    public static IReadOnlyList<string> PackagesIn(string path)
    {
        if (IsPackagePath(path))
        {
            return Directory.Exists(path) ? [Path.GetFullPath(path)] : [];
        }
        return !Directory.Exists(path)
            ? []
            : (from d in Directory.EnumerateDirectories(path, "*.logicx")
               orderby Directory.GetLastWriteTimeUtc(d) descending
               select d).ToList();
    }

    public static bool IsPackagePath(string path)
    {
        return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .EndsWith(".logicx", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The project alternatives of a package (usually one; they are saved versions of the
    /// same project). Every alternative with a <c>ProjectData</c> file is one, alphabetical
    /// by folder name.
    /// </summary>
    public static IReadOnlyList<LogicAlternative> Alternatives(string package)
    {
        string root = Path.Combine(package, "Alternatives");
        if (!Directory.Exists(root))
        {
            return [];
        }
        Dictionary<string, string> names = VariantNames(
            ReadPlist(Path.Combine(package, "Resources", "ProjectInformation.plist")));
        return (from d in Directory.EnumerateDirectories(root)
                where File.Exists(Path.Combine(d, "ProjectData"))
                let folder = Path.GetFileName(d)
                let v = int.TryParse(folder, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : -1
                let display = names.TryGetValue(v.ToString(CultureInfo.InvariantCulture), out string? n) ? n : folder
                select new LogicAlternative(folder, display,
                    File.GetLastWriteTimeUtc(Path.Combine(d, "ProjectData"))))
            .OrderBy(a => a.Folder, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Reads the project behind <paramref name="path"/> (a .logicx package, or the picked
    /// folder containing one). Unsupported or damaged parts are set aside and reported, the
    /// same way an Ableton set's are, rather than imported wrongly; only a file that is not
    /// a Logic project at all is an error. An <paramref name="alternative"/> picks one of a
    /// package's project alternatives by folder or display name; without it, the one saved
    /// most recently is imported.
    /// </summary>
    public static ImportResult Read(string path,
        IReadOnlyList<PluginInfo>? installed = null, string? alternative = null)
    {
        string fileName = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
        if (fileName.EndsWith(".logic", StringComparison.OrdinalIgnoreCase))
        {
            throw new AbletonImportException(
                $"“{fileName}” is a project of Logic Pro 9 or older. Open it in Logic Pro and save it as a .logicx project first.");
        }
        IReadOnlyList<string> packages = PackagesIn(path);
        if (packages.Count == 0)
        {
            throw new AbletonImportException($"“{fileName}” is not a Logic Pro project (.logicx).");
        }
        string package = packages[0];
        fileName = Path.GetFileName(package);
        IReadOnlyList<LogicAlternative> alternatives = Alternatives(package);
        if (alternatives.Count == 0)
        {
            throw new AbletonImportException(
                $"“{fileName}” holds no saved project data (no Alternatives/…/ProjectData): the package is damaged or the project was never saved.");
        }
        LogicAlternative chosen = alternative == null
            ? alternatives.MaxBy(a => a.SavedUtc)!
            : alternatives.FirstOrDefault(a => a.Folder == alternative || a.Name == alternative)
                ?? throw new AbletonImportException($"“{fileName}” has no project alternative “{alternative}”.");
        string folder = Path.Combine(package, "Alternatives", chosen.Folder);
        byte[] raw;
        try
        {
            raw = File.ReadAllBytes(Path.Combine(folder, "ProjectData"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new AbletonImportException($"“{fileName}” cannot be read: {ex.Message}", ex);
        }
        if (!LogicProjectData.HasMagic(raw))
        {
            throw new AbletonImportException($"“{fileName}”: ProjectData is not in a format this version can read; the file is damaged or from an unknown Logic Pro version.");
        }
        LogicProjectData data = LogicProjectData.Parse(raw);
        if (data.Root == null)
        {
            throw new AbletonImportException($"“{fileName}”: no tracks could be read from ProjectData; the file is damaged or from an unknown Logic Pro version.");
        }
        Dictionary<string, object> info = ReadPlist(Path.Combine(package, "Resources", "ProjectInformation.plist"));
        Dictionary<string, object> meta = ReadPlist(Path.Combine(folder, "MetaData.plist"));

        var reader = new Reader(data, package, fileName, info, meta, installed ?? []);
        if (alternatives.Count > 1)
        {
            reader.Warn($"Project alternative “{chosen.Name}” imported; the package also has {string.Join(", ", alternatives.Where(a => a != chosen).Select(a => $"“{a.Name}”"))}.");
        }
        return reader.Run(Path.GetFileNameWithoutExtension(package));
    }

    /// <summary>
    /// A property list, or <c>{}</c> when it is missing or not one: every one of them is
    /// optional, and a project whose metadata is unreadable is still a project.
    /// </summary>
    private static Dictionary<string, object> ReadPlist(string path)
    {
        try
        {
            return File.Exists(path) ? PropertyList.ParseDictionary(File.ReadAllBytes(path)) : [];
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// The alternative folders' display names, by alternative id (their folder's name):
    /// the string entries of <c>VariantNames</c> in ProjectInformation.plist.
    /// </summary>
    private static Dictionary<string, string> VariantNames(Dictionary<string, object> info)
    {
        return info.TryGetValue("VariantNames", out object? value) && value is
            Dictionary<string, object> tree
            ? tree.Where(kv => kv.Value is string).ToDictionary(kv => kv.Key, kv => (string)kv.Value, StringComparer.Ordinal)
            : [];
    }

    /// <summary>Logic's fader value (90 is 0 dB, 40·log10 between) to dB, clamped to -70..+6.</summary>
    public static double VolumeDb(double fader)
    {
        // Below or at zero the log has no value, so the floor is returned directly. Example: fader
        // 90 gives 0 dB, fader 45 gives 40·log10(0.5) ≈ -12 dB, and fader 180 would be +12 dB,
        // which is clamped to +6.
        return fader <= 0 ? -70 : Math.Clamp(40 * Math.Log10(fader / 90), -70, 6);
    }

    /// <summary>Logic's pan byte (0..127, centre 64) to -1..1.</summary>
    public static double PanValue(int pan)
    {
        // The two halves are scaled differently because centre 64 has 64 steps below it and 63
        // above it. This is how both 0 and 127 reach exactly -1 and +1. Example: 96 gives 32/63 ≈
        // 0.51.
        return Math.Clamp(pan >= 64 ? (pan - 64) / 63.0 : (pan - 64) / 64.0, -1, 1);
    }

    /// <summary>A Logic track colour index (1..96, 24 per hue family) as a #RRGGBB.</summary>
    public static string ColorOf(int index, int fallback)
    {
        if (index is < 1 or > 96)
        {
            return TrackColors.ForIndex(fallback);
        }
        // Each family of 24 shares one saturation and value pair. The index within the family sets
        // the hue in 15° steps, so index 25 is family 1 at hue 0°, and index 48 is family 1 at
        // 345°.
        int family = (index - 1) / 24;
        double hue = (index - 1) % 24 * 15.0;
        (double saturation, double value) = family switch
        {
            0 => (0.92, 0.69),
            1 => (0.78, 0.50),
            2 => (0.35, 0.72),
            _ => (0.60, 0.85)
        };
        // This is the standard HSV to RGB conversion: chroma is the colourful part, and lift
        // (value minus chroma) is added to every channel. Example: family 0 gives chroma 0.92·0.69
        // ≈ 0.635 and lift ≈ 0.055.
        double chroma = saturation * value;
        double sector = hue / 60;
        // The hue is at most 345°, so sector stays below 6. Sector 5 is handled by the default
        // arm.
        double mid = chroma * (1 - Math.Abs(sector % 2 - 1));
        (double red, double green, double blue) = (int)sector switch
        {
            0 => (chroma, mid, 0.0),
            1 => (mid, chroma, 0.0),
            2 => (0.0, chroma, mid),
            3 => (0.0, mid, chroma),
            4 => (mid, 0.0, chroma),
            _ => (chroma, 0.0, mid)
        };
        double lift = value - chroma;
        return string.Create(CultureInfo.InvariantCulture,
            $"#{(int)Math.Round((red + lift) * 255):X2}{(int)Math.Round((green + lift) * 255):X2}{(int)Math.Round((blue + lift) * 255):X2}");
    }

    /// <summary>
    /// The first non-empty line of an RTF body, optionally with its <c>{\rtf1</c> wrapper:
    /// control words and their parameters, braces and font tables left out, <c>\'hex</c>
    /// read as Latin-1, <c>\par</c>/<c>\line</c> a line break.
    /// </summary>
    public static string RtfText(string rtf)
    {
        var b = new StringBuilder();
        // skip holds the brace depth at which an ignored group began. Text is appended only while
        // depth < skip. int.MaxValue means nothing is being skipped.
        int skip = int.MaxValue;
        int depth = 0;
        for (int i = 0; i < rtf.Length; i++)
        {
            char c = rtf[i];
            if (c == '{')
            {
                depth++;
                continue;
            }
            if (c == '}')
            {
                // Closing the group that started the skip ends it. Because the comparison uses the
                // depth before the decrement, a nested group inside a skipped one does not end the
                // skip early.
                if (depth-- <= skip)
                {
                    skip = int.MaxValue;
                }
                // Depth reaching zero means the outer {\rtf1 group has closed, so nothing after it
                // is text. Without a wrapper, a stray '}' at depth 0 also stops the read.
                if (depth > 0)
                {
                    continue;
                }
                break;
            }
            switch (c)
            {
                // A trailing backslash at the very end of the string is dropped rather than read
                // past the end.
                case '\\' when ++i >= rtf.Length:
                    i = rtf.Length;
                    continue;
                // A \'hh escape needs two hex digits after the quote. With fewer characters left,
                // it falls through to the control-symbol arm and is ignored.
                case '\\' when rtf[i] == '\'' && i + 2 < rtf.Length:
                    if (byte.TryParse(rtf.AsSpan(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte raw) && depth < skip)
                    {
                        b.Append(Encoding.Latin1.GetString(new[] { raw }));
                    }
                    // The two hex digits are consumed even when they do not parse, so they never
                    // show up as text.
                    i += 2;
                    continue;
                case '\\' when char.IsAsciiLetter(rtf[i]):
                {
                    int start = i;
                    while (i + 1 < rtf.Length && char.IsAsciiLetter(rtf[i + 1]))
                    {
                        i++;
                    }
                    string word = rtf[start..(i + 1)];
                    int p = i + 1;
                    while (i + 1 < rtf.Length && (char.IsAsciiDigit(rtf[i + 1])
                        || (rtf[i + 1] == '-' && i + 1 == p)))
                    {
                        i++;
                    }
                    string param = rtf[p..(i + 1)];
                    if (i + 1 < rtf.Length && rtf[i + 1] == ' ')
                    {
                        i++; // The delimiter after a control word, not a space of the text.
                    }
                    // Destination groups such as the font table hold names, not text. Skipping
                    // from this depth on keeps font names like "Helvetica;" out of the result.
                    if (word is "fonttbl" or "colortbl" or "stylesheet" or "info" or "expandedcolortbl")
                    {
                        skip = Math.Min(skip, depth);
                    }
                    else if (depth < skip && word is "par" or "line")
                    {
                        b.Append('\n');
                    }
                    else if (depth < skip && word == "u" && int.TryParse(param, NumberStyles.Integer, CultureInfo.InvariantCulture, out int cp))
                    {
                        b.Append((char)(cp < 0 ? cp + 65536 : cp));
                        if (i + 1 < rtf.Length && rtf[i + 1] == '?')
                        {
                            i++; // The fallback character the \u word is followed by.
                        }
                    }
                    continue;
                }
                // An escaped backslash or brace is literal text, not group structure, so depth is
                // left untouched.
                case '\\' when rtf[i] is '\\' or '{' or '}':
                    if (depth < skip)
                    {
                        b.Append(rtf[i]);
                    }
                    continue;
                case '\\':
                    if (rtf[i] == '*')
                    {
                        skip = Math.Min(skip, depth); // An ignorable destination, whatever the control word.
                    }
                    continue;
                case '\n' or '\r':
                    continue; // Raw line breaks are not text: only the control words are.
                default:
                    if (depth < skip)
                    {
                        b.Append(c);
                    }
                    continue;
            }
        }
        // Only the first line with content is kept, so a marker name never spans lines. Text that
        // is empty or all spaces gives "".
        return b.ToString().Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
    }

    /// <summary>The built-in device that stands in for a Logic stock effect, or null when there is none.</summary>
    private static string? BuiltInFor(string name)
    {
        return name switch
        {
            "Channel EQ" or "Single EQ" or "Linear EQ" or "Silver EQ" or "Fat EQ" or "HiShlv" or "LoShlv"
                or "High Cut" or "Match EQ" or "Low Cut" or "Hi Shlv" or "Lo Shlv" or "Parametric EQ" => "eq8",
            "Compressor" or "Multipressor" => "compressor",
            "Adaptive L" or "Limiter" or "AdLimit" => "limiter",
            "Noise Gate" => "gate",
            "Gain" => "utility",
            "Spread" => "stereoimager",
            "SilverVerb" or "ChromaVerb" or "EnVerb" or "GoldVerb" or "Space D" or "PlatinumVerb" or "SpaceDesign" => "reverb",
            "Mono Delay" or "Tape Delay" or "St-Delay" or "Stereo Delay" or "Echo" or "Delay" => "delay",
            "AutoFilter" or "EVOC 20 TO" or "Spectral Gate" => "autofilter",
            "Bitcrusher" or "Distortion" or "Distort II" or "Overdrive" or "Clip Distortion" or "Phase Distortion" => "saturation",
            "Chorus" or "Ensemble" or "Microphaser" => "chorus",
            "Flanger" or "Modulation Delay" => "flanger",
            "Phaser" => "phaser",
            "Tremolo" => "autopan",
            "Pitch Shifter" or "PShft" => "pitchshifter",
            _ => null
        };
    }

    /// <summary>
    /// One plug-in slot of a channel strip: a Logic stock plug-in, or an Audio Unit with its
    /// type/subtype/manufacturer id and its saved preset (a property list), or null when none is there.
    /// </summary>
    private readonly record struct LogicPlugin(uint Slot, string Name, string Preset, bool Stock, string AuId, byte[]? State);

    /// <summary>
    /// These are matched against the plug-in's name field by exact, case-sensitive comparison. A
    /// name outside this list counts as an effect unless the slot rule in ReadChain makes it an
    /// instrument.
    /// </summary>
    private static readonly IReadOnlySet<string> StockInstruments = new HashSet<string>(StringComparer.Ordinal)
    {
        "ES1", "ES2", "ES E", "ES M", "ES P", "EFM1", "EVB3", "EVD6", "EVP88", "EXS24", "Sampler", "Quick Sampler",
        "Sculpture", "Ultrabeat", "Alchemy", "Retro Synth", "Klopfgeist", "Drum Kit", "Drum Machine"
    };

    /// <summary>Reads one package into an arrangement, noting what was set aside.</summary>
    private sealed class Reader(LogicProjectData data, string package, string fileName,
        Dictionary<string, object> info, Dictionary<string, object> meta, IReadOnlyList<PluginInfo> installed)
    {
        private readonly List<string> _warnings = [];
        /// <summary>
        /// Sorted and ordinal, so the missing-file list in the report comes out in a stable order
        /// without duplicates.
        /// </summary>
        private readonly SortedSet<string> _missing = new(StringComparer.Ordinal);
        /// <summary>
        /// Repeated issues are counted here and written as one line each with their count at the
        /// end of Run. A SortedDictionary keeps those lines in a stable order.
        /// </summary>
        private readonly SortedDictionary<string, int> _tally = new(StringComparer.Ordinal);
        private readonly List<(double Beat, double Tempo)> _tempos = [];
        /// <summary>
        /// A null value caches "not found", so a file that is absent is searched for only once per
        /// folder and name.
        /// </summary>
        private readonly Dictionary<(string Folder, string Name), string?> _resolved = [];
        private ILookup<string, string>? _mediaIndex;

        private ulong _nextClipId = 1;
        private int _clips;
        private int _notes;

        /// <summary>Tick to beat; set once the project's own origin is known, in <see cref="Run"/>.</summary>
        private double _regionOrigin = DefaultRegionOrigin;

        /// <summary>Sample rate of the project's audio; set in <see cref="Run"/>; clips are stored in samples.</summary>
        private double _sampleRate = 44100;

        public void Warn(string text)
        {
            _warnings.Add(text);
        }

        private void Count(string text)
        {
            _tally[text] = _tally.GetValueOrDefault(text) + 1;
        }

        /// <summary>Reads the whole project.</summary>
        public ImportResult Run(string name)
        {
            string producer = info.TryGetValue("LastSavedFrom", out object? producerName) && producerName is string text && text.Length > 0 ? text : "Logic Pro";
            // An untested version only gives a warning. The import still runs, and HasMagic and
            // Root are the hard checks.
            if (!LogicProjectReader.TestedVersions.Contains(data.Version))
            {
                _warnings.Add($"This project was saved by a Logic Pro version that was not tested with the import ({producer}); check the result.");
            }
            if (data.Damaged)
            {
                _warnings.Add("The project file is damaged at its end; everything before the damage was read.");
            }

            double rate = Num("SampleRate");
            if (rate > 0)
            {
                _sampleRate = rate;
            }
            else
            {
                _warnings.Add("The sample rate is not in the project metadata; 44100 Hz is assumed for audio positions.");
            }

            double bpm = ReadTempo();
            TimeSignature signature = ReadSignature();
            // The origin event replaces the default region origin. It must be read before any
            // region is converted, because RegionBeat depends on it.
            if (data.Sequences.TryGetValue((23, 8u), out LogicSequence? origins))
            {
                LogicEvent origin = origins.Parsed().FirstOrDefault(e => e.Type == 32);
                // Rows > 0 tells a real event apart from FirstOrDefault's default value when no
                // type-32 event exists.
                if (origin.Rows > 0)
                {
                    _regionOrigin = origin.Position;
                }
            }
            if (signature != TimeSignature.FourFour)
            {
                _warnings.Add($"Projects in {signature} were not available for testing: check that the regions start on the right bars.");
            }

            // A track's regions (MIDI 32, audio 36) live in the project root; the track that
            // owns one is found by its environment id: regions whose owner is not in the
            // list are left out.
            LogicSequence root = data.Root!;
            var byTrack = new Dictionary<int, List<LogicEvent>>();
            foreach (LogicEvent e in root.Parsed())
            {
                if (e.Type is 32 or 36)
                {
                    int at = TrackIndexOf(e, root);
                    if (at < 0)
                    {
                        Count("Regions that point to no track are left out");
                    }
                    else
                    {
                        if (!byTrack.TryGetValue(at, out List<LogicEvent>? list))
                        {
                            // Regions are grouped by track index and not by environment id. A
                            // region is attached to the track TrackIndexOf picked, even when
                            // several tracks share an id.
                            list = byTrack[at] = [];
                        }
                        list.Add(e);
                    }
                }
            }
            var tracks = new List<TrackModel>();
            var returns = new List<TrackModel>();
            MasterModel master = new(0, 0);
            ulong nextTrackId = 1;
            for (int at = 0; at < root.Tracks.Count; at++)
            {
                byte[] entry = root.Tracks[at];
                byte[]? env = data.Environment.GetValueOrDefault(LogicProjectData.U32(entry, 8));
                // A row of type 3, or one whose second field is zero, is the master and not a
                // track. If several rows match, the last one with an environment entry wins.
                if (LogicProjectData.U16(entry, 0) == 3 || LogicProjectData.U16(entry, 2) == 0)
                {
                    if (env != null)
                    {
                        master = ReadMaster(env);
                    }
                    continue;
                }
                // The id is counted only for real tracks, so the ids run 1, 2, 3… without gaps
                // left by the master row.
                TrackModel track = ReadTrack(env, nextTrackId, at, byTrack.GetValueOrDefault(at) ?? []);
                nextTrackId++;
                (track.Type == TrackType.Return ? returns : tracks).Add(track);
            }
            tracks.AddRange(returns); // Returns go after the audio and MIDI tracks.

            var markerList = ReadMarkers();
            // A tempo map is built only when at least two points actually differ in tempo. A
            // single tempo, or several equal ones, stays a plain BPM.
            IReadOnlyList<(double Beat, double Tempo)>? changes = _tempos.Count >= 2 && _tempos.Any(p => Math.Abs(p.Tempo - _tempos[0].Tempo) > 1e-9)
                ? _tempos
                : null;
            TempoMapModel tempoMap = changes == null ? TempoMapModel.Empty :
                new TempoMapModel(true, [.. changes.Take(4096).Select((p, k) => new TempoMapPoint((ulong)(k + 1), p.Beat, p.Tempo))], (ulong)Math.Min(changes.Count, 4096) + 1);
            var (rootNote, scale) = ReadKey();
            Project project = new(bpm, signature, ReadCycle(), [.. tracks], master, nextTrackId)
            {
                TempoMap = tempoMap,
                NextClipId = _nextClipId,
                Markers = markerList,
                NextMarkerId = (ulong)markerList.Count + 1,
            };
            var scene = new SceneModel(1, "1");
            project = project with { Scenes = [scene], NextSceneId = 2, RootNote = rootNote, Scale = scale };
            // Automation is only counted, across every class-23 sequence, so the report can say
            // how much was dropped.
            int automation = data.Sequences.Values.Where(q => q.Class == 23)
                .Sum(q => q.Parsed().Count(e => e.Type is >= 80 and <= 87));
            if (automation > 0)
            {
                _warnings.Add($"{automation} automation points are not carried over.");
            }
            _warnings.Add("Not read from the file yet, so not carried over: track mute and solo, muted regions, region loops, region gain and transpose, sends and bus routing.");
            foreach (KeyValuePair<string, int> item in _tally)
            {
                // A tally entry with a count above one gets the count added, for example "Regions
                // before bar 1 are moved to bar 1 (3).".
                string line = item.Value > 1 ? $"{item.Key} ({item.Value})." : item.Key + ".";
                _warnings.Add(line);
            }
            return new ImportResult(project, new ImportReport(fileName, producer, tracks.Count, _clips, _notes,
                _missing.ToArray(), _warnings.Distinct().ToList()), name);
        }

        private double Num(string key)
        {
            // Plist numbers can arrive as long, double or float. Any other type, or a missing key,
            // reads as 0, which every caller treats as absent.
            return meta.TryGetValue(key, out object? v) ? v switch
            {
                long n => n,
                double n => n,
                float n => n,
                _ => 0.0,
            } : 0.0;
        }

        /// <summary>Tempo changes from the tempo sequence, else the metadata's tempo; 120 when there is neither.</summary>
        private double ReadTempo()
        {
            if (data.Sequences.TryGetValue((3, 0u), out LogicSequence? tempoTrack))
            {
                foreach (LogicEvent c in tempoTrack.Parsed().Where(e => e.Type == 96 && e.Rows >= 2))
                {
                    // The tempo is stored as BPM × 10000. Example: 1200000 gives 120 BPM.
                    double tempo = c.U32(1, 0) / 10000.0;
                    if (tempo > 0)
                    {
                        // Tempo points before the global origin are moved to beat 0, and the tempo
                        // is kept within 20..999.
                        _tempos.Add((Math.Max(0, (c.Ticks - GlobalOrigin) / TicksPerBeat), Math.Clamp(tempo, 20, 999)));
                    }
                }
            }
            // BeatsOver walks this list in order, so it must be sorted by beat.
            _tempos.Sort((a, b) => a.Beat.CompareTo(b.Beat));
            if (_tempos.Count == 0)
            {
                double bpm = Num("BeatsPerMinute");
                if (bpm > 0)
                {
                    _tempos.Add((0, Math.Clamp(bpm, 20, 999)));
                }
            }
            if (_tempos.Count == 0)
            {
                _warnings.Add("No tempo found in the project; 120 BPM is assumed.");
                _tempos.Add((0, 120));
            }
            return _tempos[0].Tempo;
        }

        /// <summary>Time signature: the signature sequence's first change, else the metadata's; 4/4 when neither is valid.</summary>
        private TimeSignature ReadSignature()
        {
            if (data.Sequences.TryGetValue((1, 0u), out LogicSequence? signatures))
            {
                List<LogicEvent> changes = signatures.Parsed().Where(e => e.Type == 48).ToList();
                if (changes.Count > 1)
                {
                    _warnings.Add("Time signature changes are not carried over; the first signature is used.");
                }
                if (changes.Count > 0)
                {
                    // The denominator is stored as a power of two, and pow ≤ 5 limits it to 1..32.
                    // Example: pow 3 gives 1 << 3 = 8, so 6/8.
                    int numerator = (int)changes[0].U32(0, 12);
                    byte pow = changes[0].U8(0, 11);
                    if (pow <= 5 && TimeSignature.IsValid(numerator, 1 << pow))
                        return new TimeSignature(numerator, 1 << pow);
                }
            }
            int beats = (int)Num("SongSignatureNumerator");
            int value = (int)Num("SongSignatureDenominator");
            return TimeSignature.IsValid(beats, value) ? new TimeSignature(beats, value) : TimeSignature.FourFour;
        }

        /// <summary>The song cycle from the song header, inactive; bars 1 to 5 when it holds none.</summary>
        private LoopRegion ReadCycle()
        {
            double start = LogicProjectData.U32(data.Song, 400);
            double end = LogicProjectData.U32(data.Song, 408);
            // A cycle starting before the origin, or one that is empty, is treated as unset. The
            // fallback of 0..16 beats is bars 1 to 5 in 4/4.
            return start >= GlobalOrigin && end > start
                ? new LoopRegion(false, (start - GlobalOrigin) / TicksPerBeat, (end - GlobalOrigin) / TicksPerBeat, false, false, false)
                : new LoopRegion(false, 0, 16, false, false, false);
        }

        /// <summary>The key of the project from the metadata's <c>SongKey</c> and <c>SongGenderKey</c>; C major when absent.</summary>
        private (int Root, MusicalScaleKind Scale) ReadKey()
        {
            string key = meta.TryGetValue("SongKey", out object? k) && k is string text ? text.Trim() : "C";
            // Sharps and flats written as musical symbols are turned into ASCII first. A key that
            // is not recognised falls back to C, which is 0.
            int root = key.Replace("♯", "#", StringComparison.Ordinal).Replace("♭", "b", StringComparison.Ordinal) switch
            {
                "C" => 0,
                "C#" or "Db" => 1,
                "D" => 2,
                "D#" or "Eb" => 3,
                "E" => 4,
                "F" => 5,
                "F#" or "Gb" => 6,
                "G" => 7,
                "G#" or "Ab" => 8,
                "A" => 9,
                "A#" or "Bb" => 10,
                "B" => 11,
                _ => 0
            };
            bool minor = meta.TryGetValue("SongGenderKey", out object? g) && g is string gender
                && gender.Equals("minor", StringComparison.OrdinalIgnoreCase);
            return (root, minor ? MusicalScaleKind.Minor : MusicalScaleKind.Major);
        }

        /// <summary>
        /// Markers from the marker sequences: each event's start, its length (none under one
        /// beat) and its name from the RTF text it points at; "##" in a name is its number.
        /// </summary>
        private ImmutableList<ArrangementMarker> ReadMarkers()
        {
            var markers = new List<(double Beat, double Length, string Name)>();
            foreach (LogicSequence sequence in data.Sequences.Values.Where(q => q.Class == 22))
            {
                foreach (LogicEvent marker in sequence.Parsed().Where(e => e.Type == 18 && e.Rows >= 2))
                {
                    string text = data.Texts.TryGetValue(marker.U32(1, 0), out byte[]? raw) ? MarkerText(raw) : "";
                    // The length is in ticks. Anything under one beat (960 ticks) is stored as 0,
                    // which makes it a point marker.
                    double length = marker.U32(1, 12) / TicksPerBeat;
                    markers.Add((Math.Max(0, (marker.Ticks - GlobalOrigin) / TicksPerBeat), length >= 1 ? length : 0, text));
                }
            }
            // Numbering follows the sorted position and not the file order, so "##" and "Marker n"
            // match where the marker sits on the timeline.
            return markers.OrderBy(m => m.Beat).Select((m, i) =>
            {
                string ordinal = (i + 1).ToString(CultureInfo.InvariantCulture);
                string name = m.Name.Length == 0 ? "Marker " + ordinal : m.Name.Replace("##", ordinal, StringComparison.Ordinal);
                return new ArrangementMarker((ulong)i + 1, name, m.Beat, m.Length);
            }).ToImmutableList();
        }

        /// <summary>The text of a marker: the RTF stored in its text entry.</summary>
        private static string MarkerText(byte[] raw)
        {
            int rtf = raw.AsSpan().IndexOf("{\\rtf"u8);
            // Everything before {\rtf is header bytes and is skipped. An entry with no RTF gives
            // an empty name, which later becomes "Marker n".
            return rtf < 0 ? "" : RtfText(Encoding.UTF8.GetString(raw, rtf, raw.Length - rtf));
        }

        /// <summary>
        /// Which track a region points at: the track it numbers when that one has the
        /// region's environment id, else the first track that has it.
        /// </summary>
        private int TrackIndexOf(LogicEvent e, LogicSequence root)
        {
            uint env = e.U32(1, 0);
            // The track number is stored 1-based, and 0 means none. It is used only when that
            // track has the same environment id; otherwise the first track with that id is taken.
            int i = e.U16(1, 4) - 1;
            return i >= 0 && i < root.Tracks.Count && LogicProjectData.U32(root.Tracks[i], 8) == env
                ? i
                : root.Tracks.FindIndex(t => LogicProjectData.U32(t, 8) == env);
        }

        /// <summary>A track's name, channel and colour index from its environment entry (empty when there is none).</summary>
        private static (string Name, uint Channel, int Color) Environment(byte[]? env)
        {
            if (env == null)
            {
                return ("", 0, 0);
            }
            // The name is followed by a channel field aligned to 2 bytes. Example: a 5-byte name
            // puts the channel at 160 + 6 = 166.
            ushort nameLength = LogicProjectData.U16(env, 158);
            return (LogicProjectData.Text(env, 160, nameLength),
                LogicProjectData.U16(env, 160 + (nameLength + 1) / 2 * 2), LogicProjectData.U8(env, 155));
        }

        private TrackModel ReadTrack(byte[]? env, ulong id, int index, List<LogicEvent> regions)
        {
            var (envName, channel, color) = Environment(env);
            string name = envName.Length > 0 ? envName : $"Track {index + 1}";
            var (gain, pan, layer) = Mixer(channel);
            // Having any audio region makes the track an audio track. Otherwise the strip's stack
            // position decides: 3 is MIDI and 2 is a return. With no position, MIDI regions make
            // it MIDI, and anything else is audio.
            TrackType type = regions.Any(r => r.Type == 36)
                ? TrackType.Audio
                : layer == 3 || layer < 0 && regions.Any(r => r.Type == 32)
                    ? TrackType.Midi
                    : layer == 2 ? TrackType.Return : TrackType.Audio;
            // An out-of-range colour index falls back to a palette colour picked by the track's
            // position.
            var track = new TrackModel(id, type, name, ColorOf(color, index), gain, pan, false, false, false);
            var (instrument, devices, nextDevice) = ReadChain(channel, name, type == TrackType.Midi);
            track = track with { Devices = devices, NextDeviceId = nextDevice };
            if (type == TrackType.Midi)
            {
                track = track with { Instrument = instrument ?? InstrumentModel.Synth };
            }

            var clips = new List<ClipModel>();
            foreach (LogicEvent r in regions.OrderBy(r => r.Ticks))
            {
                // A region that does not fit the track type is dropped silently, with no count.
                ClipModel? clip = type == TrackType.Audio && r.Type == 36 ? ReadAudioRegion(r)
                    : type == TrackType.Midi && r.Type == 32 ? ReadMidiRegion(r)
                    : null;
                if (clip != null)
                {
                    clips.Add(clip);
                }
            }
            // Identical regions stacked in one place are kept once.
            var unique = clips.DistinctBy(c => c is AudioClipModel a ? (a.Start, a.Length, a.FilePath, a.SourceStart) : ((double, double, string, double))(c.Start, c.Length, c.Id.ToString(CultureInfo.InvariantCulture), 0)).ToList();
            for (int i = clips.Count - unique.Count; i > 0; i--)
            {
                Count("Identical regions stacked in one place: one of each is kept");
                // Each dropped duplicate had already been counted in _clips by ReadAudioRegion, so
                // the count is undone here.
                _clips--; // Counted when it was read.
            }
            clips = unique;
            // An overlap shorter than two ticks is rounding: the earlier audio clip is cut to
            // end where the next one starts.
            for (int i = 0; i + 1 < clips.Count; i++)
            {
                double overlap = clips[i].End - clips[i + 1].Start;
                // 2 / TicksPerBeat is two ticks in beats (about 0.0021). Only audio clips are cut,
                // and longer overlaps are left as they are.
                if (overlap > 0 && overlap < 2 / TicksPerBeat)
                {
                    clips[i] = clips[i] is not AudioClipModel audio ? clips[i] : audio with
                    {
                        Length = clips[i + 1].Start - audio.Start
                    };
                }
            }

            if (track.HasClips)
            {
                track = track with { Clips = [.. clips] };
            }
            return track;
        }

        /// <summary>
        /// The master channel strip. When the environment's own strip is not marked as the
        /// master's, the first strip that is stands in for it.
        /// </summary>
        private MasterModel ReadMaster(byte[] env)
        {
            uint channel = Environment(env).Channel;
            if (Mixer(channel).Position != 4)
            {
                // Mask 71 keeps bit 64 (stack position present) and the low three bits. Equal to
                // 68 means position 4, the same test Mixer makes. Keys are 0-based, so one is
                // added to turn them into a channel number.
                uint? mate = data.Channels.Where(kv => (LogicProjectData.U8(kv.Value, 4) & 71) == 68)
                    .OrderBy(kv => kv.Key)
                    .Select(kv => (uint?)kv.Key)
                    .FirstOrDefault();
                if (mate.HasValue)
                {
                    channel = mate.Value + 1;
                }
            }
            var (gain, pan, _) = Mixer(channel);
            var (_, chain, next) = ReadChain(channel, "Master", false);
            return new MasterModel(gain, pan) { Devices = chain, NextDeviceId = next };
        }

        /// <summary>(Gain in dB, pan, stack position) of a channel strip; (0, 0, -1) when it has none.</summary>
        private (double Gain, double Pan, int Position) Mixer(uint channel)
        {
            // Channel numbers are 1-based, and 0 means the track has no strip.
            if (channel == 0 || !data.Channels.TryGetValue(channel - 1, out byte[]? mixer))
            {
                return (0, 0, -1);
            }
            // The 32-bit field holds the fader in 8.24 fixed point, with the 0..255 byte at 85 as
            // a cross-check. When their whole parts differ, the byte is trusted. Example: 90·2^24
            // reads as 90.0.
            double fader = LogicProjectData.U32(mixer, 116) / 16777216.0;
            if ((int)fader != LogicProjectData.U8(mixer, 85))
            {
                fader = LogicProjectData.U8(mixer, 85);
            }
            byte layer = LogicProjectData.U8(mixer, 4);
            return (LogicProjectReader.VolumeDb(fader), LogicProjectReader.PanValue(LogicProjectData.U8(mixer, 89)),
                (layer & 64) != 0 ? layer & 7 : -1);
        }

        /// <summary>A region's start tick as a beat from bar 1; a region before bar 1 starts on it.</summary>
        private double RegionBeat(double ticks)
        {
            double beat = (ticks - _regionOrigin) / TicksPerBeat;
            if (beat >= 0)
            {
                return beat;
            }
            Count("Regions before bar 1 are moved to bar 1");
            return 0;
        }

        /// <summary>How many beats <paramref name="seconds"/> span from <paramref name="startBeat"/> on, through the tempo changes.</summary>
        private double BeatsOver(double startBeat, double seconds)
        {
            double beat = startBeat;
            double left = seconds;
            for (int k = 0; k < _tempos.Count && left > 0; k++)
            {
                (double from, double tempo) = _tempos[k];
                // The last tempo runs on without end, so any length of audio uses up its time
                // within the loop.
                double until = k + 1 < _tempos.Count ? _tempos[k + 1].Beat : double.PositiveInfinity;
                if (beat >= until)
                {
                    continue;
                }
                // Before the first tempo point, the span up to it is counted at that point's
                // tempo. Example: at 120 BPM, 2 s gives 4 beats.
                beat = Math.Max(beat, from);
                double span = (until - beat) * 60 / tempo;
                if (span >= left)
                {
                    return beat + left * tempo / 60 - startBeat;
                }
                beat = until;
                left -= span;
            }
            return beat - startBeat;
        }

        /// <summary>An audio region: its file, its offset into it, its length and fades.</summary>
        private AudioClipModel? ReadAudioRegion(LogicEvent e)
        {
            uint fileId = e.U32(2, 12);
            uint regionId = e.U32(2, 8);
            if (!data.AudioRegions.TryGetValue((fileId, regionId), out byte[]? region) || !data.AudioFiles.TryGetValue(fileId, out byte[]? file))
            {
                Count("Audio regions without their entry in the project file are left out");
                return null;
            }
            ushort nameLength = LogicProjectData.U16(file, 8);
            // The name is UTF-16 right after its length field. A length that would run past the
            // record gives "", and the region is then left out.
            string audioName = nameLength * 2 + 10 <= file.Length ? Encoding.Unicode.GetString(file, 10, nameLength * 2) : "";
            if (audioName.Length == 0)
            {
                Count("Audio regions without a file name are left out");
                return null;
            }
            string folder = LogicProjectData.Text(file, 10 + nameLength * 2 + 138, 256);
            // The length and offset are in samples and are turned into seconds with the project's
            // sample rate. Example: 88200 samples at 44100 Hz is 2 s.
            double samples = LogicProjectData.U64(region, 22);
            double offset = LogicProjectData.U64(region, 6);
            ushort regionNameLength = LogicProjectData.U16(region, 74);
            string regionName = LogicProjectData.Text(region, 76, regionNameLength);
            double start = RegionBeat(e.Ticks);
            double length = BeatsOver(start, samples / _sampleRate);
            // 0.0625 beats is a sixty-fourth note. Anything shorter is left out.
            if (length < 0.0625)
            {
                Count("Audio regions too short to keep are left out");
                return null;
            }
            // Fades are stored in milliseconds. The fade-out is capped so that the two fades
            // together never exceed the clip.
            double fadeIn = Math.Min(BeatsOver(start, e.U32(4, 8) / 1000.0), length);
            double fadeOut = Math.Min(BeatsOver(start, e.U32(4, 12) / 1000.0), length - fadeIn);
            if (HasStretchMap(e))
            {
                Count("Audio regions with Flex or tempo stretching play unstretched");
            }
            _clips++;
            return new AudioClipModel(_nextClipId++, regionName.Length > 0 ? regionName : Path.GetFileNameWithoutExtension(audioName),
                start, length, ResolveAudio(audioName, folder), offset / _sampleRate, 0, fadeIn, fadeOut, false, null);
        }

        private static bool HasStretchMap(LogicEvent e)
        {
            for (int row = 5; row < e.Rows; row++)
            {
                if (e.U8(row, 7) == 170)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>A MIDI region: its notes, from its own sequence.</summary>
        private MidiClipModel? ReadMidiRegion(LogicEvent e)
        {
            if (!data.Sequences.TryGetValue((23, e.U32(2, 0)), out LogicSequence? sequence))
            {
                Count("MIDI regions without their entry in the project file are left out");
                return null;
            }
            List<LogicEvent> events = sequence.Parsed().ToList();
            // A region sequence that holds tracks or regions of its own is a folder or stack, not
            // notes.
            if (sequence.Tracks.Count > 0 || events.Any(x => x.Type is 32 or 36))
            {
                Count("Folders and Track Stacks: the regions inside them are not carried over");
                return null;
            }
            // The low nibble is the MIDI channel, so every 0x9n type is a note.
            List<LogicEvent> notes = events.Where(x => (x.Type & 0xF0) == 0x90 && x.Rows >= 2).ToList();
            int controllers = events.Count(x => (x.Type & 0xF0) is 0xA0 or 0xB0 or 0xC0 or 0xD0 or 0xE0);
            if (controllers > 0)
            {
                const string skipped = "MIDI controller, pitch bend and pressure events are not carried over";
                _tally[skipped] = _tally.GetValueOrDefault(skipped) + controllers;
            }
            // A region with no stored length falls back to where its last note ends. A region with
            // no notes and no length is dropped without a count.
            double length = sequence.Length / TicksPerBeat;
            if (length < 0.0625 && notes.Count > 0)
            {
                length = notes.Max(n => (n.Ticks - GlobalOrigin + n.U32(1, 12)) / TicksPerBeat);
            }
            if (length < 0.0625)
            {
                if (notes.Count > 0)
                {
                    Count("MIDI regions without a length are left out");
                }
                return null;
            }
            var builder = ImmutableList.CreateBuilder<NoteModel>();
            foreach (LogicEvent n in notes.OrderBy(n => n.Ticks))
            {
                double at = (n.Ticks - GlobalOrigin) / TicksPerBeat;
                // Notes outside the region are dropped. Every kept note lasts at least one tick
                // and is cut at the region end.
                if (at < 0 || at >= length)
                {
                    continue;
                }
                double duration = Math.Min(Math.Max(n.U32(1, 12) / TicksPerBeat, 1 / TicksPerBeat), length - at);
                // Velocity is kept at 1 or above, because 0 would be a note-off.
                builder.Add(new NoteModel(builder.Count + 1, Math.Clamp((int)n.U8(0, 12), 0, 127), at, duration,
                    Math.Clamp((int)n.U8(0, 11), 1, 127)));
            }
            _clips++;
            _notes += builder.Count;
            string name = sequence.Name.Length > 0 ? sequence.Name : "MIDI Region";
            return new MidiClipModel(_nextClipId++, name, RegionBeat(e.Ticks), length, builder.ToImmutable(), builder.Count + 1, null);
        }

        /// <summary>
        /// Where an audio file is: in the folder the project names, in the package's or the
        /// project folder's Audio Files, or anywhere among the media folders; the expected
        /// place in the package, noted as missing, when it is nowhere.
        /// </summary>
        private string ResolveAudio(string name, string folder)
        {
            if (_resolved.TryGetValue((folder, name), out string? known))
            {
                return known ?? MissingPath(name);
            }
            string dir = Path.GetDirectoryName(package) ?? ".";
            var candidates = new List<string>();
            // A relative folder is tried inside the package's Media folder and beside the package.
            // Absolute and home-relative folders are tried after the standard Audio Files places.
            if (folder.Length > 0 && !folder.StartsWith('/') && !folder.StartsWith('~'))
            {
                candidates.Add(Path.Combine(package, "Media", folder, name));
                candidates.Add(Path.Combine(dir, folder, name));
            }
            candidates.Add(Path.Combine(package, "Media", "Audio Files", name));
            candidates.Add(Path.Combine(dir, "Audio Files", name));
            if (folder.StartsWith('/'))
            {
                candidates.Add(Path.Combine(folder, name));
            }
            else if (folder.StartsWith("~/", StringComparison.Ordinal))
            {
                candidates.Add(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), folder[2..], name));
            }
            // The media index is built only when no direct candidate exists. It matches by file
            // name alone, and the first hit wins.
            string? found = candidates.FirstOrDefault(File.Exists) ?? MediaIndex()[name].FirstOrDefault();
            _resolved[(folder, name)] = found;
            if (found != null)
            {
                return found;
            }
            string missing = MissingPath(name);
            _missing.Add(missing);
            return missing;
        }

        private string MissingPath(string name)
        {
            return Path.Combine(package, "Media", "Audio Files", name);
        }

        /// <summary>Every file in the package's and the project folder's media folders, by file name.</summary>
        private ILookup<string, string> MediaIndex()
        {
            if (_mediaIndex != null)
            {
                return _mediaIndex;
            }
            string dir = Path.GetDirectoryName(package) ?? ".";
            string[] roots = [Path.Combine(package, "Media"), Path.Combine(dir, "Audio Files"),
                Path.Combine(dir, "Samples"), Path.Combine(dir, "Bounces")];
            var files = new List<string>();
            foreach (string root in roots.Where(Directory.Exists))
            {
                try
                {
                    files.AddRange(Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // An unreadable folder does not stand in the way of the rest of the import.
                }
            }
            return _mediaIndex = files.ToLookup(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase);
        }

        private static bool Printable(byte[] b, int at, int count)
        {
            if (at + count > b.Length)
            {
                return false;
            }
            for (int k = 0; k < count; k++)
            {
                if (b[at + k] is < 32 or > 126)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>A four-character code stored in reverse byte order.</summary>
        private static string Reversed(byte[] b, int at)
        {
            // Each character is one byte read as Latin-1. Printable has already checked the bytes
            // beforehand.
            return string.Create(4, (Bytes: b, At: at), (span, s) =>
            {
                for (int k = 0; k < 4; k++)
                {
                    span[k] = (char)s.Bytes[s.At + 3 - k];
                }
            });
        }

        /// <summary>One plug-in slot's record, or null when it is not one.</summary>
        private static LogicPlugin? ParsePlugin(uint slot, byte[] b)
        {
            // The record must reach offset 144 for the code fields, and it must carry the plug-in
            // record tag.
            if (b.Length < 144 || LogicProjectData.U16(b, 10) != 4661)
            {
                return null;
            }
            string name = LogicProjectData.Text(b, 120, 12);
            if (name.Length == 0 || !Printable(b, 120, name.Length))
            {
                return null;
            }
            string preset = LogicProjectData.Text(b, 14, 64);
            // Code bytes that are not printable, or a "GAME" manufacturer code, mark a stock
            // plug-in. It keeps no AU id and no state.
            if (!Printable(b, 136, 8) || b.AsSpan(132, 4).SequenceEqual("GAME"u8))
            {
                return new LogicPlugin(slot, name, preset, true, "", null);
            }
            if (!Printable(b, 132, 12))
            {
                return null;
            }
            // The id is type/subtype/manufacturer, which is how installed plug-ins are matched.
            string auId = $"{Reversed(b, 136)}/{Reversed(b, 140)}/{Reversed(b, 132)}";
            byte[]? state = null;
            int xml = b.AsSpan(144).IndexOf("<?xml"u8);
            if (xml >= 0)
            {
                int end = b.AsSpan(144 + xml).IndexOf("</plist>"u8);
                if (end > 0)
                {
                    // end + 8 includes the eight bytes of "</plist>" itself.
                    state = b.AsSpan(144 + xml, end + 8).ToArray();
                }
            }
            return new LogicPlugin(slot, name, preset, false, auId, state);
        }

        /// <summary>
        /// A channel strip's plug-ins as an instrument (MIDI tracks only) and a device chain:
        /// stock effects become bypassed built-in devices, Audio Units the installed plug-in
        /// with the same id or name; everything else is counted as left out.
        /// </summary>
        private (InstrumentModel? Instrument, ImmutableList<DeviceModel> Devices, ulong NextDeviceId) ReadChain(uint channel, string trackName, bool midi)
        {
            InstrumentModel? instrument = null;
            var devices = ImmutableList.CreateBuilder<DeviceModel>();
            ulong next = 1;
            if (channel == 0 || !data.Plugins.TryGetValue(channel - 1, out var slots))
            {
                return (null, devices.ToImmutable(), next);
            }
            foreach (LogicPlugin plugin in slots.OrderBy(r => r.Item1).Select(r => ParsePlugin(r.Item1, r.Item2)).OfType<LogicPlugin>().ToList())
            {
                // Only the first match becomes the instrument. On a MIDI track, a stock plug-in
                // that is not a known effect in slot 2 or below is taken as an instrument too.
                bool isInstrument = midi && instrument == null && (plugin.Stock
                    ? StockInstruments.Contains(plugin.Name) || plugin.Slot <= 2 && BuiltInFor(plugin.Name) == null
                    : plugin.AuId.StartsWith("aumu/", StringComparison.Ordinal));
                // Slots 0 and 1 hold MIDI effects, unless the rule above made the plug-in the
                // instrument.
                if (plugin.Slot < 2 && !isInstrument)
                {
                    Count($"MIDI effect “{plugin.Name}” is left out");
                }
                else if (!plugin.Stock && plugin.AuId.StartsWith("aumu/", StringComparison.Ordinal) && !midi)
                {
                    Count($"Instrument “{plugin.Name}” on a track that cannot hold it is left out");
                }
                else if (plugin.Stock)
                {
                    if (isInstrument)
                    {
                        instrument = plugin.Name is "EXS24" or "Sampler" or "Quick Sampler"
                            ? new InstrumentModel("sampler", ImmutableDictionary<string, double>.Empty, null)
                            : InstrumentModel.Synth;
                        Count($"Logic instrument “{plugin.Name}” → {DeviceTypes.DefaultName(instrument.Type)} with its default sound; the notes are kept");
                    }
                    else if (StockInstruments.Contains(plugin.Name))
                    {
                        Count($"Logic instrument “{plugin.Name}” in an effect slot is left out");
                    }
                    else
                    {
                        string? type = BuiltInFor(plugin.Name);
                        BuiltInDevice? device = type == null ? null : DeviceTypes.FindBuiltIn(type);
                        if (device != null)
                        {
                            devices.Add(new DeviceModel(next++, type!, device.Name) { Bypass = true });
                            Count($"Logic effect “{plugin.Name}” → {device.Name}, bypassed: its settings are not carried over");
                        }
                        else
                        {
                            Count($"Logic effect “{plugin.Name}” has no counterpart and is left out");
                        }
                    }
                }
                else
                {
                    PluginInfo? match = installed.FirstOrDefault(p => p.Format == "au" && p.Id == plugin.AuId);
                    byte[]? state = plugin.State;
                    if (match == null)
                    {
                        match = installed.FirstOrDefault(p => p.Format is "vst3" or "clap"
                            && string.Equals(p.Name, plugin.Name, StringComparison.OrdinalIgnoreCase));
                        // A plug-in matched only by name is another format, so the AU state is not
                        // passed to it.
                        state = null;
                        if (match == null)
                        {
                            Count(isInstrument
                                ? $"Audio Unit instrument “{plugin.Name}” ({plugin.AuId}) is not installed or not scanned: the track plays through Synth"
                                : $"Audio Unit “{plugin.Name}” ({plugin.AuId}) is not installed or not scanned, so it is left out");
                            continue;
                        }
                        Count($"Audio Unit “{plugin.Name}” → {match.Format.ToUpperInvariant()} version with default settings");
                    }
                    else if (state == null)
                    {
                        Count($"Audio Unit “{plugin.Name}”: no saved state in the project, default settings");
                    }
                    if (isInstrument)
                    {
                        instrument = new InstrumentModel(match.TypeId, ImmutableDictionary<string, double>.Empty, null) { Name = match.Name, State = state };
                    }
                    else if (!match.Instrument)
                    {
                        devices.Add(new DeviceModel(next++, match.TypeId, match.Name) { State = state });
                    }
                    else
                    {
                        Count($"Instrument “{plugin.Name}” in an effect slot is left out");
                    }
                }
            }
            return (instrument, devices.ToImmutable(), next);
        }
    }
}
