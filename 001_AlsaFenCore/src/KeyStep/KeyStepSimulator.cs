/*
 * Plays the keyboard's side of the SysEx conversation behind IKeyStepPorts: its port lists hold
 * the keyboard plus one unrelated port, SendSysEx records every message in Sent and answers
 * requests through Deliver. It keeps global settings, 64 pattern blobs with their settings, and an
 * edit copy of the selected pattern's settings that only SavePattern writes back. Pattern reads
 * are served as a stream of 32-byte blocks, and uploads collect 128 blocks before being checked
 * and stored. One lock guards this state, and Deliver is called outside it.
 */
namespace AlsaFen.Core.KeyStep;

/// <summary>
/// The keyboard for a machine that does not have one — development work and the test suite.
/// </summary>
public sealed class KeyStepSimulator : IKeyStepPorts
{
    /// <summary>
    /// When false, both port lists are empty and SendSysEx throws.
    /// </summary>
    public bool Present { get; set; } = true;
    /// <summary>
    /// Gets every message sent to the simulator's output, including ones it cannot parse.
    /// </summary>
    public List<byte[]> Sent { get; } = [];

    public KeyStepSimulator(Action<byte[]>? deliver = null)
    {
        Deliver = deliver;
        // Every global setting starts at 0 in wire form.
        foreach (var p in KeyStepParameters.Global) _settings[p.Id] = 0;

        // These two ids start non-zero: one at the raw 0x7FFF, the other at the wire form of 1.
        _settings[0x6002] = 0x7FFF;
        _settings[0x6007] = KeyStepParameters.Global.First(p => p.Id == 0x6007).ToWire(1);

        // The sixteen knobs start at these controller numbers.
        int[] apc = [16, 17, 18, 19, 74, 71, 76, 77, 73, 75, 79, 72, 80, 81, 82, 83];
        // Scales each controller number onto 0..0x7FFF; for example 16 gives round(16 × 32767 /
        // 127) = 4128.
        for (var c = 0; c < 16; c++) _settings[0x6008 + c] = (int)Math.Round(apc[c] * 0x7FFF / 127.0);

        // Fills every slot's blob and settings from the Init pattern.
        for (var i = 0; i < KeyStepService.PatternCount; i++) SetPattern(i, KeyStepPattern.Init());
    }

    /// <summary>
    /// The first port has a non-matching name, so detection must filter by name.
    /// </summary>
    public IReadOnlyList<AlsaFen.Engine.MidiInputInfo> Inputs() => Present
        ? [new AlsaFen.Engine.MidiInputInfo("other-in", "Keyboard", true, true, false),
           new AlsaFen.Engine.MidiInputInfo(InputId, Name, true, true, false)]
        : [];
    public IReadOnlyList<AlsaFen.Engine.MidiOutputInfo> Outputs() => Present
        ? [new AlsaFen.Engine.MidiOutputInfo("other-out", "Keyboard", false),
           new AlsaFen.Engine.MidiOutputInfo(OutputId, Name, false)]
        : [];

    /// <summary>Receives every SysEx answer.</summary>
    public Action<byte[]>? Deliver { get; set; }

    /// <summary>Drop every answer instead of delivering it — for tests.</summary>
    public bool Silent { get; set; }

    public const string InputId = "keystep-sim-in";
    public const string OutputId = "keystep-sim-out";
    public const string Name = "KeyStep 37 mk2";

    private readonly object _lock = new();
    private readonly Dictionary<int, int> _settings = [];
    private readonly byte[][] _blobs = new byte[KeyStepService.PatternCount][];
    private readonly Dictionary<int, int>?[] _patternSettings = new Dictionary<int, int>?[KeyStepService.PatternCount];
    private int _editIndex = -1; // the record the engine is editing, not its master
    private Dictionary<int, int> _edit = [];
    /// <summary>
    /// _streamEnded remembers which record's stream ended last, or -1.
    /// </summary>
    private int _streamIndex = -1, _streamChunk, _streamEnded = -1;
    private int _uploadIndex = -1;
    private readonly List<byte> _upload = [];
    /// <summary>
    /// Commits and Saves count CommitSettings requests and effective saves.
    /// </summary>
    public int Commits { get; private set; }
    public int Saves { get; private set; }

    /// <summary>
    /// An unknown id throws, as the dictionary indexer does.
    /// </summary>
    public int Setting(int id) { lock (_lock) return _settings[id]; }
    public void SetSetting(int id, int q) { lock (_lock) _settings[id] = q; }

    public KeyStepPattern Pattern(int index)
    {
        lock (_lock)
        {
            var pattern = KeyStepPattern.FromBlob(_blobs[index]);
            // Stored wire values are converted back; a missing one is read as wire 0.
            foreach (var p in KeyStepParameters.Pattern) pattern.Settings[p.Id] = p.FromWire(_patternSettings[index]!.GetValueOrDefault(p.Id));
            return pattern;
        }
    }

    public void SetPattern(int index, KeyStepPattern pattern)
    {
        lock (_lock)
        {
            _blobs[index] = pattern.ToBlob();
            // Settings are stored in wire form, with a missing value converted from 0.
            _patternSettings[index] = KeyStepParameters.Pattern.ToDictionary(p => p.Id, p => p.ToWire(pattern.Settings.GetValueOrDefault(p.Id)));
        }
    }

    /// <summary>
    /// Positions the stream at a chosen record and block, and clears the ended marker.
    /// </summary>
    public void StartStream(int index, int chunk) { lock (_lock) { _streamIndex = index; _streamChunk = chunk; _streamEnded = -1; } }

    public void SendSysEx(string outputId, ReadOnlySpan<byte> sysex)
    {
        // A wrong output id fails like a vanished port.
        if (!Present || outputId != OutputId) throw new AlsaFen.Engine.EngineException(AlsaFen.Engine.EngineResult.Missing, "MIDI output is gone.");
        Sent.Add(sysex.ToArray());
        // Replies and unparsable messages are only recorded.
        if (!KeyStepCodec.TryParse(sysex, out var r, out var command) || r.IsReply) return;

        byte[]? reply;
        lock (_lock) reply = Handle(command, r);
        // With Silent set, requests get no answer, so the service's calls time out.
        if (reply != null && !Silent) Deliver?.Invoke(reply);
    }

    /// <summary>
    /// What one request gets: an answer, or null when the device stays silent.
    /// </summary>
    private byte[]? Handle(KeyStepCommand command, KeyStepReply r)
    {
        int Arg(int i) => (int)r.Integer(i);
        switch (command)
        {
            case KeyStepCommand.ReadSetting:
                // An unknown id gets no answer.
                return _settings.TryGetValue(Arg(0), out var value) ? Value(r.Seq, Arg(0), value) : null;
            case KeyStepCommand.WriteSetting:
                if (_settings.ContainsKey(Arg(0))) _settings[Arg(0)] = Arg(1);
                return null;
            case KeyStepCommand.CommitSettings:
                Commits++;
                return null;

            // ---- patterns ----

            case KeyStepCommand.SelectPattern:
                // Only a different, in-range slot reloads the edit copy from saved settings,
                // discarding unsaved edits; reselecting the same slot keeps them, and every
                // selection is answered.
                if (Arg(0) != _editIndex && Arg(0) is >= 0 and < KeyStepService.PatternCount)
                { _editIndex = Arg(0); _edit = new Dictionary<int, int>(_patternSettings[_editIndex]!); }
                return KeyStepCodec.Reply(r.Seq, 0, 0, 12);

            case KeyStepCommand.ReadPatternParam:
                return _edit.TryGetValue(Arg(0), out var v) ? Value(r.Seq, Arg(0), v) : null;
            case KeyStepCommand.WritePatternParam:
                if (_edit.ContainsKey(Arg(0))) _edit[Arg(0)] = Arg(1);
                return null;

            case KeyStepCommand.SavePattern:
                // A save of a slot other than the selected one is ignored.
                if (Arg(0) == _editIndex)
                {
                    _patternSettings[_editIndex] = new Dictionary<int, int>(_edit);
                    SyncHeader(_editIndex);
                    Saves++;
                }
                return null;

            case KeyStepCommand.ReadPatternChunk:
                return Chunk(r.Seq, Arg(0));

            case KeyStepCommand.BeginPatternUpload:
                _uploadIndex = Arg(0);
                _upload.Clear();
                return null;
            case KeyStepCommand.UploadPatternChunk:
                // Blocks arriving without a begun upload, or not exactly 32 bytes long, are
                // dropped.
                if (_uploadIndex < 0 || r.Bytes(0) is not { Length: 32 } bytes) return null;
                _upload.AddRange(bytes);
                // 128 blocks of 32 bytes make 4096, which completes the upload.
                if (_upload.Count == 4096) FinishUpload();
                return null;
        }
        return null;
    }

    /// <summary>The next block of the record being streamed, or an empty block at its end.</summary>
    private byte[]? Chunk(int seq, int index)
    {
        // No stream is running.
        if (_streamIndex < 0)
        {
            // Once a stream has ended, asking for the same record again gets an empty block;
            // any other record starts a new stream.
            if (index == _streamEnded) return KeyStepCodec.Reply(seq, Array.Empty<byte>());
            _streamIndex = index; _streamChunk = 0;
        }
        // After 128 blocks an empty block ends the stream and marks this record as ended.
        if (_streamChunk == 128)
        {
            _streamEnded = _streamIndex; _streamIndex = -1;
            return KeyStepCodec.Reply(seq, Array.Empty<byte>());
        }
        // Post-increment: block n covers bytes n×32 to n×32+31.
        var chunk = _blobs[_streamIndex].AsSpan(_streamChunk++ * 32, 32).ToArray();
        return KeyStepCodec.Reply(seq, chunk);
    }

    /// <summary>
    /// A blob with a wrong checksum is replaced by the Init pattern.
    /// </summary>
    private void FinishUpload()
    {
        var blob = _upload.ToArray();
        // Compares the computed checksum with the little-endian 16-bit value stored at offset
        // 3521.
        var valid = KeyStepPattern.Checksum(blob) == System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(blob.AsSpan(3521));
        var pattern = valid ? KeyStepPattern.FromBlob(blob) : KeyStepPattern.Init();
        _blobs[_uploadIndex] = pattern.ToBlob();
        _patternSettings[_uploadIndex] = KeyStepParameters.Pattern.ToDictionary(p => p.Id, p => p.ToWire(pattern.Settings.GetValueOrDefault(p.Id)));
        if (_editIndex == _uploadIndex) _editIndex = -1; // the engine has to select afterwards
        _uploadIndex = -1;
    }

    /// <summary>
    /// Brings the stored blob's header up to date with the saved settings.
    /// </summary>
    private void SyncHeader(int index)
    {
        // Works on a copy built from the blob, so the stored settings decide the new header.
        var copy = KeyStepPattern.FromBlob(_blobs[index]);
        foreach (var p in KeyStepParameters.Pattern)
            if (_patternSettings[index]!.TryGetValue(p.Id, out var v)) copy.Settings[p.Id] = p.FromWire(v);
        _blobs[index] = copy.ToBlobWithHeader();
    }

    /// <summary>
    /// A zero value is answered with the id alone.
    /// </summary>
    private static byte[] Value(int seq, int id, int q) => q != 0 ? KeyStepCodec.Reply(seq, id, q) : KeyStepCodec.Reply(seq, id);
}
