namespace AlsaFen.Core.Plugins;

/// <summary>
/// Keeps track of which plug-ins still owe a window picture. Failures are
/// remembered (<c>tried-2.txt</c>, one id per line) so a rerun resumes where
/// the last one stopped.
/// </summary>
public static class PluginPictureTaker
{
    /// <summary>Where the failures are remembered: one id per line.</summary>
    public static string TriedPath => Path.Combine(PluginPreviewFiles.Folder, "tried-2.txt");

    /// <summary>
    /// The plug-ins the taker still owes a picture: no PNG on disk yet, no
    /// pending picture either, and no failure remembered — once per id.
    /// </summary>
    public static IReadOnlyList<PluginInfo> Missing(IEnumerable<PluginInfo> plugins)
    {
        // Read once per call rather than once per plug-in; an unreadable file counts as no
        // failures.
        var tried = ReadTried();

        // Both the final and the pending picture count as present, so a picture awaiting approval
        // is not retaken.
        return plugins
            .Where(p => !tried.Contains(p.TypeId) && !File.Exists(PluginPreviewFiles.PathFor(p.TypeId)) && !File.Exists(PluginPreviewFiles.PendingPathFor(p.TypeId)))
            .DistinctBy(p => p.TypeId)
            .ToList();
    }

    private static HashSet<string> ReadTried()
    {
        try
        {
            // Blank lines are dropped so an empty id never matches.
            return File.Exists(TriedPath)
                ? [.. File.ReadAllLines(TriedPath).Where(l => l.Length > 0)]
                : [];
        }
        catch (IOException) { return []; }
        catch (UnauthorizedAccessException) { return []; }
    }

    private static void MarkTried(string typeId)
    {
        try
        {
            Directory.CreateDirectory(PluginPreviewFiles.Folder);
            // Line breaks inside an id are flattened so one id stays one line; such an id no
            // longer matches on reading, so it stays missing.
            File.AppendAllLines(TriedPath, [typeId.ReplaceLineEndings(" ")]);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
