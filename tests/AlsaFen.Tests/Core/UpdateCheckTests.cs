/*
 * Serves an appcast feed from the server's folder and checks UpdateService at version 1.0.0 on the
 * stable channel. An empty channel yields no offer, and an item with version 1.2.0 yields that
 * version and its description.
 */
using AlsaFen.Core.Updates;
using Xunit;

namespace AlsaFen.Tests.Core;

public sealed class UpdateCheckTests : IDisposable
{
    private readonly OutsideServer _server = new();
    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task CheckForUpdatesReportsWhatTheServersFeedOffers()
    {
        var feed = Path.Combine(_server.Folder, "appcast.xml");
        var service = new UpdateService(_server.Url, "1.0.0", "stable");
        File.WriteAllText(feed, """<rss xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle"><channel/></rss>""");
        // The channel has no item, so CheckAsync returns null.
        Assert.Null(await service.CheckAsync());

        File.WriteAllText(feed, """
            <rss xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle"><channel><item>
              <description>Faster mixer.</description>
              <enclosure url="https://downloads.example.com/AlsaFen-1.2.0.zip" length="1000"
                sparkle:version="1002000" sparkle:shortVersionString="1.2.0" sparkle:edSignature="AAAA"/>
            </item></channel></rss>
            """);
        // The second check must see the rewritten feed, so the file is read again on every check.
        var offer = await service.CheckAsync();

        // Version comes from shortVersionString, and Notes from the item's description.
        Assert.Equal("1.2.0", offer?.Version);
        Assert.Equal("Faster mixer.", offer?.Notes);
    }
}
