/*
 * Builds the right-click menus for a track header: a full per-track context menu and a small
 * monitor-mode menu. BuildTrackMenu reads the track view model once, at build time, to decide
 * which items appear, which are enabled and which carry a check icon. Each item's Click then calls
 * the track or its owner, often running a named command with a JSON payload. As a result, a built
 * menu shows the track as it was when created. The Delete item is made early but placed last,
 * after a separator.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.Controls;
using AlsaFen.App.ViewModels;
using AlsaFen.Engine;

namespace AlsaFen.App.Views;

public partial class TrackHeaderView : UserControl
{
/// The context menu for this track's header as a fresh instance, or null when the
/// context carries no track. Opening it selects the track as a header click would.
public ContextMenu? BuildTrackMenu()
{
TrackViewModel? track = Track;
// A view model that is not a real track gives no menu, so callers must handle null.
if (track is null || !track.IsTrack) return null;

// A plain click is simulated only for an unselected track, so actions on the selection include it.
// An already selected track keeps any multi-selection, which the Delete label below counts.
if (!track.IsSelected) track.Click(false, false);

MenuItem colors = new() { Header = "Color" };
foreach (string color in AlsaFen.Core.Model.TrackColors.Palette)
{
MenuItem colorItem = new()
{
Header = color,
Icon = new Border
{
Width = 14,
Height = 14,
Background = new SolidColorBrush(Avalonia.Media.Color.Parse(color))
},
};
// Each handler captures its own loop's color, so every item sets its own palette entry.
colorItem.Click += (_, _) => track.SetColor(color);
colors.Items.Add(colorItem);
}

MenuItem rename, autoname, duplicate, delete;
ContextMenu menu = new()
{
Items =
{
(rename = new MenuItem { Header = "Rename" }),
(autoname = new MenuItem { Header = "Auto-Name by Content" }),
colors
}
};

rename.Click += (_, _) => BeginRename();
autoname.Click += (_, _) => track.Owner.AutoNameTrackByContentAsync(track.Id);
// With two or more selected tracks this reads "Delete Selected Tracks", otherwise "Delete". It is
// appended only at the very end of the menu.
delete = new MenuItem { Name = "DeleteTracks", Header = track.Owner.SelectedTrackIds.Count > 1 ? "Delete Selected Tracks" : "Delete" };
delete.Click += (_, _) => track.Delete();
menu.Items.Add(duplicate = new MenuItem { Header = "Duplicate Track" });
duplicate.Click += (_, _) => track.Owner.Execute("track.duplicate",
new JsonObject { ["trackId"] = track.Id });
menu.Items.Add(new MenuItem
{
Header = "Build Smart Macros for Track",
IsEnabled = !track.IsFrozen,
}.Also(item => item.Click += (_, _) => track.Owner.BuildSmartMacros(track.Id, null)));
// Save this track as a template, or insert one.
menu.Items.Add(TemplateMenus.SaveTracks(track.Owner, track.Id, TopLevel.GetTopLevel(this) as Window));
menu.Items.Add(TemplateMenus.Insert(track.Owner, track.Select));
// Takes: capture the current arrangement as a take, and show the take lanes.
if (track.HasClips)
{
menu.Items.Add(new MenuItem
{
Header = "Capture Current as Take",
IsEnabled = track.HasClipsToRender && !track.IsFrozen
&& !track.Owner.Session.GetTransportState().Recording,
}.Also(item => item.Click += (_, _) =>
{
// Only when the capture command returns an "id" are the take lanes expanded and the new take
// selected. A null result or a missing id changes nothing in the view.
if (track.Owner.Execute("takes.capture",
new JsonObject { ["trackId"] = track.Id })?["id"] is { } id)
{
track.SetTakeLanesExpanded(true);
track.SelectInlineTake(id.GetValue<ulong>());
}
}));
menu.Items.Add(new MenuItem
{
Header = "Show / Hide Take Lanes",
Icon = track.TakeLanesExpanded ? Icons.Check() : null,
}.Also(item => item.Click += (_, _) => track.ToggleTakeLanes()));
menu.Items.Add(new MenuItem { Header = "Take Lanes / Comping" }
.Also(item => item.Click += (_, _) =>
{
if (TopLevel.GetTopLevel(this) is Window owner) TakeLanesWindow.ShowFor(owner, track.Owner, track.Id);
}));
menu.Items.Add(TrackStateMenus.Alternatives(track, TopLevel.GetTopLevel(this) as Window));
if (track.Owner.TrackHasAudioClips(track.Id))
{
menu.Items.Add(new MenuItem
{
Name = "MatchClipLevels",
Header = "Match Clip Levels (RMS)",
IsEnabled = track.Owner.CanEditAudio && !track.IsFrozen,
}.Also(item => item.Click += (_, _) => track.Owner.MatchClipLevelsOnTrackAsync(track.Id)));
}
}
// Visibility items, then Equalize Track Heights.
foreach (Control item in TrackStateMenus.VisibilityItems(track, TopLevel.GetTopLevel(this) as Window))
menu.Items.Add(item);
menu.Items.Add(new MenuItem { Name = "EqualizeTrackHeights", Header = "Equalize Track Heights" }
.Also(item => item.Click += (_, _) => track.Owner.EqualizeTrackHeights()));
// Each tuple pairs a label with the type string sent as the "type" field of track.create. The
// click selects this track before creating the new one.
foreach ((string label, string type) in new[] {
("Create MIDI Track", "midi"),
("Create Audio Track", "audio"),
("Create Return Track", "return"),
("Create Group Track", "group")})
{
MenuItem item = new() { Header = label };
item.Click += (_, _) =>
{
track.Select();
track.Owner.Execute("track.create", new JsonObject { ["type"] = type });
};
menu.Items.Add(item);
}
if (track.IsMidi) menu.Items.Add(TuningMenu.Retune(track.Owner, track.Id));
// Recording — where this track records from, and whether it monitors.
if (track.HasClips)
{
menu.Items.Add(new Separator());
menu.Items.Add(new MenuItem { Header = track.IsMidi ? "MIDI Input" : "Recording Input / Monitor" }
.Also(item =>
{
// The input menu is built in a temporary ItemsControl, and its children are moved here. They are
// copied to an array and the source is cleared first, because an Avalonia control can have only
// one logical parent.
ItemsControl inputs = RecordingInputButton.BuildMenu(track, track.AvailableInputs, null);
object[] children = inputs.Items.Cast<object>().ToArray();
inputs.Items.Clear();
foreach (object child in children)
{
item.Items.Add(child);
}
}));
}
// Render items for this track's content.
if (track.HasClips)
{
menu.Items.Add(new Separator());
foreach (MenuItem item in BounceItems(track)) menu.Items.Add(item);
}
menu.Items.Add(ExplainItem(track));
menu.Items.Add(new Separator());
MenuItem output;
menu.Items.Add(output = new MenuItem { Header = "Output" });
// One item per output choice, with the check icon on the chosen one. A click sets that choice's
// value string.
foreach ((string label, string value, bool chosen) in track.OutputChoices())
{
MenuItem item = new()
{
Header = label,
Icon = chosen ? Icons.Check() : null
};
item.Click += (_, _) => track.SetOutput(value);
output.Items.Add(item);
}
// Group Tracks is offered for every non-return track, and Ungroup only for group tracks. Their
// shortcuts differ only by Shift.
if (!track.IsReturn)
menu.Items.Add(new MenuItem
{
Header = "Group Tracks",
InputGesture = new KeyGesture(Key.J, CommandKey)
}.Also(item => item.Click += (_, _) => track.GroupSelection()));
if (track.IsGroup)
menu.Items.Add(new MenuItem
{
Header = "Ungroup Tracks",
InputGesture = new KeyGesture(Key.J, CommandKey | KeyModifiers.Shift)
}.Also(item => item.Click += (_, _) => track.Ungroup()));
if (track.IsReturn)
{
menu.Items.Add(new MenuItem
{
Header = "Sends Pre-Fader",
Icon = track.PreFader ? Icons.Check() : null
}.Also(item => item.Click += (_, _) => track.TogglePreFader()));
}
// Manual note entry, seeded with this track and the playhead.
menu.Items.Add(new MenuItem { Header = "Add Note Here…", Name = "TrackAddNote" }
.Also(item => item.Click += (_, _) =>
{
// When the view is not hosted in a Window, this click does nothing. The note is seeded with the
// transport's current beat.
if (TopLevel.GetTopLevel(this) is Window owner)
NotesWindow.AddHereAsync(owner, track.Owner, track.Owner.Session.GetTransportState().Beat, track.Id);
}));
menu.Items.Add(new Separator());
menu.Items.Add(delete);
return menu;
}

/// Monitor-mode menu: always in, auto (while armed), off; the current mode is checked.
public static ContextMenu BuildMonitorMenu(TrackViewModel track)
{
// Three fixed modes, with the check icon on the one equal to track.Monitor when the menu is built.
return new ContextMenu
{
Items =
{
Item(track, MonitorMode.Always, "In (Всегда слышать вход / Always In)"),
Item(track, MonitorMode.Auto, "Auto (Слышать при записи / Arm)"),
Item(track, MonitorMode.Off, "Off (Мониторинг выключен / Off)")
}
};

MenuItem Item(TrackViewModel t, MonitorMode mode, string label)
{
MenuItem item = new()
{
Header = label,
Icon = t.Monitor == mode ? Icons.Check() : null
};
// Each handler captures its own mode, so a click sets exactly that mode on the track passed in.
item.Click += (_, _) => t.SetMonitor(mode);
return item;
}
}
}
