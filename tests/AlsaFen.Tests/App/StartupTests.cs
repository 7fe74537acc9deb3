using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using AlsaFen.App.Views;
using Xunit;

namespace AlsaFen.Tests.App;

public sealed class StartupTests
{
    /// <summary>The program's App, set up on the desktop lifetime as Program.Main does (on Avalonia's
    /// headless platform here), reaches the main window over the engine stand-in; unlicensed, the
    /// licence prompt opens over it once it is shown, and the title says so.</summary>
    [AvaloniaFact]
    public void TheAppStartsThroughToTheMainWindowAndTheLicencePrompt()
    {
        var desktop = HeadlessSetup.Desktop;

        var main = Assert.IsType<MainWindow>(desktop.MainWindow);
        main.Show();
        Dispatcher.UIThread.RunJobs();

        Assert.Contains(main.OwnedWindows, w => w is LicenseWindow);
        Assert.Contains("Not activated", main.Title);
        foreach (var owned in main.OwnedWindows.ToList()) owned.Close();
        main.Close();
        Dispatcher.UIThread.RunJobs();
    }
}
