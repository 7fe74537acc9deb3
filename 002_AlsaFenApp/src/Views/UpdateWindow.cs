using System.ComponentModel;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

/// <summary>
/// Asks whether an available release should be installed, with its release notes, a
/// progress bar, and Install and Restart or Later. An automatic check offers it at most
/// once a session; "Skip This Version" records it instead.
///
/// This is an application window, not a dialog: closing the main window exits the process
/// (StaticMenus), so shown from <c>Window.ShowDialog</c> the whole app would be asked to
/// close while the dialog blocks the close — the exit dies, the install runs, and the
/// installer waits on an application that never reloads its files. Cancel therefore runs
/// exactly as the close button, and a successful install closes this window.
/// </summary>
public sealed class UpdateWindow : Window, IApplicationWindow
{
    /// <summary>
    /// Installs and skips go through the main window's current view model when the owner is the
    /// main window showing one; otherwise through the view model that offered the update.
    /// </summary>
    private static MainViewModel Current(Window owner, MainViewModel fallback) =>
        owner is MainWindow { CurrentViewModel: { } current } ? current : fallback;

    private UpdateWindow(Window owner, MainViewModel offeredBy, string version, string notes)
    {
        Title = "Update Available";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        var install = new Button { Content = "Install and Restart", MinWidth = 140, IsDefault = true, Name = "UpdateInstall" };
        var skip = new Button { Content = "Skip This Version", Name = "UpdateSkip" };
        var later = new Button { Content = "Later", IsCancel = true, Name = "UpdateLater" };
        var progress = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6, IsVisible = false, Name = "UpdateProgress" };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 9, IsVisible = false, Name = "UpdateStatus" };

        install.Click += async (_, _) =>
        {
            // Resolved at click time, so a retry after a failure uses whichever view model is
            // current then.
            var vm = Current(owner, offeredBy);
            PropertyChangedEventHandler progressHandler = (_, e) =>
            {
                if (e.PropertyName == nameof(MainViewModel.UpdateProgress))
                {
                    progress.Value = vm.UpdateProgress;
                }
            };
            vm.PropertyChanged += progressHandler;
            // Each click adds a progress handler; all of them are removed when the window closes,
            // so none outlives it.
            Closed += (_, _) => vm.PropertyChanged -= progressHandler;

            // Install and Skip stay disabled during the download so the same version cannot be
            // installed twice or skipped mid-install; Later stays enabled.
            install.IsEnabled = skip.IsEnabled = false;
            progress.IsVisible = status.IsVisible = true;
            status.Text = "Downloading and checking the update…";

            // On success the application is quitting; this window only needs to leave. On
            // failure it says why and lets the user try again or skip.
            var installed = await vm.ExecuteAsync("update.install") is not null;
            if (installed)
            {
                Close();
            }
            else
            {
                // InfoText is read after the failed command, so it carries that command's message.
                status.Text = "The update could not be installed: " + vm.InfoText;
                // Re-enabling both buttons allows a retry or a skip; the progress bar hides, but
                // the handler stays attached until close.
                install.IsEnabled = skip.IsEnabled = true;
                progress.IsVisible = false;
            }
        };
        skip.Click += (_, _) =>
        {
            // Records the version shown in this window, not whatever the latest check reports.
            Current(owner, offeredBy).Execute("update.skip", new JsonObject { ["version"] = version });
            Close();
        };
        later.Click += (_, _) => Close();

        var content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 12,
        };
        content.Children.Add(new TextBlock
        {
            Text = $"GAS Music Studio {version} is available — you have {ReleaseInfo.Version}.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
        });
        // With empty notes there is no scroll area, only the two sentences.
        if (notes.Length > 0)
        {
            content.Children.Add(new ScrollViewer { MaxHeight = 320, Content = new TextBlock { Text = notes, TextWrapping = TextWrapping.Wrap, FontSize = 11 } });
        }
        content.Children.Add(new TextBlock
        {
            Text = "The application closes to install the update (you are asked to save first) and starts again.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 9,
        });
        content.Children.Add(progress);
        content.Children.Add(status);
        content.Children.Add(DialogLayout.ButtonRow(install, skip, later));
        Content = content;
    }

    /// <summary>
    /// Checks for a release; offers this window when there is one. Returns whether it was
    /// shown. An automatic check respects "Skip This Version" and offers once per session;
    /// a manual one offers even a skipped version (a deliberate check by the user).
    /// </summary>
    public static async Task<bool> CheckAndShowAsync(Window owner, MainViewModel vm, bool automatic)
    {
        var result = await vm.ExecuteAsync("update.check") as JsonObject;
        if (result is null)
        {
            return false;
        }
        // A missing "skipped" counts as not skipped; "available" is required, and the cast throws
        // if it is absent.
        if (!(bool)result["available"]! || (automatic && ((bool?)result["skipped"]).GetValueOrDefault()))
        {
            // A manual check answers in the status line when the server offers nothing newer.
            if (!automatic && !(bool)result["available"]!) vm.InfoText = $"GAS Music Studio {result["current"]} is up to date.";
            return false;
        }
        var version = (string?)result["version"];
        // An automatic check is dropped when this version was already offered this session, or
        // when an update window is already open for this owner, so no second window appears.
        if (automatic && (version == vm.UpdateOfferedThisSession || owner.OwnedWindows.OfType<UpdateWindow>().Any()))
        {
            return false;
        }

        // Set before showing, so an automatic check that follows at once sees the version as
        // offered even while the window is open.
        vm.UpdateOfferedThisSession = version;
        new UpdateWindow(owner, vm, version!, (string?)result["notes"] ?? "").Show(owner);
        return true;
    }
}
