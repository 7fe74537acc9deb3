/*
 * Rejects project modulation mappings in which macro knobs would drive each other in a loop.
 * Validate collects every macros device on the tracks and the master. IsAcyclic then builds a
 * graph of macro outputs from the mappings and runs Kahn's topological sort to find a cycle.
 */
namespace AlsaFen.Core.Model;

/// <summary>Rules for Macro knobs being driven by each other.</summary>
public static class MacroDependencies
{
    /// <summary>Output of <c>macroN</c> or null when the parameter is not a macro output.</summary>
    public static int? OutputOf(string? param)
        => param is { Length: 6 } p && p.StartsWith("macro", StringComparison.Ordinal)
                                     && p[5] is >= '1' and <= '8'
            ? p[5] - '1' : null;

    /// <summary>Kahn cycle test for knob sources and targets; missing macros are ignored.</summary>
    public static bool IsAcyclic(IEnumerable<ModulationModel> mappings,
                                 Func<ulong, ulong, bool> isMacro)
    {
        var edges = new Dictionary<Node, List<Node>>();
        var indegree = new Dictionary<Node, int>();
        foreach (var mapping in mappings)
            if (mapping.IsMacroMapping
                && isMacro(mapping.SourceTrackId, mapping.SourceDeviceId)
                && isMacro(mapping.TargetTrackId, mapping.TargetDeviceId)
                && OutputOf(mapping.Param) is { } targetOutput)
            {
                // Nodes are single knob outputs, not whole devices, so a device driving a
                // different knob of its own is not a cycle by itself.
                var source = new Node(mapping.SourceTrackId, mapping.SourceDeviceId, mapping.SourceOutput);
                var target = new Node(mapping.TargetTrackId, mapping.TargetDeviceId, targetOutput);
                indegree.TryAdd(source, 0);
                indegree.TryAdd(target, 0);
                // Each mapping adds one to its target's indegree, so duplicate mappings make
                // parallel edges that the loop below removes one at a time.
                indegree[target]++;
                if (!edges.TryGetValue(source, out var next)) edges[source] = next = [];
                next.Add(target);
            }
        var queue = new Queue<Node>(indegree.Where(p => p.Value == 0).Select(p => p.Key));
        int visited = 0;
        while (queue.TryDequeue(out var node))
        {
            visited++;
            if (edges.TryGetValue(node, out var targets))
                foreach (var target in targets)
                    if (--indegree[target] == 0) queue.Enqueue(target);
        }
        // Nodes on a cycle never reach indegree zero, so fewer visits than nodes means a cycle. A
        // knob mapped onto itself counts as one.
        return visited == indegree.Count;
    }

    /// <summary>Rejects graph edges that would recursively drive a Macro knob.</summary>
    public static void Validate(Project project)
    {
        if (project.Modulations.Count == 0) return;
        var macros = project.Tracks
            .SelectMany(t => t.Devices.Where(d => d.Type == "macros").Select(d => (t.Id, d.Id)))
            .Concat(project.Master.Devices.Where(d => d.Type == "macros")
                .Select(d => (0ul, d.Id))).ToHashSet();
        if (!IsAcyclic(project.Modulations, (t, d) => macros.Contains((t, d))))
            throw new ArgumentException("Macro mapping would create a feedback cycle between knobs.");
    }

    private readonly record struct Node(ulong Track, ulong Device, int Output);
}
