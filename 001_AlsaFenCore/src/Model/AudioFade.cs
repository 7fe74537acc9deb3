/*
 * Checks fade parameters and maps fade progress to gain, optionally bending progress with a curve
 * before the shape is applied.
 */
namespace AlsaFen.Core.Model;

using AlsaFen.Engine;

/// <summary>Shared fade validation and gain curves.</summary>
public static class AudioFade
{
    public static void Validate(AudioFadeShape shape, double curve)
    {
        if (!Enum.IsDefined(shape) || !double.IsFinite(curve) || curve is < -1d or > 1d)
            throw new ArgumentException("Fade shape must be linear/equalPower and curve must be-1..1.");
    }

    public static double Gain(double progress, AudioFadeShape shape, double curve = 0d)
    {
        double p = Math.Clamp(progress, 0d, 1d);
        // Endpoints return unchanged, so gain is exactly 0 and 1 there.
        if (p is <= 0 or >= 1) return p;
        if (curve != 0)
        {
            // Symmetric S-curve: positive values steepen the middle, negative values flatten it.
            double exponent = Math.Pow(2d, 3d * curve);
            double magnitude = Math.Pow(p, exponent), opposite = Math.Pow(1d - p, exponent);
            p = magnitude / (magnitude + opposite);
        }
        return shape == AudioFadeShape.EqualPower ? Math.Sin(Math.PI / 2d * p) : p;
    }
}
