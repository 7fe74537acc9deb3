#nullable enable
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using AlsaFen.Core;
using AlsaFen.Core.Diagnostics;
using AlsaFen.Core.Licensing;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Plugins;
using AlsaFen.App.ViewModels;
using AlsaFen.App.Views;
using AlsaFen.Engine;

namespace AlsaFen.App;

/// <summary>
/// Application root. Boots the audio engine and shows the main window.
/// </summary>
public partial class App : Application
{
    /// <summary>The app's crash reporter.</summary>
    public static CrashReporter? Crashes { get; private set; }

    /// <inheritdoc />
    public override void Initialize()
    {
        Infrastructure.InterfaceScaling.Initialize();
        AvaloniaXamlLoader.Load(this);
        Themes.NdThemes.RedrawWindowsOnChange();
        Controls.NumericEntry.Install();
    }

    /// <inheritdoc />
    public override void OnFrameworkInitializationCompleted()
    {
        // Other lifetimes get no window; only the base call below runs.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Crash reporting and update handling come first — a failure to
            // build the UI must still be recorded.
            StartCrashReporting(desktop);
            StartUpdateHandling(desktop);

            if (OperatingSystem.IsMacOS())
            {
                // On macOS the dock icon is set at runtime.
                try
                {
                    // Only I/O, native-library and invalid-operation failures are caught and
                    // traced; the app continues without a custom dock icon.
                    using var stream = AssetLoader.Open(new Uri("avares://GASMusicStudio/Assets/gas-logo.png"));
                    using var buffer = new MemoryStream();
                    stream.CopyTo(buffer);
                    Infrastructure.MacNativeVisuals.SetDockIcon(buffer.ToArray());
                }
                catch (Exception ex) when (ex is IOException or DllNotFoundException or EntryPointNotFoundException or InvalidOperationException)
                {
                    System.Diagnostics.Trace.WriteLine($"Dock icon: {ex.Message}");
                }
            }

            // VIBEDAW_NO_SPLASH=1 skips the splash so UI automation can target
            // the main window without a timing-based wait.
            if (Environment.GetEnvironmentVariable("VIBEDAW_NO_SPLASH") == "1")
            {
                var main = CreateMainWindow();
                desktop.MainWindow = main;
                // Prompts wait for Opened so their owner is on screen, and run after the window has
                // finished opening (audio started on its model), as in the splash path where they
                // follow Show.
                main.Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowStartupPrompts(main));
            }
            else
            {
                ShowSplash(desktop);
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Starts the crash report collector and wires the global
    /// handlers that feed it.</summary>
    static void StartCrashReporting(IClassicDesktopStyleApplicationLifetime desktop)
    {
        try
        {
            // If the crash folder can't be created or written, Crashes stays null, no global
            // handlers are attached and startup continues without crash reports.
            var reporter = new CrashReporter(
                Path.Combine(AppPaths.DataDirectory, "CrashReports"),
                ReleaseInfo.Version, CrashReporter.PlatformSource());
            reporter.BeginSession();
            Crashes = reporter;

            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                // Thrown objects that are not Exceptions are not recorded.
                if (e.ExceptionObject is Exception ex) reporter.RecordException(ex, "unhandled");
            };
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
                reporter.RecordException(e.Exception, "UI thread");

            // EndSession runs only on a normal lifetime exit.
            desktop.Exit += (_, _) => reporter.EndSession();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            System.Diagnostics.Trace.WriteLine($"Crash reports: {ex.Message}");
        }
    }

    /// <summary>
    /// Shows the startup modals in order once the main window is open: a saved
    /// crash report, the license prompt, the startup project or start screen,
    /// then the update check when due.
    /// </summary>
    static void ShowStartupPrompts(Window main)
    {
        // This one switch suppresses more than the license prompt: the crash report window, the
        // start screen, what's-new and every update check are skipped too. Only the hand-off of
        // the crash reporter to the model still runs.
        var disabled =
            Environment.GetEnvironmentVariable("VIBEDAW_NO_LICENSE_PROMPT") == "1";

        var shownBefore = main.OwnedWindows.Count;
        // Surface a saved crash report before anything else blocks the user.
        if (main.DataContext is MainViewModel crashModel)
        {
            // The reporter reaches the model even when prompts are disabled; it is null if crash
            // reporting failed to start.
            crashModel.Crashes = Crashes;
            if (!disabled) CrashReportWindow.ShowFor(main, crashModel);
        }

        PromptLicense(main);

        if (!disabled && main.DataContext is MainViewModel model)
        {
            // OpenFromStartAsync is not awaited, so what's-new is shown while the project is still
            // opening.
            if (main is MainWindow mainWindow && model.StartupProject() is { } startup)
            {
                mainWindow.OpenFromStartAsync(startup);
                WhatsNewWindow.ShowAfterUpdate(main, model);
            }
            else if (model.Settings.ShowStartScreen && main is MainWindow owner)
            {
                // The start screen path does not show what's-new.
                StartWindow.ShowFor(owner, model);
            }
            else
            {
                WhatsNewWindow.ShowAfterUpdate(main, model);
            }
        }
        // The prompts stack in their order, the first on top: the crash report, then the license
        // window, above the start screen.
        foreach (var prompt in main.OwnedWindows.Skip(shownBefore).Reverse()) prompt.Activate();

        if (disabled || main.DataContext is not MainViewModel checkModel)
        {
            return;
        }

        if (checkModel.UpdateCheckDue)
        {
            UpdateWindow.CheckAndShowAsync(main, checkModel, automatic: true);
        }

        // Re-check on the update interval, and stop once the window closes —
        // the timer must not outlive the window.
        // The model is re-read from the window on each tick so a project
        // open that swaps the view model is picked up.
        var timer = new Avalonia.Threading.DispatcherTimer
        {
            Interval = MainViewModel.UpdateCheckInterval
        };
        timer.Tick += (_, _) =>
        {
            // Falls back to the model captured at startup when the window is not a MainWindow or
            // has no current model.
            var current = (main as MainWindow)?.CurrentViewModel ?? checkModel;
            if (current.UpdateCheckDue)
            {
                UpdateWindow.CheckAndShowAsync(main, current, automatic: true);
            }
        };
        timer.Start();
        // Stopping on Closed keeps the timer from firing against a closed window.
        main.Closed += (_, _) => timer.Stop();
    }

    /// <summary>Closes the main window when <see cref="MainViewModel"/> asks
    /// the app to exit, and once the app is on the way out launches the
    /// installer it handed off.</summary>
    static void StartUpdateHandling(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Post queues the close on the UI thread, whichever thread raises ExitRequested; with no
        // main window set, nothing closes.
        MainViewModel.ExitRequested += (_, _) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => desktop.MainWindow?.Close());

        desktop.Exit += (_, _) =>
        {
            // Reading the hand-off in Exit means the installer starts only while the app is
            // shutting down; a failed start is traced and exit continues.
            if (MainViewModel.PendingUpdateInstall is not { } install) return;
            try
            {
                System.Diagnostics.Process.Start(install);
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                System.Diagnostics.Trace.WriteLine($"Update: {ex.Message}");
            }
        };
    }

    /// <summary>Overlays the splash window, builds the main window behind it
    /// once the window is up, then reveals the main window.</summary>
    void ShowSplash(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Pending settings imports must land before Load() reads the profile.
        SettingsStore.Default.ApplyPendingImport();
        // Language and theme are applied here so the splash itself renders in them;
        // CreateMainWindow applies them again because the no-splash path reaches it directly.
        var settings = SettingsStore.Default.Load();
        Infrastructure.Localization.Use(settings.Language);
        RequestedThemeVariant = Themes.NdThemes.FromSetting(settings.Theme);
        Themes.DeviceStyles.Apply(this, settings);

        var splash = new SplashWindow();
        desktop.MainWindow = splash;

        // Timing starts before the splash opens, so the 120 ms delay and the main window build
        // both count toward the minimum. For example, if building took 0.9 s and the minimum were
        // 2 s, the splash would wait 1.1 s more; once past the minimum it does not wait.
        var shown = System.Diagnostics.Stopwatch.StartNew();

        splash.Opened += async (_, _) =>
        {
            // Give the splash a moment to render before the main window is
            // built on the UI thread.
            await Task.Delay(120);
            var main = CreateMainWindow();

            // Keep the splash up for at least its minimum duration.
            var remaining = SplashWindow.MinimumDuration - shown.Elapsed;
            if (remaining > TimeSpan.Zero)
            {
                await Task.Delay(remaining);
            }

            // MainWindow moves to the new window before the splash closes, so closing the splash
            // is not taken as the main window closing.
            desktop.MainWindow = main;
            main.Show();
            await splash.FadeOutAndCloseAsync();
            // Prompts start only after the fade finishes, so no modal opens underneath the splash.
            ShowStartupPrompts(main);
        };
    }

    Window CreateMainWindow()
    {
        var settingsStore = SettingsStore.Default;
        settingsStore.ApplyPendingImport();
        var settings = settingsStore.Load();
        Infrastructure.Localization.Use(settings.Language);

        RequestedThemeVariant = Themes.NdThemes.FromSetting(settings.Theme);
        Themes.DeviceStyles.Apply(this, settings);
        // Parameter usage tracking follows the consent setting.
        AlsaFen.Core.Editing.ParameterUsageStore.Default.Enabled =
            settings.ParameterUsageEnabled;

        AudioEngine engine;
        try
        {
            engine = new AudioEngine();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
            or EngineException)
        {
            // This fallback window has no MainViewModel as its DataContext, so ShowStartupPrompts
            // shows nothing for it and starts no update timer.
            return new Window
            {
                Title = "GAS Music Studio",
                Width = 520,
                Height = 160,
                Content = new TextBlock
                {
                    Text = "The audio engine could not be loaded:\n" + ex.Message,
                    Margin = new Avalonia.Thickness(20),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                }
            };
        }

        // Once the engine is up, sweep out leftover temporary recordings in
        // the background.
        _ = Task.Run(() => TempRecordings.Purge(TempRecordings.DefaultRoot, AutosaveStore.Default.RecoveryRoot));

        var session = new DawSession(engine, autoAssignControllers: true);

        // Sample files stream off the UI thread once the window is up.
        session.Samples.BackgroundLoading = true;

        // Third-party plugin loading is too slow for the startup path, so it
        // is deferred.
        session.DeferPluginLoading = true;
        // Start a new project from the default template only when one is set;
        // otherwise the session's blank project stands.
        if (session.Templates.DefaultProjectTemplate is not null)
        {
            session.NewProject();
        }
        // Put the cached plugin catalog in place before the window's first bind.
        var plugins = PluginCatalog.CreateDefault();
        // Extra folders are set before LoadCache and ScanAsync run.
        plugins.ExtraFolders = settings.PluginFolders;
        // The cached catalog loads synchronously and the full scan runs later in the background,
        // so the window first binds to cached entries.
        plugins.LoadCache();
        var license = LicenseManager.CreateDefault(AppPaths.DataDirectory, ReleaseInfo.Version);
        license.Load();
        license.RenewInBackgroundIfNeeded();
        var model = new MainViewModel(session, settings, settingsStore, plugins, license: license);
        // Re-scan in the background.
        _ = plugins.ScanAsync();
        return new MainWindow { DataContext = model };
    }

    /// <summary>
    /// Opens the license window only for an unlicensed MainViewModel; licensed users and the error
    /// window see nothing, and VIBEDAW_NO_LICENSE_PROMPT=1 skips it.
    /// </summary>
    static void PromptLicense(Window main)
    {
        // Not licensed → the license window is the first thing the user sees.
        if (main.DataContext is MainViewModel { License.IsLicensed: false } model)
        {
            if (Environment.GetEnvironmentVariable("VIBEDAW_NO_LICENSE_PROMPT") == "1")
            {
                return;
            }

            LicenseWindow.ShowFor(main, model);
        }
    }
}
