using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Model;

// The DJ tab: a Virtual-DJ-style console between the session and
// the tracks — two decks with their own waveforms, transport and volumes, an
// equal-power crossfader in the middle and the clips to play at the bottom.
namespace AlsaFen.App.Views;

public sealed partial class DjView : UserControl
{
	// The beat-loop sizes of the loop pads and their labels.
	private static readonly IReadOnlyList<double> LoopSizes = DawSession.DjLoopSizes;
	/// <summary>
	/// One label per entry of DjLoopSizes, in the same order; BuildDeck indexes both with the same
	/// counter, so both must keep nine entries.
	/// </summary>
	private static readonly string[] LoopLabels = ["⅛", "¼", "½", "1", "2", "4", "8", "16", "32"];

	// The per-deck insert effects with their secondary-slider caption.
	private static readonly (DjFxType Type, string Name, string Secondary)[] FxChoices =
		[(DjFxType.None, "No FX", "Amount"),
		 (DjFxType.Echo, "Echo", "Feedback"),
		 (DjFxType.Reverb, "Reverb", "Decay"),
		 (DjFxType.Flanger, "Flanger", "Depth"),
		 (DjFxType.Bitcrusher, "Bitcrusher", "Crush")];

	/// <summary>
	/// Per playlist column a track chooser and its rows, index 0 left, 1 right.
	/// </summary>
	private readonly ComboBox[] _playlistTracks =
		[new ComboBox { Name = "DjPlaylistTrack1" }, new ComboBox { Name = "DjPlaylistTrack2" }];
	private readonly StackPanel[] _playlistRows = [new StackPanel { Spacing = 1 }, new StackPanel { Spacing = 1 }];
	private readonly List<(Button Button, int Deck)> _playlistLoads = [];
	// The audio clips available for the decks: Session audio clips (each enabled
	// clip in each enabled track, launched by clicking in Session view).
	private Choice[] _choices = [];
	/// <summary>
	/// The clip picked in each deck's source menu, loaded only by the Load button.
	/// </summary>
	private readonly Choice?[] _selected = new Choice?[2];
	private readonly TextBlock[] _clipNames = [new TextBlock(), new TextBlock()];
	private readonly TextBlock[] _waveTitles = [new TextBlock(), new TextBlock()];
	private readonly TextBlock[] _waveTimes = [new TextBlock(), new TextBlock()];
	private readonly TextBlock[] _remaining = [new TextBlock(), new TextBlock()];
	private readonly TextBlock[] _elapsed = [new TextBlock(), new TextBlock()];
	private readonly TextBlock[] _beats = [new TextBlock(), new TextBlock()];
	private readonly Button[] _activators = [new Button(), new Button()];
	private readonly Button[] _imports = [new Button(), new Button()];
	private readonly Button[] _sourcePick = [new Button(), new Button()];
	private readonly Icon[] _playIcons = [new Icon { Width = 12, Height = 12 }, new Icon { Width = 12, Height = 12 }];
	private readonly Button[] _load = [new Button(), new Button()];
	private readonly Button[] _play = [new Button(), new Button()];
	private readonly Button[] _cue = [new Button(), new Button()];
	private readonly Button[] _phones = [new Button(), new Button()];
	private readonly Button[] _loops = [new Button(), new Button()];
	private readonly Button[] _syncButtons = [new Button(), new Button()];
	private readonly Button[] _autoGain = [new Button(), new Button()];
	private readonly Button[] _keylock = [new Button(), new Button()];
	// The grid editors: the GRID display and its ÷2/×2/offset buttons.
	private readonly Button[][] _grid = [new Button[5], new Button[5]];
	private readonly Button _autoGainOn = new()
	{
		Content = "Auto", Name = "DjAutoGainOn", Width = 44, Height = 18,
		Classes = { "liveToggle" }, Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Center,
		HorizontalContentAlignment = HorizontalAlignment.Center
	};
	// Tempo changes speed and pitch together, like a turntable (keylock off);
	// editable in the waveform area, like clip tempo elsewhere.
	private readonly DragNumberBox[] _tempoBox = [TempoBox("DjTempoA"), TempoBox("DjTempoB")];
	// The pitch readout beside the tempo.
	private readonly TextBlock[] _pitch = [new TextBlock(), new TextBlock()];
	// Beat loops: the size pads and the loop group (In / Out / ½ / 2);
	// the Loop toggle uses the last size.
	private readonly Button[][] _loopSizes = [new Button[9], new Button[9]];
	private readonly Button[][] _loopEdit = [new Button[4], new Button[4]];
	private readonly Button[] _quantize = [new Button(), new Button()];
	private readonly Button[] _fxPick = [new Button(), new Button()];
	private readonly DragNumberBox[] _filter = [new DragNumberBox(), new DragNumberBox()];
	private readonly DragNumberBox[] _fxWet = [new DragNumberBox(), new DragNumberBox()];
	private readonly DragNumberBox[] _fxAmount = [new DragNumberBox(), new DragNumberBox()];
	private readonly TextBlock[] _fxAmountCaption = [new TextBlock(), new TextBlock()];
	// Tempo segments: the selected segment's tempo display and the
	// marker row (add / remove / nudge / apply-suggestions).
	private readonly DragNumberBox[] _segmentBpm = [new DragNumberBox(), new DragNumberBox()];
	private readonly Button[][] _markerButtons = [new Button[5], new Button[5]];
	private readonly Border[][] _points = [new Border[8], new Border[8]];
	private readonly TextBlock[][] _pointTimes = [new TextBlock[8], new TextBlock[8]];
	private readonly DragNumberBox[][] _eq = [new DragNumberBox[4], new DragNumberBox[4]];
	// Kill = cut the band to −24 dB, click again restores the remembered gain.
	private readonly Button[][] _kills = [new Button[3], new Button[3]];
	/// <summary>
	/// Per deck and band (0 low, 1 mid, 2 high) the gain before a kill; null means the band is not
	/// killed.
	/// </summary>
	private readonly double?[][] _killed = [new double?[3], new double?[3]];
	private readonly DjFader[] _volumes =
		[new DjFader { Name = "DjVolumeA" }, new DjFader { Name = "DjVolumeB" }];
	private readonly DjMeter[] _meters = [new DjMeter(), new DjMeter()];
	private readonly DjScrollingWave[] _waves =
		[new DjScrollingWave { Deck = 0, Name = "DjWaveA" }, new DjScrollingWave { Deck = 1, Name = "DjWaveB" }];
	// The stacked waveforms: both decks full width,
	// one under the other — the other layout behind the Split / Stacked toggle.
	private readonly DjScrollingWave[] _stackedWaves =
		[new DjScrollingWave { Deck = 0, Name = "DjStackedWaveA" }, new DjScrollingWave { Deck = 1, Name = "DjStackedWaveB" }];
	// Per deck the display grid: waveform, overview and monitor rows, weighted
	// by the wave layout.
	private readonly Grid[] _screens = new Grid[2];
	// The split/stacked page switch of the mixer title.
	private readonly Button _splitTab;
	private readonly Button _stackTab;
	private readonly Button _sessionTab;
	private readonly Button _playlistTab;
	private readonly SessionGrid _launcher = new() { Name = "DjLauncher", VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left };
	private readonly ScrollViewer _launcherScroll = new()
	{
		HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
		VerticalScrollBarVisibility = ScrollBarVisibility.Auto
	};
	private Border? _stackedHost;
	private Border? _launcherHost;
	private Border? _playlistHost;
	// The overview lane below each big wave: the
	// whole track at once with its marks.
	private readonly DjOverview[] _overviews = [new DjOverview { Deck = 0 }, new DjOverview { Deck = 1 }];
	// Reload detection: reloading the same clip must rebuild the scrolling
	// waveform (and, the first time, centre it on the playhead).
	private readonly (ulong Track, ulong Scene)[] _loadedKeys = new (ulong, ulong)[2];
	private readonly DjCrossfader _cross = new() { Name = "DjCrossfader", Height = 20, Width = 150 };
	private readonly DragNumberBox _phoneMix = Dial(0, 1, 0);
	private readonly DragNumberBox _phoneGain = Dial(0, 1, 0.7);
	private MainViewModel? _vm;
	/// <summary>
	/// Set while the view copies model values into its controls, so their change events are not
	/// sent back as commands.
	/// </summary>
	private bool _sync;
	private Project? _sourceProject;

	public DjView()
	{
		_splitTab = Tab("Split", "DjWavesSplit", 40);
		_stackTab = Tab("Stacked", "DjWavesStacked", 52);
		_sessionTab = Tab("Session", "DjTabSession", 58);
		_playlistTab = Tab("Playlist", "DjTabPlaylist", 58);
		// The two decks side by side around the compact mixer column.
		var decks = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*") };
		var deckA = BuildDeck(0);
		var deckB = BuildDeck(1);
		Grid.SetColumn(deckB, 2);
		var mixer = BuildMixer();
		Grid.SetColumn(mixer, 1);
		decks.Children.Add(deckA);
		decks.Children.Add(mixer);
		decks.Children.Add(deckB);
		var bottom = BuildBottom();
		// Three rows: the stacked waveforms (when shown), the decks with the
		// mixer, then the session launcher / playlist.
		var all = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*"), RowSpacing = 6, Margin = new Thickness(6) };
		Grid.SetRow(_stackedHost = BuildStackedWaves(), 0);
		Grid.SetRow(decks, 1);
		Grid.SetRow(bottom, 2);
		all.Children.Add(_stackedHost);
		all.Children.Add(decks);
		all.Children.Add(bottom);
		var frame = new Border { Child = all };
		frame.Bind(Border.BackgroundProperty, frame.GetResourceObservable("Nd.Brush.DeviceChain"));
		Content = frame;

		// _sync is on while the view writes model values back into its controls; these guards keep
		// such writes from being sent again as commands.
		_cross.ValueChanging += (_, value) =>
		{
			if (!_sync)
				Run("dj.setCrossfader", new JsonObject { ["value"] = value });
		};
		// Both headphone knobs send the mix and the level together.
		EventHandler<NumberChangingEventArgs> phones = (sender, e) =>
		{
			if (_sync)
				return;
			// The knob being dragged reports its new value through the event, not yet through
			// Value, so that one is read from e.
			var mix = sender == _phoneMix ? e.Value : _phoneMix.Value;
			var gain = sender == _phoneGain ? e.Value : _phoneGain.Value;
			Run("dj.setPhones", new JsonObject { ["mix"] = mix, ["gain"] = gain });
		};
		_phoneMix.ValueChanging += phones;
		_phoneGain.ValueChanging += phones;
		DataContextChanged += (_, _) => Bind(DataContext as MainViewModel);
		DetachedFromVisualTree += (_, _) => Bind(null);
		AttachedToVisualTree += (_, _) => Bind(DataContext as MainViewModel);
		ApplyWaveLayout();
	}

	/// <summary>
	/// A knob with 100 steps over its range and 1000 fine steps; the starting value is also what a
	/// reset returns to.
	/// </summary>
	private static DragNumberBox Dial(double min, double max, double value) => new()
	{
		IsDial = true,
		DialSize = 28,
		Minimum = min,
		Maximum = max,
		Value = value,
		DefaultValue = value,
		Step = (max - min) / 100,
		FineStep = (max - min) / 1000,
		Width = 46,
		Height = 40,
		HorizontalAlignment = HorizontalAlignment.Center,
		Formatter = v => v.ToString("0.00", CultureInfo.InvariantCulture)
	};

	// The per-deck tempo box: tenths per step, hundredths as the fine step.
	private static DragNumberBox TempoBox(string name) => new()
	{
		Name = name,
		Minimum = 60,
		Maximum = 240,
		Value = 120,
		DefaultValue = 120,
		Step = 0.1,
		FineStep = 0.01,
		Width = 72,
		Height = 18,
		VerticalAlignment = VerticalAlignment.Center,
		Formatter = v => v.ToString("0.00", CultureInfo.InvariantCulture) + " BPM"
	};

	private static TextBlock Caption(string text, double size = 9) => new()
	{
		Text = text,
		FontSize = size,
		Classes = { "sectionTitle" },
		HorizontalAlignment = HorizontalAlignment.Center
	};

	// A padded panel section around its content.
	private static Border Section(Control child) => new()
	{
		Classes = { "liveSection" },
		Padding = new Thickness(5, 4),
		Child = child
	};

	private static Button Toggle(string text, double width, double height = 18) => new()
	{
		Content = text,
		Width = width,
		Height = height,
		Classes = { "liveToggle" },
		Padding = new Thickness(0),
		HorizontalContentAlignment = HorizontalAlignment.Center,
		VerticalContentAlignment = VerticalAlignment.Center
	};

	// A tab of the device headers.
	private static Button Tab(string text, string name, double width) => new()
	{
		Content = text,
		Name = name,
		Width = width,
		Height = 16,
		FontSize = 10,
		Padding = new Thickness(0),
		Classes = { "liveTab" },
		HorizontalContentAlignment = HorizontalAlignment.Center,
		// Centred in the title row.
		VerticalAlignment = VerticalAlignment.Center
	};

	// A device frame: deck, mixer and bottom panel
	// each sit inside a card like the factory chains, with the header above the
	// body. The call sites keep their own panel colour — this is only the card
	// around it — and a header strip completes the device look.
	private static Border DeviceFrame(string name, Control title, Control body, Thickness margin)
	{
		var strip = new Border { Classes = { "deviceTitle" }, Height = 21, Child = title };
		var device = new DockPanel();
		DockPanel.SetDock(strip, Dock.Top);
		device.Children.Add(strip);
		device.Children.Add(body);
		return new Border
		{
			Name = name,
			Classes = { "device" },
			Margin = margin,
			Child = device
		};
	}

	// The deck accent (DJ blue/orange) on the accent-coloured parts.
	private IBrush AccentBrush(int deck) => new SolidColorBrush(DjTheme.Accent(this, deck));

	private void Seek(int deck, double beat) => Run("dj.seek", Args(deck, ("beat", JsonValue.Create(beat))));

	// A tempo marker retimed by dragging it in the scrolling waveform.
	private void MoveMarker(int deck, int index, double beat) =>
		Run("dj.moveTempoMarker", Args(deck, ("index", JsonValue.Create(index)), ("beat", JsonValue.Create(beat))));

	// Both decks at once, one under the other: the
	// same waveform widget as the split layout, so its hot-cue ticks behave
	// identically.
	private Border BuildStackedWaves()
	{
		var stack = new StackPanel { Spacing = 2 };
		for (var d = 0; d < 2; d++)
		{
			var deck = d;
			// A badge identifies the deck: A/B, orange
			// or blue; its title and time follow it.
			var badge = new Border
			{
				Width = 16,
				Height = 13,
				CornerRadius = new CornerRadius(2),
				Child = new TextBlock
				{
					Text = d == 0 ? "A" : "B",
					FontSize = 9,
					FontWeight = FontWeight.SemiBold,
					HorizontalAlignment = HorizontalAlignment.Center,
					VerticalAlignment = VerticalAlignment.Center,
					Foreground = Brushes.Black
				}
			};
			// The accent depends on the theme resources, found only once the badge is in the
			// visual tree.
			badge.AttachedToVisualTree += (_, _) => badge.Background = AccentBrush(deck);
			_waveTitles[d].FontSize = 10;
			_waveTitles[d].Margin = new Thickness(6, 0);
			_waveTitles[d].TextTrimming = TextTrimming.CharacterEllipsis;
			_waveTitles[d].VerticalAlignment = VerticalAlignment.Center;
			_waveTimes[d].FontSize = 10;
			_waveTimes[d].VerticalAlignment = VerticalAlignment.Center;
			Grid.SetColumn(_waveTitles[d], 1);
			Grid.SetColumn(_waveTimes[d], 2);
			var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
			header.Margin = new Thickness(4, 2, 4, 0);
			header.Children.Add(badge);
			header.Children.Add(_waveTitles[d]);
			header.Children.Add(_waveTimes[d]);
			_stackedWaves[d].Height = 56;
			_stackedWaves[d].Seek = beat => Seek(deck, beat);
			_stackedWaves[d].MoveMarker = (i, beat) => MoveMarker(deck, i, beat);
			stack.Children.Add(header);
			stack.Children.Add(_stackedWaves[d]);
		}
		// In a display frame like the decks' own waveforms.
		return _stackedHost = new Border
		{
			Name = "DjStackedWaves",
			Classes = { "liveDisplay" },
			Padding = new Thickness(2),
			Child = stack
		};
	}

	private Border BuildDeck(int deck)
	{
		var letter = deck == 0 ? "A" : "B";

		// The activator comes first, before the title: it plays / pauses the deck.
		_activators[deck].Classes.Add("activator");
		_activators[deck].Margin = new Thickness(0, 0, 5, 0);
		_activators[deck].VerticalAlignment = VerticalAlignment.Center;
		_activators[deck].Click += (_, _) =>
			_vm?.KeyCommands.Find(deck == 0 ? "dj.a.togglePlay" : "dj.b.togglePlay")?.Run();
		Hint.SetText(_activators[deck], "Play / pause this deck.");

		// The deck header: activator, title, the loaded-clip name (stretching)
		// and Import at the right end.
		var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"), Margin = new Thickness(4, 0, 3, 0) };
		var title = new TextBlock { Text = "Deck " + letter, Classes = { "deviceName" }, VerticalAlignment = VerticalAlignment.Center };
		_clipNames[deck].FontSize = 10;
		_clipNames[deck].Margin = new Thickness(8, 0, 4, 0);
		_clipNames[deck].VerticalAlignment = VerticalAlignment.Center;
		_clipNames[deck].TextTrimming = TextTrimming.CharacterEllipsis;
		_imports[deck].Content = "Import…";
		_imports[deck].Classes.Add("titleIcon");
		_imports[deck].Click += (_, _) => _vm?.KeyCommands.Find(deck == 0 ? "dj.a.importAudio" : "dj.b.importAudio")?.Run();
		Hint.SetText(_imports[deck], "Import an audio file into a new Session clip and load it on this deck.");
		Grid.SetColumn(_activators[deck], 0);
		Grid.SetColumn(title, 1);
		Grid.SetColumn(_clipNames[deck], 2);
		Grid.SetColumn(_imports[deck], 3);
		header.Children.Add(_activators[deck]);
		header.Children.Add(title);
		header.Children.Add(_clipNames[deck]);
		header.Children.Add(_imports[deck]);

		// The source field loads the deck with one click:
		// a menu of the enabled Session audio clips — launch them from
		// Session view; here you choose which one goes to this deck.
		_sourcePick[deck].Classes.Add("liveChooser");
		_sourcePick[deck].Height = 18;
		_sourcePick[deck].HorizontalAlignment = HorizontalAlignment.Stretch;
		_sourcePick[deck].HorizontalContentAlignment = HorizontalAlignment.Left;
		_sourcePick[deck].Name = "DjSource" + letter;
		_sourcePick[deck].Click += (_, _) => PickSource(deck);
		Hint.SetText(_sourcePick[deck], "Session audio clip for this deck. You can also drop a Session clip or an audio file on the deck.");
		_load[deck] = Toggle("Load", 44, 18);
		_load[deck].Click += (_, _) =>
		{
			// Load does nothing until a source has been picked from the menu.
			if (_selected[deck] is { } c)
				Run("dj.load", Args(deck, ("trackId", JsonValue.Create(c.Track)), ("sceneId", JsonValue.Create(c.Scene))));
		};
		var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 3 };
		Grid.SetColumn(_load[deck], 1);
		row.Children.Add(_sourcePick[deck]);
		row.Children.Add(_load[deck]);

		// The waveform fills the deck's free vertical space: the
		// overview and the monitor keep their natural heights.
		_waves[deck].MinHeight = 56;
		_waves[deck].Seek = beat => Seek(deck, beat);
		_waves[deck].MoveMarker = (i, beat) => MoveMarker(deck, i, beat);
		// The whole-track lane below it.
		_overviews[deck].MinHeight = 28;
		_overviews[deck].Seek = beat => Seek(deck, beat);
		_overviews[deck].MoveMarker = (i, beat) => MoveMarker(deck, i, beat);

		// The monitor row: the remaining time in large type, then elapsed, the
		// deck tempo, pitch and beats.
		_remaining[deck].FontSize = 17;
		_remaining[deck].FontWeight = FontWeight.SemiBold;
		_remaining[deck].VerticalAlignment = VerticalAlignment.Center;
		_elapsed[deck].FontSize = _pitch[deck].FontSize = _beats[deck].FontSize = 10;
		_elapsed[deck].VerticalAlignment = _pitch[deck].VerticalAlignment = _beats[deck].VerticalAlignment = VerticalAlignment.Center;
		_elapsed[deck].Margin = _pitch[deck].Margin = _beats[deck].Margin = new Thickness(8, 0, 0, 0);
		_tempoBox[deck].Margin = new Thickness(10, 0, 0, 0);
		_tempoBox[deck].ValueChanging += (_, e) =>
		{
			if (!_sync)
				Run("dj.setTempo", Args(deck, ("bpm", JsonValue.Create(e.Value))));
		};
		Hint.SetText(_tempoBox[deck], "Deck tempo: drag or type; speed and pitch change together, like a turntable. Alt-click returns to the clip tempo.");
		var monitor = new StackPanel { Orientation = Orientation.Horizontal };
		monitor.Margin = new Thickness(4, 0, 4, 1);
		monitor.Children.Add(_remaining[deck]);
		monitor.Children.Add(_elapsed[deck]);
		monitor.Children.Add(_tempoBox[deck]);
		monitor.Children.Add(_pitch[deck]);
		monitor.Children.Add(_beats[deck]);

		// The display: waveform, overview and monitor, one row each.
		var screen = _screens[deck] = new Grid { RowDefinitions = new RowDefinitions("*,Auto,Auto"), RowSpacing = 2 };
		Grid.SetRow(_overviews[deck], 1);
		Grid.SetRow(monitor, 2);
		screen.Children.Add(_waves[deck]);
		screen.Children.Add(_overviews[deck]);
		screen.Children.Add(monitor);
		var display = new Border { Classes = { "liveDisplay" }, Padding = new Thickness(2), Child = screen };

		// The transport: CUE, SYNC and play side by side.
		_cue[deck] = Toggle("CUE", double.NaN, 28);
		_cue[deck].FontWeight = FontWeight.SemiBold;
		_cue[deck].HorizontalAlignment = HorizontalAlignment.Stretch;
		_cue[deck].Click += (_, _) => _vm?.KeyCommands.Find(deck == 0 ? "dj.a.cue" : "dj.b.cue")?.Run();
		Hint.SetText(_cue[deck], "Jump to hot cue 1 and play.");
		_play[deck] = Toggle("", double.NaN, 28);
		_play[deck].Content = _playIcons[deck];
		_play[deck].Name = "DjPlay" + letter;
		_play[deck].HorizontalAlignment = HorizontalAlignment.Stretch;
		_play[deck].Click += (_, _) => _vm?.KeyCommands.Find(deck == 0 ? "dj.a.togglePlay" : "dj.b.togglePlay")?.Run();
		_syncButtons[deck] = Toggle("SYNC", double.NaN, 28);
		_syncButtons[deck].FontWeight = FontWeight.SemiBold;
		_syncButtons[deck].HorizontalAlignment = HorizontalAlignment.Stretch;
		_syncButtons[deck].Name = "DjSync" + letter;
		_syncButtons[deck].Click += (_, _) => _vm?.KeyCommands.Find(deck == 0 ? "dj.a.sync" : "dj.b.sync")?.Run();
		Hint.SetText(_syncButtons[deck], "SYNC: match the tempo of the other playing deck (or of the playing Session clips) and line up the beat. Lit while the tempos match.");
		var transport = new UniformGrid { Columns = 3, ColumnSpacing = 3 };
		transport.Children.Add(_cue[deck]);
		transport.Children.Add(_syncButtons[deck]);
		transport.Children.Add(_play[deck]);

		// Keylock and the beat-grid editors: halve / double the detected tempo,
		// nudge the grid 5 ms, make the position the first beat of a bar.
		_keylock[deck] = Toggle("KEY", 40, 18);
		_keylock[deck].Name = "DjKey" + letter;
		_keylock[deck].Click += (_, _) =>
		{
			_vm?.KeyCommands.Find(deck == 0 ? "dj.a.keylock" : "dj.b.keylock")?.Run();
			// The keylock command runs outside Run, so the view refreshes here itself.
			Refresh();
		};
		Hint.SetText(_keylock[deck], "Keylock: the deck tempo changes without changing the pitch (time-stretch). Off — like a turntable.");
		(object Label, string Name, string Hint, double Width)[] gridEdits =
			[("÷2", "Half", "Halve the detected tempo (deck paused).", 24),
			 ("×2", "Double", "Double the detected tempo (deck paused).", 24),
			 (AlsaFen.App.Controls.Icons.Make(AlsaFen.App.Controls.IconKind.ChevronLeft, 8), "Earlier", "Move the beat grid 5 ms earlier.", 20),
			 (AlsaFen.App.Controls.Icons.Make(AlsaFen.App.Controls.IconKind.ChevronRight, 8), "Later", "Move the beat grid 5 ms later.", 20),
			 ("Set 1", "Set", "Make the current position the first beat of a bar.", 40)];
		var gridButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1 };
		gridButtons.HorizontalAlignment = HorizontalAlignment.Right;
		for (var b = 0; b < gridEdits.Length; b++)
		{
			var action = b;
			var button = new Button
			{
				Content = gridEdits[b].Label,
				Name = "DjGrid" + gridEdits[b].Name + letter,
				Width = gridEdits[b].Width,
				Height = 18,
				Padding = new Thickness(0),
				FontSize = 10,
				Classes = { "liveTab" },
				HorizontalContentAlignment = HorizontalAlignment.Center
			};
			Hint.SetText(button, "Beat grid: " + gridEdits[b].Hint);
			button.Click += (_, _) => EditGrid(deck, action);
			_grid[deck][b] = button;
			gridButtons.Children.Add(button);
		}
		var gridRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 4 };
		var gridLabel = new TextBlock { Text = "Grid", FontSize = 9, Classes = { "sectionTitle" }, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
		Grid.SetColumn(gridLabel, 1);
		Grid.SetColumn(gridButtons, 2);
		gridRow.Children.Add(_keylock[deck]);
		gridRow.Children.Add(gridLabel);
		gridRow.Children.Add(gridButtons);

		// Tempo segments, the block above the beat loops: the
		// current segment's tempo (editable; drag or double-click types), and
		// the marker column right of it — add (nearest beat), delete the
		// current, nudge it one beat, apply suggestions.
		var segmentHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"), ColumnSpacing = 4 };
		var segmentLabel = new TextBlock { Text = "Segment", FontSize = 9, Classes = { "sectionTitle" }, VerticalAlignment = VerticalAlignment.Center };
		_segmentBpm[deck].Name = "DjSegmentBpm" + letter;
		_segmentBpm[deck].Minimum = 40;
		_segmentBpm[deck].Maximum = 300;
		_segmentBpm[deck].Value = 120;
		_segmentBpm[deck].DefaultValue = 120;
		_segmentBpm[deck].Step = 0.1;
		_segmentBpm[deck].FineStep = 0.01;
		_segmentBpm[deck].Width = 72;
		_segmentBpm[deck].Height = 18;
		_segmentBpm[deck].VerticalAlignment = VerticalAlignment.Center;
		_segmentBpm[deck].Formatter = v => v.ToString("0.00", CultureInfo.InvariantCulture) + " BPM";
		_segmentBpm[deck].ValueChanging += (_, e) =>
		{
			if (!_sync && _vm is { } vm)
				Run("dj.setTempoMarkerBpm", Args(deck, ("index", JsonValue.Create(CurrentSegment(vm, deck))), ("bpm", JsonValue.Create(e.Value))));
		};
		Hint.SetText(_segmentBpm[deck], "Tempo of the grid segment at the playhead (from its tempo marker).");

		var markerRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1 };
		markerRow.HorizontalAlignment = HorizontalAlignment.Right;
		(object Label, string Name, string Hint, double Width)[] markers =
			[(AlsaFen.App.Controls.Icons.Make(AlsaFen.App.Controls.IconKind.Plus, 8), "Add", "Add a tempo marker on the nearest beat.", 20),
			 (AlsaFen.App.Controls.Icons.Make(AlsaFen.App.Controls.IconKind.Minus, 8), "Remove", "Remove the tempo marker of this segment.", 20),
			 (AlsaFen.App.Controls.Icons.Make(AlsaFen.App.Controls.IconKind.ChevronLeft, 8), "Earlier", "Move this segment's tempo marker one beat earlier.", 20),
			 (AlsaFen.App.Controls.Icons.Make(AlsaFen.App.Controls.IconKind.ChevronRight, 8), "Later", "Move this segment's tempo marker one beat later.", 20),
			 ("Apply", "Apply", "Apply the tempo changes found by tempo detection (dashed lines).", 46)];
		for (var b = 0; b < markers.Length; b++)
		{
			var action = b;
			var button = new Button
			{
				Content = markers[b].Label,
				Name = "DjMarker" + markers[b].Name + letter,
				Width = markers[b].Width,
				Height = 18,
				Padding = new Thickness(0),
				FontSize = 10,
				Classes = { "liveTab" },
				HorizontalContentAlignment = HorizontalAlignment.Center
			};
			Hint.SetText(button, "Tempo markers: " + markers[b].Hint);
			button.Click += (_, _) => EditMarkers(deck, action);
			_markerButtons[deck][b] = button;
			markerRow.Children.Add(button);
		}
		Grid.SetColumn(_segmentBpm[deck], 1);
		Grid.SetColumn(markerRow, 3);
		segmentHeader.Children.Add(segmentLabel);
		segmentHeader.Children.Add(_segmentBpm[deck]);
		segmentHeader.Children.Add(markerRow);
		var segments = new StackPanel { Spacing = 3 };
		segments.Children.Add(gridRow);
		segments.Children.Add(segmentHeader);

		var grid = new UniformGrid { Columns = LoopSizes.Count, ColumnSpacing = 1 };
		for (var b = 0; b < LoopSizes.Count; b++)
		{
			var size = LoopSizes[b];
			var loop = new Button
			{
				Content = LoopLabels[b],
				Name = "DjLoopSize" + letter + b,
				Height = 18,
				Padding = new Thickness(0),
				FontSize = 10,
				Classes = { "liveTab" },
				HorizontalAlignment = HorizontalAlignment.Stretch,
				HorizontalContentAlignment = HorizontalAlignment.Center
			};
			Hint.SetText(loop, "Beat loop: " + size.ToString(CultureInfo.InvariantCulture) + " beats of the deck grid; on an active loop — change its length.");
			loop.Click += (_, _) => Run("dj.beatLoop", Args(deck, ("beats", JsonValue.Create(size))));
			_loopSizes[deck][b] = loop;
			grid.Children.Add(loop);
		}

		// Loop In / Out / ½ / ×2: set a loop by hand — In the
		// start, Out the end — or halve / double its length.
		(string Label, string name, string command, string hint)[] edits =
			[("In", "In", "dj.loopIn", "Loop In: start point at the current position (nearest beat with Q)."),
			 ("Out", "Out", "dj.loopOut", "Loop Out: end point at the current position and loop."),
			 ("½", "Half", "dj.loopHalve", "Halve the loop length."),
			 ("×2", "Double", "dj.loopDouble", "Double the loop length.")];
		var editor = new UniformGrid { Columns = edits.Length, ColumnSpacing = 1 };
		for (var b = 0; b < edits.Length; b++)
		{
			var (label, name, command, hint) = edits[b];
			var loop = new Button
			{
				Content = label,
				Name = "DjLoop" + name + letter,
				Height = 18,
				Padding = new Thickness(0),
				FontSize = 10,
				Classes = { "liveTab" },
				HorizontalAlignment = HorizontalAlignment.Stretch,
				HorizontalContentAlignment = HorizontalAlignment.Center
			};
			Hint.SetText(loop, hint);
			loop.Click += (_, _) => Run(command, Args(deck));
			_loopEdit[deck][b] = loop;
			editor.Children.Add(loop);
		}

		_loops[deck] = Toggle("Loop", 44, 18);
		_loops[deck].Name = "DjLoop" + letter;
		_loops[deck].Click += (_, _) => Run("dj.toggleLoop", Args(deck));
		Hint.SetText(_loops[deck], "Loop on / off (the last beat-loop size).");
		_quantize[deck] = Toggle("Q", 22, 18);
		_quantize[deck].Name = "DjQuantize" + letter;
		_quantize[deck].Click += (_, _) =>
		{
			if (_vm is { } vm)
				Run("dj.setQuantize", Args(deck, ("enabled", JsonValue.Create(!vm.Session.DjDecks[deck].Quantize))));
		};
		Hint.SetText(_quantize[deck], "Quantize: hot cues and loops land on the nearest beat of the grid. Off — at the moment you press.");
		var loopRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 3 };
		Grid.SetColumn(_loops[deck], 1);
		Grid.SetColumn(_quantize[deck], 2);
		loopRow.Children.Add(editor);
		loopRow.Children.Add(_loops[deck]);
		loopRow.Children.Add(_quantize[deck]);
		var beatLoops = new StackPanel { Spacing = 2 };
		beatLoops.Children.Add(Caption("Beat Loop", 9));
		beatLoops.Children.Add(grid);
		beatLoops.Children.Add(loopRow);

		// The deck effect: a chooser plus the two sliders, caption + slider per
		// column.
		_fxPick[deck].Classes.Add("liveChooser");
		_fxPick[deck].Height = 18;
		_fxPick[deck].Width = 84;
		_fxPick[deck].Name = "DjFx" + letter;
		_fxPick[deck].HorizontalContentAlignment = HorizontalAlignment.Left;
		_fxPick[deck].VerticalAlignment = VerticalAlignment.Center;
		_fxPick[deck].Click += (_, _) => PickFx(deck);
		Hint.SetText(_fxPick[deck], "Deck effect: echo (in time with the deck tempo), reverb, flanger or bitcrusher.");
		_fxWet[deck] = Dial(0, 1, 0.5);
		_fxWet[deck].Name = "DjFxWet" + letter;
		_fxWet[deck].Formatter = v => (v * 100).ToString("0", CultureInfo.InvariantCulture) + "%";
		_fxWet[deck].ValueChanging += (_, e) =>
		{
			if (!_sync)
				Run("dj.setFx", Args(deck, ("wet", JsonValue.Create(e.Value))));
		};
		Hint.SetText(_fxWet[deck], "Effect Dry/Wet.");
		_fxAmount[deck] = Dial(0, 1, 0.5);
		_fxAmount[deck].Name = "DjFxAmount" + letter;
		_fxAmount[deck].Formatter = v => (v * 100).ToString("0", CultureInfo.InvariantCulture) + "%";
		_fxAmount[deck].ValueChanging += (_, e) =>
		{
			if (!_sync)
				Run("dj.setFx", Args(deck, ("amount", JsonValue.Create(e.Value))));
		};
		Hint.SetText(_fxAmount[deck], "Effect amount: echo feedback, reverb decay, flanger depth or bitcrusher crush.");
		// The FX column wears the knob captions: "FX" and "Dry/Wet" above their
		// controls; the second knob's caption has its own block, so it can
		// follow the chosen effect.
		_fxAmountCaption[deck] = Caption("Amount", 9);
		var job = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
		job.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2, Children = { Caption("FX", 9), _fxPick[deck] } });
		job.Children.Add(new StackPanel { Children = { Caption("Dry/Wet", 9), _fxWet[deck] } });
		job.Children.Add(new StackPanel { Children = { _fxAmountCaption[deck], _fxAmount[deck] } });
		var points = new UniformGrid { Columns = 4, Rows = 2 };
		for (var p = 0; p < 8; p++)
		{
			var slot = p;
			// The pad number at the top, the stored time in its own lane at the
			// bottom of the pad.
			var number = new TextBlock { Text = (p + 1).ToString(CultureInfo.InvariantCulture), FontSize = 10, FontWeight = FontWeight.SemiBold, Margin = new Thickness(4, 2, 0, 0) };
			var detail = new TextBlock { FontSize = 9, Margin = new Thickness(4, 0, 0, 2), VerticalAlignment = VerticalAlignment.Bottom, Opacity = 0.7 };
			_pointTimes[deck][p] = detail;
			var pad = new Border
			{
				Classes = { "pad" },
				Height = 30,
				Margin = new Thickness(1),
				Name = "DjCue" + letter + (p + 1),
				Child = new Grid { Children = { number, detail } }
			};
			Hint.SetText(pad, "Hot cue: empty — store the position; stored — jump and play; Shift — replace; right-click — clear.");
			pad.PointerPressed += (_, e) =>
			{
				// A disabled pad still receives PointerPressed, so its enabled state is checked
				// here.
				if (_vm is not { } vm || !pad.IsEffectivelyEnabled)
					return;
				var point = e.GetCurrentPoint(pad).Properties;
				if (point.IsRightButtonPressed)
					Run("dj.clearCue", Args(deck, ("point", JsonValue.Create(slot))));
				else if (point.IsLeftButtonPressed && (e.KeyModifiers.HasFlag(KeyModifiers.Shift) || vm.Session.DjDecks[deck].Points[slot] is null))
					Run("dj.setCue", Args(deck, ("point", JsonValue.Create(slot))));
				else if (point.IsLeftButtonPressed)
					Run("dj.cue", Args(deck, ("point", JsonValue.Create(slot)), ("play", JsonValue.Create(true))));
				// Marked handled even when no button matched, so the press never reaches the deck
				// frame behind.
				e.Handled = true;
			};
			_points[deck][p] = pad;
			points.Children.Add(pad);
		}
		var hotCues = new StackPanel { Spacing = 2 };
		hotCues.Children.Add(Caption("Hot Cues", 9));
		hotCues.Children.Add(points);

		// The deck panel: the source row, the display, the transport, grid and
		// segments, beat loops, FX and hot cues — each in a section frame.
		Control[] body =
		[
			Section(row),
			display,
			Section(transport),
			Section(segments),
			Section(beatLoops),
			Section(job),
			Section(hotCues)
		];
		var panel = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto,Auto,Auto,Auto"), RowSpacing = 4 };
		panel.Margin = new Thickness(5, 0, 5, 5);
		for (var i = 0; i < body.Length; i++)
		{
			Grid.SetRow(body[i], i);
			panel.Children.Add(body[i]);
		}
		// The deck device frame: its body is the
		// section-grid panel above; the card stacks the header strip and the body.
		var frame = DeviceFrame("DjDeck" + letter, header, panel, new Thickness(0));
		// The browser's drag pattern: dragover copies only when this drop would
		// load, and loading is refused while the deck plays, like the button.
		DragDrop.SetAllowDrop(frame, true);
		frame.AddHandler(DragDrop.DragOverEvent, (_, e) =>
		{
			// DragOver runs the same check as Drop, so the cursor shows Copy only where the drop
			// will act.
			e.DragEffects = CanDropOnDeck(deck, e.DataTransfer) ? DragDropEffects.Copy : DragDropEffects.None;
			e.Handled = true;
		}, RoutingStrategies.Direct | RoutingStrategies.Bubble);
		frame.AddHandler(DragDrop.DropEvent, (_, e) => e.Handled = DropOnDeck(deck, e.DataTransfer), RoutingStrategies.Direct | RoutingStrategies.Bubble);
		return frame;
	}

	// A Session clip or an audio file dropped on a paused deck loads it.
	// DropOnDeck also handles the
	// second drag source, the audio browser: an audio
	// file of any usual format imports as a Session audio clip and loads there.
	public bool CanDropOnDeck(int deck, IDataTransfer data) => DropTarget(deck, data) is not null;

	public bool DropOnDeck(int deck, IDataTransfer data)
	{
		// The target is either a Session choice, which loads directly, or a file path, which
		// imports into a new clip and loads.
		switch (DropTarget(deck, data))
		{
			case Choice choice:
				Run("dj.load", Args(deck, ("trackId", JsonValue.Create(choice.Track)), ("sceneId", JsonValue.Create(choice.Scene))));
				return true;
			case string path:
				Run("dj.importAudio", Args(deck, ("path", JsonValue.Create(path))));
				return true;
			default:
				return false;
		}
	}

	// The drop target: a Session choice of this session or the single
	// audio-file path of a browser or OS file drag.
	private object? DropTarget(int deck, IDataTransfer data)
	{
		// No view model, or a playing deck, means no drop target; DragOver then shows None and
		// Drop does nothing, matching the disabled Load.
		if (_vm is not { } vm || vm.Session.GetDjState(deck).Playing)
			return null;
		if (data.TryGetValue(DragFormats.SessionClip) is { } s)
			return s.Source == vm.Session ? _choices.FirstOrDefault(c => c.Track == s.TrackId && c.Scene == s.SceneId) : null;
		var paths = DragFormats.AudioPaths(data);
		// Exactly one path with a known audio extension; several files or an unknown format are
		// refused.
		return paths is { Count: 1 } && BrowserViewModel.AudioExtensions.Contains(Path.GetExtension(paths[0]).ToLowerInvariant()) ? paths[0] : null;
	}

	// The middle column: per deck a strip with trim/high/mid/low knobs, the
	// filter, Phones and the channel fader; the headphone column between the
	// two strips and the crossfader below them.
	private Border BuildMixer()
	{
		// Indexed by band: 0 low, 1 mid, 2 high, 3 trim.
		string[] keys = ["low", "mid", "high", "trim"];
		(string Label, int Band)[] bands = [("Trim", 3), ("High", 2), ("Mid", 1), ("Low", 0)];
		var strip = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto"), ColumnSpacing = 4 };
		strip.HorizontalAlignment = HorizontalAlignment.Center;
		for (var d = 0; d < 2; d++)
		{
			var deck = d;
			var letter = deck == 0 ? "A" : "B";
			var column = new StackPanel { Spacing = 4 };
			column.Width = 70;
			var name = new TextBlock { Text = deck == 0 ? "A" : "B", FontWeight = FontWeight.SemiBold, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center };
			name.AttachedToVisualTree += (_, _) => name.Foreground = AccentBrush(deck);
			column.Children.Add(name);
			foreach (var (label, band) in bands)
			{
				var key = keys[band];
				// Trim spans ±12 dB; the EQ bands reach down to −24 dB, the kill level.
				var knob = band == 3 ? Dial(-12, 12, 0) : Dial(-24, 12, 0);
				knob.Formatter = v => v.ToString("+0.0;−0.0;0.0", CultureInfo.InvariantCulture) + " dB";
				knob.ValueChanging += (_, e) =>
				{
					// Touching the knob by hand drops the remembered pre-kill gain, so a later
					// kill click cuts from the new value. The trim (band 3) has no kill.
					if (band < 3)
						_killed[deck][band] = null;
					Run("dj.setMixer", Args(deck, (key, JsonValue.Create(e.Value))));
				};
				Hint.SetText(knob, band == 3 ? "Trim: input gain before the EQ." : label + " band gain; −24 dB kills the band.");
				_eq[deck][band] = knob;
				knob.Name = "DjEq" + letter + label;
				// The kill button beside each EQ knob; the trim row holds the
				// Auto Gain button instead.
				var stackCell = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto"), ColumnSpacing = 2 };
				stackCell.HorizontalAlignment = HorizontalAlignment.Center;
				stackCell.Children.Add(new StackPanel { Children = { Caption(label, 9), knob } });
				Control cutBpm;
				if (band == 3)
				{
					var auto = _autoGain[deck] = new Button
					{
						Content = "A",
						Name = "DjAutoGain" + letter,
						Width = 18,
						Height = 16,
						Padding = new Thickness(0),
						FontSize = 9,
						Classes = { "liveTab" },
						HorizontalContentAlignment = HorizontalAlignment.Center,
						VerticalAlignment = VerticalAlignment.Center,
						Margin = new Thickness(0, 10, 0, 0)
					};
					Hint.SetText(auto, "Auto Gain: set Trim so the loaded clip plays at -12 dB RMS.");
					auto.Click += (_, _) => Run("dj.autoGain", Args(deck));
					cutBpm = auto;
				}
				else
				{
					var kill = _kills[deck][band] = new Button
					{
						Content = label.Substring(0, 1),
						Name = "DjKill" + letter + label,
						Width = 18,
						Height = 16,
						Padding = new Thickness(0),
						FontSize = 9,
						Classes = { "liveTab" },
						HorizontalContentAlignment = HorizontalAlignment.Center,
						VerticalAlignment = VerticalAlignment.Center,
						Margin = new Thickness(0, 10, 0, 0)
					};
					Hint.SetText(kill, label + " band on/off: off cuts it to −24 dB, on restores the previous gain.");
					kill.Click += (_, _) =>
					{
						if (_vm is not { } vm)
							return;
						var model = vm.Session.DjDecks[deck];
						var gain = band switch { 0 => model.Low, 1 => model.Mid, _ => model.High };
						double value;
						// A remembered gain means the band is killed: restore it and forget it. A
						// band already at −24 with nothing remembered (turned down by hand) comes
						// back to 0 dB instead.
						if (_killed[deck][band] is { } remembered)
						{
							value = remembered;
							_killed[deck][band] = null;
						}
						else if (gain <= -23.99)
							value = 0;
						else
						{
							_killed[deck][band] = gain;
							value = -24;
						}
						Run("dj.setMixer", Args(deck, (key, JsonValue.Create(value))));
					};
					cutBpm = kill;
				}
				Grid.SetColumn(cutBpm, 1);
				stackCell.Children.Add(cutBpm);
				column.Children.Add(stackCell);
			}
			// The bipolar filter knob below the EQ.
			var filter = _filter[deck] = Dial(-1, 1, 0);
			filter.Name = "DjFilter" + letter;
			filter.Origin = 0; // LP below the centre, HP above it
			// Negative values read as low-pass, positive as high-pass, both as a percentage of the
			// half range.
			filter.Formatter = v => Math.Abs(v) < 0.005 ? "Off" : v < 0 ? "LP " + (-v * 100).ToString("0", CultureInfo.InvariantCulture) + "%" : "HP " + (v * 100).ToString("0", CultureInfo.InvariantCulture) + "%";
			filter.ValueChanging += (_, e) =>
			{
				if (!_sync)
					Run("dj.setFilter", Args(deck, ("value", JsonValue.Create(Math.Abs(e.Value) < 0.02 ? 0 : e.Value))));
			};
			Hint.SetText(filter, "Filter: turn left for low-pass, right for high-pass; centre is off. Double-click types a value, Alt-click centres it.");
			column.Children.Add(new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 20, 0), Children = { Caption("Filter", 9), filter } });
			_phones[deck] = Toggle("Phones", 66, 18);
			_phones[deck].HorizontalAlignment = HorizontalAlignment.Center;
			_phones[deck].Margin = new Thickness(0, 2, 0, 0);
			_phones[deck].Click += (_, _) =>
			{
				if (_vm is { } vm)
					Run("dj.setMixer", Args(deck, ("cue", JsonValue.Create(!vm.Session.DjDecks[deck].Cue))));
			};
			Hint.SetText(_phones[deck], "Pre-fader listen on outputs 3/4 (headphones).");
			column.Children.Add(_phones[deck]);
			// The level meter beside the channel fader
			// (the fader widens to the factory's 26 px to match).
			_meters[deck].Width = 6;
			_meters[deck].Height = 84;
			_volumes[deck].Width = 26;
			_volumes[deck].Height = 84;
			_volumes[deck].AttachedToVisualTree += (_, _) =>
				_volumes[deck].Accent = DjTheme.Accent(this, deck);
			_volumes[deck].ValueChanging += (_, value) =>
			{
				if (!_sync)
					Run("dj.setMixer", Args(deck, ("volume", JsonValue.Create(value))));
			};
			Hint.SetText(_volumes[deck], "Channel fader; double-click types a value, Alt-click sets 0 dB.");
			column.Children.Add(new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 4,
				HorizontalAlignment = HorizontalAlignment.Center,
				Margin = new Thickness(0, 3, 0, 0),
				Children = { _meters[deck], _volumes[deck] }
			});
			var column2 = Section(column);
			// A and B left and right of the headphone column.
			Grid.SetColumn(column2, deck == 0 ? 0 : 2);
			strip.Children.Add(column2);
		}
		Hint.SetText(_phoneMix, "Headphones: cue (left) to master (right).");
		Hint.SetText(_phoneGain, "Headphones level.");
		_phoneMix.Width = _phoneGain.Width = 44;
		_autoGainOn.Click += (_, _) => _vm?.KeyCommands.Find("dj.toggleAutoGain")?.Run();
		Hint.SetText(_autoGainOn, "Auto Gain on load: Trim levels each clip loaded on a deck to -12 dB RMS (A next to Trim applies it now).");
		var headphones = new StackPanel { Spacing = 6 };
		headphones.Children.Add(new StackPanel { Children = { Caption("Cue/Mix", 9), _phoneMix } });
		headphones.Children.Add(new StackPanel { Children = { Caption("Phones", 9), _phoneGain } });
		headphones.Children.Add(new StackPanel { Spacing = 1, Margin = new Thickness(0, 6, 0, 0), Children = { Caption("Gain", 9), _autoGainOn } });
		var mixer = Section(headphones);
		Grid.SetColumn(mixer, 1);
		strip.Children.Add(mixer);

		var aLetter = new TextBlock { Text = "A", FontWeight = FontWeight.SemiBold, FontSize = 10, VerticalAlignment = VerticalAlignment.Center };
		var bLetter = new TextBlock { Text = "B", FontWeight = FontWeight.SemiBold, FontSize = 10, VerticalAlignment = VerticalAlignment.Center };
		aLetter.AttachedToVisualTree += (_, _) => aLetter.Foreground = AccentBrush(0);
		bLetter.AttachedToVisualTree += (_, _) => bLetter.Foreground = AccentBrush(1);
		var knobs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center, Children = { aLetter, _cross, bLetter } };
		Hint.SetText(_cross, "Crossfader (equal power); double-click types a value, Alt-click centres it.");
		var center = new StackPanel { Spacing = 4, Margin = new Thickness(5, 0, 5, 5) };
		center.Children.Add(strip);
		// The crossfader in its own section below the strips.
		center.Children.Add(Section(new StackPanel { Spacing = 2, Children = { Caption("Crossfader", 9), knobs } }));
		// The title row: the device name at the left and the waveform page
		// switch at the right end.
		var title = new TextBlock { Text = "Mixer", Classes = { "deviceName" }, VerticalAlignment = VerticalAlignment.Center };
		// The waveform page switch: split decks below or both
		// waveforms above one another.
		Hint.SetText(_splitTab, "Waveforms: each deck shows its own, left and right.");
		Hint.SetText(_stackTab, "Waveforms: both decks full width, one under the other.");
		_splitTab.Click += (_, _) => SetWaveLayout(false);
		_stackTab.Click += (_, _) => SetWaveLayout(true);
		var mixerHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 1 };
		mixerHeader.Margin = new Thickness(8, 0, 4, 0);
		mixerHeader.Children.Add(title);
		Grid.SetColumn(_splitTab, 1);
		Grid.SetColumn(_stackTab, 2);
		mixerHeader.Children.Add(_splitTab);
		mixerHeader.Children.Add(_stackTab);
		return DeviceFrame("DjMixer", mixerHeader, center, new Thickness(6, 0));
	}

	// The waveform page switch: decks with their own waveforms, or the stacked
	// waveforms above them.
	private void SetWaveLayout(bool stacked)
	{
		// The layout is stored in the view model; clicking the already active tab sends no toggle,
		// and the buttons are restyled either way.
		if (_vm is { } vm && vm.DjStackedWaves != stacked)
			vm.KeyCommands.Find("dj.toggleWaveLayout")?.Run();
		ApplyWaveLayout();
	}

	// The Split / Stacked pair in the mixer header is one switch with two
	// states: mirrored on both buttons, lit on the current layout.
	private void ApplyWaveLayout()
	{
		var stacked = _vm?.DjStackedWaves ?? false;
		// Build sets _stackedHost before the constructor's first call here, so it is never null at
		// this point.
		_stackedHost.IsVisible = stacked;
		_splitTab.Classes.Set("on", !stacked);
		_stackTab.Classes.Set("on", stacked);
		// Stacked hides the deck's own waveform; the overview takes its star row.
		for (var d = 0; d < 2; d++)
		{
			_waves[d].IsVisible = !stacked;
			// Stacked hides the big wave, so the overview's row takes the free height; split gives
			// it back to the wave and pins the overview at 28.
			_screens[d].RowDefinitions[0].Height = stacked ? GridLength.Auto : GridLength.Star;
			_screens[d].RowDefinitions[1].Height = stacked ? GridLength.Star : GridLength.Auto;
			// NaN lets the overview stretch over its star row.
			_overviews[d].Height = stacked ? double.NaN : 28;
		}
	}

	// The bottom panel: the session launcher and the playlist behind two tabs,
	// with Stop All at the right end of the title.
	private Border BuildBottom()
	{
		_launcherHost = new Border { Classes = { "liveDisplay" }, Padding = new Thickness(1), Child = _launcherScroll };
		_playlistHost = BuildPlaylist();
		var stop = new Button { Content = AlsaFen.App.Controls.Icons.WithText(AlsaFen.App.Controls.IconKind.Stop, "Stop All"), Classes = { "titleIcon" }, VerticalAlignment = VerticalAlignment.Center };
		stop.Click += (_, _) => _vm?.Execute("session.stopAll", null);
		Hint.SetText(stop, "Stop all Session clips (decks keep playing).");
		Hint.SetText(_sessionTab, "Session clips: launch them as in Session view; drag an audio clip onto a deck to load it.");
		Hint.SetText(_playlistTab, "Playlist: Session audio clips by track, with A/B load buttons.");
		_sessionTab.Click += (_, _) => ShowPlaylist(false);
		_playlistTab.Click += (_, _) => ShowPlaylist(true);
		// One baseline for the tabs: Session and
		// Playlist start at the panel's left inset, while Stop All stays alone
		// at the right end of the same line.
		var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"), ColumnSpacing = 1 };
		header.Margin = new Thickness(6, 0, 4, 0);
		Grid.SetColumn(_playlistTab, 1);
		Grid.SetColumn(stop, 3);
		header.Children.Add(_sessionTab);
		header.Children.Add(_playlistTab);
		header.Children.Add(stop);
		// Launcher and playlist share one place, switched by the two tabs above.
		var host = new Panel { Margin = new Thickness(5, 0, 5, 5) };
		host.Children.Add(_launcherHost);
		host.Children.Add(_playlistHost);
		ShowPlaylist(false);
		// Its own device frame.
		return DeviceFrame("DjSession", header, host, new Thickness(0));
	}

	private void ShowPlaylist(bool playlist)
	{
		_launcherHost.IsVisible = !playlist;
		_playlistHost.IsVisible = playlist;
		_sessionTab.Classes.Set("on", !playlist);
		_playlistTab.Classes.Set("on", playlist);
	}

	private Border BuildPlaylist()
	{
		var flow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 6 };
		for (var d = 0; d < 2; d++)
		{
			_playlistTracks[d].Height = 22;
			_playlistTracks[d].FontSize = 11;
			_playlistTracks[d].HorizontalAlignment = HorizontalAlignment.Stretch;
			_playlistTracks[d].SelectionChanged += (_, _) =>
			{
				if (!_sync)
					RebuildPlaylist();
			};
			var scroll = new ScrollViewer { Content = _playlistRows[d], HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
			var deck = new DockPanel { LastChildFill = true };
			DockPanel.SetDock(_playlistTracks[d], Dock.Top);
			_playlistTracks[d].Margin = new Thickness(0, 0, 0, 3);
			deck.Children.Add(_playlistTracks[d]);
			deck.Children.Add(new Border { Classes = { "liveDisplay" }, Padding = new Thickness(2), Child = scroll });
			Grid.SetColumn(deck, d);
			flow.Children.Add(deck);
		}
		return new Border { Name = "DjPlaylist", Child = flow };
	}

	private void RebuildPlaylist()
	{
		// Rows are rebuilt from scratch, so the old buttons are dropped from the list with them.
		_playlistLoads.Clear();
		for (var d = 0; d < 2; d++)
		{
			_playlistRows[d].Children.Clear();
			var track = _playlistTracks[d].SelectedItem as TrackChoice;
			// A track with no selection compares with null and gets no rows, showing the empty
			// note.
			var items = _choices.Where(c => c.Track == track?.Id).ToArray();
			for (var i = 0; i < items.Length; i++)
			{
				var choice = items[i];
				var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 2 };
				var name = new TextBlock { Text = choice.Label, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, FontSize = 11, Margin = new Thickness(5, 0) };
				row.Children.Add(name);
				for (var deck = 0; deck < 2; deck++)
				{
					var (deckIndex, letter) = (deck, deck == 0 ? "A" : "B");
					var glyph = new TextBlock { Text = letter, FontWeight = FontWeight.SemiBold, FontSize = 10 };
					var button = new Button
					{
						Content = glyph,
						Name = $"DjPlaylistLoad{letter}{d}",
						Tag = choice,
						Width = 24,
						Height = 18,
						Padding = new Thickness(0),
						Classes = { "liveTab" },
						HorizontalContentAlignment = HorizontalAlignment.Center
					};
					Hint.SetText(button, "Load on deck " + letter + ".");
					button.AttachedToVisualTree += (_, _) => glyph.Foreground = AccentBrush(deckIndex);
					button.Click += (_, _) => Run("dj.load", Args(deckIndex, ("trackId", JsonValue.Create(choice.Track)), ("sceneId", JsonValue.Create(choice.Scene))));
					// Load buttons start disabled while their deck plays, the same rule as
					// dropping on a deck; they are kept in _playlistLoads to be updated later.
					button.IsEnabled = _vm is not null && !_vm.Session.GetDjState(deckIndex).Playing;
					_playlistLoads.Add((button, deckIndex));
					Grid.SetColumn(button, deck + 1);
					row.Children.Add(button);
				}
				// Every second row gets the section background.
				var line = new Border { Child = row, Padding = new Thickness(0, 2), CornerRadius = new CornerRadius(2) };
				if (i % 2 == 1)
					line.Bind(Border.BackgroundProperty, line.GetResourceObservable("Nd.Brush.DeviceSection"));
				_playlistRows[d].Children.Add(line);
			}
			if (items.Length == 0)
				_playlistRows[d].Children.Add(new TextBlock { Text = "No enabled audio clips in this Session column", FontSize = 11, Opacity = 0.6, Margin = new Thickness(5, 3) });
		}
	}

	private void PickSource(int deck)
	{
		var menu = new ContextMenu();
		if (_choices.Length == 0)
			menu.Items.Add(new MenuItem { Header = "No enabled audio clips in Session", IsEnabled = false });
		foreach (var choice in _choices)
		{
			// Records compare by value, so the check finds the selected clip even when the choices
			// were rebuilt.
			var item = new MenuItem { Header = choice.Label, Icon = Equals(choice, _selected[deck]) ? AlsaFen.App.Controls.Icons.Check() : null };
			item.Click += (_, _) =>
			{
				_selected[deck] = choice;
				Refresh();
			};
			menu.Items.Add(item);
		}
		// The menu is built on each click, so it always lists the current choices.
		_sourcePick[deck].ContextMenu = menu;
		menu.Open(_sourcePick[deck]);
	}

	// The beat-grid editors: halve / double the detected tempo, nudge the grid
	// offset 5 ms earlier / later, or put the bar start on the playhead.
	private void EditGrid(int deck, int action)
	{
		if (_vm is not { } vm || vm.Session.DjDecks[deck] is not { Clip: not null } model)
			return;
		var state = vm.Session.GetDjState(deck);
		// Seconds times beats per second: at 120 BPM, 0.005 × 120 / 60 = 0.01 beat per nudge.
		var step = 0.005 * model.SourceTempo / 60; // 5 ms at the current tempo, in beats
		// Folds a beat into one 4-beat bar, also for negatives: −0.25 gives 3.75, 5 gives 1, so a
		// nudge past beat 0 wraps to the bar end instead of going negative.
		static double Wrap(double beat) => beat - 4 * Math.Floor(beat / 4);
		switch (action)
		{
			case 0:
				Run("dj.setGrid", Args(deck, ("bpm", JsonValue.Create(model.SourceTempo / 2))));
				break;
			case 1:
				Run("dj.setGrid", Args(deck, ("bpm", JsonValue.Create(model.SourceTempo * 2))));
				break;
			default:
				// Actions 2 and 3 nudge the current offset; "Set 1" (action 4) takes the playhead
				// beat, folded into the bar, as the new offset.
				var offset = action == 2 ? Wrap(model.GridOffset - step) : action == 3 ? Wrap(model.GridOffset + step) : Wrap(state.Beat);
				// An offset past the clip length falls back to 0, so a very short clip never gets
				// a bar start beyond its end.
				Run("dj.setGrid", Args(deck, ("offset", JsonValue.Create(offset < state.Length ? offset : 0))));
				break;
		}
	}

	private void PickFx(int deck)
	{
		if (_vm is not { } vm)
			return;
		var menu = new ContextMenu();
		var current = vm.Session.DjDecks[deck].Fx;
		foreach (var (type, name, _) in FxChoices)
		{
			var item = new MenuItem { Header = name, Icon = type == current ? AlsaFen.App.Controls.Icons.Check() : null };
			// The effect goes as its lower-case enum name, e.g. Echo becomes "echo".
			item.Click += (_, _) => Run("dj.setFx", Args(deck, ("type", JsonValue.Create(type.ToString().ToLowerInvariant()))));
			menu.Items.Add(item);
		}
		_fxPick[deck].ContextMenu = menu;
		menu.Open(_fxPick[deck]);
	}

	// The index of the tempo segment at the deck's playhead.
	private static int CurrentSegment(MainViewModel vm, int deck) =>
		vm.Session.DjDecks[deck].Grid.Segment(vm.Session.GetDjState(deck).Beat);

	// The marker row: add a marker on the nearest
	// beat, delete the current segment's one, nudge it one beat, apply the
	// tempo-detection suggestions.
	private void EditMarkers(int deck, int action)
	{
		if (_vm is not { } vm || vm.Session.DjDecks[deck] is not { Clip: not null } model)
			return;
		var current = CurrentSegment(vm, deck);
		var grid = model.Grid;
		switch (action)
		{
			case 0:
				Run("dj.addTempoMarker", Args(deck));
				break;
			case 1:
				// The first segment's marker is never removed, so index 0 is skipped.
				if (current > 0)
					Run("dj.removeTempoMarker", Args(deck, ("index", JsonValue.Create(current))));
				break;
			case 2 or 3:
				// Segment 0 is the start of the grid; only later markers can be nudged.
				if (current != 0)
				{
					// One musical beat earlier or later, clipped by the grid of
					// the markers before it.
					var old = grid.Music(model.Markers[current].Beat) + (action == 2 ? -1 : 1);
					// Take(current) keeps the markers before this one; the marker being moved and
					// those after it have no say in where it lands.
					var resorted = new DjBeatGrid(model.SourceTempo, [.. model.Markers.Take(current)]);
					Run("dj.moveTempoMarker", Args(deck, ("index", JsonValue.Create(current)), ("beat", JsonValue.Create(resorted.Clip(old)))));
				}
				break;
			default:
				Run("dj.applyTempoSuggestions", Args(deck));
				break;
		}
	}

	private static JsonObject Args(int deck, params (string Key, JsonNode? Value)[] values)
	{
		// Every command argument carries the deck index; the given pairs are added after it and
		// may overwrite it.
		var args = new JsonObject { ["deck"] = deck };
		foreach (var (key, value) in values)
			args[key] = value;
		return args;
	}

	// Every change goes through the view model's command dispatch,
	// then the view refreshes.
	private void Run(string id, JsonObject args)
	{
		// Refreshes even without a view model, so the controls fall back to their empty state.
		_vm?.Execute(id, args);
		Refresh();
	}

	private void Bind(MainViewModel? vm)
	{
		// Attach and DataContext changes both call Bind, often with the same view model; without
		// this guard handlers would be added twice.
		if (ReferenceEquals(vm, _vm))
			return;
		if (_vm is not null)
		{
			_vm.Session.Changed -= Changed;
			_vm.DjTick -= Changed;
			_vm.PropertyChanged -= ViewModelChanged;
			// The import operations were registered on the old view model and are unregistered
			// with it, so they never capture a detached view.
			_vm.KeyCommands.Remove("dj.a.importAudio");
			_vm.KeyCommands.Remove("dj.b.importAudio");
		}
		_vm = vm;
		// The cached project belongs to the old view model.
		_sourceProject = null;
		if (vm is not null)
		{
			vm.Session.Changed += Changed;
			vm.DjTick += Changed;
			vm.PropertyChanged += ViewModelChanged;
			// The deck's Import button imports an audio file into a new clip and
			// loads it on that deck; registered once
			// here so the dispatch can invoke it.
			for (var d = 0; d < 2; d++)
			{
				var deck = d;
				vm.RegisterUiOperation(d == 0 ? "dj.a.importAudio" : "dj.b.importAudio", "DJ", "Import Audio to Deck " + (d == 0 ? "A" : "B"),
					null, () => _ = ImportAudioAsync(deck));
			}
		}
		// An attach must pick up the persisted stacked layout too.
		ApplyWaveLayout();
		AttachLauncher();
		Refresh();
	}

	// The session launcher mounts only while the DJ tab is shown.
	private void AttachLauncher()
	{
		// Mounting and unmounting only on change keeps the launcher from being re-parented on
		// every property notification.
		if (_vm is { ShowDj: true } && _launcherScroll.Content is null)
			_launcherScroll.Content = _launcher;
		else if ((_vm is not { ShowDj: true }) && _launcherScroll.Content is not null)
			_launcherScroll.Content = null;
	}

	private void ViewModelChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(MainViewModel.DjStackedWaves))
		{
			ApplyWaveLayout();
			Refresh();
		}
		else if (e.PropertyName == nameof(MainViewModel.ShowDj))
		{
			AttachLauncher();
			Refresh();
		}
		else if (e.PropertyName == nameof(MainViewModel.DjAutoGain))
			Refresh();
	}

	// The Import button's file dialog (audio browser-comparable filter); the
	// import and load run through the command dispatch like the loads. Cancel
	// creates nothing.
	private async Task ImportAudioAsync(int deck)
	{
		if (_vm is not { } vm || TopLevel.GetTopLevel(this) is not { } top)
			return;
		// A user's project switch while the dialog is open must not land the
		// picked clip in the new project (review finding 25).
		var generation = vm.Session.ProjectGeneration;
		try
		{
			var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
			{
				Title = "Import audio to DJ deck",
				AllowMultiple = false,
				FileTypeFilter = [new FilePickerFileType("Audio") { Patterns = [.. BrowserViewModel.AudioExtensions.Select(e => "*" + e)] }]
			});
			// The picker awaits; the view can rebind, the session be disposed or the project
			// change meanwhile, and any of these drops the pick.
			if (!ReferenceEquals(vm, _vm) || vm.Session.IsDisposed || generation != vm.Session.ProjectGeneration)
				return;
			if (files.FirstOrDefault()?.TryGetLocalPath() is { } path)
				Run("dj.importAudio", Args(deck, ("path", JsonValue.Create(path))));
		}
		catch (Exception ex) when (ex is IOException or InvalidOperationException or NotSupportedException)
		{
			vm.InfoText = ex.Message;
		}
	}

	private void Changed(object? sender, EventArgs e)
	{
		Refresh();
		// The launcher refreshes its playback state only while the DJ tab is shown.
		if (_vm is { ShowDj: true })
			_launcher.RefreshPlayback();
	}

	// The displayed clock's minutes:seconds with tenths, what the
	// reference's remaining counter shows.
	private static string Clock(double seconds)
	{
		// Rounded to tenths first so the minutes and the seconds come from the same value; 59.96
		// becomes 60.0 and shows 1:00.0, not 0:60.0. Negative times show as 0:00.0.
		seconds = Math.Round(Math.Max(0, seconds), 1, MidpointRounding.AwayFromZero);
		var minutes = (int)(seconds / 60);
		return minutes + ":" + (seconds - minutes * 60).ToString("00.0", CultureInfo.InvariantCulture);
	}

	// The audio clips of the session: the enabled audio clips, named by track,
	// scene and clip.
	private sealed record Choice(ulong Track, ulong Scene, string Label, string Clip)
	{
		public override string ToString() => Label;
	}

	private sealed record TrackChoice(ulong Id, string Name)
	{
		public override string ToString() => Name;
	}
}
