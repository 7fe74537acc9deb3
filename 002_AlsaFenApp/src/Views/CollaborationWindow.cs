/*
 * Builds an Avalonia dialog, entirely in code, for hosting, joining, inviting to and leaving a
 * collaboration session held by MainViewModel. Each action goes through Run, which sends a named
 * operation with JSON arguments to _vm.ExecuteAsync, shows the progress bar meanwhile, and calls
 * Refresh afterwards. Refresh rebuilds the state text, panel visibility and participant rows from
 * _vm.Collab and _vm.Collaboration. It also runs whenever the view model raises
 * CollaborationChanged, a subscription removed when the window closes. ShowFor keeps the window it
 * last opened in a static field and reuses it for the same view model.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Collaboration;

namespace AlsaFen.App.Views;

/// <summary>Real-time collaboration: share this project, join someone's, and see who is here.</summary>
public sealed class CollaborationWindow : Window
{
    /// <summary>
    /// Window most recently opened by ShowFor. It is cleared on Closed only if it still refers to
    /// that window, so an older window closing late cannot clear the entry for a newer one.
    /// </summary>
    private static CollaborationWindow? _open;

    private readonly MainViewModel _vm;
    private readonly TextBlock _state, _details, _message;
    private readonly Button _share, _join, _copy, _inviteEditor, _inviteViewer, _leave, _close;
    private readonly TextBox _inviteIn, _inviteOut;
    private readonly StackPanel _idle, _hostPanel, _members;
    private readonly ProgressBar _busy;
    /// <summary>
    /// Kept as a field so the same delegate instance can be unsubscribed on Closed; a new lambda
    /// there would not match the one that was added.
    /// </summary>
    private readonly Action _changed;

    public CollaborationWindow(MainViewModel vm)
    {
        _vm = vm;
        Title = "Collaborate";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // Bound to a resource observable rather than set once, so the background follows later
        // changes to that resource.
        Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        _state = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, Name = "CollabStateText" };
        _details = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Name = "CollabDetailsText" };
        _details.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("Nd.Brush.TextDim"));
        _message = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, MinHeight = 16, Name = "CollabMessageText" };

        _share = new Button { Content = "Share This Project", MinWidth = 140, Name = "ShareButton" };
        _inviteIn = new TextBox { PlaceholderText = "gasstudio://collab/join/…", Width = 300, Name = "InvitationBox" };
        _join = new Button { Content = "Join", MinWidth = 70, Name = "JoinButton" };
        _inviteOut = new TextBox { IsReadOnly = true, Width = 300, FontSize = 11, Name = "InviteLinkBox" };
        _copy = new Button { Content = "Copy", Classes = { "tb" }, Name = "CopyInviteButton" };
        _inviteEditor = new Button { Content = "New Editor Invitation", Name = "InviteEditorButton" };
        _inviteViewer = new Button { Content = "New Viewer Invitation", Name = "InviteViewerButton" };
        _leave = new Button { Content = "Leave Session", MinWidth = 110, Name = "LeaveButton" };
        _close = new Button { Content = "Close", MinWidth = 90, IsCancel = true, Name = "CloseButton" };

        var pill = new Border
        {
            Classes = { "liveDisplay" },
            Padding = new Thickness(10, 8),
            Child = new StackPanel { Spacing = 4, Children = { _state, _details } },
        };

        // Shown only while there is no session, and the host panel only while this side owns the
        // session; Refresh sets both.
        _idle = new StackPanel
        {
            Spacing = 8,
            Name = "IdlePanel",
            Children =
            {
                new TextBlock
                {
                    Text = "Share this project to edit it together in real time. The server only connects you; the project and its audio travel directly between computers, encrypted end to end.",
                    TextWrapping = TextWrapping.Wrap, FontSize = 11,
                },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _share } },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                    Children = { Label("Invitation", 70), _inviteIn, _join } },
            },
        };

        _hostPanel = new StackPanel
        {
            Spacing = 8,
            Name = "HostPanel",
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                    Children = { Label("Invitation", 70), _inviteOut, _copy } },
                new TextBlock { Text = "Single use, valid for 30 minutes. Send it to one collaborator.",
                    FontSize = 10, Margin = new Thickness(78, 0, 0, 0) },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                    Margin = new Thickness(78, 0, 0, 0), Children = { _inviteEditor, _inviteViewer } },
            },
        };

        _members = new StackPanel { Spacing = 4, Name = "MembersPanel" };
        _busy = new ProgressBar { IsIndeterminate = true, Height = 3, IsVisible = false };

        _share.Click += async (_, _) =>
        {
            // onSuccess runs only when ExecuteAsync returns a non-null result. If that result has
            // no "invite" string, only Refresh changes the window.
            await Run("collab.host", new JsonObject(), result =>
            {
                if (result?["invite"]?.GetValue<string>() is { } invite)
                {
                    // The copy is not awaited, so the message appears at once rather than after
                    // the clipboard call finishes.
                    _ = CopyAsync(invite);
                    _message.Text = "Invitation copied to the clipboard.";
                }
            });
        };
        _join.Click += async (_, _) =>
        {
            // A null text box is sent as an empty string; checking the invitation is left to
            // ExecuteAsync.
            await Run("collab.join", new JsonObject { ["invite"] = _inviteIn.Text ?? "" }, _ =>
            {
                // Reached only on a non-null result, so a failed join leaves the typed invitation
                // in place for another try.
                _inviteIn.Text = "";
                _message.Text = "Joined. The shared project opens in a new tab when the owner's computer answers.";
            });
        };
        _inviteIn.KeyDown += (_, e) =>
        {
            // Enter raises the Join button's Click, so the keyboard path runs the same handler;
            // marking it handled stops further handling of the key.
            if (e.Key == Key.Enter) { _join.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); e.Handled = true; }
        };
        _copy.Click += async (_, _) =>
        {
            // The link box is empty unless the session status carried an "invite" value, and then
            // there is nothing to copy.
            if (!string.IsNullOrEmpty(_inviteOut.Text)) { await CopyAsync(_inviteOut.Text); _message.Text = "Invitation copied."; }
        };
        _inviteEditor.Click += async (_, _) => await Invite("editor");
        _inviteViewer.Click += async (_, _) => await Invite("viewer");
        _leave.Click += async (_, _) =>
        {
            // Read at click time, so the dialog wording matches the current role even if it
            // changed since the last Refresh.
            bool host = _vm.Collab?.IsHost == true;
            var answer = await MessageDialog.ShowAsync(this,
                host ? "Close Session" : "Leave Session",
                host ? "Close the shared session for everyone? The project stays open here."
                     : "Leave the shared session? Your copy stays open as an unsaved project.",
                host ? "Close Session" : "Leave", "Cancel");
            // The dialog's answer is compared with the button labels passed above, so these
            // strings must match them; Cancel or dismissing the dialog does nothing.
            if (answer is "Close Session" or "Leave") await Run("collab.leave", new JsonObject(), null);
        };
        _close.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = "Collaborate", FontSize = 17, FontWeight = FontWeight.SemiBold },
                pill,
                _busy,
                _idle,
                _hostPanel,
                _members,
                _message,
                new DockPanel
                {
                    Children =
                    {
                        _leave,
                        new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                            Children = { _close } },
                    },
                },
            },
        };
        // The button docked left takes the left edge; the last child fills the rest and
        // right-aligns the Close button.
        DockPanel.SetDock(_leave, Dock.Left);

        _changed = () => Refresh();
        vm.CollaborationChanged += _changed;
        Closed += (_, _) => vm.CollaborationChanged -= _changed;

        // The clipboard prefill runs once the window has opened; the Refresh below fills in the
        // content before then.
        Opened += async (_, _) => await PrefillInvitationAsync();
        Refresh();
    }

    private static TextBlock Label(string text, double width) => new()
    {
        Text = text, Width = width, VerticalAlignment = VerticalAlignment.Center, FontSize = 11,
    };

    private async Task CopyAsync(string text)
    {
        // With no clipboard available the copy does nothing and raises no error.
        if (Clipboard is IClipboard clip) await clip.SetTextAsync(text);
    }

    /// <summary>If the clipboard already holds an invitation, offer it to the Join box.</summary>
    private async Task PrefillInvitationAsync()
    {
        // Skipped during a session, since the Join box is hidden then.
        if (_vm.IsCollaborating || Clipboard is not IClipboard clip) return;
        try
        {
            string? text = await clip.TryGetTextAsync();
            // Only text that ParseInvite accepts is used, and only when the user has typed
            // nothing, so typed input is never overwritten.
            if (text is not null && CollabServerClient.ParseInvite(text) is not null
                && string.IsNullOrEmpty(_inviteIn.Text))
            {
                _inviteIn.Text = text.Trim();
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { }
    }

    /// <summary>
    /// The role string goes into the request and the message unchanged; the two buttons pass
    /// "editor" and "viewer".
    /// </summary>
    public async Task Invite(string role) => await Run("collab.invite", new JsonObject { ["role"] = role }, result =>
    {
        if (result?["invite"]?.GetValue<string>() is not { } invite) return;
        _ = CopyAsync(invite);
        _message.Text = $"New {role} invitation copied to the clipboard.";
    });

    /// <summary>
    /// Clears the message, runs the operation, then either calls onSuccess or shows the view
    /// model's info text. The finally block hides the progress bar and refreshes even if
    /// ExecuteAsync throws; the exception still reaches the calling handler.
    /// </summary>
    private async Task Run(string operation, JsonObject args, Action<JsonNode?>? onSuccess)
    {
        _busy.IsVisible = true;
        _message.Text = "";
        try
        {
            // Snapshot used to tell whether the failed call set a new info text. If a join returns
            // null and changes InfoText, that text is shown here; if InfoText is unchanged, the
            // message stays empty.
            string before = _vm.InfoText;
            JsonNode? result = await _vm.ExecuteAsync(operation, args);
            // collab.leave counts as success even with a null result; every other operation needs
            // a non-null result.
            if (result is not null || operation == "collab.leave") onSuccess?.Invoke(result);
            else if (_vm.InfoText != before) _message.Text = _vm.InfoText;
        }
        finally
        {
            _busy.IsVisible = false;
            Refresh();
        }
    }

    /// <summary>The connection state.</summary>
    public string StateText => _state.Text ?? "";

    public void Refresh()
    {
        var svc = _vm.Collaboration;
        var collab = _vm.Collab;
        // Visibility comes only from whether a session exists and whether this side hosts it.
        _idle.IsVisible = collab is null;
        _hostPanel.IsVisible = collab?.IsHost == true;
        _leave.IsVisible = collab is not null;
        _leave.Content = collab?.IsHost == true ? "Close Session" : "Leave Session";

        // Cleared before the early return, so rows from an ended session disappear.
        _members.Children.Clear();
        string server = svc.ServerUrl + (svc.DevMode ? $" (dev account {svc.DisplayName})" : "");
        if (collab is null)
        {
            _state.Text = "This project is not shared.";
            // The sign-in hint appears only when neither dev mode nor a licensed user id is
            // present.
            _details.Text = $"Server {server}" + (svc.DevMode || _vm.License.UserId is not null
                ? "" : "\nSign in (File → License…) to share or join.");
            // The invitation box is not cleared on this path; it stays hidden with the host panel.
            return;
        }

        var status = svc.Status(_vm.Session);
        // Any status not listed, including ended ones, falls to the default text.
        _state.Text = collab.Status switch
        {
            CollabStatus.Live => collab.IsHost ? "Shared — you are the owner."
                : $"Connected — you are {(collab.LocalRole == CollabRole.Viewer ? "a viewer" : "an editor")}.",
            CollabStatus.Connecting => "Connecting to the owner…",
            CollabStatus.Syncing => "Receiving the project…",
            CollabStatus.Offline => $"Offline — {collab.PendingCount} change(s) wait for the connection.",
            _ => "The session has ended.",
        };

        var lines = new List<string> { $"Server {server}" };
        // A missing "signaling" flag counts as not connected, so the line shows until the status
        // reports true.
        if (status["signaling"]?.GetValue<bool>() != true)
            lines.Add("Signaling: connecting" + (status["signalingError"]?.GetValue<string>() is { } e ? $" ({e})" : ""));
        if (collab.DownloadCount > 0)
            lines.Add($"Receiving {collab.DownloadCount} audio file(s)…");
        _details.Text = string.Join('\n', lines);
        // Empty when the status has no invitation, which disables copying through the check in the
        // Copy handler.
        _inviteOut.Text = status["invite"]?.GetValue<string>() ?? "";

        _members.Children.Add(new TextBlock { Text = "Participants", FontSize = 12, FontWeight = FontWeight.SemiBold });
        foreach (var participant in collab.Participants)
            _members.Children.Add(MemberRow(collab, participant));
    }

    /// <summary>
    /// Builds one participant row: a connection dot, a summary label, an optional verification
    /// code, and role and remove buttons for the host.
    /// </summary>
    private Control MemberRow(CollabSession collab, CollabParticipant p)
    {
        string link = p.IsLocal ? "you"
            : p.Link switch
            {
                CollabLinkState.DirectP2p => "direct P2P",
                CollabLinkState.TurnRelay => "via relay",
                CollabLinkState.Connecting => "connecting",
                CollabLinkState.Failed => "connection failed",
                _ => "offline",
            };
        string location = "";
        // Clip editing wins over track selection. A clip that cannot be found still shows as
        // "clip". If the edited clip's track is missing, the selected track is tried instead.
        if (p.EditingClip is (var track, var clip) && _vm.Session.Project.FindTrack(track) is { } findTrack)
            location = $" · editing “{findTrack.FindClip(clip)?.Name ?? "clip"}” on {findTrack.Name}";
        else if (p.SelectedTrackId is { } selected && _vm.Session.Project.FindTrack(selected) is { } onTrack)
            location = $" · on {onTrack.Name}";

        var label = new TextBlock
        {
            Text = $"{p.Name} — {CollabParticipant.RoleName(p.Role)} · {link}{location}",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 300,
        };
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center,
                    Background = new SolidColorBrush(p.IsLocal || CollabLinkStates.IsConnected(p.Link)
                        ? Color.FromRgb(108, 194, 74) : Color.FromRgb(138, 138, 138)) },
                label,
            },
        };
        // The verification code is shown only for remote participants whose link is connected.
        if (!p.IsLocal && p.VerificationCode is { } code && CollabLinkStates.IsConnected(p.Link))
            row.Children.Add(new TextBlock { Text = $"code {code}", FontSize = 11, VerticalAlignment = VerticalAlignment.Center });

        // Only the host gets role and remove controls, and never on its own row.
        if (collab.IsHost && !p.IsLocal)
        {
            var toggle = new Button { Content = p.Role == CollabRole.Viewer ? "Make Editor" : "Make Viewer", Classes = { "tb" } };
            // The handler captures p as of this Refresh. Rows are rebuilt on every Refresh, so the
            // flip uses the role shown on the button.
            toggle.Click += async (_, _) => await Run("collab.setRole", new JsonObject
            {
                ["userId"] = p.UserId, ["role"] = p.Role == CollabRole.Viewer ? "editor" : "viewer",
            }, null);
            var kick = new Button { Content = "Remove", Classes = { "tb" } };
            kick.Click += async (_, _) => await Run("collab.kick", new JsonObject { ["userId"] = p.UserId }, null);
            row.Children.Add(toggle);
            row.Children.Add(kick);
        }
        return row;
    }

    /// <summary>Opens the window, or focuses the one already open for this project.</summary>
    public static CollaborationWindow ShowFor(Window owner, MainViewModel vm)
    {
        // Reuses the open window only when it serves the same view model instance; otherwise that
        // window is closed and a new one takes its place.
        if (_open is not null && ReferenceEquals(_open._vm, vm))
        {
            _open.Activate();
            return _open;
        }
        _open?.Close();
        var window = new CollaborationWindow(vm);
        _open = window;
        window.Closed += (_, _) => { if (ReferenceEquals(_open, window)) _open = null; };
        window.Show(owner);
        return window;
    }
}
