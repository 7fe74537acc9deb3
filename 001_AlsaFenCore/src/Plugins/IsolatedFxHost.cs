/*
 * Checks an external FX request, then builds an IsolatedFxSession from the start factory, the
 * limits or their defaults, and a temp root, and opens it.
 */
using System.Diagnostics;
namespace AlsaFen.Core.Plugins;
public sealed class IsolatedFxHost(Func<ProcessStartInfo> start,
    FxWorkerLimits? limits = null, string? tempRoot = null)
{
    public async Task<IsolatedFxSession> OpenAsync(string typeId,
        uint sampleRate = 48000, uint blockSize = 512, CancellationToken cancellation = default,
        bool instrument = false)
    {
        var effective = limits ?? FxWorkerLimits.Default; effective.Validate();
        // Rejects type ids without '|' or over 4096 characters, and big-endian machines, per the
        // PCM byte-order error.
        if (!AlsaFen.Engine.PluginPreflight.IsPlugin(typeId) || typeId.Length > 4096 ||
            !typeId.Contains('|') || sampleRate is < 8000 or > 192000 ||
            blockSize is < 16 or > 4096 || !BitConverter.IsLittleEndian)
            throw new ArgumentException("Invalid external FX, rate, block size or PCM byte order.");
        cancellation.ThrowIfCancellationRequested();
        var session = new IsolatedFxSession(start, effective,
            tempRoot ?? Path.GetTempPath(), blockSize);
        // Any failure, cancellation included, aborts the half-opened session before the original
        // exception is rethrown.
        try { await session.OpenAsync(typeId, sampleRate, cancellation, instrument).ConfigureAwait(false); return session; }
        catch { await session.AbortAsync().ConfigureAwait(false); throw; }
    }
}
