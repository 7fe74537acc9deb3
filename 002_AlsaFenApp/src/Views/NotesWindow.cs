namespace AlsaFen.App.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;

/// <summary>
/// The list of session notes: every note with its label, text, status and any
/// Fix, filterable by status and label. Click a row to go where the note points.
/// </summary>
public sealed partial class NotesWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly ComboBox _status;
    private readonly ComboBox _label;
    private readonly StackPanel _rows;
    private readonly TextBlock _summary;

    /// <summary>The annotations listed right now, in the same order as the rows.</summary>
    public IReadOnlyList<Annotation> Shown { get; private set; } = [];

    private ulong? _focus;

    private void Changed(object? sender, EventArgs e) => Refresh();

    /// <summary>Set the status and label filters from outside.</summary>
    public void SetFilter(AnnotationStatus? status, AnnotationLabel? label)
    {
        // Index 2 is the "all statuses" entry, so any status other than Open or Done, including
        // null, clears the status filter.
        _status.SelectedIndex = status switch { AnnotationStatus.Open => 0, AnnotationStatus.Done => 1, _ => 2 };
        // Label choices are assumed to follow "all labels" at index 0 in enum order, so enum value
        // n sits at index n + 1.
        _label.SelectedIndex = label is { } l ? (int)l + 1 : 0;
        Refresh();
    }

    /// <summary>
    /// Make the note visible and highlight it: clear the filters if it would
    /// otherwise be hidden, then refresh the rows.
    /// </summary>
    public void ShowNote(ulong id)
    {
        _focus = id;
        var note = _vm.Session.FindAnnotation(id);
        // A note that no longer exists still becomes the focus, but the filters are left alone.
        if (note is not null && !Passes(note))
        {
            // Resets both filters to "all" so the note is shown; the selection change handlers may
            // refresh before the explicit Refresh below.
            _status.SelectedIndex = 2;
            _label.SelectedIndex = 0;
        }
        Refresh();
    }

    private bool Passes(Annotation note)
    {
        // A choice with a null Value is the "all" entry and lets every status through.
        if (_status.SelectedItem is Choice<AnnotationStatus> s && s.Value is { } status && note.Status != status)
        {
            return false;
        }
        return _label.SelectedItem is not Choice<AnnotationLabel> l || l.Value is not { } label || note.Label == label;
    }

    public void Refresh()
    {
        // Shown is rebuilt from the session each time, so it stays in step with the rows added
        // below.
        Shown = _vm.Session.Annotations().Where(Passes).ToList();
        _rows.Children.Clear();
        foreach (var note in Shown)
        {
            _rows.Children.Add(Row(note));
        }
        // Totals count every note in the project, not only those passing the filters; blockers
        // come from the session's own count.
        var all = _vm.Session.Project.Annotations;
        var blockers = _vm.Session.OpenBlockerCount;
        _summary.Text = all.Count == 0
            ? "No notes yet: Add Note…, or Add Note Here in the marker lane, a track header or a device title. Scripts and MCP clients add notes too."
            : $"{Shown.Count} of {all.Count} notes · {all.Count(a => a.IsOpen)} open" + (blockers > 0 ? $" · {blockers} open blocker{(blockers == 1 ? "" : "s")}" : "") + " · click a row to go there · Fix is one Undo step";
    }

    /// <summary>The resource key of the brush for a label.</summary>
    internal static string LabelBrush(AnnotationLabel label) => label switch
    {
        AnnotationLabel.Idea => "Nd.Brush.Modulation",
        AnnotationLabel.Blocker => "Nd.Brush.Error",
        _ => "Nd.Brush.Solo",
    };

    private Control Row(Annotation note)
    {
        var tag = new Border { Name = "NoteLabel", Padding = new Thickness(6, 1), CornerRadius = new CornerRadius(3), VerticalAlignment = VerticalAlignment.Center, Child = new TextBlock { Text = note.Label.ToString(), Foreground = Brushes.Black } };
        tag.Bind(Border.BackgroundProperty, this.GetResourceObservable(LabelBrush(note.Label)));
        // Right-click the label to change it.
        ToolTip.SetTip(tag, "Label: right-click to change it");
        tag.ContextMenu = new ContextMenu
        {
            ItemsSource = Enum.GetValues<AnnotationLabel>().Select(l =>
            {
                var item = new MenuItem { Header = l.ToString(), ToggleType = MenuItemToggleType.Radio, IsChecked = l == note.Label };
                item.Click += (_, _) => _vm.SetNoteLabel(note.Id, l);
                return item;
            }).ToList(),
        };
        // Where the note points.
        var place = new TextBlock { Name = "NotePlace", Text = _vm.NotePlace(note), Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center };
        var first = new WrapPanel { ItemSpacing = 8, LineSpacing = 2, Children = { tag, place } };
        var text = new TextBlock { Name = "NoteText", Text = note.Text, TextWrapping = TextWrapping.Wrap };
        var info = new TextBlock { Name = "NoteAuthor", Text = "— " + MainViewModel.NoteAuthor(note) + (note.Fix is { } f ? $" · Fix: {f.Title} ({f.Operation})" : ""), Opacity = 0.6, TextWrapping = TextWrapping.Wrap };
        // Ticking the box marks the note done, clearing it opens it again.
        var done = new CheckBox { Name = "NoteDone", Content = "Done", IsChecked = !note.IsOpen, VerticalAlignment = VerticalAlignment.Center };
        // Acts only when the new check state differs from the note's stored state, so setting
        // IsChecked during construction, or a state the model already has, sends nothing.
        done.IsCheckedChanged += (_, _) => { if (done.IsChecked is { } checkedNow && checkedNow == note.IsOpen) { _vm.SetNoteDone(note.Id, done.IsChecked == true); } };
        var buttons = new WrapPanel { ItemSpacing = 6, LineSpacing = 4, Children = { done } };
        if (note.Fix is { } fix)
        {
            // Disabled for done notes, so a fix runs only on an open note.
            var apply = new Button { Name = "NoteFix", Content = "Fix: " + fix.Title, Classes = { "tb" }, Tag = note, IsEnabled = note.IsOpen };
            ToolTip.SetTip(apply, $"Runs {fix.Operation} as asked by {MainViewModel.NoteAuthor(note)} and marks the note done — one Undo step");
            // Handled stops the click from also reaching the row, which would otherwise locate the
            // note.
            apply.Click += (_, e) => { e.Handled = true; _vm.RunNoteFix(note.Id); };
            buttons.Children.Add(apply);
        }
        var edit = new Button { Name = "NoteEdit", Content = "Edit…", Classes = { "tb" } };
        edit.Click += async (_, e) => { e.Handled = true; await EditAsync(note); };
        var delete = new Button { Name = "NoteDelete", Content = "Delete", Classes = { "tb" } };
        delete.Click += (_, e) => { e.Handled = true; _vm.RemoveNote(note.Id); };
        buttons.Children.Add(edit);
        buttons.Children.Add(delete);
        var body = new StackPanel { Spacing = 3, Children = { first, text, info, buttons } };
        var row = new Border
        {
            Name = "NoteRow",
            Padding = new Thickness(8, 5),
            CornerRadius = new CornerRadius(3),
            Child = body,
            Tag = note,
            Opacity = note.IsOpen ? 1 : 0.55,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // The brush is fixed when the row is built, so a focus change shows only after the next
        // Refresh.
        row.Bind(Border.BackgroundProperty, this.GetResourceObservable(note.Id == _focus ? "Nd.Brush.ControlSelection" : "Nd.Brush.Field"));
        // Hovering a row shows the note's hint.
        ToolTip.SetTip(row, _vm.NoteHint(note));
        row.PointerPressed += (_, e) =>
        {
            // Clicks that start on a button are ignored here, so the row's buttons don't also jump
            // to the note.
            if (e.GetCurrentPoint(row).Properties.IsLeftButtonPressed && e.Source is not Button)
            {
                // The focus is remembered for the next Refresh but the current row's brush is not
                // updated.
                _focus = note.Id;
                _vm.LocateNote(note);
            }
        };
        return row;
    }

    private async Task EditAsync(Annotation note)
    {
        var text = await TextPrompt.ShowAsync(this, "Edit Note", "Note:", note.Text);
        // Blank text and unchanged text are both ignored, so cancelling or clearing the prompt
        // never empties or rewrites a note.
        if (!string.IsNullOrWhiteSpace(text) && text != note.Text)
        {
            _vm.SetNoteText(note.Id, text);
        }
    }

    /// <summary>"Add Note…": asks for the text, adds it as a question and shows it.</summary>
    private async Task AddAsync(double? beat, ulong? trackId, ulong? deviceId)
    {
        var text = await TextPrompt.ShowAsync(this, "Add Note", "Note:", "");
        if (!string.IsNullOrWhiteSpace(text))
        {
            var id = _vm.AddNote(text, AnnotationLabel.Todo, beat, trackId: trackId, deviceId: deviceId);
            // The id may be null when adding fails; then nothing is focused.
            if (id is { } noteId)
            {
                ShowNote(noteId);
            }
        }
    }

    /// <summary>"Add Note Here": asks for the text and adds it as a question at the given place.</summary>
    public static async Task AddHereAsync(Window owner, MainViewModel vm, double? beat, ulong? trackId, ulong? deviceId = null)
    {
        var text = await TextPrompt.ShowAsync(owner, "Add Note", "Note:", "");
        if (!string.IsNullOrWhiteSpace(text))
        {
            vm.AddNote(text, AnnotationLabel.Todo, beat, trackId: trackId, deviceId: deviceId);
        }
    }

    /// <summary>
    /// The Notes window for this view model: brought to the front if already
    /// open, else opened, and pointed at <paramref name="noteId"/> when given.
    /// </summary>
    public static NotesWindow ShowFor(Window owner, MainViewModel vm, ulong? noteId = null)
    {
        // One Notes window per view model and owner: an existing one is reused rather than opened
        // twice.
        if (owner.OwnedWindows.OfType<NotesWindow>().FirstOrDefault(w => w._vm == vm) is {} open)
        {
            open.Activate();
        }
        else
        {
            open = new NotesWindow(vm);
            open.Show(owner);
        }
        // Applies to both a reused and a new window, so a given note is always focused and
        // unfiltered.
        if (noteId is { } id)
        {
            open.ShowNote(id);
        }
        return open;
    }

    /// <summary>A filter choice; shows its title in the combo box.</summary>
    private sealed record Choice<T>(string Title, T? Value) where T : struct
    {
        /// <summary>
        /// The combo box shows the record through ToString, so this gives the visible title.
        /// </summary>
        public override string ToString() => Title;
    }
}
