/*
 * Shows one crash report's text in a read-only box and sends the report's id to the view model, as
 * "crash.send" or "crash.discard", when the user picks an action. ShowFor asks for "crash.list",
 * opens the window on the first entry and passes the number of remaining entries as the waiting
 * count. Sending runs asynchronously with both action buttons disabled, and it closes the window
 * only on a non-null result. Otherwise the buttons come back and the status line explains why.
 * "Later" closes the window without any command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

/// <summary>Shows the oldest unsent crash report: the full text, scrollable and selectable,
/// and lets the user send it, discard it or leave it for later.</summary>
public sealed class CrashReportWindow : Window, IApplicationWindow
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// Report id, used by both the send and the discard command.
    /// </summary>
    private readonly string _id;
    private readonly TextBlock _status;

    /// <summary>
    /// `more` counts the other waiting reports and is mentioned in the intro only when it is above
    /// zero.
    /// </summary>
    private CrashReportWindow(MainViewModel vm, string id, string text, int more)
    {
        _vm = vm;
        _id = id;
        Title = "Crash Report";
        Width = 620;
        Height = 520;
        MinWidth = 420;
        MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 9 };
        var send = new Button { Content = "Send Report", MinWidth = 100, IsDefault = true, Name = "CrashSend" };
        var discard = new Button { Content = "Don't Send", MinWidth = 100, Name = "CrashDiscard" };

        send.Click += async (_, _) =>
        {
            // Disabling both buttons stops a second send, or a discard, while this send is still
            // pending.
            send.IsEnabled = discard.IsEnabled = false;
            _status.Text = "Sending…";
            try
            {
                var args = new System.Text.Json.Nodes.JsonObject { ["id"] = _id };
                // Any non-null result counts as success. A null result or an exception falls
                // through to the retry message below.
                if (await vm.ExecuteAsync("crash.send", args) != null)
                {
                    Close();
                    return;
                }
            }
            catch (Exception ex)
            {
                // The exception message goes into vm.InfoText, so the single status line below
                // reports both failure paths the same way.
                vm.InfoText = ex.Message;
            }
            _status.Text = "Not sent: " + vm.InfoText + " The report stays here; try again later.";
            send.IsEnabled = discard.IsEnabled = true;
        };
        discard.Click += (_, _) =>
        {
            // The discard result is not checked; the window closes either way.
            vm.Execute("crash.discard", new System.Text.Json.Nodes.JsonObject { ["id"] = _id });
            Close();
        };
        // IsCancel makes Escape trigger this button. The report is neither sent nor discarded, so
        // the next ShowFor offers it again.
        var later = new Button { Content = "Later", IsCancel = true, Name = "CrashLater" };
        later.Click += (_, _) => Close();

        var intro = new TextBlock
        {
            Text = "GAS Music Studio closed unexpectedly. Sending this report helps fix the problem. "
                + "It contains the version, the system and the crash details shown below; "
                + "your home folder and user name are replaced, nothing else is sent."
                + (more > 0 ? $" {more} more report(s) are waiting." : ""),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
        };
        var box = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            Name = "CrashText",
            FontSize = 9,
        };
        // With NoWrap, long report lines stay intact and the box scrolls sideways instead.
        ScrollViewer.SetHorizontalScrollBarVisibility(box, ScrollBarVisibility.Auto);
        var buttons = DialogLayout.ButtonRow(send, discard, later);
        var grid = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(intro, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        // Both bottom docks stack in the order they are added, so the buttons sit lowest and the
        // status line sits above them. The text box, added last, fills the remaining space.
        DockPanel.SetDock(_status, Dock.Bottom);
        intro.Margin = new Thickness(0, 0, 0, 10);
        _status.Margin = new Thickness(0, 6);
        buttons.Margin = new Thickness(0, 6, 0, 0);
        grid.Children.Add(intro);
        grid.Children.Add(buttons);
        grid.Children.Add(_status);
        grid.Children.Add(box);
        Content = grid;
    }

    /// <summary>Shows the window for the oldest unsent report. Returns false when there is
    /// nothing to show. `owner` is the main window.</summary>
    public static bool ShowFor(Window owner, MainViewModel vm)
    {
        // Any result that is not a JSON array becomes null and is treated as "nothing to show".
        var list = vm.Execute("crash.list", new System.Text.Json.Nodes.JsonObject()) as System.Text.Json.Nodes.JsonArray;
        if (list == null || list.Count == 0) return false;
        var first = list[0]!;
        // Each entry must carry string "id" and "text" fields. With 3 reports, the first is shown
        // and the intro says 2 more are waiting.
        new CrashReportWindow(vm, (string)first["id"]!, (string)first["text"]!, list.Count - 1)
            .Show(owner);
        return true;
    }
}
