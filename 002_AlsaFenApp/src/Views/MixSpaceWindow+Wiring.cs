/*
 * Connects the mix space window's toolbar controls to the view model and the canvas view. Scene
 * import and export open storage pickers and pass the chosen local path to a view-model command.
 * Select By and Align build context menus on demand from current session data. Most checkbox
 * handlers copy their checked state into a View property, then call InvalidateVisual or Refresh to
 * redraw. Command results become a status note in _note, which Refresh or UpdateStatus then shows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Views;

public sealed partial class MixSpaceWindow
{
	// --- wiring ----------------------------------------------------------

	// The controls the handlers below read; the constructor builds them.
	private static readonly FilePickerFileType SceneFiles = new("Mix Space scenes") { Patterns = new[] { "*.gasscene" } };
	/// <summary>
	/// OnRoomChanged indexes this array by the room combo's SelectedIndex, so the combo's entries
	/// must line up with these preset ids in the same order.
	/// </summary>
	private static readonly string[] rooms = { "dry", "club", "hall", "cathedral", "plate" };
	/// <summary>
	/// OnFilterChanged indexes this array by the filter combo's SelectedIndex, and a null entry
	/// leaves View.Filter unset.
	/// </summary>
	private readonly string?[] filters;
	private readonly Button selectBy, align, layouts, jumps;
	private readonly ToggleButton soloGroup;
	private readonly ComboBox room, filter;
	private readonly CheckBox allPaths, relations, graph, lockScene, hearMasked, above, levels, sounds, grid, guides, keys, energy, masking, magnet;

	private async void OnExportScenesClick(object? s, RoutedEventArgs e) => await ExportScenesAsync();

	private async void OnImportScenesClick(object? s, RoutedEventArgs e) => await ImportScenesAsync();

	private async Task ImportScenesAsync()
	{
		var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
		{
			Title = "Import Mix Space Scenes",
			AllowMultiple = false,
			FileTypeFilter = new[] { SceneFiles },
		});
		// A cancelled picker returns an empty list, and a file with no local path gives null;
		// either way the method returns without running a command.
		var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
		if (path is null) return;
		var result = _vm.Execute("mixspace.importScenes", new JsonObject { ["path"] = path });
		// The note counts the result's "scenes" array, for example 1 gives "Imported 1 scene." and
		// 3 gives "Imported 3 scenes."; a null result or one without that array falls back to the
		// view model's InfoText.
		_note = (result?["scenes"] as JsonArray) is { } imported
			? $"Imported {imported.Count} scene{(imported.Count == 1 ? "" : "s")}."
			: _vm.InfoText;
		Refresh();
	}

	private async Task ExportScenesAsync()
	{
		// This guard runs before any dialog opens, and it calls UpdateStatus directly because no
		// Refresh follows.
		if (_vm.Session.MixSpaceScenes.Count == 0) { _note = "Save a scene first."; UpdateStatus(); return; }
		var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
		{
			Title = "Export Mix Space Scenes",
			SuggestedFileName = _vm.Session.ProjectName + ".gasscene",
			DefaultExtension = ".gasscene",
			FileTypeChoices = new[] { SceneFiles },
		});
		// A cancelled save dialog gives a null file; the export command's result is not read, and
		// no note is set here.
		var path = file?.TryGetLocalPath();
		if (path is null) return;
		_vm.Execute("mixspace.exportScenes", new JsonObject { ["path"] = path });
	}

	private void ShowSelectBy(Control selectBy)
	{
		// The role submenu lists only roles that at least one mix space track has; if none match,
		// the list is empty and "By Role" is disabled.
		var roles = AutoMixRoles.All.Where(role => _vm.Session.MixSpaceTracks.Any(t
			=> _vm.Session.MixSpaceRole(t.Id) == role)).Select(role =>
		{
			var item = new MenuItem
			{
				Header = AutoMixRoles.Name(role),
				Name = "MixSpaceSelectRole:" + AutoMixRoles.Id(role),
			};
			// Each handler captures its role and passes GroupTracksOf a JSON filter keyed by the
			// role id, plus the role name as a label.
			item.Click += (_, _) => GroupTracksOf(_vm, new JsonObject { ["role"] = AutoMixRoles.Id(role) },
				AutoMixRoles.Name(role));
			return (object)item;
		}).ToList();
		// One plane item per entry in PlaneNames; its index is sent as "plane", and this submenu
		// is never disabled.
		var planes = Enumerable.Range(0, MixSpaceLayout.PlaneNames.Length).Select(i =>
		{
			var item = new MenuItem
			{
				Header = MixSpaceLayout.PlaneNames[i],
				Name = $"MixSpaceSelectPlane:{i}",
			};
			item.Click += (_, _) => GroupTracksOf(_vm, new JsonObject { ["plane"] = i },
				MixSpaceLayout.PlaneNames[i]);
			return (object)item;
		}).ToList();
		var colours = _vm.Session.MixSpaceColors.Select((color, i) =>
		{
			// A colour string that Color.TryParse rejects leaves the swatch with a null
			// background, but the menu item is still offered.
			var swatch = new Border
			{
				Width = 12,
				Height = 12,
				CornerRadius = new CornerRadius(2),
				Background = Color.TryParse(color, out var c) ? new SolidColorBrush(c) : null,
			};
			var item = new MenuItem
			{
				Header = color,
				Icon = swatch,
				Name = $"MixSpaceSelectColor:{i}",
			};
			// The item name uses the list index, while the selection filter sends the colour
			// string itself.
			item.Click += (_, _) => GroupTracksOf(_vm, new JsonObject { ["color"] = color }, "colour " + color);
			return (object)item;
		}).ToList();
		var groups = _vm.Session.MixSpaceGroups.Select(g =>
		{
			var item = new MenuItem { Header = g.Name, Name = $"MixSpaceSelectGroup:{g.Id}" };
			item.Click += (_, _) => GroupTracksOf(_vm, new JsonObject { ["groupId"] = g.Id }, "in " + g.Name);
			return (object)item;
		}).ToList();
		// The All, None and Invert items get their shortcut text from CommandItem, with Cmd on
		// macOS and Ctrl elsewhere.
		var menu = new ContextMenu { ItemsSource = new object[]
		{
			CommandItem("All", "MixSpaceSelectAll",
				OperatingSystem.IsMacOS() ? "Cmd+A" : "Ctrl+A", View.SelectAllGroup),
			CommandItem("None", "MixSpaceSelectNone", "Escape", ClearGroup),
			CommandItem("Invert", "MixSpaceSelectInvert",
				OperatingSystem.IsMacOS() ? "Cmd+I" : "Ctrl+I", View.InvertGroup),
			new Separator(),
			new MenuItem { Header = "By Role", ItemsSource = roles, IsEnabled = roles.Count > 0 },
			new MenuItem { Header = "By Plane", ItemsSource = planes },
			new MenuItem { Header = "By Colour", ItemsSource = colours, IsEnabled = colours.Count > 0 },
			new MenuItem { Header = "By Group", ItemsSource = groups, IsEnabled = groups.Count > 0 },
		} };
		menu.Open(selectBy);
	}

	private void ShowAlignMenu(Control align)
	{
		// Alignment needs both a selected track, used as the reference, and a non-empty group; if
		// either is missing, only a hint is shown.
		if (_vm.Session.SelectedTrackId is not { } reference || View.Group.Count == 0)
		{
			_note = "Make a group, then select the track to line it up with.";
			UpdateStatus();
			return;
		}
		// If the reference id matches no track in the project, the headers use a generic phrase
		// instead of a name.
		var name = _vm.Session.Project.FindTrack(reference)?.Name ?? "the selected track";
		// Each pair holds the axis id sent as "axis" and the label used in the menu header.
		var items = new[]
		{
			("azimuth", "Azimuth"),
			("distance", "Distance"),
			("height", "Height"),
			("width", "Width"),
		}.Select(x =>
		{
			var item = new MenuItem
			{
				Header = x.Item2 + " of " + name,
				Name = "MixSpaceAlign:" + x.Item1,
			};
			item.Click += (_, _) =>
			{
				var result = _vm.Execute("mixspace.align", new JsonObject
				{
					["trackIds"] = TrackIdArray(View.Group),
					["referenceId"] = reference,
					["axis"] = x.Item1,
				});
				// A null result means the command failed and its message is in _vm.InfoText;
				// otherwise "tracks" is read as the count of tracks that were moved.
				_note = result is null
					? _vm.InfoText
					: $"{(int)result["tracks"]!} tracks lined up on {x.Item1}.";
				Refresh();
			};
			return (object)item;
		}).ToList();
		new ContextMenu { ItemsSource = items }.Open(align);
	}

	private void OnAllPathsClick(object? s, RoutedEventArgs e)
	{
		View.ShowAllPaths = allPaths.IsChecked == true;
		View.InvalidateVisual();
	}

	private void OnSoloGroupClick(object? s, RoutedEventArgs e)
	{
		// Unchecking sends an empty id list, which clears the solo area. Checking sends the group,
		// or the selected track if there is no group.
		var ids = soloGroup.IsChecked == true ? GroupOrSelected(_vm) : new List<ulong>();
		_vm.Execute("mixspace.soloArea", new JsonObject { ["trackIds"] = TrackIdArray(ids) });
		// If the toggle was checked with nothing to solo, the command has already run with an
		// empty list; the toggle is then unchecked so it matches that state.
		if (soloGroup.IsChecked == true && ids.Count == 0)
		{
			soloGroup.IsChecked = false;
			_note = "Choose the tracks first: a group, or a selected track.";
			UpdateStatus();
		}
	}

	private void OnRelationsClick(object? s, RoutedEventArgs e)
	{
		View.ShowRelations = relations.IsChecked == true;
		View.InvalidateVisual();
	}

	private void OnGraphClick(object? s, RoutedEventArgs e)
	{
		// This toggle shows or hides the MotionGraph control instead of setting a View flag.
		MotionGraph.IsVisible = graph.IsChecked == true;
		MotionGraph.InvalidateVisual();
	}

	private void OnLayoutsClick(object? s, RoutedEventArgs e) => ShowLayouts(layouts);

	private void OnJumpsClick(object? s, RoutedEventArgs e) => ShowJumps(jumps);

	private void OnLockSceneClick(object? s, RoutedEventArgs e)
	{
		// Lock and hear-masked only set a View flag and do not trigger a redraw here.
		View.SceneLocked = lockScene.IsChecked == true;
	}

	private void OnHearMaskedClick(object? s, RoutedEventArgs e)
	{
		View.HearMasked = hearMasked.IsChecked == true;
	}

	private void OnAboveClick(object? s, RoutedEventArgs e)
	{
		// Switching the camera to the top view needs a full Refresh, not only a repaint.
		View.TopView = above.IsChecked == true;
		Refresh();
	}

	private void OnLevelsClick(object? s, RoutedEventArgs e)
	{
		View.ShowLevels = levels.IsChecked == true;
		Refresh();
	}

	private void OnRoomChanged(object? s, SelectionChangedEventArgs e)
	{
		if (room.SelectedIndex < 0) return; // our own reset, below
		// A non-null command result gives a note naming the chosen preset's display text; a null
		// result shows the view model's InfoText.
		_note = _vm.Execute("mixspace.roomPreset",
			new JsonObject { ["preset"] = rooms[room.SelectedIndex] }) is not null
			? $"Room: {room.SelectedItem}."
			: _vm.InfoText;
		// Clearing the selection lets the same preset be picked again, and the SelectionChanged it
		// raises is absorbed by the early return above.
		room.SelectedIndex = -1; // a preset, not a setting
		Refresh();
	}

	private void OnSoundsClick(object? s, RoutedEventArgs e)
	{
		_soundPanel.IsVisible = sounds.IsChecked == true;
		ShowSoundList(true);
	}

	private void OnFilterChanged(object? s, SelectionChangedEventArgs e)
	{
		// With no selection, the index is -1 and the filter is cleared to null.
		View.Filter = filter.SelectedIndex >= 0 ? filters[filter.SelectedIndex] : null;
		Refresh();
	}

	private void OnGridClick(object? s, RoutedEventArgs e)
	{
		View.ShowGrid = grid.IsChecked == true;
		Refresh();
	}

	/// <summary>
	/// Guides and Magnet only set their View flag, with no Refresh.
	/// </summary>
	private void OnGuidesClick(object? s, RoutedEventArgs e) => View.Guides = guides.IsChecked == true;

	private void OnKeysClick(object? s, RoutedEventArgs e)
	{
		_keyTable.IsVisible = keys.IsChecked == true;
		ShowKeyTable(false);
	}

	private void OnEnergyClick(object? s, RoutedEventArgs e)
	{
		View.ShowEnergy = energy.IsChecked == true;
		Refresh();
	}

	private void OnMaskingClick(object? s, RoutedEventArgs e)
	{
		View.ShowMasking = masking.IsChecked == true;
		Refresh();
	}

	private void OnMagnetClick(object? s, RoutedEventArgs e) => View.Magnet = magnet.IsChecked == true;
}
