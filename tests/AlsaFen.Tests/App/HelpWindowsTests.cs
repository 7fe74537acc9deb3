/*
 * Opens the About, What's New and crash report windows over a headless main window and checks what
 * they show and what they write back: the last-seen version saved in the settings and the pending
 * crash reports in the reporter's folder.
 */
using AlsaFen.App;
using AlsaFen.App.Views;
using AlsaFen.Core.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

namespace AlsaFen.Tests.App;

public sealed class HelpWindowsTests
{
    /// <summary>
    /// Searches the visual tree rather than a name scope; Single fails when the name is missing or
    /// appears more than once.
    /// </summary>
    private static T Named<T>(Window w, string name) where T : Control =>
        w.GetVisualDescendants().OfType<T>().Single(c => c.Name == name);

    [AvaloniaFact]
    public void AboutShowsTheBuildAndWhatsNewMarksTheVersionSeenOnce()
    {
        using var app = new AppStudio();
        var main = app.Window();
        var about = new AboutWindow();
        about.Show(main);
        Assert.Contains(about.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == $"GAS Music Studio {ReleaseInfo.DisplayVersion}");

        // An older last-seen version makes the app look freshly updated.
        app.Vm.Settings.Updates.LastSeenVersion = "0.9.0";
        // The shipped release notes are empty, so nothing is pending: no window, but the version is seen.
        Assert.False(WhatsNewWindow.ShowAfterUpdate(main, app.Vm));
        Assert.Equal(ReleaseInfo.Version, app.Store.Load().Updates.LastSeenVersion);
        about.Close(); main.Close();
    }

    [AvaloniaFact]
    public void ALeftoverCrashShowsItsReportWhichStaysWhenSendingFailsAndGoesWhenDiscarded()
    {
        using var app = new AppStudio();
        var folder = Path.Combine(app.Dir, "CrashReports");
        // A run that started and never ended, then the next start: as App.StartCrashReporting does.
        new CrashReporter(folder, "1.0.0", "test").BeginSession();
        // This second reporter on the same folder finds the first session that never ended and
        // holds it as the one pending report.
        var reporter = new CrashReporter(folder, "1.0.0", "test");
        reporter.BeginSession();
        app.Vm.Crashes = reporter;
        var main = app.Window();

        Assert.True(CrashReportWindow.ShowFor(main, app.Vm));
        var window = main.OwnedWindows.OfType<CrashReportWindow>().Single();
        Assert.StartsWith("Abnormal exit", Named<TextBox>(window, "CrashText").Text);

        // The crash server is this machine's closed port 9 here.
        Named<Button>(window, "CrashSend").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Sending disables the button until it finishes; the loop waits up to 100 rounds of 50 ms
        // for it to be enabled again.
        for (int i = 0; i < 100 && !Named<Button>(window, "CrashSend").IsEnabled; i++) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(50); }
        Assert.Single(reporter.Pending());
        Assert.True(window.IsVisible);

        Named<Button>(window, "CrashDiscard").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Empty(reporter.Pending());
        // With the report discarded there is nothing left to show.
        Assert.False(CrashReportWindow.ShowFor(main, app.Vm));
        main.Close();
    }
}
