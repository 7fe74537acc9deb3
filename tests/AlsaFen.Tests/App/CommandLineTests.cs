/*
 * Starts the program as a child process with the given arguments and checks its exit code and
 * standard output for --version and --diagnose.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using AlsaFen.App;
using AlsaFen.Tests.Workers;
using Xunit;

namespace AlsaFen.Tests.App;

public sealed class CommandLineTests
{
    private static (int Code, string Out) RunProgram(params string[] args)
    {
        var info = WorkerProcess.Start();
        foreach (var a in args) info.ArgumentList.Add(a);
        info.RedirectStandardOutput = info.RedirectStandardError = true;
        using var p = Process.Start(info)!;
        // Standard output is read to its end before waiting, so a full pipe cannot stall the child
        // while the parent waits for it.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    [Fact]
    public void VersionPrintsTheBuildsDisplayVersion()
    {
        var (code, output) = RunProgram("--version");
        Assert.Equal(0, code);
        Assert.Equal($"GAS Music Studio {ReleaseInfo.DisplayVersion}", output.Trim());
    }

    [Fact]
    public void DiagnoseRendersAnEngineBlockAndPrintsItsJson()
    {
        var (code, output) = RunProgram("--diagnose");
        Assert.Equal(0, code);
        // All of standard output must parse as one JSON document.
        var json = JsonNode.Parse(output)!;
        Assert.Equal("OK", (string)json["Engine"]!);
        Assert.Equal(ReleaseInfo.DisplayVersion, (string)json["DisplayVersion"]!);
    }
}
