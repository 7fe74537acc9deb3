using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core;
using AlsaFen.Core.Plugins;
using AlsaFen.Core.Scripting;
using AlsaFen.Core.Stems;
using AlsaFen.Engine;

namespace AlsaFen.App;

/// <summary>
/// Точка входа (D6-3, D6-13): каркас AppBuilder, headless-диагностика
/// <c>--diagnose</c> (проверяет отрисовку движка без окна).
/// </summary>
internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Runs before any other branch so every worker and diagnostic process starts under the
        // same exception mode as the desktop app.
        MacExceptionMode.EnsureBeforeStart(args);
        // Подпроцесс Plugin Host: JSON-RPC по stdin/stdout без Avalonia.
        if (args is ["--fx-worker"])
            return FxWorker.Run(Console.In, Console.Out);
        // Each worker switch must be the only argument; any extra argument falls through to the
        // window, so workers never start Avalonia.
        if (args is ["--audio-export-worker"])
            return AudioRenderWorker.Run(Console.In, Console.Out);
        if (args is ["--script-worker"])
            return IsolatedScriptWorker.Run(Console.In, Console.Out);
        if (args is ["--stem-worker"])
            return StemWorker.Run(Console.In, Console.Out);
        // CLI-паспорт сборки: packaging/macos/make-dmg.sh сверяет версию
        // DMG с этим значением перед раздачей.
        if (args is ["--version"])
        {
            Console.WriteLine($"GAS Music Studio {ReleaseInfo.DisplayVersion}");
            return 0;
        }
        // Takes exactly two paths, an icon PNG to apply and a file to receive the captured view.
        if (args is ["--diagnose-native-visuals", string iconPath, string capturePath])
        {
            if (!OperatingSystem.IsMacOS())
            {
                Console.Error.WriteLine("The native visual diagnostic requires macOS.");
                // Exit code 2 separates "wrong platform" from a failed check, which exits 1.
                return 2;
            }

            bool iconApplied = MacNativeVisuals.SetDockIcon(File.ReadAllBytes(iconPath));
            byte[]? capture = MacNativeVisuals.CaptureDiagnosticView();
            if (capture is not null)
                File.WriteAllBytes(capturePath, capture);

            // The Dock reads the app bundle's AppIcon.icns asynchronously after
            // launch, so it can never reflect the icon applied a moment ago
            // within this throwaway process. Exporting the image exercises the
            // exact PNG -> NSImage -> Dock path the running app uses and lets
            // the packaging check verify it through RepIcon (the real icon
            // representation) rather than the icon's generic system size.
            byte[]? dockIcon = MacNativeVisuals.ReadDockIconPng();
            // The exported Dock image goes beside the capture with ".dock.png" appended, e.g.
            // "out.png" gives "out.png.dock.png".
            if (dockIcon is not null)
                File.WriteAllBytes(capturePath + ".dock.png", dockIcon);

            Console.WriteLine(JsonSerializer.Serialize(new
            {
                IconApplied = iconApplied,
                CaptureBytes = capture?.Length ?? 0,
                DockIconBytes = dockIcon?.Length ?? 0
            }));
            // A missing Dock export does not fail the run; only the applied icon and the captured
            // view decide the exit code.
            return iconApplied && capture is not null ? 0 : 1;
        }
        if (args is ["--diagnose"])
        {
            try
            {
                using var engine = new AudioEngine();
                // A single 128-sample block is enough to show the engine renders finite output
                // without opening an audio device.
                var block = new float[128];
                engine.Render(block);
                Console.WriteLine(JsonSerializer.Serialize(new
                {
                    Product = "GAS Music Studio",
                    ReleaseInfo.DisplayVersion,
                    OsArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
                    Runtime = RuntimeInformation.FrameworkDescription,
                    EngineApi = 97u,
                    Engine = block.All(float.IsFinite) ? "OK" : "FAILED",
                    MacExceptionMode = Environment.GetEnvironmentVariable(
                        "PAL_MachExceptionMode")
                }));
                // Any NaN or infinity in the block makes the exit code 1, matching the "FAILED"
                // field printed above.
                return block.All(float.IsFinite) ? 0 : 1;
            }
            catch (Exception ex)
            {
                // Any exception, including engine construction, becomes exit code 1 with details
                // on stderr, so stdout carries only the JSON.
                Console.Error.WriteLine(ex);
                return 1;
            }
        }
        // Set before the app is built so the profile is in place when the window and its services
        // start.
        if (ReleaseInfo.IsBeta)
            Environment.SetEnvironmentVariable("VIBEDAW_PROFILE", "Beta");

        return BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
