namespace AlsaFen.Core.Commands;

/// <summary>
/// The JSON shape of what a command returns, as the catalog shows it ("null", "{ clipId }", ...).
/// </summary>
public sealed record Json(string Shape)
{
    public override string ToString() => Shape;
}
