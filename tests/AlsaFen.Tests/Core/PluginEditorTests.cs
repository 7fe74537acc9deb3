/*
 * Scans one empty VST3 bundle folder and adds the plug-in found there to an audio track as a
 * device. It then checks that the engine can open an editor of non-zero size for that device and
 * close it again.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Plugins;
using Xunit;

namespace AlsaFen.Tests.Core;

public sealed class PluginEditorTests
{
    [Fact]
    public async Task ScannedPluginAddedToATrackOpensItsEditor()
    {
        using var studio = new Studio();
        var folder = Directory.CreateDirectory(Path.Combine(studio.Dir, "Plug-ins")).FullName;
        Directory.CreateDirectory(Path.Combine(folder, "A.vst3"));
        var catalog = new PluginCatalog(Path.Combine(studio.Dir, "plugins.json"),
            new PluginScanner(PluginScanner.FindScanner()!, TimeSpan.FromSeconds(30)))
            { IncludeSystemPlugins = false, ExtraFolders = [folder] };
        await catalog.ScanAsync(full: true, cancellation: TestContext.Current.CancellationToken);
        var track = studio.NewTrack("audio");

        var device = (ulong)studio.Run("device.add", new JsonObject { ["trackId"] = track, ["type"] = catalog.Plugins[0].TypeId })!["deviceId"]!;
        // The engine's editor calls take the device's slot on the track, not its device id, so the
        // id is mapped to a slot first.
        var slot = studio.Session.DeviceSlot(track, device)!.Value;

        Assert.True(studio.Session.Engine.HasEditor(track, slot));
        var (width, height) = studio.Session.Engine.OpenEditor(track, slot, 0);
        // Any open editor must report a positive width and height.
        Assert.True(width > 0 && height > 0);
        studio.Session.Engine.CloseEditor(track, slot);
    }
}
