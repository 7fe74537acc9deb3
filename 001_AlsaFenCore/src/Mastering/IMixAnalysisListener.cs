namespace AlsaFen.Core.Mastering;

/// <summary>The analyser's two feeds. <see cref="Block"/> carries the master's stereo audio; <see cref="Frame"/>
/// carries one spectrum frame, ready-made for a spectrum display. Both run on the audio thread and must not
/// block.</summary>
public interface IMixAnalysisListener
{
    /// <summary>
    /// Interleaved stereo samples of the master. Runs on the audio thread, so it must not allocate,
    /// lock or block.
    /// </summary>
    void Block(ReadOnlySpan<float> stereo);

    /// <summary>
    /// One spectrum frame; bin i is centred at i times binHz.
    /// </summary>
    void Frame(ReadOnlySpan<double> binPower, double binHz);
}
