using System.Buffers.Binary;
using System.Linq;

namespace AlsaFen.Core.KeyStep;

/// <summary>One step's note slot: MIDI pitch 0-127 (128 in the wire = empty), velocity 1-127, length 1-128 in steps.</summary>
public readonly record struct KeyStepNote(int Pitch, int Velocity, int Length)
{
    public const int MaxLength = 128;
}

/// <summary>A KeyStep pattern blob: 4096 bytes — the settings header, 64 steps x 36 bytes from offset 193 (eight
/// pitch, velocity and length slots, then the step flag at 34), a checksum at 3521 and the trailer.</summary>
public sealed class KeyStepPattern
{
    public const int BlobSize = 4096;
    public const int StepCount = 64;
    public const int NotesPerStep = 8;
    /// <summary>Offset of step 0; steps are <see cref="StepSize"/> apart.</summary>
    public const int StepsOffset = 193;
    public const int StepSize = 36;
    /// <summary>XOR checksum (little-endian): starts 0x3FFF, XORs the 16-bit words in [1, ChecksumOffset) and each
    /// step record's odd bytes 1..23 into both halves.</summary>
    public const int ChecksumOffset = 3521;

    const byte Empty = 128;

    readonly byte[] _blob;

    /// <summary>The Init pattern's leading header bytes; the rest of the blob starts zeroed.</summary>
    const string InitHeader =
        "006d5b7a1e00400000db360000000000000000ff7f000000000000ffffffffffffffff000000000000000000000000000000000000000000000000000000000000000000000000000000000000ff17ff3f03428643ff3fff3fff3fff3fff3fff3fff3fff3fff3fff3fff3fff3fff3f00000000000000000000000000000000000087070000ff7fff7fff7fff7fff7fff7fff7fff7fff7fff7fff7fff7fff3fff3fff3fff3fff3fff3fff3fff3fff3f000000000000000000000000000000000000";

    /// <summary>Sparse global settings by parameter id (see <see cref="KeyStepParameters.Pattern"/>) — only the
    /// ids present are written back; the rest of the header is kept verbatim.</summary>
    public Dictionary<int, int> Settings { get; } = new();

    KeyStepPattern(byte[] blob) => _blob = blob;

    /// <summary>From a 4096-byte dump; an uninitialized (all <c>0xFF</c>) blob falls back to Init defaults.</summary>
    public static KeyStepPattern FromBlob(ReadOnlySpan<byte> blob)
    {
        if (blob.Length != BlobSize) throw new ArgumentException($"A KeyStep pattern is {BlobSize} bytes.");
        var pattern = new KeyStepPattern(blob.ToArray());
        // A blank dump carries no usable header, so Init's defaults replace it entirely, including
        // its checksum.
        if (pattern.IsUninitialized) return Init();
        pattern.LoadHeaderSettings();
        return pattern;
    }

    /// <summary>The Init pattern: all 64 steps empty, header defaults.</summary>
    public static KeyStepPattern Init()
    {
        var blob = new byte[BlobSize];
        Convert.FromHexString(InitHeader).CopyTo(blob, 0);
        for (int s = 0; s < StepCount; s++)
        {
            // Step 63 starts at 193 + 63*36 = 2461 and ends at 2497, well before the checksum.
            int o = StepsOffset + s * StepSize;
            blob.AsSpan(o, NotesPerStep).Fill(Empty);
            blob.AsSpan(o + NotesPerStep, NotesPerStep).Fill(100);
            blob.AsSpan(o + 2 * NotesPerStep, NotesPerStep).Fill(1);
        }
        // The checksum takes 3521-3522. Bytes 3523-3524 stay zero and the trailer runs from 3525
        // to the end.
        blob.AsSpan(3525).Fill(0xFF); // trailer
        var pattern = new KeyStepPattern(blob);
        // The checksum must be computed after the step defaults are filled, because they change
        // the summed bytes.
        pattern.UpdateChecksum();
        pattern.LoadHeaderSettings();
        return pattern;
    }

    /// <summary>Every byte before the checksum is 0xFF.</summary>
    public bool IsUninitialized => _blob.AsSpan(0, ChecksumOffset).IndexOfAnyExcept((byte)0xFF) < 0;

    /// <summary>The stored checksum matches <see cref="Checksum"/>.</summary>
    public bool ChecksumValid => Checksum(_blob) == BinaryPrimitives.ReadUInt16LittleEndian(_blob.AsSpan(ChecksumOffset));

    /// <summary>The checksum recomputed, then a copy of the 4096 bytes.</summary>
    public byte[] ToBlob()
    {
        // Settings are not written here, so edits to Settings only reach the bytes through
        // ToBlobWithHeader.
        UpdateChecksum();
        return (byte[])_blob.Clone();
    }

    /// <summary>Writes the known header settings into the blob, then returns it as <see cref="ToBlob"/> does.</summary>
    public byte[] ToBlobWithHeader()
    {
        // Only ids that are both present in Settings and listed in the pattern parameters are
        // written. Every other header byte keeps its loaded value.
        foreach (var (key, offset) in HeaderFields)
            if (Settings.TryGetValue(key, out var value)
                && KeyStepParameters.Pattern.FirstOrDefault(p => p.Id == key) is { } param)
                BinaryPrimitives.WriteUInt16LittleEndian(_blob.AsSpan(offset), (ushort)param.ToWire(value));
        return ToBlob();
    }

    /// <summary>Active steps, 1-64.</summary>
    public int Length
    {
        // The stored value is the length minus one: the default 15 reads as 16 steps, and setting
        // 64 stores 63.
        get => Settings.GetValueOrDefault(24577, 15) + 1;
        // Values outside 1-64 are clamped rather than rejected.
        set => Settings[24577] = Math.Clamp(value, 1, StepCount) - 1;
    }

    /// <summary>Index into <see cref="KeyStepParameters.TimeDivisions"/>.</summary>
    public int TimeDivision
    {
        get => Settings.GetValueOrDefault(24576, 10);
        set => Settings[24576] = Math.Clamp(value, 0, KeyStepParameters.TimeDivisions.Length - 1);
    }

    /// <summary>Quarter notes per pattern step for the current time division.</summary>
    public double StepBeats => KeyStepParameters.TimeDivisionBeats[TimeDivision];

    /// <summary>Note length as a fraction of each step.</summary>
    public double Gate => (10 + Settings.GetValueOrDefault(24578, 40)) / 100.0;

    /// <summary>The step's notes in slot order — only slots with pitch below 128.</summary>
    public IReadOnlyList<KeyStepNote> Notes(int step)
    {
        CheckStep(step);
        int o = StepsOffset + step * StepSize;
        var notes = new List<KeyStepNote>(NotesPerStep);
        for (int i = 0; i < NotesPerStep; i++)
        {
            int pitch = _blob[o + i];
            if (pitch < Empty) notes.Add(new KeyStepNote(pitch, _blob[o + NotesPerStep + i], _blob[o + 2 * NotesPerStep + i]));
        }
        return notes;
    }

    /// <summary>Replaces a step's notes (up to 8, pitch 0-127); fills empty slots with normal defaults.</summary>
    public void SetNotes(int step, IEnumerable<KeyStepNote> notes)
    {
        CheckStep(step);
        // OrderBy is stable, so among notes with the same pitch the first one given wins. Past
        // eight notes, the highest pitches are dropped.
        var list = notes.OrderBy(n => n.Pitch).DistinctBy(n => n.Pitch).Take(NotesPerStep).ToList();
        int o = StepsOffset + step * StepSize;
        for (int i = 0; i < NotesPerStep; i++)
        {
            bool has = i < list.Count;
            _blob[o + i] = has ? (byte)Math.Clamp(list[i].Pitch, 0, 127) : Empty;
            _blob[o + NotesPerStep + i] = has ? (byte)Math.Clamp(list[i].Velocity, 1, 127) : (byte)100;
            _blob[o + 2 * NotesPerStep + i] = has ? (byte)Math.Clamp(list[i].Length, 1, 128) : (byte)1;
        }
        // Offset 34 sits outside the checksummed odd bytes 1..23, but the header word loop still
        // covers it.
        _blob[o + 34] = list.Count > 0 ? (byte)1 : (byte)0; // step flag: set whenever the step has a note
    }

    /// <summary>Empties all 64 steps (back to Init's blank-step defaults).</summary>
    public void ClearSteps()
    {
        for (int s = 0; s < StepCount; s++) SetNotes(s, Array.Empty<KeyStepNote>());
    }

    /// <summary>A deep copy of the bytes and settings.</summary>
    public KeyStepPattern Clone()
    {
        var copy = new KeyStepPattern((byte[])_blob.Clone());
        // The values are ints, so copying the entries is enough to make the dictionaries
        // independent.
        foreach (var (key, value) in Settings) copy.Settings[key] = value;
        return copy;
    }

    /// <summary>The checksum stored at <see cref="ChecksumOffset"/>.</summary>
    public static ushort Checksum(ReadOnlySpan<byte> blob)
    {
        int crc = 0x3fff;
        // Words start at odd offsets, so byte 0 is never summed; the last word is bytes 3519-3520,
        // which stops just short of the checksum at 3521.
        for (int b = 1; b < ChecksumOffset; b += 2) crc ^= blob[b] | (blob[b + 1] << 8);
        for (int step = 0; step < StepCount; step++)
            for (int excess = 1; excess < StepSize - 12; excess += 2) crc ^= blob[StepsOffset + step * StepSize + excess] * 257;
        return (ushort)crc;
    }

    void UpdateChecksum() => BinaryPrimitives.WriteUInt16LittleEndian(_blob.AsSpan(ChecksumOffset), Checksum(_blob));

    /// <summary>Reads the known header fields into <see cref="Settings"/>.</summary>
    void LoadHeaderSettings()
    {
        foreach (var (key, offset) in HeaderFields)
        {
            // Header ids missing from the pattern parameters are skipped, and their Settings entry
            // stays unset.
            var param = KeyStepParameters.FindPattern(key.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (param != null) Settings[key] = param.FromWire(BinaryPrimitives.ReadUInt16LittleEndian(_blob.AsSpan(offset)));
        }
    }

    static void CheckStep(int step)
    {
        if (step < 0 || step >= StepCount) throw new ArgumentOutOfRangeException(nameof(step), "Step must be 0..63.");
    }

    /// <summary>Parameter id and byte offset of each header field.</summary>
    static readonly (int Id, int Offset)[] HeaderFields =
    {
        (24576, 1), (24577, 3), (24578, 5), (24579, 7), (24580, 9), (24581, 11),
        (24586, 21), (24587, 23), (24588, 25), (16384, 129), (16385, 131),
    };
}
