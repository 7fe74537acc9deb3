using System.Diagnostics;
using System.Globalization;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

/// <summary>
/// An autosave that can be reopened after a crash: the autosaved manifest, the project it
/// belongs to (null for a project never saved) and when it was written.
/// </summary>
public sealed record RecoveryCandidate(string AutosavePath, string? OriginalPath, DateTime SavedAtUtc);

/// <summary>
/// Where a session's autosaves go and how they are found again. A saved project autosaves into
/// its own bundle as <see cref="FileName"/>, beside <c>project.json</c>; an untitled one into
/// <see cref="RecoveryRoot"/>, in a file of its own per store, named after the process that
/// wrote it. A clean save or close clears the autosave, so any autosave left behind marks a
/// session that ended without saving.
/// </summary>
public sealed class AutosaveStore
{
    /// <summary>The autosave's file name inside a project bundle.</summary>
    public const string FileName = "autosave.json";

    private const string UntitledPrefix = "untitled-";

    /// <summary>The store over the application's own recovery folder.</summary>
    public static AutosaveStore Default { get; } =
        new(Path.Combine(AppPaths.DataDirectory, "Recovery"));

    private readonly string _untitledPath;

    public AutosaveStore(string recoveryRoot)
    {
        RecoveryRoot = Path.GetFullPath(recoveryRoot);
        _untitledPath = Path.Combine(RecoveryRoot, string.Create(CultureInfo.InvariantCulture,
            $"{UntitledPrefix}{Environment.ProcessId}-{Guid.NewGuid():N}.json"));
    }

    /// <summary>The folder holding the autosaves of untitled projects.</summary>
    public string RecoveryRoot { get; }

    /// <summary>The autosave path for a project saved at <paramref name="projectPath"/>, or for this store's untitled project.</summary>
    public string PathFor(string? projectPath) =>
        projectPath is null ? _untitledPath : Path.Combine(projectPath, FileName);

    /// <summary>
    /// Writes the project as an autosave — into its bundle when it has one, else into the
    /// recovery folder — and returns the file written. Plugin state is not written: the
    /// manifest carries what the project model holds.
    /// </summary>
    public string? Write(string? projectPath, Project project, TransportSettings transport)
    {
        string path = PathFor(projectPath);
        ProjectFile.WriteManifest(path, project, transport, projectPath);
        return path;
    }

    /// <summary>
    /// Removes the autosave of the project at <paramref name="projectPath"/> and this store's
    /// untitled autosave (a project saved under a name no longer needs its untitled copy).
    /// </summary>
    public void Clear(string? projectPath)
    {
        TryDelete(_untitledPath);
        if (projectPath is not null) TryDelete(Path.Combine(projectPath, FileName));
    }

    /// <summary>
    /// The untitled autosaves left behind by sessions that are gone: not this store's own and
    /// not written by a process still running. Newest first.
    /// </summary>
    public IReadOnlyList<RecoveryCandidate> FindOrphans()
    {
        if (!Directory.Exists(RecoveryRoot)) return [];
        var found = new List<RecoveryCandidate>();
        IEnumerable<string> files;
        try { files = Directory.EnumerateFiles(RecoveryRoot, UntitledPrefix + "*.json").ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
        foreach (var file in files)
        {
            if (string.Equals(file, _untitledPath, StringComparison.Ordinal)) continue;
            if (WriterAlive(file)) continue;
            try { found.Add(new RecoveryCandidate(file, null, File.GetLastWriteTimeUtc(file))); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return found.OrderByDescending(c => c.SavedAtUtc).ToList();
    }

    /// <summary>
    /// The autosave in the bundle at <paramref name="projectPath"/> when it is newer than the
    /// project's last save, else null.
    /// </summary>
    public static RecoveryCandidate? FindForProject(string projectPath)
    {
        try
        {
            string bundle = ProjectFile.NormalizePath(projectPath);
            string autosave = Path.Combine(bundle, FileName);
            if (!File.Exists(autosave)) return null;
            var saved = File.GetLastWriteTimeUtc(autosave);
            string manifest = ProjectFile.ManifestPath(bundle);
            if (File.Exists(manifest) && File.GetLastWriteTimeUtc(manifest) >= saved) return null;
            return new RecoveryCandidate(autosave, bundle, saved);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Deletes a candidate's autosave, so it is not offered again.</summary>
    public static void Discard(RecoveryCandidate candidate) => TryDelete(candidate.AutosavePath);

    /// <summary>Whether the process named in an untitled autosave's file name still runs.</summary>
    private static bool WriterAlive(string file)
    {
        string name = Path.GetFileNameWithoutExtension(file);
        int dash = name.IndexOf('-', UntitledPrefix.Length);
        if (dash < 0 || !int.TryParse(name.AsSpan(UntitledPrefix.Length, dash - UntitledPrefix.Length),
                NumberStyles.None, CultureInfo.InvariantCulture, out int pid))
            return false;
        if (pid == Environment.ProcessId) return true;
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
