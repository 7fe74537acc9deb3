/*
 * Stores modular patches as text files under a library directory, kept in separate instrument and
 * effect subfolders. Save checks the name, then hands off to Write. Write puts a header line
 * naming the kind before the patch text and moves a finished temp file over the target. Read caps
 * the file size, recovers the kind from either header and parses the text. Delete only removes
 * files with the patch extension that lie under the library directory.
 */
namespace AlsaFen.Core.Modular;

public sealed class ModularLibrary
{
    public const string Extension = ".vdpatch";
    const string Header = "# GAS Music Studio Modular patch: ";
    /// <summary>Patch files written by builds of VibeDAW carry its old name.</summary>
    const string LegacyHeader = "# VibeDAW Modular patch: ";

    public static ModularLibrary Default { get; } = new(Path.Combine(AppPaths.DataDirectory, "Modular Patches"));

    public ModularLibrary(string directory) => Directory = directory;

    public string Directory { get; }

    /// <summary>The library holds two independent collections: instruments and effects.</summary>
    string Folder(bool effect) => Path.Combine(Directory, effect ? "Effect" : "Instrument");

    public IReadOnlyList<Entry> List(bool effect)
    {
        var dir = Folder(effect);
        // A missing folder gives an empty list rather than an error; nothing is created on disk
        // until a save.
        if (!System.IO.Directory.Exists(dir)) return [];
        return System.IO.Directory.EnumerateFiles(dir, "*" + Extension)
            .Order(StringComparer.CurrentCultureIgnoreCase)
            .Select(f => new Entry(Path.GetFileNameWithoutExtension(f), f, effect)).ToList();
    }

    public record Entry(string Name, string Path, bool Effect);

    public string Save(string name, ModularPatch patch, bool effect)
    {
        name = name.Trim();
        // Empty names, "." or ".." and any path separator are refused, so the file always lands
        // directly inside the kind's folder.
        if (name.Length == 0 || name is "." or ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            name.Contains('/') || name.Contains('\\'))
            throw new ArgumentException("Invalid patch name.");
        var dir = Folder(effect);
        System.IO.Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name + Extension);
        Write(path, patch, effect);
        return path;
    }

    /// <summary>Atomic write: the patch is complete on disk or not at all.</summary>
    public static void Write(string path, ModularPatch patch, bool effect)
    {
        // The unique temp name sits beside the target, so concurrent writes don't collide and the
        // move stays within one directory.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, Header + (effect ? "effect" : "instrument") + "\n" +
                patch.Validated().ToText(), new System.Text.UTF8Encoding(false));
            // If validation or writing throws, the move never runs and the finally block removes
            // the leftover temp file.
            File.Move(temp, path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>Files over 1 MiB are refused.
    /// VibeDAW's own headers are also recognised so patches saved before the rename still open.</summary>
    public static (ModularPatch Patch, bool? Effect) Read(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("Patch file not found.", path);
        if (info.Length > 1 << 20) throw new ArgumentException("Patch file is too large (1 MiB at most).");
        var text = File.ReadAllText(path);
        bool? effect = null;
        // Effect stays null when neither header matches; any suffix other than "effect", such as
        // "instrument", gives false.
        var firstLine = text.Split('\n', 2)[0].Trim();
        foreach (var header in new[] { Header, LegacyHeader })
            if (firstLine.StartsWith(header, StringComparison.Ordinal))
                effect = firstLine[header.Length..].Trim() == "effect";
        return (ModularPatch.Parse(text), effect);
    }

    public void Delete(string path)
    {
        var full = Path.GetFullPath(path);
        // Appending the separator stops a sibling folder that only shares the prefix, e.g.
        // "Modular Patches2", from passing the check.
        if (!full.StartsWith(Path.GetFullPath(Directory) + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
            !full.EndsWith(Extension, StringComparison.Ordinal)) throw new ArgumentException("Only patches in your library can be deleted.");
        File.Delete(full);
    }
}
