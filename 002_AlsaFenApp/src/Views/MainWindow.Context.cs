using System;
using Avalonia.Controls;
using Avalonia.Input;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;

namespace AlsaFen.App.Views;

/// <summary>What the menu helpers act on: this window's project, its timeline, key commands, the
/// selected track and the time selection.</summary>
public partial class MainWindow
{
    private MainViewModel vm => ViewModel ?? throw new InvalidOperationException("The window has no project.");
    private KeyCommands keys => vm.KeyCommands;
    private TimelineState timeline => vm.Timeline;
    private TrackViewModel? track => vm.SelectedTrack;
    private ClipTimeSelection selection => vm.Session.TimeSelection ?? throw new InvalidOperationException("Select a time range first.");

    /// <summary>A checkable menu entry with its shortcut shown.</summary>
    private static MenuItem Item(string header, KeyGesture? gesture, bool check, Action action)
    {
        var item = new MenuItem { Header = header, InputGesture = gesture, Icon = check ? Icons.Check() : null };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>A generated transition's usual length in bars: risers build over four, the rest take one or two.</summary>
    private static double DefaultBars(int kind) => (TransitionFx.Kind)kind switch
    {
        TransitionFx.Kind.NoiseRiser or TransitionFx.Kind.SynthRiser or TransitionFx.Kind.ShepardRiser => 4,
        TransitionFx.Kind.Downlifter or TransitionFx.Kind.ReverseSwell => 2,
        _ => 1,
    };

    /// <summary>The interface text in the chosen language.</summary>
    private static string Localize(string text) => Localization.T(text);

    /// <summary>
    /// A splitter sizes the grid column before it: the column starts at the stored width and each
    /// finished drag stores the new one.
    /// </summary>
    private static void BindSplitterWidth(GridSplitter splitter, Func<double> get, Action<double> set)
    {
        if (splitter.Parent is not Grid grid || Grid.GetColumn(splitter) is not (> 0 and var column)
            || column > grid.ColumnDefinitions.Count) return;
        var sized = grid.ColumnDefinitions[column - 1];
        if (get() is > 0 and var width) sized.Width = new GridLength(width);
        splitter.DragCompleted += (_, _) => set(sized.ActualWidth);
    }
}
