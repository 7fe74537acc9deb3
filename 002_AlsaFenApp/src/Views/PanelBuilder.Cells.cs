using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.Controls;

namespace AlsaFen.App.Views;

public sealed partial class PanelBuilder
{
    // The apply handed to ShareSelection, so Select moves this panel at once.
    private Action<int>? _apply;

    /// <summary>
    /// A parameter's current value, read the way panel conditions read it: as a number, or as an
    /// on/off switch (on from 0.5).
    /// </summary>
    public readonly struct Reading(double value)
    {
        public double Value { get; } = value;
        public static implicit operator double(Reading reading) => reading.Value;
        public static implicit operator bool(Reading reading) => reading.Value >= 0.5;
    }

    /// <summary>The parameter's current value (0 when the device has no such parameter).</summary>
    public Reading Param(string id) => new(Value(id));

    /// <summary>
    /// The number a lane's or band's parameter ids carry for a 0-based tab index: tab 0 is
    /// lane 1 ("e1_steps", "attack1").
    /// </summary>
    public static string BurstLane(int index) => (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A pitch (semitones or ratio) cell: a value box, dragged or typed.</summary>
    public Control Pitch(string id, string? label = null, double width = 60) => Cell(id, ParamVariant.Box, label, width);

    /// <summary>
    /// Picks a selection from this panel (a click on a band or a tab): the panel follows at once,
    /// and other panels sharing the device's selection follow through <see cref="Selected"/>.
    /// </summary>
    public void Select(int value)
    {
        _apply?.Invoke(value);
        Selected(value);
    }

    /// <summary>A selection picked on a plot (a band clicked in the display).</summary>
    public void PlotSelect(int value) => Select(value);

    /// <summary>A short explanatory note beside a small glyph, wrapping to the section's width.</summary>
    public Control Note(Func<double, double> glyph, string text)
    {
        var mark = new Glyph(glyph, 10, 8) { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) };
        var body = new TextBlock
        {
            Text = text, FontSize = 10, TextWrapping = TextWrapping.Wrap, MaxWidth = 240,
            Classes = { "sectionTitle" }, VerticalAlignment = VerticalAlignment.Center,
        };
        return H(4, mark, body);
    }

    /// <summary>The MIDI From menu: the device's own track, then every other MIDI track.</summary>
    public void OpenMidiFromMenu(Control? anchor = null)
    {
        var menu = new ContextMenu();
        var own = new MenuItem { Header = "Own Track" };
        own.Click += (_, _) => _box.SetMidiFrom(0);
        menu.Items.Add(own);
        foreach (var (id, name) in _box.MidiFromSources)
        {
            var item = new MenuItem { Header = name };
            var source = id;
            item.Click += (_, _) => _box.SetMidiFrom(source);
            menu.Items.Add(item);
        }
        if (anchor != null) menu.Open(anchor);
        else if (_root != null) menu.Open(_root);
    }

    /// <summary>
    /// A new Mastering EQ band: the lowest free number, a flat bell at 1 kHz, then selected. Does
    /// nothing when all bands are on.
    /// </summary>
    public void AddMasteringEqBand()
    {
        int band = Enumerable.Range(1, Core.Model.MasteringEqLayout.Bands)
            .FirstOrDefault(n => Value(Core.Model.MasteringEqLayout.Param(n, "on")) < 0.5);
        if (band == 0) return;
        using (_box.BeginGesture("Add EQ Band"))
        {
            _box.Param(Core.Model.MasteringEqLayout.Param(band, "type"))?.SetValue(Core.Model.MasteringEqLayout.Bell);
            _box.Param(Core.Model.MasteringEqLayout.Param(band, "freq"))?.SetValue(1000);
            _box.Param(Core.Model.MasteringEqLayout.Param(band, "gain"))?.SetValue(0.0);
            _box.Param(Core.Model.MasteringEqLayout.Param(band, "q"))?.SetValue(1);
            // "on" last, so the band appears with its shape already set.
            _box.Param(Core.Model.MasteringEqLayout.Param(band, "on"))?.SetValue(1);
        }
        Select(band);
    }

    /// <summary>A large knob, dimmed as an overlay when it edits a band that is not active now.</summary>
    public Control Large(string id, string? label, double width, bool overlay) => Overlaid(Large(id, label, width), overlay);

    /// <summary>A knob, dimmed as an overlay when it edits a band that is not active now.</summary>
    public Control Knob(string id, string? label, double width, bool overlay) => Overlaid(Knob(id, label, width), overlay);

    private static Control Overlaid(Control cell, bool overlay)
    {
        if (overlay) cell.Opacity = 0.45;
        return cell;
    }
}
