using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(AlsaFen.Tests.App.HeadlessSetup))]

namespace AlsaFen.Tests.App;

/// <summary>The program's App on Avalonia's headless platform with the desktop lifetime, as
/// Program.Main sets it up (without the splash), once for every [AvaloniaFact] test; each such
/// test runs on the App's UI thread. The startup main window is <c>Desktop.MainWindow</c>.</summary>
public static class HeadlessSetup
{
    public static readonly ClassicDesktopStyleApplicationLifetime Desktop =
        new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("VIBEDAW_NO_SPLASH", "1");
        var builder = AppBuilder.Configure<AlsaFen.App.App>().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
        // The lifetime that SetupWithLifetime would give; the headless session calls SetupWithoutStarting.
        typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(builder, Desktop);
        return builder;
    }
}
