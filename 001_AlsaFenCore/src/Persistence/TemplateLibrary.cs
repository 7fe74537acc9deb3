/*
 * Keeps the user's track and project templates as bundle folders under a root, and serves factory
 * project templates from code beside them. Ids come in two forms: "factory:…" ids go straight to
 * FactoryTemplates, and "user:tracks/Name" or "user:projects/Name" ids are parsed into a kind
 * folder and a bundle folder name. Save builds a bundle in a hidden staging folder, writes the
 * manifest and a template.json meta, then moves it into place. ReadInfo reads the meta back for
 * List, Find and Load. The default project template lives in defaults.json under the root and is
 * checked against Find both when read and when written.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

/// <summary>A template as it is loaded for use.</summary>
public sealed record LoadedTemplate(
    TemplateInfo Info,
    Project Project,
    TransportSettings Transport,
    IReadOnlySet<ulong> LinkedReturns);

/// <summary>
/// Track and project templates: saved <c>.ndproj</c> bundles, plus the
/// factory project blueprints.
/// </summary>
public sealed class TemplateLibrary
{
    public TemplateLibrary(string root) => Root = Path.GetFullPath(root);

    /// <summary>The user folder; factory templates are code.</summary>
    public string Root { get; }

    /// <summary>
    /// Track templates live under Root/Tracks; every other kind goes under Root/Projects.
    /// </summary>
    public string Folder(TemplateKind kind) =>
        Path.Combine(Root, kind == TemplateKind.Track ? "Tracks" : "Projects");

    /// <summary>Factory project templates come first, then the user's bundles by name.</summary>
    public IReadOnlyList<TemplateInfo> List(TemplateKind kind)
    {
        var list = new List<TemplateInfo>();
        if (kind == TemplateKind.Project)
        {
            // Factory templates exist only for projects, and they are added before the folder
            // check, so they are listed even when no user folder exists yet.
            list.AddRange(from f in FactoryTemplates.All select f.Info);
        }

        var folder = Folder(kind);
        if (!Directory.Exists(folder))
        {
            return list;
        }

        // Only folders ending in .ndproj are listed, so Save's ".name.guid.tmp" staging folders
        // never show up. Bundles without a manifest are skipped because ReadInfo returns null for
        // them.
        foreach (var bundle in Directory.EnumerateDirectories(folder, "*.ndproj")
                     .Order(StringComparer.OrdinalIgnoreCase))
        {
            var info = ReadInfo(bundle, kind);
            if (info != null)
            {
                list.Add(info);
            }
        }

        return list;
    }

    public TemplateInfo? Find(string id)
    {
        // Factory ids never touch the disk.
        if (id.StartsWith(FactoryPrefix, StringComparison.Ordinal))
        {
            return FactoryTemplates.Find(id)?.Info;
        }

        var parsed = ParseUser(id);
        if (parsed == null)
        {
            return null;
        }

        var (kind, name) = ((TemplateKind, string))parsed.Value;
        var bundle = Path.Combine(Folder(kind), name + ".ndproj");
        return Directory.Exists(bundle) ? ReadInfo(bundle, kind) : null;
    }

    /// <summary>The project template the new project dialog selects, stored
    /// under <c>project</c> in the defaults file.</summary>
    public string? DefaultProjectTemplate
    {
        get
        {
            try
            {
                if (!File.Exists(DefaultsPath))
                {
                    return null;
                }

                // A stored id is returned only while it still resolves to a project template, so
                // an id for a deleted bundle or a track template reads as null. An empty string,
                // which the setter writes when clearing, also reads as null.
                var id = JsonNode.Parse(File.ReadAllText(DefaultsPath))?["project"]?.GetValue<string>();
                return id is { Length: > 0 } && Find(id) is { Kind: TemplateKind.Project }
                    ? id
                    : null;
            }
            catch (Exception e) when (e is IOException or JsonException
                or UnauthorizedAccessException or InvalidOperationException)
            {
                return null;
            }
        }
        set
        {
            // A null or empty value clears the default and skips validation; any other value must
            // already name a project template.
            if (value is { Length: > 0 } && Find(value) is not { Kind: TemplateKind.Project })
            {
                throw new ArgumentException("Unknown project template.");
            }

            Directory.CreateDirectory(Root);
            File.WriteAllText(
                DefaultsPath,
                new JsonObject { ["project"] = value ?? "" }.ToJsonString());
        }
    }

    private string DefaultsPath => Path.Combine(Root, "defaults.json");

    /// <summary>Saves a selection as a template bundle. Recordings the
    /// selection references are copied into the template's own media;
    /// <paramref name="includesClips"/> is recorded in the template's meta.</summary>
    public TemplateInfo Save(
        TemplateKind kind,
        string name,
        string description,
        Project project,
        TransportSettings transport,
        IReadOnlyCollection<ulong> linkedReturns,
        bool includesClips)
    {
        // The bundle folder is named after the sanitized name, so names that sanitize alike share
        // a bundle: "a/b" and "a:b" both save as "a_b".
        var id = SafeName(name);
        var folder = Folder(kind);
        Directory.CreateDirectory(folder);
        var bundle = Path.Combine(folder, id + ".ndproj");
        // The leading dot and .tmp suffix keep this folder out of List's *.ndproj enumeration
        // while it is incomplete.
        var staging = Path.Combine(
            folder, $".{id}.{Guid.NewGuid():N}.tmp");
        try
        {
            Directory.CreateDirectory(staging);
            var collected = ProjectMedia.Collect(project, staging);
            // The saved transport has WorkTime cleared, so a template carries no working-time
            // value into projects made from it.
            ProjectFile.Save(staging, collected, transport with { WorkTime = null }, false);
            // The track count leaves out the linked returns, which are stored separately so that
            // Load can hand them back through ReadLinked.
            var meta = new JsonObject
            {
                ["format"] = FormatId,
                ["version"] = FormatVersion,
                ["kind"] = kind == TemplateKind.Track ? "track" : "project",
                ["name"] = name.Trim(),
                ["description"] = description,
                ["tracks"] = project.Tracks.Count(t => !linkedReturns.Contains(t.Id)),
                ["includesClips"] = includesClips,
                ["linkedReturns"] = new JsonArray([.. linkedReturns.Select(id => (JsonNode?)id)]),
            };
            File.WriteAllText(
                Path.Combine(staging, MetaName),
                meta.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            // Directory.Move fails when the target exists, so an older bundle with the same name
            // is removed first.
            if (Directory.Exists(bundle))
            {
                Directory.Delete(bundle, true);
            }

            Directory.Move(staging, bundle);
        }
        finally
        {
            // Staging survives only when something failed before the move; after a successful move
            // this check finds nothing.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, true);
            }
        }

        // The bundle is read back so the caller gets the same TemplateInfo that List and Find
        // would produce.
        return ReadInfo(bundle, kind)
            ?? throw new IOException("The template could not be read back.");
    }

    public LoadedTemplate Load(string id)
    {
        // Only user ids load from disk; a factory id fails here with ArgumentException.
        var (kind, name) = ParseUser(id) is { } parsed
            ? ((TemplateKind, string))parsed
            : throw new ArgumentException("Unknown template.");
        var bundle = Path.Combine(Folder(kind), name + ".ndproj");
        // A folder without a manifest counts as not found, the same as a missing folder.
        var info = Directory.Exists(bundle) ? ReadInfo(bundle, kind) : null;
        if (info == null)
        {
            throw new ArgumentException($"Template not found: {name}.");
        }

        var loaded = ProjectFile.LoadManifest(
            ProjectFile.ManifestPath(bundle), bundle);
        return new LoadedTemplate(info, loaded.Project, loaded.Transport, ReadLinked(bundle));
    }

    public void Delete(string id)
    {
        var (kind, name) = ParseUser(id) is { } parsed
            ? ((TemplateKind, string))parsed
            : throw new ArgumentException("Factory templates cannot be deleted.");
        var bundle = Path.Combine(Folder(kind), name + ".ndproj");
        if (!Directory.Exists(bundle))
        {
            throw new ArgumentException($"Template not found: {name}.");
        }

        // The default is cleared first, so defaults.json does not keep naming the bundle about to
        // be removed.
        if (DefaultProjectTemplate == id)
        {
            DefaultProjectTemplate = null;
        }

        Directory.Delete(bundle, true);
    }

    /// <summary>
    /// For example, UserId(TemplateKind.Track, "Drums") gives "user:tracks/Drums".
    /// </summary>
    public static string UserId(TemplateKind kind, string folderName) =>
        UserPrefix + (kind == TemplateKind.Track ? "tracks" : "projects") + "/" + folderName;

    private static (TemplateKind Kind, string Name)? ParseUser(string id)
    {
        if (!id.StartsWith(UserPrefix, StringComparison.Ordinal))
        {
            return null;
        }

        // "user:projects/My Song" leaves "projects/My Song"; the slash sits at index 8, the kind
        // becomes Project and the name "My Song".
        var rest = id[UserPrefix.Length..];
        var slash = rest.IndexOf('/');
        if (slash < 0)
        {
            return null;
        }

        var kind = rest[..slash] switch
        {
            "tracks" => TemplateKind.Track,
            "projects" => TemplateKind.Project,
            _ => (TemplateKind?)null,
        };
        var name = rest[(slash + 1)..];
        // The name must already be in its sanitized form, so an id can only name a direct child of
        // the kind folder. For example, "../x" sanitizes to "_x" and is rejected. A
        // whitespace-only name makes SafeName throw ArgumentException instead of returning null.
        return kind.HasValue && name.Length > 0 && name == SafeName(name)
            ? (kind.Value, name)
            : null;
    }

    /// <summary>The folder name a template's name saves under; throws on a
    /// name that cannot name anything.</summary>
    public static string SafeName(string name)
    {
        var trimmed = name.Trim();
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("Template name is empty.");
        }

        // The platform's invalid characters are joined with the separators and reserved characters
        // listed here. Together with the control-character check, the same name maps to the same
        // folder name whichever platform runs it.
        var invalid = Path.GetInvalidFileNameChars().Concat(['/', '\\', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
        var safe = new string(trimmed.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c)
            .SkipWhile(c => c == '.' || char.IsWhiteSpace(c)).ToArray());
        // For example, "  .hidden? " trims to ".hidden?", becomes ".hidden_", then loses its
        // leading dot to give "hidden_". A name made only of dots, such as "...", collapses to ""
        // and becomes "_". The result is cut to 80 characters, and whitespace exposed at the cut
        // is trimmed.
        return safe.Length == 0 ? "_" : safe[..Math.Min(safe.Length, 80)].TrimEnd();
    }

    private static TemplateInfo? ReadInfo(string bundle, TemplateKind kind)
    {
        var folderName = Path.GetFileNameWithoutExtension(bundle);
        if (!File.Exists(ProjectFile.ManifestPath(bundle)))
        {
            return null;
        }

        // These are the fallbacks used when the meta is missing, has a different format id or
        // cannot be parsed.
        var name = folderName;
        var description = "";
        var tracks = 0;
        var clips = false;
        var metaPath = Path.Combine(bundle, MetaName);
        try
        {
            // The meta's fields are used only when its format field matches; otherwise the
            // fallback values stand.
            if (File.Exists(metaPath) && JsonNode.Parse(File.ReadAllText(metaPath)) is JsonObject meta
                && (string?)meta["format"] == FormatId)
            {
                name = meta["name"]?.GetValue<string>() is { Length: > 0 } n ? n : folderName;
                description = (string?)meta["description"] ?? "";
                tracks = meta["tracks"]?.GetValue<int>() ?? 0;
                clips = meta["includesClips"]?.GetValue<bool>() ?? false;
            }
        }
        catch (Exception e) when (e is IOException or JsonException
            or InvalidOperationException or FormatException)
        {
            // An unreadable meta degrades to the folder name; the bundle
            // itself still loads from its manifest.
        }

        // The id comes from the folder name, not the display name, so renaming in the meta never
        // changes a template's id.
        return new TemplateInfo(UserId(kind, folderName), name, kind, false, description, tracks, clips)
        {
            Path = bundle,
        };
    }

    private static HashSet<ulong> ReadLinked(string bundle)
    {
        try
        {
            if (JsonNode.Parse(File.ReadAllText(Path.Combine(bundle, MetaName))) is JsonObject meta
                && meta["linkedReturns"] is JsonArray array)
            {
                // Null entries map to 0, and 0 is filtered out, so a literal 0 in the array is
                // dropped as well.
                return [.. array.Select(n => n?.GetValue<ulong>() ?? 0UL).Where(id => id != 0)];
            }
        }
        catch (Exception e) when (e is IOException or JsonException
            or InvalidOperationException or FormatException)
        {
            // No record; the template imports nothing extra.
        }

        // A bundle without a linkedReturns array yields an empty set.
        return [];
    }

    public const string FactoryPrefix = "factory:";

    public const string UserPrefix = "user:";

    public const string MetaName = "template.json";

    private const string FormatId = "alsafen-template";

    private const int FormatVersion = 1;

    /// <summary>The per-machine library.</summary>
    public static TemplateLibrary Default { get; } = new(Path.Combine(AppPaths.DataDirectory, "Templates"));
}
