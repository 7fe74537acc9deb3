/*
 * Scales project windows by the owning project's interface percentage. When a window opens or its
 * owner changes, its content is wrapped in a LayoutTransformControl and registered with its
 * initial size. Refresh reapplies the model's percentage to each registered window whose owner
 * chain resolves to that model. Entries are removed when their windows close. Initialize must run
 * before windows open, and repeated calls add no further handlers.
 */
using AlsaFen.App.ViewModels;
using AlsaFen.App.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace AlsaFen.App.Infrastructure;

public static class InterfaceScaling
{
    private static readonly Dictionary<Window, Entry> Windows = new();
    private static IDisposable? _opened;
    private static IDisposable? _ownerChanged;

    public static void Initialize()
    {
        _opened ??= Window.WindowOpenedEvent.AddClassHandler<Window>(static (window, _) => Attach(window));
        _ownerChanged ??= WindowBase.OwnerProperty.Changed.AddClassHandler<Window>(static (window, _) => Attach(window));
    }

    private static MainViewModel? OwnerModel(Window window)
    {
        // Walks up the owner chain. A MainWindow with an active ProjectTab yields that tab's model
        // before its DataContext is checked.
        for (WindowBase? current = window; current is not null; current = current.Owner)
        {
            if (current is MainWindow { Projects.Active: ProjectTab tab })
                return tab.ViewModel;
            if (current.DataContext is MainViewModel model)
                return model;
        }
        return null;
    }

    private static void Attach(Window window)
    {
        // Plugin editor windows, windows with no resolvable model, and windows whose content is
        // not a Control stay unscaled.
        if (window is PluginEditorWindow || OwnerModel(window) is not { } vm || window.Content is not Control content)
            return;
        // A window already registered, for example after an owner change, keeps its original base
        // size and only has the scale reapplied.
        if (Windows.TryGetValue(window, out var existing))
        {
            Apply(window, existing, vm.InterfaceScalePercent);
            return;
        }
        // The size is captured before wrapping and serves as the unscaled base. Non-finite values
        // such as NaN are skipped in Apply.
        double width = window.Width;
        double height = window.Height;
        if (content is not LayoutTransformControl root)
        {
            // Content is detached first so the control has no parent when it is placed in the new
            // root.
            window.Content = null;
            root = new LayoutTransformControl
            {
                Child = content.ClipToBounds ? new Panel { Children = { content } } : content
            };
            window.Content = root;
        }
        Windows.Add(window, new Entry(root, width, height));
        window.Closed += (_, _) => Windows.Remove(window);
        Apply(window, Windows[window], vm.InterfaceScalePercent);
    }

    public static void Refresh(MainViewModel vm)
    {
        foreach (var (window, entry) in Windows.ToArray())
            if (OwnerModel(window) == vm)
                Apply(window, entry, vm.InterfaceScalePercent);
    }

    private static void Apply(Window window, Entry entry, int percent)
    {
        // Example: 125 gives a scale of 1.25, so a dialog whose base width is 800 becomes 1000
        // wide.
        double scale = percent / 100.0;
        entry.Root.LayoutTransform = new ScaleTransform(scale, scale);
        // The main editing window keeps its size; other windows are resized by the scale.
        if (window is MainWindow) return;
        if (double.IsFinite(entry.Width)) window.Width = entry.Width * scale;
        if (double.IsFinite(entry.Height)) window.Height = entry.Height * scale;
    }

    private sealed record Entry(LayoutTransformControl Root, double Width, double Height);
}
