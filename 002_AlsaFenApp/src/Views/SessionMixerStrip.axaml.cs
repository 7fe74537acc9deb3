/*
 * Connects a mixer strip's header, pan and volume boxes, fader, buttons and context menus to the
 * TrackViewModel held in DataContext. Drags on the boxes and fader run inside a gesture from the
 * track's BeginGesture, held in one field. Begin ends any open gesture before starting another,
 * and End disposes and clears it. Detaching from the visual tree also ends the gesture.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

/// <summary>Mixer strip.</summary>
public partial class SessionMixerStrip : UserControl
{
    public const double MinimumUsableHeight = 219;

    /// <summary>
    /// The open drag's gesture, or null when none is open; Begin's call to End keeps this to at
    /// most one.
    /// </summary>
    private IDisposable? _gesture;

    public SessionMixerStrip()
    {
        InitializeComponent();

        // Name column = the draggable part of this header (and consumes the track context menu).
        TrackReorderDrag.Attach(ChannelName, this, () => Track, horizontal: true);
        ContextRequested += (_, e) =>
        {
            if (Track is { } track)
            {
                // Handled is set only when a track is bound, so without one the request keeps
                // routing.
                SessionTrackMenu.Build(track.Owner, track, TopLevel.GetTopLevel(this) as Window).Open(this);
                e.Handled = true;
            }
        };

        // Pan box / volume box: click + drag = scrub.
        PanBox.Formatter = TrackViewModel.FormatPan;
        PanBox.Parser = TrackViewModel.ParsePan;
        Hook(PanBox, "Set Pan", value => Track?.SetPan(value));
        Hook(VolumeBox, "Set Volume", value => Track?.SetVolume(value));

        VolumeFader.DragStarted += (_, _) => Begin("Set Volume");
        VolumeFader.DragCompleted += (_, _) => End();
        // Live values arrive between DragStarted and DragCompleted, so each change falls inside
        // the gesture begun above.
        VolumeFader.ValueChanging += (_, value) => Track?.SetVolume(value);

        ActivatorButton.Click += (_, _) => Track?.ToggleActivator();
        SoloButton.Click += (_, _) => Track?.ClickSolo(false);
        ArmButton.Click += (_, _) => Track?.ClickArm(false);
        MonitorButton.Click += (_, _) => Track?.ToggleMonitor();
        // RMB opens the monitor mode menu.
        MonitorButton.ContextRequested += (_, e) =>
        {
            if (Track is { } monitorTrack)
            {
                TrackHeaderView.BuildMonitorMenu(monitorTrack).Open(MonitorButton);
                e.Handled = true;
            }
        };

        // A gesture must never outlive the strip (a collapsed/rebuilt mixer).
        DetachedFromVisualTree += (_, _) => End();
    }

    /// <summary>
    /// Null when DataContext is not a TrackViewModel, which turns every handler here into a no-op.
    /// </summary>
    private TrackViewModel? Track => DataContext as TrackViewModel;

    private void Hook(DragNumberBox box, string label, Action<double> apply)
    {
        box.DragStarted += (_, _) => Begin(label);
        box.DragCompleted += (_, _) => End();
        box.ValueChanging += (_, e) => apply(e.Value);
    }

    private void Begin(string label)
    {
        // A second DragStarted without a DragCompleted would otherwise drop the earlier gesture
        // without disposing it.
        End();
        _gesture = Track?.BeginGesture(label);
    }

    private void End()
    {
        // A repeated call, as from DragCompleted and then detaching, finds null and does nothing.
        _gesture?.Dispose();
        _gesture = null;
    }
}
