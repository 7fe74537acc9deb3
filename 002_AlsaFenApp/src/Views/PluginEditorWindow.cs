using Avalonia.Layout;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Engine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
namespace AlsaFen.App.Views;
/// <summary>
/// Native child view of the plug-in's own editor.  Parent = our window's
/// native child, and the plug-in's view is parented strictly inside it, so
/// it moves and resizes as one (FR-UI-008).  Native-handle availability is
/// the spec's named platform risk: each stage checks what it got and fails
/// with a diagnostic instead of crashing.
/// </summary>
internal sealed class PluginEditorHost(DawSession session, ulong trackId, ulong deviceId) : NativeControlHost
{
    private readonly DawSession _session = session;
    private readonly ulong _trackId = trackId;
    private readonly ulong _deviceId = deviceId;
    private bool _open;
    private IPlatformHandle? _native;

    public string? Error { get; private set; }
    public bool Detached { get; set; }

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        // Keep the handle before opening the editor, because CapturePreview reads it later; it is
        // cleared on destroy so that no capture can use a handle that is gone.
        var control = base.CreateNativeControlCore(parent);
        _native = control;
        // The slot is looked up again on every call rather than cached, because the device may
        // have moved or been removed; a null slot leaves the host empty and shows no error.
        var slot = _session.DeviceSlot(_trackId, _deviceId);
        if (slot != null)
        {
            try
            {
                // Startup does not force a synchronous host view resize: a first
                // request that differs from the editor's constructor size parents
                // a strictly smaller host window on some plug-ins (Dexed).  The
                // app's fit polling right-sizes it after the strip has painted.
                var (width, height) = _session.Engine.OpenEditor(_trackId, slot.Value, control.Handle);
                // The floors of 120 by 60 keep the window usable when a plug-in reports a zero or
                // tiny size: a report of 0×0 gives a 120×60 host.
                Width = Math.Max(120, width);
                Height = Math.Max(60, height);
                _open = true;
            }
            catch (EngineException ex)
            {
                Error = ex.Detail;
            }
        }
        return control;
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        // A detached host must not call into the engine, because its track ids belong to a project
        // that was replaced. A host that never opened has nothing to close.
        if (_open && !Detached)
        {
            var slot = _session.DeviceSlot(_trackId, _deviceId);
            if (slot != null)
            {
                try { _session.Engine.CloseEditor(_trackId, slot.Value); }
                catch (EngineException) { }
            }
        }
        _open = false;
        _native = null;
        base.DestroyNativeControlCore(control);
    }

    /// <summary>Follow a plug-in-requested resize through to the window.</summary>
    public void PollResize()
    {
        if (!_open || Detached)
            return;
        var slot = _session.DeviceSlot(_trackId, _deviceId);
        if (slot is not { } s)
            return;
        // This is null when there is no pending request, so the size stays unchanged between
        // requests.
        if (_session.Engine.EditorResizeRequest(_trackId, s) is { } size)
        {
            Width = Math.Max(120, size.Width);
            Height = Math.Max(60, size.Height);
        }
    }

    /// <summary>Grab the attached editor's pixels while its view is definitely
    /// attached.  The window calls this once shortly after opening and a final
    /// time on close.  Returns null when the editor is not open or is detached.</summary>
    public byte[]? CapturePreview()
        => _open && !Detached && _native is { } control
            ? NativeEditorPreview.Capture(
                control.Handle, control.HandleDescriptor, Bounds.Width, Bounds.Height)
            : null;
}

/// <summary>One plug-in editor window (owned by the main window). Generation-aware so
/// that a project replacement closes old editor windows rather than talking to a reset
/// engine's now-unknown track ids (FR-UI-008).</summary>
public sealed class PluginEditorWindow : Window
{
    private readonly PluginEditorHost _host;
    private readonly DispatcherTimer _resizeTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private int _previewTicks;

    public PluginEditorWindow(DawSession session, ulong trackId, ulong deviceId,
        string type, string title)
    {
        TrackId = trackId;
        // The generation is captured at construction so the owner can tell this window belongs to
        // an earlier project and close it detached.
        Generation = session.ProjectGeneration;
        DeviceId = deviceId;
        Type = type;
        Title = title;
        CanResize = false;
        // The window sizes itself to the host, so a change to the host's Width and Height made by
        // PollResize resizes the whole window.
        SizeToContent = SizeToContent.WidthAndHeight;

        // 400×300 is only a placeholder until CreateNativeControlCore applies the size the editor
        // reports.
        _host = new PluginEditorHost(session, trackId, deviceId) { Width = 400, Height = 300 };
        Content = _host;

        _resizeTimer.Tick += (_, _) =>
            {
                _host.PollResize();
                // One capture soon after the editor has painted and settled.
                if (++_previewTicks == 5)
                    RefreshPreview();
            };
        // A final capture while the view is definitely still attached injects
        // the freshest strip preview automatically on close.
        Closing += (_, _) => RefreshPreview();

        // Polling starts only once the window is open, because before that the native control may
        // not exist yet.
        Opened += (_, _) => _resizeTimer.Start();
        Closed += (_, _) => _resizeTimer.Stop();
    }

    public ulong TrackId { get; }
    public long Generation { get; }
    public ulong DeviceId { get; }
    public string Type { get; }
    public string? Error => _host.Error;

    /// <summary>Captures the attached editor's pixels and raises PreviewCaptured.
    /// Returns false when no capture was available.</summary>
    public bool RefreshPreview()
    {
        if (_host.CapturePreview() is not { } png)
            return false;
        PreviewCaptured?.Invoke(png);
        return true;
    }

    public event Action<byte[]>? PreviewCaptured;

    /// <summary>Close the window without touching the (already torn-down) engine,
    /// e.g. after a project load.</summary>
    public void CloseDetached()
    {
        // Detached is set before Close so that DestroyNativeControlCore skips CloseEditor, and the
        // closing capture returns null.
        _host.Detached = true;
        Close();
    }
}

/// <summary>Chooses which compatible plug-ins are exposed to users.
/// Persists immediately through MainViewModel and updates the shown browser.</summary>
public sealed class PluginVisibilityWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly TextBox _search;
    private readonly StackPanel _list;
    private readonly TextBlock _status = new();

    public PluginVisibilityWindow(MainViewModel vm)
    {
        _vm = vm;
        Classes.Add("settings");
        Title = "Visible Plug-ins";
        Width = 590; Height = 580; MinWidth = 440; MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        this.Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        _search = new TextBox { Name = "PluginVisibilitySearch", PlaceholderText = "Search name, manufacturer or format" };
        _list = new StackPanel { Name = "PluginVisibilityList", Spacing = 4 };

        var root = new DockPanel { Margin = new Thickness(16) };
        var top = new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(top, Dock.Top);
        top.Children.Add(new TextBlock
        {
            Text = "Choose plug-ins shown when ‘Show only selected’ is enabled.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        top.Children.Add(_search);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Both buttons act only on the plug-ins the current search shows, and leave hidden
        // selections as they are.
        foreach (var (label, selected) in (IEnumerable<(string Label, bool Selected)>)[("Select shown", true), ("Deselect shown", false)])
        {
            var button = new Button { Content = label };
            button.Click += (_, _) =>
            {
                vm.Browser.SetPluginsSelected(ShownPlugins().Select(p => p.TypeId), selected);
                // The list is rebuilt so the checkboxes show the new selection; setting many boxes
                // one by one would fire a handler for each.
                Fill();
            };
            actions.Children.Add(button);
        }
        top.Children.Add(actions);
        root.Children.Add(top);

        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var close = new Button { Content = "Close", IsCancel = true, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);
        footer.Children.Add(_status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new ScrollViewer { Content = _list });
        Content = root;
        _search.TextChanged += (_, _) => Fill();
        Fill();
    }

    private IEnumerable<AlsaFen.Core.Plugins.PluginInfo> ShownPlugins()
    {
        // A null or whitespace-only search counts as empty, which shows every plug-in.
        var query = _search.Text?.Trim() ?? "";
        return _vm.Plugins.Plugins
            .Where(p => query.Length == 0 || $"{p.Name} {p.Vendor} {p.Format}".Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(p => p.Vendor, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase);
    }

    private void Fill()
    {
        // Every rebuild creates new checkboxes, so each handler captures its own plugin and box.
        // The old boxes are discarded together with their handlers.
        _list.Children.Clear();
        foreach (var plugin in ShownPlugins())
        {
            var box = new CheckBox
            {
                Content = $"{plugin.Vendor} / {plugin.Name} · {plugin.Format.ToUpperInvariant()} · {(plugin.Instrument ? "Instrument" : "Effect")}",
                IsChecked = _vm.Settings.SelectedPluginTypes.Contains(plugin.TypeId, StringComparer.Ordinal),
                Tag = plugin.TypeId
            };
            box.IsCheckedChanged += (_, _) =>
            {
                _vm.Browser.SetPluginSelected(plugin.TypeId, box.IsChecked == true);
                UpdateStatus();
            };
            _list.Children.Add(box);
        }
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        // The selected count covers every installed plug-in, including ones the search hides, and
        // not only the rows shown.
        _status.Text = $"{_vm.Plugins.Plugins.Count(p => _vm.Settings.SelectedPluginTypes.Contains(p.TypeId, StringComparer.Ordinal))} selected · {_list.Children.Count} shown";
    }
}
