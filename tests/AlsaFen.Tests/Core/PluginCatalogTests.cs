/*
 * Scans a temporary plug-ins folder with the scanner that FindScanner locates. The test checks
 * that bundle folders are listed, that a loose file is reported as a failure, and that a listed
 * plug-in passes the load check.
 */
using AlsaFen.Core.Plugins;
using AlsaFen.Engine;
using Xunit;

namespace AlsaFen.Tests.Core;

public sealed class PluginCatalogTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("alsafen-plugins-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task ScanListsBundlesReportsOtherFilesAndListedPluginsPassTheLoadCheck()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "Plug-ins")).FullName;
        Directory.CreateDirectory(Path.Combine(folder, "A.vst3"));
        Directory.CreateDirectory(Path.Combine(folder, "B.clap"));
        File.WriteAllText(Path.Combine(folder, "C.vst3"), "not a plug-in");
        // System plug-ins are turned off, so only the folder built here is scanned. The catalog
        // file is kept in the same temp folder.
        var catalog = new PluginCatalog(Path.Combine(_dir, "plugins.json"),
            new PluginScanner(PluginScanner.FindScanner()!, TimeSpan.FromSeconds(30)))
            { IncludeSystemPlugins = false, ExtraFolders = [folder] };

        await catalog.ScanAsync(full: true, cancellation: TestContext.Current.CancellationToken);

        // The catalog gives each bundle its folder name without the extension, and the vst3 entry
        // comes before the clap one.
        Assert.Equal(["vst3 A", "clap B"], catalog.Plugins.Select(p => p.Format + " " + p.Name));
        var failure = Assert.Single(catalog.Failures);
        // C.vst3 is a plain file rather than a folder, so it becomes a failure that names its
        // path.
        Assert.Equal(Path.Combine(folder, "C.vst3"), failure.Path);
        Assert.Contains("not a plug-in bundle", failure.Error);

        // The second catalog entry, the CLAP bundle, is checked through the default helper with a
        // 30-second limit.
        var preflight = new PluginPreflight(PluginPreflight.Default.HelperPath, TimeSpan.FromSeconds(30));
        var check = await preflight.ValidateAsync(catalog.Plugins[1].TypeId);
        Assert.True(check.Ok, check.Error);
    }
}
