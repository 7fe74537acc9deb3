using Avalonia.Controls;

namespace AlsaFen.App.Views;

/// <summary>Menus that answer with the user's pick.</summary>
public static class MenuHost
{
    /// <summary>
    /// Opens a menu of <paramref name="choices"/> at <paramref name="anchor"/> and returns the
    /// chosen entry, or null when the menu closes without a pick.
    /// </summary>
    public static Task<string?> ChoiceAsync(Control anchor, IReadOnlyList<string> choices)
    {
        var done = new TaskCompletionSource<string?>();
        var menu = new ContextMenu();
        foreach (var choice in choices)
        {
            var item = new MenuItem { Header = choice };
            item.Click += (_, _) => done.TrySetResult(choice);
            menu.Items.Add(item);
        }
        // Closing runs after a click's handler, so a pick is already set and this only answers a
        // dismissed menu.
        menu.Closed += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => done.TrySetResult(null));
        menu.Open(anchor);
        return done.Task;
    }
}
