using AlsaFen.Core.AutoMix;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Auto Mix learning ──────────────

    /// <summary>
    /// Counts a verdict on a suggestion of this kind: accepted (slot 0) or dismissed (slot 1).
    /// <see cref="AutoMixLearnedKinds"/> reads these counts to decide which kinds are asked less.
    /// </summary>
    private void CountChoice(AutoMixFindingKind kind, bool dismissed)
    {
        var key = kind.ToString();
        if (!Choices.TryGetValue(key, out var counts) || counts.Length != 2)
            Choices[key] = counts = new int[2];
        counts[dismissed ? 1 : 0]++;
        _autoMixCache = null;
        if (Preferences is not null) PreferencesChanged?.Invoke();
    }
}
