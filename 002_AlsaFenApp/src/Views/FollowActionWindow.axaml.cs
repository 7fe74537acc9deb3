/*
 * A window edits the Follow Action settings of one populated Session slot, identified by track and
 * scene, and sends them as a single command. The constructor records the project generation and
 * the clip id, and Current returns the slot only while both still match; when it stops matching,
 * the window closes. Control events mark the draft dirty unless _syncing is set, which LoadCurrent
 * and SyncScenes do while they fill the controls. A session change reloads a clean draft but flags
 * a conflict on a dirty one. Apply builds a FollowActionModel and an argument object, runs
 * "session.setFollowAction" only when the model differs from the loaded one, and then reloads.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using System.Text.Json.Nodes;

namespace AlsaFen.App.Views;

public partial class FollowActionWindow : Window
{
    /// <summary>
    /// Overriding ToString lets the combo boxes display Label.
    /// </summary>
    public sealed record ActionChoice(FollowKind Kind, string Label)
    {
        public override string ToString() => Label;
    }

    public sealed record SceneChoice(ulong Id, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// LoadCurrent picks entries with Single, so each FollowKind it looks up must appear here
    /// exactly once, or it throws.
    /// </summary>
    private static readonly ActionChoice[] Actions =
    [
        new(FollowKind.None, "None (continue)"), new(FollowKind.Stop, "Stop"),
        new(FollowKind.Again, "Again"), new(FollowKind.Previous, "Previous"),
        new(FollowKind.Next, "Next"), new(FollowKind.First, "First"), new(FollowKind.Last, "Last"),
        new(FollowKind.Random, "Any"), new(FollowKind.Other, "Other"), new(FollowKind.Jump, "Jump"),
    ];

    private readonly MainViewModel? _vm;
    private readonly ulong _trackId, _sceneId, _clipId;
    /// <summary>
    /// Project generation at open; any other generation makes Current null.
    /// </summary>
    private readonly long _generation;
    /// <summary>
    /// Follow settings as last loaded, where null means Follow Actions are off; they are compared
    /// with the slot's value to detect edits made elsewhere.
    /// </summary>
    private FollowActionModel? _loaded;
    /// <summary>
    /// _syncing suppresses Edited during programmatic updates, _dirty marks user edits, _conflict
    /// blocks Apply until a reload, and _timeUnsupported marks a time beyond the decimal range.
    /// </summary>
    private bool _syncing, _dirty, _conflict, _timeUnsupported;

    /// <summary>
    /// With _vm null, the other constructor returns right after InitializeComponent and wires no
    /// handlers.
    /// </summary>
    public FollowActionWindow() : this(null, 0, 0) { }

    public FollowActionWindow(MainViewModel? vm, ulong trackId, ulong sceneId)
    {
        InitializeComponent();
        _vm = vm; _trackId = trackId; _sceneId = sceneId;
        if (vm is null) return;
        _generation = vm.Session.ProjectGeneration;
        // An empty slot throws, so the window can only open on a clip.
        _clipId = vm.Session.SessionClip(trackId, sceneId)?.Clip.Id
                  ?? throw new ArgumentException("Choose a populated Session slot.");
        ActionABox.ItemsSource = ActionBBox.ItemsSource = Actions;
        FollowEnabledBox.IsCheckedChanged += (_, _) => Edited();
        foreach (var box in new[] { ActionABox, ActionBBox, JumpABox, JumpBBox })
            box.SelectionChanged += (_, _) => Edited();
        foreach (var box in new[] { TimeBox, ChanceABox })
            box.ValueChanged += (_, _) => { if (box == TimeBox && !_syncing) _timeUnsupported = false; Edited(); };
        // A clip length at or beyond the decimal range is clamped to decimal.MaxValue instead of
        // being cast.
        ClipLengthButton.Click += (_, _) => { if (Current is { } c) TimeBox.Value = c.Clip.Length >= (double)decimal.MaxValue ? decimal.MaxValue : (decimal)c.Clip.Length; };
        ApplyButton.Click += (_, _) => Apply();
        ReloadButton.Click += (_, _) => LoadCurrent();
        CloseButton.Click += (_, _) => Close();
        // Tunnel routing lets the window see Escape before child controls handle it.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        vm.Session.Changed += Changed;
        vm.PropertyChanged += ScaleChanged;
        // Unsubscribing on close stops the session and view model from calling into a closed
        // window.
        Closed += (_, _) => { vm.Session.Changed -= Changed; vm.PropertyChanged -= ScaleChanged; };
        LoadCurrent();
        UpdateLimits();
    }

    /// <summary>
    /// Null when the project was replaced, the slot is empty, or the slot now holds a different
    /// clip.
    /// </summary>
    private SessionClipModel? Current => _vm is not null && _vm.Session.ProjectGeneration == _generation
        && _vm.Session.SessionClip(_trackId, _sceneId) is { } c && c.Clip.Id == _clipId ? c : null;

    public static void ShowFor(Window owner, MainViewModel vm, ulong trackId, ulong sceneId)
    {
        // Activates an editor already open for the same view model, track and scene instead of
        // opening a second one.
        if (owner.OwnedWindows.OfType<FollowActionWindow>()
            .FirstOrDefault(w => w._vm == vm && w._trackId == trackId && w._sceneId == sceneId) is { } existing)
        { existing.Activate(); return; }
        new FollowActionWindow(vm, trackId, sceneId).Show(owner);
    }

    private void ScaleChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.InterfaceScalePercent)) UpdateLimits();
    }

    private void UpdateLimits()
    {
        // Minimum size follows the interface scale; at 150 percent it is 690 by 495.
        MinWidth = 460 * _vm!.InterfaceScalePercent / 100.0;
        MinHeight = 330 * _vm.InterfaceScalePercent / 100.0;
    }

    private void Edited() { if (_syncing) return; _dirty = true; UpdateControls(); }

    private void Changed(object? sender, System.EventArgs e)
    {
        var clip = Current;
        if (clip is null) { Close(); return; }
        if (clip.Follow != _loaded)
        {
            // A clean draft simply reloads, while a dirty draft keeps its edits and the conflict
            // disables Apply.
            if (!_dirty) { LoadCurrent(); return; }
            _conflict = true; StatusText.Text = "Follow Actions changed elsewhere. Reload before applying this draft.";
        }
        // Called without ids, SyncScenes keeps the current jump selections while refreshing names
        // and empty markers.
        SyncScenes();
        UpdateCaption(clip);
        UpdateControls();
    }

    private void UpdateCaption(SessionClipModel clip)
    {
        var track = _vm!.Session.Project.FindTrack(_trackId)!;
        var scene = _vm.Session.Scenes.Single(s => s.Id == _sceneId);
        ClipText.Text = $"{track.Name} / {scene.Name} — {clip.Clip.Name}";
    }

    private void LoadCurrent()
    {
        var clip = Current;
        if (clip is null) { Close(); return; }
        _syncing = true;
        try
        {
            _loaded = clip.Follow; _dirty = _conflict = false;
            FollowEnabledBox.IsChecked = _loaded is not null;
            // With no Follow settings, the clip length is the starting time.
            var time = _loaded?.Time ?? clip.Clip.Length;
            _timeUnsupported = time >= (double)decimal.MaxValue;
            // The floor of 0.0625 matches the minimum that UpdateControls accepts.
            TimeBox.Value = _timeUnsupported ? decimal.MaxValue : (decimal)Math.Max(0.0625, time);
            ActionABox.SelectedItem = Actions.Single(a => a.Kind == (_loaded?.A ?? FollowKind.None));
            ActionBBox.SelectedItem = Actions.Single(a => a.Kind == (_loaded?.B ?? FollowKind.None));
            // ChanceA is stored as a fraction; 0.25 shows as 25, and no settings show 100.
            ChanceABox.Value = (decimal)(_loaded?.ChanceA ?? 1) * 100;
            // Without saved targets, both jump boxes default to the first scene.
            SyncScenes(_loaded?.JumpA ?? _vm!.Session.Scenes[0].Id, _loaded?.JumpB ?? _vm.Session.Scenes[0].Id);
            UpdateCaption(clip);
            StatusText.Text = _timeUnsupported ? "Time exceeds the numeric editor range. Choose a new time, or disable Follow Actions." : "Changes apply together as one Undo.";
        }
        finally
        {
            _syncing = false;
        }
        UpdateControls();
    }

    private void SyncScenes(ulong? a = null, ulong? b = null)
    {
        // The previous flag is restored afterwards, so a call nested in LoadCurrent does not clear
        // _syncing early.
        var syncing = _syncing;
        _syncing = true;
        try
        {
            a ??= (JumpABox.SelectedItem as SceneChoice)?.Id;
            b ??= (JumpBBox.SelectedItem as SceneChoice)?.Id;
            var choices = _vm!.Session.Scenes.Select(s => new SceneChoice(s.Id, s.Name + (_vm.Session.SessionClip(_trackId, s.Id) is null ? " (empty)" : ""))).ToList();
            // A target that is no longer a scene gets a placeholder, so the selection survives;
            // ValidJump then rejects it.
            foreach (var id in new[] { a, b }.OfType<ulong>().Distinct())
                if (!choices.Any(c => c.Id == id)) choices.Add(new(id, "Unavailable scene"));
            JumpABox.ItemsSource = JumpBBox.ItemsSource = choices;
            JumpABox.SelectedItem = choices.Find(c => c.Id == a);
            JumpBBox.SelectedItem = choices.Find(c => c.Id == b);
        }
        finally
        {
            _syncing = syncing;
        }
    }

    /// <summary>
    /// Passes when the action is not Jump, or when its chosen scene still exists.
    /// </summary>
    private bool ValidJump(ComboBox action, ComboBox scene) => action.SelectedItem is ActionChoice { Kind: not FollowKind.Jump } || scene.SelectedItem is SceneChoice c && _vm!.Session.Scenes.Any(s => s.Id == c.Id);
    private void UpdateControls()
    {
        Fields.IsEnabled = FollowEnabledBox.IsChecked == true;
        var aJump = ActionABox.SelectedItem is ActionChoice { Kind: FollowKind.Jump };
        JumpALabel.IsVisible = JumpABox.IsVisible = aJump;
        var bJump = ActionBBox.SelectedItem is ActionChoice { Kind: FollowKind.Jump };
        JumpBLabel.IsVisible = JumpBBox.IsVisible = bJump;
        // B shows the remainder of A; for A at 30, the text reads "B: 70 %".
        ChanceBText.Text = "B: " + (100 - (ChanceABox.Value ?? 100)).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + " %";
        // A disabled Follow always passes, because applying it clears the settings; an enabled one
        // needs a valid time, chance and jump targets.
        ApplyButton.IsEnabled = Current is not null && !_conflict && (
            !Fields.IsEnabled || (!_timeUnsupported && TimeBox.Value >= 0.0625m && ChanceABox.Value is { } p && p >= 0 && p <= 100
                && ValidJump(ActionABox, JumpABox) && ValidJump(ActionBBox, JumpBBox)));
    }

    public bool Apply()
    {
        if (!ApplyButton.IsEnabled || Current is null) return false;
        // Compares again against the live slot, since it may have changed after the last Changed
        // event.
        if (Current.Follow != _loaded) { _conflict = true; UpdateControls(); StatusText.Text = "Reload the current Follow Actions first."; return false; }
        var args = MainViewModel.SlotArgs(_trackId, _sceneId);
        FollowActionModel? model = null;
        if (FollowEnabledBox.IsChecked == true)
        {
            var a = ((ActionChoice)ActionABox.SelectedItem!).Kind;
            var b = ((ActionChoice)ActionBBox.SelectedItem!).Kind;
            // The percent goes back to a fraction, and jump ids are kept only for Jump actions.
            model = new((double)TimeBox.Value!.Value, a, b, (double)ChanceABox.Value!.Value / 100.0,
                a == FollowKind.Jump ? ((SceneChoice)JumpABox.SelectedItem!).Id : null,
                b == FollowKind.Jump ? ((SceneChoice)JumpBBox.SelectedItem!).Id : null);
            // Kinds are sent as lower-case enum names, for example "previous"; when Follow is off,
            // args keep only what SlotArgs put in.
            args["time"] = model.Time; args["a"] = a.ToString().ToLowerInvariant(); args["b"] = b.ToString().ToLowerInvariant();
            args["chanceA"] = model.ChanceA;
            if (model.JumpA is { } ja) args["jumpA"] = ja;
            if (model.JumpB is { } jb) args["jumpB"] = jb;
        }
        // An unchanged model skips the command but still reloads and reports success.
        if (model != _loaded)
        {
            // A CommandException leaves the draft in place and shows its message.
            try { _vm!.Commands.Execute("session.setFollowAction", args); }
            catch (CommandException ex) { StatusText.Text = ex.Message; return false; }
        }
        // Reloading resets _loaded, _dirty and _conflict to match the slot.
        LoadCurrent(); StatusText.Text = "Follow Actions applied.";
        return true;
    }
}
