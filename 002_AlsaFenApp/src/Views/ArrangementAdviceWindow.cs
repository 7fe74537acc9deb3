/*
 * Shows the session's arrangement advice as clickable cards in a window and keeps an
 * energy-profile combo box in step with the session. ShowFor opens at most one advisor per owner
 * and view model. Refresh rebuilds the advice list, the cards and the status line from the view
 * model each time it runs. A left click on a card moves the transport to that advice's beat, and a
 * card whose advice carries a fix gets a button that hands the advice to the view model to apply.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Runtime.CompilerServices;


using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

/// <summary>The Advisor panel: a window that advises on the arrangement's shape as the
/// song takes form. It lists the view model's advice for the session; clicking a row
/// locates its bar, and an advice row with a fix applies it as one Undo step.</summary>
public sealed partial class ArrangementAdviceWindow : Window {
    /// <summary>
    /// Combo box item wrapping an optional genre; a null genre displays as "Off", and record
    /// equality lets Refresh match the item by genre.
    /// </summary>
    private sealed record ProfileChoice(ArrangeGenre? Genre) {
        public override string ToString() => Genre is { } g ? AutoArranger.GenreName(g) : "Off";
    }

    private readonly MainViewModel _vm;
    private readonly ComboBox _profile;
    private readonly StackPanel _rows;
    private readonly TextBlock _status;
    /// <summary>
    /// True only while Refresh runs, and reset in the finally block even if Refresh throws.
    /// </summary>
    private bool _refreshing;
    public IReadOnlyList<ArrangementAdvice> Advice { get; private set; } = [];

    /// <summary>
    /// If the owner already has an advisor window for this same view model, that window is
    /// activated and returned instead of opening a second one.
    /// </summary>
    public static ArrangementAdviceWindow ShowFor(Window owner, MainViewModel vm) {
        if (owner.OwnedWindows.OfType<ArrangementAdviceWindow>().FirstOrDefault(w => w._vm == vm) is { } open) {
            open.Activate();
            return open;
        }
        var window = new ArrangementAdviceWindow(vm);
        window.Show(owner);
        return window;
    }

    public void Refresh() {
        _refreshing = true;
        try {
            var profile = _vm.Session.EnergyProfile;
            // First throws if no combo item has the session's profile, so the items must cover
            // every profile value, including null.
            _profile.SelectedItem = _profile.ItemsSource!.Cast<ProfileChoice>()
                .First(c => c.Genre == profile);
            Advice = _vm.ArrangementAdvice();
            // Cards are rebuilt from scratch on every refresh rather than updated in place.
            _rows.Children.Clear();
            foreach (var advice in Advice) _rows.Children.Add(Row(advice));
            var sections = _vm.Session.Project.Markers.Count(m => m.IsSection);
            // With no section markers this shows a hint; with sections but no advice it says the
            // form holds; with, say, 3 advice and no profile it shows the count plus the prompt to
            // choose a profile.
            _status.Text = sections == 0
                ? "No sections yet: drag sections in the marker lane or insert a song structure (Create → Song Structure)."
                : Advice.Count == 0
                    ? "Nothing to advise: the form holds" + (profile is null
                        ? ". Choose an energy profile to compare the sections with a genre." : " against the profile.")
                    : $"{Advice.Count} advice · click a row to go to its bar · Fix is one Undo step" +
                      (profile is null ? " · choose an energy profile to compare with a genre" : "");
        } finally { _refreshing = false; }
    }

    private Control Row(ArrangementAdvice advice) {
        var text = new TextBlock {
            Text = advice.Text,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var row = new DockPanel {
            Name = "AdviceRow",
            Background = Brushes.Transparent,
            Tag = advice,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        if (advice.Fix is { } fix) {
            var fixButton = new Button {
                Name = "AdviceFix",
                Content = fix.Label,
                Classes = { "tb" },
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = advice,
            };
            ToolTip.SetTip(fixButton, $"Fix: {fix.Label} (one Undo step)");
            fixButton.Click += (_, e) => {
                // Marks the click handled so it does not bubble further once the fix is applied.
                e.Handled = true;
                _vm.ApplyAdvice(advice);
            };
            DockPanel.SetDock(fixButton, Dock.Right);
            row.Children.Add(fixButton);
        }
        row.Children.Add(text);
        row.PointerPressed += (_, e) => {
            // Only a left-button press locates; other buttons do nothing.
            if (e.GetCurrentPoint(row).Properties.IsLeftButtonPressed) Locate(advice);
        };
        var card = new Border {
            Padding = new Thickness(8, 5),
            CornerRadius = new CornerRadius(3),
            Child = row,
        };
        // Bound as a resource observable so the card background follows changes to that brush
        // resource.
        card.Bind(Border.BackgroundProperty, this.GetResourceObservable("Nd.Brush.Field"));
        return card;
    }

    /// <summary>
    /// Sends the advice's beat to the transport.locate command as a JSON argument.
    /// </summary>
    public void Locate(ArrangementAdvice advice) =>
        _vm.Execute("transport.locate", new JsonObject { ["beat"] = advice.Beat });

    /// <summary>
    /// Event handler that simply reruns Refresh for whatever event it is attached to.
    /// </summary>
    private void Changed(object? sender, EventArgs e) => Refresh();
}
