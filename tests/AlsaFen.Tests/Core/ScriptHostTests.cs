/*
 * Runs user JavaScript in a ScriptHost bound to the session and its command router. The test
 * checks that a script can call commands, that an endless loop is cut off, and that a command kept
 * from scripts leaves no file and no other change.
 */
using AlsaFen.Core.Scripting;
using Xunit;

namespace AlsaFen.Tests.Core;

public sealed class ScriptHostTests : IDisposable
{
    private readonly Studio _s = new();
    public void Dispose() => _s.Dispose();

    [Fact]
    public void AUserScriptDrivesTheSessionWithinItsLimits()
    {
        using var host = new ScriptHost(_s.Session, _s.Commands, Path.Combine(_s.Dir, "Scripts"));
        int before = _s.Session.Project.Tracks.Count;

        // daw.call runs a command and returns its result, so t.trackId is the id of the new track.
        var ok = host.Run("const t = daw.call('track.create', { type: 'midi' }); console.log('made', t.trackId);");
        Assert.True(ok.Success, ok.Error);
        Assert.Equal(before + 1, _s.Session.Project.Tracks.Count);

        // A runaway loop is stopped instead of hanging the host.
        var started = DateTime.UtcNow;
        Assert.False(host.Run("while (true) {}").Success);
        // The host must stop the loop on its own well within 15 seconds.
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(15));

        // Commands kept out of scripts (file writes) are refused.
        var file = Path.Combine(_s.Dir, "x.dawproject");
        // The path is serialized as JSON so that its backslashes and quotes are escaped as a
        // JavaScript string literal.
        Assert.False(host.Run($"daw.call('project.exportDawProject', {{ path: {System.Text.Json.JsonSerializer.Serialize(file)} }});").Success);
        Assert.False(File.Exists(file));
        Assert.Equal(before + 1, _s.Session.Project.Tracks.Count);
    }
}
