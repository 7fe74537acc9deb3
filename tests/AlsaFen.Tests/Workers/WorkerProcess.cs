using System.Diagnostics;

namespace AlsaFen.Tests.Workers;

/// <summary>
/// Starts the program (GASMusicStudio.dll) as a worker the way LocalWorkerHost does under the
/// dotnet host: under xunit v3 the test process is the test executable, which cannot serve.
/// The launchers add the worker switch and the redirection themselves.
/// </summary>
internal static class WorkerProcess
{
    public static ProcessStartInfo Start()
    {
        var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet");
        info.ArgumentList.Add(typeof(AlsaFen.App.App).Assembly.Location);
        return info;
    }
}
