using System.IO;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

/// <summary>
/// The session's temporary recording folder — one fresh folder per session, so
/// a recorded take is always reachable from disk.
/// </summary>
/// <remarks>
/// <para>An open session holds a lock file inside its folder; the startup sweep
/// never purges a live session's recordings (so a second running app leaves them
/// alone) and then deletes every folder that is neither autosave-referenced nor
/// locked — including the ones an interrupted session left behind.</para>
/// </remarks>
public sealed class TempRecordings : IDisposable
{
    public const string LockName = ".in-use";

    /// <summary>The root the per-session folders live under.</summary>
    public static string DefaultRoot => Path.Combine(AppPaths.DataDirectory, "Recordings");

    private FileStream? _lock;

    public TempRecordings(string? root = null)
    {
        Root = Path.GetFullPath(root ?? DefaultRoot);
        // The timestamp fills 15 characters and the GUID adds 9, so names sort by start time and
        // stay unique, as in "20240101-120000-1a2b3c4d".
        Folder = Path.Combine(Root, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..24]);
        try
        {
            Directory.CreateDirectory(Folder);
            // FileShare.None makes InUse fail to open this file while the session lives;
            // DeleteOnClose removes it when released.
            _lock = new FileStream(Path.Combine(Folder, LockName), FileMode.Create,
                FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            // Recording still works; the take is just not protected by the lock.
        }
    }

    public string Root { get; }

    /// <summary>This session's folder.</summary>
    public string Folder { get; }

    /// <summary>Whether <paramref name="path"/> lies under the recordings root.</summary>
    public bool Contains(string path)
    {
        var full = Path.GetFullPath(path);
        // The trailing separator stops a sibling such as "Recordings2" from matching, and the root
        // itself does not count.
        return full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>Releases the lock; when <paramref name="keep"/> is false also removes the folder.</summary>
    public void Release(bool keep)
    {
        _lock?.Dispose();
        _lock = null;
        if (!keep)
        {
            // The lock is closed first, since the folder cannot be removed while the lock file is
            // held open on some platforms.
            TryDeleteDirectory(Folder);
        }
    }

    /// <summary>
    /// Dispose keeps the folder, so takes stay recoverable unless Release(false) is called.
    /// </summary>
    public void Dispose() => Release(keep: true);

    /// <summary>Whether any autosave under the given roots still names <paramref name="folder"/>.</summary>
    public static bool IsReferenced(string folder, string recoveryRoot, string? projectPath = null)
    {
        var name = Path.GetFileName(folder);
        // This is a plain substring search, so any mention of the folder name counts as a
        // reference.
        return AutosaveFiles(recoveryRoot, projectPath).Any(
            file => ReadText(file).Contains(name, StringComparison.Ordinal));
    }

    /// <summary>
    /// Deletes every per-session folder that is neither locked by a live session
    /// nor named by an autosave; returns how many were removed.
    /// </summary>
    public static int Purge(string root, string recoveryRoot)
    {
        if (!Directory.Exists(root))
        {
            return 0;
        }

        // All autosaves are read once up front rather than once per folder.
        var autosaves = string.Join('\n', AutosaveFiles(recoveryRoot, null).Select(ReadText));
        var removed = 0;
        foreach (var folder in Directory.EnumerateDirectories(root))
        {
            // Autosave references are checked first, so recoverable folders are kept even when
            // they are unlocked.
            if (autosaves.Contains(Path.GetFileName(folder), StringComparison.Ordinal))
            {
                continue;
            }

            if (InUse(folder))
            {
                continue;
            }

            if (TryDeleteDirectory(folder))
            {
                removed++;
            }
        }

        return removed;
    }

    private static bool InUse(string folder)
    {
        var lockFile = Path.Combine(folder, LockName);
        // A folder without a lock file, such as one left by a crash, is treated as abandoned.
        if (!File.Exists(lockFile))
        {
            return false;
        }

        try
        {
            // Opening it exclusively succeeds only when no live session holds the lock.
            using var _ = new FileStream(lockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return true;
        }
    }

    private static IEnumerable<string> AutosaveFiles(string recoveryRoot, string? projectPath)
    {
        if (Directory.Exists(recoveryRoot))
        {
            foreach (var file in Directory.EnumerateFiles(recoveryRoot, "*", SearchOption.AllDirectories))
            {
                yield return file;
            }
        }

        if (projectPath != null && Directory.Exists(projectPath))
        {
            foreach (var file in Directory.EnumerateFiles(projectPath, "autosave.json*"))
            {
                yield return file;
            }
        }
    }

    private static string ReadText(string file)
    {
        try
        {
            return File.ReadAllText(file);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            // An unreadable autosave counts as empty, so it protects no folder.
            return "";
        }
    }

    private static bool TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }

            // A folder already missing counts as removed.
            return true;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return false;
        }
    }
}
