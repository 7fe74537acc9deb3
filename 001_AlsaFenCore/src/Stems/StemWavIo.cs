/*
 * Reads and writes interleaved 32-bit float WAV audio. The writer emits a 44-byte header with
 * placeholder sizes, appends interleaved frames through a reused byte buffer, and patches the RIFF
 * and data sizes on Dispose, so a file is complete only once disposed. The reader walks chunks
 * until it reaches data, checks the format, and serves random-access frame ranges, with frames
 * outside the clip left as silence.
 */
using System.Buffers.Binary;

namespace AlsaFen.Core.Stems;

/// <summary>
/// A 32-bit float WAV writer; the size fields are filled on disposal.
/// </summary>
public sealed class FloatWavWriter : IDisposable
{
    readonly FileStream _stream;
    readonly byte[] _buffer = new byte[64 * 1024];
    /// <summary>
    /// Counts frames across all Write calls and sets the sizes patched on Dispose.
    /// </summary>
    long _frames;
    bool _disposed;

    public FloatWavWriter(string path, int sampleRate)
    {
        _stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
        Span<byte> header = stackalloc byte[44];
        "RIFF"u8.CopyTo(header);
        "WAVEfmt "u8.CopyTo(header[8..]);
        BinaryPrimitives.WriteInt32LittleEndian(header[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(header[20..], 3); // IEEE float
        BinaryPrimitives.WriteInt16LittleEndian(header[22..], 2);
        BinaryPrimitives.WriteInt32LittleEndian(header[24..], sampleRate);
        // The byte rate and the block align on the next line assume two channels of four-byte
        // samples, which is 8 bytes per frame.
        BinaryPrimitives.WriteInt32LittleEndian(header[28..], sampleRate * 8);
        BinaryPrimitives.WriteInt16LittleEndian(header[32..], 8);
        BinaryPrimitives.WriteInt16LittleEndian(header[34..], 32);
        "data"u8.CopyTo(header[36..]);
        _stream.Write(header);
    }

    /// <summary>The number of frames written so far.</summary>
    public long Frames => _frames;

    /// <summary>Appends a block of stereo frames.</summary>
    public void Write(ReadOnlySpan<float> left, ReadOnlySpan<float> right)
    {
        if (left.Length != right.Length) throw new ArgumentException("Channels differ in length.");
        var position = 0;
        while (position < left.Length)
        {
            // At most 8192 frames fit the 64 KiB buffer per pass, so longer blocks loop.
            var frames = Math.Min(left.Length - position, _buffer.Length / 8);
            for (var i = 0; i < frames; i++)
            {
                BinaryPrimitives.WriteSingleLittleEndian(_buffer.AsSpan(i * 8), left[position + i]);
                BinaryPrimitives.WriteSingleLittleEndian(_buffer.AsSpan(i * 8 + 4), right[position + i]);
            }
            _stream.Write(_buffer, 0, frames * 8);
            position += frames;
        }
        _frames += left.Length;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Guards against repeated disposal so the size patch is written only once.
        if (_disposed) return;
        _disposed = true;
        var dataBytes = _frames * 8;
        // The RIFF size is the data size plus 36 header bytes: 1000 frames give 8000 data bytes
        // and a RIFF size of 8036, and both must fit an unsigned 32-bit field.
        if (dataBytes > uint.MaxValue - 36) throw new IOException("The WAV file is too large.");
        Span<byte> sizes = stackalloc byte[4];
        _stream.Position = 4;
        BinaryPrimitives.WriteUInt32LittleEndian(sizes, (uint)(36 + dataBytes));
        _stream.Write(sizes);
        _stream.Position = 40;
        BinaryPrimitives.WriteUInt32LittleEndian(sizes, (uint)dataBytes);
        _stream.Write(sizes);
        _stream.Dispose();
    }
}

/// <summary>
/// A reader for 32-bit float mono or stereo WAV files.
/// </summary>
public sealed class FloatWavReader : IDisposable
{
    readonly FileStream _stream;
    readonly long _dataOffset;
    byte[] _buffer = new byte[64 * 1024];

    public FloatWavReader(string path)
    {
        _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
        Span<byte> header = stackalloc byte[12];
        if (_stream.Read(header) != 12 || !header[..4].SequenceEqual("RIFF"u8) || !header[8..12].SequenceEqual("WAVE"u8))
            throw new InvalidDataException("Not a WAV file.");

        Span<byte> chunk = stackalloc byte[8];
        Span<byte> fmt = stackalloc byte[16];
        // These stay zero until a fmt chunk is read, so a data chunk that comes first fails the
        // check below.
        var format = 0;
        var bits = 0;
        while (true)
        {
            if (_stream.Read(chunk) != 8) throw new InvalidDataException("The WAV file has no data.");
            var size = BinaryPrimitives.ReadUInt32LittleEndian(chunk[4..]);
            if (chunk[..4].SequenceEqual("fmt "u8))
            {
                if (size < 16 || _stream.Read(fmt) != 16) throw new InvalidDataException("Bad WAV format chunk.");
                format = BinaryPrimitives.ReadInt16LittleEndian(fmt);
                Channels = BinaryPrimitives.ReadInt16LittleEndian(fmt[2..]);
                SampleRate = BinaryPrimitives.ReadInt32LittleEndian(fmt[4..]);
                bits = BinaryPrimitives.ReadInt16LittleEndian(fmt[14..]);
                // Skips any fmt extension bytes plus the pad byte that RIFF adds after odd-sized
                // chunks.
                _stream.Position += size - 16 + (size & 1);
            }
            else if (chunk[..4].SequenceEqual("data"u8))
            {
                if (format != 3 || bits != 32 || Channels is < 1 or > 2 || SampleRate is < 8000 or > 384_000)
                    throw new InvalidDataException("Expected a 32-bit float mono or stereo WAV.");
                _dataOffset = _stream.Position;
                // Clamped to the bytes actually present, so a truncated file or an oversized
                // declared size still yields a readable length; 8000 stereo bytes give 1000
                // frames.
                Frames = Math.Min(size, _stream.Length - _dataOffset) / (4 * Channels);
                return;
            }
            else _stream.Position += size + (size & 1);
        }
    }

    /// <summary>The rate in hz.</summary>
    public int SampleRate { get; }
    /// <summary>1 or 2.</summary>
    public int Channels { get; }
    /// <summary>The length in frames.</summary>
    public long Frames { get; }

    /// <summary>
    /// Reads <paramref name="left"/>.Length frames starting at <paramref name="start"/>;
    /// frames outside the clip read as silence.
    /// </summary>
    public void Read(long start, Span<float> left, Span<float> right)
    {
        if (left.Length != right.Length) throw new ArgumentException("Channels differ in length.");
        left.Clear();
        right.Clear();
        // Clamps the request to the clip: a start of -32 with 100 frames reads source frames 0..67
        // into destination offset 32 and leaves the first 32 zero.
        var from = Math.Max(start, 0);
        var to = Math.Min(start + left.Length, Frames);
        if (to <= from) return;
        var count = (int)(to - from);
        var offset = (int)(from - start);
        var bytes = count * 4 * Channels;
        // The buffer only grows and is reused across reads.
        if (_buffer.Length < bytes) _buffer = new byte[bytes];
        _stream.Position = _dataOffset + from * 4 * Channels;
        // Throws if the file ends before the expected bytes.
        _stream.ReadExactly(_buffer, 0, bytes);
        for (var i = 0; i < count; i++)
        {
            var l = BinaryPrimitives.ReadSingleLittleEndian(_buffer.AsSpan(i * 4 * Channels));
            left[offset + i] = l;
            // Mono files copy their single channel into both outputs.
            right[offset + i] = Channels == 2
                ? BinaryPrimitives.ReadSingleLittleEndian(_buffer.AsSpan(i * 8 + 4))
                : l;
        }
    }

    /// <inheritdoc />
    public void Dispose() => _stream.Dispose();
}
