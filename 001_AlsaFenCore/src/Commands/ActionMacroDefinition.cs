/*
 * Models a macro as a named, ordered list of steps, each an operation ID plus JSON arguments, with
 * fixed caps on macro count, step count and argument size. ValidateShape throws ArgumentException
 * at the first broken rule. Normalize builds a list of macros that pass ValidateShape, as deep
 * copies.
 */
using System.Linq;

namespace AlsaFen.Core.Commands;

public sealed record ActionMacroStep(string OperationId, System.Text.Json.Nodes.JsonObject Arguments);

public sealed record ActionMacroDefinition(string Id, string Name, List<ActionMacroStep> Steps)
{
    public const int MaxMacros = 64;
    public const int MaxSteps = 64;
    public const int MaxJsonLength = 64 * 1024;
    public static string NewId() => "actionMacro." + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Accepts only the prefix followed by 32 hex digits with no hyphens, which is the form NewId
    /// produces.
    /// </summary>
    public static bool ValidId(string? id) => id is not null && id.StartsWith("actionMacro.", StringComparison.Ordinal) && Guid.TryParseExact(id["actionMacro.".Length..], "N", out _);
    /// <summary>
    /// Arguments are deep-cloned, so editing a copy's JSON leaves the source macro unchanged.
    /// </summary>
    public ActionMacroDefinition Copy() => new(Id, Name, Steps.Select(s => new ActionMacroStep(s.OperationId, (System.Text.Json.Nodes.JsonObject)s.Arguments.DeepClone())).ToList());
    public void ValidateShape()
    {
        if (!ValidId(Id)) throw new ArgumentException("Invalid action macro ID.");
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 120) throw new ArgumentException("Macro name must contain1..120 characters.");
        if (Steps is null || Steps.Count is < 1 or > MaxSteps) throw new ArgumentException("A macro needs1..64 steps.");
        foreach (var step in Steps)
        {
            if (step is null || step.Arguments is null) throw new ArgumentException("Every step needs an operation ID and JSON object.");
            OperationId.Validate(step.OperationId);
        }
        // Counts characters, not UTF-8 bytes, of each compact JSON string plus its operation ID,
        // summed over all steps.
        var serializedSize = Steps.Sum(s => s.Arguments.ToJsonString().Length + s.OperationId.Length);
        if (serializedSize > MaxJsonLength) throw new ArgumentException("Macro arguments exceed64 KiB.");
    }
    public static List<ActionMacroDefinition> Normalize(IEnumerable<ActionMacroDefinition>? definitions)
    {
        var result = new List<ActionMacroDefinition>();
        // The cap is applied before validation, so nulls and invalid entries still use up places
        // among the first 64.
        foreach (var d in (definitions ?? []).Take(MaxMacros))
        {
            try
            {
                if (d is null) continue;
                d.ValidateShape();
                // The first macro with a given ID wins and later duplicates are dropped.
                if (result.All(m => m.Id != d.Id)) result.Add(d.Copy());
            }
            catch (ArgumentException) { }
        }
        return result;
    }
}
