using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

public partial class MixerStrip : UserControl
{
    /// <summary>The height the strips of a mixer flyout fill, set on their scroller (see <see cref="SetFitHeight"/>).</summary>
    public static readonly AttachedProperty<double> FitHeightProperty =
        AvaloniaProperty.RegisterAttached<MixerStrip, Control, double>("FitHeight", double.NaN);

    private TrackViewModel? _observed;

    public MixerStrip()
    {
        InitializeComponent();

        // Insert slots: drops from the browser or other slots, a click to add or edit, a
        // right-click for the slot menu, the power button to bypass.
        DragDrop.SetAllowDrop(InsertsList, true);
        InsertsList.AddHandler(DragDrop.DragOverEvent, OnSlotDragOver);
        InsertsList.AddHandler(DragDrop.DropEvent, OnSlotDrop);
        InsertsList.AddHandler(Button.ClickEvent, (_, e) =>
        {
            // Only the power button of a filled slot is a button inside the list.
            if (SlotOf(e.Source) is { IsFilled: true } slot) { slot.ToggleBypass(); e.Handled = true; }
        });
        InsertsList.AddHandler(PointerReleasedEvent, (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Left || SlotOf(e.Source) is not { } slot
                || SlotControl(e.Source) is not { } anchor) return;
            if (slot.IsFilled) OpenInsert(slot, anchor);
            else EffectsMenu(slot).Open(anchor);
            e.Handled = true;
        });
        InsertsList.AddHandler(ContextRequestedEvent, (_, e) =>
        {
            if (SlotOf(e.Source) is not { IsFilled: true } slot || SlotControl(e.Source) is not { } anchor) return;
            SlotMenu(slot).Open(anchor);
            e.Handled = true;
        });

        OutputButton.Click += (_, _) => OutputMenu()?.Open(OutputButton);
        LoudnessButton.Click += (_, _) => Track?.ResetLoudness();
        ActivatorButton.Click += (_, _) => Track?.ToggleActivator();
        SoloButton.Click += (_, e) => Track?.ClickSolo(false);
        PanBox.Formatter = TrackViewModel.FormatPan;
        PanBox.Parser = TrackViewModel.ParsePan;
        PanBox.ValueChanging += (_, e) => Track?.SetPan(e.Value);
        VolumeBox.ValueChanging += (_, e) => Track?.SetVolume(e.Value);
        VolumeFader.ValueChanging += (_, v) => Track?.SetVolume(v);

        DataContextChanged += Refresh;
        DataContextChanged += (_, _) => Observe();
        AttachedToVisualTree += (_, _) => ApplyFitHeight();
        Observe();
    }

    private TrackViewModel? Track => DataContext as TrackViewModel;

    /// <summary>Show the loudness button (on the master strip).</summary>
    public bool ShowLoudness
    {
        get => _showLoudness;
        set { _showLoudness = value; Refresh(this, EventArgs.Empty); }
    }
    private bool _showLoudness;

    /// <summary>Keep the insert slots shown whatever the mixer's inserts toggle says (the channel editor).</summary>
    public bool AlwaysShowInserts
    {
        get => _alwaysShowInserts;
        set { _alwaysShowInserts = value; ShowInserts(); }
    }
    private bool _alwaysShowInserts;

    /// <summary>The channel editor's layout: the strip takes the editor's width instead of a mixer column's.</summary>
    public bool ChannelSettingsLayout
    {
        get => double.IsNaN(Width);
        set => Width = value ? double.NaN : 96;
    }

    /// <summary>The insert slot a pointer or drag event landed on.</summary>
    private static InsertSlotViewModel? SlotOf(object? source) =>
        SlotControl(source)?.DataContext as InsertSlotViewModel;

    /// <summary>The strips inside <paramref name="scroller"/> fill <paramref name="height"/>.</summary>
    public static void SetFitHeight(Control scroller, double height)
    {
        scroller.SetValue(FitHeightProperty, height);
        foreach (var strip in scroller.GetVisualDescendants().OfType<MixerStrip>()) strip.ApplyFitHeight();
    }

    private void ApplyFitHeight()
    {
        // The nearest scroller that was given a fit height decides; none leaves the strip as laid out.
        var fit = this.GetVisualAncestors().OfType<Control>().Select(c => c.GetValue(FitHeightProperty)).FirstOrDefault(h => !double.IsNaN(h), double.NaN);
        if (!double.IsNaN(fit)) Height = Math.Max(MinHeight, fit);
    }

    /// <summary>Follows the shown track: its inserts toggle decides whether the slots show.</summary>
    private void Observe()
    {
        if (_observed is not null) _observed.PropertyChanged -= OnTrackChanged;
        _observed = Track;
        if (_observed is not null) _observed.PropertyChanged += OnTrackChanged;
        ShowInserts();
    }

    private void OnTrackChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(TrackViewModel.InsertsExpanded) or null) ShowInserts();
    }

    private void ShowInserts() => InsertsList.IsVisible = AlwaysShowInserts || Track is not { } t || t.InsertsExpanded;
}
