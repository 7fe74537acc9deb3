/*
 * Hosts one audio plug-in in a dedicated child process and serves line-delimited JSON requests
 * from the parent over the given reader and writer. Run checks the worker flag and then drives
 * RunAsync inside an AudioRenderContext. RunAsync polls one pending read from BoundedReader.
 * Between requests it pumps the editor window and idles the engine. The first request must be
 * "init", which builds the engine. Later requests set and read parameters, render blocks, save and
 * load state, start live rendering, or manage the editor. Every reply goes through Reply, which
 * echoes the session token and the latest sequence number.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

#pragma warning disable VSTHRD100

namespace AlsaFen.Core.Plugins;
using AlsaFen.Engine;

/// <summary>Child-process host for a single plug-in, driven by line-delimited JSON requests.</summary>
public static class FxWorker
{
    public static int Run(TextReader input, TextWriter output)
    {
        // Refuses to run unless the process was started with the worker flag, so the host's own
        // process can never enter this loop.
        if (!Environment.GetCommandLineArgs().Contains("--fx-worker", StringComparer.Ordinal))
            throw new InvalidOperationException("FX worker requires its dedicated child process.");
        WorkerCrashMode.ExitImmediately();
        using var context = new AudioRenderContext();
        // Starts at 1, so a run that never assigns a result reports failure.
        int code = 1;
        context.Run(async () => { code = await RunAsync(input, output); });
        return code;
    }

    private static async Task<int> RunAsync(TextReader input, TextWriter output)
    {
        // These locals are session state shared by the loop and the local functions PumpEditor and
        // Reply.
        var engine = (AudioEngine?)null;
        var token = (string?)null;
        long sequence = 0;
        var work = "";
        uint blockSize = 0;
        var parameters = Array.Empty<DeviceParamInfo>();
        var link = (FxLinkClient?)null;
        var live = (LiveRenderLoop?)null;
        uint sampleRate = 0;
        var slot = 1;
        var instrument = false;
        var window = (PluginEditorWindow?)null;
        var previewPath = (string?)null;
        var previewClock = Stopwatch.StartNew();
        var previewShots = 0;
        var previewHidden = false;
        // Keep the Task across bounded waits.
        var reader = new BoundedReader(input);
        // Only one read is outstanding at a time: a new read starts only after the previous one
        // has completed and been consumed.
        var nextLine = reader.NextAsync();
        try
        {
            while (true)
            {
                // A failure on the live render thread is rethrown here, so it reaches the error
                // reply and the process exits with 1.
                var plugin = live?.Failure;
                if (plugin is not null) throw new InvalidOperationException("Plug-in audio thread failed: " + plugin.Message, plugin);
                PumpEditor();
                engine?.Idle();
                // Uses a 1 ms delay while an editor window is open, to keep its UI responsive, and
                // 5 ms otherwise.
                await Task.Delay(window is null ? 5 : 1);
                // The loop polls the read without awaiting it, so editor pumping and engine idling
                // continue while no request is pending.
                if (!nextLine.IsCompleted) continue;
                var line = await nextLine;
                nextLine = reader.NextAsync();
                var request = JsonNode.Parse(line)!.AsObject();
                var requestToken = request["token"]!.GetValue<string>();
                var requestSequence = request["sequence"]!.GetValue<long>();
                var kind = request["kind"]!.GetValue<string>();
                // Each request must carry protocol 1 and a 32-character hex token. The token must
                // equal the first one accepted, and the sequence must be exactly one above the
                // previous sequence, so requests 1, 2, 3 are accepted and a skipped or repeated
                // number is rejected.
                if (request["protocol"]?.GetValue<int>() != 1 || requestToken.Length != 32
                    || requestToken.Any(c => !char.IsAsciiHexDigit(c)) || (token is not null && requestToken != token) || requestSequence != sequence + 1)
                    throw new InvalidDataException("Invalid FX protocol/token/sequence.");
                // The token is recorded before init is validated, so even a failed init can still
                // get an error reply.
                token = requestToken;
                sequence = requestSequence;
                var args = request["args"]!.AsObject();
                if (engine is null)
                {
                    // Audio travels as raw float bytes, so a big-endian host is refused.
                    if (kind != "init" || sequence != 1 || !BitConverter.IsLittleEndian) throw new InvalidDataException("FX init required.");
                    var typeId = args["typeId"]!.GetValue<string>();
                    sampleRate = args["sampleRate"]!.GetValue<uint>();
                    blockSize = args["blockSize"]!.GetValue<uint>();
                    work = Path.GetFullPath(args["work"]!.GetValue<string>());
                    // The work directory must already exist, and its name must embed this
                    // session's token, which ties the directory to this session.
                    if (!PluginPreflight.IsPlugin(typeId) || typeId.Length > 4096 || !typeId.Contains('|')
                        || sampleRate is < 8_000 or > 192_000 || blockSize is < 16 or > 4096
                        || Path.GetFileName(work) != "vibedaw-fx-" + token + ".work" || !Directory.Exists(work))
                        throw new InvalidDataException("Invalid FX initialization.");
                    engine = new AudioEngine(new EngineOptions(sampleRate, blockSize, 2, PluginPreflight.None));
                    var role = args["role"]?.GetValue<string>();
                    instrument = role == "instrument";
                    // Slot 0 addresses a track's instrument and slot 1 addresses its first effect.
                    slot = instrument ? 0 : 1;
                    engine.SetOfflineRendering(false);
                    if (instrument)
                    {
                        engine.SetTracks([new TrackDescriptor(1, TrackKind.Instrument)]);
                        engine.SetInstrument(1, typeId);
                        engine.SetTrackLiveInput(1, true);
                    }
                    else
                    {
                        engine.SetTracks([new TrackDescriptor(1, TrackKind.Audio)]);
                        engine.SetTrackEffects(1, [new EffectDescriptor(1, typeId)]);
                        if (engine.IsDeviceInstrument(1, 1)) throw new ArgumentException("This is an instrument; open it with the instrument role.");
                        engine.SetTrackAudioInput(1, 0, 2);
                        engine.SetTrackMonitor(1, MonitorMode.Input);
                    }
                    // Caches up to 4096 parameter descriptors. Their order defines the indexes
                    // used by snapshots and by the live link.
                    parameters = engine.DeviceParameters(1, slot, 4096).ToArray();
                    var silent = new float[(int)blockSize * 2];
                    var discard = new float[(int)blockSize * 2];
                    // The counter is in frames: it renders ceil(sampleRate × 0.02), about 20 ms,
                    // of silence in chunks of at most blockSize. For example, 48000 Hz gives 960
                    // frames, which with blockSize 512 means chunks of 512 and 448.
                    for (int blocks = (int)Math.Ceiling(sampleRate * 0.02); blocks > 0; )
                    { int n = (int)Math.Min(blockSize, blocks); engine.RenderWithInput(silent.AsSpan(0, n * 2), 2, discard.AsSpan(0, n * 2)); blocks -= n; }
                    engine.Play();
                    Reply(new JsonObject { ["typeId"] = typeId, ["byteOrder"] = "little-f32", ["latency"] = engine.GetTrackLatency(1), ["instrument"] = instrument,
                        ["hasEditor"] = engine.HasEditor(1, slot), ["parameters"] = JsonSerializer.SerializeToNode(parameters, FxWorkerJsonContext.Default.DeviceParamInfoArray) });
                    continue;
                }
                switch (kind)
                {
                    case "set":
                        var parameter = args["index"]!.GetValue<int>();
                        var value = args["value"]!.GetValue<float>();
                        // Rejects NaN and infinity before they can reach the plug-in.
                        if (!float.IsFinite(value)) throw new ArgumentException("Non-finite parameter.");
                        engine.SetDeviceParam(1, slot, parameter, value);
                        // Replies with the value read back from the engine, which can differ from
                        // the value requested.
                        Reply(new JsonObject { ["value"] = engine.GetDeviceParam(1, slot, parameter) });
                        break;
                    case "get": Reply(new JsonObject { ["value"] = engine.GetDeviceParam(1, slot, args["index"]!.GetValue<int>()) }); break;
                    case "render":
                        var frames = args["frames"]!.GetValue<int>();
                        var encoded = args["pcm"]!.GetValue<string>();
                        // Caps the base64 text before decoding. For example, 512 frames of stereo
                        // float is 4096 bytes, which is 5464 base64 characters, well under the
                        // limit of 512 × 16 = 8192.
                        if (frames <= 0 || frames > blockSize || encoded.Length > frames * 16) throw new ArgumentException("Invalid render block.");
                        var bytes = Convert.FromBase64String(encoded);
                        // Eight bytes per frame: two channels times four bytes per float.
                        if (bytes.Length != frames * 8) throw new InvalidDataException("Invalid stereo PCM.");
                        var input2 = MemoryMarshal.Cast<byte, float>(bytes).ToArray();
                        if (input2.Any(v => !float.IsFinite(v))) throw new ArgumentException("Non-finite PCM input.");
                        if (args["parameters"]?.GetValue<string>() is { } snapshot)
                        {
                            // Apply the exactly sampled start state on this thread, in declaration order.
                            if (snapshot.Length > parameters.Length * 8) throw new ArgumentException("FX parameter snapshot too large.");
                            var valuesBytes = Convert.FromBase64String(snapshot);
                            if (valuesBytes.Length != parameters.Length * 4) throw new ArgumentException("FX parameter snapshot size mismatch.");
                            var values = MemoryMarshal.Cast<byte, float>(valuesBytes).ToArray();
                            for (int i = 0; i < values.Length; i++)
                                if (!float.IsFinite(values[i]) || values[i] < parameters[i].Min || values[i] > parameters[i].Max) throw new ArgumentException("Invalid FX parameter snapshot.");
                            for (int i = 0; i < values.Length; i++) engine.SetDeviceParam(1, slot, i, values[i]);
                        }
                        var output2 = new float[frames * 2];
                        engine.RenderWithInput(input2, 2, output2);
                        // Idles the engine once after each render.
                        engine.Idle();
                        // Non-finite output from the plug-in is treated as fatal rather than
                        // returned to the parent.
                        if (output2.Any(v => !float.IsFinite(v))) throw new InvalidOperationException("Non-finite audio output.");
                        Reply(new JsonObject { ["frames"] = frames, ["pcm"] = Convert.ToBase64String(MemoryMarshal.AsBytes(output2.AsSpan())) });
                        break;
                    case "save":
                        // The same byte cap applies to saved state and to state files accepted by
                        // "load".
                        var saved = engine.SaveDeviceState(1, slot, 67_108_864);
                        await File.WriteAllBytesAsync(Path.Combine(work, "saved.bin"), saved);
                        Reply(new JsonObject { ["bytes"] = saved.Length });
                        break;
                    case "load":
                        var file = args["file"]!.GetValue<string>();
                        var length = args["bytes"]!.GetValue<int>();
                        // Accepts only "load-" followed by a 32-digit GUID in N format and ".bin":
                        // 5 + 32 + 4 = 41 characters. This keeps the file inside the work
                        // directory.
                        if (file.Length != 41 || !file.StartsWith("load-", StringComparison.Ordinal)
                            || !file.EndsWith(".bin", StringComparison.Ordinal) || !Guid.TryParseExact(file.AsSpan(5, 32), "N", out _)
                            || length is <= 0 or > 67_108_864)
                            throw new InvalidDataException("Invalid state request.");
                        var path = Path.Combine(work, file);
                        // The file must already have the announced size, so a partly written file
                        // is rejected.
                        if (new FileInfo(path).Length != length) throw new InvalidDataException("Incomplete state file.");
                        engine.LoadDeviceState(1, slot, await File.ReadAllBytesAsync(path));
                        // After state is loaded, the live loop is told to resync its parameters.
                        live?.ResyncParameters();
                        Reply(new JsonObject { ["loaded"] = true });
                        break;
                    case "live":
                        var liveFile = args["file"]!.GetValue<string>();
                        // Live mode can start only once, and only with a 512-frame block size and
                        // the fixed link file name.
                        if (link is not null || liveFile != "link.bin" || blockSize != 512)
                            throw new InvalidDataException("Invalid live FX request.");
                        link = FxLinkClient.Open(Path.Combine(work, liveFile), parameters.Length, sampleRate);
                        live = new LiveRenderLoop(engine, link, parameters, slot, instrument);
                        Reply(new JsonObject { ["live"] = true });
                        break;
                    case "editor-open":
                        try
                        {
                            // A window that is still open is raised. A window closed by the user
                            // is disposed and replaced.
                            if (window is not null && window.IsOpen) window.Raise();
                            else
                            {
                                window?.Dispose();
                                window = engine.OpenEditorWindow(1, slot, args["title"]?.GetValue<string>() ?? "Plug-in",
                                    args["hidden"]?.GetValue<bool>() ?? false);
                                // A preview path is kept only if it ends in ".new.png" and its
                                // parent directory is named PluginPreviews. Otherwise no
                                // screenshots are taken.
                                previewPath = args["preview"]?.GetValue<string>() is { } requestedPreview
                                    && requestedPreview.EndsWith(".new.png", StringComparison.Ordinal)
                                    && Path.GetFileName(Path.GetDirectoryName(requestedPreview)) == "PluginPreviews"
                                    ? Path.GetFullPath(requestedPreview) : null;
                                previewClock.Restart();
                                previewShots = 0;
                                previewHidden = args["hidden"]?.GetValue<bool>() ?? false;
                            }
                            Reply(new JsonObject { ["opened"] = true });
                        }
                        catch (EngineException error)
                        {
                            window = null;
                            Reply(new JsonObject { ["opened"] = false, ["error"] = error.Detail });
                        }
                        break;
                    case "editor-close":
                        window?.Dispose();
                        window = null;
                        Reply(new JsonObject { ["closed"] = true });
                        break;
                    case "close":
                        // Teardown order: live loop, editor window, link, then engine. Each is set
                        // to null so the finally block does not dispose it again.
                        live?.Dispose();
                        live = null;
                        window?.Dispose();
                        window = null;
                        link?.Dispose();
                        link = null;
                        engine.Dispose();
                        engine = null;
                        // Marks the reader complete, so the end of input that follows counts as a
                        // normal shutdown.
                        reader.Complete();
                        Reply(new JsonObject { ["closed"] = true });
                        return 0;
                    default: throw new InvalidDataException("Unknown FX request.");
                }
            }
        }
        catch (Exception ex)
        {
            // Without a token the parent has no session to match, so it gets no error reply.
            if (token is not null)
                Reply(new JsonObject { ["error"] = ex.Message.Length > 1024 ? ex.Message[..1024] : ex.Message },
                      "error");
            return 1;
        }
        finally { live?.Dispose(); window?.Dispose(); link?.Dispose(); engine?.Dispose(); }

        void PumpEditor()
        {
            if (window is null) return;
            AudioEngine.PumpUiEvents();
            if (!window.IsOpen) { window.Dispose(); window = null; return; }
            // Takes at most two screenshots: the first 1.5 s after opening and the second at 3 s
            // for a hidden window or 6 s for a visible one.
            if (previewPath is not null && previewShots < 2
                && previewClock.ElapsedMilliseconds >= (previewShots == 0 ? 1500 : previewHidden ? 3000 : 6000))
            {
                previewShots++;
                var (hwnd, port, width, height) = window.NativeView();
                var png = EditorCapture.Capture(hwnd, port, width, height);
                if (png is not null) PluginPreviewFiles.Write(previewPath, png);
            }
            if (link is null) return;
            // Editor-made parameter changes are forwarded only in live mode. Indexes beyond the
            // cached parameter list are dropped.
            foreach (var change in engine!.ReadEditorParamChanges(1, slot))
                if (change.Index < parameters.Length) link.PushEditorChange(change.Index, change.Value);
        }

        void Reply(JsonObject result, string kind = "reply")
        {
            var envelope = new JsonObject { ["protocol"] = 1, ["sequence"] = sequence, ["kind"] = kind };
            // An error envelope carries only a copy of the message, under "error", and not the
            // whole result object.
            if (kind == "reply") envelope["result"] = result; else envelope["error"] = result["error"]!.DeepClone();
            // The empty line makes the tagged line start on a fresh line, even if earlier output
            // on the stream ended mid-line.
            output.WriteLine();
            output.WriteLine("NDFX " + token + " " + envelope.ToJsonString());
            output.Flush();
        }
    }

    // Ordinary child stdin cannot be cancelled; keep one bounded reader alive instead of abandoning each read.
    private sealed class BoundedReader(TextReader input)
    {
        /// <summary>
        /// Written by the loop thread and read on the thread-pool task, so it is volatile.
        /// </summary>
        private volatile bool _completed;
        /// <summary>
        /// Reads one character at a time. The buffer and counters persist between calls, so no
        /// input is lost when a new read starts.
        /// </summary>
        private readonly char[] _buffer = new char[1];
        private int _position, _count;
        private long _total;

        internal void Complete() => _completed = true;
        internal Task<string> NextAsync() => Task.Run(async () =>
        {
            var line = new StringBuilder();
            while (true)
            {
                if (_position == _count)
                {
                    _count = await input.ReadAsync(_buffer);
                    _position = 0;
                    // Input ending before "close" ends the process with exit code 2. A partial
                    // last line is discarded.
                    if (_count == 0) { if (_completed) return ""; Environment.Exit(2); }
                    // Caps the total input over the whole session, and separately each line below.
                    if ((_total += _count) > 268_435_456L) throw new InvalidDataException("Excessive FX requests.");
                }
                var c = _buffer[_position++];
                // Lines end at '\n'. A preceding '\r' stays in the line, which the JSON parser
                // accepts as whitespace.
                if (c == '\n') return line.ToString();
                if (line.Length >= 4194304) throw new InvalidDataException("FX request too large.");
                line.Append(c);
            }
        });
    }
}
