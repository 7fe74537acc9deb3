/*
 * Prepares .NET processes on macOS, either by starting a new worker or by restarting the current
 * process. LocalWorkerHost builds a ProcessStartInfo that runs this same program again. When the
 * running executable is dotnet or testhost, it goes through the dotnet host with the application
 * assembly as the first argument. On macOS it also puts PAL_MachExceptionMode and, where one can
 * be found, DOTNET_ROOT into the child's environment. MacExceptionMode does the same for the
 * running process: when the variable is unset, it sets it through libc and replaces the process
 * image with the same executable and arguments.
 */
using Avalonia;
using System.Diagnostics;
using System.Runtime.InteropServices;
using AlsaFen.App.Infrastructure;

namespace AlsaFen.App.Infrastructure;

/// <summary>
/// Builds the start info that launches this application's executable again as a worker process.
/// </summary>
internal static class LocalWorkerHost
{
    /// <summary>
    /// Throws InvalidOperationException when ProcessPath is null. In the managed case it adds only
    /// the assembly path as an argument, and otherwise it adds none.
    /// </summary>
    internal static ProcessStartInfo Start()
    {
        var path = Environment.ProcessPath
            ?? throw new InvalidOperationException("Application executable unavailable.");
        var name = System.IO.Path.GetFileNameWithoutExtension(path);
        var managed = name.Equals("dotnet", StringComparison.OrdinalIgnoreCase);
        // Under testhost this app cannot be relaunched directly, so the host named by
        // DOTNET_HOST_PATH is used instead, or a bare "dotnet" when that variable is unset, and
        // the launch is treated as managed.
        if (!managed && name.Equals("testhost", StringComparison.OrdinalIgnoreCase))
        {
            path = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
            managed = true;
        }
        var psi = new ProcessStartInfo(path);
        if (managed)
            psi.ArgumentList.Add(typeof(App).Assembly.Location);
        if (OperatingSystem.IsMacOS())
        {
            psi.Environment["PAL_MachExceptionMode"] = "2";
            var root = Environment.GetEnvironmentVariable("DOTNET_ROOT");
            if (!string.IsNullOrEmpty(root))
                psi.Environment["DOTNET_ROOT"] = root;
            else
            {
                // With no inherited DOTNET_ROOT, the first candidate that holds a dotnet file
                // wins, checked in the order user profile, /usr/local/share, /opt/homebrew. If
                // none matches, the child gets no DOTNET_ROOT from here.
                var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                foreach (var candidate in new[]
                {
                    System.IO.Path.Combine(profile, ".dotnet"),
                    "/usr/local/share/dotnet",
                    "/opt/homebrew/lib/dotnet",
                })
                    if (Directory.Exists(candidate) && File.Exists(System.IO.Path.Combine(candidate, "dotnet")))
                    {
                        psi.Environment["DOTNET_ROOT"] = candidate;
                        break;
                    }
            }
        }
        return psi;
    }
}

internal static class MacExceptionMode
{
    public const string Variable = "PAL_MachExceptionMode";
    public const string Value = "2";

    [DllImport("libc", SetLastError = true, EntryPoint = "setenv")]
    private static extern int setenv(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string value,
        int overwrite);

    [DllImport("libc", SetLastError = true, EntryPoint = "execv")]
    private static extern int execv(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        IntPtr[] argv);

    /// <summary>
    /// On success execv does not return, so the code after this call runs only when the restart was
    /// skipped or execv failed.
    /// </summary>
    public static void EnsureBeforeStart(string[] args)
    {
        if (!OperatingSystem.IsMacOS()
            || Environment.GetEnvironmentVariable(Variable) is not null)
            return;
        var path = Environment.ProcessPath;
        if (path is null || System.IO.Path.GetFileNameWithoutExtension(path) == "dotnet")
            return; // cannot inject safely when the host and managed app share a process

        // Set the variable and replace this process image with the same executable, so
        // the runtime starts with it; execv keeps the pid and standard descriptors.
        if (setenv(Variable, Value, 1) != 0)
            return;
        // argv holds the executable path, then each argument, then a trailing zero slot that execv
        // reads as the terminator. For example, two arguments give four slots, with the last left
        // zero.
        var argv = new IntPtr[args.Length + 2];
        try
        {
            argv[0] = Marshal.StringToCoTaskMemUTF8(path);
            for (var index = 0; index < args.Length; index++)
                argv[index + 1] = Marshal.StringToCoTaskMemUTF8(args[index]);
            _ = execv(path, argv);
        }
        finally
        {
            // Reached only if execv returns. Zero slots, including the terminator, are skipped.
            foreach (var value in argv)
                if (value != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(value);
        }
    }
}
