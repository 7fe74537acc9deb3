using AlsaFen.App.ViewModels;
using Avalonia.Headless.XUnit;
using Xunit;

namespace AlsaFen.Tests.App;

public sealed class BrowserTests
{
    /// <summary>Half a second of mono 48 kHz: a square wave of the given half period, or noise when it is 0.</summary>
    private static string Wav(string path, int halfPeriod, short level)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (halfPeriod > 0)
            return Core.Studio.WriteWav(path, Enumerable.Range(0, 24000).Select(i => (short)(i / halfPeriod % 2 == 0 ? level : -level)).ToArray());
        uint seed = 1;
        return Core.Studio.WriteWav(path, Enumerable.Range(0, 24000).Select(_ =>
        {
            seed = seed * 1664525 + 1013904223;
            return (short)((int)(seed >> 16) % level);
        }).ToArray());
    }

    [AvaloniaFact]
    public async Task SearchTagsAndSimilarSamplesNarrowTheSampleList()
    {
        using var app = new AppStudio();
        var place = Path.Combine(app.Dir, "Samples");
        var kick = Wav(Path.Combine(place, "Drums", "kick.wav"), 120, 20000);
        var kick2 = Wav(Path.Combine(place, "Drums", "kick soft.wav"), 110, 12000);
        var hat = Wav(Path.Combine(place, "hat.wav"), 0, 8000);
        var groove = Path.Combine(place, "Drums", "groove.mid");
        File.WriteAllBytes(groove, "MThd"u8.ToArray());
        var browser = app.Vm.Browser;
        browser.AddSamplePlace(place);

        browser.Search = "kick";
        Assert.Equal([kick2, kick], browser.Items.Select(i => i.Path).Order());
        var kickItem = browser.Items.First(i => i.Path == kick);
        browser.ClearSearch();

        browser.TagSamples([hat], ["Hats"], []);
        browser.SetTagFilter(["hats"]);
        Assert.Equal(hat, Assert.Single(browser.Items).Path);
        browser.SetTagFilter([]);
        // A search term matches a tag ("Hats" is kept as the Hi-Hat tag) as well as the path; every term must match.
        browser.Search = "#hi-hat";
        Assert.Equal(hat, Assert.Single(browser.Items).Path);
        browser.Search = "kick hats";
        Assert.Empty(browser.Items);
        // A search finds MIDI clip files as well as samples.
        browser.Search = "groove";
        var clip = Assert.Single(browser.Items);
        Assert.Equal((groove, BrowserItemKind.Clip), (clip.Path, clip.Kind));
        browser.ClearSearch();

        await browser.FindSimilarAsync(kickItem);
        Assert.True(browser.IsSimilarityActive);
        Assert.Equal(kick2, browser.Items[0].Path);
        Assert.DoesNotContain(browser.Items, i => i.Path == kick);
    }
}
