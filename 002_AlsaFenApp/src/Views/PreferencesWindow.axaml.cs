/*
 * Holds the preferences window's own state: a readonly view model reference, flags for syncing,
 * closing, slider drags, plugin and runtime checks and category search, and a pairing code with
 * its expiry and timer.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

public partial class PreferencesWindow : Window
{
    private readonly MainViewModel _vm;
    private string? _missingDevice;
    private bool _syncing;
    private bool _closed;

    // Slider drags
    private bool _scaleDragging;

    // Plugin startup checks
    private bool _checkingPlugin;

    // Runtime prerequisite check
    private bool _ownsRuntimeCheck;

    // Remote/companion QR pairing
    private string? _remoteCode;
    private DateTime _remoteCodeExpires;
    private DispatcherTimer? _remoteTimer;

    // Sidebar category search
    private bool _searching;
    private int _pageBeforeSearch;

    /// <summary>
    /// Static, so one action slot is shared by every PreferencesWindow instance instead of being
    /// held per window.
    /// </summary>
    private static Action<object>? s_deferredAction;
}
