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
        const int frames = 24000;
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + frames * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(48000); w.Write(96000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(frames * 2);
        uint seed = 1;
        for (int i = 0; i < frames; i++)
        {
            seed = seed * 1664525 + 1013904223;
            w.Write(halfPeriod > 0 ? (short)(i / halfPeriod % 2 == 0 ? level : -level) : (short)((int)(seed >> 16) % level));
        }
        return path;
    }

    [AvaloniaFact]
    public async Task SearchTagsAndSimilarSamplesNarrowTheSampleList()
    {
        using var app = new AppStudio();
        var place = Path.Combine(app.Dir, "Samples");
        var kick = Wav(Path.Combine(place, "Drums", "kick.wav"), 120, 20000);
        var kick2 = Wav(Path.Combine(place, "Drums", "kick soft.wav"), 110, 12000);
        var hat = Wav(Path.Combine(place, "hat.wav"), 0, 8000);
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
        browser.ClearSearch();

        await browser.FindSimilarAsync(kickItem);
        Assert.True(browser.IsSimilarityActive);
        Assert.Equal(kick2, browser.Items[0].Path);
        Assert.DoesNotContain(browser.Items, i => i.Path == kick);
    }
}
