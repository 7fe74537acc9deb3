/*
 * Builds the activation window in code and keeps it in step with the license held by the main view
 * model. Each button sends a named operation and a small JSON argument object to the view model.
 * It then calls Refresh, which re-reads the license and redraws every label, colour, visibility
 * and enabled flag from it. The license's Changed event also triggers Refresh, posted to the UI
 * thread, so changes made elsewhere appear while the window is open. One window at a time is
 * tracked through a static field that ShowFor sets and the Closed event clears.
 */
using Avalonia.Input.Platform;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AlsaFen.App.Themes;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Licensing;

namespace AlsaFen.App.Views;

// Activation. Two states only: email sign-in, or signed in.

public sealed class LicenseWindow : Window, IApplicationWindow
{
    /// <summary>
    /// The window shown through ShowFor, or null. It is reset to null when that window closes, so
    /// the next ShowFor builds a fresh one.
    /// </summary>
    private static LicenseWindow? _open;

    private readonly MainViewModel _vm;

    private readonly TextBlock _state;
    private readonly TextBlock _details;
    private readonly TextBlock _message;
    private readonly TextBox _email;
    private readonly TextBox _code;
    private readonly TextBox _sitePassword;
    private readonly Button _unlock;
    private readonly StackPanel _gateRow;
    private readonly Button _sendCode;
    private readonly Button _activate;
    private readonly Button _refresh;
    private readonly Button _deactivate;
    private readonly Button _close;
    private readonly Button _loadFile;
    private readonly Button _copyId;
    private readonly TextBlock _machineId;
    private readonly StackPanel _signIn;
    private readonly StackPanel _licensed;
    private readonly ProgressBar _busy;
    /// <summary>
    /// Kept in a field so the same delegate instance can be unsubscribed on close; a new lambda
    /// would not match the subscribed one.
    /// </summary>
    private readonly Action _changed;

    public LicenseWindow(MainViewModel vm)
    {
        _vm = vm;

        Classes.Add("settings");
        Title = "GAS Music Studio License";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // The background follows the panel brush resource, so replacing that resource also
        // repaints the window.
        Bind(TemplatedControl.BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        var heading = new TextBlock
        {
            Text = "Activation",
            FontSize = 17,
            FontWeight = FontWeight.SemiBold
        };

        _state = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap }; _state.Name = "StateText";
        _details = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap }; _details.Name = "DetailsText";
        _details.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("Nd.Brush.TextDim"));

        _message = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, MinHeight = 30 }; _message.Name = "MessageText";

        _email = new TextBox { PlaceholderText = "name@example.com", Width = 200 }; _email.Name = "EmailBox";
        // MaxLength caps typed input at six characters. The text is not checked for digits here
        // and goes to the activate operation as typed.
        _code = new TextBox { PlaceholderText = "6-digit code", Width = 120, MaxLength = 6 }; _code.Name = "CodeBox";
        // PasswordChar masks only the display; Text still holds the plain password that the unlock
        // handler sends.
        _sitePassword = new TextBox { PlaceholderText = "pre-launch password", Width = 200, PasswordChar = '•' }; _sitePassword.Name = "SitePasswordBox";
        _unlock = new Button { Content = "Unlock", MinWidth = 90 }; _unlock.Name = "UnlockButton";
        _gateRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { Label("Site password", 110), _sitePassword, _unlock }
        };
        _gateRow.Name = "SiteGateRow";
        _sendCode = new Button { Content = "Send Code", MinWidth = 90 }; _sendCode.Name = "SendCodeButton";
        _activate = new Button { Content = "Activate", MinWidth = 90 }; _activate.Name = "ActivateButton";
        _refresh = new Button { Content = "Renew", MinWidth = 90 }; _refresh.Name = "RefreshButton";
        _deactivate = new Button { Content = "Deactivate", MinWidth = 90 }; _deactivate.Name = "DeactivateButton";
        _close = new Button { Content = "Close", MinWidth = 90, IsCancel = true }; _close.Name = "CloseButton";
        _loadFile = new Button { Content = "Load License File…", MinWidth = 90 }; _loadFile.Name = "LoadFileButton";
        _copyId = new Button { Content = "Copy", Classes = { "tb" } }; _copyId.Name = "CopyMachineIdButton";
        _machineId = new TextBlock
        {
            FontSize = 11,
            FontFamily = Typography.Mono,
            VerticalAlignment = VerticalAlignment.Center
        };
        _machineId.Name = "MachineIdText";

        // The machine ID is read once at construction and is not updated by Refresh.
        _machineId.Text = vm.License.DeviceId;
        _copyId.Click += async (_, _) =>
        {
            // Clipboard is null when the window has no clipboard access; the click then does
            // nothing and sets no message.
            if (Clipboard is { } clip)
            {
                await clip.SetTextAsync(vm.License.DeviceId);
                _message.Text = "Machine ID copied. Paste it on the account page to download a license file.";
            }
        };

        var machineRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = "Machine ID", FontSize = 11, VerticalAlignment = VerticalAlignment.Center },
                _machineId,
                _copyId
            }
        };

        var signInBlock = new StackPanel
        {
            Spacing = 4,
            Children = { _state, machineRow, _details }
        };
        var signInPanelBody = new Border { Classes = { "liveDisplay" }, Padding = new Thickness(10, 8), Child = signInBlock };

        var emailRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { Label("Account e-mail", 110), _email, _sendCode }
        };
        var codeRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { Label("Code from e-mail", 110), _code, _activate }
        };
        // Holds the site-password row, the e-mail row, the code row and the offline file row.
        // Shown while the license state is anything other than Licensed.
        _signIn = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = "GAS Music Studio is free. Activate it with your e-mail: a one-time code is sent to it, "
                         + "then the free license is bound to this computer (up to two per account) and works offline.",
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 11
                },
                _gateRow,
                emailRow,
                codeRow,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { Label("No internet here?", 110), _loadFile }
                },
            }
        };
        _signIn.Name = "SignInPanel";

        // The returned task is discarded, so the click handler does not wait; Run refreshes the
        // window once the operation finishes. On success the password box is cleared and focus
        // moves to the e-mail box.
        _unlock.Click += (_, _) => _ = Run("license.unlockSite",
            new JsonObject { ["password"] = _sitePassword.Text ?? "" },
            onSuccess: () => { _sitePassword.Text = ""; _email.Focus(); });
        // Enter in the password box raises the Unlock button's Click event, running the same
        // handler as a mouse click. Marking the key handled stops it from travelling further.
        _sitePassword.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                _unlock.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
                e.Handled = true;
            }
        };

        // A successful code request moves focus to the code box. Refresh enables Activate once the
        // license reports a pending e-mail.
        _sendCode.Click += (_, _) => _ = Run("license.requestCode",
            new JsonObject { ["email"] = _email.Text ?? "" },
            onSuccess: () => _code.Focus());
        // Only the code is sent here, with no e-mail alongside it. The code box is cleared after
        // success.
        _activate.Click += (_, _) => _ = Run("license.activate",
            new JsonObject { ["code"] = _code.Text ?? "" },
            onSuccess: () => _code.Text = "");
        // Renew sends an empty argument object. Refresh shows the button only when the stored
        // record has a refresh token.
        _refresh.Click += (_, _) => _ = Run("license.refresh", new JsonObject());
        _deactivate.Click += async (_, _) =>
        {
            // A license file is the only way back without internet, so this says so.
            bool imported = _vm.License.IsFromFile;
            // The title, wording and confirm label depend on whether the license came from a file.
            // The dialog's result is compared against the button labels below.
            string choice = await MessageDialog.ShowAsync(this,
                imported ? "Remove License File" : "Deactivate License",
                imported
                    ? "Remove the license file from this computer? GAS Music Studio stays usable but not "
                      + "activated; free the PC slot on the account page."
                    : "Unbind this computer from the license? GAS Music Studio stays usable but not "
                      + "activated, and the slot becomes free for another computer.",
                imported ? "Remove" : "Deactivate", "Cancel");
            // Only the two confirm labels go ahead; Cancel or any other result leaves the license
            // as it is.
            if (choice == "Deactivate" || choice == "Remove")
                await Run("license.deactivate", new JsonObject());
        };
        _close.Click += (_, _) => Close();
        _code.KeyDown += (_, e) =>
        {
            // Unlike the other Enter handlers, this one checks IsEnabled. Enter therefore does
            // nothing while busy or before a code has been requested.
            if (e.Key == Key.Enter && _activate.IsEnabled)
            {
                _activate.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
                e.Handled = true;
            }
        };
        _email.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                _sendCode.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
                e.Handled = true;
            }
        };

        _loadFile.Click += async (_, _) => await LoadFileAsync();

        // Panel for a signed-in license, with Renew and Deactivate side by side. Shown only when
        // the state is Licensed.
        _licensed = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        _licensed.Name = "LicensedPanel";
        _licensed.Children.Add(_refresh);
        _licensed.Children.Add(_deactivate);

        // Thin indeterminate bar that Refresh shows while the license reports Busy.
        _busy = new ProgressBar { IsIndeterminate = true, Height = 3, IsVisible = false };
        _busy.Name = "BusyBar";

        // The order of children sets the vertical layout: heading, status box, busy bar, the two
        // state panels, the message line, then the Close button row.
        var body = new StackPanel { Margin = new Thickness(20), Spacing = 12 };
        body.Children.Add(heading);
        body.Children.Add(signInPanelBody);
        body.Children.Add(_busy);
        body.Children.Add(_signIn);
        body.Children.Add(_licensed);
        body.Children.Add(_message);
        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { _close }
        });
        Content = body;

        // A sign-in/renewal that lands while the window is open shows straight up.
        _changed = () => Dispatcher.UIThread.Post(Refresh);
        // Post queues Refresh on the UI thread, so controls are touched from that thread whichever
        // thread raises Changed.
        vm.License.Changed += _changed;
        // Unsubscribing on close stops the license object from holding on to the closed window and
        // redrawing it.
        Closed += (_, _) => vm.License.Changed -= _changed;

        // Focus goes to the e-mail box on open only when unlicensed; a licensed user sees no
        // sign-in controls.
        Opened += (_, _) =>
        {
            if (!vm.License.IsLicensed)
                _email.Focus();
        };

        // A returning user has an account e-mail; nobody retypes it.
        if (vm.License.Record?.Email is { Length: > 0 } remembered)
            _email.Text = remembered;

        // The first Refresh sets all texts, colours and visibility before the window is shown.
        Refresh();
    }

    private async Task LoadFileAsync()
    {
        // Allows a single file; the filter accepts both the .gaslic and .json patterns.
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Load License File",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("License file") { Patterns = new[] { "*.gaslic", "*.json" } } }
        });
        // Cancelling yields no files, and a file without a local path yields null. In both cases
        // nothing is imported.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
            ImportFile(path);
    }

    /// <summary>Adopts a license file from the given path.</summary>
    public void ImportFile(string path)
    {
        // Unlike Run, this calls Execute directly without awaiting and ignores its result. Any
        // outcome reaches the user through the message line that Refresh redraws.
        _vm.Execute("license.importFile", new JsonObject { ["path"] = path });
        Refresh();
    }

    /// <summary>
    /// Fixed-width label used on every form row, so the input boxes line up in one column 110 units
    /// in.
    /// </summary>
    private static TextBlock Label(string text, double width) => new()
    { Text = text, Width = width, VerticalAlignment = VerticalAlignment.Center, FontSize = 11 };

    /// <summary>
    /// Shared path for the button operations: await the view model, redraw, then run onSuccess only
    /// when the result is non-null. Refresh runs first, so the window is redrawn on failure too and
    /// onSuccess acts on the updated controls.
    /// </summary>
    private async Task Run(string operation, JsonObject args, Action? onSuccess = null)
    {
        var result = await _vm.ExecuteAsync(operation, args);
        Refresh();
        if (result is not null) onSuccess?.Invoke();
    }

    /// <summary>The status line as shown.</summary>
    public string StateText => _state.Text ?? "";
    /// <summary>
    /// Current message line text, empty instead of null.
    /// </summary>
    public string MessageText => _message.Text ?? "";

    /// <summary>Re-reads the license and redraws.</summary>
    public void Refresh()
    {
        var lic = _vm.License;

        _state.Text = lic.StatusText;
        // Unlicensed maps to the title brush, Licensed to the accent brush, and every other state
        // to the error brush.
        _state.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable(
            lic.State switch
            {
                LicenseState.Unlicensed => "Nd.Brush.DisplayTitle",
                LicenseState.Licensed => "Nd.Brush.DisplayAccent",
                _ => "Nd.Brush.Error"
            }));

        // With a license document, the details show a plan line and a validity line. Otherwise
        // they show a line for a pending code request, if any. The server line always comes last,
        // so with neither a document nor a pending e-mail it is the only line.
        var lines = new List<string>();
        if (lic.Document is { } doc)
        {
            lines.Add($"Plan {LicenseManager.PlanLabel(doc)} · issued {doc.IssuedAtUtc.ToLocalTime():g}");
            // File licenses add " for " and the device name when the record has a non-empty one;
            // otherwise the line starts with just "License file".
            lines.Add(lic.IsFromFile
                ? $"License file{(lic.Record?.DeviceName is { Length: > 0 } n ? $" for {n}" : "")} · valid until {doc.OfflineValidUntilUtc.ToLocalTime():g}."
                : $"Offline until {doc.OfflineValidUntilUtc.ToLocalTime():g}; renewed automatically when online.");
        }
        else if (lic.PendingEmail is { } pending)
        {
            lines.Add($"Code requested for {pending}.");
        }

        lines.Add($"Server {lic.ServerUrl}");
        _details.Text = string.Join('\n', lines);

        // Only the Licensed state counts as signed in here. Every other state, error states
        // included, keeps the sign-in panel visible.
        bool signedIn = lic.State is LicenseState.Licensed;
        _signIn.IsVisible = !signedIn;
        _licensed.IsVisible = signedIn;
        // A license file has no refresh token, so renewal is pointless.
        _refresh.IsVisible = lic.Record?.RefreshToken is { Length: > 0 };
        _busy.IsVisible = lic.Busy;
        // The site-password row shows only while the license reports the site as locked.
        _gateRow.IsVisible = lic.SiteLocked;

        // While Busy, the action buttons are disabled.
        _unlock.IsEnabled = !lic.Busy;
        _loadFile.IsEnabled = !lic.Busy;
        _deactivate.Content = lic.IsFromFile ? "Remove File" : "Deactivate";

        _sendCode.IsEnabled = !lic.Busy;
        // Activate also needs a pending e-mail, so a code must have been requested first.
        _activate.IsEnabled = !lic.Busy && lic.PendingEmail is not null;
        _refresh.IsEnabled = _deactivate.IsEnabled = !lic.Busy;

        _message.Text = lic.LastMessage;
        // The message uses the error brush whenever LastError is anything other than None.
        _message.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable(
            lic.LastError == LicenseError.None ? "Nd.Brush.Text" : "Nd.Brush.Error"));

        // The button reads Later until the license reports IsLicensed; both labels only close the
        // window.
        _close.Content = lic.IsLicensed ? "Close" : "Later";
    }

    /// <summary>Opens the window, focusing an existing one instead of stacking copies.</summary>
    public static LicenseWindow ShowFor(Window owner, MainViewModel vm)
    {
        // An existing window is activated and returned as it is; the owner and vm passed to this
        // call are then not used.
        if (_open is { } existing)
        {
            existing.Activate();
            return existing;
        }

        var window = new LicenseWindow(vm);
        _open = window;
        // Clearing the static on close lets the next call create a new window.
        window.Closed += (_, _) => _open = null;
        // Show with an owner is not modal, so this returns right away.
        window.Show(owner);
        return window;
    }
}
