using System.Text.Json.Nodes;

namespace AlsaFen.Core.Commands;

/// <summary>
/// Short declarations of parameters and result shapes: I (by type name), D (number), B (boolean),
/// S (string); a name or type ending in '?', or a default value, makes the parameter optional.
/// </summary>
public static partial class DawCommands
{
    private static CommandParameter Declared(string name, string? type, CommandParamType fallback, string? defaultValue = null)
    {
        bool optional = name.EndsWith('?') || type?.EndsWith('?') == true || defaultValue is not null;
        name = name.TrimEnd('?');
        var kind = type is null ? fallback : CommandParamTypes.Parse(type);
        var description = (type ?? fallback.ToString().ToLowerInvariant()) + (defaultValue is null ? "" : " (default " + defaultValue + ")");
        return new CommandParameter(name, kind, description, !optional);
    }

    /// <summary>A parameter of the named type ("uint64", "number?", "uint64[]?", "string", ...).</summary>
    static CommandParameter I(string name, string type) => Declared(name, type, CommandParamType.Integer);

    /// <summary>A number; the second argument is a type ("number?") or a default value ("6").</summary>
    static CommandParameter D(string name, string? typeOrDefault = null) =>
        typeOrDefault is null || char.IsLetter(typeOrDefault[0])
            ? Declared(name, typeOrDefault, CommandParamType.Number)
            : Declared(name, null, CommandParamType.Number, typeOrDefault);

    /// <summary>A boolean, optionally with its default ("true").</summary>
    static CommandParameter B(string name, string? defaultValue = null) => Declared(name, null, CommandParamType.Boolean, defaultValue);

    /// <summary>A string, optionally with a type spelling ("string?").</summary>
    static CommandParameter S(string name, string? type = null) => Declared(name, type, CommandParamType.String);

    /// <summary>A command that returns nothing.</summary>
    static Json NoOut { get; } = new("null");

    /// <summary>A command that returns one field.</summary>
    static Json R(string name, string type) => new($"{{ {name}: {type} }}");

    /// <summary>A command that returns the id of what it made.</summary>
    static Json ReturnsId(string name, bool optional = false) => new(optional ? $"{{ {name} }} or null" : $"{{ {name} }}");

    /// <summary>A finite number rounded for reports; null otherwise.</summary>
    static JsonNode? N(double value) => double.IsFinite(value) ? Math.Round(value, 3) : null;

    /// <summary>A command that answers with a true/false field.</summary>
    static Json Bool() => new("{ boolean }");

    /// <summary>A command that answers with a structured object, named for the reader.</summary>
    static Json Rich(string shape) => new(shape);

    /// <summary>The from..to of an edit: as given, else the time selection's.</summary>
    static (double From, double To) ResolveRange(CommandArgs a, DawSession s)
    {
        double? from = a.OptionalNumber("from"), to = a.OptionalNumber("to");
        if (s.TimeSelection is { } selection)
        {
            from ??= selection.From;
            to ??= selection.To;
        }
        if (from is not { } start || to is not { } end)
            throw new ArgumentException("Give from and to, or select a time range first.");
        if (!(end > start)) throw new ArgumentException("to must be after from.");
        return (start, end);
    }

    /// <summary>The LFO device a command names; no trackId means the master's chain (0).</summary>
    static (ulong Track, ulong Device) LfoTarget(CommandArgs a) => (a.Has("trackId") ? a.Id("trackId") : 0, a.Id("deviceId"));

    /// <summary>A measured value for a report: finite and rounded to 0.01, or null.</summary>
    static JsonNode? Val(double? value) => value is double v && double.IsFinite(v) ? Math.Round(v, 2) : null;
}
