/*
 * Encodes two-channel integer PCM into a FLAC byte stream: Write buffers left/right pairs into
 * fixed 4096-sample blocks, and each full block (or the partial one left when Finish runs) is
 * flushed as one frame. Flush picks a stereo channel assignment from cheap fixed-predictor
 * estimates, writes the frame header with its CRC-8, has Subframes encode each channel as
 * constant, verbatim, fixed or LPC, and closes with a CRC-16. Subframes chooses between those
 * forms by computed bit costs, using Rice plans built by Plan and emitted by WriteResidual through
 * the shared MSB-first BitWriter. Samples are hashed as they are flushed, and Finish seeks back to
 * rewrite STREAMINFO with size limits, sample count and MD5, so Finish or Dispose must run before
 * the output is complete.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace AlsaFen.Core;

/// <summary>
/// Encodes interleaved stereo PCM straight into a FLAC file, skipping WAV entirely.
/// </summary>
public sealed partial class FlacWriter : IDisposable
{
    /// <summary>
    /// Every frame except possibly the last holds this many samples per channel; the header codes
    /// and scratch array sizes below assume it.
    /// </summary>
    public const int BlockSize = 4096;
    private const int MaxLpcOrder = 12;
    private const int Precision = 15;
    /// <summary>
    /// Rice partition orders go up to 8, so a residual is split into at most 256 partitions.
    /// </summary>
    private const int MaxPartitionOrder = 8;

    private readonly Stream _stream;
    /// <summary>
    /// Stream offset of the 34-byte STREAMINFO body, saved so Finish can overwrite the placeholder
    /// in place.
    /// </summary>
    private readonly long _streamInfoAt;
    private readonly uint _rate;
    private readonly int _bits;

    private readonly int[] _left = new int[BlockSize];
    private readonly int[] _right = new int[BlockSize];
    private readonly int[] _mid = new int[BlockSize];
    private readonly int[] _side = new int[BlockSize];
    /// <summary>
    /// Number of sample pairs buffered in _left/_right; Flush runs and resets it when it reaches
    /// BlockSize.
    /// </summary>
    private int _fill;
    private int _maxFrame;
    /// <summary>
    /// Frame counter written into each header; _samples counts samples per channel across all
    /// frames.
    /// </summary>
    private long _frame;
    private long _samples;
    private bool _finished;
    /// <summary>
    /// Starts at int.MaxValue so the first frame's size replaces it; StreamInfo writes 0 instead
    /// while no frame exists.
    /// </summary>
    private int _minFrame;

    private readonly IncrementalHash _md5;
    /// <summary>
    /// Scratch for one block's little-endian interleaved bytes: 4096 pairs × 2 channels × 2 or 3
    /// bytes.
    /// </summary>
    private readonly byte[] _md5Bytes;
    private readonly BitWriter _out;
    private readonly Subframes _subframes;

    /// <summary>
    /// Writes the stream marker, a placeholder STREAMINFO (filled in by <see cref="Finish"/>, so
    /// <paramref name="stream"/> must be seekable) and a VORBIS_COMMENT block naming
    /// <paramref name="vendor"/>. <paramref name="bits"/> is 16 or 24.
    /// </summary>
    public FlacWriter(Stream stream, uint sampleRate, int bits, string vendor)
    {
        if (bits is not (16 or 24)) throw new ArgumentOutOfRangeException(nameof(bits), "FLAC export supports 16- and 24-bit PCM.");
        _stream = stream;
        _rate = sampleRate;
        _bits = bits;
        _minFrame = int.MaxValue;
        _md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        _md5Bytes = new byte[BlockSize * 2 * (bits / 8)];
        // Initial buffer of 8 bytes per sample; BitWriter doubles it if a frame needs more.
        _out = new BitWriter(BlockSize * 8);
        _subframes = new Subframes();

        byte[] vendorBytes = System.Text.Encoding.UTF8.GetBytes(vendor);
        Span<byte> header = stackalloc byte[4];
        _stream.Write("fLaC"u8);
        // Metadata block header: last-block flag and type (0 = STREAMINFO), then a 24-bit length.
        BinaryPrimitives.WriteUInt32BigEndian(header, 34u);
        _stream.Write(header);
        _streamInfoAt = _stream.Position;
        // Written now with zero sample count and zero MD5 so the audio lands at its final offset;
        // the rewrite in Finish has the same 34-byte length.
        _stream.Write(StreamInfo());
        // The last block (flag 0x80) is a VORBIS_COMMENT (type 4): vendor string and no comments,
        // its lengths little-endian.
        BinaryPrimitives.WriteUInt32BigEndian(header, (0x84u << 24) | (uint)(8 + vendorBytes.Length));
        _stream.Write(header);
        BinaryPrimitives.WriteUInt32LittleEndian(header, (uint)vendorBytes.Length);
        _stream.Write(header);
        _stream.Write(vendorBytes);
        // A comment count of zero ends the block.
        BinaryPrimitives.WriteUInt32LittleEndian(header, 0);
        _stream.Write(header);
    }

    /// <summary>
    /// Takes interleaved left/right samples; a trailing odd element is ignored, pairs may span
    /// calls, and a frame is encoded each time 4096 pairs have accumulated.
    /// </summary>
    public void Write(ReadOnlySpan<int> stereo)
    {
        if (_finished) throw new InvalidOperationException("FLAC stream already finished.");

        for (int i = 0; i + 1 < stereo.Length; i += 2)
        {
            _left[_fill] = stereo[i];
            _right[_fill] = stereo[i + 1];
            if (++_fill == BlockSize) Flush();
        }
    }

    public void Finish()
    {
        // A second call returns here, so Finish followed by Dispose is harmless.
        if (_finished) return;
        // A partial final block becomes a shorter last frame.
        if (_fill > 0) Flush();
        _finished = true;

        // Seek back, overwrite the placeholder with final counts and the MD5 (included now that
        // _finished is set), then return to the end so the stream is left after the audio.
        long end = _stream.Position;
        _stream.Position = _streamInfoAt;
        _stream.Write(StreamInfo());
        _stream.Position = end;
        _stream.Flush();
    }

    public void Dispose()
    {
        // Finish must come before the hash is disposed, because StreamInfo reads the running MD5.
        Finish();
        _md5.Dispose();
    }

    private byte[] StreamInfo()
    {
        var info = new byte[34];
        // Fixed blocking stores one value as both minimum and maximum block size. A stream shorter
        // than one block uses its single frame's size, raised to 16: 1000 samples gives 1000, 10
        // gives 16; no samples keeps 4096.
        int minBlock = _samples is > 0 and < BlockSize ? Math.Max(16, (int)_samples) : BlockSize;
        BinaryPrimitives.WriteUInt16BigEndian(info, (ushort)minBlock);
        BinaryPrimitives.WriteUInt16BigEndian(info.AsSpan(2), (ushort)minBlock);
        // Frame sizes are 24-bit fields; with no frames written both are 0.
        int minFrame = _maxFrame == 0 ? 0 : _minFrame;
        int maxFrame = _maxFrame;
        info[4] = (byte)(minFrame >> 16); info[5] = (byte)(minFrame >> 8); info[6] = (byte)minFrame;
        info[7] = (byte)(maxFrame >> 16); info[8] = (byte)(maxFrame >> 8); info[9] = (byte)maxFrame;

        // Bytes 10–17 pack, from the top: sample rate in 20 bits, channels minus one in 3 bits,
        // bits per sample minus one in 5 bits and total samples per channel in 36 bits; 24-bit
        // audio stores 23.
        ulong packed =
            ((ulong)_rate << 44) |
            (1ul << 41) |                           // two channels
            ((ulong)(_bits - 1) << 36) |
            ((ulong)_samples & 0xFFFFFFFFFul);
        BinaryPrimitives.WriteUInt64BigEndian(info.AsSpan(10), packed);

        // The MD5 is final only once all samples are hashed; until then its 16 bytes stay zero.
        if (_finished) _md5.GetCurrentHash(info.AsSpan(18));
        return info;
    }

    private void Flush()
    {
        int n = _fill;
        _fill = 0;

        // Hash before the channels are transformed, since the MD5 covers the original interleaved
        // samples.
        HashSamples(n);
        for (int i = 0; i < n; i++)
        {
            // Side is left minus right and mid floors their average; mid and side share low-bit
            // parity, so both channels are recoverable, and side needs one extra bit below.
            _side[i] = _left[i] - _right[i];
            _mid[i] = (_left[i] + _right[i]) >> 1;
        }

        // Mid/side decorrelation is a win on almost all music. Pick the assignment by estimated size.
        long l = Subframes.FixedEstimate(_left, n), r = Subframes.FixedEstimate(_right, n);
        long s = Subframes.FixedEstimate(_side, n), m = Subframes.FixedEstimate(_mid, n);

        // Header channel codes: 1 is independent left/right, 8 left/side, 9 side/right, 10
        // mid/side. Strict comparisons mean ties keep the earlier choice, so independent stereo
        // wins unless another is smaller.
        long best = l + r;
        int channels = 1;
        if (l + s < best) { best = l + s; channels = 8; }
        if (s + r < best) { best = s + r; channels = 9; }
        if (m + s < best) { best = m + s; channels = 10; }

        var w = _out;
        w.Reset();
        // Sync code 0xFFF8: the 14-bit sync pattern, a reserved zero and the fixed-blocksize flag.
        w.Write(0b1111111111111000, 16);

        // Code 12 means 4096 samples; a shorter final block uses code 6 or 7, with its size minus
        // one stored in 8 or 16 bits after the frame number.
        uint blockCode = (uint)(n == BlockSize ? MaxLpcOrder :
            n <= 256 ? 6 : 7);
        // Rates outside the header table have their value appended at the end of the header in
        // `extra` bits.
        var (rateCode, extra, extraValue) = RateCode(_rate);

        w.Write(blockCode, 4);
        w.Write(rateCode, 4);
        w.Write((uint)channels, 4);
        w.Write(_bits == 16 ? 4u : 6u, 3);   // sample size
        w.Write(0, 1);                        // reserved
        // Fixed-size blocking stores the frame number here, not a sample number.
        WriteUtf8(w, (ulong)_frame);
        if (blockCode == 6) w.Write((uint)(n - 1), 8);
        else if (blockCode == 7) w.Write((uint)(n - 1), 16);
        if (extra > 0) w.Write(extraValue, extra);
        // Every header field so far is a whole number of bytes, so the CRC-8 covers exactly the
        // header.
        w.Write(Crc8(w.Bytes), 8);

        // The side channel is coded with one more bit per sample because its range is twice that
        // of left or right; 16-bit input gives 17-bit side.
        switch (channels)
        {
            case 1: _subframes.Encode(w, _left, n, _bits); _subframes.Encode(w, _right, n, _bits); break;
            case 8: _subframes.Encode(w, _left, n, _bits); _subframes.Encode(w, _side, n, _bits + 1); break;
            case 9: _subframes.Encode(w, _side, n, _bits + 1); _subframes.Encode(w, _right, n, _bits); break;
            default: _subframes.Encode(w, _mid, n, _bits); _subframes.Encode(w, _side, n, _bits + 1); break;
        }

        // Subframes end on arbitrary bits; padding is needed before the CRC-16, which covers the
        // whole frame including its header.
        w.AlignToByte();
        w.Write(Crc16(w.Bytes), 16);
        _stream.Write(w.Bytes);
        // These sizes feed the minimum and maximum frame size fields of STREAMINFO.
        _minFrame = Math.Min(_minFrame, w.Bytes.Length);
        _maxFrame = Math.Max(_maxFrame, w.Bytes.Length);

        _frame++;
        _samples += n;
    }

    /// <summary>
    /// Writes each sample as 2 or 3 little-endian bytes, left then right, dropping the sign
    /// extension above that width, and appends the block to the running MD5.
    /// </summary>
    private void HashSamples(int n)
    {
        int bytes = _bits / 8;
        Span<byte> scratch = _md5Bytes;
        int offset = 0;
        for (int i = 0; i < n; i++)
        {
            Span<int> two = [_left[i], _right[i]];
            foreach (int v in two)
                for (int b = 0; b < bytes; b++)
                    scratch[offset++] = (byte)(v >> (8 * b));
        }
        _md5.AppendData(scratch[..offset]);
    }

    // Sample rates the header can express; anything else falls back to code 0, which defers to STREAMINFO.
    private static (uint Code, int Extra, uint Value) RateCode(uint rate) => rate switch
    {
        88200 => (1, 0, 0),
        176400 => (2, 0, 0),
        192000 => (3, 0, 0),
        8000 => (4, 0, 0),
        16000 => (5, 0, 0),
        22050 => (6, 0, 0),
        24000 => (7, 0, 0),
        32000 => (8, 0, 0),
        44100 => (9, 0, 0),
        48000 => (10, 0, 0),
        96000 => (11, 0, 0),
        _ when rate % 1000 == 0 && rate / 1000 < 256 => (12, 8, rate / 1000),
        _ when rate < 65536 => (13, 16, rate),
        _ when rate % 10 == 0 && rate / 10 < 65536 => (14, 16, rate / 10),
        _ => (0, 0, 0),
    };

    /// <summary>
    /// Encodes the frame number in FLAC's UTF-8-style scheme: a lead byte marking the count of
    /// continuation bytes, then 6 bits per continuation byte. For 200: lead 0xC0 | (200 &gt;&gt; 6)
    /// = 0xC3, then 0x80 | (200 &amp; 0x3F) = 0x88.
    /// </summary>
    private static void WriteUtf8(BitWriter w, ulong value)
    {
        if (value < 0x80) { w.Write((uint)value, 8); return; }

        int extra = value < 0x800 ? 1 : value < 0x10000 ? 2 : value < 0x200000 ? 3 :
                    value < 0x4000000 ? 4 : value < 0x80000000 ? 5 : 6;
        // For 1–5 extra bytes the lead has extra + 1 high ones; for 6 it is 0xFE with no payload
        // bits, the 36-bit value fitting in the continuation bytes.
        uint lead = extra == 6 ? 0xFE : (uint)(0xFF00 >> (extra + 1)) & 0xFF;
        w.Write(lead | (extra == 6 ? 0 : (uint)(value >> (6 * extra))), 8);
        for (int i = extra - 1; i >= 0; i--) w.Write(0x80 | (uint)((value >> (6 * i)) & 0x3F), 8);
    }

    /// <summary>
    /// Tables built once: CRC-8 with polynomial 0x07 and CRC-16 with polynomial 0x8005, both
    /// MSB-first from a zero start, as FLAC frame checks use.
    /// </summary>
    private static readonly byte[] Crc8Table = Table8();
    private static readonly ushort[] Crc16Table = Table16();

    private static byte[] Table8()
    {
        var table = new byte[256];
        for (int i = 0; i < 256; i++)
        {
            int crc = i;
            for (int bit = 0; bit < 8; bit++) crc = (crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1;
            table[i] = (byte)crc;
        }
        return table;
    }

    private static ushort[] Table16()
    {
        var table = new ushort[256];
        for (int i = 0; i < 256; i++)
        {
            int crc = i << 8;
            // crc is an int, so bits shifted above 16 are dropped by the ushort cast.
            for (int bit = 0; bit < 8; bit++) crc = (crc & 0x8000) != 0 ? (crc << 1) ^ 0x8005 : crc << 1;
            table[i] = (ushort)crc;
        }
        return table;
    }

    internal static uint Crc8(ReadOnlySpan<byte> data)
    {
        byte crc = 0;
        foreach (byte b in data) crc = Crc8Table[crc ^ b];
        return crc;
    }

    internal static uint Crc16(ReadOnlySpan<byte> data)
    {
        ushort crc = 0;
        // The running CRC's high byte combined with the next data byte indexes the table, and the
        // 8-bit shift consumes that byte.
        foreach (byte b in data) crc = (ushort)((crc << 8) ^ Crc16Table[(crc >> 8) ^ b]);
        return crc;
    }

    /// <summary>MSB-first bit writer that grows its buffer.</summary>
    internal sealed class BitWriter
    {
        private byte[] _buffer;
        private int _length;
        /// <summary>
        /// _bits counts bits in _acc still awaiting output and is below 8 after every Write; bits
        /// shifted out above are already in _buffer.
        /// </summary>
        private int _bits;
        private ulong _acc;

        public BitWriter(int capacity) => _buffer = new byte[capacity];

        /// <summary>
        /// Only completed bytes; call AlignToByte first if trailing partial bits matter.
        /// </summary>
        public ReadOnlySpan<byte> Bytes => _buffer.AsSpan(0, _length);

        public void Reset()
        {
            _length = 0;
            _bits = 0;
            _acc = 0;
        }

        /// <summary>
        /// Appends the low `count` bits of value, most significant first; count is 0–32.
        /// </summary>
        public void Write(uint value, int count)
        {
            // A uint shifted by 32 in C# shifts by 0, so count 0 would otherwise get an all-ones
            // mask.
            if (count == 0) return;
            _acc = (_acc << count) | (value & (uint.MaxValue >> (32 - count)));
            _bits += count;

            // At most 7 pending plus 32 new bits means at most 4 bytes emitted, so keeping 8 bytes
            // free always leaves room.
            if (_length + 8 > _buffer.Length) Array.Resize(ref _buffer, _buffer.Length * 2);
            while (_bits >= 8)
            {
                _bits -= 8;
                _buffer[_length++] = (byte)(_acc >> _bits);
            }
        }

        /// <summary>
        /// Two's-complement value truncated to count bits; -3 in 5 bits is 11101.
        /// </summary>
        public void WriteSigned(int value, int count) => Write((uint)value, count);

        public void Zeros(long count)
        {
            while (count > 0)
            {
                // Write takes at most 32 bits, so long runs are split.
                int chunk = (int)Math.Min(32, count);
                Write(0, chunk);
                count -= chunk;
            }
        }

        public void AlignToByte()
        {
            if (_bits > 0) Write(0, 8 - _bits);
        }
    }

    private sealed partial class Subframes
    {
        /// <summary>
        /// Scratch: _fixed holds the chosen fixed residual, _lpc the best LPC residual so far,
        /// _work the LPC residual being tried.
        /// </summary>
        private readonly int[] _fixed = new int[BlockSize];
        private readonly int[] _lpc = new int[BlockSize];
        private readonly int[] _work = new int[BlockSize];
        private readonly double[] _windowed = new double[BlockSize];
        /// <summary>
        /// _coeffs[o] holds the order-o predictor from BestLpc's recursion; _coeffs[0] is empty.
        /// </summary>
        private readonly double[] _autoc = new double[MaxLpcOrder + 1];
        private readonly double[][] _coeffs = Enumerable.Range(0, MaxLpcOrder + 1).Select(o => new double[o]).ToArray();
        /// <summary>
        /// _qlp holds the order just quantized; _bestQlp keeps the winning copy for Encode.
        /// </summary>
        private readonly int[] _qlp = new int[MaxLpcOrder];
        private readonly int[] _bestQlp = new int[MaxLpcOrder];
        /// <summary>
        /// _tryPlan is rebuilt for each LPC candidate and copied into _lpcPlan when that candidate
        /// wins.
        /// </summary>
        private readonly RicePlan _fixedPlan = new();
        private readonly RicePlan _lpcPlan = new();
        private readonly RicePlan _tryPlan = new();
        /// <summary>
        /// Cached window, rebuilt only when the block length changes, as for a shorter final block.
        /// </summary>
        private double[] _window = Array.Empty<double>();
        private int _windowLength;

        /// <summary>
        /// Estimates a channel's coded size as the smallest total absolute residual of the fixed predictors.
        /// </summary>
        public static long FixedEstimate(int[] x, int n)
        {
            // Too short for order-4 history; returning n makes every channel assignment cost the
            // same, so independent stereo is kept.
            if (n < 5) return n;
            long s0 = 0, s1 = 0, s2 = 0, s3 = 0, s4 = 0;

            // Order 4 needs four samples of history, so the first four samples are never predicted.
            for (int i = 4; i < n; i++)
            {
                long a = x[i];
                // d1 to d4 are the first to fourth differences, the residuals of fixed predictors
                // of order 1–4; s0 to s4 sum their magnitudes.
                long d1 = a - x[i - 1];
                long d2 = d1 - ((long)x[i - 1] - x[i - 2]);
                long d3 = d2 - (x[i - 1] - 2L * x[i - 2] + x[i - 3]);
                long d4 = d3 - (x[i - 1] - 3L * x[i - 2] + 3L * x[i - 3] - x[i - 4]);

                s0 += Math.Abs(a);
                s1 += Math.Abs(d1);
                s2 += Math.Abs(d2);
                s3 += Math.Abs(d3);
                s4 += Math.Abs(d4);
            }

            return Math.Min(Math.Min(Math.Min(s0, s1), Math.Min(s2, s3)), s4);
        }

        /// <summary>
        /// Writes one subframe for channel x at bps bits per sample, choosing the smallest of
        /// verbatim, fixed and LPC by computed bit counts, with constant as a shortcut.
        /// </summary>
        public void Encode(BitWriter w, int[] x, int n, int bps)
        {
            bool constant = true;
            for (int i = 1; i < n && constant; i++) constant = x[i] == x[0];
            // A constant channel costs only the 8-bit header and one sample; a one-sample block
            // always lands here.
            if (constant)
            {
                w.Write(0, 8);
                w.WriteSigned(x[0], bps);
                return;
            }

            // Verbatim cost: 8-bit header plus every sample raw.
            long verbatim = 8 + (long)n * bps;

            // Fixed predictors have no stored coefficients, so only the warm-up samples cost extra.
            int order = BestFixedOrder(x, n);
            FixedResidual(x, n, order, _fixed);
            long fixedSize = 8 + (long)order * bps + Plan(_fixed, n, order, _fixedPlan);

            // LPC adapts its coefficients to the signal, so it does better on anything resonant,
            // at the cost of storing them.
            int lpcOrder = 0, shift = 0;
            long lpcSize = long.MaxValue;
            // LPC is only tried for blocks longer than 64 samples.
            if (n > 64)
                (lpcOrder, shift, lpcSize) = BestLpc(x, n, bps);

            // Ties favor verbatim, then fixed, since neither stores coefficients.
            if (verbatim <= fixedSize && verbatim <= lpcSize)
            {
                // Header byte 0x02: type 000001 (verbatim) shifted past the wasted-bits flag.
                w.Write(0b10, 8);
                for (int i = 0; i < n; i++) w.WriteSigned(x[i], bps);
                return;
            }

            if (fixedSize <= lpcSize)
            {
                // Type 001xxx with the order in the low three bits, then a zero wasted-bits flag;
                // order 2 gives 0x14.
                w.Write((uint)(0b1000 + order) << 1, 8);
                // Warm-up samples are stored raw; the residual starts at index `order`.
                for (int i = 0; i < order; i++) w.WriteSigned(x[i], bps);
                WriteResidual(w, _fixed, n, order, _fixedPlan);
                return;
            }

            // Type 1xxxxx holds order minus one; order 8 gives (32 + 7) << 1 = 0x4E.
            w.Write((uint)(0b100000 + (lpcOrder - 1)) << 1, 8);
            for (int i = 0; i < lpcOrder; i++) w.WriteSigned(x[i], bps);
            // Precision minus one (14) in 4 bits, the signed shift in 5 bits, then each
            // coefficient in 15 bits.
            w.Write(Precision - 1, 4);
            w.WriteSigned(shift, 5);
            for (int i = 0; i < lpcOrder; i++) w.WriteSigned(_bestQlp[i], Precision);
            WriteResidual(w, _lpc, n, lpcOrder, _lpcPlan);
        }

        /// <summary>
        /// Same sums as FixedEstimate, returning which order 0–4 is smallest; the strict comparison
        /// keeps the lower order on ties.
        /// </summary>
        private static int BestFixedOrder(int[] x, int n)
        {
            if (n < 5) return 0;
            long s0 = 0, s1 = 0, s2 = 0, s3 = 0, s4 = 0;
            for (int i = 4; i < n; i++)
            {
                long a = x[i];
                long d1 = a - x[i - 1];
                long d2 = d1 - ((long)x[i - 1] - x[i - 2]);
                long d3 = d2 - (x[i - 1] - 2L * x[i - 2] + x[i - 3]);
                long d4 = d3 - (x[i - 1] - 3L * x[i - 2] + 3L * x[i - 3] - x[i - 4]);

                s0 += Math.Abs(a);
                s1 += Math.Abs(d1);
                s2 += Math.Abs(d2);
                s3 += Math.Abs(d3);
                s4 += Math.Abs(d4);
            }

            var totals = new[] { s0, s1, s2, s3, s4 };
            int best = 0;
            for (int i = 1; i < 5; i++) if (totals[i] < totals[best]) best = i;
            return best;
        }

        /// <summary>
        /// Fills r only from index `order` on; warm-up samples are not coded as residual, so
        /// earlier entries are left as they were.
        /// </summary>
        private static void FixedResidual(int[] x, int n, int order, int[] r)
        {
            for (int i = order; i < n; i++)
            {
                r[i] = order switch
                {
                    0 => x[i],
                    1 => x[i] - x[i - 1],
                    2 => x[i] - 2 * x[i - 1] + x[i - 2],
                    3 => x[i] - 3 * x[i - 1] + 3 * x[i - 2] - x[i - 3],
                    _ => x[i] - 4 * x[i - 1] + 6 * x[i - 2] - 4 * x[i - 3] + x[i - 4],
                };
            }
        }

        /// <summary>
        /// Windows the block, computes autocorrelation, solves predictors of each order by the
        /// Levinson–Durbin recursion, then quantizes a few orders and measures their exact coded
        /// size. Returns the cheapest order, shift and bit count, or Bits = long.MaxValue when none
        /// works.
        /// </summary>
        private (int Order, int Shift, long Bits) BestLpc(int[] x, int n, int bps)
        {
            if (_windowLength != n)
            {
                _window = new double[n];
                _windowLength = n;
                // Half Tukey (raised cosine, 0.5 fraction): flat in the middle, rising from 0 at
                // the start to 1 and back down to 0 at the end.
                int part = n / 4;
                for (int i = 0; i < n; i++)
                    _window[i] = i < part ? 0.5 - 0.5 * Math.Cos(Math.PI * i / part) :
                                 i >= n - part ? 0.5 - 0.5 * Math.Cos(Math.PI * (n - 1 - i) / part) : 1;
            }

            for (int i = 0; i < n; i++) _windowed[i] = x[i] * _window[i];

            // A predictor needs fewer coefficients than samples; for n over 64 this is always 12.
            int maxOrder = Math.Min(MaxLpcOrder, n - 1);
            for (int lag = 0; lag <= maxOrder; lag++)
            {
                double sum = 0;
                for (int i = lag; i < n; i++) sum += _windowed[i] * _windowed[i - lag];
                _autoc[lag] = sum;
            }

            // Silence: the predictor would divide by zero; the fixed path handles it.
            if (_autoc[0] <= 0) return (0, 0, long.MaxValue);

            // White-noise correction keeps near-silent blocks from over-fitting to numerical noise.
            _autoc[0] *= 1.000000001;

            var tmp = new double[maxOrder + 1];
            var prev = new double[maxOrder + 1];
            double error = _autoc[0];
            int solved = 0;

            // tmp[1..i] holds the order-i coefficients; each step updates the lower ones from the
            // previous order (prev) and the new reflection coefficient, and shrinks the prediction
            // error.
            for (int i = 1; i <= maxOrder; i++)
            {
                double acc = _autoc[i];
                for (int j = 1; j < i; j++) acc -= tmp[j] * _autoc[i - j];
                double reflection = acc / error;

                Array.Copy(tmp, prev, i);
                tmp[i] = reflection;
                for (int j = 1; j < i; j++) tmp[j] = prev[j] - reflection * prev[i - j];

                error *= 1.0 - reflection * reflection;
                // Stored shifted down one, so _coeffs[i][j] multiplies the sample j + 1 positions
                // back.
                for (int j = 0; j < i; j++) _coeffs[i][j] = tmp[j + 1];
                solved = i;

                // Stops once the error is no longer positive and finite; orders above `solved` are
                // then unavailable.
                if (error <= 0 || !double.IsFinite(error)) break;
            }

            // The optimal order is small almost everywhere, so only a few orders are quantized and
            // measured with the exact coefficients the bitstream will carry.
            var best = (Order: 0, Shift: 0, Bits: long.MaxValue);
            ReadOnlySpan<int> candidates = [2, 4, 6, 8, MaxLpcOrder];
            foreach (int order in candidates)
            {
                // Candidates ascend, so the first one above `solved` ends the search.
                if (order > solved) break;
                if (!Quantize(_coeffs[order], order, out int shift)) continue;
                if (!LpcResidual(x, n, order, shift, _work)) continue;

                // Header 8 bits, warm-up samples, 4-bit precision, 5-bit shift, coefficients, then
                // the Rice-coded residual.
                long bits = 8 + (long)order * bps + 4 + 5 + (long)order * Precision + Plan(_work, n, order, _tryPlan);
                if (bits >= best.Bits) continue;

                best = (order, shift, bits);
                // The scratch copies are overwritten by the next candidate, so the winner's
                // coefficients, residual and plan are kept here.
                Array.Copy(_qlp, _bestQlp, order);
                Array.Copy(_work, _lpc, n);
                _lpcPlan.CopyFrom(_tryPlan);
            }

            return best;
        }

        private bool Quantize(double[] coeffs, int order, out int shift)
        {
            double maxCoeff = 0;
            for (int i = 0; i < order; i++) maxCoeff = Math.Max(maxCoeff, Math.Abs(coeffs[i]));

            shift = 0;
            if (maxCoeff <= 0 || !double.IsFinite(maxCoeff)) return false;

            // One extra binary place of headroom keeps the largest coefficient inside the 15-bit
            // signed range.
            int headroom = (int)Math.Floor(Math.Log2(maxCoeff)) + 1;
            // A largest coefficient of 1.8 gives log2 0.85, headroom 1, shift 13, and 1.8 × 8192 ≈
            // 14746 fits below 16384.
            shift = Math.Clamp(14 - headroom, 0, Precision);

            double error = 0;
            for (int i = 0; i < order; i++)
            {
                // Each coefficient's rounding error is carried into the next, so the quantized set
                // tracks the originals' sum.
                double scaled = coeffs[i] * (1 << shift) + error;
                int q = (int)Math.Round(scaled);
                // Clamped to the 15-bit signed range −16384 to 16383.
                q = Math.Clamp(q, -(1 << (Precision - 1)), (1 << (Precision - 1)) - 1);
                error = scaled - q;
                _qlp[i] = q;
            }

            return true;
        }

        /// <summary>
        /// Predicts each sample from the previous `order` samples with the quantized coefficients;
        /// the arithmetic shift floors the prediction. Returns false if a residual leaves the int
        /// range, and that order is skipped.
        /// </summary>
        private bool LpcResidual(int[] x, int n, int order, int shift, int[] r)
        {
            for (int i = order; i < n; i++)
            {
                long sum = 0;
                for (int j = 0; j < order; j++) sum += (long)_qlp[j] * x[i - 1 - j];

                long value = x[i] - (sum >> shift);
                if (value is > int.MaxValue or < int.MinValue) return false;
                r[i] = (int)value;
            }
            return true;
        }

        private readonly ulong[] _sums = new ulong[256];

        /// <summary>
        /// Picks the Rice partition order and per-partition parameters for a residual whose first
        /// <paramref name="order"/> samples are warm-up, writes them into <paramref name="plan"/>
        /// and returns the residual section's estimated size in bits.
        /// </summary>
        private long Plan(int[] r, int n, int order, RicePlan plan)
        {
            Span<int> parameters = stackalloc int[1 << MaxPartitionOrder];
            long bestBits = long.MaxValue;
            for (int o = 0; o <= MaxPartitionOrder; o++)
            {
                // Partitions split the block evenly, and the first must hold more than the warm-up.
                if (o > 0 && ((n & ((1 << o) - 1)) != 0 || (n >> o) <= order)) break;
                // n = 4096 with order 12 allows orders 0–8 (smallest partition 16 samples); n =
                // 1000 stops after order 3, since 1000 is not divisible by 16.
                int partitions = 1 << o, size = n >> o;
                bool wide = false;
                // Two bits of coding method plus four of partition order.
                long bits = 2 + 4;
                for (int part = 0; part < partitions; part++)
                {
                    // The first partition skips the warm-up, so it holds size − order residuals.
                    int begin = part == 0 ? order : part * size, end = (part + 1) * size;
                    ulong sum = 0;
                    for (int i = begin; i < end; i++) sum += Fold(r[i]);
                    _sums[part] = sum;
                    var (parameter, cost) = BestParameter(sum, end - begin);
                    parameters[part] = parameter;
                    // Parameters above 14 need the 5-bit fields of method 1 (15 is the escape code).
                    wide |= parameter > 14;
                    bits += cost;
                }
                // All partitions share one field width, so a single wide parameter makes every
                // field 5 bits.
                bits += (long)partitions * (wide ? 5 : 4);
                // Ties keep the lower partition order.
                if (bits >= bestBits) continue;
                bestBits = bits;
                plan.Order = o;
                plan.Wide = wide;
                parameters[..partitions].CopyTo(plan.Parameters);
            }
            return bestBits;
        }

        /// <summary>
        /// Zigzag mapping: 0, −1, 1, −2 become 0, 1, 2, 3, so small magnitudes of either sign get
        /// short codes.
        /// </summary>
        private static uint Fold(int v) => (uint)((v << 1) ^ (v >> 31));

        /// <summary>
        /// For 100 samples summing to 1000, k = 0 to 4 cost 1100, 700, 550, 525 and 562, so k = 3
        /// wins at 525 bits.
        /// </summary>
        private static (int Parameter, long Bits) BestParameter(ulong sum, int samples)
        {
            var best = (Parameter: 0, Bits: long.MaxValue);
            for (int k = 0; k <= 30; k++)
            {
                // Each sample costs k + 1 bits (k low bits plus the unary terminator), and the
                // quotients add about sum >> k unary bits.
                long bits = (long)samples * (k + 1) + ((long)sum >>> k);
                if (bits < best.Bits) best = (k, bits);
                else if (bits > best.Bits) break;
            }
            return best;
        }

        /// <summary>
        /// Emits the residual as Plan laid it out: method, partition order, then per partition its
        /// parameter and each sample's Rice code.
        /// </summary>
        private static void WriteResidual(BitWriter w, int[] r, int n, int predictorOrder, RicePlan plan)
        {
            w.Write(plan.Wide ? 1u : 0u, 2);
            w.Write((uint)plan.Order, 4);
            int partitions = 1 << plan.Order;
            int size = n >> plan.Order;
            int fieldBits = plan.Wide ? 5 : 4;

            for (int part = 0; part < partitions; part++)
            {
                int parameter = plan.Parameters[part];
                w.Write((uint)parameter, fieldBits);
                int begin = part == 0 ? predictorOrder : part * size;
                int end = (part + 1) * size;

                for (int i = begin; i < end; i++)
                {
                    uint folded = Fold(r[i]);
                    uint high = folded >> parameter;
                    // Rice code: `high` zeros, a one, then the low `parameter` bits.
                    uint low = parameter == 0 ? 0 : (uint)(folded & ((1u << parameter) - 1));

                    // A code longer than 32 bits cannot go through one Write, so the zeros are
                    // written separately.
                    if (high + 1 + parameter > 32)
                    {
                        w.Zeros(high);
                        w.Write(1, 1);
                        if (parameter > 0) w.Write(folded & ((1u << parameter) - 1), parameter);
                    }
                    else
                    {
                        // Writing (1 << parameter) | low in high + 1 + parameter bits produces the
                        // zeros as leading padding; parameter 3, folded 13 gives high 1, low 5,
                        // bits 0 1 101.
                        w.Write((1u << parameter) | low, (int)(high + 1 + parameter));
                    }
                }
            }
        }

        /// <summary>
        /// Partition order, field width and one Rice parameter per partition, filled by Plan and
        /// read by WriteResidual.
        /// </summary>
        private sealed class RicePlan
        {
            public int Order;
            public bool Wide;
            public readonly int[] Parameters = new int[1 << MaxPartitionOrder];

            public void CopyFrom(RicePlan other)
            {
                Order = other.Order;
                Wide = other.Wide;
                // Only the 2^Order parameters in use are copied.
                Array.Copy(other.Parameters, Parameters, 1 << other.Order);
            }
        }
    }
}
