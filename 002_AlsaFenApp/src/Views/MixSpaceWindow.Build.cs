/*
 * Builds the Mix Space window: the constructor creates the overhead scene view, the side view, the
 * timeline, the motion graph and the report lines, then about eighty buttons, checkboxes, combo
 * boxes and number fields. Each control does one of three things: it sends a named command to the
 * view model through Execute (with JSON arguments where needed), it sets a display property on the
 * scene view, or it calls a handler method of this class. The controls are then arranged as a main
 * toolbar and six collapsible rows, only one of which is open at a time. Everything is docked
 * around the scene, which fills the space left over. Last, the constructor attaches the timer,
 * open, close and session-change handlers and calls Refresh once, so the report is filled before
 * the window first shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AlsaFen.App.Controls;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.AutoMix;
using AlsaFen.Engine;

namespace AlsaFen.App.Views;

/// <summary>The Mix Space: a window with the room from above — the listener at the bottom, the sound
/// sources around — where a track's angle and depth ARE its panning and front–back distance.
/// Not a plugin slot: a job across the whole mix, so it opens from the Mix Space button instead of the
/// plugin menu. One window, one shared view; opening it again shows it already open.</summary>
public sealed partial class MixSpaceWindow : Window
{
    /// <summary>
    /// Every handler reaches the project through this view model: commands go through Execute by
    /// name, and live state is read from Session.
    /// </summary>
    private readonly MainViewModel _vm;
    /// <summary>
    /// At 33 ms the timer ticks about 30 times a second. A DispatcherTimer does not run until it is
    /// started; the constructor only attaches TimerTick to it.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    /// <summary>
    /// The place line stays on one line and is cut with an ellipsis, so a long text never makes the
    /// report taller. The masking text below wraps instead.
    /// </summary>
    private readonly TextBlock _place = new() { FontSize = 10, Name = "MixSpacePlace", TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _masking = new() { FontSize = 10, Name = "MixSpaceOverlaps", TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The camera picker for Hand Control. It is filled by FillCameras, and its entries line up one
    /// to one with _cameras.
    /// </summary>
    private readonly ComboBox _camera = new()
    {
        Name = "MixSpaceCamera",
        Height = 22,
        MinWidth = 150,
        MaxWidth = 220,
        FontSize = 10,
    };
    private List<HandTracking.Camera> _cameras = new();  // index-aligned with _camera
    /// <summary>
    /// The status text for Hand Control. It sits in the More row next to the checkbox and the
    /// camera picker.
    /// </summary>
    private readonly TextBlock _handsStatus = new()
    {
        Name = "MixSpaceHandStatus",
        FontSize = 10,
        VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// A single gesture reader for the window's lifetime, so gesture state carries from one camera
    /// frame to the next.
    /// </summary>
    private readonly HandGestures _gestures = new();
    /// <summary>
    /// All four slots start as null and are read as nullable everywhere they are used.
    /// </summary>
    private readonly TextBox?[] _numbers = new TextBox?[4];     // the numbers row
    /// <summary>
    /// The plane balance report line. It wraps and is drawn in the theme's dim text brush, as set
    /// further down.
    /// </summary>
    private readonly TextBlock _planes = new()
    {
        Name = "MixSpacePlaneBalance",
        FontSize = 10,
        TextWrapping = TextWrapping.Wrap,
    };
    /// <summary>
    /// This is a field rather than a local, unlike most buttons here, so other members of the class
    /// can reach this button after construction.
    /// </summary>
    private readonly Button _placeAll;
    /// <summary>
    /// The panel starts hidden. The scroller that holds it binds its own visibility to this
    /// panel's, so showing or hiding the panel alone opens or closes the whole left column.
    /// </summary>
    private readonly StackPanel _soundPanel = new() { Name = "MixSpaceSoundList", Spacing = 4, IsVisible = false };
    private readonly StackPanel _soundRows = new() { Spacing = 2 };   // the rows; the panel also holds the search
    /// <summary>
    /// The search box lives in _soundPanel above _soundRows, so filtering can rebuild the rows
    /// without touching the box.
    /// </summary>
    private readonly TextBox _soundSearch = new()
    {
        Name = "MixSpaceSoundSearch",
        PlaceholderText = "Find a track",
        Height = 22,
        MinHeight = 22,
        FontSize = 10,
    };
    /// <summary>
    /// The key table starts hidden. Like the sound list, its scroller follows its visibility, so
    /// the right-hand column appears only while the table is shown.
    /// </summary>
    private readonly StackPanel _keyTable = new()
    {
        Name = "MixSpaceKeyTable",
        Spacing = 3,
        IsVisible = false,
    };
    /// <summary>
    /// Membership is by exact double equality, so a value must match the stored number bit for bit
    /// to count as picked.
    /// </summary>
    private readonly HashSet<double> _keyPicked = new();                     // the keyframes chosen in that table
    /// <summary>
    /// Not readonly: a copy replaces the whole list instead of adding to it.
    /// </summary>
    private List<MixSpaceKeyframe> _copiedKeys = new();                      // a track's movement, copied
    private readonly ComboBox _scenes;                                       // saved scenes of this project
    private readonly Button _hearScene;                                      // recall it temporarily: A, then B
    private readonly ComboBox _selections;                                   // saved selections of this project
    private readonly DragNumberBox _patternBars;                             // how long it lasts
    private readonly DragNumberBox _patternSwing;                            // how far it reaches
    private readonly DragNumberBox _patternDepth;                            // how far front and back
    private readonly CheckBox _patternSection;                               // write it over the whole section, not four bars

    /// <summary>
    /// The constructor is private, so only code inside this class can create the window.
    /// </summary>
    private MixSpaceWindow(MainViewModel vm)
    {
        // The view model is stored first because many lambdas below read _vm, and the Refresh at
        // the end needs it.
        _vm = vm;
        Title = "Mix Space";
        Width = 980;
        Height = 660;
        MinWidth = 640;
        MinHeight = 440;
        // CenterOwner centres the window over the window passed as its owner when it is shown.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // The theme's panel colour.
        this.Bind(BackgroundProperty, this.GetResourceObservable("Nd.Brush.Panel"));

        // The scene view is created before any control, because most handlers below write its
        // properties (Labels, ColorMode, Filter and so on).
        View = new MixSpaceView(vm) { Name = "MixSpaceScene" };
        // The view asks the session for the bands and the togetherness where they are heard.
        View.Bands = vm.Session.MixSpaceBandsHeard;
        // Set the same way as Bands, from the session's Auto Mix togetherness.
        View.Together = vm.Session.AutoMixTogether;
        // Each edit made in the scene calls Refresh, so the number fields and report lines follow
        // every drag.
        View.Edited += Refresh;
        View.GroupChanged += () => soloGroup.IsChecked = false;     // a new group is no longer heard alone

        // Only this button and the few named here are kept in fields. Most controls are locals
        // captured by their own handlers and by the row lists further down.
        _placeAll = new Button { Content = "Place All Tracks", Classes = { "liveTab" }, Height = 22,
                                 Name = "MixSpacePlaceAll",
                                 HorizontalContentAlignment = HorizontalAlignment.Center };
        Hint.SetText(_placeAll, "Put Mix Space on every track that has none (they start where their pan points); with the Magnet on, a new one that masks another goes to the nearest free spot.");
        // A null result from Execute counts as not done, and the view model's InfoText is kept in
        // _note to be shown. On success _note is left as it was. Refresh runs either way.
        _placeAll.Click += (_, _) => { if (vm.Execute("mixspace.placeAll") is null) _note = vm.InfoText; Refresh(); };

        var reset = new Button { Content = "Reset Selected", Classes = { "liveTab" }, Height = 22,
                                 Name = "MixSpaceReset",
                                 HorizontalContentAlignment = HorizontalAlignment.Center };
        Hint.SetText(reset, "Put the selected track back at the front and centre.");
        // Without a selected track nothing is sent, but Refresh still runs. The track id goes to
        // the command as the JSON field trackId.
        reset.Click += (_, _) => { if (vm.Session.SelectedTrackId is { } id) vm.Execute("mixspace.reset", new JsonObject { ["trackId"] = id }); Refresh(); };

        var keyframe = new Button { Content = "Keyframe at Playhead", Classes = { "liveTab" },
                                    Height = 22, Name = "MixSpaceKeyframe",
                                    HorizontalContentAlignment = HorizontalAlignment.Center };
        Hint.SetText(keyframe, "Write the selected track's place at the playhead as a keyframe of its movement: Mix Space, the fader, the pan and the room send move together.");
        // Nothing happens when no track is selected. Otherwise AddKeyframe does the work and this
        // handler adds no Refresh of its own.
        keyframe.Click += (_, _) => { if (vm.Session.SelectedTrackId is { } id) AddKeyframe(id); };

        // Index 0 (Orbit) is chosen at start, so a pattern can be written without first picking a
        // shape. The chosen text is lower-cased before it is used.
        var shape = new ComboBox
        {
            Name = "MixSpacePatternShape",
            ItemsSource = new[] { "Orbit", "Pendulum", "Approach", "Drift" },
            SelectedIndex = 0,
            Height = 22,
            MinHeight = 22,
            FontSize = 10,
        };

        var pattern = new Button
        {
            Content = "Write Pattern", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceWritePattern",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(pattern, "Write a movement for the selected track from the playhead, four bars, one cycle a bar: Orbit "
            + "circles it through the room, Pendulum swings it left and right, Approach brings it nearer "
            + "and back, Drift lets it wander slowly.");

        // The length in bars, from a quarter bar to 16, in quarter steps. For example, 1 shows as
        // "1 bar", 0.25 as "0.25 bars" and 2 as "2 bars", because only exactly 1 drops the "s".
        _patternBars = new DragNumberBox
        {
            Name = "MixSpacePatternBars",
            Classes = { "field" },
            Minimum = 0.25,
            Maximum = 16,
            Value = 1,
            DefaultValue = 1,
            Step = 0.25,
            FineStep = 0.25,
            Width = 60,
            Formatter = v => $"{v:0.##} bar{(v == 1 ? "" : "s")}",
        };
        // The swing runs from 0° to 90°, in steps of 5 (or 1 on a fine drag). A value of 30 shows
        // as "30°", with no decimals.
        _patternSwing = new DragNumberBox
        {
            Name = "MixSpacePatternSwing",
            Classes = { "field" },
            Minimum = 0, Maximum = 90,
            Value = 30, DefaultValue = 30,
            Step = 5, FineStep = 1,
            Width = 50,
            Formatter = v => $"{v:0}°",
        };
        // The depth runs from 0 to 4 octaves, in steps of 0.25 (or 0.05 on a fine drag). For
        // example, 0.5 shows as "0.5 oct" and 1.25 as "1.25 oct".
        _patternDepth = new DragNumberBox
        {
            Name = "MixSpacePatternDepth",
            Classes = { "field" },
            Minimum = 0, Maximum = 4,
            Value = 0.5, DefaultValue = 0.5,
            Step = 0.25, FineStep = 0.05,
            Width = 56,
            Formatter = v => $"{v:0.##} oct",
        };
        // The loop variable is captured fresh on each pass, so each handler writes the live value
        // back only into its own box: bars into bars, swing into swing.
        foreach (var field in new[] { _patternBars, _patternSwing, _patternDepth })
            field.ValueChanging += (_, e) => field.Value = e.Value;

        // Off by default. It is read when the pattern is written, not when it is toggled.
        _patternSection = new CheckBox
        {
            Name = "MixSpacePatternSection",
            Content = "Section",
            FontSize = 10,
        };
        Hint.SetText(_patternSection, "Write the pattern over the whole section the playhead is in, not four bars.");

        pattern.Click += (_, _) =>
        {
            // For example, "Orbit" becomes "orbit". WritePattern reads the bars, swing, depth and
            // section fields itself, so only the shape is passed.
            WritePattern(((string)shape.SelectedItem!).ToLowerInvariant());
        };

        // No items are given here; the scene list is filled from the project elsewhere, and the
        // placeholder shows while nothing is chosen.
        _scenes = new ComboBox
        {
            Name = "MixSpaceScenes",
            MinWidth = 90,
            Height = 22,
            MinHeight = 22,
            FontSize = 10,
            PlaceholderText = "Scenes",
        };
        var saveScene = new Button
        {
            Content = "Save Scene…", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceSaveScene",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(saveScene, "Keep where every placed track stands now as a named scene of the project.");
        // Each scene button calls one method of this class, and that method decides which scene is
        // chosen by reading _scenes.
        saveScene.Click += (_, _) => SaveScene();
        var recallScene = new Button
        {
            Content = "Recall", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceRecallScene",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(recallScene, "Put every track of the chosen scene back where it stood (one Undo step).");
        recallScene.Click += (_, _) => RecallScene();
        var recallPart = new Button
        {
            Content = "Recall Selected", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceRecallSelected",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(recallPart, "Put only the chosen tracks (the group, else the selected track) where the scene has them; the rest and the room stay.");
        recallPart.Click += (_, _) => RecallPartOfScene();
        var morphScene = new Button
        {
            Content = "Morph", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceMorphScene",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(morphScene, "Move the tracks into the chosen scene over four bars from the playhead, as keyframes of their movement.");
        morphScene.Click += (_, _) => MorphScene();

        var motion = new Button
        {
            Content = "Motion…", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceMotion",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(motion, "The selected track's movement: copy it, paste it onto another track (as it is, mirrored or a bar later), or quantize its keyframes.");
        // The menu buttons pass themselves in, so their menu can open next to them.
        motion.Click += (_, _) => ShowMotionMenu(motion);

        var rotate = new Button
        {
            Content = "Rotate…", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceRotate",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(rotate, "Turn the scene around the listener — the sounds chosen with Shift+click, else every placed track — with their movement. One Undo step.");
        rotate.Click += (_, _) => ShowRotateMenu(rotate);

        // The hold-to-hear buttons: press and release are one action, and a lost capture
        // releases as well.
        var spotlight = new Button
        {
            Content = "Spotlight", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceSpotlight",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(spotlight, "Hold: hear the selected track in the mix with every other track 10 dB down; let go — all as they were. Nothing changes.");
        // Tunnel routing with handledEventsToo means this runs even though the Button marks the
        // press as handled for its own click logic. The press passes the selected track id, which
        // may be null when nothing is selected.
        spotlight.AddHandler(InputElement.PointerPressedEvent, (_, _) => _vm.Session.SpotlightMixSpace(_vm.Session.SelectedTrackId),
                             RoutingStrategies.Tunnel, handledEventsToo: true);
        // Passing null ends the spotlight. Release and lost capture both end it, so the mix cannot
        // stay spotlit if the pointer is taken away mid-hold.
        spotlight.AddHandler(InputElement.PointerReleasedEvent, (_, _) => _vm.Session.SpotlightMixSpace(null),
                             RoutingStrategies.Tunnel, handledEventsToo: true);
        spotlight.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) => _vm.Session.SpotlightMixSpace(null),
                             RoutingStrategies.Direct, handledEventsToo: true);

        var mono = new Button
        {
            Content = "Mono", Classes = { "liveTab" }, Height = 22, Name = "MixSpaceMono",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(mono, "Hold: hear the whole mix in mono — what thins out or disappears there; let go — stereo again. Nothing changes.");
        // Same pattern as Spotlight: true on press, false on both release and lost capture, so the
        // mono check always ends with the hold.
        mono.AddHandler(InputElement.PointerPressedEvent, (_, _) => _vm.Session.SetMixSpaceMonoCheck(true),
                        RoutingStrategies.Tunnel, handledEventsToo: true);
        mono.AddHandler(InputElement.PointerReleasedEvent, (_, _) => _vm.Session.SetMixSpaceMonoCheck(false),
                        RoutingStrategies.Tunnel, handledEventsToo: true);
        mono.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) => _vm.Session.SetMixSpaceMonoCheck(false),
                        RoutingStrategies.Direct, handledEventsToo: true);

        var exportScenes = new Button
        {
            Content = "Export…", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceExportScenes",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(exportScenes, "Save the project's scenes to a file, to use them in another project (tracks are found by name, else by role).");
        // Scene export and import use named handlers rather than lambdas.
        exportScenes.Click += OnExportScenesClick;
        var importScenes = new Button
        {
            Content = "Import…", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceImportScenes",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(importScenes, "Read scenes from a file: each place goes to the track of the same name, else of the same role. One Undo step.");
        importScenes.Click += OnImportScenesClick;
        _hearScene = new Button
        {
            Content = "A/B", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceHearScene",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(_hearScene, "Hear the chosen scene against the mix as it is now; press again to go back. Nothing stays changed.");
        // Kept as a field, not a local, so other members of the class can reach this button after
        // construction.
        _hearScene.Click += (_, _) =>
        {
            HearScene();
        };

        var untangle = new Button
        {
            Content = "Untangle", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceUntangle",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(untangle, "Move the placed tracks (not the kick, bass, snare or vocal) to where they mask each other least, as little as that allows. One Undo step.");
        untangle.Click += (_, _) =>
        {
            // Unlike Place All, a successful untangle clears _note, so a message left by an
            // earlier failed run disappears.
            _note = _vm.Execute("mixspace.untangle") is null ? _vm.InfoText : null;
            Refresh();
        };

        // Hidden until the Side View box is ticked. The left margin keeps it apart from the scene
        // when it docks on the right.
        SideView = new MixSpaceSideView(vm) { Name = "MixSpaceSideView", IsVisible = false, Margin = new Thickness(6, 0, 0, 0) };
        var side = new CheckBox
        {
            Content = "Side View",
            IsChecked = false,
            FontSize = 10,
            Name = "MixSpaceShowSide",
        };
        Hint.SetText(side, "Show the scene from the side: drag a dot to set the track's distance and height.");
        side.IsCheckedChanged += (_, _) =>
        {
            // Only an exact true counts as ticked, and the redraw request makes the side view
            // paint at once with current places.
            SideView.IsVisible = side.IsChecked == true;
            SideView.InvalidateVisual();
        };

        var toSection = new Button
        {
            Content = "To Section", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceSceneToSection",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(toSection, "Put the chosen scene on the whole part of the song the playhead is in (by the arrangement's markers): it glides in over the bar before and back out over the last bar.");
        toSection.Click += (_, _) => SceneToSection();

        var midi = new Button
        {
            Content = "MIDI", Classes = { "liveTab" }, Height = 22, Name = "MixSpaceMidi",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(midi, "Map a knob or fader of your controller to the selected track's azimuth, distance, height or width: choose one, then move the control.");
        midi.Click += (_, _) => ShowMidiMenu(midi);

        var pairs = new Button
        {
            Content = "Pairs", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpacePairs",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(pairs, "Spread doubled parts — two tracks of one role that sound nearly alike (from the last Auto Mix analysis) — to both sides.");
        // RunThenRefresh runs the command and then refreshes, so the report follows moves made by
        // the command and not by a drag.
        pairs.Click += (_, _) => RunThenRefresh(() => _vm.Execute("mixspace.spreadPairs"));

        var mirror = new Button
        {
            Content = "Mirror", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceMirror",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(mirror, "Left for right: the sounds chosen with Shift+click, else every placed track.");
        // GroupArgs supplies the Shift+click group, so the command acts on that group instead of
        // on every track.
        mirror.Click += (_, _) => RunThenRefresh(() => _vm.Execute("mixspace.mirror", GroupArgs()));

        var stage = new ComboBox
        {
            Name = "MixSpaceStage",
            PlaceholderText = "Stage…",
            ItemsSource = new[] { "Club", "Band", "Orchestra", "Podcast" },
            Height = 22,
            MinHeight = 22,
            FontSize = 10,
        };
        Hint.SetText(stage, "Place every track by its role (chosen, or heard by Auto Mix) as on that stage, then the magnet.");
        stage.SelectionChanged += (_, _) =>
        {
            // The stage name goes to the command lower-cased, for example "Band" becomes "band". A
            // cleared selection is not a string, so nothing is sent.
            if (stage.SelectedItem is string kind) RunThenRefresh(() => _vm.Execute("mixspace.applyStage", new JsonObject { ["stage"] = kind.ToLowerInvariant() }));
        };

        var record = new CheckBox
        {
            Content = "Record Movement",
            IsChecked = false,
            FontSize = 10,
            Name = "MixSpaceRecord",
        };
        Hint.SetText(record, "While the song plays, moving a track (with the mouse or Hand Control) writes its movement at the playhead, over what was there.");
        // Only sets the view's flag; the view does the writing during playback.
        record.IsCheckedChanged += (_, _) => View.RecordMotion = record.IsChecked == true;

        var recordMode = new ComboBox
        {
            Name = "MixSpaceRecordMode",
            ItemsSource = new[] { "Touch", "Latch" },
            SelectedIndex = 0,
            Height = 22,
            MinHeight = 22,
            FontSize = 10,
        };
        Hint.SetText(recordMode, "Touch: when you let go, the movement that was there takes over again. Latch: the last place holds until the song stops.");
        recordMode.SelectionChanged += (_, _) =>
            View.LatchMotion = recordMode.SelectedIndex == 1;   // 0 Touch, 1 Latch

        var groups = new CheckBox
        {
            Content = "Groups Together",
            IsChecked = false,
            FontSize = 10,
            Name = "MixSpaceGroupsTogether",
        };
        Hint.SetText(groups, "Dragging a track in a group moves every placed track of that group with it, keeping how they stand to each other.");
        // Like the other view toggles, only an exact true turns the flag on.
        groups.IsCheckedChanged += (_, _) => View.GroupsTogether = groups.IsChecked == true;

        var resetAll = new Button
        {
            Content = "Reset All", Classes = { "liveTab" }, Height = 22, Name = "MixSpaceResetAll",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(resetAll, "Every placed track back to the front and centre at the reference distance, its movement taken away. One Undo step.");
        resetAll.Click += (_, _) =>
        {
            RunThenRefresh(() => _vm.Execute("mixspace.resetAll"));
        };

        var labels = new ComboBox
        {
            Name = "MixSpaceLabels",
            ItemsSource = new[] { "Names", "Names on Hover", "No Names" },
            SelectedIndex = 0,
            Height = 22,
            MinHeight = 22,
            FontSize = 10,
        };
        Hint.SetText(labels, "The tracks' names on the sounds: always, only under the pointer (and the selected one), or none. Ctrl+wheel zooms the scene.");
        // Index 0, and any index outside 1 and 2 (such as -1), gives "all".
        labels.SelectionChanged += (_, _) => View.Labels = labels.SelectedIndex switch { 1 => "hover", 2 => "none", _ => "all" };

        var colors = new ComboBox
        {
            Name = "MixSpaceColors",
            ItemsSource = new[] { "Track Colours", "By Role", "By Plane", "By Loudness" },
            SelectedIndex = 0,
            Height = 22,
            MinHeight = 22,
            FontSize = 10,
        };
        Hint.SetText(colors, "Colour the sounds by the tracks' own colours, by their Auto Mix role, by plane (near, middle, far) or by how loud the last analysis heard them; a legend shows in the corner.");
        // For example, index 2 gives "plane"; anything not 1 to 3 falls back to "track".
        colors.SelectionChanged += (_, _) => View.ColorMode = colors.SelectedIndex switch { 1 => "role", 2 => "plane", 3 => "loudness", _ => "track" };

        var axis = new CheckBox
        {
            Content = "Lock Axis",
            IsChecked = false,
            FontSize = 10,
            Name = "MixSpaceLockAxis",
        };
        Hint.SetText(axis, "A drag keeps to the way it first moves: across changes only the azimuth, up or down only the distance.");
        axis.IsCheckedChanged += (_, _) => View.AxisLock = axis.IsChecked == true;

        var image = new Button
        {
            Content = "Image…", Classes = { "liveTab" }, Height = 22, Name = "MixSpaceImage",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(image, "Save the scene as a picture: PNG as you see it, or SVG from above as the report draws it.");
        image.Click += (_, _) => SaveImageAs();

        var humanize = new Button
        {
            Content = "Humanize", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceHumanize",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(humanize, "Move the group (else every placed track) a little at random — azimuth ±3°, distance ±10 %, height ±0.2 m — so the scene is not too even; pinned tracks stay. One Undo step.");
        humanize.Click += (_, _) => RunThenRefresh(() => _vm.Execute("mixspace.humanize", GroupArgs()));

        var distribute = new Button
        {
            Content = "Distribute", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceDistribute",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(distribute, "Space the group's azimuths evenly between its leftmost and rightmost sounds (three or more; pinned stay).");
        // The group helpers take the view model as an argument and work on the current group
        // themselves.
        distribute.Click += (_, _) => DistributeGroup(_vm);

        var sameDistance = new Button
        {
            Content = "Same Distance", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceSameDistance",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(sameDistance, "Put the group at its average distance (two or more; pinned stay).");
        sameDistance.Click += (_, _) => SameDistance(_vm);

        var moveBy = new Button
        {
            Content = "Move…", Classes = { "liveTab" }, Height = 22, Name = "MixSpaceMoveBy",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(moveBy, "Move the group (else the selected track) by numbers: degrees, times as far, metres up.");
        moveBy.Click += (_, _) => ShowMoveByMenu(moveBy);

        _selections = new ComboBox
        {
            Name = "MixSpaceSelections",
            MinWidth = 90,
            Height = 22,
            MinHeight = 22,
            FontSize = 10,
            PlaceholderText = "Selections",
        };
        Hint.SetText(_selections, "Saved selections of this project: choosing one makes it the group.");
        _selections.SelectionChanged += (_, _) =>
        {
            SelectionChosen(_vm);
        };

        var saveSelection = new Button
        {
            Content = "Save Selection…", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceSaveSelection",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(saveSelection, "Keep the group (else the selected track) under a name, to choose it again later; kept with the project.");
        saveSelection.Click += (_, _) => SaveSelection(_vm);

        var deleteSelection = new Button
        {
            Content = "Delete Selection", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceDeleteSelection",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(deleteSelection, "Forget the chosen saved selection (the tracks stay where they are).");
        deleteSelection.Click += (_, _) => DeleteSelection(_vm);

        // This and the other controls assigned without var from here on are fields of the class,
        // so their handlers and other members can reach them.
        selectBy = new Button
        {
            Content = "Select…", Classes = { "liveTab" }, Height = 22, Name = "MixSpaceSelectBy",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(selectBy, "Make every placed track of a role, of a plane (near, middle, far), of a colour or inside a group track the group.");
        selectBy.Click += (_, _) => ShowSelectBy(selectBy);

        align = new Button
        {
            Content = "Align…", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceAlign",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(align, "Give the group the selected track's azimuth, distance, height or width — that one only (pinned stay).");
        align.Click += (_, _) => ShowAlignMenu(align);

        var sameHeight = new Button
        {
            Content = "Same Height", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceSameHeight",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(sameHeight, "Put the group at its average height (two or more; pinned stay).");
        sameHeight.Click += (_, _) => SameHeight(_vm);

        var sameWidth = new Button
        {
            Content = "Same Width", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceSameWidth",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(sameWidth, "Give the group its average width (two or more; pinned stay).");
        sameWidth.Click += (_, _) => SameWidth(_vm);

        allPaths = new CheckBox
        {
            Content = "All Paths",
            IsChecked = false,
            FontSize = 10,
            Name = "MixSpaceAllPaths",
        };
        Hint.SetText(allPaths, "Show the path of every track that moves, faint, with a dot where it is at the playhead; the selected track's path stays as it is.");
        allPaths.IsCheckedChanged += (_, _) => View.ShowAllPaths = allPaths.IsChecked == true;

        var centre = new Button
        {
            Content = "Centre", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceCentreGroup",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(centre, "Move the group together so its average azimuth is the centre, keeping its shape (pinned stay).");
        centre.Click += (_, _) => CentreGroup(_vm);

        var groupKeyframe = new Button
        {
            Content = "Group Keyframe", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceGroupKeyframe",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(groupKeyframe, "A keyframe of every grouped track's place at the playhead, in one step.");
        groupKeyframe.Click += (_, _) => KeyframeGroup(_vm);

        // A toggle button: its checked state is whether the group is being heard alone.
        soloGroup = new ToggleButton
        {
            Content = "Solo Group",
            Classes = { "liveTab" }, Height = 22, Name = "MixSpaceSoloGroup",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(soloGroup, "Hear only the group (playback only, nothing changes); again for the whole mix.");
        // The scene's GroupChanged handler sets IsChecked to false. If the toggle was on, that
        // raises IsCheckedChanged, so OnSoloGroupClick runs just as if the user had switched it
        // off.
        soloGroup.IsCheckedChanged += OnSoloGroupClick;

        relations = new CheckBox
        {
            Content = "Relations",
            IsChecked = true,
            FontSize = 10,
            Name = "MixSpaceRelations",
        };
        Hint.SetText(relations, "Show who follows whom (an arrow from the leader, with the lag) and the mirrored pairs (dashed).");
        relations.IsCheckedChanged += (_, _) => View.ShowRelations = relations.IsChecked == true;

        var fit = new Button
        {
            Content = "Fit", Classes = { "liveTab" }, Height = 22, Name = "MixSpaceFit",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(fit, "Zoom and centre on the selected group, or on every placed sound; when zoomed, a mini-map in the corner shows where you are — click it to move there.");
        fit.Click += (_, _) => FitToView();

        var exportCsv = new Button
        {
            Content = "CSV…", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceExportCsv",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(exportCsv, "Save every placed track's place as a CSV table (Track, Azimuth, Distance, Height, Width) to edit in a spreadsheet.");
        // The task is discarded, so the click returns at once and the export finishes in the
        // background on its own.
        exportCsv.Click += (_, _) => _ = ExportSceneCsvAsync();

        var importCsv = new Button
        {
            Content = "Import CSV…", Classes = { "liveTab" }, Height = 22,
            Name = "MixSpaceImportCsv",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(importCsv, "Place tracks from a CSV table: each row's track is found by its name; an empty cell keeps that value. One Undo step.");
        importCsv.Click += (_, _) => _ = ImportSceneCsvAsync();

        // FactorButton builds a button that calls the given action with its factor. The two
        // factors are reciprocals (0.8 × 1.25 = 1); for example, an azimuth of 40° becomes 32°
        // after Narrower.
        var narrower = FactorButton("MixSpaceNarrower", "Narrower", 0.8,
            "Draw the scene (or the Shift+click group) towards the centre: every azimuth × 0.8. Pinned tracks stay.", f => SpreadTracks(_vm, f));
        // With 1.25, an azimuth of 40° becomes 50°; the hint gives ±90° as the limit.
        var wider = FactorButton("MixSpaceWider", "Wider", 1.25,
            "Spread the scene (or the Shift+click group) out: every azimuth × 1.25, up to ±90°. Pinned tracks stay.", f => SpreadTracks(_vm, f));

        graph = new CheckBox
        {
            Content = "Graph",
            IsChecked = false,
            FontSize = 10,
            Name = "MixSpaceShowGraph",
        };
        Hint.SetText(graph, "The selected track's azimuth (bright) and distance (dim) over the song; drag a keyframe dot sideways for its beat, up or down for its azimuth.");
        // A named handler, because showing the graph also has to change the motion graph's
        // visibility.
        graph.IsCheckedChanged += OnGraphClick;

        // Edits made by dragging keyframe dots in the graph refresh the report the same way scene
        // edits do.
        MotionGraph.Edited += Refresh;

        layouts = new Button
        {
            Content = "Layouts…", Classes = { "liveTab" }, Height = 22, Name = "MixSpaceLayouts",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(layouts, "Layouts of your own by role: keep this scene as one, or put one on this project — each track goes where its role stands in it.");
        layouts.Click += OnLayoutsClick;

        // Moves drawn from the project's own parts, one Undo step each.
        var makeWay = ActionButton("MixSpaceMakeWay", "Make Way",
            "While the vocal sings, the tracks that share its mids step back a little and return in the gaps (from the last Auto Mix analysis). One Undo step.",
            () => RunThenRefresh(() => MakeWay(vm)));
        var depthByTone = ActionButton("MixSpaceDepthByTone", "Depth by Tone",
            "Place the tracks in depth by brightness: bright near, dull far (vocal, kick and bass near); the azimuth stays. One Undo step.",
            () => RunThenRefresh(() => DepthByTone(vm)));
        var widthBySound = ActionButton("MixSpaceWidthBySound", "Width by Sound",
            "Each sound's width from how stereo it is in the last analysis: mono narrow, wide stereo wide (the group, else all; pinned stay). One Undo step.",
            () => RunThenRefresh(() => WidthBySound(vm)));
        var heightByTone = ActionButton("MixSpaceHeightByTone", "Height by Tone",
            "Heights by brightness in the last analysis: the brightest highest, the dullest lowest, kick and bass on the floor (the group, else all; pinned stay). One Undo step.",
            () => RunThenRefresh(() => HeightByTone(vm)));

        jumps = new Button
        {
            Content = "Jumps…", Classes = { "liveTab" }, Height = 22, Name = "MixSpaceJumps",
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Hint.SetText(jumps, "Find the movements that turn a sound more than 90° in less than a beat, and smooth them (the group, else all).");
        jumps.Click += OnJumpsClick;

        var compareScene = ActionButton("MixSpaceCompareScene", "Compare…",
            "What moved between the chosen scene and the scene now: degrees, times as far, height, width.",
            () => RunThenRefresh(() => CompareWithScene(vm)));
        var alternatives = ActionButton("MixSpaceAlternatives", "Alternatives",
            "Make three scenes from this one — more air, tighter, untangled and mirrored — to hear with A/B and keep the best. Hold P to hear the selected track where it stood before its last move; Shift+drag a box to choose a group.",
            () => RunThenRefresh(() => MakeAlternatives(vm)));

        // Lock the scene: nothing moves, but two clicks measure.
        lockScene = new CheckBox
        {
            Content = "Lock Scene",
            IsChecked = false,
            FontSize = 10,
            Name = "MixSpaceLockScene",
        };
        Hint.SetText(lockScene, "Nothing moves on a click or drag; click two sounds to measure the angle and the distance between them.");
        // A named handler, because locking also changes how clicks in the scene are treated.
        lockScene.IsCheckedChanged += OnLockSceneClick;
        // When the view reports a new two-click measurement, ShowMeasured puts it in the report.
        View.MeasuredChanged += ShowMeasured;

        // While a sound is dragged, hear only it and the sounds it masks.
        hearMasked = new CheckBox
        {
            Content = "Hear Masked",
            IsChecked = false,
            FontSize = 10,
            Name = "MixSpaceHearMasked",
        };
        Hint.SetText(hearMasked, "While you drag a sound, hear only it and the sounds it masks, to hear them come apart; the whole mix again when you let go. Keys: 1/2/3 — plane, L/C/R — side.");
        hearMasked.IsCheckedChanged += OnHearMaskedClick;

        // The top view: the room seen from above, the listener at the bottom.
        above = new CheckBox
        {
            Content = "From Above",
            IsChecked = false,
            FontSize = 10,
            Name = "MixSpaceTopView",
        };
        Hint.SetText(above, "See the room from above, the listener at the bottom: drag a sound straight to its azimuth and distance.");
        above.IsCheckedChanged += (_, _) =>
        {
            View.TopView = above.IsChecked == true;
        };

        // Under each name, the level that reaches the listener.
        levels = new CheckBox
        {
            Content = "Levels",
            IsChecked = false,
            FontSize = 10,
            Name = "MixSpaceLevels",
        };
        Hint.SetText(levels, "Under each name, the level the sound reaches the listener at: its fader and what its distance takes.");
        levels.IsCheckedChanged += (_, _) => View.ShowLevels = levels.IsChecked == true;

        // Presets for the Mix Space Room.
        room = new ComboBox
        {
            Name = "MixSpaceRoomPreset",
            PlaceholderText = "Room…",
            ItemsSource = rooms.Select(r => DawSession.RoomPresets[r].Item1).ToList(),
            Height = 22,
            MinHeight = 22,
            FontSize = 10,
        };
        Hint.SetText(room, "Set the Mix Space Room to a preset — Dry Studio, Small Club, Hall, Cathedral or Plate — in one step; its own controls stay.");
        // OnRoomChanged reads the index and applies that preset.
        room.SelectionChanged += OnRoomChanged;

        // The list of sounds.
        sounds = new CheckBox
        {
            Content = "Sounds",
            IsChecked = false,
            FontSize = 10,
            Name = "MixSpaceShowSounds",
        };
        Hint.SetText(sounds, "A list of every track: click one to choose it, untick the eye to fade it out of the scene, type to find one.");
        sounds.IsCheckedChanged += OnSoundsClick;

        // A hint on each entry of the scene list.
        _scenes.ContainerPrepared += (_, e) => SceneContainerPrepared(vm, e);

        // The filter keys must line up with the combo's labels. Index 0 is null (all sounds), 1 to
        // 3 are plane:0 to plane:2, then one role:id per role. Both lists enumerate
        // AutoMixRoles.All, so the role entries line up too.
        var filterList = new List<string?> { null, "plane:0", "plane:1", "plane:2" };
        filterList.AddRange(AutoMixRoles.All.Select(r => $"role:{AutoMixRoles.Id(r)}"));
        filters = filterList.ToArray();
        filter = new ComboBox
        {
            Name = "MixSpaceFilter",
            ItemsSource = new[] { "All Sounds", "Near Plane", "Middle Plane", "Far Plane" }
                .Concat(AutoMixRoles.All.Select(AutoMixRoles.Name)).ToList(),
            SelectedIndex = 0,
            Height = 22,
            MinHeight = 22,
            FontSize = 10,
        };
        Hint.SetText(filter, "Show only one plane or one Auto Mix role: the other sounds are drawn faint and the pointer passes through them.");
        // For example, "Middle Plane" is index 2, which gives "plane:1". A cleared selection (-1)
        // or an out-of-range index gives null, which shows every sound.
        filter.SelectionChanged += (_, _) =>
            View.Filter = filter.SelectedIndex >= 0 && filter.SelectedIndex < filters.Length
                ? filters[filter.SelectedIndex]
                : null;

        grid = new CheckBox
        {
            Content = "Grid",
            IsChecked = false,
            FontSize = 10,
            Name = "MixSpaceGrid",
        };
        Hint.SetText(grid, "Azimuth lines every 15° and distance lines in metres on the floor, to see exactly where a sound stands.");
        grid.IsCheckedChanged += (_, _) => View.ShowGrid = grid.IsChecked == true;

        guides = new CheckBox
        {
            Content = "Guides",
            IsChecked = true,
            FontSize = 10,
            Name = "MixSpaceGuides",
        };
        Hint.SetText(guides, "While you drag, a sound within 2° of another's azimuth or 5 % of its distance snaps to it, and a line shows.");
        // A named handler, because turning guides off may also clear guide lines that are showing.
        guides.IsCheckedChanged += OnGuidesClick;

        keys = new CheckBox
        {
            Content = "Keyframes",
            IsChecked = false,
            FontSize = 10,
            Name = "MixSpaceShowKeys",
        };
        Hint.SetText(keys, "The selected track's keyframes as a table: type a beat or a value, delete a row, add one at the playhead.");
        keys.IsCheckedChanged += OnKeysClick;

        energy = new CheckBox
        {
            Content = "Energy",
            IsChecked = false,
            FontSize = 10,
            Name = "MixSpaceShowEnergy",
        };
        Hint.SetText(energy, "Show along the stage where the mix's energy is, left to right: a crowded centre or an empty side shows at once.");
        energy.IsCheckedChanged += (_, _) => View.ShowEnergy = energy.IsChecked == true;

        masking = new CheckBox
        {
            Content = "Show masking",
            IsChecked = true,
            FontSize = 10,
            Name = "MixSpaceShowMasking",
        };
        Hint.SetText(masking, "Mark where two tracks share a place and a band.");
        // This only hides or shows the masking report line; the view's drawing is not touched
        // here.
        masking.IsCheckedChanged += (_, _) => _masking.IsVisible = masking.IsChecked == true;

        magnet = new CheckBox
        {
            Content = "Magnet",
            IsChecked = true,
            FontSize = 10,
            Name = "MixSpaceMagnet",
        };
        Hint.SetText(magnet, "While you drag a sound onto one it masks, the nearest free spot within 40° is ringed, and the sound goes there when you let go. Hold Shift on release to leave it where it is.");
        // On by default, as the checkbox starts ticked. Only an exact true turns it on.
        magnet.IsCheckedChanged += (_, _) => View.Magnet = magnet.IsChecked == true;

        _handsBox = new CheckBox
        {
            Content = "Hand Control",
            IsChecked = false,
            FontSize = 10,
            Name = "MixSpaceHands",
        };
        Hint.SetText(_handsBox, "Move the sounds with your hands in front of the camera: pinch to grab, two hands for the width, hold a fist to reset.");
        // HandsClicked starts or stops Hand Control as the box is ticked or cleared.
        _handsBox.IsCheckedChanged += HandsClicked;

        Hint.SetText(_camera, "The camera Hand Control watches.");
        // The picker is hidden where hand tracking is not supported, but it is still filled below.
        _camera.IsVisible = HandTracking.Supported;
        // The camera list is read again each time the drop-down opens, so a camera plugged in
        // later shows up. It is also filled once right away.
        _camera.DropDownOpened += (_, _) => FillCameras();
        _camera.SelectionChanged += CameraSelectionChanged;
        FillCameras();

        var help = new TextBlock
        {
            Name = "MixSpaceHelp",
            Text = "Drag: pan and distance · Ctrl while dragging: snap · Alt+drag: height · Wheel: width"
                 + " · Double-click: reset · Cmd/Ctrl+click: type numbers · Shift on release: no magnet"
                 + " · Shift+click: several at once · Right-click: preset place, pin · Ctrl+wheel: zoom"
                 + " · Drag on empty space: hear an area alone · Right-click a keyframe: its ease",
            FontSize = 10,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 4, 0, 0),
        };
        // The tooltip shows the same help text, one gesture per line, by turning each " · " into a
        // line break. The text itself stays on one trimmed line.
        ToolTip.SetTip(help, help.Text!.Replace(" · ", "\n"));
        // Like the report lines, the help uses the theme's dim text brush through a dynamic
        // resource, so a theme switch recolours it.
        help.Bind(TextBlock.ForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Nd.Brush.TextDim"));

        // The main row, then the groups, each under its own button.
        var toolbar = ControlRow("MixSpaceToolbar", _placeAll, reset, keyframe, _scenes, recallScene, fit);
        // Each entry is a key, a label, a hint text and that row's controls. The key names both
        // the row ("MixSpaceGroup" plus key) and its tab ("MixSpaceTab" plus key); here the key
        // and label happen to be the same words.
        var groupDefs = new[]
        {
            ("Scenes", "Scenes", "Scenes: save, recall part of one, hear, morph, compare, stages and layouts, export and import.",
             new Control[] { saveScene, recallPart, _hearScene, morphScene, toSection, compareScene, alternatives, stage, layouts, exportScenes, importScenes }),
            ("Motion", "Motion", "Movement: patterns, motion and rotation, recording, keyframes, the graph and the paths.",
             new Control[] { shape, _patternBars, _patternSwing, _patternDepth, _patternSection, pattern, motion, rotate, humanize, jumps, record, recordMode,
                             groups, keys, graph, allPaths }),
            ("Place", "Place", "Placing: untangle, mirror, distribute, align, move, wider or narrower, by tone and by sound, reset all.",
             new Control[] { untangle, mirror, pairs, distribute, sameDistance, sameHeight, sameWidth, align, moveBy,
                             narrower, wider, makeWay, depthByTone, widthBySound, heightByTone,
                             centre, resetAll }),
            ("Select", "Select", "Selections and listening: saved selections, select by, the group, spotlight, mono, the filter.",
             new Control[] { _selections, saveSelection, deleteSelection, selectBy, groupKeyframe, soloGroup, spotlight, mono, hearMasked, filter }),
            ("View", "View", "What the scene shows: side view, from above, names and colours, grid, guides, magnet, masking, the room, the list of sounds.",
             new Control[] { side, above, sounds, labels, colors, energy, levels, relations, masking, grid,
                             guides, magnet, axis, lockScene, room }),
            ("More", "More", "Image and CSV export, CSV import, MIDI, Hand Control.",
             new Control[] { image, exportCsv, importCsv, midi, _handsBox, _camera, _handsStatus }),
        };
        // The stack docked at the top: the toolbar first, then the six rows in the order of
        // groupDefs, and the help line last.
        var tapes = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        tapes.Children.Add(toolbar);
        var tabs = new List<(Button Tab, WrapPanel Panel)>();
        // For each entry the loop builds a hidden row and a tab with a chevron. The tab is added
        // to the toolbar and the row is stacked under it.
        foreach (var (key, label, meaning, buttons) in groupDefs)
        {
            var panel = ControlRow("MixSpaceGroup" + key, buttons);
            panel.Margin = new Thickness(0, 4, 0, 0);
            panel.IsVisible = false;
            // The label and a chevron.
            var caption = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
            caption.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
            caption.Children.Add(new Icon { Kind = IconKind.ChevronDown, Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center });
            var tab = new Button
            {
                Content = caption, Classes = { "liveTab" },
                Height = 22, Name = "MixSpaceTab" + key,
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            Hint.SetText(tab, $"{meaning} Click again to close the row.");
            tab.Click += (_, _) =>
            {
                // The open state is read before every row is hidden, which makes the tabs work as
                // an accordion. For example, with Scenes open, clicking Motion finds it closed,
                // hides all rows and shows Motion; clicking Motion again finds it open, hides all,
                // and leaves it hidden.
                var open = panel.IsVisible;
                // The tabs list is captured and grows as the loop runs, so by the time anyone
                // clicks it holds all six rows.
                foreach (var (_, p) in tabs) p.IsVisible = false;
                panel.IsVisible = !open;
            };
            tabs.Add((tab, panel));
            toolbar.Children.Add(tab);
            tapes.Children.Add(panel);
        }

        tapes.Children.Add(help);
        // ClipToBounds keeps the scene's drawing inside the holder's rounded corners.
        var canvasHolder = new Border { CornerRadius = new CornerRadius(3), ClipToBounds = true, Child = View };
        canvasHolder.Bind(Border.BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Nd.Brush.Display"));
        // From top to bottom: the numbers row, the place line, masking, then plane balance.
        var report = new StackPanel { Spacing = 2, Margin = new Thickness(0, 8, 0, 0) };
        report.Children.Add(NumbersRow());
        report.Children.Add(_place);
        report.Children.Add(_masking);
        report.Children.Add(_planes);
        _planes.Bind(TextBlock.ForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Nd.Brush.TextDim"));
        _masking.Bind(TextBlock.ForegroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Nd.Brush.TextDim"));
        // The timeline gets the overlaps and the current beat as callbacks, so it reads fresh
        // values each time it draws instead of holding a copy.
        Timeline = new MixSpaceTimeline(vm) { Name = "MixSpaceTimeline", Margin = new Thickness(0, 6, 0, 0) };
        Timeline.Overlaps = CurrentOverlaps;
        Timeline.Playhead = () => CurrentBeat(_vm);
        // A DockPanel gives space in the order children are added. MotionGraph goes first and
        // takes the outermost bottom strip; then the toolbar stack takes the top, the report and
        // the timeline stack above the graph, and SideView takes the outer right.
        var layout = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(tapes, Dock.Top);
        DockPanel.SetDock(report, Dock.Bottom);
        DockPanel.SetDock(Timeline, Dock.Bottom);
        MotionGraph.IsVisible = false;
        MotionGraph.Margin = new Thickness(0, 6, 0, 0);
        DockPanel.SetDock(MotionGraph, Dock.Bottom);
        layout.Children.Add(MotionGraph);
        layout.Children.Add(tapes);
        layout.Children.Add(report);
        layout.Children.Add(Timeline);
        DockPanel.SetDock(SideView, Dock.Right);
        layout.Children.Add(SideView);
        var soundScroller = new ScrollViewer
        {
            Content = _soundPanel,
            Width = 230,
            Margin = new Thickness(0, 0, 8, 0),
        };
        // A child whose IsVisible is false takes no room in the DockPanel, so hiding the sound
        // panel also gives its 230 pixels back to the scene.
        soundScroller.Bind(IsVisibleProperty, _soundPanel.GetObservable(IsVisibleProperty));
        DockPanel.SetDock(soundScroller, Dock.Left);       // before the view so it takes the column
        layout.Children.Add(soundScroller);

        var keyScroller = new ScrollViewer
        {
            Content = _keyTable,
            Width = 380,
            Margin = new Thickness(8, 0, 0, 0),
        };
        // The key table's scroller is docked right inside SideView and appears only while the
        // table is shown.
        keyScroller.Bind(IsVisibleProperty, _keyTable.GetObservable(IsVisibleProperty));
        DockPanel.SetDock(keyScroller, Dock.Right);
        layout.Children.Add(keyScroller);

        layout.Children.Add(canvasHolder);                 // last: fills the remaining space
        Content = layout;

        // Only the tick handler is attached here; nothing in this constructor starts the timer.
        _timer.Tick += TimerTick;
        Opened += WindowOpened;
        // The close handler is passed the view model it was built with.
        Closed += (_, _) => WindowClosed(vm);
        // Session changes made outside this window, such as undo or edits in other views, call
        // OnSessionChanged.
        _vm.Session.Changed += OnSessionChanged;
        // This first Refresh fills the numbers and report lines before the window is shown.
        Refresh();
    }
}
