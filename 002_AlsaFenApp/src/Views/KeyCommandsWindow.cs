/*
 * Shows every key command grouped by category, filters the list by the search box, and lets the
 * user record, clear or reset each command's shortcut. Fill rebuilds the whole list from the view
 * model, calling Row for each command. A shortcut button calls Record, which stores the command id
 * in _recording. A tunnelled KeyDown handler then routes the next key press through HandleKey,
 * which assigns the gesture, saves the settings and rebuilds the list. ShowFor keeps at most one
 * window open through the static _open.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.Controls;

namespace AlsaFen.App.Views;

public sealed class KeyCommandsWindow : Window
{
	/// <summary>
	/// The single open instance; the Closed handler set in ShowFor clears it.
	/// </summary>
	private static KeyCommandsWindow? _open;

	private readonly MainViewModel _vm;
	private readonly StackPanel _list;
	private readonly TextBox _search;
	private readonly TextBlock _status;
	/// <summary>
	/// Id of the command waiting for a key press, or null when nothing is being recorded; Row reads
	/// it to draw the highlighted row.
	/// </summary>
	private string? _recording;

	public KeyCommandsWindow(MainViewModel vm)
	{
		_vm = vm;

		Classes.Add("settings");
		Title = "Key Commands";
		Width = 520; Height = 600;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		ShowInTaskbar = false;
		// Bound to a resource observable rather than set once, so the background follows resource
		// changes.
		Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

		_list = new StackPanel { Spacing = 1 };

		_search = new TextBox
		{
			PlaceholderText = "Search commands or keys",
		};

		_status = new TextBlock { TextWrapping = TextWrapping.Wrap, MinHeight = 16 };
		_status.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("Nd.Brush.TextDim"));

		var reset = new Button { Content = "Reset All", MinWidth = 90 };
		reset.Click += (_, _) =>
		{
			_vm.Execute("keycommands.resetAll");
			_status.Text = "All key commands are back to their defaults.";
			// The rows show custom state and shortcut text, so the list is rebuilt after the
			// reset.
			Fill();
		};
		var close = new Button { Content = "Close", MinWidth = 90, IsCancel = true };
		close.Click += (_, _) => Close();

		// Every edit of the search text rebuilds the whole list.
		_search.TextChanged += (_, _) => Fill();

		var footer = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
			Margin = new Avalonia.Thickness(0, 8, 0, 0),
		};
		footer.Children.Add(_status);
		Grid.SetColumn(reset, 1);
		Grid.SetColumn(close, 2);
		reset.Margin = new Avalonia.Thickness(8, 0);
		footer.Children.Add(reset);
		footer.Children.Add(close);

		var root = new DockPanel { Margin = new Avalonia.Thickness(14) };
		DockPanel.SetDock(_search, Dock.Top);
		DockPanel.SetDock(footer, Dock.Bottom);
		_search.Margin = new Avalonia.Thickness(0, 0, 0, 8);
		root.Children.Add(_search);
		root.Children.Add(footer);
		// Added last, so the DockPanel lets it fill the space between the search box and the
		// footer.
		root.Children.Add(new ScrollViewer { Content = _list });

		Content = root;
		// Tunnel routing lets the window see keys before the focused search box or button; while
		// recording, the key is marked handled and never reaches them.
		AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);

		Fill();
	}

	public static KeyCommandsWindow ShowFor(Window owner, MainViewModel vm)
	{
		// A second call only activates the existing window and returns it; the owner and vm passed
		// in are ignored.
		if (_open is { } open)
		{
			open.Activate();
			return open;
		}

		var window = new KeyCommandsWindow(vm);
		_open = window;
		window.Closed += (_, _) => _open = null;

		window.Show(owner);
		return window;
	}

	// ---- recording ----------------------------------------------------------

	/// <summary>The status line text.</summary>
	public string StatusText => _status.Text ?? "";

	public string? Recording => _recording;

	/// <summary>Puts the named command in record mode — the next key combination is its shortcut.</summary>
	public void Record(string id)
	{
		_recording = id;
		// If Find returns null, the quotes enclose an empty name.
		_status.Text = "Press the keys for “" + _vm.KeyCommands.Find(id)?.Name + "”. Esc cancels.";
		Fill();
	}

	/// <summary>Feeds a key press to the window, exactly as the OS would.</summary>
	public bool HandleKey(Key key, KeyModifiers modifiers)
	{
		// Returning false leaves the key event unhandled, so normal typing and navigation work.
		if (_recording is not { } id)
			return false;

		// Only a bare Escape cancels; Escape with a modifier goes on to be recorded as a gesture.
		if (key == Key.Escape && modifiers == KeyModifiers.None)
		{
			_recording = null;
			_status.Text = "";
			Fill();
			return true;
		}

		var gesture = AlsaFen.App.Infrastructure.KeyCommands.FromKey(key, modifiers);
		if (gesture is null)
			return true; // a bare modifier — keep waiting for the rest of the chord

		// Assign returns the entries that lost this gesture, and the status line lists them after
		// "removed from".
		var removed = _vm.KeyCommands.Assign(id, gesture);
		// Each change is saved at once, not when the window closes.
		_vm.SaveSettings();

		_recording = null;
		_status.Text = AlsaFen.App.Infrastructure.KeyCommands.Display(gesture) + " → " + _vm.KeyCommands.Find(id)?.Name +
			(removed.Count > 0 ? " (removed from " + string.Join(", ", removed) + ")" : "");
		Fill();
		return true;
	}

	private void OnKeyDown(object? sender, KeyEventArgs e)
	{
		if (HandleKey(e.Key, e.KeyModifiers))
			e.Handled = true;
	}

	// ---- list ---------------------------------------------------------------

	private void Fill()
	{
		_list.Children.Clear();

		// The filter is trimmed, so "  save " matches like "save"; an empty filter keeps every
		// command.
		var filter = _search.Text?.Trim() ?? "";
		var keys = _vm.KeyCommands;

		// GroupBy keeps the order in which categories and commands first appear in All.
		foreach (var group in keys.All.GroupBy(c => c.Category))
		{
			var rows = group.Where(c =>
				filter.Length == 0 ||
				c.Id.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
				c.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
				c.Category.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
				AlsaFen.App.Infrastructure.KeyCommands.Display(keys.GestureText(c.Id)).Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();

			// A category with no matching commands gets no header either.
			if (rows.Count == 0)
				continue;

			_list.Children.Add(new TextBlock
			{
				Text = group.Key.ToUpperInvariant(),
				Classes = { "rackTitle" },
				Margin = new Avalonia.Thickness(0, 8, 0, 2),
			});

			foreach (var command in rows)
				_list.Children.Add(Row(command));
		}
	}

	private Control Row(KeyCommand command)
	{
		var keys = _vm.KeyCommands;
		var recording = _recording == command.Id;

		var shortcut = new Button
		{
			Name = "Shortcut_" + command.Id,
			Classes = { "tb" },
			Content = recording ? "Press keys…" : AlsaFen.App.Infrastructure.KeyCommands.Display(keys.GestureText(command.Id)) is { Length: > 0 } text ? text : "—",
			HorizontalAlignment = HorizontalAlignment.Stretch,
			HorizontalContentAlignment = HorizontalAlignment.Center,
			Width = 150,
			Height = 20,
		};
		if (recording) shortcut.Classes.Add("on");
		shortcut.Click += (_, _) => Record(command.Id);

		var clear = new Button { Classes = { "tb" }, Content = Icons.Make(IconKind.Close, 10), Width = 22, Height = 20 };
		// Assigning null removes the command's shortcut.
		clear.Click += (_, _) => { keys.Assign(command.Id, null); _vm.SaveSettings(); Fill(); };

		// Reset is enabled only for commands whose shortcut has been customised.
		var reset = new Button { Classes = { "tb" }, Content = Icons.Make(IconKind.Reset, 10), Width = 22, Height = 20, IsEnabled = keys.IsCustom(command.Id) };
		reset.Click += (_, _) => { keys.Reset(command.Id); _vm.SaveSettings(); Fill(); };

		// Customised commands are shown in semibold so they stand out from the defaults.
		var name = new TextBlock { Text = command.Name, VerticalAlignment = VerticalAlignment.Center, FontWeight = keys.IsCustom(command.Id) ? FontWeight.SemiBold : FontWeight.Normal };
		ToolTip.SetTip(name, command.Id);

		var grid = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
			ColumnSpacing = 4,
		};
		grid.Children.Add(name);
		Grid.SetColumn(shortcut, 1); Grid.SetColumn(clear, 2); Grid.SetColumn(reset, 3);
		grid.Children.Add(shortcut);
		grid.Children.Add(clear);
		grid.Children.Add(reset);
		return grid;
	}
}
