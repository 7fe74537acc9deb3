using System.Text.Json.Nodes;
namespace AlsaFen.Core.Commands;
/// <summary>Bound to one model/registry identity.  A session can be switched or replaced between steps,
/// so a selection token must never be re-read from a registry property at transfer time.</summary>
public sealed record ActionMacroTarget(DawSession Session, CommandRegistry Commands,
    IReadOnlyDictionary<string, JsonNode?> Selection, string? ProjectId = null);
/// <summary>Resolves the authoritative per-tab model/registry before every macro step.</summary>
public sealed record ActionMacroWorkspace(
    Func<CommandInfo, JsonObject, JsonNode?, ActionMacroTarget> ResolveProject,
    Action<ActionMacroTarget>? TargetChanged = null);
