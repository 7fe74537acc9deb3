using System.Runtime.CompilerServices;
using Xunit;

// Tests share process-wide state (environment variables, the engine stand-in, worker processes),
// so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlsaFen.Tests;

public static class TestSetup
{
    /// <summary>Before any test: the program's data folder is a temporary one, and the licence
    /// (and update, crash-report) server is this machine, so no test touches the user's profile
    /// or the network.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("ALSAFEN_DATA_DIR",
            Path.Combine(Path.GetTempPath(), $"alsafen-tests-{Environment.ProcessId}"));
        Environment.SetEnvironmentVariable("VIBEDAW_LICENSE_SERVER", "http://127.0.0.1:9");
    }
}
