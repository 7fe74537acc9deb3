namespace AlsaFen.Core;

/// <summary>
/// Song-structure templates: an ordered chain of named parts ("Intro",
/// "Build", "Drop", …) with bar lengths and a default tempo — the
/// "genre template" feature.
///
/// A template is SONG MARKERS, nothing more: select track space by
/// setting each marker's range from these bar lengths ("bars → seconds
/// at the song tempo"). This is the arrangement backbone that scoring
/// and generation decorate.
/// </summary>
public static class SongStructures
{
    public const string FactoryPrefix = "factory:";
    public const string UserPrefix = "user:";
    public const int MaxParts = 128;
    public const double MaxBars = 1024;

    /// <summary>
    /// Factory ids are "factory:" plus the slug, e.g. "factory:techno", which can never start with
    /// "user:", so Delete always refuses them.
    /// </summary>
    private static SongStructure F(string slug, string name, string genre, double tempo,
        params (string Name, double Bars)[] parts) =>
        new($"{FactoryPrefix}{slug}", name, genre, tempo,
            [.. parts.Select(p => new StructurePart(p.Name, p.Bars))],
            IsFactory: true);

    /// <summary>Trim, cap, and validate — the store and both wire edges run
    /// structures through this.</summary>
    public static SongStructure Validated(SongStructure structure)
    {
        if (string.IsNullOrWhiteSpace(structure.Name) || structure.Name.Length > 80)
            throw new ArgumentException("A structure needs a name of up to 80 characters.");
        // Both an empty and an oversized part list are rejected in one pattern; at most 128 parts.
        if (structure.Parts.Count is > MaxParts or 0)
            throw new ArgumentException($"A structure needs 1..{MaxParts} parts.");
        // Bars run 0.25..1024, so one part spans at least a quarter bar; IsFinite also rejects
        // NaN, which would pass both comparisons.
        if (structure.Parts.Any(p => string.IsNullOrWhiteSpace(p.Name)
                || p.Name.Length > 200
                || !double.IsFinite(p.Bars) || p.Bars < 0.25 || p.Bars > MaxBars))
            throw new ArgumentException("Each part needs a name and 0.25..1024 bars.");
        // Tempo must be finite and within 20..999 BPM inclusive.
        if (!double.IsFinite(structure.Tempo) || structure.Tempo is < 20 or > 999)
            throw new ArgumentException("Tempo is out of range.");
        // Trimming happens after the checks, so length limits apply to the untrimmed text and a
        // name padded past 80 characters is rejected even if it would fit trimmed.
        return structure with
        {
            Name = structure.Name.Trim(),
            Parts = [.. structure.Parts.Select(p => p with { Name = p.Name.Trim() })],
        };
    }

    /// <summary>Curated defaults. Bar counts are the commonly cited
    /// lengths; tempos are each genre's usual center.</summary>
    public static IReadOnlyList<SongStructure> Factory { get; } =
    [
        F("psytrance", "Psytrance (Full-On)", "Psytrance", 145,
            ("Intro", 32), ("Build", 32), ("Drop", 64), ("Break", 32),
            ("Build 2", 16), ("Drop 2", 64), ("Outro", 32)),
        F("progressive-psy", "Progressive Psytrance", "Psytrance", 138,
            ("Intro", 32), ("Groove", 32), ("Build", 16), ("Drop", 48),
            ("Break", 32), ("Build 2", 16), ("Drop 2", 48), ("Outro", 32)),
        F("dark-psy", "Darkpsy / Forest", "Psytrance", 150,
            ("Intro", 16), ("Groove", 32), ("Peak", 64), ("Break", 16),
            ("Peak 2", 64), ("Outro", 32)),
        F("techno", "Techno", "Techno", 130,
            ("Intro", 32), ("Groove", 32), ("Build", 16), ("Peak", 32),
            ("Break", 16), ("Groove 2", 32), ("Peak 2", 32), ("Outro", 32)),
        F("house", "House", "House", 124,
            ("Intro", 16), ("Verse", 32), ("Breakdown", 16), ("Drop", 32),
            ("Verse 2", 16), ("Breakdown 2", 16), ("Drop 2", 32), ("Outro", 16)),
        F("trance", "Trance", "Trance", 138,
            ("Intro", 32), ("Build", 16), ("Breakdown", 32), ("Build-up", 16),
            ("Drop", 32), ("Break", 16), ("Drop 2", 32), ("Outro", 32)),
        F("dnb", "Drum & Bass", "Drum & Bass", 174,
            ("Intro", 32), ("Build", 8), ("Drop", 32), ("Breakdown", 16),
            ("Build 2", 8), ("Drop 2", 32), ("Outro", 32)),
        F("dubstep", "Dubstep", "Dubstep", 140,
            ("Intro", 16), ("Build", 8), ("Drop", 16), ("Break", 16),
            ("Build 2", 8), ("Drop 2", 16), ("Outro", 16)),
        F("pop", "Pop Song", "Pop", 120,
            ("Intro", 8), ("Verse", 16), ("Pre-Chorus", 8), ("Chorus", 16),
            ("Verse 2", 16), ("Pre-Chorus 2", 8), ("Chorus 2", 16),
            ("Bridge", 8), ("Chorus 3", 16), ("Outro", 8)),
        F("hiphop", "Hip-Hop", "Hip-Hop", 90,
            ("Intro", 8), ("Verse", 16), ("Hook", 8), ("Verse 2", 16),
            ("Hook 2", 8), ("Bridge", 8), ("Hook 3", 8), ("Outro", 8)),
        F("ambient", "Ambient / Downtempo", "Ambient", 90,
            ("Intro", 16), ("Theme A", 32), ("Theme B", 32), ("Theme A2", 32),
            ("Outro", 16)),
        F("radio-edit", "Radio Edit (3 min)", "Electronic", 128,
            ("Intro", 8), ("Build", 8), ("Drop", 16), ("Break", 8),
            ("Build 2", 8), ("Drop 2", 16), ("Outro", 8)),
    ];
}

/// <summary>
/// Yours: structures persisted as JSON — the view keeps only the list,
/// the store owns the truth.
/// Factory structures are fixed and implicit (always the same); the store
/// only ever holds YOUR structures.
/// </summary>
public sealed class SongStructureStore
{
    public SongStructureStore(string path) => Path = path;
    public string Path { get; }

    private sealed record Dto(string Name, string Genre, double Tempo, List<StructurePart> Parts);

    public IReadOnlyList<SongStructure> User()
    {
        try
        {
            if (!File.Exists(Path)) return Array.Empty<SongStructure>();
            // A file holding the JSON literal null yields an empty list instead of failing.
            var dtos = System.Text.Json.JsonSerializer.Deserialize<List<Dto>>(File.ReadAllText(Path)) ?? new();
            var list = new List<SongStructure>();
            foreach (var d in dtos)
                try
                {
                    // Ids are derived from names on every load rather than stored, so a rename
                    // changes the id; null genre or parts become empty, and empty parts then fail
                    // validation and drop that entry.
                    list.Add(SongStructures.Validated(new SongStructure(
                        SongStructures.UserPrefix + d.Name, d.Name, d.Genre ?? "", d.Tempo,
                        d.Parts ?? new(), false)));
                }
                catch (ArgumentException) { /* one bad entry never takes the rest down */ }
            return list;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Only I/O, permission and malformed-JSON failures are swallowed; anything else still
            // propagates.
            return Array.Empty<SongStructure>();   // never take startup down
        }
    }

    /// <summary>Factory structures first (stable order), then yours.</summary>
    public IReadOnlyList<SongStructure> All()
    {
        // Factory entries come first, so Find returns the factory structure if a user id ever
        // collided with one; the store file is re-read on every call.
        return [.. SongStructures.Factory, .. User()];
    }

    /// <summary>By id from the merged list, where an unknown id is an
    /// error rather than a guess.</summary>
    public SongStructure? Find(string id) => All().FirstOrDefault(s => s.Id == id);

    /// <summary>Insert-or-replace by name (case-insensitive); returns the
    /// stored (validated) structure.</summary>
    public SongStructure Save(SongStructure structure)
    {
        var valid = SongStructures.Validated(structure);
        // The id is rebuilt from the trimmed name, so a factory structure saved here becomes a
        // user copy with a "user:" id rather than shadowing the factory id.
        valid = valid with { Id = SongStructures.UserPrefix + valid.Name, IsFactory = false };
        // Saving under an existing name in any letter case replaces that entry, so user names stay
        // unique case-insensitively and the new copy goes last.
        var rest = User().Where(s => !string.Equals(s.Name, valid.Name, StringComparison.OrdinalIgnoreCase));
        Write(rest.Append(valid));
        return valid;
    }

    public void Delete(string id)
    {
        // Factory structures aren't stored — refuse explicitly rather than
        // reporting a write error for something that was never a write.
        if (!id.StartsWith(SongStructures.UserPrefix, StringComparison.Ordinal))
            throw new ArgumentException("Only your own structures can be deleted.");
        var list = User().ToList();
        // RemoveAll reporting zero means the id was not stored, which is reported instead of
        // rewriting an unchanged file.
        if (list.RemoveAll(s => s.Id == id) == 0) throw new ArgumentException("Unknown structure.");
        Write(list);
    }

    private void Write(IEnumerable<SongStructure> items)
    {
        // Path must include a directory part; GetDirectoryName is null-forgiven here, so a bare
        // root path would throw.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        // Parts are copied into a fresh list so the serializer sees a plain List matching the Dto
        // shape, not whatever read-only list type the record holds.
        var dtos = items.Select(s => new Dto(s.Name, s.Genre, s.Tempo, s.Parts.ToList()));
        // Write to a temp file, then replace: a crash mid-write can't
        // truncate the whole store (User() would otherwise silently load
        // nothing after the next save overwrote it).
        var tmp = Path + ".tmp";
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(
            dtos.ToList(), new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        // The move replaces the old file in one step, so a reader sees either the previous store
        // or the complete new one, never a half-written file.
        File.Move(tmp, Path, overwrite: true);
    }
}
