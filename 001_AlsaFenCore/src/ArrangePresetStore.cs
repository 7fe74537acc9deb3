/*
 * Keeps user arrange presets as a JSON array of name, base and plays records at one path, and
 * turns each record into a validated preset whose id is "user:" plus its name. All loads
 * leniently, so a missing, unreadable or malformed file yields an empty list. Save loads strictly,
 * so such errors propagate instead of the file being overwritten. Save and Delete rewrite the
 * whole file through Write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AlsaFen.Core;

/// <summary>Your own arrange presets in one JSON file. Name is unique (case-insensitive), and an entry that can't
/// be loaded is skipped — a broken file must never take the catalogue (or startup) down with it.</summary>
public sealed class ArrangePresetStore
{
    public ArrangePresetStore(string path) => Path = path;

    public string Path { get; }

    public IReadOnlyList<ArrangePreset> All() => Load(lenient: true);

    private IReadOnlyList<ArrangePreset> Load(bool lenient)
    {
        try
        {
            if (!File.Exists(Path)) return [];
            var dtos = JsonSerializer.Deserialize<List<Dto>>(File.ReadAllText(Path)) ?? [];
            var result = new List<ArrangePreset>();
            foreach (var dto in dtos)
            {
                try
                {
                    var plays = new Dictionary<SectionKind, IReadOnlySet<TrackRole>>();
                    // Section names that don't parse are dropped. A role that doesn't parse
                    // becomes None and is then filtered out, so a partly unknown role list keeps
                    // only its known roles.
                    foreach (var (section, roles) in dto.Plays ?? new())
                        if (Enum.TryParse<SectionKind>(section, true, out var kind))
                            plays[kind] = roles.Select(r => Enum.TryParse<TrackRole>(r, true, out var role) ? role : TrackRole.None)
                                .Where(r => r != TrackRole.None).ToHashSet();
                    // An unknown or missing base name falls back to Custom instead of rejecting
                    // the entry.
                    var baseGenre = Enum.TryParse<ArrangeGenre>(dto.Base, true, out var b) ? b : ArrangeGenre.Custom;
                    result.Add(ArrangePresets.Validated(new ArrangePreset("user:" + dto.Name, dto.Name, baseGenre, plays)));
                }
                catch (ArgumentException) { }
            }
            return result;
        }
        catch (Exception e) when (lenient && (e is IOException or JsonException or UnauthorizedAccessException)) { return []; }
    }

    public ArrangePreset? Find(string id) => All().FirstOrDefault(p => p.Id == id);

    /// <summary>Adds or replaces (same Name, case-insensitive). Returns the stored preset.</summary>
    public ArrangePreset Save(ArrangePreset preset)
    {
        var valid = ArrangePresets.Validated(preset);
        // Names match case-insensitively, so saving "Rock" replaces a stored "rock", and the new
        // preset goes at the end.
        var kept = Load(lenient: false).Where(p => !string.Equals(p.Name, valid.Name, StringComparison.OrdinalIgnoreCase));
        Write(kept.Append(valid));
        return valid;
    }

    public void Delete(string id)
    {
        if (!id.StartsWith("user:", StringComparison.Ordinal)) throw new ArgumentException("Only your own presets can be deleted.");
        var list = All().ToList();
        if (list.RemoveAll(p => p.Id == id) == 0) throw new ArgumentException("Unknown preset.");
        Write(list);
    }

    private void Write(IEnumerable<ArrangePreset> items)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        var dtos = items.Select(p => new Dto(p.Name, p.Base.ToString(),
            p.Plays.ToDictionary(kv => kv.Key.ToString().ToLowerInvariant(),
                                 kv => kv.Value.OrderBy(r => r).Select(r => r.ToString()).ToList()))).ToList();
        // The JSON is written to a temp file and then moved over the target, so the target is
        // never left half-written.
        var temp = Path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(dtos, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, Path, overwrite: true);
    }

    private sealed record Dto(string Name, string Base, Dictionary<string, List<string>> Plays);
}
