/*
 * Turns each AutoMixRole into a lowercase id and a display name, and parses an id back into its
 * role.
 */
namespace AlsaFen.Core.AutoMix;

public static class AutoMixRoles
{
    public static string Id(AutoMixRole role) => role.ToString().ToLowerInvariant();
    public static string Name(AutoMixRole role) => role switch { AutoMixRole.Snare => "Snare / Clap", AutoMixRole.Hats => "Hats / Cymbals", AutoMixRole.Music => "Chords / Synth", _ => role.ToString() };
    public static readonly IReadOnlyList<AutoMixRole> All = Enum.GetValues<AutoMixRole>();
    /// <summary>
    /// Matching is exact and case-sensitive, so "Kick" finds nothing; an unknown id returns false
    /// with the role set to Other.
    /// </summary>
    public static bool TryParse(string id, out AutoMixRole role)
    {
        foreach (var candidate in All)
            if (Id(candidate) == id) { role = candidate; return true; }
        role = AutoMixRole.Other; return false;
    }
}
