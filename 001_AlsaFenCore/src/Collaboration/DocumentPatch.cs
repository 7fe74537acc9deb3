using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlsaFen.Core.Collaboration;

/// <summary>One step of a patch: a set or a remove at a path.</summary>
/// <param name="Path">The path of object keys and keyed array elements, from the project root.</param>
/// <param name="Value">The value for a set step. Null for a remove.</param>
/// <param name="HasValue">True for a set step - the document may legitimately store null.</param>
/// <param name="Delete">True to remove the member at the path. A step either sets or deletes.</param>
/// <param name="HasAfter">True when the step positions a keyed element (move).</param>
/// <param name="After">The key of the element to move <paramref name="Path"/>'s element after;
/// null means the front of its array. Meaningful only when <paramref name="HasAfter"/> is true.</param>
public sealed record PatchStep(
    IReadOnlyList<string> Path,
    JsonNode? Value,
    bool HasValue,
    bool Delete = false,
    bool HasAfter = false,
    string? After = null)
{
    public static PatchStep Set(IReadOnlyList<string> path, JsonNode? value) => new(path, value, true);
    public static PatchStep Remove(IReadOnlyList<string> path) => new(path, null, false, true);

    public JsonObject ToJson()
    {
        JsonObject node = new() { ["p"] = new JsonArray(Path.Select(s => (JsonNode)JsonValue.Create(s)!).ToArray()) };
        // Cloning keeps the step's value out of the produced tree, so later edits to either side
        // do not affect the other.
        if (HasValue) node["v"] = Value?.DeepClone();
        if (Delete) node["d"] = true;
        if (HasAfter) node["after"] = After;
        return node;
    }

    public static PatchStep FromJson(JsonNode? node)
    {
        if (node is not JsonObject obj) throw new CollabProtocolException("invalid_patch", "A patch step must be an object.");
        foreach (var (key, _) in obj)
        {
            if (key is not ("p" or "v" or "d" or "after"))
                throw new CollabProtocolException("invalid_patch", $"Unknown patch field '{key}'.");
        }
        // The path length bound matches the one the diff honours, so diffs always round-trip
        // through FromJson.
        if (obj["p"] is not JsonArray pathArray || pathArray.Count is 0 or > DocumentPatch.MaxPathLength)
            throw new CollabProtocolException("invalid_patch", "A patch path must be a non-empty array.");
        List<string> path = new(pathArray.Count);
        foreach (JsonNode? segment in pathArray)
        {
            if (segment is not JsonValue v || !v.TryGetValue<string>(out string? text) || text is not { Length: > 0 and <= 200 })
                throw new CollabProtocolException("invalid_patch", "A patch path segment must be a short string.");
            path.Add(text);
        }
        // Only a literal true deletes. "d": false or a non-boolean counts as no delete.
        bool deletes = obj["d"] is JsonValue dv && dv.TryGetValue<bool>(out bool d) && d;
        bool hasValue = obj.ContainsKey("v");
        bool hasAfter = obj.ContainsKey("after");
        string? after = null;
        // An explicit null "after" is accepted and means the front of the array.
        if (hasAfter && obj["after"] is { } afterNode)
        {
            if (afterNode is not JsonValue av || !av.TryGetValue<string>(out string? keyed) || !keyed.StartsWith('#'))
                throw new CollabProtocolException("invalid_patch", "'after' must be a keyed segment or null.");
            after = keyed;
        }

        // A step does exactly one thing: delete, or set and/or position. Mixed or empty steps are
        // rejected.
        if (deletes && (hasValue || hasAfter))
            throw new CollabProtocolException("invalid_patch", "A delete step carries no value.");
        if (!deletes && !hasValue && !hasAfter)
            throw new CollabProtocolException("invalid_patch", "A patch step needs a value, a delete or a position.");
        if (hasAfter && !path[^1].StartsWith('#'))
            throw new CollabProtocolException("invalid_patch", "Only keyed array elements can be positioned.");
        // The clone detaches the value from the incoming message tree, since a JsonNode can have
        // only one parent.
        return new PatchStep(path, hasValue ? obj["v"]?.DeepClone() : null, hasValue, deletes, hasAfter, after);
    }
}

public sealed class CollabProtocolException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>
/// A JSON document diff and its application. Pure: no locks, no intent
/// messages. Arrays of members that carry a stable identity (<c>id</c> or
/// <c>sceneId</c>) are diffed element-wise, so editing one member sends one
/// element, not the array; arrays without identity are replaced whole.
/// </summary>
public static class DocumentPatch
{
    /// <summary>The longest patch path accepted.</summary>
    public const int MaxPathLength = 32;
    /// <summary>The deepest JSON document a patch may address or produce.</summary>
    public const int MaxDepth = 64;

    public static JsonArray ToJson(IEnumerable<PatchStep> steps) => new(steps.Select(s => (JsonNode)s.ToJson()).ToArray());

    public static List<PatchStep> FromJson(JsonNode? node, int maxSteps)
    {
        if (node is not JsonArray array) throw new CollabProtocolException("invalid_patch", "A patch must be an array.");
        // The step count is checked before any step is parsed, which bounds the work done on an
        // oversized message.
        if (array.Count > maxSteps) throw new CollabProtocolException("too_large", "The patch has too many steps.");
        return array.Select(PatchStep.FromJson).ToList();
    }

    /// <summary>The stable key of an array element, or null when it has none.</summary>
    public static string? KeyOf(JsonNode? element)
    {
        if (element is not JsonObject obj) return null;
        // "id" takes precedence. "sceneId" is used only when "id" is absent or null.
        JsonNode? node = obj["id"] ?? obj["sceneId"];
        if (node is not JsonValue value) return null;
        if (value.TryGetValue<string>(out string? text))
            return text.Length is > 0 and <= 160 ? "#" + text : null;
        // Numeric ids are safe segments too - '#5' reads as a key.
        if (value.GetValueKind() is not JsonValueKind.Number) return null;
        // The number's JSON text becomes the key, so 5 yields "#5".
        return "#" + value.ToJsonString();
    }

    private static bool IsKeyed(JsonArray array, out List<string> keys)
    {
        keys = new List<string>(array.Count);
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (JsonNode? element in array)
        {
            string? key = KeyOf(element);
            // A missing or duplicate key makes the array unkeyed, so it is replaced whole rather
            // than diffed element-wise.
            if (key is null || !seen.Add(key)) return false;
            keys.Add(key);
        }
        return true;
    }

    private static int IndexOfKey(JsonArray array, string key)
    {
        for (int i = 0; i < array.Count; i++)
            if (KeyOf(array[i]) == key) return i;
        return -1;
    }

    // ---- diff ------------------------------------------------------------

    /// <summary>
    /// The set and remove steps turning <paramref name="before"/> into
    /// <paramref name="after"/>. An identical pair yields no steps.
    /// </summary>
    public static List<PatchStep> Diff(JsonNode? before, JsonNode? after)
    {
        List<PatchStep> steps = [];
        Diff(before, after, [], steps);
        return steps;
    }

    private static void Diff(JsonNode? before, JsonNode? after, List<string> path, List<PatchStep> steps)
    {
        // Equal subtrees produce no steps. This also covers two nulls and two identical scalars,
        // so the set at the end only runs on real differences.
        if (JsonNode.DeepEquals(before, after)) return;
        if (before is JsonObject beforeObj && after is JsonObject afterObj)
        {
            DiffObjects(beforeObj, afterObj, path, steps);
            return;
        }
        // Element-wise diffing needs both arrays non-empty and fully keyed. It also needs room for
        // a key segment plus at least one more segment under it, so no step path exceeds
        // MaxPathLength. Otherwise the whole array is replaced.
        if (before is JsonArray beforeArr && after is JsonArray afterArr
            && beforeArr.Count > 0 && afterArr.Count > 0
            && IsKeyed(beforeArr, out List<string> oldKeys) && IsKeyed(afterArr, out List<string> newKeys)
            && path.Count < MaxPathLength - 1)
        {
            DiffKeyed(beforeArr, oldKeys, afterArr, newKeys, path, steps);
            return;
        }
        // A set needs a parent to write into, so a root that differs and is not an object pair
        // cannot be expressed as steps.
        if (path.Count is 0) throw new ArgumentException("A document root must be an object.");
        steps.Add(PatchStep.Set([.. path], after?.DeepClone()));
    }

    private static void DiffObjects(JsonObject before, JsonObject after, List<string> path, List<PatchStep> steps)
    {
        foreach (var (name, _) in before)
            if (!after.ContainsKey(name!)) steps.Add(PatchStep.Remove(Append(path, name!)));
        foreach (var (name, afterValue) in after)
        {
            if (!before.TryGetPropertyValue(name!, out JsonNode? beforeValue))
                steps.Add(PatchStep.Set(Append(path, name!), afterValue?.DeepClone()));
            else if (path.Count >= MaxPathLength - 1)
            {
                if (!JsonNode.DeepEquals(beforeValue, afterValue))
                    steps.Add(PatchStep.Set(Append(path, name!), afterValue?.DeepClone()));
            }
            else
            {
                // The path list is shared and mutated across the recursion. Steps get their own
                // copy through Append, and this segment must be popped again after the call.
                path.Add(name!);
                Diff(beforeValue, afterValue, path, steps);
                path.RemoveAt(path.Count - 1);
            }
        }
    }

    private static void DiffKeyed(JsonArray before, List<string> oldKeys, JsonArray after, List<string> newKeys,
        List<string> path, List<PatchStep> steps)
    {
        HashSet<string> newSet = newKeys.ToHashSet(StringComparer.Ordinal);
        Dictionary<string, int> oldIndex = new(StringComparer.Ordinal);
        for (int i = 0; i < oldKeys.Count; i++) oldIndex[oldKeys[i]] = i;

        // Removals come first, so anchors named by later position steps refer only to surviving or
        // newly inserted elements.
        foreach (string key in oldKeys)
            if (!newSet.Contains(key)) steps.Add(PatchStep.Remove(Append(path, key)));

        // Survivors on the longest increasing subsequence of their old
        // positions stay put; every other survivor is moved. A move carries
        // no value - the element's content is diffed separately.
        List<string> kept = newKeys.Where(oldIndex.ContainsKey).ToList();
        HashSet<string> stay = LongestIncreasing(kept.Select(k => oldIndex[k]).ToList())
            .Select(i => kept[i]).ToHashSet(StringComparer.Ordinal);

        // Each step anchors on the element just before it in the new order. Applying the steps in
        // order therefore rebuilds the new order from front to back.
        string? previous = null;
        for (int i = 0; i < newKeys.Count; i++)
        {
            string key = newKeys[i];
            JsonNode? element = after[i];
            if (!oldIndex.TryGetValue(key, out int oldPos))
            {
                // A new element carries its full value together with its position, so one step
                // both inserts and places it.
                steps.Add(new PatchStep(Append(path, key), element?.DeepClone(), true, HasAfter: true, After: previous));
            }
            else
            {
                // A moved element's step carries no value. Any content change is emitted by the
                // recursive diff below as separate steps under the key.
                if (!stay.Contains(key))
                    steps.Add(new PatchStep(Append(path, key), null, false, HasAfter: true, After: previous));
                path.Add(key);
                Diff(before[oldPos], element, path, steps);
                path.RemoveAt(path.Count - 1);
            }
            previous = key;
        }
    }

    /// <summary>The indexes of a longest strictly increasing subsequence, in order.</summary>
    private static List<int> LongestIncreasing(List<int> values)
    {
        // Patience method in O(n log n). tails[k] holds the index of the smallest tail value of an
        // increasing run of length k+1.
        List<int> tails = [];
        int[] parents = new int[values.Count];
        for (int i = 0; i < values.Count; i++)
        {
            int lo = 0, hi = tails.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                // A strict comparison keeps the subsequence strictly increasing. Old positions are
                // distinct anyway, because keys are unique.
                if (values[tails[mid]] < values[i]) lo = mid + 1;
                else hi = mid;
            }
            // The parent links let the final loop walk back from the last tail and rebuild one
            // longest run.
            parents[i] = lo > 0 ? tails[lo - 1] : -1;
            if (lo == tails.Count) tails.Add(i);
            else tails[lo] = i;
        }
        List<int> result = new(tails.Count);
        for (int i = tails.Count > 0 ? tails[^1] : -1; i >= 0; i = parents[i]) result.Add(i);
        result.Reverse();
        return result;
    }

    private static string[] Append(List<string> path, string segment)
    {
        string[] result = new string[path.Count + 1];
        path.CopyTo(result);
        result[^1] = segment;
        return result;
    }

    // ---- apply -----------------------------------------------------------

    /// <summary>Applies the steps to the project root, in order.</summary>
    public static void Apply(JsonObject document, IEnumerable<PatchStep> steps)
    {
        foreach (PatchStep step in steps) Apply(document, step);
    }

    /// <summary>True when the step modified the document - a missing path applies nothing.</summary>
    public static bool Apply(JsonObject document, PatchStep step)
    {
        JsonNode? parent = document;
        for (int i = 0; i < step.Path.Count - 1; i++)
        {
            parent = Child(parent, step.Path[i]);
            if (parent is null) return false;
        }
        string last = step.Path[^1];
        // Plain names address object members and '#' segments address keyed elements. Any mismatch
        // between segment and container applies nothing.
        if (parent is JsonObject obj && !last.StartsWith('#'))
        {
            // A delete of an absent member returns false through Remove.
            if (step.Delete) return obj.Remove(last);
            // A position step on a plain member has no meaning here and changes nothing.
            if (!step.HasValue) return false;
            obj[last] = step.Value?.DeepClone();
            return true;
        }
        if (parent is JsonArray array && last.StartsWith('#')) return ApplyKeyed(array, last, step);
        return false;
    }

    private static bool ApplyKeyed(JsonArray array, string key, PatchStep step)
    {
        int index = IndexOfKey(array, key);
        if (step.Delete)
        {
            if (index < 0) return false;
            array.RemoveAt(index);
            return true;
        }
        // A set must keep the element's identity. A value whose own key differs from the segment
        // is ignored, so a step cannot silently rekey an element.
        if (step.HasValue && KeyOf(step.Value) != key) return false;
        if (!step.HasAfter)
        {
            if (index < 0 || !step.HasValue) return false;
            array[index] = step.Value?.DeepClone();
            return true;
        }
        // A position: detach the element, then insert it after the named
        // element - or at the front. When the named element is missing, the
        // element keeps its old place, or goes to the end when it is new.
        JsonNode? detached;
        if (index >= 0)
        {
            // A move that also carries a value replaces the content. Otherwise the existing
            // element is moved unchanged.
            detached = step.HasValue ? step.Value?.DeepClone() : array[index]?.DeepClone();
            array.RemoveAt(index);
        }
        else
        {
            if (!step.HasValue) return false;
            detached = step.Value?.DeepClone();
        }
        int at;
        if (step.After is null) at = 0;
        else
        {
            int anchor = IndexOfKey(array, step.After);
            // After the removal the array is one shorter. Math.Min keeps the old index within
            // range when the element sat last.
            at = anchor >= 0 ? anchor + 1 : index >= 0 ? Math.Min(index, array.Count) : array.Count;
        }
        array.Insert(at, detached);
        return true;
    }

    /// <summary>The node at one path segment, or null.</summary>
    public static JsonNode? Child(JsonNode? node, string segment) => node switch
    {
        JsonObject obj when !segment.StartsWith('#') => obj.TryGetPropertyValue(segment, out JsonNode? value) ? value : null,
        JsonArray array when segment.StartsWith('#') => IndexOfKey(array, segment) is var i && i >= 0 ? array[i] : null,
        _ => null,
    };

    /// <summary>True when the node at the path exists.</summary>
    public static bool TryGet(JsonNode? root, IReadOnlyList<string> path, out JsonNode? value)
    {
        value = root;
        for (int i = 0; i < path.Count; i++)
        {
            string segment = path[i];
            if (value is JsonObject obj && !segment.StartsWith('#'))
            {
                if (!obj.TryGetPropertyValue(segment, out value)) return false;
            }
            else if (value is JsonArray array && segment.StartsWith('#'))
            {
                int index = IndexOfKey(array, segment);
                if (index < 0) { value = null; return false; }
                value = array[index];
            }
            else { value = null; return false; }
        }
        return true;
    }

    /// <summary>
    /// The key of the element preceding the one at a keyed path, or null when
    /// the element is first. False when the path does not end at a keyed
    /// array element or the element is missing.
    /// </summary>
    public static bool TryGetAnchor(JsonNode? root, IReadOnlyList<string> path, out string? anchor)
    {
        anchor = null;
        if (path.Count is 0 || !path[^1].StartsWith('#')) return false;
        // The parent must resolve to an array, because a keyed segment cannot index an object.
        if (!TryGet(root, path.Take(path.Count - 1).ToArray(), out JsonNode? parent) || parent is not JsonArray array)
            return false;
        int index = IndexOfKey(array, path[^1]);
        if (index < 0) return false;
        // The first element has no predecessor, so its anchor is null, which means the front.
        anchor = index is 0 ? null : KeyOf(array[index - 1]);
        return true;
    }

    /// <summary>The depth of the deepest node, counting the root as 1 - traversal stops early once it exceeds <see cref="MaxDepth"/> + 1.</summary>
    public static int Depth(JsonNode? node)
    {
        int max = 0;
        Stack<(JsonNode? Node, int Depth)> stack = new();
        stack.Push((node, 1));
        while (stack.Count > 0)
        {
            var (current, depth) = stack.Pop();
            if (depth > max) max = depth;
            // Returning as soon as the limit is passed caps the traversal on deep input. Callers
            // only need to know that the depth is too large.
            if (depth > MaxDepth + 1) return depth;
            if (current is JsonObject obj)
                foreach (var (_, child) in obj) stack.Push((child, depth + 1));
            else if (current is JsonArray array)
                foreach (JsonNode? child in array) stack.Push((child, depth + 1));
        }
        return max;
    }

    /// <summary>The key segment for a numeric id.</summary>
    public static string FormatKey(ulong id) => "#" + id.ToString(CultureInfo.InvariantCulture);
}
