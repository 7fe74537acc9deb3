/*
 * Draws a vertical keyboard beside a piano-roll view and lets the user audition pitches by
 * clicking keys. The bound editor view model supplies the scroll and zoom state through its View,
 * along with optional tuned keys and a project scale. Changes on the editor or its View trigger a
 * redraw. Rendering runs from the top visible pitch downward. It uses a tuning layout when a
 * non-twelve-degree tuning supplies keys and a standard piano layout otherwise. A 16-pixel strip
 * at the top is kept empty and ignored by pointer presses.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.App.Themes;
using AlsaFen.Core.Model;
using System.ComponentModel;
using System.Globalization;

namespace AlsaFen.App.Controls;

public sealed class PianoKeyboard : Control
{
	/// <summary>
	/// Replacing the bound editor moves the event subscriptions in OnPropertyChanged.
	/// </summary>
	public static readonly StyledProperty<ClipEditorViewModel?> EditorProperty =
		AvaloniaProperty.Register<PianoKeyboard, ClipEditorViewModel?>(nameof(Editor));
	/// <summary>
	/// Pitch currently sounding from a press, or null; Render highlights it and Release sends its
	/// note-off.
	/// </summary>
	int? _held;

	public PianoKeyboard() { ClipToBounds = true; }
	public ClipEditorViewModel? Editor { get => GetValue(EditorProperty); set => SetValue(EditorProperty, value); }

	/// <summary>
	/// Octave numbering puts pitch 60 at C3: 60 % 12 = 0 gives "C", and 60 / 12 - 2 = 3.
	/// </summary>
	public static string NoteName(int pitch) =>
		new[] { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" }[pitch % 12]
		+ (pitch / 12 - 2).ToString(CultureInfo.InvariantCulture);

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property != EditorProperty) return;
		// Unsubscribing the previous editor stops its events from redrawing this control after it
		// has been replaced.
		if (change.OldValue is ClipEditorViewModel oldEditor)
		{
			oldEditor.View.PropertyChanged -= OnViewChanged;
			oldEditor.Changed -= OnEditorChanged;
		}
		if (change.NewValue is ClipEditorViewModel newEditor)
		{
			newEditor.View.PropertyChanged += OnViewChanged;
			newEditor.Changed += OnEditorChanged;
		}
		InvalidateVisual();
	}

	void OnEditorChanged(object? sender, EventArgs e) => InvalidateVisual();

	void OnViewChanged(object? sender, PropertyChangedEventArgs e) => InvalidateVisual();

	public override void Render(DrawingContext context)
	{
		var bounds = new Rect(Bounds.Size);
		context.FillRectangle(Brush("Nd.Brush.Panel"), bounds);
		var editor = Editor;
		if (editor is null) return;
		var roll = editor.View;
		var white = new SolidColorBrush(Color.FromRgb(216, 216, 216));
		var black = new SolidColorBrush(Color.FromRgb(34, 34, 34));
		var line = new Pen(new SolidColorBrush(Color.FromRgb(112, 112, 112)));
		var labels = Typography.Regular;
		// Two extra rows cover partial keys at both edges; with height 216 and key height 20, (200
		// / 20) + 2 = 12 pitches.
		int top = (int)Math.Ceiling(roll.TopPitch), visible = (int)((bounds.Height - 16) / roll.KeyHeight) + 2;

		// The clip keeps key rows out of the header strip.
		using (context.PushClip(new Rect(0, 16, bounds.Width, Math.Max(0, bounds.Height - 16))))
		{
			var keys = editor.TunedKeys;
			bool equalTemperament = editor.TuningDegrees == 12;
			for (int pitch = top; pitch > top - visible && pitch >= 0; pitch--)
			{
				double y = 16 + roll.Y(pitch);
				var rect = new Rect(0, y, bounds.Width, roll.KeyHeight);
				// Tuned layout: mapped keys are light, unmapped keys dark, and degree 0 gets an
				// accent tick and a darker separator line.
				if (keys is not null && !equalTemperament && pitch < keys.Count)
				{
					var key = keys[pitch];
					context.FillRectangle(pitch == _held ? Brush("Nd.Brush.Accent") : key.Mapped ? white : black, rect);
					if (key.Degree == 0)
						context.FillRectangle(Brush("Nd.Brush.Accent"), new Rect(bounds.Width - 5, y + 1, 5, Math.Max(1, roll.KeyHeight - 2)));
					context.DrawLine(key.Degree == 0 ? new Pen(black) : line, new(0, y + roll.KeyHeight - 0.5), new(bounds.Width, y + roll.KeyHeight - 0.5));
					if (roll.KeyHeight >= 10 && key.Mapped)
					{
						var label = new FormattedText(key.Degree.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, key.Degree == 0 ? Typography.SemiBold : labels, 9, black);
						context.DrawText(label, new Point(bounds.Width - label.Width - 7, y + (roll.KeyHeight - label.Height) / 2));
						// The left label shows the nearest standard note name for the key's pitch,
						// clamped to 0..127, followed by its cents offset.
						DrawCents(context, key.Cents, y, roll.KeyHeight, black, NoteName(Math.Clamp((int)Math.Round(key.Pitch), 0, 127)));
					}
					continue;
				}
				bool rootLabel = pitch % 12 == 0;
				bool black2 = PianoRoll.IsBlack(pitch);
				// Black keys take the left 62 percent of the width; the remaining 38 percent is
				// painted white so the row still reads as a key.
				context.FillRectangle(pitch == _held ? Brush("Nd.Brush.Accent") : black2 ? black : white, black2 ? rect.WithWidth(bounds.Width * .62) : rect);
				if (black2) context.FillRectangle(white, new(bounds.Width * .62, y, bounds.Width * .38, roll.KeyHeight));
				context.DrawLine(line, new(0, y + roll.KeyHeight - 0.5), new(bounds.Width, y + roll.KeyHeight - 0.5));
				if (editor.ProjectScale is var (root, kind) && MusicalScale.Contains(pitch, root, kind))
				{
					// The double modulo keeps the offset in 0..11 when pitch is below root, so
					// roots in every octave get the wider 5-pixel tick while other scale notes get
					// 3.
					bool rootTick = ((pitch - root) % 12 + 12) % 12 == 0;
					context.FillRectangle(Brush("Nd.Brush.Accent"), new(bounds.Width - (rootTick ? 5 : 3), y + 1, rootTick ? 5 : 3, Math.Max(1, roll.KeyHeight - 2)));
				}
				if (rootLabel && roll.KeyHeight >= 8)
				{
					var label = new FormattedText(NoteName(pitch), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, labels, 9, black);
					context.DrawText(label, new Point(bounds.Width - label.Width - 3, y + (roll.KeyHeight - label.Height) / 2));
				}
				if (keys is not null && pitch < keys.Count && roll.KeyHeight >= 10)
					DrawCents(context, keys[pitch].CentsFromKey, y, roll.KeyHeight, black2 ? white : black);
			}
		}
		// Repainting the header last covers anything drawn into it.
		context.FillRectangle(Brush("Nd.Brush.Panel"), new Rect(0, 0, bounds.Width, 16));
	}

	static void DrawCents(DrawingContext context, double cents, double y, double height, IBrush brush, string? nearest = null)
	{
		// Offsets under half a cent count as zero; with no note name as well, nothing is drawn.
		if (Math.Abs(cents) < 0.5 && nearest is null) return;
		// Format "+0;−0" rounds and signs the value: 12.4 gives "+12" and -7.6 gives "−8", using a
		// minus-sign character.
		var label = new FormattedText(Localization.T(nearest + (Math.Abs(cents) < 0.5 ? "" : cents.ToString("+0;−0", CultureInfo.InvariantCulture))),
			CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typography.Regular, 9, brush);
		context.DrawText(label, new Point(2, y + (height - label.Height) / 2));
	}

	protected override void OnPointerPressed(PointerPressedEventArgs e)
	{
		base.OnPointerPressed(e);
		var editor = Editor;
		// Only a left-button press below the header counts.
		if (editor is null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || e.GetPosition(this).Y < 16) return;
		// The header height is subtracted before converting to pitch, matching the offset Render
		// uses.
		_held = editor.View.Pitch(e.GetPosition(this).Y - 16);
		editor.RetuneGroup(_held.Value);
		editor.Audition(_held.Value, true);
		// Capture routes the release here even if the pointer leaves the control, so the note-off
		// is not lost.
		e.Pointer.Capture(this);
		InvalidateVisual();
	}

	protected override void OnPointerReleased(PointerReleasedEventArgs e) { base.OnPointerReleased(e); Release(e.Pointer); }
	/// <summary>
	/// Capture is already gone, so null is passed and only the note is stopped.
	/// </summary>
	protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e) { base.OnPointerCaptureLost(e); Release(null); }
	void Release(IPointer? pointer)
	{
		if (_held is int pitch) Editor?.Audition(pitch, false);
		_held = null;
		pointer?.Capture(null);
		InvalidateVisual();
	}

	protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
	{
		base.OnPointerWheelChanged(e);
		var editor = Editor;
		if (editor is not null) PianoRollInput.HandleWheel(editor.View, e, 0);
	}

	/// <summary>
	/// Looks up a theme brush for the current variant, falling back to gray when the key is missing
	/// or is not a brush.
	/// </summary>
	IBrush Brush(string key) => this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush ? brush : Brushes.Gray;
}
