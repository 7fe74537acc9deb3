namespace AlsaFen.Core;

/// <summary>Helpers for named arrangement shapes (<see cref="ArrangePreset"/>).</summary>
public static class ArrangePresets
{
    /// <summary>A user preset's Id prefix (<c>user:Name</c>): a namespace, so a user preset's Id can never collide with a
    /// bundled one.</summary>
    public const string UserPrefix = "user:";

    /// <summary>Hand a preset over validated and NORMALISED: empty or overlong name rejected, Base in range, Id derived from
    /// the trimmed name.</summary>
    public static ArrangePreset Validated(ArrangePreset preset)
    {
        // The length check is on the untrimmed name, so surrounding spaces count toward the 80.
        if (string.IsNullOrWhiteSpace(preset.Name) || preset.Name.Length > 80)
        {
            throw new ArgumentException("A preset needs a name of up to 80 characters.");
        }
        // Guards a Base cast from an out-of-range integer, such as one read from a saved file.
        if (!Enum.IsDefined(preset.Base))
        {
            throw new ArgumentException("Unknown base genre.");
        }
        // The Id is always rederived, so any Id the preset came with, including a bundled one's,
        // is replaced by a user Id.
        return preset with { Id = UserPrefix + preset.Name.Trim(), Name = preset.Name.Trim() };
    }
}
