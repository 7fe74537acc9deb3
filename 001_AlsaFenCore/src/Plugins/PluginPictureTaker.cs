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

    /// <summary>
    /// Takes the pictures: each plug-in opens in its own worker with its editor hidden, and the
    /// worker writes the pending picture (1.5 s after opening, again at 3 s). A plug-in without
    /// an editor, one that fails to open, or one that leaves no picture is remembered as tried.
    /// <paramref name="progress"/> gets (index, count, name) before each plug-in and (count,
    /// count, "") at the end.
    /// </summary>
    public static async Task RunAsync(IsolatedFxHost host, IReadOnlyList<PluginInfo> plugins,
        Action<int, int, string>? progress = null, CancellationToken cancel = default)
    {
        try
        {
            for (int i = 0; i < plugins.Count; i++)
            {
                cancel.ThrowIfCancellationRequested();
                var plugin = plugins[i];
                progress?.Invoke(i, plugins.Count, plugin.Name);
                var pending = PluginPreviewFiles.PendingPathFor(plugin.TypeId);
                try
                {
                    Directory.CreateDirectory(PluginPreviewFiles.Folder);
                    await using var session = await host.OpenAsync(plugin.TypeId, cancellation: cancel, instrument: plugin.Instrument).ConfigureAwait(false);
                    if (session.HasEditor && await session.OpenEditorAsync(plugin.Name, pending, cancel, hidden: true).ConfigureAwait(false) is null)
                    {
                        // The worker captures on its own clock; both shots are due by 3 s.
                        await Task.Delay(3500, cancel).ConfigureAwait(false);
                        await session.CloseEditorAsync(cancel).ConfigureAwait(false);
                    }
                    await session.CloseAsync(cancel).ConfigureAwait(false);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // A plug-in that cannot be opened is not retried on the next run.
                }
                if (!File.Exists(pending) && !File.Exists(PluginPreviewFiles.PathFor(plugin.TypeId)))
                    MarkTried(plugin.TypeId);
            }
        }
        finally
        {
            progress?.Invoke(plugins.Count, plugins.Count, "");
        }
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
