/*
 * Builds a flyout for the mix-space window that lists sharp azimuth turns reported by the view
 * model's "mixspace.jumps" command and offers to smooth them, plus static helpers that lay out
 * labeled and wrapping rows. ShowJumps sends the group's track ids (or no ids when the group is
 * empty) to the view model. It reports a failed or empty result through _note and UpdateStatus and
 * returns null; otherwise it shows the flyout at the anchor. The Smooth button reuses the same
 * arguments, then hides the flyout and calls Refresh.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using System.Linq;
using System.Text.Json.Nodes;

namespace AlsaFen.App.Views;

public sealed partial class MixSpaceWindow : Window
{
    /// <summary>Lists the sudden turns in the group's (or every track's) azimuth automation, with a button that
    /// smooths them all in one undo step.</summary>
    internal Flyout? ShowJumps(Control anchor)
    {
        var args = View.Group.Count > 0
            ? new JsonObject { ["trackIds"] = new JsonArray(View.Group.Select(i => (JsonNode)i).ToArray()) }
            : new JsonObject();
        // A copy is passed here so the original args object can still be sent with the later
        // smoothJumps call.
        if (_vm.Execute("mixspace.jumps", (JsonObject)args.DeepClone())?["jumps"] is not JsonArray jumps)
        {
            _note = _vm.InfoText;
            UpdateStatus();
            return null;
        }
        if (jumps.Count == 0)
        {
            _note = "No jumps: every movement turns 90° or less in a beat.";
            UpdateStatus();
            return null;
        }

        var list = new StackPanel { Name = "MixSpaceJumpList", Spacing = 2 };
        // Only the first 30 jumps are listed; beats are shown one-based, so a jump from beat 0 to
        // 0.5 reads "from beat 1 to 1.5".
        foreach (var j in jumps.OfType<JsonObject>().Take(30))
            list.Children.Add(new TextBlock
            {
                FontSize = 10,
                Text = $"{(string?)j["track"]}: {(double)j["degrees"]!:0}° from beat {(double)j["from"]! + 1:0.##} to {(double)j["to"]! + 1:0.##}",
            });
        // With 45 jumps, this adds "and 15 more".
        if (jumps.Count > 30)
            list.Children.Add(new TextBlock { FontSize = 10, Text = $"and {jumps.Count - 30} more" });

        var smooth = new Button { Content = "Smooth", Height = 22, Name = "MixSpaceSmoothJumps", HorizontalContentAlignment = HorizontalAlignment.Center };
        smooth.Classes.Add("liveTab");
        Hint.SetText(smooth, "Stretch each turn to a beat where the keyframes around it leave room, else ease it in and out. One Undo step.");

        var flyout = new Flyout
        {
            Content = new StackPanel { Spacing = 6, Margin = new Thickness(8), Children = { list, smooth } },
        };
        smooth.Click += (_, _) =>
        {
            var smoothed = _vm.Execute("mixspace.smoothJumps", args)?["smoothed"];
            // Shows the returned count when present, otherwise the view model's info text.
            _note = smoothed != null ? $"{(int)smoothed} jumps smoothed." : _vm.InfoText;
            flyout.Hide();
            Refresh();
        };
        flyout.ShowAt(anchor);
        return flyout;
    }

    static readonly string[] NumberParams = { "azimuth", "distance", "height", "width" };

    /// <summary>
    /// Converts each id to a JSON number node, as ShowJumps does inline.
    /// </summary>
    internal static JsonArray TrackIdArray(IEnumerable<ulong> ids) =>
        new(ids.Select(i => (JsonNode)i).ToArray());

    /// <summary>A fixed-width label beside its field.</summary>
    internal static Control LabeledRow(string label, Control box)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The fixed 90-unit width keeps fields lined up across stacked rows.
        row.Children.Add(new TextBlock { Text = label, Width = 90, FontSize = 10, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(box);
        return row;
    }

    /// <summary>A wrapping row of controls, each centered on the line.</summary>
    internal static WrapPanel ControlRow(string name, params Control[] controls)
    {
        var panel = new WrapPanel { Name = name, ItemSpacing = 6, LineSpacing = 4 };
        foreach (var control in controls)
        {
            // This overwrites any vertical alignment the caller set on the control.
            control.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(control);
        }
        return panel;
    }
}
