/*
 * Exports a project model as a zipped DAWproject archive. `Write` runs a `Writer` that builds the
 * `project.xml` tree and, while doing so, collects referenced audio files, saved device states and
 * warnings. The archive is then filled with that document, a metadata entry, the collected audio
 * and the state blobs. Element ids come from one shared counter. Channel and parameter ids must be
 * registered before automation lanes look them up, so `Build` emits the structure before the
 * arrangement. Built-in devices are written under `ProductPrefix`, and plugin devices keep their
 * own product id.
 */
using System.IO.Compression;
using System.Xml.Linq;
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;

namespace AlsaFen.Core.Interchange;

/// <summary>Writes a <see cref="Project"/> as a DAWproject (.dawproject).</summary>
public static class DawProjectWriter
{
	/// <summary>
	/// Summary returned to the caller. The counts come from the writer's counters and media map,
	/// and Warnings holds each distinct message once.
	/// </summary>
	public sealed record Result(int Tracks, int Clips, int AudioFiles, IReadOnlyList<string> Warnings);

	/// <summary>
	/// What this is not allowed to claim: GAS devices are our own, and no other DAW knows
	/// their parameter names — we say so rather than pretending they round-trip elsewhere.
	/// </summary>
	public const string ProductPrefix = "gasmusicstudio.";

	/// <summary>
	/// `sampleInfo` is called once per audio clip with the clip's file path; a null result makes
	/// the clip fall back to stereo, 48 kHz and a duration computed from the project tempo.
	/// </summary>
	public static Result Write(Project project, string path, string appVersion,
		Func<string, SampleInfo?> sampleInfo)
	{
		// `Build` must run before the archive is written, because it fills `Media` and `States`,
		// which the loops below copy into the zip.
		var writer = new Writer(project, sampleInfo);
		var document = writer.Build(appVersion);

		// The archive is written to a sibling `.tmp` file and moved over `path` only after the
		// using block has closed the zip and the stream, so a failure part-way leaves any existing
		// file at `path` untouched.
		var tmp = path + ".tmp";
		using (var stream = File.Create(tmp))
		{
			using var zip = new ZipArchive(stream, ZipArchiveMode.Create);

			void Entry(string name, Action<Stream> write)
			{
				// Each entry stream is disposed before the next `CreateEntry`; a create-mode
				// ZipArchive allows only one open entry at a time.
				using var entry = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
				write(entry);
			}

			Entry("project.xml", s => document.Save(s));

			Entry("metadata.xml", s => new XDocument(new XElement("MetaData",
				new XElement("Title", Path.GetFileNameWithoutExtension(path)),
				new XElement("Comment", "Exported by GAS Music Studio " + appVersion))).Save(s));

			// Audio is stored uncompressed, while the XML and state entries use Optimal
			// compression. A source that has vanished since `Build` is reported and skipped, even
			// though the XML may already reference its entry name.
			foreach (var (source, entryName) in writer.Media)
			{
				if (!File.Exists(source))
				{
					writer.Warnings.Add("Missing audio file not included: " + source);
					continue;
				}
				using var entry = zip.CreateEntry(entryName, CompressionLevel.NoCompression).Open();
				using var file = File.OpenRead(source);
				file.CopyTo(entry);
			}

			foreach (var (name, bytes) in writer.States)
				Entry(name, s => s.Write(bytes));
		}

		// Overwrite lets a re-export replace an earlier file at the same path.
		File.Move(tmp, path, overwrite: true);

		// The Warnings list is read only now, because the media loop above can still add to it.
		return new Result(writer.TrackCount, writer.ClipCount, writer.Media.Count,
			[.. writer.Warnings.Distinct()]);
	}

	/// <summary>
	/// Formats a number with the round-trip "R" format in the invariant culture, so 0.5 is written
	/// as "0.5" even where the locale uses a decimal comma, and the value reads back exactly.
	/// </summary>
	public static string F(double v) => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

	// ------------------------------------------------------------------ writer

	private sealed class Writer
	{
		/// <summary>
		/// The writer holds mutable export state and is used for one `Build` call only; ids, media
		/// names and state paths depend on the order of the calls it makes.
		/// </summary>
		private readonly Project _project;
		private readonly Func<string, SampleInfo?> _sampleInfo;

		/// <summary>
		/// Source of every "idN" value, so ids run id0, id1, id2… in the order `Id()` is called.
		/// </summary>
		private int _nextId;
		public readonly List<string> Warnings = [];
		/// <summary>
		/// Maps each source audio path to its archive entry name, compared ordinally, so paths
		/// differing only in case get separate entries.
		/// </summary>
		public readonly Dictionary<string, string> Media = new(StringComparer.Ordinal);
		/// <summary>
		/// Plugin and device state blobs, written to the archive in insertion order; the count also
		/// numbers their file names.
		/// </summary>
		public readonly List<(string Name, byte[] Bytes)> States = [];
		public int TrackCount, ClipCount;

		/// <summary>
		/// Track and channel ids are allocated up front in `Build`, which lets a channel point at a
		/// group or return channel that is emitted later.
		/// </summary>
		private readonly Dictionary<ulong, string> _trackIds = [];
		private readonly Dictionary<ulong, string> _channelIds = [];
		/// <summary>
		/// Keys are (track id, "volume" | "pan" | "send:&lt;return id&gt;"), and the master uses
		/// track key 0. Channels fill this map, and `Points` reads it to target automation.
		/// </summary>
		private readonly Dictionary<(ulong Track, string Param), string> _parameterIds = [];
		private string _masterChannel = "";

		public Writer(Project project, Func<string, SampleInfo?> sampleInfo)
		{
			_project = project;
			_sampleInfo = sampleInfo;
		}

		private string Id() => "id" + _nextId++.ToString(System.Globalization.CultureInfo.InvariantCulture);

		// -------------------------------------------------------------- build

		public XDocument Build(string appVersion)
		{
			// Every id must exist before anything references it.
			foreach (var track in _project.Tracks)
			{
				// Every track, including tracks nested in groups, gets a track id and a channel id
				// here, before any element that can reference them is built.
				_trackIds[track.Id] = Id();
				_channelIds[track.Id] = Id();
			}
			_masterChannel = Id();

			var structure = new XElement("Structure");
			// Only tracks without a parent group go in at the top; `TrackElement` recurses into
			// group children, so each nested track appears under its group.
			foreach (var track in _project.Tracks.Where(t => _project.ParentGroup(t) is null))
				structure.Add(TrackElement(track));
			// The master channel is added after all tracks, and its id was already reserved for
			// the channels that route to it.
			structure.Add(MasterChannel());

			// Unlike the structure, lanes are written for every track flat, nested ones included.
			// Automation needs the parameter ids registered while the structure was built, so this
			// must come after it.
			var lanes = new XElement("Lanes", new XAttribute("timeUnit", "beats"), new XAttribute("id", Id()));
			foreach (var track in _project.Tracks)
				lanes.Add(TrackLanes(track));
			var masterAutomation = MasterAutomation();
			if (masterAutomation != null)
				lanes.Add(masterAutomation);

			var arrangement = new XElement("Arrangement", new XAttribute("id", Id()), lanes);
			if (_project.Markers.Count > 0)
				arrangement.Add(new XElement("Markers",
					new XAttribute("id", Id()), new XAttribute("timeUnit", "beats"),
					_project.Markers.Select(m => new XElement("Marker",
						new XAttribute("time", F(m.Start)), new XAttribute("name", m.Name)))));

			// The automated tempo is an arrangement fact: it lays out bar positions, so it is
			// written only when the map is enabled and has points.
			if (_project.TempoMap is { Enabled: true, Points.Count: > 0 } automated)
				arrangement.Add(new XElement("TempoAutomation",
					new XAttribute("id", Id()), new XAttribute("timeUnit", "beats"), new XAttribute("unit", "bpm"),
					new XElement("Target", new XAttribute("parameter", TempoId)),
					automated.Points.Select(p => new XElement("RealPoint",
						new XAttribute("time", F(p.Beat)), new XAttribute("value", F(p.Bpm)),
						new XAttribute("interpolation", p.Shape == TempoShape.Step ? "hold" : "linear")))));

			// Session clips are grouped by scene. A track contributes a slot only if it has a clip
			// for that scene, and clip types `ClipElement` cannot write yield no slot.
			var scenes = new XElement("Scenes");
			foreach (var scene in _project.Scenes)
			{
				var clips = new XElement("Lanes", new XAttribute("id", Id()));
				foreach (var track in _project.Tracks
					.Where(t => t.SessionClips.ContainsKey(scene.Id)))
				{
					var cell = track.SessionClips[scene.Id];
					// Session clips are written with a loop region covering their full length.
					var element = ClipElement(cell.Clip, loop: cell.Loop);
					if (element != null)
						clips.Add(new XElement("ClipSlot", new XAttribute("id", Id()),
							new XAttribute("track", _trackIds[track.Id]),
							new XAttribute("hasStop", "true"), element));
				}
				scenes.Add(new XElement("Scene", new XAttribute("id", Id()),
					new XAttribute("name", scene.Name), clips));
			}

			// The Transport tempo reuses `TempoId`, so an automation lane written above and this
			// parameter share the same id.
			return new XDocument(new XDeclaration("1.0", "UTF-8", null),
				new XElement("Project", new XAttribute("version", "1.0"),
					new XElement("Application",
						new XAttribute("name", "GAS Music Studio"), new XAttribute("version", appVersion)),
					new XElement("Transport",
						new XElement("Tempo", new XAttribute("id", TempoId), new XAttribute("name", "Tempo"),
							new XAttribute("unit", "bpm"), new XAttribute("min", "20"), new XAttribute("max", "999"),
							new XAttribute("value", F(_project.Tempo))),
						new XElement("TimeSignature", new XAttribute("id", Id()),
							new XAttribute("numerator", _project.TimeSignature.Numerator),
							new XAttribute("denominator", _project.TimeSignature.Denominator))),
					structure, arrangement, scenes));
		}

		/// <summary>
		/// Allocated lazily on first use, so the tempo parameter has exactly one id whether the
		/// tempo automation or the Transport asks for it first.
		/// </summary>
		private string? _tempoId;
		private string TempoId => _tempoId ??= Id();

		// -------------------------------------------------------------- tracks

		private XElement TrackElement(TrackModel t)
		{
			// Counted once per emitted track, nested tracks included, through the recursion below.
			TrackCount++;
			var contentType = t.Type switch
			{
				TrackType.Midi => "notes",
				TrackType.Group => "tracks",
				_ => "audio",
			};

			var element = new XElement("Track",
				new XAttribute("id", _trackIds[t.Id]), new XAttribute("name", t.Name),
				new XAttribute("color", t.Color), new XAttribute("contentType", contentType),
				new XAttribute("loaded", "true"),
				ChannelElement(t));

			// Children are the tracks whose output is this group, excluding the group itself, so a
			// group that outputs to itself does not recurse forever.
			if (t.IsGroup)
				foreach (var child in _project.Tracks.Where(c => c.Output == t.Id && c.Id != t.Id))
					element.Add(TrackElement(child));

			return element;
		}

		private XElement ChannelElement(TrackModel t)
		{
			// An output of ulong.MaxValue means no destination attribute. Otherwise the channel
			// goes to the group's channel if the output is a group track, and to the master
			// channel in every other case, including an output id that matches no track.
			var destination = t.Output != ulong.MaxValue
				? _project.FindTrack(t.Output) is { IsGroup: true } group ? _channelIds[group.Id] : _masterChannel
				: null;

			var channel = new XElement("Channel",
				new XAttribute("id", _channelIds[t.Id]),
				new XAttribute("role", t.Type == TrackType.Return ? "effect" : t.Type == TrackType.Group ? "submix" : "regular"),
				new XAttribute("audioChannels", "2"),
				new XAttribute("solo", t.Solo ? "true" : "false"));
			if (destination != null)
				channel.Add(new XAttribute("destination", destination));

			channel.Add(Devices(t.Id, t.Instrument, t.Devices, t.Name));

			channel.Add(new XElement("Mute", new XAttribute("id", Id()), new XAttribute("name", "Mute"),
				new XAttribute("value", t.Mute ? "true" : "false")));
			// Pan -1..1 is mapped to 0..1: hard left -1 gives 0, centre 0 gives 0.5, hard right 1
			// gives 1.
			channel.Add(Real("Pan", PanId(t.Id), "normalized", 0, 1, (t.Pan + 1) / 2));

			var sends = new XElement("Sends");
			// Every return except the track itself is considered as a send target.
			foreach (var @return in _project.Returns.Where(r => r.Id != t.Id))
			{
				var db = t.SendDb(@return.Id);
				// A send at or below -70 dB is left out unless it has an automation lane; for
				// example, -80 dB with no lane is skipped, while -80 dB with a lane is kept so the
				// lane has a parameter to target.
				if (db <= -70 && t.FindLane(AutomationTarget.Send(@return.Id)) == null)
					continue;
				var id = Id();
				// This id is registered so a send automation lane for this return can find it; the
				// Send element itself takes a different fresh id.
				_parameterIds[(t.Id, "send:" + @return.Id.ToString(System.Globalization.CultureInfo.InvariantCulture))] = id;
				sends.Add(new XElement("Send", new XAttribute("id", Id()),
					new XAttribute("destination", _channelIds[@return.Id]),
					new XAttribute("type", @return.PreFader ? "pre" : "post"),
					Real("Volume", id, "linear", 0, 2, Decibels.ToGain(db))));
			}
			if (sends.HasElements)
				channel.Add(sends);

			// The volume id is created here on first use and later looked up by volume automation
			// for this track.
			channel.Add(Real("Volume", VolumeId(t.Id), "linear", 0, 2, Decibels.ToGain(t.VolumeDb)));
			return channel;
		}

		private XElement MasterChannel()
		{
			var channel = new XElement("Channel",
				new XAttribute("id", _masterChannel), new XAttribute("name", "Master"),
				new XAttribute("role", "master"), new XAttribute("audioChannels", "2"));
			// The master uses key 0 for its parameters and has no instrument.
			channel.Add(Devices(0UL, null, _project.Master.Devices, "Master"));
			channel.Add(Real("Pan", PanId(0UL), "normalized", 0, 1, (_project.Master.Pan + 1) / 2));
			channel.Add(Real("Volume", VolumeId(0UL), "linear", 0, 2,
				Decibels.ToGain(_project.Master.VolumeDb)));
			return channel;
		}

		/// <summary>
		/// Returns the same id on every call for a track, creating it the first time; `PanId` works
		/// the same way.
		/// </summary>
		private string VolumeId(ulong track) =>
			_parameterIds.TryGetValue((track, "volume"), out var id) ? id : _parameterIds[(track, "volume")] = Id();

		private string PanId(ulong track) =>
			_parameterIds.TryGetValue((track, "pan"), out var id) ? id : _parameterIds[(track, "pan")] = Id();

		/// <summary>
		/// The stored value is clamped to [min, max], so a volume whose gain is above 2 is written
		/// as 2.
		/// </summary>
		private static XElement Real(string element, string id, string unit, double min, double max, double value) =>
			new(element, new XAttribute("id", id), new XAttribute("name", element),
				new XAttribute("unit", unit), new XAttribute("min", F(min)), new XAttribute("max", F(max)),
				new XAttribute("value", F(Math.Clamp(value, min, max))));

		private XElement Devices(ulong trackId, InstrumentModel? instrument, IEnumerable<DeviceModel> devices,
			string trackName)
		{
			var result = new XElement("Devices");
			var all = devices.ToList();
			// Device order is MIDI effects first (noteFX), then the instrument, then every other
			// device as audioFX.
			foreach (var device in all.Where(d => DeviceTypes.FindBuiltIn(d.Type)?.Category == DeviceCategory.MidiEffect))
				result.Add(Device(device.Type, device.Name, device.Params, device.State, "noteFX",
					enabled: !device.Bypass, trackName));

			if (instrument != null)
			{
				// The instrument is always marked enabled, because the instrument model carries no
				// bypass flag here.
				var element = Device(instrument.Type, instrument.DisplayName, instrument.Params, instrument.State,
					"instrument", enabled: true, trackName);
				// If a track has both a sample and pads, the second "comment" attribute replaces
				// the first. SetAttributeValue is used because XElement.Add with an existing
				// attribute name throws. Keep this in mind before editing.
				if (instrument.SamplePath is { } sample)
					element.Add(new XAttribute("comment", "sample: " + MediaEntry(sample)));
				if (instrument.PadSamples.Count > 0)
					element.SetAttributeValue("comment",
						"pads: " + string.Join(";", instrument.PadSamples.Select(p => $"{p.Key}={MediaEntry(p.Value)}")));
				result.Add(element);
			}

			foreach (var device in all.Except(all.Where(d =>
				DeviceTypes.FindBuiltIn(d.Type)?.Category == DeviceCategory.MidiEffect)))
				result.Add(Device(device.Type, device.Name, device.Params, device.State, "audioFX",
					enabled: !device.Bypass, trackName));

			return result;
		}

		private XElement Device(string type, string name, IReadOnlyDictionary<string, double> values,
			byte[]? state, string role, bool enabled, string trackName)
		{
			// A real plugin is named by its own product id, so it round-trips; the GAS devices
			// live under ours.
			var format = DeviceTypes.PluginFormat(type);
			// The On/Off element is shared by both branches and reflects bypass state.
			var on = new XElement("Enabled", new XAttribute("id", Id()), new XAttribute("name", "On/Off"),
				new XAttribute("value", enabled ? "true" : "false"));

			if (format != null)
			{
				// The product id is the text after the first '|'; with no '|', IndexOf gives -1,
				// so the whole type string is used.
				var productId = type[(type.IndexOf('|') + 1)..];
				// VST3 state is wrapped by `Vst3Preset.Write` before storing, while AU and other
				// plugin formats store the raw bytes.
				var (stateElement, extension, stateBytes) = format switch
				{
					"vst3" => ("Vst3Plugin", ".vstpreset", state is not null ? Vst3Preset.Write(productId, state) : null),
					"au" => ("AuPlugin", ".aupreset", state),
					_ => ("ClapPlugin", ".clap-preset", state),
				};

				var element = new XElement(stateElement,
					new XAttribute("id", Id()), new XAttribute("name", name), new XAttribute("deviceName", name),
					new XAttribute("deviceRole", role), new XAttribute("deviceID", productId),
					new XAttribute("loaded", "true"), on);

				if (stateBytes is { Length: > 0 })
				{
					// The file name is numbered from the current state count with three digits;
					// for example, the first state of a device named "Lead Synth" becomes
					// "plugins/001-Lead_Synth.vstpreset".
					var statePath = $"plugins/{States.Count + 1:000}-{Safe(name)}{extension}";
					States.Add((statePath, stateBytes));
					element.Add(new XElement("State", new XAttribute("path", statePath)));
				}
				// Plugin devices return here, so their parameter values are not written as a
				// Parameters list.
				return element;
			}

			XElement core;
			switch (type)
			{
				case "eq8":
					core = new XElement("Equalizer",
						new XAttribute("id", Id()), new XAttribute("name", name),
						new XAttribute("deviceName", "Parametric EQ"), new XAttribute("deviceRole", "audioFX"),
						new XAttribute("deviceID", ProductPrefix + type), on);

					// 0=HP48 1=HP12 2=LowShelf 3=Bell 4=Notch 5=HighShelf 6=LP12 7=LP48.

					var bands = new[] { (0, 30.0, false), (2, 100.0, true), (3, 250.0, true),
					                    (3, 600.0, true), (3, 1500.0, true), (3, 3500.0, true),
					                    (5, 8000.0, true), (7, 18000.0, false) };
					// Each of the eight bands reads b{n}_type, b{n}_freq, b{n}_gain, b{n}_q and
					// b{n}_on, and falls back to the table row when a key is missing.
					for (var n = 1; n <= 8; n++)
					{
						var (defaultType, defaultHz, defaultOn) = bands[n - 1];
						// The stored type is rounded to an index, so 2.6 becomes 3, a bell.
						var t = (int)Math.Round(values.TryGetValue($"b{n}_type", out var tv) ? tv : defaultType);
						// Indices 0 and 7 are the steep filters, written with order 8; the gentler
						// pass filters and the shelves use order 2. Index 3 and any out-of-range
						// value become a bell.
						var (family, order) = t switch
						{
							0 => ("highPass", 8),
							1 => ("highPass", 2),
							2 => ("lowShelf", 2),
							4 => ("notch", 2),
							5 => ("highShelf", 2),
							6 => ("lowPass", 2),
							7 => ("lowPass", 8),
							_ => ("bell", 2),
						};
						core.Add(new XElement("Band",
							new XAttribute("type", family), new XAttribute("order", order),
							new XElement("Freq", new XAttribute("id", Id()), new XAttribute("unit", "hertz"),
								new XAttribute("value", Param($"b{n}_freq", defaultHz))),
							new XElement("Gain", new XAttribute("id", Id()), new XAttribute("unit", "decibel"),
								new XAttribute("value", Param($"b{n}_gain", 0))),
							new XElement("Q", new XAttribute("id", Id()), new XAttribute("unit", "linear"),
								new XAttribute("value", Param($"b{n}_q", 0.71))),
							new XElement("Enabled", new XAttribute("id", Id()),
								new XAttribute("value", (values.TryGetValue($"b{n}_on", out var bv)
									? bv >= 0.5 : defaultOn) ? "true" : "false"))));
					}
					core.Add(new XElement("OutputGain", new XAttribute("id", Id()), new XAttribute("unit", "decibel"),
						new XAttribute("value", Param("output", 0))));
					break;

				case "compressor":
					core = new XElement("Compressor",
						new XAttribute("id", Id()), new XAttribute("name", name),
						new XAttribute("deviceName", "Compressor"), new XAttribute("deviceRole", "audioFX"),
						new XAttribute("deviceID", ProductPrefix + type), on,
						Unit("Attack", "seconds", (values.TryGetValue("attack", out var atk) ? atk : 10) / 1000),
						Unit("Release", "seconds", (values.TryGetValue("release", out var rel) ? rel : 120) / 1000),
						Unit("Ratio", "linear", values.TryGetValue("ratio", out var rat) ? rat : 4),
						Unit("Threshold", "decibel", values.TryGetValue("threshold", out var th) ? th : -18),
						Unit("OutputGain", "decibel", (values.TryGetValue("makeup", out var mk) ? mk : 0) +
							(values.TryGetValue("output", out var op) ? op : 0)),
						new XElement("AutoMakeup", new XAttribute("id", Id()),
							new XAttribute("value", values.TryGetValue("auto_makeup", out var am) && am >= 0.5 ? "true" : "false")));
					break;

				case "gate":
					core = new XElement("NoiseGate",
						new XAttribute("id", Id()), new XAttribute("name", name),
						new XAttribute("deviceName", "Gate"), new XAttribute("deviceRole", "audioFX"),
						new XAttribute("deviceID", ProductPrefix + type), on,
						Unit("Attack", "seconds", (values.TryGetValue("attack", out var at) ? at : 0.1) / 1000),
						Unit("Release", "seconds", (values.TryGetValue("release", out var r2) ? r2 : 150) / 1000),
						Unit("Threshold", "decibel", values.TryGetValue("threshold", out var gt) ? gt : -40),
						Unit("Range", "decibel", values.TryGetValue("floor", out var gf) ? gf : -80));
					break;

				case "limiter":
					core = new XElement("Limiter",
						new XAttribute("id", Id()), new XAttribute("name", name),
						new XAttribute("deviceName", "Limiter"), new XAttribute("deviceRole", "audioFX"),
						new XAttribute("deviceID", ProductPrefix + type), on,
						Unit("InputGain", "decibel", values.TryGetValue("gain", out var lg) ? lg : 0),
						Unit("Threshold", "decibel", values.TryGetValue("ceiling", out var lc) ? lc : -0.3),
						Unit("Release", "seconds", (values.TryGetValue("release", out var lr) ? lr : 50) / 1000));
					break;

				default:
					core = new XElement("BuiltinDevice",
						new XAttribute("id", Id()), new XAttribute("name", name),
						new XAttribute("deviceName", DeviceTypes.FindBuiltIn(type)?.Name ?? type),
						new XAttribute("deviceRole", role), new XAttribute("deviceID", ProductPrefix + type), on);
					// The instruments synth, sampler and drumrack are expected to be
					// product-specific and raise no warning; any other known built-in type does. A
					// type that `FindBuiltIn` does not know also gets no warning.
					var isGasDevice = type == "synth" || type == "sampler" || type == "drumrack";
					if (!isGasDevice && DeviceTypes.FindBuiltIn(type) != null)
						Warnings.Add(trackName + ": " + name + " is exported as a GAS Music Studio device " +
							"(other DAWs will not load it).");
					break;
			}

			// For every non-plugin device, including the mapped EQ, compressor, gate and limiter,
			// all raw values are also listed by their own names.
			if (values.Count > 0)
				core.Add(new XElement("Parameters", values.Select(v => new XElement("RealParameter",
					new XAttribute("id", Id()), new XAttribute("name", v.Key), new XAttribute("unit", "linear"),
					new XAttribute("value", F(v.Value))))));

			// Built-in device state is stored as a ".state" blob, numbered in the same sequence as
			// plugin presets.
			if (state is { Length: > 0 } && format == null)
			{
				var path = $"plugins/{States.Count + 1:000}-{Safe(name)}.state";
				States.Add((path, state));
				core.Add(new XElement("State", new XAttribute("path", path)));
			}
			return core;

			string Param(string id, double fallback) => F(values.TryGetValue(id, out var v) ? v : fallback);
		}

		private XElement Unit(string element, string unit, double value) =>
			new(element, new XAttribute("id", Id()), new XAttribute("name", element),
				new XAttribute("unit", unit), new XAttribute("value", F(value)));

		/// <summary>
		/// Keeps letters, digits, '-' and '_' and turns everything else into '_'; for example,
		/// "Bass EQ #2" becomes "Bass_EQ__2".
		/// </summary>
		private static string Safe(string name) =>
			new(name.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());

		/// <summary>
		/// The same source path always gets the same entry name. A different source with the same
		/// file name gets a numbered suffix; for example, "/a/kick.wav" maps to "audio/kick.wav",
		/// and then "/b/kick.wav" maps to "audio/kick-2.wav".
		/// </summary>
		private string MediaEntry(string source)
		{
			if (Media.TryGetValue(source, out var existing))
				return existing;
			var file = Path.GetFileName(source);
			var entry = "audio/" + file;
			var n = 2;
			while (Media.ContainsValue(entry))
				entry = $"audio/{Path.GetFileNameWithoutExtension(file)}-{n++}{Path.GetExtension(file)}";
			Media[source] = entry;
			return entry;
		}

		// ------------------------------------------------------ arrangement

		private XElement TrackLanes(TrackModel t)
		{
			var lanes = new XElement("Lanes",
				new XAttribute("id", Id()), new XAttribute("track", _trackIds[t.Id]));

			var clips = new XElement("Clips", new XAttribute("id", Id()));
			foreach (var clip in t.Clips)
			{
				var element = ClipElement(clip, loop: false);
				if (element != null)
					clips.Add(element);
			}
			// An empty Clips element is left out, but the track's Lanes element is always written.
			if (clips.HasElements)
				lanes.Add(clips);

			foreach (var lane in t.Automation)
			{
				var points = Points(t.Id, lane);
				if (points != null)
					lanes.Add(points);
			}
			return lanes;
		}

		private XElement? MasterAutomation()
		{
			// Master lanes that cannot be exported return null and are dropped; if none remain, no
			// Lanes element is added at all.
			var lanes = _project.Master.Automation.Select(l => Points(0UL, l))
				.OfType<XElement>().ToList();
			return lanes.Count == 0 ? null : new XElement("Lanes",
				new XAttribute("id", Id()), lanes);
		}

		private XElement? Points(ulong trackId, AutomationLane lane)
		{
			var key = lane.Target.Kind switch
			{
				AutomationKind.Volume => "volume",
				AutomationKind.Pan => "pan",
				AutomationKind.Send => "send:" + lane.Target.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
				_ => null,
			};
			// Only volume, pan and send lanes are exported, and only when a matching parameter id
			// was registered while the channel was written.
			if (key == null || !_parameterIds.TryGetValue((trackId, key), out var parameter))
			{
				Warnings.Add("Automation of " + lane.Target +
					" is not exported (only volume, pan and sends).");
				return null;
			}

			var isPan = lane.Target.Kind == AutomationKind.Pan;
			var unit = isPan ? "normalized" : "linear";
			// Pan points use the same -1..1 to 0..1 mapping as the channel. Volume and send points
			// are converted from decibels to gain. Unlike `Real`, these point values are not
			// clamped.
			Func<double, double> convert = isPan ? v => (v + 1) / 2 : v => Decibels.ToGain(v);

			return new XElement("Points",
				new XAttribute("id", Id()), new XAttribute("unit", unit),
				new XElement("Target", new XAttribute("parameter", parameter)),
				lane.Points.Select(p => new XElement("RealPoint",
					new XAttribute("time", F(p.Beat)), new XAttribute("value", F(convert(p.Value))),
					new XAttribute("interpolation", "linear"))));
		}

		private XElement? ClipElement(ClipModel clip, bool loop)
		{
			// The counter is raised before the type check, so it includes clips that return null
			// below.
			ClipCount++;

			var element = new XElement("Clip",
				new XAttribute("time", F(clip.Start)), new XAttribute("duration", F(clip.Length)),
				new XAttribute("playStart", "0"), new XAttribute("name", clip.Name));
			if (clip.Color is { } color)
				element.Add(new XAttribute("color", color));
			if (!clip.Enabled)
				element.Add(new XAttribute("enable", "false"));
			if (loop)
			{
				element.Add(new XAttribute("loopStart", "0"));
				element.Add(new XAttribute("loopEnd", F(clip.Length)));
			}

			switch (clip)
			{
				case MidiClipModel midi:
					element.Add(new XElement("Notes", new XAttribute("id", Id()),
						midi.AudibleNoteModels().Select(n => new XElement("Note",
							new XAttribute("time", F(n.StartBeats - midi.Start)),
							new XAttribute("duration", F(n.Duration)),
							new XAttribute("channel", n.Note.Channel),
							new XAttribute("key", n.Note.Pitch),
							new XAttribute("vel", F(n.Note.PreciseVelocity / 127)),
							new XAttribute("rel", F(0.5))))));
					break;

				case AudioClipModel audio:
					// Fade attributes are added only when at least one fade is non-zero, and then
					// both fades are written in beats.
					if (audio.FadeIn > 0 || audio.FadeOut > 0)
					{
						element.Add(new XAttribute("fadeTimeUnit", "beats"));
						element.Add(new XAttribute("fadeInTime", F(audio.FadeIn)));
						element.Add(new XAttribute("fadeOutTime", F(audio.FadeOut)));
					}

					var info = _sampleInfo(audio.FilePath);
					var warps = new XElement("Warps",
						new XAttribute("id", Id()), new XAttribute("timeUnit", "beats"),
						new XAttribute("contentTimeUnit", "seconds"),
						new XElement("Audio",
							new XAttribute("id", Id()),
							new XAttribute("channels", info?.Channels ?? 2),
							new XAttribute("sampleRate", info?.SampleRate ?? 48_000),
							new XAttribute("duration", F(info?.Duration ?? audio.SourceSpanSeconds(_project.Tempo))),
							new XAttribute("algorithm", audio.Repitch ? "repitch" : "stretch"),
							new XElement("File", new XAttribute("path", MediaEntry(audio.FilePath)))));

					// Warped clips copy their beat-to-seconds markers. Unwarped clips get two
					// markers that map clip beat 0 to SourceStart and clip length to SourceStart
					// plus the source span at the project tempo.
					if (audio.IsWarped)
						foreach (var m in audio.WarpMarkers)
							warps.Add(new XElement("Warp",
								new XAttribute("time", F(m.Beat)), new XAttribute("contentTime", F(m.Seconds))));
					else
					{
						warps.Add(new XElement("Warp",
							new XAttribute("time", "0"), new XAttribute("contentTime", F(audio.SourceStart))));
						warps.Add(new XElement("Warp", new XAttribute("time", F(audio.Length)),
							new XAttribute("contentTime",
								F(audio.SourceStart + audio.SourceSpanSeconds(_project.Tempo)))));
					}

					// Gain within 0.01 dB of zero counts as unity and raises no warning.
					if (Math.Abs(audio.GainDb) > 0.01)
						Warnings.Add("Clip gain of “" + audio.Name + "” is not part of DAWproject and is left out.");
					if (audio.Reverse)
						Warnings.Add("Reversed clip “" + audio.Name + "” is exported forwards.");

					element.Add(warps);
					break;

				default:
					return null;
			}

			return element;
		}
	}
}
