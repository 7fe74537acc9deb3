/*
 * Registers the KeyStep command set on the shared command registry, with every handler closing
 * over one session and reading its state when called. Connection, sync and knob commands change
 * session flags and reply with the current status. Device setting commands convert names and
 * values to id/index pairs before sending, and use the session's settings cache for the catalog
 * and for export. Pattern commands edit local copies held by the session; these reach the device
 * only through keystep.writeSequence. Clip commands convert between those local copies and DAW
 * clips.
 */
using System.Runtime.InteropServices;
using AlsaFen.Core.KeyStep;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
	/// <summary>
	/// Handlers capture the session rather than values taken at registration time, so each call
	/// sees whatever connection, cache and pattern state the session holds at that moment.
	/// </summary>
	static void RegisterKeyStep(CommandRegistry r, DawSession s)
	{
		// Declared once and reused by most sequence and clip commands. Its Json type lets callers
		// pass either the "bank-pattern" text or a plain integer slot; PatternIndex turns it into
		// the index used as the local copy key.
		CommandParameter Pattern = Param("pattern", CommandParamType.Json,
			"Pattern slot: \"bank-pattern\" (\"1-1\"…\"4-16\") or 0..63.", true);

		// Connection
		r.Register(new CommandInfo("keystep.status", "KeyStep Status",
				"Connection of the Arturia KeyStep 37 mk2.", [], "{ enabled, connected, port, inputId, outputId, busy, status, otherTab, sync, followTransport, knobs, knobDevice: { trackId, deviceId, type, assigned } | null }"),
			_ => KeyStepStatus(s));
		r.Register(new CommandInfo("keystep.detect", "Detect KeyStep", "Look for the KeyStep 37 mk2 MIDI port now.", [],
				"{ enabled, connected, port, … }") { AllowInScripts = false },
			_ =>
			{
				// The status is built after the forced scan, so the reply reflects the outcome of
				// this scan.
				s.ScanKeyStep(force: true);
				return KeyStepStatus(s);
			});
		r.Register(new CommandInfo("keystep.setEnabled", "KeyStep Integration",
				"Turn the KeyStep integration on or off (off releases its port).",
				new[] { Param("enabled", CommandParamType.Boolean, "Enabled.", true) }, "null")
			{ AllowInScripts = false },
			a => { s.KeyStep.Enabled = a.Boolean("enabled"); s.ScanKeyStep(force: true); return KeyStepStatus(s); });
		r.Register(new CommandInfo("keystep.setSync", "KeyStep Sync",
				"MIDI Clock between the DAW and the KeyStep: off, lead (the DAW sends clock, Start/Stop and "
					+ "Song Position to the KeyStep) or follow (the DAW takes the tempo from the KeyStep's clock). "
					+ "transport: Start/Stop from the KeyStep drive the transport.",
				new[]
				{
					Param("mode", CommandParamType.String, "off, lead or follow.", false),
					Param("transport", CommandParamType.Boolean, "Start/Continue/Stop from the KeyStep start and stop the transport.", false),
				}, "{ … , sync, followTransport }") { AllowInScripts = false },
			a =>
			{
				// Both arguments are optional and each is applied only when present, so a call
				// with neither just returns the status.
				if (a.Has("mode"))
				{
					// Enum.TryParse also accepts numeric text, so "7" would parse to an undeclared
					// value; IsDefined rejects that. Case is ignored, so "LEAD" is accepted.
					if (!Enum.TryParse<KeyStepSyncMode>(a.String("mode"), ignoreCase: true, out var mode)
						|| !Enum.IsDefined(mode))
						throw new ArgumentException("mode must be off, lead or follow.");
					// The mode is assigned only after validation. A bad mode throws before the
					// transport flag is touched, so neither setting changes.
					s.KeyStepSync = mode;
				}
				if (a.Has("transport")) s.KeyStepFollowTransport = a.Boolean("transport");
				return KeyStepStatus(s);
			});
		r.Register(new CommandInfo("keystep.setKnobs", "KeyStep Knobs",
				"Knobs 1–4 of Banks A–D control parameters 1–16 of the first device on the selected track, or of the "
					+ "Macro Rack assigned with controller.assignRack (their CCs then do not reach the tracks).",
				new[] { Param("enabled", CommandParamType.Boolean, "Enabled.", true) }, "{ … , knobs }")
			{ AllowInScripts = false },
			a => { s.KeyStepKnobs = a.Boolean("enabled"); return KeyStepStatus(s); });

		// Device settings
		r.Register(new CommandInfo("keystep.listSettings", "KeyStep Settings Catalog",
				"Every device setting with its section, choices or range and the last value read from or sent to the device.", [],
				"[{ id, key, name, section, options?, min?, max?, step?, unit?, index?, value? }]"),
			_ => new System.Text.Json.Nodes.JsonArray(KeyStepParameters.Global
				.Select(p => (System.Text.Json.Nodes.JsonNode)ParamJson(p,
					s.KeyStep.Settings.TryGetValue(p.Id, out var v) ? v : null)).ToArray()));
		r.RegisterAsync(new CommandInfo("keystep.readSettings", "Read KeyStep Settings",
				"Read all device settings from the KeyStep.", [], "{ key: value }", Undoable: false) { AllowInScripts = false },
			async _ => SettingsJson(await s.KeyStep.ReadSettingsAsync()));
		r.RegisterAsync(new CommandInfo("keystep.setSetting", "Set KeyStep Setting",
				"Send one device setting to the KeyStep (it is stored at once).",
				new[]
				{
					Param("name", CommandParamType.String, "Setting key (e.g. midi.outputChannel) or device id.", true),
					Param("value", CommandParamType.Json, "Choice text, number in the setting's unit, or index.", true),
				}, "{ key: value }", Undoable: false) { AllowInScripts = false },
			async a =>
			{
				// The name and value are resolved and checked before anything is sent. The reply
				// echoes the setting's key with its formatted value, not the raw index.
				var (p, index) = GlobalValue(a.String("name")!, a.Json("value"));
				await s.KeyStep.WriteSettingsAsync(new Dictionary<int, int> { [p.Id] = index });
				return new System.Text.Json.Nodes.JsonObject { [p.Key] = p.Format(index) };
			});
		r.RegisterAsync(new CommandInfo("keystep.writeSettings", "Write KeyStep Settings",
				"Send several device settings to the KeyStep.",
				new[] { Param("settings", CommandParamType.Json, "{ key: value } as in keystep.setSetting.", true) }, "{ key: value }", Undoable: false)
			{ AllowInScripts = false },
			async a =>
			{
				// Only a JSON object is accepted; an array or scalar is rejected before any
				// conversion.
				if (a.Json("settings") is not System.Text.Json.Nodes.JsonObject o) throw new ArgumentException("settings must be an object.");
				// GlobalValue runs twice per entry, once for the id and once for the index.
				// ToDictionary throws on a repeated id, for example a key and its numeric id
				// naming the same setting. Every entry is converted before the single write, so
				// one bad entry aborts the whole batch.
				var values = o.ToDictionary(kv => GlobalValue(kv.Key, kv.Value!).Item1.Id, kv => GlobalValue(kv.Key, kv.Value!).Item2);
				await s.KeyStep.WriteSettingsAsync(values);
				// The reply is built from the converted id/index pairs rather than from the
				// caller's original text.
				return SettingsJson(values);
			});
		r.Register(new CommandInfo("keystep.exportSettings", "Export KeyStep Settings",
				"Save the settings last read from the KeyStep as a MIDI Control Center device settings file (.keystep2_ds).",
				new[] { Param("path", CommandParamType.String, "File path.", true) }, "null") { AllowInScripts = false },
			a =>
			{
				var values = s.KeyStep.Settings;
				// An empty cache means no settings are known yet, so no file is written rather
				// than an empty one.
				if (values.Count == 0) throw new InvalidOperationException("Read the KeyStep settings first.");
				File.WriteAllText(a.String("path")!, KeyStepFiles.WriteSettings(values));
				return null;
			});
		r.RegisterAsync(new CommandInfo("keystep.importSettings", "Import KeyStep Settings",
				"Send a MIDI Control Center device settings file (.keystep2_ds) to the KeyStep.",
				new[] { Param("path", CommandParamType.String, "File path.", true) }, "{ key: value }", Undoable: false) { AllowInScripts = false },
			async a =>
			{
				// The whole file is parsed before sending, so a parse failure sends nothing to the
				// device.
				var values = KeyStepFiles.ReadSettings(await File.ReadAllTextAsync(a.String("path")!));
				await s.KeyStep.WriteSettingsAsync(values);
				return SettingsJson(values);
			});

		// Sequences
		r.RegisterAsync(new CommandInfo("keystep.readSequence", "Read KeyStep Sequence",
				"Read one sequencer pattern (steps and settings) from the KeyStep.",
				new[] { Pattern }, "pattern", Undoable: false) { AllowInScripts = false },
			async a => { var index = PatternIndex(a); return PatternJson(index, await s.KeyStep.ReadPatternAsync(index)); });
		r.RegisterAsync(new CommandInfo("keystep.writeSequence", "Write KeyStep Sequence",
				"Send the local copy of a pattern to the KeyStep (overwrites the pattern on the device).",
				new[] { Pattern }, "pattern", Undoable: false) { AllowInScripts = false },
			async a =>
			{
				var index = PatternIndex(a);
				// Unlike the edit commands, this does not fall back to an initial pattern; sending
				// requires an existing local copy.
				var p = s.KeyStep.Pattern(index) ?? throw new InvalidOperationException(
					$"Pattern {KeyStepFiles.Slot(index)} has no local copy: read it or edit it first.");
				await s.KeyStep.WritePatternAsync(index, p);
				return PatternJson(index, p);
			});
		r.Register(new CommandInfo("keystep.getSequence", "Get KeyStep Sequence",
				"The local copy of a pattern (null if neither read nor edited).", new[] { Pattern }, "pattern | null"),
			a =>
			{
				var index = PatternIndex(a);
				// A slot that has never been read or edited gives null rather than an initial
				// pattern.
				return s.KeyStep.Pattern(index) is KeyStepPattern p ? PatternJson(index, p) : null;
			});
		r.Register(new CommandInfo("keystep.setStep", "Set KeyStep Step",
				"Set the notes of one step in the local copy of a pattern (up to 8).",
				new[]
				{
					Pattern,
					Param("step", CommandParamType.Integer, "Step 0..63.", true),
					Param("notes", CommandParamType.Json,
						"[{ pitch, velocity?, length? }]; length in half steps (2 = one step).", true),
				}, "pattern"),
			a =>
			{
				var index = PatternIndex(a);
				// With no local copy, editing starts from an initial pattern, so the first edit of
				// a slot creates its copy.
				var p = s.KeyStep.Pattern(index) ?? KeyStepPattern.Init();
				var notes = (a.Json("notes") as System.Text.Json.Nodes.JsonArray
					?? throw new ArgumentException("notes must be an array."))
					.Select(n =>
					{
						// Only pitch is required. Velocity defaults to 100 and length to 2 half
						// steps, one step. For example, { "pitch": 60 } becomes note 60, velocity
						// 100, length 2.
						var pitch = n?["pitch"]?.GetValue<int>()
							?? throw new ArgumentException("Each note needs a pitch.");
						return new KeyStepNote(pitch,
							n?["velocity"]?.GetValue<int>() ?? 100,
							n?["length"]?.GetValue<int>() ?? 2);
					}).ToList();
				// All notes are built and range checked before the pattern is changed, so invalid
				// input leaves an existing local copy as it was.
				if (notes.Any(n => n.Pitch is < 0 or > 127 || n.Velocity is < 1 or > 127 || n.Length is < 1 or > 128))
					throw new ArgumentException("Pitch 0..127, velocity 1..127, length 1..128 half steps.");
				// An empty array passes both checks.
				if (notes.Count > 8)
					throw new ArgumentException("A KeyStep step holds at most 8 notes.");
				p.SetNotes(a.Integer("step"), notes);
				// Storing the pattern back is what keeps a copy freshly created by Init; without
				// it, the first edit of a slot would be lost.
				s.KeyStep.SetPattern(index, p);
				return PatternJson(index, p);
			});
		r.Register(new CommandInfo("keystep.setSequenceParam", "Set KeyStep Sequence Setting",
				"Set a setting (tempo, length, gate, scale, chord…) in the local copy of a pattern.",
				new[]
				{
					Pattern,
					Param("name", CommandParamType.String, "Pattern setting key (tempo, swing, timeDivision, gate, spice, length, root, scale, chord.*, bankMsb, bankLsb, program, userScale.0…11).", true),
					Param("value", CommandParamType.Json, "Choice text, number or index.", true),
				}, "pattern"),
			a =>
			{
				var index = PatternIndex(a);
				// The setting name is resolved first, so an unknown name throws without creating a
				// local copy.
				var p = KeyStepParameters.FindPattern(a.String("name")!)
					?? throw new ArgumentException($"Unknown pattern setting “{a.String("name")}”.");
				var pattern = s.KeyStep.Pattern(index) ?? KeyStepPattern.Init();
				// ValueIndex turns the choice text, number or index into the stored index for this
				// setting.
				pattern.Settings[p.Id] = ValueIndex(p, a.Json("value"));
				s.KeyStep.SetPattern(index, pattern);
				return PatternJson(index, pattern);
			});
		r.Register(new CommandInfo("keystep.clearSequence", "Clear KeyStep Sequence",
				"Remove all notes from the local copy of a pattern (settings stay).", new[] { Pattern }, "pattern"),
			a =>
			{
				var index = PatternIndex(a);
				var p = s.KeyStep.Pattern(index) ?? KeyStepPattern.Init();
				// Only the steps are cleared; the pattern's settings dictionary is kept.
				p.ClearSteps();
				s.KeyStep.SetPattern(index, p);
				return PatternJson(index, p);
			});
		r.Register(new CommandInfo("keystep.saveSequences", "Save KeyStep Sequences",
				"Save local pattern copies to a .kspattern file.",
				new[]
				{
					Param("path", CommandParamType.String, "File path.", true),
					Param("patterns", CommandParamType.IntegerList, "Pattern indexes 0..63; default all local copies.", false),
				}, "{ count }") { AllowInScripts = false },
			a =>
			{
				// Without the argument, all 64 slots 0..63 are considered. An argument that reads
				// as null becomes an empty list, which ends in the "No pattern to save" error.
				var indexes = a.Has("patterns") ? a.IntegerList("patterns") ?? [] : Enumerable.Range(0, 64);
				// Slots without a local copy are dropped silently, so asking for slots 0 and 5
				// with only slot 5 stored saves one pattern.
				var list = indexes.Select(i => (index: i, full: s.KeyStep.Pattern(i))).Where(x => x.full is not null)
					.Select(x => (x.index, x.full!)).ToList();
				if (list.Count == 0) throw new InvalidOperationException("No pattern to save: read or edit one first.");
				File.WriteAllText(a.String("path")!, KeyStepFiles.WritePatterns(list));
				return new System.Text.Json.Nodes.JsonObject { ["count"] = list.Count };
			});
		r.Register(new CommandInfo("keystep.loadSequences", "Load KeyStep Sequences",
				"Load a .kspattern file into the local copies (not sent until keystep.writeSequence).",
				new[]
				{
					Param("path", CommandParamType.String, "File path.", true),
					Param("pattern", CommandParamType.Json, "Load a single-pattern file into this slot instead of its own.", false),
				}, "{ patterns: [slot] }") { AllowInScripts = false },
			a =>
			{
				var list = KeyStepFiles.ReadPatterns(File.ReadAllText(a.String("path")!));
				// The slot override applies only when the file holds exactly one pattern. With
				// several, the pattern argument is ignored and each keeps its own slot.
				if (a.Has("pattern") && list.Count == 1) list[0] = (PatternIndex(a), list[0].Item2);
				// Loaded patterns replace existing local copies in the same slots; nothing is sent
				// to the device.
				foreach (var (index, p) in list) s.KeyStep.SetPattern(index, p);
				return new System.Text.Json.Nodes.JsonObject
				{
					["patterns"] = new System.Text.Json.Nodes.JsonArray(list.Select(x => (System.Text.Json.Nodes.JsonNode)KeyStepFiles.Slot(x.Item1)).ToArray()),
				};
			});

		// Clip bridge
		r.Register(new CommandInfo("keystep.sequenceToClip", "KeyStep Sequence to Clip",
				"Create a MIDI clip from the local copy of a pattern: in a Session slot (sceneId) or in the Arrangement at start.",
				new[] { Pattern, TrackIdParam, Param("sceneId", CommandParamType.Integer, "Session scene; omit for the Arrangement.", false),
					Param("start", CommandParamType.Number, "Arrangement beat (default 0).", false) },
				"{ trackId, clipId }", true),
			a =>
			{
				var index = PatternIndex(a);
				var p = s.KeyStep.Pattern(index) ?? throw new InvalidOperationException(
					$"Pattern {KeyStepFiles.Slot(index)} has no local copy: read it first.");
				// Without sceneId the clip goes to the Arrangement, starting at beat 0 unless
				// start is given. The clip is named after the pattern's slot text.
				var (track, clip) = s.KeyStepPatternToClip(p, a.Id("trackId"),
					a.Has("sceneId") ? a.Id("sceneId") : null, a.Number("start", 0), $"KeyStep {KeyStepFiles.Slot(index)}");
				return new System.Text.Json.Nodes.JsonObject { ["trackId"] = track, ["clipId"] = clip };
			});
		r.Register(new CommandInfo("keystep.clipToSequence", "Clip to KeyStep Sequence",
				"Fill the local copy of a pattern from a MIDI clip (steps quantized to the pattern's Time Division, up to 64 steps and 8 notes per step).",
				new[] { TrackIdParam, ClipIdParam, Pattern }, "pattern"),
			a =>
			{
				var index = PatternIndex(a);
				// The current local copy, which may be null, is passed to the conversion, and the
				// result replaces that slot's copy.
				var p = s.KeyStepClipToPattern(a.Id("trackId"), a.Id("clipId"), s.KeyStep.Pattern(index));
				s.KeyStep.SetPattern(index, p);
				return PatternJson(index, p);
			});

		// Live state
		r.Register(new CommandInfo("keystep.liveState", "KeyStep Live State",
				"What the KeyStep plays now: sounding notes, transport, clock tempo and the arpeggio seen in its output.", [],
				"{ running, clockTempo, sounding, arp: { direction, octaves, cycle, division, gate } }"),
			_ =>
			{
				var v = s.KeyStepLive;
				// The arpeggio analysis is recomputed from the live state on each call.
				var arp = v.Analyze(DawSession.KeyStepClock, 4);
				return new System.Text.Json.Nodes.JsonObject
				{
					["running"] = v.Running,
					["clockTempo"] = v.ClockTempo,
					["sounding"] = new System.Text.Json.Nodes.JsonArray(v.Sounding.Order().Select(n => (System.Text.Json.Nodes.JsonNode)n).ToArray()),
					["arp"] = new System.Text.Json.Nodes.JsonObject
					{
						["direction"] = arp.Direction.ToString(),
						["octaves"] = arp.Octaves,
						["division"] = arp.Division,
						["gate"] = arp.Gate,
						["cycle"] = new System.Text.Json.Nodes.JsonArray(arp.Cycle.Select(n => (System.Text.Json.Nodes.JsonNode)n).ToArray()),
					},
				};
			});
	}

	/// <summary>
	/// Builds one catalog entry. A setting with options lists its choices. Otherwise a non-raw
	/// setting lists min, max, step and unit, and a raw setting without options lists neither.
	/// </summary>
	static System.Text.Json.Nodes.JsonObject ParamJson(KeyStepParam p, int? index)
	{
		var o = new System.Text.Json.Nodes.JsonObject { ["id"] = p.Id, ["key"] = p.Key, ["name"] = p.Name, ["section"] = p.Section };
		if (p.Options is not null) o["options"] = new System.Text.Json.Nodes.JsonArray(p.Options.Select(
			(string n) => (System.Text.Json.Nodes.JsonNode)n).ToArray());
		else if (!p.Raw)
		{
			o["min"] = p.Min;
			o["max"] = p.Max;
			o["step"] = p.Step;
			o["unit"] = p.Unit;
		}
		if (p.Unlabeled) o["unlabeled"] = true;
		// Index and value appear only when an index is known; the catalog passes null for settings
		// not in the cache, so those entries have neither.
		if (index is { } i) { o["index"] = i; o["value"] = p.Format(i); }
		return o;
	}
}
