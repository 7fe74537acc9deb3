namespace AlsaFen.Engine;

/// <summary>The factory impulse preset list entry.</summary>
/// <param name="Id">Stable kebab-case id - the path ref is <c>factory:&lt;Id&gt;</c>.</param>
/// <param name="Name">Display name.</param>
/// <param name="Category">Grouping category for the picker.</param>
/// <param name="Channels">1 mono, 2 stereo.</param>
/// <param name="Seconds">Preset length in seconds.</param>
public sealed record FactoryImpulse(
    string Id,
    string Name,
    string Category,
    int Channels,
    float Seconds)
{
    /// <summary>The owning reference for this preset: <c>factory:&lt;Id&gt;</c>.</summary>
    public string Reference => "factory:" + Id;
}
