using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Engine;

namespace AlsaFen.App.Views;

/// <summary>
/// One channel strip of the mixer view: a track header across the top (color, selection),
/// an input/monitor/output section (input routing, monitor mode, output), the sends and
/// the mixer body (peak, pan, transport, fader, level).
/// Which sections show is controlled by bindings on ShowInOut/ShowSends/ShowMixer.
/// </summary>
public partial class LiveMixerStrip : UserControl
{
    public static readonly StyledProperty<bool> ShowInOutProperty =
        AvaloniaProperty.Register<LiveMixerStrip, bool>(nameof(ShowInOut), true);

    public static readonly StyledProperty<bool> ShowSendsProperty =
        AvaloniaProperty.Register<LiveMixerStrip, bool>(nameof(ShowSends), true);

    public static readonly StyledProperty<bool> ShowMixerProperty =
        AvaloniaProperty.Register<LiveMixerStrip, bool>(nameof(ShowMixer), true);

    /// <summary>The input/output description section (Input, Monitor).</summary>
    public bool ShowInOut
    {
        get => GetValue(ShowInOutProperty);
        set => SetValue(ShowInOutProperty, value);
    }

    /// <summary>The sends section.</summary>
    public bool ShowSends
    {
        get => GetValue(ShowSendsProperty);
        set => SetValue(ShowSendsProperty, value);
    }

    /// <summary>The mixer section (peak, pan, transport, level, volume).</summary>
    public bool ShowMixer
    {
        get => GetValue(ShowMixerProperty);
        set => SetValue(ShowMixerProperty, value);
    }

    private IDisposable? _gesture;
    private TrackViewModel? _observed;

    private TrackViewModel? Track => DataContext as TrackViewModel;

    public LiveMixerStrip()
    {
        InitializeComponent();

        TrackReorderDrag.Attach(ChannelName, this, () => Track, horizontal: true);

        // The pan control shows its value itself ("25L").
        PanBox.Formatter = TrackViewModel.FormatPan;
        PanBox.Parser = TrackViewModel.ParsePan;

        // One drag per control is one undo step.
        Hook(PanBox, "Set Pan", v => Track?.SetPan(v));
        Hook(VolumeBox, "Set Volume", v => Track?.SetVolume(v));
        VolumeFader.DragStarted += (_, _) => Begin("Set Volume");
        VolumeFader.DragCompleted += (_, _) => End();
        // The fader reports live values during a drag; Begin/End around it merge them into one
        // "Set Volume" step, matching VolumeBox.
        VolumeFader.ValueChanging += (_, v) => Track?.SetVolume(v);

        ActivatorButton.Click += (_, _) => Track?.ToggleActivator();
        SoloButton.Click += (_, _) => Track?.ClickSolo(false);
        ArmButton.Click += (_, _) => Track?.ClickArm(false);

        MonitorInButton.Click += (_, _) => Track?.SetMonitor(MonitorMode.In);
        MonitorAutoButton.Click += (_, _) => Track?.SetMonitor(MonitorMode.Auto);
        MonitorOffButton.Click += (_, _) => Track?.SetMonitor(MonitorMode.Off);

        PeakButton.Click += (_, _) => Track?.ResetPeakHold();
        TruePeakButton.Click += (_, _) => Track?.ResetTruePeak();
        LoudnessButton.Click += (_, _) => Track?.ResetLoudness();
        // A new menu is built on each click, so the choices and the check mark reflect the current
        // routing.
        OutputButton.Click += (_, _) => OutputMenu()?.Open(OutputButton);

        // Select on press, track menu on right-click (not for the master).
        AddHandler(PointerPressedEvent, (_, e) =>
        {
            // Tunnel with handledEventsToo selects the track even when a child control such as the
            // fader handles the press. Only an unselected track is clicked, so a press never
            // clears a multi-selection.
            if (Track is { } t && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
                               && !t.IsSelected)
                t.Click(false, false);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        ContextRequested += (_, e) =>
        {
            // The master track gets no track menu and the event stays unhandled.
            if (Track is { IsMaster: false } t)
            {
                SessionTrackMenu.Build(t.Owner, t, TopLevel.GetTopLevel(this) as Window).Open(this);
                e.Handled = true;
            }
        };

        DataContextChanged += (_, _) => Observe();
        // Ends an open gesture when the strip leaves the visual tree mid-drag, since DragCompleted
        // may then never arrive and the undo step would stay open.
        DetachedFromVisualTree += (_, _) => End();
    }

    private void Observe()
    {
        if (_observed is not null)
        {
            // Unsubscribes from the previous track so a recycled strip stops reacting to a track
            // it no longer shows.
            _observed.PropertyChanged -= OnTrackChanged;
        }
        _observed = Track;
        if (_observed is not null)
        {
            _observed.PropertyChanged += OnTrackChanged;
        }

        // Runs on every DataContext change because the monitor buttons use classes rather than
        // bindings. With no track, Auto is marked.
        SyncMonitor();
        // A MIDI track has no audio input, so its input row says so.
        InputLabel.Text = Track?.IsMidi == true
            ? "MIDI From"
            : "Audio From";
    }

    private void OnTrackChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(TrackViewModel.Monitor)
                            or nameof(TrackViewModel.IsMonitoring))
            SyncMonitor();
    }

    /// <summary>Marks the current monitor mode with the "on" class.</summary>
    private void SyncMonitor()
    {
        var mode = Track?.Monitor ?? MonitorMode.Auto;
        MonitorInButton.Classes.Set("on", mode == MonitorMode.In);
        MonitorAutoButton.Classes.Set("on", mode == MonitorMode.Auto);
        MonitorOffButton.Classes.Set("on", mode == MonitorMode.Off);
    }

    /// <summary>The highlighted monitor mode button, null when none is.</summary>
    public MonitorMode? HighlightedMonitor =>
        MonitorInButton.Classes.Contains("on") ? MonitorMode.In
        : MonitorOffButton.Classes.Contains("on") ? MonitorMode.Off
        : MonitorAutoButton.Classes.Contains("on") ? MonitorMode.Auto
        : null;

    private ContextMenu? OutputMenu()
    {
        var track = Track;
        if (track is null)
        {
            return null;
        }

        // Returns an empty menu when the track has no output choices.
        var menu = new ContextMenu();
        foreach (var (label, destination, selected) in track.OutputChoices())
        {
            var item = new MenuItem
            {
                Header = label,
                Icon = selected ? Icons.Check() : null,
            };
            // Captures the track that built the menu, so a click sets that track's output even if
            // the DataContext has changed since.
            item.Click += (_, _) => track.SetOutput(destination);
            menu.Items.Add(item);
        }
        return menu;
    }

    /// <summary>Wires a number box so a drag/typing session undoes as one step.</summary>
    private void Hook(DragNumberBox box, string label, Action<double> apply)
    {
        box.DragStarted += (_, _) => Begin(label);
        box.DragCompleted += (_, _) => End();
        box.ValueChanging += (_, e) => apply(e.Value);
    }

    private void Begin(string label)
    {
        // Closes any gesture still open, so a new drag never leaves an earlier undo step
        // unfinished. Without this, a second DragStarted before its DragCompleted would orphan the
        // first gesture.
        End();
        _gesture = Track?.BeginGesture(label);
    }

    private void End()
    {
        // Dispose completes the undo step. A null check keeps End harmless when nothing is open,
        // so calling it twice is fine.
        _gesture?.Dispose();
        _gesture = null;
    }
}
