/*
 * Records one exception with a CrashReporter whose local folder sits inside the OutsideServer's
 * folder, then sends the pending report to that server. It checks that the report leaves the queue
 * and is stored as crash-reports/<id>.json with its text and version.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Diagnostics;
using Xunit;

namespace AlsaFen.Tests.Core;

public sealed class CrashReportTests : IDisposable
{
    private readonly OutsideServer _server = new();
    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task ASentReportLandsInTheServersFolderAndLeavesTheQueue()
    {
        var reporter = new CrashReporter(Path.Combine(_server.Folder, "local"), "1.0.0", CrashReporter.PlatformSource());
        reporter.RecordException(new InvalidOperationException("mixer fell over"), "test");
        var report = Assert.Single(reporter.Pending());

        await reporter.SendAsync(report.Id, _server.Url);

        Assert.Empty(reporter.Pending());
        var stored = JsonNode.Parse(File.ReadAllText(Path.Combine(_server.Folder, "crash-reports", report.Id + ".json")))!;
        Assert.Contains("mixer fell over", stored["text"]!.GetValue<string>());
        Assert.Equal("1.0.0", stored["version"]!.GetValue<string>());
    }
}
