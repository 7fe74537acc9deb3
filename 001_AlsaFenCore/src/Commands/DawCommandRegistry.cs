using System.Text.Json.Nodes;

namespace AlsaFen.Core.Commands;

/// <summary>
/// The short form of registration the "daw.*" command groups use: a name, a one-line description
/// and a handler. Each command goes into the shared <see cref="CommandRegistry"/> as one undoable
/// command whose title is its name.
/// </summary>
public sealed class DawCommandRegistry(CommandRegistry registry)
{
    public CommandRegistry Registry => registry;

    public void Register(string name, string description, Func<CommandArgs, JsonNode?> handler) =>
        registry.RegisterRaw(new CommandInfo(name, name, description, []), handler);
}
