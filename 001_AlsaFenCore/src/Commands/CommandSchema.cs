using System.Text.Json.Nodes;

namespace AlsaFen.Core.Commands;

/// <summary>Parameter types written as text ("integer", "uint64[]?", "number", ...), as some command groups declare them.</summary>
internal static class CommandParamTypes
{
    /// <summary>The type a spelling names; a trailing '?' (optional) is ignored here.</summary>
    public static CommandParamType Parse(string? type) => (type ?? "integer").TrimEnd('?').ToLowerInvariant() switch
    {
        "integer" or "int" or "uint64" or "int64" or "long" or "id" => CommandParamType.Integer,
        "number" or "double" or "float" => CommandParamType.Number,
        "boolean" or "bool" => CommandParamType.Boolean,
        "string" or "text" => CommandParamType.String,
        "integer[]" or "int[]" or "uint64[]" or "ids" or "integerlist" => CommandParamType.IntegerList,
        "json" => CommandParamType.Json,
        _ => CommandParamType.Json,
    };
}

public sealed partial record CommandParameter
{
    /// <summary>
    /// A parameter declared by title and type name; it is optional when it has a default value,
    /// and the description defaults to the title.
    /// </summary>
    public CommandParameter(string name, string title, string type = "integer", object? DefaultValue = null, string? Description = null)
        : this(name, CommandParamTypes.Parse(type), Description ?? title, DefaultValue is null) { }
}

/// <summary>The same declaration as <see cref="CommandParameter"/>'s title form, usable as <c>new Param(...)</c>.</summary>
public sealed record Param(string Name, string Title, string Type = "integer", object? DefaultValue = null, string? Description = null)
{
    /// <summary>Set by the typed form; otherwise a parameter is required when it has no default.</summary>
    public bool? Required { get; init; }

    /// <summary>The typed form: name, type, description and whether it is required.</summary>
    public Param(string name, CommandParamType type, string description, bool required = true)
        : this(name, description, type.ToString(), null, description) => Required = required;

    public static implicit operator CommandParameter(Param p) =>
        new CommandParameter(p.Name, p.Title, p.Type, p.DefaultValue, p.Description) with { Required = p.Required ?? p.DefaultValue is null };
}

/// <summary>Clamp as an extension, the form some command groups use ("x.Clamp(0, 1)").</summary>
internal static class NumberClamp
{
    public static double Clamp(this double value, double min, double max) => Math.Clamp(value, min, max);
    public static int Clamp(this int value, int min, int max) => Math.Clamp(value, min, max);
}

/// <summary>
/// A command declared by behaviour: <paramref name="Mutates"/> commands are undoable edits run
/// through <paramref name="Invoke"/>; reads run through <paramref name="Get"/>.
/// </summary>
public sealed record CommandSpec(string Name, string Description, bool Mutates,
    Func<CommandArgs, JsonNode?>? Get = null, Func<CommandArgs, JsonNode?>? Invoke = null,
    IReadOnlyList<CommandParameter>? Parameters = null);

/// <summary>The short registration forms some command groups use, on top of <see cref="CommandRegistry.Register"/>.</summary>
public static class CommandRegistryForms
{
    /// <summary>Name, description, parameters, result shape and handler; the rollback note joins the description.</summary>
    public static void Register(this CommandRegistry registry, string name, string description,
        IReadOnlyList<CommandParameter> parameters, Json result, Func<CommandArgs, JsonNode?> handler,
        string? rollback = null, bool idempotent = false) =>
        registry.Register(new CommandInfo(name, name, Describe(description, rollback, idempotent), parameters, result.Shape), handler);

    /// <summary>The async form: an async command is never undoable.</summary>
    /// <remarks>Ranked below the sync form, so a handler that only returns null stays synchronous.</remarks>
    [System.Runtime.CompilerServices.OverloadResolutionPriority(-1)]
    public static void Register(this CommandRegistry registry, string name, string description,
        IReadOnlyList<CommandParameter> parameters, Json result, Func<CommandArgs, Task<JsonNode?>> handler,
        string? rollback = null, bool idempotent = false) =>
        registry.RegisterAsync(new CommandInfo(name, name, Describe(description, rollback, idempotent), parameters, result.Shape, Undoable: false), handler);

    public static void Register(this CommandRegistry registry, CommandSpec spec) =>
        registry.Register(new CommandInfo(spec.Name, spec.Name, spec.Description, spec.Parameters ?? [], "json", spec.Mutates),
            spec.Invoke ?? spec.Get ?? throw new ArgumentException($"Command '{spec.Name}' has no handler."));

    private static string Describe(string description, string? rollback, bool idempotent) =>
        description + (rollback is null ? "" : " Rollback: " + rollback + ".") + (idempotent ? " Repeating it changes nothing." : "");
}

public sealed partial record CommandInfo
{
    /// <summary>A command without parameters; by default it returns nothing and is one Undo step.</summary>
    public CommandInfo(string Name, string Title, string Description, string Result = "null", bool Undoable = true)
        : this(Name, Title, Description, [], Result, Undoable) { }

    /// <summary>The selection token ($clipId or $trackId, without the $) a macro step projects onto.</summary>
    public string? ProjectionKey =>
        Parameters.Any(p => p.Name == "clipId") ? "clipId" : Parameters.Any(p => p.Name == "trackId") ? "trackId" : null;
}

/// <summary>Limits of one action macro run.</summary>
public static class MacroExecutionLimit
{
    /// <summary>Expanded step arguments, summed over the run.</summary>
    public const int MaximumSerializedCharacters = 256 * 1024;
}
