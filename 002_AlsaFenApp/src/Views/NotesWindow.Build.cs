/*
 * Builds the Notes window in code: two filter combo boxes and an Add button across the top, a
 * summary line at the bottom, and a scrolling stack of rows filling the rest. A change in either
 * filter, or any session change, goes through Refresh. The window subscribes to Session.Changed
 * and drops the subscription when it closes.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

public sealed partial class NotesWindow
{
    /// <summary>
    /// The project's notes: status and label filters with Add Note on top, the note rows, and a
    /// summary line; it follows the session as it changes.
    /// </summary>
    private NotesWindow(MainViewModel vm)
    {
        _vm = vm;
        Title = "Notes";
        Width = 560;
        Height = 560;
        MinWidth = 420;
        MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The background is bound to the resource observable rather than read once, so it follows
        // a theme switch.
        Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        // SetFilter relies on these orders: Open, Done, all statuses; all labels, then the labels
        // in enum order.
        _status = new ComboBox
        {
            Name = "NotesStatus",
            MinWidth = 120,
            ItemsSource = new[]
            {
                new Choice<AnnotationStatus>("Open", AnnotationStatus.Open),
                new Choice<AnnotationStatus>("Done", AnnotationStatus.Done),
                new Choice<AnnotationStatus>("All statuses", null),
            },
            SelectedIndex = 0,
        };
        _label = new ComboBox
        {
            Name = "NotesLabel",
            MinWidth = 120,
            ItemsSource = new[] { new Choice<AnnotationLabel>("All labels", null) }
                .Concat(Enum.GetValues<AnnotationLabel>().Select(l => new Choice<AnnotationLabel>(l.ToString(), l))).ToList(),
            SelectedIndex = 0,
        };
        // The handlers are attached after SelectedIndex is set, so construction triggers no
        // Refresh until the explicit call at the end.
        _status.SelectionChanged += (_, _) => Refresh();
        _label.SelectionChanged += (_, _) => Refresh();
        var add = new Button { Name = "NotesAdd", Content = "Add Note…" };
        add.Click += async (_, _) => await AddAsync(null, null, null);
        _rows = new StackPanel { Name = "NotesRows", Spacing = 3 };
        _summary = new TextBlock { Name = "NotesSummary", TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };

        var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _status, _label, add } };
        // The scroll viewer is added last and left undocked, so it takes the space left between
        // the top row and the summary.
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(_summary, Dock.Bottom);
        Content = new DockPanel
        {
            Margin = new Thickness(12),
            Children = { top, _summary, new ScrollViewer { Content = _rows, Margin = new Thickness(0, 8) } },
        };

        vm.Session.Changed += Changed;
        // Without this, the session's event would keep a reference to the closed window and keep
        // calling Changed.
        Closed += (_, _) => vm.Session.Changed -= Changed;
        Refresh();
    }
}
