namespace AlsaFen.Core;

public static class AppPaths
{
    public const string AppFolderName = "AlsaFen";
    public const string BetaFolderName = "GAS Music Studio Beta";
    public const string LegacyBetaFolderName = "VibeDAW Beta";
    public const string OverrideVariable = "ALSAFEN_DATA_DIR";

    // User data lives in the per-user application data folder, unless the
    // override variable names another directory.
    static string ResolveDataDirectory()
    {
        var over = Environment.GetEnvironmentVariable(OverrideVariable);
        // An empty override counts as unset; a relative override is resolved against the current
        // directory once, at type initialisation.
        if (over is { Length: > 0 }) return Path.GetFullPath(over);

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var beta = Environment.GetEnvironmentVariable("VIBEDAW_PROFILE") == "Beta";
        var folder = beta ? BetaFolderName : AppFolderName;

        var root = OperatingSystem.IsMacOS()
            ? Path.Combine(home, "Library", "Application Support")
            : OperatingSystem.IsWindows()
                ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                : Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } xdg
                    ? xdg
                    : Path.Combine(home, ".config");

        var path = Path.Combine(root, folder);
        // Only the Beta profile carries a legacy folder to move, and the move runs before the path
        // is handed out so the first read finds the old data.
        if (beta) MoveLegacy(Path.Combine(root, LegacyBetaFolderName), path);
        return path;
    }

    /// One-time rename of the Beta data folder. Nothing happens when the new
    /// folder already exists or the old one is missing. A failed move is
    /// ignored: starting clean degrades nothing.
    public static void MoveLegacy(string legacy, string path)
    {
        // An existing new folder wins, so a second launch never overwrites data already written
        // under the new name.
        if (Directory.Exists(path) || !Directory.Exists(legacy)) return;
        try { Directory.Move(legacy, path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Resolved once per process, so a change to the override variable after startup has no effect.
    /// </summary>
    public static string DataDirectory { get; } = ResolveDataDirectory();
}
