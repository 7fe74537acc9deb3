/*
 * Immutable description of a keyboard command: its identifier, category, display name, default
 * gesture text and the action it runs.
 */
namespace AlsaFen.App.Infrastructure;

public sealed class KeyCommand(string id, string category, string name, string defaultGesture,
                               Action run)
{
    public string Id { get; } = id;
    public string Category { get; } = category;
    public string Name { get; } = name;
    public string DefaultGesture { get; } = defaultGesture;
    public Action Run { get; } = run;
}
