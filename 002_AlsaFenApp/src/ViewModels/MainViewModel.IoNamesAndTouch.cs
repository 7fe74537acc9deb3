/*
 * A partial of the main view model covering several features: the harmony display flags, the names
 * and enabled state of audio channel pairs and MIDI ports, CV interface presets, kick sample
 * deconstruction, showing automation for touched controls, the live scene transition status, and
 * the wand boldness. SetIoPair, SetMidiNames and ApplyCvInterfacePreset write into Settings, save,
 * and then call RaiseIoNames so tracks recheck their inputs and IoNamesChanged listeners redraw.
 * The io.* and cv.* commands turn JSON arguments into calls to these same public methods, so the
 * UI and the commands share the same checks. Every adjusted control is recorded in Touched, but a
 * track's shown automation target changes only when write mode and AutomationFollowsTouched are
 * both on.
 */
using System.Globalization;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using System.Text.Json.Nodes;

namespace AlsaFen.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
	public bool HasTuning => Session.ProjectTuning is not null;
	public string KeySummary => $"{ChordSymbol.NoteName(RootNote)} {MusicalScale.DisplayName(Scale)}";
	public bool ShowChordLane
	{
		// The lane counts as shown whenever the project has chords, whatever the stored flag says,
		// so it cannot be hidden while chords exist.
		get => _showChordLane || Session.Project.Chords.Count > 0;
		set => Set(ref _showChordLane, value, nameof(ShowChordLane));
	}

	/// <summary>
	/// KeySummary, ShowChordLane, HasTuning and TuningLabel are computed, so they are raised
	/// together with Scale and ScaleMode whenever the harmony changes.
	/// </summary>
	private void RaiseHarmony()
	{
		Raise(nameof(Scale));
		Raise(nameof(ScaleMode));
		Raise(nameof(KeySummary));
		Raise(nameof(ShowChordLane));
		Raise(nameof(TuningLabel));
		Raise(nameof(HasTuning));
	}

	private void RegisterHarmonyOperations()
	{
		RegisterUiOperation("view.chordTrack", "View", "Show / Hide Chord Track", null, () =>
		{
			// While chords exist the getter forces the lane visible, so flipping the flag would
			// change nothing on screen; the user gets an explanation instead.
			if (Session.Project.Chords.Count > 0 && ShowChordLane)
			{
				InfoText = "The chord track stays visible while it has chords.";
				return;
			}
			// Toggles the stored flag, not the computed value: with no chords and the flag false,
			// the flag becomes true and the lane appears.
			ShowChordLane = !_showChordLane;
		});
		RegisterUiOperation("song.toggleScaleMode", "Song", "Scale Mode On / Off", null, () => ScaleMode = !ScaleMode);
	}

	// ----------------------------------------------------- input/output names

	public event EventHandler? IoNamesChanged;

	/// <summary>The names of the active audio device's channel pairs and of its MIDI ports.</summary>
	public AudioIoConfig? CurrentAudioIo => Settings.AudioIo.GetValueOrDefault(Settings.Audio.DeviceId ?? "");

	/// <summary>MIDI port id → alias/channel names, for the Preferences page.</summary>
	public IReadOnlyDictionary<string, MidiPortNames> MidiNames => Settings.MidiNames;

	/// <summary>
	/// Both the label and the enabled state come from CurrentAudioIo, which is null when the active
	/// device has no saved channel configuration.
	/// </summary>
	public string IoLabel(bool input, int first, int channels) => IoNames.Label(CurrentAudioIo, input, first, channels);
	public bool IoEnabled(bool input, int first, int channels) => IoNames.IsEnabled(CurrentAudioIo, input, first, channels);

	/// <summary>Renames and enables a channel pair of the active device.</summary>
	public void SetIoPair(bool input, int pair, IoPair value)
	{
		// 0x3F is 63, so there are at most 64 pairs; pair p covers channels 2p+1 and 2p+2. The cap
		// also bounds the padding loop below.
		if (pair is < 0 or > 0x3F) throw new ArgumentException("Channel pair must be 0..63.");
		// A null device id falls back to the same "" key that CurrentAudioIo looks up, so reads
		// and writes stay consistent.
		var deviceId = Settings.Audio.DeviceId ?? "";
		if (!Settings.AudioIo.TryGetValue(deviceId, out var io))
			Settings.AudioIo[deviceId] = io = new AudioIoConfig();
		// The list is padded with default pairs up to the index. Setting pair 3 on an empty list
		// adds entries 0..3, and index 3 is then replaced.
		var pairs = input ? io.Inputs : io.Outputs;
		while (pairs.Count <= pair) pairs.Add(new IoPair());
		// A new IoPair is stored rather than the caller's object, and all three names pass through
		// IoNames.Clean.
		pairs[pair] = new IoPair { Stereo = value.Stereo, MonoA = value.MonoA, MonoB = value.MonoB,
			StereoName = IoNames.Clean(value.StereoName), NameA = IoNames.Clean(value.NameA), NameB = IoNames.Clean(value.NameB) };
		// Settings are saved before listeners are notified, so anything reacting to the change
		// reads the persisted state.
		SaveSettings();
		RaiseIoNames();
	}

	/// <summary>Sets a MIDI port's alias and/or the name of one of its 16 channels.</summary>
	public void SetMidiNames(string portId, string? alias, int? channel, string? channelName)
	{
		// A null alias or a null channel leaves that part unchanged, so a caller can set only one
		// of them.
		if (string.IsNullOrWhiteSpace(portId)) throw new ArgumentException("Choose a MIDI port.");
		// The channel index is 0-based here; the io.setMidiNames handler subtracts 1 from the
		// user's 1..16, which is why the message speaks of 1..16. A null channel matches neither
		// bound and passes.
		if (channel is < 0 or > 15) throw new ArgumentException("MIDI channel must be 1..16.");
		if (!Settings.MidiNames.TryGetValue(portId, out var names))
			Settings.MidiNames[portId] = names = new MidiPortNames();
		// Any non-null alias replaces the old one, including an empty alias.
		if (alias is not null) names.Alias = IoNames.Clean(alias);
		if (channel is int c)
		{
			while (names.Channels.Count < 16) names.Channels.Add("");
			// The padding above guarantees 16 entries, so index c (0..15) exists before it is
			// written.
			names.Channels[c] = IoNames.Clean(channelName);
		}
		SaveSettings();
		RaiseIoNames();
	}

	/// <summary>Applies a CV interface preset: names and enables the current audio device's
	/// channels, sets the CV full scale, and returns the channel counts for the Preferences page.</summary>
	public CvInterfacePreset ApplyCvInterfacePreset(string id)
	{
		// An unknown id throws, and the message lists every valid preset id.
		var preset = CvInterfacePresets.Find(id)
			?? throw new ArgumentException($"No CV interface preset “{id}” ({string.Join(", ", CvInterfacePresets.All.Select(p => p.Id))}).");
		var deviceId = Settings.Audio.DeviceId ?? "";
		// Replaces the device's whole configuration, so names set earlier with SetIoPair are
		// dropped.
		Settings.AudioIo[deviceId] = new AudioIoConfig
		{
			Inputs = CvInterfacePreset.Pairs(preset.InputGroups, preset.Inputs),
			Outputs = CvInterfacePreset.Pairs(preset.OutputGroups, preset.Outputs),
		};
		// The full scale is stored in the settings and also pushed to the running engine at once,
		// so the new value applies without a restart.
		Settings.Audio.CvFullScale = preset.FullScale;
		Session.Engine.CvFullScale = preset.FullScale;
		SaveSettings();
		RaiseIoNames();
		return preset;
	}

	private void RaiseIoNames()
	{
		// Changing which channels are enabled can change which inputs a track may use, so each
		// track rechecks before listeners hear about the change.
		foreach (var track in Tracks) track.RefreshInputAvailability();
		IoNamesChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// The list position is the pair number, so it is emitted as "pair": entry 2 is channels 5/6.
	/// </summary>
	private static JsonArray PairsJson(List<IoPair> pairs)
		=> new(pairs.Select((p, i) => (JsonNode)new JsonObject
		{
			["pair"] = i,
			["stereo"] = p.Stereo,
			["monoA"] = p.MonoA,
			["monoB"] = p.MonoB,
			["stereoName"] = p.StereoName,
			["nameA"] = p.NameA,
			["nameB"] = p.NameB,
		}).ToArray());

	private void RegisterIoOperations()
	{
		// Read-only listing of every preset; the CV channel lists are copied into JSON arrays.
		Commands.Register(new CommandInfo("cv.interfacePresets", "CV Interface Presets",
			"DC-coupled audio interfaces with their CV full scale and channel layout.", [], Result: "[{ id, name, fullScale, inputs, outputs, cvInputs, cvOutputs, notes }]") { Category = "CV" },
			_ => new JsonArray(CvInterfacePresets.All.Select(p => (JsonNode)new JsonObject
			{
				["id"] = p.Id,
				["name"] = p.Name,
				["fullScale"] = p.FullScale,
				["inputs"] = p.Inputs,
				["outputs"] = p.Outputs,
				["cvInputs"] = new JsonArray(p.CvInputs.Select(c => (JsonNode)c).ToArray()),
				["cvOutputs"] = new JsonArray(p.CvOutputs.Select(c => (JsonNode)c).ToArray()),
				["notes"] = p.Notes,
			}).ToArray()));
		// Changes persisted settings and the engine's CV scale, so scripts may not run it.
		Commands.Register(new CommandInfo("cv.applyInterfacePreset", "Apply CV Interface Preset",
			"Name and lay out the current audio device's channels as a DC-coupled interface (ES-8, ES-9…) and set the CV full scale. Returns the channel counts to enable in Preferences → Audio.",
			[new("preset", CommandParamType.String, "Preset id (cv.interfacePresets).", Required: true)],
			Result: "{ inputs, outputs, cvOutputs }") { AllowInScripts = false, Category = "Settings" },
			a =>
			{
				var preset = ApplyCvInterfacePreset(a.String("preset"));
				return new JsonObject
				{
					["inputs"] = preset.Inputs,
					["outputs"] = preset.Outputs,
					["cvOutputs"] = new JsonArray(preset.CvOutputs.Select(c => (JsonNode)c).ToArray()),
				};
			});
		Commands.Register(new CommandInfo("io.config", "Input/Output Config",
			"Channel pairs of the current audio device (stereo/mono, names) and MIDI port names.", [], Result: "{ device, inputs, outputs, midi }") { Category = "Settings" },
			_ =>
			{
				// A device with no saved configuration produces empty input and output arrays
				// instead of null.
				var io = CurrentAudioIo ?? new AudioIoConfig();
				return new JsonObject
				{
					["device"] = Settings.Audio.DeviceId ?? "",
					["inputs"] = PairsJson(io.Inputs),
					["outputs"] = PairsJson(io.Outputs),
					["midi"] = new JsonObject(Settings.MidiNames.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode)new JsonObject
					{
						["alias"] = kv.Value.Alias,
						["channels"] = new JsonArray(kv.Value.Channels.Select(c => (JsonNode)c).ToArray()),
					}))),
				};
			});
		Commands.Register(new CommandInfo("io.setAudioPair", "Set Channel Pair",
			"Enable a channel pair of the current audio device as stereo and/or mono and name it.",
			[new("direction", CommandParamType.String, "input or output.", Required: true), new("pair", CommandParamType.Integer, "Pair index (0 = channels 1/2).", Required: true),
			 new("stereo", CommandParamType.Boolean, "Stereo pair enabled.", Required: false), new("monoA", CommandParamType.Boolean, "First channel as mono.", Required: false), new("monoB", CommandParamType.Boolean, "Second channel as mono.", Required: false),
			 new("stereoName", CommandParamType.String, "Name of the stereo pair.", Required: false), new("nameA", CommandParamType.String, "Name of the first channel.", Required: false), new("nameB", CommandParamType.String, "Name of the second channel.", Required: false)],
			Result: "null") { AllowInScripts = false, Category = "Settings" },
			a =>
			{
				// Lower-cased first, so "Input", "IN", "out" and similar forms are accepted;
				// anything else throws.
				var direction = a.String("direction").ToLowerInvariant();
				var input = direction is "input" or "in" ? true :
					direction is "output" or "out" ? false :
					throw new ArgumentException("direction must be input or output.");
				var pair = a.Integer("pair");
				// The pair's current values are the defaults, so omitted arguments keep what is
				// stored: passing only nameA renames channel A and leaves the stereo flags alone.
				var current = IoNames.Pair(CurrentAudioIo, input, pair);
				SetIoPair(input, pair, new IoPair
				{
					Stereo = a.Boolean("stereo", current.Stereo),
					MonoA = a.Boolean("monoA", current.MonoA),
					MonoB = a.Boolean("monoB", current.MonoB),
					StereoName = a.Has("stereoName") ? a.String("stereoName") : current.StereoName,
					NameA = a.Has("nameA") ? a.String("nameA") : current.NameA,
					NameB = a.Has("nameB") ? a.String("nameB") : current.NameB,
				});
				return null;
			});
		Commands.Register(new CommandInfo("io.setMidiNames", "Name MIDI Port",
			"Set the alias of a MIDI port and/or the name of one of its channels.",
			[new("portId", CommandParamType.String, "MIDI port id.", Required: true), new("alias", CommandParamType.String, "Port alias (empty: the device name).", Required: false),
			 new("channel", CommandParamType.Integer, "Channel 1..16 to name.", Required: false), new("name", CommandParamType.String, "Channel name.", Required: false)],
			Result: "null") { AllowInScripts = false, Category = "Settings" },
			a =>
			{
				// Converts the user's 1..16 to 0..15; channel 0 becomes -1 and SetMidiNames
				// rejects it. With a channel but no name, the name is "", which clears that
				// channel's name.
				SetMidiNames(a.String("portId"), a.Has("alias") ? a.String("alias") : null,
					a.Has("channel") ? a.Integer("channel") - 1 : null, a.Has("name") ? a.String("name") : "");
				return null;
			});
	}

	// ------------------------------------------------------ kick deconstruction

	public bool IsDeconstructingKick { get; private set; }

	/// <summary>
	/// Deconstructs the sample at <paramref name="path"/> into the track's Kick Designer and
	/// reports the outcome in the info text; Undo brings the previous kick back.
	/// </summary>
	public async System.Threading.Tasks.Task DeconstructKickAsync(ulong trackId, ulong deviceId, string path)
	{
		// Each call takes a new run number, so only the latest run clears the busy flag.
		var run = ++_kickDeconstructRun;
		// The session is captured so that a session replaced during the await can be detected
		// afterwards.
		var session = Session;
		IsDeconstructingKick = true;
		Raise(nameof(IsDeconstructingKick));
		InfoText = $"Deconstructing {Path.GetFileName(path)}…";
		var args = new JsonObject { ["trackId"] = trackId, ["path"] = path };
		// A device id of zero is left out of the arguments.
		if (deviceId != 0) args["deviceId"] = deviceId;
		try
		{
			var result = await Commands.ExecuteAsync("kick.deconstruct", args);
			// After the await, the result is dropped if the view model was disposed, the session
			// changed, or the command returned nothing.
			if (_disposed || session != Session || result is null) return;
			// "notes" is optional; when it is missing the summary is shown alone.
			var notes = result["notes"] is JsonArray n ? n.Select(x => x!.GetValue<string>()).ToList() : [];
			InfoText = $"Kick deconstructed: {result["summary"]!.GetValue<string>()}"
				+ (notes.Count > 0 ? $" — {string.Join("; ", notes)}" : "") + ". A/B plays the sample; Undo brings the previous kick back.";
		}
		catch (CommandException error)
		{
			// Only CommandException is reported in the info text; other exceptions leave the
			// method.
			if (!_disposed) InfoText = error.Message;
		}
		finally
		{
			// If run 1 finishes after run 2 has started, the counter is 2, so run 1 leaves the
			// flag set for run 2 to clear.
			if (run == _kickDeconstructRun)
			{
				IsDeconstructingKick = false;
				Raise(nameof(IsDeconstructingKick));
			}
		}
	}

	/// <summary>The Kick Designer currently shown (selected device on the selected track, else the first one).</summary>
	public DeviceBoxViewModel? ShownKickDesigner()
		=> Device.Devices.FirstOrDefault(d => d.IsKickDesigner && d.IsSelected)
			?? Device.Devices.FirstOrDefault(d => d.IsKickDesigner);

	/// <summary>Brings the selected preview sample (or <paramref name="path"/>) into the shown Kick Designer.</summary>
	public void DeconstructBrowserSample(string? path = null)
	{
		// Without an explicit path, the sample currently previewed in the browser is used.
		path ??= Browser.Preview?.Path;
		if (path is null)
		{
			InfoText = "Select a kick sample in the browser to deconstruct it into the Kick Designer.";
			return;
		}
		var kick = ShownKickDesigner();
		if (kick is null)
		{
			InfoText = "Show a track with a Kick Designer to deconstruct the sample into it.";
			return;
		}
		// The task is not awaited; progress and results reach the user through
		// IsDeconstructingKick and InfoText.
		_ = DeconstructKickAsync(kick.TrackId, kick.DeviceId, path);
	}

	/// <summary>Tunes the shown Kick Designer's tail to the project key.</summary>
	public void TuneShownKickToKey()
	{
		var kick = ShownKickDesigner();
		if (kick is not null) kick.TuneKickToKey();
		else InfoText = "Show a track with a Kick Designer to tune its tail to the key.";
	}

	// --------------------------------------------------- touch → automation

	public bool AutomationFollowsTouched
	{
		get => Settings.AutomationFollowsTouched;
		set
		{
			// An unchanged value returns early, so there is no save and no notification.
			if (Settings.AutomationFollowsTouched == value) return;
			Settings.AutomationFollowsTouched = value;
			SaveSettings();
			Raise(nameof(AutomationFollowsTouched));
		}
	}

	/// <summary>
	/// A control was adjusted: remember it, and — write mode on and following touched
	/// controls — show its automation on its track.
	/// </summary>
	public void NoteTouched(ulong trackId, AutomationTarget target)
	{
		// The control is recorded in every case, so TouchedChoices and entering write mode can use
		// it later.
		Touched.Note(trackId, target);
		if (AutomationMode && AutomationFollowsTouched)
		{
			var track = TrackById(trackId);
			// Only targets listed in the track's automation choices switch the view; other touched
			// controls stay recorded only.
			if (track is not null && IsAutomatable(trackId, target)) track.ShownTarget = target;
		}
	}

	/// <summary>
	/// Track id 0 stands for the master track.
	/// </summary>
	private TrackViewModel? TrackById(ulong trackId)
		=> trackId == 0 ? Master : Tracks.FirstOrDefault(t => t.Id == trackId);

	private bool IsAutomatable(ulong trackId, AutomationTarget target)
		=> AutomationChoices(trackId).Any(c => c.Target == target);

	/// <summary>
	/// Touched controls that are automatable: every such control across the tracks for the
	/// menu, or — with a track given — only its own (the track view's own menu).
	/// </summary>
	public IReadOnlyList<(ulong TrackId, AutomationTarget Target, string Title)> TouchedChoices(ulong? trackId = null)
	{
		var result = new List<(ulong, AutomationTarget, string)>();
		foreach (var (id, target) in Touched.Items)
		{
			// With a track given, touched controls on other tracks are skipped.
			if (trackId is not null && id != trackId.Value) continue;
			var track = TrackById(id);
			if (track is null || !IsAutomatable(id, target)) continue;
			var name = AutomationTargetName(id, target);
			// Titles get a "Track: " prefix only in the cross-track list, where the track would
			// otherwise be ambiguous.
			result.Add((id, target, trackId is null ? track.Name + ": " + name : name));
		}
		return result;
	}

	/// <summary>The main screen's write-mode view switches to the given control's automation.</summary>
	public void ShowAutomation(ulong trackId, AutomationTarget target)
	{
		var track = TrackById(trackId);
		if (track is null) return;
		// Write mode is switched on and the track selected before the target is set, so the switch
		// lands on a visible, selected track.
		AutomationMode = true;
		Session.SelectTrack(trackId);
		track.ShownTarget = target;
	}

	/// <summary>Shows the first touched automatable control; false when not touched yet.</summary>
	public bool ShowLastTouchedAutomation()
	{
		// The first entry follows the order of Touched.Items and has already been filtered to
		// automatable controls on existing tracks.
		var items = TouchedChoices();
		if (items.Count == 0)
		{
			InfoText = "Move a control first: its automation opens here.";
			return false;
		}
		ShowAutomation(items[0].TrackId, items[0].Target);
		return true;
	}

	/// <summary>Entering write mode opens what was touched since the mark.</summary>
	private void ShowTouchedOnEnteringAutomation()
	{
		// The items are taken before the mode check, so they are consumed whether or not they end
		// up shown.
		var drained = Touched.TakeSinceMark();
		if (!AutomationMode || !AutomationFollowsTouched) return;
		foreach (var (id, target) in drained)
		{
			var track = TrackById(id);
			if (track is not null && IsAutomatable(id, target)) track.ShownTarget = target;
		}
	}
	// ----------------------------------------------------------- live transitions

	/// <summary>The pending live transition, shown in the status bar.</summary>
	public string LiveTransitionText
	{
		get => _liveTransitionText;
		private set => Set(ref _liveTransitionText, value, nameof(LiveTransitionText));
	}
	/// <summary>
	/// Read from the session; RefreshLiveTransition raises it whenever the transition text changes.
	/// </summary>
	public bool TransitionHold => Session.TransitionHold;

	private void RegisterLiveTransitionOperations()
		=> RegisterUiOperation("scene.toggleTransitionHold", "Session", "Transition Hold On / Off", null,
			() => Execute("scene.transitionHold", new JsonObject { ["on"] = !Session.TransitionHold }));

	/// <summary>Refreshes the pending-transition text and, when the transition note changed,
	/// the info text.</summary>
	internal void RefreshLiveTransition()
	{
		// The text is empty when no transition is pending; the note is tracked separately in
		// _liveTransitionNote.
		var pending = Session.LiveTransition;
		var text = pending is null ? "" : LiveTransitionSummary(pending);
		var note = Session.LiveTransitionNote;
		var noteChanged = note != _liveTransitionNote;
		_liveTransitionNote = note;
		// With unchanged text, a new note reaches the info text only while nothing is pending, so
		// it does not cover the pending summary.
		if (text == _liveTransitionText)
		{
			if (noteChanged && note is not null && text.Length == 0) InfoText = note;
			return;
		}
		// Example: a pending launch clears while the note changes to a new message. The text goes
		// from the summary to "", so it is updated, TransitionHold is raised, and the info text
		// shows the note.
		LiveTransitionText = text;
		Raise(nameof(TransitionHold));
		if (text.Length > 0)
		{
			InfoText = text;
			return;
		}
		if (noteChanged && note is not null) InfoText = note;
	}

	internal string LiveTransitionSummary(DawSession.LiveTransitionStatus t)
	{
		// The boundary in beats is converted to a bar number using the project's time signature.
		var bar = MusicalPosition.FromBeats(t.Boundary, Session.Project.TimeSignature).Bar;
		var what = t.Style == SceneTransitionStyle.Off ? "Launch" : LiveTransitions.Title(t.Style);
		// Held takes precedence over running; a transition that is neither held nor running shows
		// " — waiting".
		var state = t.Held ? " — held (release to launch)" : t.Running ? "" : " — waiting";
		var note = t.Note is null ? "" : " · " + t.Note;
		// The invariant culture keeps the bar number's formatting independent of the user's
		// locale.
		return string.Create(CultureInfo.InvariantCulture, $"{what} into “{t.SceneName}” · bar {bar}{state}{note}");
	}

	// ----------------------------------------------------------------- wand

	/// <summary>How far the magic wand reaches, clamped to 0..1.</summary>
	public double WandBoldness => Math.Clamp(Settings.MagicWand.Boldness, 0, 1);
}
