// Internal result‑reference resolution for action macros
namespace AlsaFen.Core.Commands;
using System.Globalization;

/// <summary>
/// Replaces result references in a macro step's arguments, which are objects like {"$result": 2,
/// "path": "/trackId"}, with values taken from earlier steps' results.
/// </summary>
internal static class ActionMacroResults
{
    private sealed record Reference(int Step, string[] Path);

    private static Reference Parse(System.Text.Json.Nodes.JsonObject obj, int currentStep)
    {
        // Only "$result" and an optional "path" key are allowed. NumberStyles.None rejects signs,
        // spaces and decimals, and a quoted string value fails because its JSON text keeps the
        // quotes. With currentStep 3, only steps 1 and 2 pass.
        if (obj.Count is < 1 or > 2 || obj.Any(p => p.Key is not ("$result" or "path"))
            || obj["$result"] is not System.Text.Json.Nodes.JsonValue id
            || !int.TryParse(id.ToJsonString(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var step) || step < 1 || step >= currentStep)
        {
            throw new ArgumentException("A result reference needs an earlier step number in '$result' (steps start at1) and optional 'path'.");
        }

        var path = "";
        // A missing "path" leaves the empty path, but a "path" that is present and not a string,
        // including JSON null, is rejected.
        if (obj.TryGetPropertyValue("path", out var pathNode)
            && (pathNode is not System.Text.Json.Nodes.JsonValue pathValue || !pathValue.TryGetValue<string>(out path!)))
        {
            throw new ArgumentException("Result 'path' must be a JSON pointer string, for example '/trackId'.");
        }

        // An empty path selects the whole result of the step.
        if (path.Length == 0)
        {
            return new Reference(step, []);
        }
        if (!path.StartsWith('/'))
        {
            throw new ArgumentException("Result path must be empty or start with '/'.");
        }

        // Decodes a JSON pointer, so "/a~1b/c" gives the segments "a/b" and "c".
        var segments = path[1..].Split('/');
        for (var i = 0; i < segments.Length; i++)
        {
            var segment = segments[i];
            for (var j = 0; j < segment.Length; j++)
            {
                if (segment[j] != '~')
                {
                    continue;
                }
                // Every "~" must be followed by "0" or "1", so "~" at the end or "~2" is rejected.
                if (++j >= segment.Length || (segment[j] is not '0' and not '1'))
                {
                    throw new ArgumentException("Result path escapes must be '~0' for '~' or '~1' for '/'.");
                }
            }
            // "~1" is replaced before "~0", so "~01" becomes "~1" and not "/".
            segments[i] = segment.Replace("~1", "/", StringComparison.Ordinal).Replace("~0", "~", StringComparison.Ordinal);
        }
        return new Reference(step, segments);
    }

    /// <summary>
    /// Copies the tree recursively and replaces every object that holds "$result", at any depth,
    /// with what resolve returns. All other nodes are deep-cloned, so the output shares no nodes
    /// with the input.
    /// </summary>
    private static System.Text.Json.Nodes.JsonNode? Rewrite(
        System.Text.Json.Nodes.JsonNode? node, int currentStep, Func<Reference, System.Text.Json.Nodes.JsonNode?> resolve) => node switch
    {
        System.Text.Json.Nodes.JsonObject obj when obj.ContainsKey("$result") => resolve(Parse(obj, currentStep)),
        System.Text.Json.Nodes.JsonObject obj => new System.Text.Json.Nodes.JsonObject(obj.Select(p => new KeyValuePair<string, System.Text.Json.Nodes.JsonNode?>(p.Key, Rewrite(p.Value, currentStep, resolve)))),
        System.Text.Json.Nodes.JsonArray arr => new System.Text.Json.Nodes.JsonArray(arr.Select(p => Rewrite(p, currentStep, resolve)).ToArray()),
        _ => node?.DeepClone(),
    };

    /// <summary>Temporary arguments used only for validation; reference targets and values are checked later.</summary>
    public static System.Text.Json.Nodes.JsonObject ValidationArguments(System.Text.Json.Nodes.JsonObject args, CommandInfo info, int currentStep)
    {
        return new System.Text.Json.Nodes.JsonObject(args.Select(p =>
        {
            // A parameter name the command does not declare is treated as Json and gets the
            // placeholder 0.
            var type = info.Parameters.FirstOrDefault(param => param.Name == p.Key)?.Type ?? CommandParamType.Json;
            if (p.Value is System.Text.Json.Nodes.JsonObject obj && obj.ContainsKey("$result"))
            {
                // Called only to throw on a malformed reference. The parsed value is discarded.
                Parse(obj, currentStep);
                return new KeyValuePair<string, System.Text.Json.Nodes.JsonNode?>(p.Key, type switch
                {
                    CommandParamType.String => System.Text.Json.Nodes.JsonValue.Create(""),
                    CommandParamType.Boolean => System.Text.Json.Nodes.JsonValue.Create(false),
                    CommandParamType.IntegerList => new System.Text.Json.Nodes.JsonArray(),
                    _ => System.Text.Json.Nodes.JsonValue.Create(0),
                });
            }
            // References nested inside an argument are checked by Parse through Rewrite and
            // replaced with 0, whatever the parameter type.
            return new KeyValuePair<string, System.Text.Json.Nodes.JsonNode?>(p.Key, Rewrite(p.Value, currentStep, _ => System.Text.Json.Nodes.JsonValue.Create(0)));
        }));
    }

    public static System.Text.Json.Nodes.JsonObject Resolve(
        System.Text.Json.Nodes.JsonObject args, int currentStep, System.Text.Json.Nodes.JsonArray results,
        Action<int, System.Text.Json.Nodes.JsonNode?, string>? validateScope = null)
    {
        var expanded = 0;
        return new System.Text.Json.Nodes.JsonObject(args.Select(argument => new KeyValuePair<string, System.Text.Json.Nodes.JsonNode?>(argument.Key, Rewrite(argument.Value, currentStep, reference =>
        {
            // Steps are numbered from 1, so step 1 reads results[0]. Parse has already ensured the
            // step comes before the current one.
            System.Text.Json.Nodes.JsonNode? value = results[reference.Step - 1];
            foreach (var segment in reference.Path)
            {
                if (value is System.Text.Json.Nodes.JsonObject obj && obj.TryGetPropertyValue(segment, out var property))
                {
                    value = property;
                }
                else if (value is System.Text.Json.Nodes.JsonArray arr &&
                    (segment == "0" || segment is [>= '1' and <= '9', ..]) &&
                    int.TryParse(segment, NumberStyles.None, CultureInfo.InvariantCulture, out var index) &&
                    index >= 0 && index < arr.Count)
                {
                    value = arr[index];
                }
                else
                {
                    throw new ArgumentException($"Result of step {reference.Step} has no value at the requested path.");
                }
            }
            // Running total over all references in this call, counting each value's serialized
            // length. A null value counts 4, the length of "null".
            expanded += value?.ToJsonString().Length ?? 4;
            if (expanded > 65536)
            {
                throw new ArgumentException("Expanded macro arguments exceed64 KiB.");
            }
            // The callback sees the step, the resolved value and the top-level argument name
            // before the value is copied.
            validateScope?.Invoke(reference.Step, value, argument.Key);
            // Cloned because the value still belongs to the results tree.
            return value?.DeepClone();
        }))));
    }
}
