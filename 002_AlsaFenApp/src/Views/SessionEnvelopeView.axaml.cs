using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;

namespace AlsaFen.App.Views;

/// <summary>Toolbar + envelope lane of a session clip — one automation envelope drawn on
/// its canvas, with the point fields for the selected point.</summary>
public partial class SessionEnvelopeView : UserControl
{
    private SessionEnvelopeViewModel? Vm => DataContext as SessionEnvelopeViewModel;

    // The toolbar row itself — taken out of this view so the host can place it.
    public Control Toolbar => ToolbarPanel;

    // The ceiling the toolbar's overflow computes against; unbounded while unset.
    public Func<double>? ToolbarWidth { get; set; }

    // 0 when every item fits.
    public int ToolbarCollapsed => _overflow.Collapsed;

    // Held for the drag, so a burst of nudges across one control is one undo entry.
    private IDisposable? _gesture;
    private readonly ToolRowOverflow _overflow;

    public SessionEnvelopeView()
    {
        InitializeComponent();

        // Root hosts the canvas alone — `Toolbar` is placed by the host.
        Root.Children.Remove(ToolbarPanel);
        _overflow = new ToolRowOverflow(ToolbarPanel, MoreButton,
            [PointFields, ClearButton, DrawButton, SnapButton, GridButton, EnabledButton],
            () => ToolbarWidth?.Invoke() ?? double.MaxValue, null);

        TargetButton.Click += (_, _) => TargetMenu().Open(TargetButton);
        EnabledButton.Click += (_, _) => Vm?.ToggleEnabled();
        ClearButton.Click += (_, _) => Vm?.Clear();

        SnapButton.Click += (_, _) =>
        {
            if (Vm is { } vm) vm.View.Snap = !vm.View.Snap;
        };
        DrawButton.Click += (_, _) =>
        {
            if (Vm is { } vm) vm.View.DrawMode = !vm.View.DrawMode;
        };
        GridButton.Click += (_, _) =>
        {
            var menu = new ContextMenu();
            foreach (var grid in PianoRollState.GridChoices)
            {
                // Header is the note fraction of a grid step in beats, e.g. a grid of 0.5 beats
                // shows 1/8.
                var straight = new MenuItem { Header = $"1/{4 / grid:0}" };
                straight.Click += (_, _) => { if (Vm is { } vm) vm.View.Grid = grid; };
                menu.Items.Add(straight);
            }
            var triplet = new MenuItem { Header = "Triplet" };
            triplet.Click += (_, _) => { if (Vm is { } vm) vm.View.Triplet = !vm.View.Triplet; };
            menu.Items.Add(triplet);

            // Under the more button when the grid button has overflowed into it.
            menu.Open(_overflow.Anchor(GridButton));
        };

        // One begun gesture per drag across any of the three boxes, so the changes a drag
        // raises through `MoveSelected` land as a single undo entry.
        Wire(BeatBox, static (vm, value) => vm.MoveSelected(value, vm.Value));
        // Beat and Value are read back from the view model, so each box changes one coordinate and
        // keeps the other two.
        Wire(ValueBox, static (vm, value) => vm.MoveSelected(vm.Beat, value));
        Wire(CurveBox, static (vm, value) => vm.MoveSelected(vm.Beat, vm.Value, value));

        // Closing the editor mid-drag ends the gesture.
        DetachedFromVisualTree += (_, _) =>
        {
            _gesture?.Dispose();
            _gesture = null;
        };
    }

    private void Wire(DragNumberBox box, Action<SessionEnvelopeViewModel, double> action)
    {
        box.DragStarted += (_, _) =>
        {
            _gesture?.Dispose();
            _gesture = Vm?.Owner.BeginGesture("Edit Clip Envelope Point");
        };
        // A drag ending without DragCompleted leaves the gesture open; detaching disposes it, and
        // a later DragStarted disposes it before beginning another.
        box.DragCompleted += (_, _) =>
        {
            _gesture?.Dispose();
            _gesture = null;
        };
        // Each nudge moves the point while the gesture is open, so every change during one drag
        // joins the same undo entry.
        box.ValueChanging += (_, e) =>
        {
            if (Vm is { } vm) action(vm, e.Value);
        };
    }

    /// <summary>Automation targets offered for the open clip's slot, one submenu per
    /// group title; picking an item retargets the envelope.</summary>
    public ContextMenu TargetMenu()
    {
        var menu = new ContextMenu();
        // Without a view model or a slot the menu is returned empty.
        if (Vm is not { Slot: { } slot } vm)
        {
            return menu;
        }

        // Choices are grouped by their first field, and each group keeps the order in which its
        // choices arrive.
        foreach (var group in vm.Owner.AutomationChoices(slot.Item1).GroupBy(static choice => choice.Item1))
        {
            var header = new MenuItem { Header = group.Key };
            foreach (var choice in group)
            {
                var item = new MenuItem { Header = choice.Item2 };
                item.Click += (_, _) => vm.ChooseTarget(choice.Item3);
                header.Items.Add(item);
            }
            menu.Items.Add(header);
        }
        return menu;
    }
}
