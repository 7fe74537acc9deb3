namespace AlsaFen.Core.Persistence;

/// <summary>Persisted form of one DAW mix-space layout (tab arrangement).</summary>
public sealed class MixSpaceSceneDto
{
    /// <summary>
    /// A fresh Guid is assigned on construction. A loaded scene keeps the Id from the file, so only
    /// new scenes get a new one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string? Name { get; set; }

    /// <summary>Tab definitions in order.</summary>
    public List<SceneTabDto> Tabs { get; set; } = [];

    /// <summary>
    /// The state members are opaque strings written as-is; null means no saved state.
    /// </summary>
    public string? MasterStates { get; set; }

    public string? TrackStates { get; set; }

    public string? RackStates { get; set; }

    public string? DeviceStates { get; set; }
}
