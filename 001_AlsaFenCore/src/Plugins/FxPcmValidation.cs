/*
 * Reports whether a sample span contains any NaN or infinite value; an empty span yields false.
 */
namespace AlsaFen.Core.Plugins;

internal static class FxPcmValidation
{
    internal static bool ContainsAnyExceptFinite(this ReadOnlySpan<float> samples)
    {
        foreach (var sample in samples)
        {
            if (!float.IsFinite(sample))
                return true;
        }

        return false;
    }
}
