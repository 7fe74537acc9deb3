/*
 * Hosts named JavaScript contexts (the "Console" slot or plain .js files from one folder), exposes
 * them as script.* commands, and feeds them transport, track, selection, timer and MIDI events.
 * The dictionaries of running contexts, last started source and last error are all keyed by the
 * same name, and Start, Stop and Failure keep them in step. Tick must be pumped by the owner: it
 * rescans files about once a second, diffs transport and project state into events, and advances
 * script timers. Public entry points check the owning thread, and any handler failure stops its
 * script and records the error.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core.Scripting;

/// <summary>Single-thread lifecycle for all running scripts: timers, state
/// events, file reloading and their handler registrations.</summary>
public sealed class ScriptHost : IDisposable
{
	/// <summary>
	/// Byte limit for script source and file size; Execute applies the same number to the character
	/// length of argument JSON.
	/// </summary>
	internal const int MaxSourceBytes = 65_536;
	/// <summary>
	/// Live contexts by name; ordinal keys make "a.js" and "A.js" distinct scripts.
	/// </summary>
	private readonly Dictionary<string, ScriptContext> _running = new(StringComparer.Ordinal);
	/// <summary>
	/// Text each running script was last started with; Tick compares the file against it to detect
	/// edits.
	/// </summary>
	private readonly Dictionary<string, string> _sources = new(StringComparer.Ordinal);
	/// <summary>
	/// Last failure per name, kept after the script stops so Files can report it.
	/// </summary>
	private readonly Dictionary<string, string> _errors = new(StringComparer.Ordinal);
	private readonly Queue<ScriptLog> _logs = new();
	/// <summary>
	/// Owning thread captured at construction; CheckThread rejects calls from any other thread.
	/// </summary>
	private readonly int _threadId = Environment.CurrentManagedThreadId;
	private readonly Func<double> _nowProvider;
	private readonly Stopwatch _clock = Stopwatch.StartNew();
	private readonly MusicalClock _musicalClock;
	/// <summary>
	/// Time in milliseconds of the next file scan; it starts at zero so the first Tick scans
	/// immediately.
	/// </summary>
	private double _nextScan;
	private bool _disposed;
	/// <summary>
	/// Last observed transport and project values; Tick emits an event only when the fresh value
	/// differs.
	/// </summary>
	private bool _playing;
	private double _tempo;
	private string _tracks = "";
	private string _selection = "";

	/// <summary>
	/// Uses the injected millisecond source when one was given, otherwise the host's own stopwatch.
	/// </summary>
	internal double Now => _nowProvider?.Invoke() ?? _clock.Elapsed.TotalMilliseconds;

	public ScriptHost(DawSession session, CommandRegistry commands, string directory,
		Func<double> monotonicMilliseconds = null)
	{
		Session = session;
		Commands = commands;
		DirectoryPath = Path.GetFullPath(directory);
		Settings = new ScriptSettings(DirectoryPath);
		_nowProvider = monotonicMilliseconds;
		// Snapshotting the current state here keeps the first Tick from emitting play, tempo,
		// tracks or selection events for state that already existed.
		var state = session.GetTransportState();
		_musicalClock = new MusicalClock(state);
		_playing = state.Playing;
		_tempo = state.Tempo;
		_tracks = TrackSignature();
		_selection = SelectionSignature();
		RegisterCommands();
	}

	internal DawSession Session { get; }
	internal CommandRegistry Commands { get; }
	internal ScriptSettings Settings { get; }
	public string DirectoryPath { get; }

	/// <summary>Most recent load/runtime error, for the command surface.</summary>
	public string LastError { get; private set; }

	/// <summary>Most recent directory-listing failure ("" when healthy), so the
	/// file panel can state the cause instead of an empty list.</summary>
	public string DirectoryError { get; private set; }

	public IReadOnlyList<ScriptLog> Logs => _logs.ToArray();

	/// <summary>
	/// Keys have the form "script: command", sorted; InvokeUserCommand parses this same prefix
	/// format.
	/// </summary>
	public IReadOnlyList<string> UserCommands => _running
		.SelectMany(p => p.Value.UserCommandNames.Select(n => p.Key + ": " + n))
		.Order()
		.ToArray();

	#region Commands
	private void RegisterCommands()
	{
		// An absent key is passed as null so Settings can tell "no key" from an empty key.
		Commands.Register(new CommandInfo("script.settings", "Script Settings",
			"Read/write bounded profile settings for Console or a named .js script; independent of project Undo.",
			new[]
			{
				new CommandParameter("name", CommandParamType.String, "Console or plain .js script name."),
				new CommandParameter("operation", CommandParamType.String, "get, set, remove, keys, clear."),
				new CommandParameter("key", CommandParamType.String, "Setting key (1..128 UTF-8 bytes).", false),
				new CommandParameter("value", CommandParamType.Json, "JSON value for set, including null.", false),
			},
			"get: { found, value }; keys: [string]; remove: boolean; otherwise null"),
			args => Settings.Execute(args.String("name"), args.String("operation"),
				args.Has("key") ? args.String("key") : null, args.Json("value")));
		Commands.Register(new CommandInfo("script.run", "Run JavaScript",
			"Run local sandboxed JavaScript as one undo step.",
			new[] { new CommandParameter("source", CommandParamType.String, "JavaScript source (max 64 KiB).") },
			"{ success, error }"), args => ResultJson(Run(args.String("source"))));
		Commands.Register(new CommandInfo("script.load", "Run Script File",
			"Run a .js file from the Scripts folder; reload active files on change.",
			new[] { new CommandParameter("name", CommandParamType.String, "Plain .js filename.") },
			"{ success, error }"), args => ResultJson(Load(args.String("name"))));
		Commands.Register(new CommandInfo("script.save", "Save Script",
			"Atomically save a .js file inside the Scripts folder.",
			new[]
			{
				new CommandParameter("name", CommandParamType.String, "Plain .js filename."),
				new CommandParameter("source", CommandParamType.String, "JavaScript source."),
			}, "null"), args =>
			{
				Save(args.String("name"), args.String("source"));
				return null;
			});
		Commands.Register(new CommandInfo("script.stop", "Stop Script",
			"Remove the script and all its event handlers and commands.",
			new[] { new CommandParameter("name", CommandParamType.String, "Script filename or Console.") }, "null"),
			args =>
			{
				Stop(args.String("name"));
				return null;
			});
		Commands.Register(new CommandInfo("script.command", "Run Script Command",
			"Invoke a command registered by a running script.",
			new[] { new CommandParameter("key", CommandParamType.String, "Script: command name.") }, "null"),
			args =>
			{
				InvokeUserCommand(args.String("key"));
				return null;
			});
		Commands.Register(new CommandInfo("script.files", "Script Files",
			"List local script files, running state and errors.",
			Array.Empty<CommandParameter>(), "[{ name, running, error }]"), _ => new JsonArray(
				Files().Select(f => (JsonNode)new JsonObject
				{
					["name"] = f.Name,
					["running"] = f.Running,
					["error"] = f.Error,
				}).ToArray()));
		Commands.Register(new CommandInfo("script.catalog", "Command Catalog",
			"Typed DAW command catalog, including local script capabilities.",
			Array.Empty<CommandParameter>(), "[{ name, parameters, result, scriptAllowed }]"), _ => Catalog());
		Commands.Register(new CommandInfo("script.clearLog", "Clear Script Log",
			"Clear the bounded script console history.",
			Array.Empty<CommandParameter>(), "null"), _ =>
		{
			ClearLog();
			return null;
		});
	}

	private static JsonObject ResultJson(ScriptRunResult result) => new()
	{
		["success"] = result.Success,
		["error"] = result.Error,
	};
	#endregion

	#region Files
	/// <summary>
	/// A missing folder yields an empty list with no error. Only 64 entries are taken before
	/// sorting, so with more files the chosen set depends on enumeration order, not on name order.
	/// </summary>
	public IReadOnlyList<ScriptFile> Files()
	{
		CheckThread();
		try
		{
			// Cleared on each call so a past listing failure does not outlive a successful retry.
			DirectoryError = null;
			if (!Directory.Exists(DirectoryPath)) return Array.Empty<ScriptFile>();
			return Directory.EnumerateFiles(DirectoryPath, "*.js")
				.Take(64)
				.Select(Path.GetFileName)
				.OfType<string>()
				.Order(StringComparer.Ordinal)
				.Select(n => new ScriptFile(n, _running.ContainsKey(n),
					_errors.GetValueOrDefault(n)))
				.ToArray();
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			DirectoryError = e.Message;
			return Array.Empty<ScriptFile>();
		}
	}

	/// <summary>
	/// The on-disk byte length is checked before reading, so an oversized file is rejected without
	/// loading it.
	/// </summary>
	public string Read(string name)
	{
		CheckThread();
		var path = ScriptPath(name);
		var info = new FileInfo(path);
		if (info.Length > MaxSourceBytes) throw new ArgumentException("Script exceeds 64 KiB.");
		return File.ReadAllText(path, Encoding.UTF8);
	}

	/// <summary>
	/// Writes to a sibling ".tmp" file and moves it over the target, so readers see the old or the
	/// new text, not a partial write. A running copy is not restarted here; Tick's next scan sees
	/// the new text and restarts it.
	/// </summary>
	public void Save(string name, string source)
	{
		CheckThread();
		ValidateSource(source);
		var path = ScriptPath(name);
		Directory.CreateDirectory(DirectoryPath);
		var temp = path + ".tmp";
		try
		{
			File.WriteAllText(temp, source, new UTF8Encoding(false));
			File.Move(temp, path, true);
		}
		finally { if (File.Exists(temp)) File.Delete(temp); }
		Changed?.Invoke(this, EventArgs.Empty);
	}

	private string ScriptPath(string name)
	{
		// "../a.js" fails because GetFileName yields "a.js", which differs from the input; ".x.js"
		// fails the leading-dot rule; "a.JS" passes, since the extension check ignores case.
		if (string.IsNullOrWhiteSpace(name) || name.Length > 100 || name != Path.GetFileName(name) ||
			name.Contains('/') || name.Contains('\\') ||
			!name.EndsWith(".js", StringComparison.OrdinalIgnoreCase) || name.StartsWith('.'))
			throw new ArgumentException("Use a plain filename ending in .js.");
		var path = Path.Combine(DirectoryPath, name);
		// Links are checked only when the file already exists, so Save may still create a new
		// plain file.
		if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
			throw new ArgumentException("Script links are not supported.");
		return path;
	}
	#endregion

	#region Control
	/// <summary>
	/// Read errors stop any running copy and record the failure; errors from running the script are
	/// handled inside Start.
	/// </summary>
	public ScriptRunResult Load(string name)
	{
		CheckThread();
		try { return Start(name, Read(name)); }
		catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException)
		{
			Stop(name);
			return Failure(name, e.Message);
		}
	}

	/// <summary>
	/// Console scripts share one name, so each run replaces the previous console script.
	/// </summary>
	public ScriptRunResult Run(string source) => Start("Console", source);

	private ScriptRunResult Start(string name, string source)
	{
		CheckThread();
		// Stopping first means a failed restart leaves the script stopped with its error recorded.
		// It also frees its slot: with 8 running, reloading one of them sees 7 and is allowed.
		Stop(name);
		try
		{
			ValidateSource(source);
			if (_running.Count >= 8) throw new ArgumentException("At most 8 scripts can run together.");
			// Cache the catalog synchronously before the script can ask for it.
			CatalogJson();
			var context = new ScriptContext(this, name);
			// The context is disposed if its first run throws, so it is not kept; the rethrow
			// reaches the outer handler as a failure.
			try { context.Run(source); }
			catch { context.Dispose(); throw; }
			// Registered only after a successful run, so _running never holds a context whose
			// startup failed.
			_running[name] = context;
			_sources[name] = source;
			_errors.Remove(name);
			LastError = null;
			// The new script may listen to MIDI, so the session hooks are re-evaluated.
			SyncMidiCapture();
			Log(name, "info", "Running");
			return new ScriptRunResult(true);
		}
		catch (Exception e) when (e is not OutOfMemoryException and not StackOverflowException)
		{
			return Failure(name, e.Message);
		}
	}

	/// <summary>
	/// Records the error per script and globally, logs it, and builds the failed result; callers
	/// stop the script themselves.
	/// </summary>
	private ScriptRunResult Failure(string name, string error)
	{
		_errors[name] = error;
		LastError = name + ": " + error;
		Log(name, "error", error);
		return new ScriptRunResult(false, error);
	}

	/// <summary>
	/// Changed fires only when a script was actually running, while the stored source is dropped in
	/// every case.
	/// </summary>
	public void Stop(string name)
	{
		CheckThread();
		if (_running.Remove(name, out var context))
		{
			context.Dispose();
			Changed?.Invoke(this, EventArgs.Empty);
		}
		_sources.Remove(name);
		SyncMidiCapture();
	}

	/// <summary>
	/// Key "beat.js: flash" selects the running "beat.js" and invokes "flash". A snapshot is
	/// iterated because the command may stop scripts.
	/// </summary>
	public void InvokeUserCommand(string key)
	{
		CheckThread();
		foreach (var (name, context) in _running.ToArray())
		{
			var prefix = name + ": ";
			if (!key.StartsWith(prefix, StringComparison.Ordinal)) continue;
			Call(context, () => context.InvokeCommand(key[prefix.Length..]));
			return;
		}
		throw new ArgumentException("Script command is no longer running.");
	}

	/// <summary>
	/// Messages longer than 2048 characters are cut and end with an ellipsis; the history keeps
	/// only the newest 200 entries. No thread check is made here.
	/// </summary>
	internal void Log(string name, string level, string message)
	{
		if (message.Length > 2048) message = message[..2048] + "…";
		_logs.Enqueue(new ScriptLog(DateTime.Now, name, level, message));
		while (_logs.Count > 200) _logs.Dequeue();
		Changed?.Invoke(this, EventArgs.Empty);
	}

	public void ClearLog()
	{
		CheckThread();
		_logs.Clear();
		Changed?.Invoke(this, EventArgs.Empty);
	}
	#endregion

	#region Events
	/// <summary>
	/// A command reaches scripts only if it is synchronous and passes every IsAllowed rule.
	/// </summary>
	public static bool IsAvailableInLocalScripts(AlsaFen.Core.Commands.CommandRegistry registry,
		AlsaFen.Core.Commands.CommandInfo command)
		=> !registry.IsAsync(command.Id) && IsAllowed(command);

	/// <summary>
	/// File-backed scripts are rescanned at most once per scan interval; the Console has no file,
	/// so it is skipped. A changed file restarts its script; an unreadable or invalid file stops it
	/// and records why.
	/// </summary>
	public void Tick()
	{
		CheckThread();
		if (Now >= _nextScan)
		{
			// Scheduled from the current time, so scans are at least 1000 ms apart even after a
			// late Tick.
			_nextScan = Now + 1000.0;
			foreach (var name in _running.Keys.Where(n => n != "Console").ToArray())
			{
				try
				{
					var source = Read(name);
					if (source != _sources[name]) Start(name, source);
				}
				catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
				{
					Stop(name);
					Failure(name, e.Message);
				}
			}
		}
		var state = Session.GetTransportState();
		// One payload serves both the play/stop and tempo events of this Tick.
		var payload = new JsonObject
		{
			["playing"] = state.Playing,
			["beat"] = state.Beat,
			["tempo"] = state.Tempo,
		}.ToJsonString();
		if (state.Playing != _playing)
		{
			_playing = state.Playing;
			Emit(_playing ? "play" : "stop", payload);
		}
		// Exact comparison, so any tempo change emits an event.
		if (state.Tempo != _tempo)
		{
			_tempo = state.Tempo;
			Emit("tempo", payload);
		}
		// Signature "id:name|id:name"; adding, removing, reordering or renaming a track changes
		// it. The event carries only "{}", so scripts must query for details.
		var tracks = TrackSignature();
		if (_tracks != tracks)
		{
			_tracks = tracks;
			Emit("tracks", "{}");
		}
		var selection = SelectionSignature();
		if (_selection != selection)
		{
			_selection = selection;
			Emit("selection", selection);
		}
		IReadOnlyList<BeatRange> ranges;
		// When the clock throws, timers receive no beat ranges this Tick and a warning is logged
		// instead of failing every script.
		try { ranges = _musicalClock.Advance(state); }
		catch (InvalidOperationException e)
		{
			ranges = Array.Empty<BeatRange>();
			Log("Transport", "warning", e.Message + " Backlog discarded.");
		}
		// A snapshot is needed because timer callbacks can stop scripts and alter _running.
		foreach (var context in _running.Values.ToArray())
			Call(context, () => context.TickTimers(ranges, state));
	}

	private string TrackSignature() => string.Join('|',
		Session.Project.Tracks.Select(t => $"{t.Id}:{t.Name}"));

	private string SelectionSignature() => new JsonObject
	{
		["trackId"] = Session.SelectedTrackId,
		["clipId"] = Session.SelectedClip?.Clip,
	}.ToJsonString();

	/// <summary>
	/// Call skips contexts that an earlier handler in the same loop has stopped.
	/// </summary>
	private void Emit(string name, string json)
	{
		foreach (var context in _running.Values.ToArray())
			Call(context, () => context.Emit(name, json));
	}

	/// <summary>
	/// A context stopped before its turn is skipped. Any failure except memory or stack exhaustion
	/// stops that script and records the message.
	/// </summary>
	private void Call(ScriptContext context, Action action)
	{
		if (!_running.ContainsKey(context.Name)) return;
		try { action(); }
		catch (Exception e) when (e is not OutOfMemoryException and not StackOverflowException)
		{
			Stop(context.Name);
			Failure(context.Name, e.Message);
		}
	}
	#endregion

	#region Sandboxed commands
	internal JsonArray Catalog() => new(Commands.Commands.Select(c =>
		(JsonNode)new JsonObject
		{
			["id"] = c.Id,
			["name"] = c.Name,
			["title"] = c.Title,
			["description"] = c.Description,
			["result"] = c.Result,
			["scriptAllowed"] = IsCommandAvailable(c),
			["parameters"] = new JsonArray(c.Parameters.Select(p => (JsonNode)new JsonObject
			{
				["name"] = p.Name,
				["type"] = p.Type.ToString().ToLowerInvariant(),
				["description"] = p.Description,
				["required"] = p.Required,
			}).ToArray()),
		}).ToArray());

	// Catalog text and its envelope, rebuilt only when the command count changes.
	private (int, string, string)? _catalogJson;

	internal string CatalogJson() => CatalogCache().Item2;

	internal string CatalogEnvelope() => CatalogCache().Item3;

	/// <summary>
	/// Keyed only on the command count: with 40 commands cached, registering a 41st rebuilds it.
	/// The envelope embeds the catalog JSON as a string under "json" next to "ok": true.
	/// </summary>
	private (int, string, string) CatalogCache()
	{
		var count = Commands.Commands.Count();
		if (_catalogJson is { } cached && cached.Item1 == count) return cached;
		var json = Catalog().ToJsonString();
		var entry = (count, json, new JsonObject { ["ok"] = true, ["json"] = json }.ToJsonString());
		_catalogJson = entry;
		return entry;
	}

	public bool IsCommandAvailable(CommandInfo c) => IsAvailableInLocalScripts(Commands, c);

	/// <summary>
	/// Among capture.* commands only the five named ones pass. Any name containing "Preset", or any
	/// parameter named path, folder, file or preset, excludes the command.
	/// </summary>
	private static bool IsAllowed(CommandInfo c) =>
		c.AllowInScripts &&
		!c.Name.StartsWith("script.", StringComparison.Ordinal) &&
		!c.Name.StartsWith("project.", StringComparison.Ordinal) &&
		!c.Name.StartsWith("workspace.", StringComparison.Ordinal) &&
		!(c.Name.StartsWith("capture.", StringComparison.Ordinal) &&
			c.Name is not ("capture.state" or "capture.midiState" or
				"capture.analyzeMidi" or "capture.midi" or "capture.clearMidi")) &&
		// Undo and redo stay out of scripts.
		c.Name is not ("edit.undo" or "edit.redo") &&
		// Device/stream lifecycle is owned by managed UI state and CLI.
		c.Name is not ("audio.open" or "audio.close" or "midi.open" or "midi.close") &&
		!c.Name.Contains("Preset", StringComparison.Ordinal) &&
		!c.Name.StartsWith("plugin.", StringComparison.Ordinal) &&
		c.Parameters.All(p => p.Name is not ("path" or "folder" or "file" or "preset")) &&
		// These take file references under other parameter names, so the
		// parameter-name check above cannot see them; they reach UI/CLI only.
		c.Name is not ("instrument.set" or "device.add" or "track.duplicate" or
			"clip.export");

	/// <summary>
	/// Order matters: lookup, sandbox check, size limit, then parsing, which rejects arrays and
	/// scalars. Controller fields are removed before the command runs. A null result becomes the
	/// text "null".
	/// </summary>
	internal string Execute(string name, string json, string script = null)
	{
		var command = Commands.Find(name) ??
			throw new ArgumentException("Unknown command: " + name);
		if (!IsCommandAvailable(command))
			throw new ArgumentException("Command is unavailable in the local script sandbox: " + name);
		if (json.Length > MaxSourceBytes) throw new ArgumentException("Command arguments exceed 64 KiB.");
		var arguments = JsonNode.Parse(json) as JsonObject ??
			throw new ArgumentException("Arguments must be an object.");
		arguments = AlsaFen.Core.External.RemoteCommandPolicy.WithoutControllers(name, arguments);
		// A script-authored note is attributed to the script, unless the
		// script gave an explicit author.
		if (name == "notes.add" && script is { Length: > 0 } && arguments["author"] == null)
		{
			var who = "script: " + script;
			arguments["author"] = who.Length > 60 ? who[..60] : who;
		}
		return Commands.Execute(name, arguments)?.ToJsonString() ?? "null";
	}
	#endregion

	/// <summary>
	/// Counts UTF-8 bytes, so 65,536 ASCII characters pass, but 40,000 two-byte characters (80,000
	/// bytes) fail.
	/// </summary>
	private static void ValidateSource(string source)
	{
		if (Encoding.UTF8.GetByteCount(source) > MaxSourceBytes)
			throw new ArgumentException("Script exceeds 64 KiB.");
	}

	/// <summary>
	/// The disposal check comes first, so calls after Dispose fail with ObjectDisposedException
	/// even on the owning thread.
	/// </summary>
	private void CheckThread()
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		if (Environment.CurrentManagedThreadId != _threadId)
			throw new InvalidOperationException("Scripts must run on their owning control thread.");
	}

	/// <summary>
	/// Raised on save, on stopping a running script, on every log entry and on clearing the log.
	/// </summary>
	public event EventHandler Changed;

	/// <summary>
	/// Repeat calls return early. The MIDI hooks are cleared so the session stops calling into this
	/// host. The flag is set last so CheckThread still passes during cleanup.
	/// </summary>
	public void Dispose()
	{
		if (_disposed) return;
		CheckThread();
		foreach (var context in _running.Values) context.Dispose();
		_running.Clear();
		_sources.Clear();
		Session.SetScriptMidiInterceptor(null);
		Session.SetScriptMidiSystemListener(null);
		Session.SetScriptMidiExtendedListener(null);
		_disposed = true;
	}

	/// <summary>
	/// Each session hook is installed only while at least one running context listens for its event
	/// names, and is cleared otherwise.
	/// </summary>
	internal void SyncMidiCapture()
	{
		Session.SetScriptMidiInterceptor(_running.Values.Any(c => c.Listens("midi"))
			? FilterMidi : null);
		Session.SetScriptMidiSystemListener(
			_running.Values.Any(c => c.Listens("midiSystem") || c.Listens("sysex"))
				? ReceiveSystemMidi : null);
		Session.SetScriptMidiExtendedListener(
			_running.Values.Any(c => c.Listens("midi2") || c.Listens("sysex8"))
				? ReceiveExtendedMidi : null);
	}

	/// <summary>
	/// The JSON is built once for all scripts. SysEx messages also get a second "sysex" event for
	/// each context.
	/// </summary>
	private void ReceiveSystemMidi(AlsaFen.Engine.MidiSystemMessage message)
	{
		CheckThread();
		var json = new JsonObject
		{
			["status"] = message.Status,
			["bytes"] = new JsonArray(message.Data.ToArray().Select(b =>
				(JsonNode)JsonValue.Create(b)).ToArray()),
			["length"] = message.Data.Length,
			["sourceId"] = message.SourceId,
			["group"] = message.Group,
			["receivedSeconds"] = message.ReceivedSeconds,
			["sysex"] = message.IsSysEx,
			["realTime"] = message.IsRealTime,
		}.ToJsonString();
		// context.Emit may run arbitrary (self-disposing) script code; this
		// method iterates no host collections itself, so one stale generation
		// check per emitted event is all that is needed.
		var generation = Session.ProjectGeneration;
		foreach (var context in _running.Values.ToArray())
		{
			if (generation != Session.ProjectGeneration) break;
			Call(context, () => context.Emit("midiSystem", json));
			if (generation != Session.ProjectGeneration) break;
			if (message.IsSysEx)
				Call(context, () => context.Emit("sysex", json));
		}
	}

	/// <summary>
	/// SysEx8 messages carry a stream id and raw bytes. Other messages carry words, and status and
	/// channel come from the first word: 0x40903C00 gives status 9 (bits 20-23) and channel 0 (bits
	/// 16-19).
	/// </summary>
	private void ReceiveExtendedMidi(AlsaFen.Engine.MidiExtendedMessage message)
	{
		CheckThread();
		var json = new JsonObject
		{
			["sourceId"] = message.SourceId,
			["group"] = message.Group,
			["receivedSeconds"] = message.ReceivedSeconds,
		};
		if (message.IsSysEx8)
		{
			json["streamId"] = message.StreamId;
			json["length"] = message.Data.Length;
			json["bytes"] = new JsonArray(message.Data.ToArray().Select(b =>
				(JsonNode)JsonValue.Create(b)).ToArray());
		}
		else
		{
			var words = message.Words;
			json["words"] = new JsonArray(words.Select(w => (JsonNode)JsonValue.Create(w)).ToArray());
			json["status"] = (words[0] >> 20) & 0xF;
			json["channel"] = (words[0] >> 16) & 0xF;
		}
		var serialized = json.ToJsonString();
		// A handler that changes the project generation ends delivery to the remaining scripts.
		var generation = Session.ProjectGeneration;
		foreach (var context in _running.Values.ToArray())
		{
			if (generation != Session.ProjectGeneration) break;
			Call(context, () => context.Emit(message.IsSysEx8 ? "sysex8" : "midi2", serialized));
		}
	}

	/// <summary>
	/// Event kinds ordered after PolyPressure are never consumed. Every running context sees each
	/// event, and the result is true when any handler returned true.
	/// </summary>
	private bool FilterMidi(AlsaFen.Engine.MidiMessage message)
	{
		CheckThread();
		if (message.Kind > AlsaFen.Engine.MidiEventKind.PolyPressure)
			return false;
		var json = new JsonObject
		{
			["status"] = message.Status,
			["data1"] = message.Data1,
			["data2"] = message.Data2,
			["sourceId"] = message.SourceId,
			["channel"] = message.Channel,
			["noteOn"] = message.IsNoteOn,
			["noteOff"] = message.IsNoteOff,
			["controlChange"] = message.IsControlChange,
		};
		if (message.Kind == AlsaFen.Engine.MidiEventKind.PolyPressure) json["value"] = message.Value;
		var serialized = json.ToJsonString();
		var consumed = false;
		foreach (var context in _running.Values.ToArray())
		{
			// Emit is evaluated before the or, so a context that already consumed the event does
			// not keep later contexts from receiving it.
			Call(context, () => consumed = context.Emit("midi", serialized) || consumed);
		}
		return consumed;
	}

}
