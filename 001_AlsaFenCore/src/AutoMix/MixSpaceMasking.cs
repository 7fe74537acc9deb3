namespace AlsaFen.Core;

/// <summary>
/// Masking in the Mix Space: how far two sounds meet in a band. Partial, so the other masking
/// measures can stand beside this one in their own files.
/// </summary>
public static partial class MixSpaceMasking
{
    /// <summary>The level gap, in dB, at which two sounds in a band no longer fight: the louder simply covers the quieter.</summary>
    public const double ConflictRangeDb = 12;

    /// <summary>
    /// How far two sounds meet in one band frame, from their levels there in dB: 1 at the same
    /// level, falling to 0 at <see cref="ConflictRangeDb"/> apart.
    /// </summary>
    public static double BandConflict(double aDb, double bDb) =>
        double.IsFinite(aDb) && double.IsFinite(bDb)
            ? Math.Clamp(1 - Math.Abs(aDb - bDb) / ConflictRangeDb, 0, 1)
            : 0;
}
