using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;

namespace AlsaFen.Core.Collaboration;

/// <summary>
/// Projects a live <see cref="Project"/> into the shared document and applies remote patches.
///
/// The shared document is the value-form around media references: everything <c>ProjectDto</c>
/// carries, with local paths replaced by <c>cas:</c> references, and everything a peer must
/// not share removed.
///
/// Removed, exactly:
/// <list type="bullet">
///   <item><c>format</c>, <c>version</c> and <c>transport</c>: file framing and session state,
///         never project state.</item>
///   <item>Every counter a peer can advance on its own. Fresh ids are derived by
///         appending to a sequence the document already governs, so no generator is shared at
///         all.</item>
/// </list>
/// </summary>
public sealed partial class CollabDocument
{
    public const int MaxSlots = 4096;
    public const int MaxSnapshotBytes = 64 * 1024 * 1024;

    /// <summary>Peer-local id counters; all carry one shape.</summary>
    [GeneratedRegex("^next[A-Z][A-Za-z]*Id$")]
    private static partial Regex CounterKey();
    /// <summary>
    /// The file name after the hash excludes slashes, backslashes and NUL, so a reference cannot
    /// encode a directory path.
    /// </summary>
    [GeneratedRegex(@"^cas:[0-9a-f]{64}/[^/\\\0]{1,200}$")]
    private static partial Regex CasReference();
    [GeneratedRegex(@"^lost:[^/\\\0]{1,200}$")]
    private static partial Regex LostReference();

    // File framing and transport state: never shared, each peer supplies its own.
    private static readonly HashSet<string> RemovedRoots = new(StringComparer.Ordinal)
    {
        "format", "version", "transport",
    };

    // Keys whose value is a local filename. A shared document must
    // name bytes rather than paths, so these keys travel through the reference map.
    private static readonly HashSet<string> PathKeys = new(StringComparer.Ordinal)
    {
        "file", "sample", "samplePath",
    };

    private static readonly HashSet<string> PathMapKeys = new(StringComparer.Ordinal)
    {
        "pads", "padSamples",
    };

    public static bool IsMediaReference(string value) =>
        CasReference().IsMatch(value) || LostReference().IsMatch(value);

    // Interned JSON shapes. Scoping the cache to the document keeps it
    // as long-lived as the content it describes and lets it die with the document.
    private readonly ConditionalWeakTable<TrackModel, CachedTrack> _tracks = new();
    private readonly ConditionalWeakTable<MasterModel, JsonObject> _masters = new();

    public CollabDocument(IMediaReferenceMap media) => Media = media;

    public IMediaReferenceMap Media { get; }

    private sealed record CachedTrack(double Tempo, JsonObject Json);

    public JsonObject Build(Project project)
    {
        // Tracks and master are emptied here and added below from the per-instance cache, so the
        // rest of the project is serialized only once.
        var dto = ProjectFile.ToDto(project with { Tracks = [], Master = new MasterModel(0, 0) },
            new TransportSettings(false, 0.5, 0), null, null);
        var root = Serialize(dto);
        // Format, version and transport are never written into the shared document, so every peer
        // builds the same bytes.
        foreach (var key in RemovedRoots) root.Remove(key);
        StripCounters(root);
        // Track and master JSON are cached; clone so the document never aliases the cached nodes.
        root["tracks"] = new JsonArray(project.Tracks.Select(t => TrackJson(t, project.Tempo).DeepClone()).ToArray());
        // The cached master node is cloned for the same reason as the tracks.
        root["master"] = MasterJson(project.Master).DeepClone();
        return root;
    }

    private JsonObject TrackJson(TrackModel track, double tempo)
    {
        // Tempo reaches track JSON only through frozen-track rendering, so unfrozen tracks
        // stay cached across tempo changes.
        if (_tracks.TryGetValue(track, out var cached) && (cached.Tempo == tempo || track.Frozen is null))
            return cached.Json;
        // Serializing a one-track project reuses the project serializer for a single track; the
        // tempo is carried so frozen rendering matches.
        var empty = Project.CreateDefault() with { Tempo = tempo, Tracks = [track] };
        var json = (JsonObject)JsonSerializer.SerializeToNode(ProjectFile.ToDto(empty,
            new TransportSettings(false, 0.5, 0), null, null).Tracks[0], ProjectJsonContext.Default.TrackDto)!;
        StripCounters(json);
        // Cached shapes already hold references, never local paths.
        MapPaths(json, ToReference);
        // AddOrUpdate replaces a shape cached under an older tempo.
        _tracks.AddOrUpdate(track, new CachedTrack(tempo, json));
        return json;
    }

    private JsonObject MasterJson(MasterModel master)
    {
        if (_masters.TryGetValue(master, out var cached)) return cached;
        var empty = Project.CreateDefault() with { Tracks = [], Master = master };
        var json = (JsonObject)JsonSerializer.SerializeToNode(ProjectFile.ToDto(empty,
            new TransportSettings(false, 0.5, 0), null, null).Master, ProjectJsonContext.Default.MasterDto)!;
        StripCounters(json);
        MapPaths(json, ToReference);
        _masters.AddOrUpdate(master, json);
        return json;
    }

    private static JsonObject Serialize(ProjectDto dto) =>
        (JsonObject)JsonSerializer.SerializeToNode(dto, ProjectJsonContext.Default.ProjectDto)!;

    private string ToReference(string path) =>
        path.Length == 0 ? path : Media.ToReference(path);

    /// <summary>
    /// Reconstruct a project from the shared document: transport and counters come from the
    /// local peer, media paths are rebound on demand from the references the document names.
    /// </summary>
    public Project ToProject(JsonObject document, int slot, Project? reuse = null)
    {
        // A patched document could otherwise smuggle a local absolute path in a media-path key
        // or a transport field into the room, or overflow the project serializer's recursion.
        // Validate it, then rebuild exactly as for a snapshot.
        Validate(document);
        // MapPaths rewrites in place; cloning keeps the caller's document holding references.
        var root = (JsonObject)document.DeepClone();
        MapPaths(root, ToLocal);

        // The shared document carries no framing, so the deserializer receives the local framing
        // values again before reading it.
        root["format"] = "alsafen-project";
        root["version"] = 79;
        Project project;
        try
        {
            var dto = JsonSerializer.Deserialize(root, ProjectJsonContext.Default.ProjectDto)
                ?? throw new CollabProtocolException("invalid_project", "Empty project.");
            // The catch below turns any of these exception types into a protocol error; other
            // exceptions pass through unchanged.
            project = ProjectFile.FromDto(dto, null).Project;
            // A project assembled peer-by-peer can cycle where no single state did. Treat
            // it as a rejected patch.
            MacroDependencies.Validate(project);
        }
        catch (Exception ex) when (ex is JsonException or ProjectFormatException or
            ArgumentException or InvalidOperationException or FormatException or OverflowException)
        {
            // Patches reach here with untrusted shapes; those must be rejected as protocol errors.
            throw new CollabProtocolException("invalid_project",
                "The shared project is invalid: " + ex.Message);
        }
        // Reuse runs before the id block is assigned, so the kept instances still get this slot's
        // counters.
        if (reuse is not null) project = Reuse(project, reuse);
        return AssignIdBlock(project, slot);
    }

    private string ToLocal(string reference) =>
        reference.Length == 0 ? reference : Media.ToLocalPath(reference);

    /// <summary>
    /// Keep the old instances of sub-models whose JSON is unchanged, so the next projection
    /// resolves them from the cached shapes instead of re-serializing.
    /// </summary>
    private Project Reuse(Project project, Project old)
    {
        var tracks = project.Tracks.Select(t =>
        {
            var prev = old.FindTrack(t.Id);
            // Both sides go through TrackJson, so the comparison also fills the cache for the new
            // instance.
            return prev is not null && JsonNode.DeepEquals(TrackJson(t, project.Tempo), TrackJson(prev, old.Tempo))
                ? prev : t;
        }).ToImmutableList();
        var master = JsonNode.DeepEquals(MasterJson(project.Master), MasterJson(old.Master))
            ? old.Master : project.Master;
        var merged = project with
        {
            Tracks = tracks.SequenceEqual(old.Tracks) ? old.Tracks : tracks,
            Master = master,
            Scenes = project.Scenes.SequenceEqual(old.Scenes) ? old.Scenes : project.Scenes,
            Markers = project.Markers.SequenceEqual(old.Markers) ? old.Markers : project.Markers,
            ArrangerChain = project.ArrangerChain.SequenceEqual(old.ArrangerChain) ? old.ArrangerChain : project.ArrangerChain,
            MidiMappings = project.MidiMappings.SequenceEqual(old.MidiMappings) ? old.MidiMappings : project.MidiMappings,
            Modulations = project.Modulations.SequenceEqual(old.Modulations) ? old.Modulations : project.Modulations,
        };
        // The tempo map is compared by its serialized form, so an unchanged map keeps the old instance.
        if (SameJson(merged.TempoMap, old.TempoMap)) merged = merged with { TempoMap = old.TempoMap };
        return merged;
    }

    private static bool SameJson(TempoMapModel a, TempoMapModel b) =>
        JsonNode.DeepEquals(JsonSerializer.SerializeToNode(a, ProjectJsonContext.Default.TempoMapModel),
            JsonSerializer.SerializeToNode(b, ProjectJsonContext.Default.TempoMapModel));

    // One u64 space partitioned by slot; slot 0 starts at 1 exactly as a local project
    // does, so single-user id sequences stay byte-identical.
    public static ulong BlockStart(int slot) => slot == 0 ? 1UL : (ulong)slot << 32;
    /// <summary>
    /// The shift binds looser than the addition, so this is (slot + 1) &lt;&lt; 32: slot 0 ends at
    /// 2^32, slot 3 covers [3&lt;&lt;32, 4&lt;&lt;32).
    /// </summary>
    public static ulong BlockEnd(int slot) => (ulong)slot + 1 << 32;
    public static int SlotOf(ulong id) => (int)(id >> 32);

    /// <summary>
    /// Next id in this slot's block: max(start-1, observed)+1. Appending keeps
    /// historical numeric lookups intact.
    /// </summary>
    private static ulong Next(IEnumerable<ulong> ids, int slot)
    {
        var start = BlockStart(slot); var end = BlockEnd(slot);
        var max = start - 1;
        // Ids outside this slot's block are ignored, so another peer's larger ids never move this
        // counter; with no id in the block the result is the block start.
        foreach (var id in ids) if (id >= start && id < end && id > max) max = id;
        return max + 1;
    }

    /// <summary>Stamp this slot's id block on every counter in the project.</summary>
    public static Project AssignIdBlock(Project project, int slot)
    {
        // Frozen tracks keep their source clips, so their ids count too; otherwise a clip id could
        // be handed out again after unfreezing.
        static IEnumerable<ClipModel> Clips(TrackModel t) => t.Clips
            .Concat(t.SessionClips.Values.Select(s => s.Clip))
            .Concat(t.TakeLanes.SelectMany(l => l.Clips))
            .Concat(t.Alternatives.SelectMany(a => a.Clips))
            .Concat(t.Frozen is { } f ? Clips(f.Source) : Array.Empty<ClipModel>());
        // MaxSlots is 4096, so the highest block ends at 4096 << 32 = 2^44, well inside the u64
        // range.
        if (slot is < 0 or >= MaxSlots) throw new ArgumentOutOfRangeException(nameof(slot));
        var tracks = project.Tracks.Select(t =>
        {
            // Devices, rack chains and racks share one counter per track, so all three sets take
            // part in the maximum.
            var device = Next(t.Devices.Select(d => d.Id).Concat(
                t.Racks.SelectMany(r => r.Chains.Select(c => c.Id).Append(r.Id))), slot);
            var take = Next(t.TakeLanes.Select(l => l.Id), slot);
            var alternative = Next(t.Alternatives.Select(a => a.Id), slot);
            // Tracks whose counters already match keep their instance, so reference comparisons
            // further on still see them as unchanged.
            return device != t.NextDeviceId || take != t.NextTakeId || alternative != t.NextAlternativeId
                ? t with { NextDeviceId = device, NextTakeId = take, NextAlternativeId = alternative }
                : t;
        }).ToImmutableList();
        // When no track changed, the original list instance is kept for the same reason.
        var next = project with { Tracks = tracks.SequenceEqual(project.Tracks) ? project.Tracks : tracks };
        next = next with { NextTrackId = Next(project.Tracks.Select(t => t.Id), slot) };
        next = next with { NextClipId = Next(project.Tracks.SelectMany(Clips).Select(c => c.Id), slot) };
        next = next with { NextSceneId = Next(project.Scenes.Select(s => s.Id), slot) };
        next = next with { NextMarkerId = Next(project.Markers.Select(m => m.Id), slot) };
        next = next with { NextAnnotationId = Next(project.Annotations.Select(a => a.Id), slot) };
        next = next with { NextModulationId = Next(project.Modulations.Select(m => m.Id), slot) };
        // The master keeps its instance unless its device counter actually moves.
        next = next with { Master = project.Master.NextDeviceId != Next(project.Master.Devices.Select(d => d.Id)
            .Concat(project.Master.Racks.SelectMany(r => r.Chains.Select(c => c.Id).Append(r.Id))), slot)
            ? project.Master with { NextDeviceId = Next(project.Master.Devices.Select(d => d.Id).Concat(
                project.Master.Racks.SelectMany(r => r.Chains.Select(c => c.Id).Append(r.Id))), slot) }
            : project.Master };
        next = next with { TempoMap = project.TempoMap with { NextPointId = Next(project.TempoMap.Points.Select(p => p.Id), slot) } };
        return next;
    }

    /// <summary>
    /// Structural checks that don't need the target project: container nesting, removed
    /// keys, media-reference shape.
    /// </summary>
    public static void Validate(JsonObject document)
    {
        // The depth limit guards the recursive walks below and the project serializer.
        if (DocumentPatch.Depth(document) > 64)
            throw new CollabProtocolException("too_deep", "The shared project is nested too deeply.");
        // A document could otherwise carry a removed root (transport, format) or a local
        // absolute path under a media-path key. Check every key at every level.
        foreach (var key in RemovedRoots)
            if (document.ContainsKey(key))
                throw new CollabProtocolException("invalid_project", $"'{key}' is not part of a shared project.");
        // Counter keys and path keys are checked at every level, not only at the root.
        ValidateNode(document);
    }

    private static void ValidateNode(JsonNode node)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var (key, value) in obj)
                {
                    if (CounterKey().IsMatch(key))
                        throw new CollabProtocolException("invalid_project", $"'{key}' is local to each peer.");
                    // A path key must hold a media reference, an empty string or null; a local
                    // path is rejected.
                    if (PathKeys.Contains(key)) RequireReference(value);
                    else if (PathMapKeys.Contains(key) && value is JsonObject pads)
                        foreach (var (_, pad) in pads) RequireReference(pad);
                    else if (key == "state" && value is JsonValue stateText && stateText.TryGetValue<string>(out _)
                             && obj.ContainsKey("stateData"))
                        throw new CollabProtocolException("invalid_project", "Plugin states are shared inline, not as files.");
                    // Validation recurses into the value even after a path key matched, so nested
                    // objects are checked too.
                    ValidateNode(value);
                }
                break;
            case JsonArray arr:
                foreach (var child in arr) ValidateNode(child);
                break;
        }
    }

    private static void RequireReference(JsonNode? value)
    {
        if (value is null) return;
        // An empty string is accepted, matching ToReference and ToLocal, which pass empty paths
        // through unmapped.
        if (value is not JsonValue v || !v.TryGetValue<string>(out var text)
            || (text.Length > 0 && !IsMediaReference(text)))
            throw new CollabProtocolException("invalid_media", "File references must be content-addressed media references.");
    }

    /// <summary>
    /// Per-step checks on a single patch step: removed roots, peer-local counters, media
    /// references and nesting depth.
    /// </summary>
    public static void ValidateStep(PatchStep step)
    {
        // Only the first segment is compared with the removed roots, because those keys exist only
        // at the top level.
        if (step.Path.Count > 0 && RemovedRoots.Contains(step.Path[0]))
            throw new CollabProtocolException("invalid_patch", $"'{step.Path[0]}' is not part of a shared project.");
        // No path segment may address a peer-local counter.
        foreach (var segment in step.Path)
            if (CounterKey().IsMatch(segment))
                throw new CollabProtocolException("invalid_patch", $"'{segment}' is local to each peer.");
        // A step that sets a path key directly must carry a reference.
        if (step.Path.Count > 0 && PathKeys.Contains(step.Path[^1])) RequireReference(step.Value);
        // A step that sets one entry inside a pad map has the map key as its second-to-last
        // segment.
        if (step.Path.Count > 1 && PathMapKeys.Contains(step.Path[^2])) RequireReference(step.Value);
        // A step that replaces a whole pad map checks every entry in it.
        if (step.Path.Count > 0 && PathMapKeys.Contains(step.Path[^1]) && step.Value is JsonObject pads)
            foreach (var (_, pad) in pads) RequireReference(pad);
        if (step.HasValue)
        {
            // The value's own nesting adds to the depth of the path it is placed at:
            // account for both.
            if (DocumentPatch.Depth(step.Value) + step.Path.Count > 64)
                throw new CollabProtocolException("too_deep", "The patch is nested too deeply.");
            ValidateNode(step.Value);
        }
    }

    /// <summary>Drop the peer-local counter fields so two histories compare by project state.</summary>
    private static void StripCounters(JsonNode node)
    {
        switch (node)
        {
            case JsonObject obj:
                // The keys are copied to a list first because a JsonObject cannot be changed while
                // it is being enumerated.
                foreach (var key in obj.Select(p => p.Key).Where(k => CounterKey().IsMatch(k)).ToList())
                    obj.Remove(key);
                foreach (var (_, child) in obj) StripCounters(child);
                break;
            case JsonArray arr:
                foreach (var child in arr) StripCounters(child);
                break;
        }
    }

    /// <summary>Rewrite every media-path string in the shared document in place.</summary>
    private static void MapPaths(JsonNode node, Func<string, string> map)
    {
        switch (node)
        {
            case JsonObject obj:
                // The keys are copied first because assigning obj[key] changes the object during
                // the loop.
                foreach (var key in obj.Select(p => p.Key).ToList())
                {
                    var value = obj[key];
                    if (PathKeys.Contains(key)
                        && value is JsonValue v && v.TryGetValue<string>(out var s))
                    {
                        // Only string values are mapped; null and other kinds are kept as they
                        // are.
                        obj[key] = map(s);
                    }
                    else if (PathMapKeys.Contains(key) && value is JsonObject pads)
                    {
                        foreach (var name in pads.Select(p => p.Key).ToList())
                            if (pads[name] is JsonValue padValue && padValue.TryGetValue<string>(out var path))
                                pads[name] = map(path);
                    }
                    else MapPaths(value!, map);
                }
                break;
            case JsonArray arr:
                foreach (var child in arr) MapPaths(child, map);
                break;
        }
    }

    public static IEnumerable<string> MediaPaths(Project project) => ProjectMedia.Paths(project);
}
