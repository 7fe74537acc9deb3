using System;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

/// <summary>What an export writes: range, sample rate, format, encoding, tail, dither, normalization and
/// analysis. The options are validated when the frame count is computed.</summary>
public sealed record AudioExportOptions
{
    /// <summary>Start position in beats (inclusive).</summary>
    public double Start { get; init; }
    /// <summary>End position in beats (exclusive). Must be greater than Start.</summary>
    public double End { get; init; }
    /// <summary>Output sample rate in Hz.</summary>
    public uint SampleRate { get; init; }
    /// <summary>WAV, AIFF or FLAC.</summary>
    public AudioExportFormat Format { get; init; }
    /// <summary>PCM or float container layout.</summary>
    public AudioExportEncoding Encoding { get; init; }
    public bool Realtime { get; init; }
    /// <summary>Extra seconds rendered after End so release and reverb tails are not chopped (0..60).</summary>
    public double TailSeconds { get; init; }
    public bool Dither { get; init; }
    /// <summary>Output normalization mode.</summary>
    public AudioNormalization Normalize { get; init; }
    /// <summary>LUFS target when Normalize is Loudness (-60..0). dBTP true-peak target when Normalize is Peak (-20..0).</summary>
    public double Target { get; init; }
    /// <summary>Ceiling in dBTP (-20..0).</summary>
    public double Ceiling { get; init; }
    /// <summary>Analyze the delivered file after export.</summary>
    public bool Analyze { get; init; }

    public AudioExportOptions(
        double Start, double End,
        uint SampleRate = 48_000,
        AudioExportFormat Format = AudioExportFormat.Wav,
        AudioExportEncoding Encoding = AudioExportEncoding.Pcm24,
        bool Realtime = false,
        double TailSeconds = 1.0, bool Dither = true,
        AudioNormalization Normalize = AudioNormalization.None, double Target = -14.0, double Ceiling = -1.0, bool Analyze = false)
    {
        this.Start = Start; this.End = End; this.SampleRate = SampleRate;
        this.Format = Format; this.Encoding = Encoding; this.Realtime = Realtime;
        this.TailSeconds = TailSeconds; this.Dither = Dither;
        this.Normalize = Normalize; this.Target = Target; this.Ceiling = Ceiling; this.Analyze = Analyze;
    }

    /// <summary>
    /// Pcm32 and Float32 both map to 32 bits.
    /// </summary>
    public int Bits => Encoding switch
    {
        AudioExportEncoding.Pcm16 => 16,
        AudioExportEncoding.Pcm24 => 24,
        _ => 32,
    };

    /// <summary>
    /// FLAC output, any normalization, or analysis all go through the float WAV intermediate before
    /// the final file is produced.
    /// </summary>
    public bool NeedsFinishing => Format == AudioExportFormat.Flac || Normalize != AudioNormalization.None || Analyze;

    /// <summary>The float WAV the finishing passes work from: no dither, no normalization, no analysis.</summary>
    internal AudioExportOptions Intermediate => this with
    {
        Format = AudioExportFormat.Wav,
        Encoding = AudioExportEncoding.Float32,
        Dither = false,
        Normalize = AudioNormalization.None,
        Analyze = false,
    };

    public long FrameCount(AlsaFen.Core.Model.Project project)
    {
        // Validation runs first, so a zero, negative or non-finite tempo is rejected before it
        // reaches any duration calculation.
        Validate(project.Tempo);
        return CheckedFrames(project.TempoMap.Duration(Start, End, project.Tempo));
    }

    /// <summary>Range frames + tail, rejecting anything past the 4 GB limit.</summary>
    private long CheckedFrames(double seconds)
    {
        // Frames are rounded up so the last partial frame is kept. For example, a 10 s range plus
        // a 1 s tail at 48000 Hz gives 528000 frames.
        var frames = Math.Ceiling((seconds + TailSeconds) * SampleRate);
        // The finishing path renders the 32-bit float intermediate, so its size uses 4 bytes per
        // sample whatever the final Bits are.
        var bytesByFrame = NeedsFinishing ? 4 : Bits / 8;
        // The size checked is frames × 2 × bytes per sample. At 24-bit, 528000 frames give 528000
        // × 2 × 3 = 3168000 bytes. A non-finite frame count is also rejected here.
        if (!double.IsFinite(frames) || frames * 2 * bytesByFrame > 4_294_967_167.0)
            throw new ArgumentException(NeedsFinishing
                ? "Export exceeds the 4 GB render limit (about 3 hours at 48 kHz)."
                : "Export exceeds the 4 GB WAV/AIFF limit.");
        // The earlier bound keeps this value small enough for the cast to long to be exact.
        return (long)frames;
    }

    private void Validate(double tempo)
    {
        // Start must be non-negative and strictly before End. The tail must be 0..60 s and the
        // sample rate 8000..192000 Hz.
        if (!Enum.IsDefined(Format) || !Enum.IsDefined(Encoding) || !double.IsFinite(Start) || !double.IsFinite(End) ||
            Start < 0.0 || End <= Start || !double.IsFinite(TailSeconds) || TailSeconds < 0.0 || TailSeconds > 60.0 ||
            SampleRate is < 8000 or > 192_000 || !double.IsFinite(tempo) || tempo <= 0.0)
            throw new ArgumentException("Invalid export range, sample rate or tail (0–60 seconds).");
        if (Format == AudioExportFormat.Aiff && Encoding == AudioExportEncoding.Float32)
            throw new ArgumentException("AIFF supports PCM 16/24/32; choose WAV for 32-bit float.");
        if (Format == AudioExportFormat.Flac && Encoding is not (AudioExportEncoding.Pcm16 or AudioExportEncoding.Pcm24))
            throw new ArgumentException("FLAC supports 16- and 24-bit PCM.");
        // Target is range-checked only for Loudness or Peak. With None it only needs to be finite,
        // while Ceiling is always limited to -20..0.
        if (!Enum.IsDefined(Normalize) || !double.IsFinite(Target) || !double.IsFinite(Ceiling)
            || Ceiling is < -20.0 or > 0.0
            || (Normalize == AudioNormalization.Loudness && Target is < -60.0 or > 0.0)
            || (Normalize == AudioNormalization.Peak && Target is < -20.0 or > 0.0))
            throw new ArgumentException("Normalization target must be −60…0 LUFS (loudness) or −20…0 dBTP (peak); ceiling −20…0 dBTP.");
    }

    /// <summary>Tempo-only variant for callers without a loaded project.</summary>
    public long FrameCount(double tempo)
    {
        Validate(tempo);
        // This assumes a constant tempo. For example, 8 beats at 120 BPM gives 8 × 60 / 120 = 4
        // seconds.
        return CheckedFrames((End - Start) * 60.0 / tempo);
    }

    /// <summary>
    /// The parameter order mirrors the constructor, so positional deconstruction matches positional
    /// construction.
    /// </summary>
    public void Deconstruct(
        out double Start, out double End,
        out uint SampleRate,
        out AudioExportFormat Format,
        out AudioExportEncoding Encoding,
        out bool Realtime,
        out double TailSeconds, out bool Dither,
        out AudioNormalization Normalize, out double Target, out double Ceiling, out bool Analyze)
    {
        Start = this.Start; End = this.End; SampleRate = this.SampleRate;
        Format = this.Format; Encoding = this.Encoding; Realtime = this.Realtime;
        TailSeconds = this.TailSeconds; Dither = this.Dither;
        Normalize = this.Normalize; Target = this.Target; Ceiling = this.Ceiling; Analyze = this.Analyze;
    }
}
