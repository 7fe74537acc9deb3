/*
 * Builds pieces of the track header's menus and its inline take row. The monitor row shows a check
 * when its mode is the track's current one, and clicking it calls SetMonitor. The bounce rows send
 * named commands with the track id to the track's owner. Which bounce rows appear depends on
 * whether the session is rendering and whether the track is frozen. The take row is a bordered
 * grid of three buttons bound to the take item, each registered by name in the given scope.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Engine;

namespace AlsaFen.App.Views;

public partial class TrackHeaderView : UserControl
{
    // Monitor submenu row, checked when it is the track's current mode.
    private static MenuItem MonitorItem(TrackViewModel track, string header, MonitorMode mode)
    {
        var item = new MenuItem { Header = header, Icon = track.Monitor == mode ? Icons.Check() : null };
        item.Click += (_, _) => track.SetMonitor(mode);
        return item;
    }

    // Freeze / bounce rows: enable only when something to render exists; cancel while rendering.
    private static IEnumerable<MenuItem> BounceItems(TrackViewModel track)
    {
        MenuItem RenderItem(string header, string command)
        {
            // Unfreeze and flatten stay enabled even without clips to render, since they act on
            // the frozen state; every other row needs HasClipsToRender.
            var item = new MenuItem
            {
                Header = header,
                IsEnabled = track.HasClipsToRender || command is "track.unfreeze" or "track.flatten"
            };
            // Each click sends the command with only the track id, read from the track at click
            // time.
            item.Click += (_, _) => track.Owner.Execute(command, new JsonObject { ["trackId"] = track.Id });
            return item;
        }

        // Cancel comes first while any render is running, but the normal rows still follow it.
        if (track.Owner.Session.IsTrackRendering)
        {
            var cancel = new MenuItem { Header = "Cancel Bounce / Freeze" };
            // Cancel passes null arguments, so it names no track.
            cancel.Click += (_, _) => track.Owner.Execute("track.cancelRender", null);
            yield return cancel;
        }

        // A frozen track offers only unfreeze and flatten; yield break stops the bounce and freeze
        // rows from being added.
        if (track.IsFrozen)
        {
            yield return RenderItem("Unfreeze Track", "track.unfreeze");
            yield return RenderItem("Flatten Track", "track.flatten");
            yield break;
        }

        yield return RenderItem("Bounce to New Track", "track.bounceToNewTrack");
        yield return RenderItem("Bounce in Place", "track.bounceInPlace");
        yield return RenderItem("Freeze Track", "track.freeze");
        // A disabled row with no handler that shows flatten is only offered after freezing.
        yield return new MenuItem { Header = "Flatten Track (Freeze first)", IsEnabled = false };
    }

    // Inline take row: select the take, audition it, or use the whole take.
    private static Control BuildInlineTakeRow(INameScope scope)
    {
        // The one-pixel top border splits this row from the row above it.
        var border = new Border();
        // The row height follows the take item's Height rather than being fixed.
        border.Bind(HeightProperty, new Binding("Height"));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("Nd.Brush.Border"));
        border.BorderThickness = new Thickness(0, 1, 0, 0);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(10, 3, 8, 3)
        };
        border.Child = grid;

        var select = new Button();
        grid.Children.Add(select);
        select.Classes.Add("tb");
        select.BindClass("on", new Binding("IsSelected"), null);
        // Tag is bound to the whole take item, so a click handler can read the take from the
        // sender.
        select.Bind(TagProperty, new Binding());
        select.Name = "SelectInlineTake";
        // The button is registered in the given scope so it can be found by name.
        scope.Register("SelectInlineTake", select);
        select.HorizontalAlignment = HorizontalAlignment.Stretch;
        select.HorizontalContentAlignment = HorizontalAlignment.Left;
        Hint.SetText(select, "Select this take. Drag on its waveform or notes to comp a range.");

        var label = new TextBlock();
        select.Content = label;
        Localization.SetRaw(label, true);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(TextBlock.FontSizeProperty, label.GetResourceObservable("Nd.Font.Small"));
        label.TextTrimming = TextTrimming.CharacterEllipsis;

        var audition = new Button();
        grid.Children.Add(audition);
        Grid.SetColumn(audition, 1);
        audition.Classes.Add("tb");
        audition.BindClass("on", new Binding("IsAuditioning"), null);
        audition.Name = "AuditionInlineTake";
        scope.Register("AuditionInlineTake", audition);
        audition.Bind(TagProperty, new Binding());
        // Audition and use-whole-take are disabled when IsUsable is false. The select button has
        // no such binding, so it stays clickable.
        audition.Bind(IsEnabledProperty, new Binding("IsUsable"));
        audition.Width = 24;
        audition.MinWidth = 24;
        audition.Margin = new Thickness(3, 0, 0, 0);
        Hint.SetText(audition, "Listen to this take through the channel, without changing the comp. Click again to stop. From Stop: one-shot; during playback: swap in place.");
        audition.Content = new Icon { Kind = IconKind.PlayOutline };

        var compWhole = new Button();
        grid.Children.Add(compWhole);
        Grid.SetColumn(compWhole, 2);
        compWhole.Classes.Add("tb");
        compWhole.Name = "CompWholeTake";
        scope.Register("CompWholeTake", compWhole);
        // Like the other two buttons, Tag carries the take item for whichever handler deals with
        // this click.
        compWhole.Bind(TagProperty, new Binding());
        compWhole.Bind(IsEnabledProperty, new Binding("IsUsable"));
        compWhole.Width = 24;
        compWhole.MinWidth = 24;
        compWhole.Margin = new Thickness(3, 0, 0, 0);
        Hint.SetText(compWhole, "Use the whole take in the arrangement. One Undo; originals stay archived.");
        compWhole.Content = new Icon { Kind = IconKind.Promote };

        return border;
    }
}
