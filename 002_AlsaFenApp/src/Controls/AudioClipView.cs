/*
 * Draws and edits one audio clip held by an AudioClipEditorViewModel: a beat ruler on top, then
 * either a waveform lane with hitpoints, warp markers, fades and a selection, or a piano-roll of
 * VariAudio notes, plus an optional pitch envelope lane along the bottom. Every pixel/beat
 * conversion goes through the _zoom/_offset pair: PixelsPerBeat spreads the clip length over
 * GridWidth times _zoom, and XOf and BeatOf map between beats and x. A pointer press hit-tests in
 * a fixed priority order and records the chosen gesture in one of several nullable drag fields,
 * often opening an undo gesture with BeginGesture. Pointer moves read whichever field is set and
 * push edits into the view model. Release or capture loss runs EndDrag, which clears every field
 * and disposes the gesture. The view model's Changed event drives repaints and resets the viewport
 * when a clip with a different Id appears.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.Themes;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Editing;

using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.Engine;


namespace AlsaFen.App.Controls;

/// <summary>
/// Audio clip editor surface: a 24 px ruler on top of the waveform (or VariAudio note) lane,
/// with an optional pitch envelope lane along the bottom.
/// </summary>
public sealed class AudioClipView : Control
{
	/// <summary>
	/// Horizontal zoom factor: 1 fits the whole clip into GridWidth, larger values show a shorter
	/// span; SetViewport keeps it within 1 to 20000.
	/// </summary>
	private double _zoom = 1;
	/// <summary>
	/// Beat shown at the left edge of the grid; SetViewport and the wheel pan keep it between 0 and
	/// Length minus the visible span (Length / _zoom).
	/// </summary>
	private double _offset;
	/// <summary>
	/// _selectedMarker is an index into clip.WarpMarkers that Render highlights; _draggedMarker is
	/// set only while a warp-marker drag is in progress.
	/// </summary>
	private int? _selectedMarker, _draggedMarker;
	/// <summary>
	/// Undo gesture returned by editor.BeginGesture when a drag begins; EndDrag disposes it, so all
	/// edits of one drag form a single gesture.
	/// </summary>
	private global::System.IDisposable? _gesture;
	/// <summary>
	/// True while the fade-in handle is dragged, false for the fade-out handle, null when no fade
	/// drag is active.
	/// </summary>
	private bool? _fadeInDrag;
	/// <summary>
	/// Snapped beat where a range-selection drag started; each move selects from here to the
	/// snapped pointer beat.
	/// </summary>
	private double? _rangeAnchor;
	private const double MarkerZone = 6;
	/// <summary>
	/// Pitch envelope points are identified by their beat, both for selection and while dragging.
	/// </summary>
	private double? _selectedPitchBeat;
	private double? _draggedPitchBeat;
	/// <summary>
	/// Hitpoints are identified by their Seconds value; Render treats a hitpoint as selected when
	/// it lies within 0.002 s of this.
	/// </summary>
	private double? _selectedHitpoint;
	private double? _draggedHitpoint;
	/// <summary>
	/// Last sample painted by the pencil; non-null marks an active pencil drag, and the next move
	/// draws a straight line from it.
	/// </summary>
	private (int Channel, long Frame, float Value)? _pencilLast;
	/// <summary>
	/// Snapshot taken at press for a VariAudio drag: the hit segment and zone, the press point, its
	/// original start, length and pitch offset, and the start state of every segment being moved,
	/// so each move is recomputed from originals instead of accumulating deltas.
	/// </summary>
	private (VariAudioSegment Segment, VariAudioHitZone Zone, Point StartPoint, double StartBeat, double StartLength, double StartOffset, Dictionary<int, VariAudioSegment> AllStarts)? _draggedVariAudio;
	/// <summary>
	/// Ruler zoom drag: the press point, the zoom at press time and the beat under the press;
	/// vertical motion rescales zoom around that anchor beat.
	/// </summary>
	private Point? _rulerPress;
	private double _rulerZoom;
	private double _rulerAnchor;

	/// <summary>
	/// Part of a VariAudio note under the pointer: the body moves pitch, the edges change start or
	/// length.
	/// </summary>
	private enum VariAudioHitZone { Body, LeftEdge, RightEdge }

	public const double RulerHeight = 24;
	/// <summary>
	/// Width of the piano keyboard column reserved on the left while VariAudio is shown.
	/// </summary>
	public const double PianoKeyboardWidth = 46;

	/// <summary>
	/// X where the beat grid starts; everything horizontal is measured from here.
	/// </summary>
	public double GridLeft => Editor?.ShowVariAudio == true ? PianoKeyboardWidth : 0;

	/// <summary>
	/// Floored at 10 px so PixelsPerBeat stays positive even when the control is narrower than the
	/// keyboard.
	/// </summary>
	public double GridWidth => Math.Max(10, Bounds.Width - GridLeft);

	/// <summary>
	/// Set for the length of a VariAudio drag so the pitch axis does not rescale as notes move;
	/// EndDrag clears it.
	/// </summary>
	private (double pianoMin, double pianoMax)? _variAudioRangeLock;

	/// <summary>
	/// Pitch axis for the note lane: two semitones of margin around the lowest and highest target
	/// pitch, widened to at least 12. Example: targets 60..64 give 58..66, a span of 8, so mid 62
	/// yields 56..68. With no notes the range is 48..72.
	/// </summary>
	private (double Min, double Max) GetVariAudioPitchRange(AudioClipEditorViewModel editor)
	{
		if (_variAudioRangeLock is { } r) return r;
		var segs = editor.VariAudioSegments;
		if (segs.Count == 0) return (48.0, 72.0);
		double minP = segs.Min(s => s.TargetPitch);
		double maxP = segs.Max(s => s.TargetPitch);
		double min = Math.Floor(minP - 2);
		double max = Math.Ceiling(maxP + 2);
		if (max - min < 12)
		{
			double mid = (max + min) / 2;
			min = Math.Floor(mid - 6);
			max = Math.Ceiling(mid + 6);
		}
		return (min, max);
	}

	/// <summary>
	/// Higher pitches are drawn higher. Example: range 56..68 in a lane at Y 24 with height 120
	/// puts pitch 62 at 24 + 6/12 × 120 = 84. The span is floored at 1 so a degenerate range cannot
	/// divide by zero.
	/// </summary>
	private double VariAudioPitchToY(double pitch, double minPitch, double maxPitch, Rect area)
	{
		double range = Math.Max(1, maxPitch - minPitch);
		return area.Y + ((maxPitch - pitch) / range) * area.Height;
	}

	/// <summary>
	/// Exact inverse of VariAudioPitchToY; the result is unrounded, and callers round or take
	/// differences of it.
	/// </summary>
	private double VariAudioYToPitch(double y, double minPitch, double maxPitch, Rect area)
	{
		double range = Math.Max(1, maxPitch - minPitch);
		return maxPitch - ((y - area.Y) / area.Height) * range;
	}

	/// <summary>
	/// Uses the same note rectangle as DrawVariAudio (height 14..28 px, width at least 8 px)
	/// inflated by 2 px. The selected note is sorted first so it wins where notes overlap. Within 6
	/// px of the left edge counts as LeftEdge, checked before RightEdge, so on a narrow note the
	/// left edge takes precedence.
	/// </summary>
	private (VariAudioSegment segment, VariAudioHitZone zone)? HitVariAudio(AudioClipModel clip, Point p)
	{
		var editor = Editor;
		if (editor == null || !editor.ShowVariAudio) return null;
		var area = WaveformArea;
		var (minP, maxP) = GetVariAudioPitchRange(editor);
		double noteH = Math.Clamp(area.Height / (maxP - minP) - 2, 14, 28);
		var segments = editor.VariAudioSegments.OrderByDescending(s => s.Id == editor.SelectedVariAudioSegmentId).ToList();
		foreach (var seg in segments)
		{
			double x1 = XOf(clip, seg.StartBeat);
			double w = Math.Max(8, seg.LengthBeats * PixelsPerBeat(clip));
			double y = VariAudioPitchToY(seg.TargetPitch, minP, maxP, area);
			var rect = new Rect(x1, y - noteH / 2, w, noteH);
			var hitRect = rect.Inflate(2.0);
			if (hitRect.Contains(p))
			{
				if (Math.Abs(p.X - rect.Left) <= 6.0) return (seg, VariAudioHitZone.LeftEdge);
				if (Math.Abs(p.X - rect.Right) <= 6.0) return (seg, VariAudioHitZone.RightEdge);
				return (seg, VariAudioHitZone.Body);
			}
		}
		return null;
	}
	public double Zoom => _zoom;      // 1 ≙ whole clip
	public double OffsetBeats => _offset; // beat displayed at the left edge

	/// <summary>Smart zoom: grow/shrink the viewport by <paramref name="factor"/> keeping
	/// the beat under mouse-x fixed; never zooms past the whole clip.</summary>
	public void ZoomAround(double x, double factor)
	{
		if (Editor?.Clip is not { } clip || Bounds.Width <= 0) return;
		// The beat under x is read at the old zoom, so SetViewport can put that same beat back
		// under x at the new zoom.
		double anchorBeat = BeatOf(clip, x);
		SetViewport(_zoom * factor, anchorBeat, x);
	}

	/// <summary>
	/// Resets to the whole-clip view without clamping, since zoom 1 and offset 0 are always valid.
	/// </summary>
	public void ZoomFull() { _zoom = 1; _offset = 0; InvalidateVisual(); }

	/// <summary>
	/// Solves the offset so the anchor beat lands at x under the new zoom. Example: Length 16,
	/// GridWidth 800, zoom 2 gives 100 px per beat; anchor 6 at x 300 with GridLeft 0 yields offset
	/// 3, clamped to at most 16 − 8 = 8.
	/// </summary>
	private void SetViewport(double zoom, double anchor, double x)
	{
		if (Editor?.Clip is not { } clip || Bounds.Width <= 0) return;
		_zoom = Math.Clamp(zoom, 1, 20000);
		double span = clip.Length / _zoom;
		_offset = Math.Clamp(anchor - (x - GridLeft) / PixelsPerBeat(clip), 0, Math.Max(0, clip.Length - span));
		InvalidateVisual();
	}

	/// <summary>
	/// At zoom 1 the clip fills the grid: 16 beats over 800 px is 50 px per beat, and zoom 4 makes
	/// it 200.
	/// </summary>
	private double PixelsPerBeat(AudioClipModel clip) => GridWidth * _zoom / clip.Length;

	/// <summary>
	/// Beat-to-x mapping shared by drawing and hit tests; BeatOf below is its inverse.
	/// </summary>
	private double XOf(AudioClipModel clip, double beat) => GridLeft + (beat - _offset) * PixelsPerBeat(clip);

	private double BeatOf(AudioClipModel clip, double x) => (x - GridLeft) / PixelsPerBeat(clip) + _offset;

	/// <summary>The lane rectangle the pitch envelope is drawn in (along the bottom edge).</summary>
	public Rect PitchEnvelopeArea
		=> Editor?.ShowPitchEnvelope == true && Bounds.Height >= 100
			? new Rect(GridLeft, Bounds.Height - 66, GridWidth, 64)
			: default;

	/// <summary>The lane rectangle the waveform is drawn in (between the ruler and the pitch envelope).</summary>
	public Rect WaveformArea
		=> Bounds.Height < 32
			? default
			: new Rect(GridLeft, RulerHeight, GridWidth, (PitchEnvelopeArea.Height > 0 ? PitchEnvelopeArea.Y : Bounds.Height - 2) - RulerHeight);

	/// <summary>
	/// A null colour uses the gray default, and a string that fails to parse falls back to the same
	/// gray. The top layer is brightened by 25 per channel and its outline by a further 20, each
	/// clamped at 255.
	/// </summary>
	private static (IBrush Fill, IBrush TopFill, IPen Stroke, IPen TopStroke) GetWaveformBrushes(string? hex)
	{
		var baseCol = Color.TryParse(hex ?? "#8C8C8C", out var col) ? col : Color.FromRgb(140, 140, 140);

		var fill = new SolidColorBrush(Color.FromArgb(170, baseCol.R, baseCol.G, baseCol.B), 1); // ~67% opaque
		var stroke = new Pen(new SolidColorBrush(Color.FromArgb(230, baseCol.R, baseCol.G, baseCol.B), 1), 1); // ~90% borders

		byte brightR = (byte)Math.Clamp(baseCol.R + 25, 0, 255);
		byte brightG = (byte)Math.Clamp(baseCol.G + 25, 0, 255);
		byte brightB = (byte)Math.Clamp(baseCol.B + 25, 0, 255);
		var topFill = new SolidColorBrush(Color.FromArgb(235, brightR, brightG, brightB), 1); // brighter shade, ~92% opaque
		var topStroke = new Pen(new SolidColorBrush(Color.FromArgb(255, (byte)Math.Clamp(brightR + 20, 0, 255), (byte)Math.Clamp(brightG + 20, 0, 255), (byte)Math.Clamp(brightB + 20, 0, 255)), 1), 0.8);

		return (fill, topFill, stroke, topStroke);
	}

	/// <summary>Y of a pitch (in semitones, ±24) inside the pitch envelope lane.</summary>
	private double PitchY(double semitones)
		=> PitchEnvelopeArea.Y + 8 + (24 - semitones) / 48 * (PitchEnvelopeArea.Height - 16);

	/// <summary>Pitch (semitones, ±24, 0.1 steps) under a Y inside the pitch envelope lane.</summary>
	private double PitchOf(double y)
		=> Math.Round(Math.Clamp(24 - (y - PitchEnvelopeArea.Y - 8) / (PitchEnvelopeArea.Height - 16) * 48, -24, 24), 1);

	/// <summary>
	/// Returns the beat of the first pitch point whose handle lies within 7 px of the pointer in
	/// both x and y, or null when none does.
	/// </summary>
	private double? HitPitch(AudioClipModel clip, Point p)
		=> clip.PitchEnvelope
			.Where(q => Math.Abs(XOf(clip, q.Beat) - p.X) <= 7 && Math.Abs(PitchY(q.Semitones) - p.Y) <= 7)
			.Select(q => (double?)q.Beat)
			.FirstOrDefault();

	/// <summary>
	/// Whether pitch-note (VariAudio) keys — transpose or delete — should act on the VariAudio
	/// notes rather than the warp/fade markers. True whenever the VariAudio editor is shown AND at
	/// least one VariAudio note is selected.
	/// </summary>
	internal bool VariAudioKeysActive
	{
		get
		{
			var editor = Editor;
			return editor != null && editor.ShowVariAudio && editor.SelectedVariAudioSegmentIds is { Count: > 0 };
		}
	}

	/// <summary>
	/// Screen position of a beat and pitch in the note lane, using the current or locked pitch
	/// range; returns the default point when there is no editor or clip.
	/// </summary>
	internal Point VariAudioPoint(double beat, double pitch)
	{
		var editor = Editor;
		if (editor is null) return default;
		var clip = editor.Clip;
		if (clip is null) return default;
		var (minP, maxP) = GetVariAudioPitchRange(editor);
		var area = WaveformArea;
		return new Point(XOf(clip, beat), VariAudioPitchToY(pitch, minP, maxP, area));
	}

	/// <summary>
	/// 8 × 8 handle just below the ruler, centred on the fade boundary; x is clamped so the handle
	/// stays at least 5 px inside the control even when the boundary lies slightly outside.
	/// </summary>
	private Rect FadeHandle(AudioClipModel clip, bool fadeIn)
	{
		double beat = fadeIn ? clip.FadeIn : clip.Length - clip.FadeOut;
		return new Rect(Math.Clamp(XOf(clip, beat), GridLeft + 5, Math.Max(GridLeft + 5, Bounds.Width - 5)) - 4, RulerHeight + 2, 8, 8);
	}

	private bool? HitFade(AudioClipModel clip, Point p)
	{
		// Fade-in handle wins where both are within grab range (very short clip).
		foreach (var fadeIn in new[] { true, false })
		{
			double beat = fadeIn ? clip.FadeIn : clip.Length - clip.FadeOut;
			// Skips a handle whose boundary is more than 6 px outside the grid, the same test
			// Render uses, so a handle that is not drawn cannot be grabbed.
			if (XOf(clip, beat) < GridLeft - 6 || XOf(clip, beat) > Bounds.Width + 6) continue;
			if (FadeHandle(clip, fadeIn).Inflate(3).Contains(p)) return fadeIn;
		}
		return null;
	}

	/// <summary>
	/// Warp markers are grabbed only in the ruler band and only on warped clips; the lowest index
	/// within 6 px wins.
	/// </summary>
	private int? HitMarker(AudioClipModel clip, Point p)
	{
		if (!clip.IsWarped || p.Y > RulerHeight) return null;
		for (int i = 0; i < clip.WarpMarkers.Count; i++)
			if (Math.Abs(XOf(clip, clip.WarpMarkers[i].Beat) - p.X) <= 6) return i;
		return null;
	}

	/// <summary>
	/// Picks the hitpoint nearest the pointer within 6 px, searching from the top of the control
	/// down to the bottom of the waveform lane; MinBy returns null when nothing is in range.
	/// </summary>
	private AudioHitpoint? HitHitpoint(AudioClipEditorViewModel editor, AudioClipModel clip, Point p)
	{
		var area = WaveformArea;
		if (!editor.ShowHitpoints || area.Height <= 0 || p.Y < RulerHeight || p.Y > area.Bottom) return null;
		return editor.Hitpoints
			.Where(h => Math.Abs(XOf(clip, h.Beat) - p.X) <= 6)
			.MinBy(h => Math.Abs(XOf(clip, h.Beat) - p.X));
	}

	/// <summary>The (channel, source frame, value in [-1, 1]) under a pointer position — `value` is the waveform's own scale.</summary>
	private (int Channel, long Frame, float Value)? TrySamplePoint(AudioClipEditorViewModel editor, AudioClipModel clip, Rect area, Point p, int? lockChannel = null)
	{
		// The pointer x becomes a beat clamped to the clip, then source seconds; the arrangement
		// tempo map is used only when it is enabled and the clip is not warped. The frame is
		// clamped to [0, Frames − 1].
		var waveform = editor.Waveform;
		if (waveform is null || area.Width <= 0 || area.Height < 4) return null;
		double beat = Math.Clamp(BeatOf(clip, p.X), 0, clip.Length);
		var tm = editor.ArrangementTempoMap;
		double sourceSeconds = tm is { Enabled: true } && !clip.IsWarped ? tm.PlaybackSourceSeconds(clip, beat, editor.Tempo) : clip.PlaybackSourceSeconds(beat, editor.Tempo);
		long frame = Math.Clamp((long)Math.Round(sourceSeconds * waveform.Info.SampleRate), 0L, Math.Max(0L, (long)waveform.Info.Frames - 1));
		// The lane is split in two only for stereo audio with at least 36 px of height;
		// lockChannel keeps a pencil drag on the channel where it began.
		bool stereo = waveform.Channels == 2 && area.Height >= 36;
		double laneH = stereo ? area.Height / 2 : area.Height;
		int channel = lockChannel ?? (stereo && p.Y >= area.Y + laneH ? 1 : 0);
		double centerY = area.Y + (stereo ? channel * laneH : 0) + laneH / 2;
		double halfMax = Math.Max(1, laneH / 2 - 1);
		// The value is divided by the clip gain so the sample, once played or drawn with gain,
		// sits under the pointer. Example: lane height 100 gives halfMax 49, and a pointer 24.5 px
		// above centre reads 0.5 at gain 1 or 0.25 at gain 2. The 0.0001 floor avoids dividing by
		// zero.
		float gain = Math.Max(0.0001f, Decibels.ToGain(clip.GainDb));
		float v = (float)Math.Clamp((centerY - p.Y) / halfMax / gain, -1, 1);
		return (channel, frame, v);
	}

	/// <summary>Writes `value` over every sample point spanned by a straight line from the previous drawn point to this one (so a fast drag still paints continuously).</summary>
	private static void DrawPencilStroke(AudioClipEditorViewModel editor, (int Channel, long Frame, float Value) from, (int Channel, long Frame, float Value) to)
	{
		if (from.Channel != to.Channel) from = (to.Channel, to.Frame, to.Value); // a channel change restarts the segment (no line across channels)
		long f0 = Math.Min(from.Frame, to.Frame), f1 = Math.Max(from.Frame, to.Frame);
		if (f1 - f0 > 4096) { if (to.Frame >= from.Frame) f0 = f1 - 4096; else f1 = f0 + 4096; } // never paint too much between two mouse samples (also caps the undo snapshot of a huge move)
		// Frame range is inclusive, so a press with from equal to to still writes one sample.
		int len = (int)(f1 - f0 + 1);
		var data = new float[len];
		for (int i = 0; i < len; i++)
		{
			long frame = f0 + i;
			// Linear interpolation along the drag. Example: from frame 100 at 0 to frame 110 at 1
			// writes 0.5 at frame 105. When both frames are equal, t is 1 and the new value is
			// written; after the 4096-frame cap, clamping t keeps the values within the two
			// endpoints.
			double t = f1 == f0 ? 1 : (double)(frame - from.Frame) / (to.Frame - from.Frame);
			data[i] = (float)Math.Clamp(from.Value + (to.Value - from.Value) * Math.Clamp(t, 0, 1), -1, 1);
		}
		// The block starts at f0 whatever the drag direction, since data was filled in ascending
		// frame order.
		editor.DrawWaveform(to.Channel, f0, data);
	}
	/// <summary>
	/// Styled property; setting it rewires the Changed subscription in OnPropertyChanged.
	/// </summary>
	public AudioClipEditorViewModel? Editor
	{
		get => GetValue(EditorProperty);
		set => SetValue(EditorProperty, value);
	}

	public static readonly StyledProperty<AudioClipEditorViewModel?> EditorProperty =
		AvaloniaProperty.Register<AudioClipView, AudioClipEditorViewModel?>(nameof(Editor));

	/// <summary>
	/// ClipToBounds keeps overlays that run past the edges inside the control; Focusable lets the
	/// Focus call on press deliver key events here.
	/// </summary>
	public AudioClipView()
	{
		ClipToBounds = true;
		Focusable = true;
	}

	/// <summary>
	/// Detaches from the old view model and attaches to the new one, so only the current editor's
	/// Changed event repaints this view.
	/// </summary>
	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property != EditorProperty) return;
		if (change.OldValue is AudioClipEditorViewModel old) old.Changed -= OnChanged;
		if (change.NewValue is AudioClipEditorViewModel next) next.Changed += OnChanged;
		InvalidateVisual();
	}

	/// <summary>
	/// Clip last seen by OnChanged; its Id tells a newly opened clip apart from an edit of the same
	/// clip.
	/// </summary>
	private AudioClipModel? _shownClip;

	private void OnChanged(object? sender, EventArgs e)
	{
		// Reset the view when a different clip is opened; keep it on plain edits.
		if (Editor?.Clip?.Id != _shownClip?.Id) { _zoom = 1; _offset = 0; _selectedMarker = null; _selectedPitchBeat = null; _selectedHitpoint = null; if (Editor != null) Editor.SelectedVariAudioSegmentId = null; }
		// Stored after the comparison, so the next Changed event compares against this clip.
		_shownClip = Editor?.Clip;
		InvalidateVisual();
	}

	/// <summary>
	/// Paint order matters, since later layers cover earlier ones: backdrop, ruler, note or
	/// waveform lane, hitpoints, warp markers, fade overlays, selection or cursor, fade handles,
	/// then the pitch envelope lane.
	/// </summary>
	public override void Render(DrawingContext context)
	{
		var bounds = new Rect(Bounds.Size);
		context.FillRectangle(Brush("Nd.Brush.ClipView"), bounds, 0); // clip-editor backdrop (ours)
		if (Editor is not { Clip: { } clip } || bounds.Width < 10) return;
		if (bounds.Height < 32) return; // too short to host its own ruler + lanes

		var typeface = Typography.Regular;
		var area = WaveformArea;
		double ppb = PixelsPerBeat(clip);

		DrawRuler(context, clip, Editor, typeface);

		if (Editor.ShowVariAudio)
		{
			DrawVariAudio(context, clip, typeface);
		}
		else
		{
			// Region backing (gray behind the waveform); playable range only, beyond the clip end is "dead".
			double regionLeft = XOf(clip, 0), regionRight = XOf(clip, clip.Length);
			// The backing is clipped both to the visible grid and to the clip's own span, so
			// nothing is painted past the clip end.
			double dl = Math.Clamp(regionLeft, GridLeft, Bounds.Width), dr = Math.Clamp(regionRight, GridLeft, Bounds.Width);
			if (dr > dl)
			{
				var displayRect = new Rect(dl, area.Y, dr - dl, area.Height);
				context.FillRectangle(Brush("Nd.Brush.ClipDisplay"), displayRect, 0);
				double midY = area.Y + area.Height / 2;
				context.DrawLine(new Pen(Brush("Nd.Brush.ClipGrid"), 1), new Point(dl, midY), new Point(dr, midY));
			}

			var waveform = Editor.Waveform;
			if (waveform is not null)
			{
				// The render rectangle covers only the visible part, while regionLeft, which may
				// be off-screen, is passed as the clip's origin x together with the current pixels
				// per beat.
				var renderArea = new Rect(dl, area.Y, Math.Max(0, dr - dl), area.Height);
				var (fill, topFill, stroke, topStroke) = GetWaveformBrushes(Editor.Color);
				WaveformRenderer.DrawClip(context, waveform, clip, regionLeft, ppb, renderArea, Editor.Tempo, fill, topFill, Decibels.ToGain(clip.GainDb), Editor.ArrangementTempoMap, stroke, topStroke);
			}
		}

		// Hitpoints are dashed lines through the lane with a small triangle at its top; manual and
		// detected ones use different theme colours, and the selected one uses the text colour.
		if (Editor.ShowHitpoints) foreach (var h in Editor.Hitpoints)
		{
			// Rounding and then adding 0.5 centres a 1 px line on a pixel, so it renders sharp
			// instead of blurred across two.
			double hx = Math.Round(XOf(clip, h.Beat)) + 0.5;
			if (hx < GridLeft - 6 || hx > bounds.Width + 6) continue;
			bool selected = _selectedHitpoint is { } hp && Math.Abs(hp - h.Seconds) < 0.002;
			var colour = selected ? Brush("Nd.Brush.Text") : h.Manual ? Brush("Nd.Brush.Accent") : Brush("Nd.Brush.MeterOk");
			context.DrawLine(new Pen(colour, selected ? 1.5 : 1, DashStyle.Dash), new Point(hx, area.Y), new Point(hx, area.Bottom));
			context.DrawGeometry(colour, null, Triangle(new Point(hx - 4, area.Y), new Point(hx + 4, area.Y), new Point(hx, area.Y + 8)));
		}
		// Warp markers draw a line through the lane and a triangle in the ruler band between y 2
		// and 12, where HitMarker grabs them.
		if (clip.IsWarped) for (int i = 0; i < clip.WarpMarkers.Count; i++)
		{
			double x = Math.Round(XOf(clip, clip.WarpMarkers[i].Beat)) + 0.5;
			if (x < GridLeft - 6 || x > bounds.Width + 6) continue;
			bool selected = i == _selectedMarker;
			var colour = selected ? Brush("Nd.Brush.Text") : Brush("Nd.Brush.Accent");
			context.DrawLine(new Pen(colour, selected ? 1.5 : 1), new Point(x, area.Y), new Point(x, area.Bottom));
			var markerGeometry = new StreamGeometry();
			using (var c = markerGeometry.Open())
			{
				c.BeginFigure(new Point(x - 5, 2), true);
				c.LineTo(new Point(x + 5, 2), true);
				c.LineTo(new Point(x, 12), true);
				c.EndFigure(true);
			}
			context.DrawGeometry(colour, null, markerGeometry);
		}

		// Fade envelopes over the waveform.
		var overlay = new SolidColorBrush(Colors.Black, 0.35);
		var outline = new Pen(Brush("Nd.Brush.Guideline"), 1);
		if (clip.FadeIn > 0)
			context.DrawGeometry(overlay, outline, AudioFadeGeometry.Create(XOf(clip, 0), XOf(clip, clip.FadeIn), area.Y, area.Bottom, true, clip.FadeInShape, clip.FadeInCurve));
		if (clip.FadeOut > 0)
			context.DrawGeometry(overlay, outline, AudioFadeGeometry.Create(XOf(clip, clip.Length - clip.FadeOut), XOf(clip, clip.Length), area.Y, area.Bottom, false, clip.FadeOutShape, clip.FadeOutCurve));

		// Selection tint + cursor line.
		if (Editor.HasSelection)
		{
			// The selection tint is clamped to the visible grid; the zero-width fallback keeps the
			// rectangle valid when the selection lies off-screen.
			double x1 = Math.Max(GridLeft, XOf(clip, Editor.SelectionFrom)), x2 = Math.Min(bounds.Width, XOf(clip, Editor.SelectionTo));
			context.FillRectangle(Brush("Nd.Brush.SelectionFill"), new Rect(x1, area.Y, Math.Max(0, x2 - x1), area.Height), 0); // ours (translucent)
			context.DrawLine(outline, new Point(x1, area.Y), new Point(x1, area.Bottom));
			context.DrawLine(outline, new Point(x2, area.Y), new Point(x2, area.Bottom));
		}
		else
		{
			// Without a selection, a single cursor line is drawn, and only when it falls inside
			// the grid.
			double cx = XOf(clip, Editor.CursorBeat);
			if (cx >= GridLeft && cx <= bounds.Width) context.DrawLine(outline, new Point(cx, area.Y), new Point(cx, area.Bottom));
		}

		// Handles are drawn after the overlays so they stay visible on top of the fade shading.
		foreach (var fadeIn in new[] { true, false })
		{
			double beat = fadeIn ? clip.FadeIn : clip.Length - clip.FadeOut;
			if (XOf(clip, beat) < GridLeft - 6 || XOf(clip, beat) > bounds.Width + 6) continue;
			context.FillRectangle(Brush("Nd.Brush.Text"), FadeHandle(clip, fadeIn), 0);
		}
		DrawPitchEnvelope(context, clip, typeface);
	}

	/// <summary>
	/// Paints the ruler band with bar labels and, below them, the source time of each labelled
	/// beat, and extends every labelled line down through the lane as a grid line.
	/// </summary>
	private void DrawRuler(DrawingContext context, AudioClipModel clip, AudioClipEditorViewModel editor, Typeface typeface)
	{
		context.FillRectangle(Brush("Nd.Brush.ClipView"), new Rect(0, 0, Bounds.Width, RulerHeight), 0); // ruler chrome (ours)
		if (GridLeft > 0)
		{
			context.FillRectangle(Brush("Nd.Brush.ClipDisplay"), new Rect(0, 0, GridLeft, RulerHeight), 0); // keyboard chrome area (ours)
			context.DrawLine(new Pen(Brush("Nd.Brush.Border"), 1), new Point(GridLeft - 0.5, 0), new Point(GridLeft - 0.5, RulerHeight));
			var kbLabel = new FormattedText(Localization.T("Keys"), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 9, Brush("Nd.Brush.RulerMarkings"));
			context.DrawText(kbLabel, new Point(10, (RulerHeight - kbLabel.Height) / 2));
		}
		context.DrawLine(new Pen(Brush("Nd.Brush.Border"), 1), new Point(0, RulerHeight - .5), new Point(Bounds.Width, RulerHeight - .5));
		double ppb = PixelsPerBeat(clip);
		// Doubles the label step from 1 beat until labels sit at least 45 px apart. Example: 10 px
		// per beat goes 1, 2, 4, 8, so labels fall every 8 beats, 80 px apart.
		double every = 1; while (every * ppb < 45) every *= 2;
		Pen tick = new Pen(Brush("Nd.Brush.RulerMarkings"), 1), sub = new Pen(Brush("Nd.Brush.ClipGrid"), 1), gridLine = new Pen(Brush("Nd.Brush.ClipGrid"), 1);
		IBrush labelBrush = Brush("Nd.Brush.Text"), secondsBrush = Brush("Nd.Brush.RulerMarkings");
		var area = WaveformArea;
		// Starts at the last step multiple at or before _offset, so a label just left of the view
		// is not lost; positions left of the grid are skipped below.
		for (double b = Math.Floor(_offset / every) * every; XOf(clip, b) < Bounds.Width; b += every)
		{
			double x = Math.Round(XOf(clip, b)) + .5;
			if (x < GridLeft) continue;
			context.DrawLine(gridLine, new Point(x, area.Y), new Point(x, area.Bottom));
			context.DrawLine(tick, new Point(x, 2), new Point(x, RulerHeight));
			// Bars are counted as 4 beats. Example: beat 6 is bar 2, beat 3, labelled "2.3"; once
			// the step is 4 beats or more, only the bar number is shown.
			int bar = (int)Math.Floor(b / 4) + 1, beat = (int)Math.Floor(b % 4) + 1;
			double frac = b % 1;
			string label = every >= 4
				? $"{bar}"
				: frac > 0.001 ? $"{bar}.{beat}.{(int)Math.Round(frac * 4) + 1}" : $"{bar}.{beat}";
			var text = new FormattedText(label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 9, labelBrush);
			context.DrawText(text, new Point(x + 3, 1));

			// Second row shows where this beat falls in the source audio, using the clip's own
			// playback mapping at the editor tempo.
			double sec = clip.PlaybackSourceSeconds(b, editor.Tempo);
			
			// Values of 60 s or more use minutes, so 75.3 s reads "1:15.3s"; shorter ones read
			// like "12.5s".
			string ssLabel = sec >= 60 ? $"{(int)(sec / 60)}:{sec % 60:00.0}s" : $"{sec:0.0}s";
			var ssText = new FormattedText(ssLabel, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 9, secondsBrush);
			context.DrawText(ssText, new Point(x + 3, 12));

			// A half-step tick is added only when it would be at least 20 px from the labelled
			// line.
			double halfBeatX = Math.Round(XOf(clip, b + every / 2)) + 0.5;
			if (halfBeatX >= GridLeft && halfBeatX < Bounds.Width && (every / 2) * ppb >= 20)
				context.DrawLine(sub, new Point(halfBeatX, 18), new Point(halfBeatX, RulerHeight));
		}
	}

	/// <summary>
	/// Needs at least 40 px of lane height. Order: keyboard, row grid, a faint copy of the waveform
	/// (alpha 70/110) behind the notes, then each note with its micro-pitch curve and label.
	/// </summary>
	private void DrawVariAudio(DrawingContext context, AudioClipModel clip, Typeface typeface)
	{
		var editor = Editor;
		if (editor == null || !editor.ShowVariAudio) return;
		var area = WaveformArea;
		if (area.Height < 40) return;

		var (minPitch, maxPitch) = GetVariAudioPitchRange(editor);
		double pitchRange = Math.Max(1, maxPitch - minPitch);
		double pitchHeight = area.Height / pitchRange;

		DrawPianoKeyboard(context, area, minPitch, maxPitch, typeface);
		DrawPianoRollGrid(context, area, minPitch, maxPitch, typeface);

		var waveform = editor.Waveform;
		if (waveform != null)
		{
			double x1 = Math.Max(GridLeft, XOf(clip, 0));
			double x2 = Math.Min(Bounds.Width, XOf(clip, clip.Length));
			if (x2 > x1)
			{
				var rect = new Rect(x1, area.Y, x2 - x1, area.Height);
				var color = Color.TryParse(editor.Color, out var c) ? c : Color.FromRgb(140, 140, 140);
				var fill = new SolidColorBrush(Color.FromArgb(70, color.R, color.G, color.B), 1);
				var topFill = new SolidColorBrush(Color.FromArgb(110, color.R, color.G, color.B), 1);
				WaveformRenderer.DrawClip(context, waveform, clip, XOf(clip, 0), PixelsPerBeat(clip), rect, editor.Tempo, fill, topFill, Decibels.ToGain(clip.GainDb), editor.ArrangementTempoMap);
			}
		}

		var segments = editor.VariAudioSegments;
		// With no notes yet, a centred "detecting" banner is shown while detection runs, but only
		// when at least 100 px are free.
		if (segments.Count == 0)
		{
			if (editor.IsVariAudioDetecting)
			{
				double textW = Math.Min(300, Bounds.Width - GridLeft - 20);
				if (textW > 100)
				{
					var bg = new Rect(GridLeft + (Bounds.Width - GridLeft - textW) / 2, area.Y + (area.Height - 30) / 2, textW, 30);
					context.FillRectangle(Brush("Nd.Brush.Panel"), bg, 0);
					context.DrawRectangle(null, new Pen(Brush("Nd.Brush.Border"), 1), bg);
					var txt = new FormattedText(Localization.T("VariAudio: Detecting notes..."), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 10, Brush("Nd.Brush.Text"));
					context.DrawText(txt, new Point(bg.X + (bg.Width - txt.Width) / 2, bg.Y + (bg.Height - txt.Height) / 2));
				}
			}
			return;
		}

		foreach (var seg in segments)
		{
			double x1 = XOf(clip, seg.StartBeat);
			double w = Math.Max(8, seg.LengthBeats * PixelsPerBeat(clip));
			double y = VariAudioPitchToY(seg.TargetPitch, minPitch, maxPitch, area);
			double noteH = Math.Clamp(pitchHeight - 2, 14, 28);
			var rect = new Rect(x1, y - noteH / 2, w, noteH);

			// Notes entirely outside the visible grid are skipped; their geometry is the same as
			// in HitVariAudio, so what is drawn is what can be clicked.
			if (rect.Right < GridLeft || rect.Left > Bounds.Width) continue;

			var color = Color.TryParse(editor.Color, out var c) ? c : Color.FromRgb(140, 140, 140);
			bool isSelected = editor.IsVariAudioSegmentSelected(seg.Id);
			var fill = isSelected ? Brush("Nd.Brush.ControlOn") : new SolidColorBrush(Color.FromArgb(220, color.R, color.G, color.B), 1);
			var stroke = new Pen(isSelected ? Brush("Nd.Brush.Text") : Brush("Nd.Brush.ClipDisplay"), isSelected ? 2 : 1);
			context.DrawRectangle(fill, stroke, rect, 3, 3);

			// The micro-pitch curve is drawn only with at least two samples and a note wider than
			// 16 px.
			var micro = seg.MicroPitch;
			if (micro != null && micro.Count > 1 && w > 16)
			{
				var microStroke = new Pen(Brush("Nd.Brush.ControlOnText"), 1.5);
				double st = Math.Clamp(seg.Straighten, 0, 1);
				var points = new List<Point>();
				// Hop and analysis centre are stored in seconds and converted at the editor tempo.
				// Example: at 120 BPM a 0.01 s hop is 0.02 beats and the 0.0175 s centre is 0.035
				// beats.
				double hopBeats = Math.Max(0.0001, seg.MicroPitchHopSeconds) * editor.Tempo / 60.0; // sample grid (hop is tempo-independent)
				double centerBeats = 0.0175 * editor.Tempo / 60.0;                                     // analysis centre (~17.5 ms), converted once
				for (int j = 0; j < micro.Count; j++)
				{
					double beat = seg.StartBeat + (j * hopBeats) + centerBeats;
					double px = XOf(clip, beat);
					// Stops at the note's right edge, so a curve longer than a shortened note is
					// cut off.
					if (px > rect.Right) break;
					px = Math.Max(rect.X, px); // freezes the first hop at the segment's left boundary
					double pitch = micro[j] + seg.PitchOffset;
					// Straighten blends each sample toward the target. Example: Straighten 0.5,
					// sample 61 with offset 0 and target 60 gives 60.5; a value of 1 draws a flat
					// line at the target.
					pitch = (pitch * (1 - st)) + (seg.TargetPitch * st);
					double py = VariAudioPitchToY(pitch, minPitch, maxPitch, area);
					// Kept 2 px inside the note's top and bottom, so the curve never leaves the
					// note box.
					py = Math.Clamp(py, rect.Top + 2, rect.Bottom - 2);
					points.Add(new Point(px, py));
				}
				for (int j = 0; j < points.Count - 1; j++)
				{
					context.DrawLine(microStroke, points[j], points[j + 1]);
				}
			}

			string label = seg.NoteName;
			// Cents are appended with a sign only when positive, because negative values already
			// carry one; the label is drawn only when it fits inside the note.
			if (seg.Cents != 0) label += $" {(seg.Cents > 0 ? "+" : "")}{seg.Cents}c";
			var labelBrush = Brush("Nd.Brush.ControlOnText");
			var formattedText = new FormattedText(Localization.T(label), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 9, labelBrush);
			if (formattedText.Width < rect.Width - 4)
			{
				context.DrawText(formattedText, new Point(rect.X + 4, rect.Y + (rect.Height - formattedText.Height) / 2));
			}
		}
	}

	/// <summary>
	/// Key rows are centred on each pitch's Y and are one pitch step tall, matching the roll rows.
	/// Black keys are drawn in a second pass so they sit on top of the white keys. The modulo is
	/// normalised so negative pitches classify correctly.
	/// </summary>
	private void DrawPianoKeyboard(DrawingContext context, Rect area, double minPitch, double maxPitch, Typeface typeface)
	{
		var keyboardRect = new Rect(0, area.Y, PianoKeyboardWidth, area.Height);
		context.FillRectangle(Brush("Nd.Brush.ClipDisplay"), keyboardRect, 0);

		double pitchHeight = area.Height / Math.Max(1, maxPitch - minPitch);
		var whiteKeyBrush = Brush("Nd.Brush.PianoWhite"); // neutral off-white piano key tint
		var blackKeyBrush = Brush("Nd.Brush.PianoBlack"); // neutral grey piano key shade
		var gridPen = new Pen(Brush("Nd.Brush.ClipDisplay"), 0.5);
		var blackGridPen = new Pen(Brush("Nd.Brush.ClipDisplay"), 0.5);

		// Pass 1: Draw white keys
		for (int i = (int)Math.Floor(minPitch); i <= (int)Math.Ceiling(maxPitch); i++)
		{
			bool isBlackKey = (((i % 12) + 12) % 12) switch { 1 or 3 or 6 or 8 or 10 => true, _ => false };
			if (isBlackKey) continue;

			double y = VariAudioPitchToY(i, minPitch, maxPitch, area);
			double top = y - pitchHeight / 2;
			var rect = new Rect(0, top, PianoKeyboardWidth - 1, pitchHeight);
			context.FillRectangle(whiteKeyBrush, rect, 0);
			context.DrawRectangle(null, gridPen, rect);

			// C rows get the full note name in semibold; other white keys show only the first
			// letter, and only when rows are at least 14 px tall.
			if (i % 12 == 0)
			{
				var boldTypeface = Typography.SemiBold;
				var text = new FormattedText(NoteModel.Name(i), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, boldTypeface, 9, Brushes.Black);
				context.DrawText(text, new Point(4, y - text.Height / 2));
			}
			else if (pitchHeight >= 14)
			{
				var text = new FormattedText(NoteModel.Name(i).Substring(0, 1), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 9, Brush("Nd.Brush.ControlOnText"));
				context.DrawText(text, new Point(32, y - text.Height / 2));
			}
		}

		// Pass 2: Draw raised black keys on top
		double blackKeyLength = 28.52;

		for (int i = (int)Math.Floor(minPitch); i <= (int)Math.Ceiling(maxPitch); i++)
		{
			bool isBlackKey = (((i % 12) + 12) % 12) switch { 1 or 3 or 6 or 8 or 10 => true, _ => false };
			if (!isBlackKey) continue;

			double y = VariAudioPitchToY(i, minPitch, maxPitch, area);
			double top = y - pitchHeight / 2;
			var rect = new Rect(0, top, blackKeyLength, pitchHeight);
			
			context.FillRectangle(blackKeyBrush, rect, 0);
			context.DrawRectangle(null, blackGridPen, rect);
		}

		// Draw a clean border on the right edge of the keyboard
		var borderPen = new Pen(Brush("Nd.Brush.Border"), 1.5);
		context.DrawLine(borderPen, new Point(PianoKeyboardWidth - 0.5, area.Y), new Point(PianoKeyboardWidth - 0.5, area.Bottom));
	}

	/// <summary>
	/// One shaded row per pitch, light or dark by key colour, with a horizontal line at each pitch
	/// centre that is stronger at C; each row's top is clamped to the lane top and its height
	/// trimmed at the lane bottom.
	/// </summary>
	private void DrawPianoRollGrid(DrawingContext context, Rect area, double minPitch, double maxPitch, Typeface typeface)
	{
		double gridLeft = PianoKeyboardWidth;
		double gridWidth = Bounds.Width - gridLeft;
		if (gridWidth <= 0) return;

		double pitchHeight = area.Height / Math.Max(1, maxPitch - minPitch);
		var whiteRowBrush = Brush("Nd.Brush.PianoRowWhite");
		var blackRowBrush = Brush("Nd.Brush.PianoRowBlack");
		var lightGridLine = new Pen(Brush("Nd.Brush.ClipGrid"), 0.5);
		var strongGridLine = new Pen(Brush("Nd.Brush.RulerMarkings"), 1);

		for (int i = (int)Math.Floor(minPitch); i <= (int)Math.Ceiling(maxPitch); i++)
		{
			double y = VariAudioPitchToY(i, minPitch, maxPitch, area);
			double top = y - pitchHeight / 2;
			bool isBlackKey = (((i % 12) + 12) % 12) switch { 1 or 3 or 6 or 8 or 10 => true, _ => false };
			bool isC = (i % 12) == 0;

			var rowRect = new Rect(gridLeft, Math.Max(area.Y, top), gridWidth, Math.Min(pitchHeight, area.Bottom - top));
			context.FillRectangle(isBlackKey ? blackRowBrush : whiteRowBrush, rowRect, 0);
			context.DrawLine(isC ? strongGridLine : lightGridLine, new Point(gridLeft, y), new Point(Bounds.Width, y));

			if (isC)
			{
				var text = new FormattedText(NoteModel.Name(i), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 9, Brush("Nd.Brush.RulerMarkings"));
				// The C label is kept inside the lane even when its row lies at an edge.
				context.DrawText(text, new Point(gridLeft + 4, Math.Clamp(y - 6, area.Y, area.Bottom - 12)));
			}
		}
	}

	/// <summary>
	/// Draws the envelope only over the visible part of the clip, from beat `from` to beat `to`.
	/// The stroke colour shows whether the envelope is enabled or bypassed, and the middle line
	/// marks 0 semitones.
	/// </summary>
	private void DrawPitchEnvelope(DrawingContext context, AudioClipModel clip, Typeface typeface)
	{
		var area = PitchEnvelopeArea;
		if (area.Height == 0) return;
		context.FillRectangle(Brush("Nd.Brush.ClipDisplay"), area, 0);
		context.DrawLine(new Pen(Brush("Nd.Brush.Border"), 1), new Point(area.X, area.Y), new Point(area.Right, area.Y));
		context.DrawLine(new Pen(Brush("Nd.Brush.ClipGrid"), 1), new Point(area.X, PitchY(0)), new Point(area.Right, PitchY(0)));
		var stroke = clip.PitchEnvelopeEnabled ? Brush("Nd.Brush.Automation") : Brush("Nd.Brush.TextDim");
		var line = new Pen(stroke, 1.8);
		var points = clip.PitchEnvelope;
		double from = Math.Max(0, BeatOf(clip, area.X)), to = Math.Min(clip.Length, BeatOf(clip, area.Right));
		// A single shared rule (RepitchMath) gives the drawn pitch, including before the first point.
		double P(double beat) => points.Count > 0 ? RepitchMath.For(points).Pitch(beat) : clip.PitchSemitones;
		var previous = new Point(XOf(clip, from), PitchY(P(from)));
		bool hold = points.Count > 0 && RepitchMath.For(points).HoldAt(from);
		// Only points strictly between the ends are vertices; the ends are sampled through P, so
		// the line starts and stops at the view edges.
		foreach (var p in points.Where(p => p.Beat > from && p.Beat < to))
		{
			var x = new Point(XOf(clip, p.Beat), PitchY(p.Semitones));
			// A Hold segment is drawn as a step: flat at the previous pitch up to the next point's
			// x, then vertical. Example: beat 0 at 0 st with Hold and beat 4 at 12 st draws flat
			// at 0 until beat 4, then jumps to 12.
			if (hold) { var carry = new Point(x.X, previous.Y); context.DrawLine(line, previous, carry); context.DrawLine(line, carry, x); }
			else context.DrawLine(line, previous, x);
			previous = x;
			hold = p.Hold;
		}
		var end = new Point(XOf(clip, to), PitchY(P(to)));
		if (hold) { var carry = new Point(end.X, previous.Y); context.DrawLine(line, previous, carry); context.DrawLine(line, carry, end); }
		else context.DrawLine(line, previous, end);
		// Anchors are the authored points themselves; the draw-range endpoints are synthesized pitch
		// samples, never anchors, so they get no handle.
		foreach (var p in points.Where(p => p.Beat >= from && p.Beat <= to))
			context.DrawEllipse(p.Beat == _selectedPitchBeat ? Brush("Nd.Brush.Text") : stroke, new Pen(Brush("Nd.Brush.Text")), new Point(XOf(clip, p.Beat), PitchY(p.Semitones)), 3.5, 3.5);
		// The caption text changes with the bypass state.
		context.DrawText(new FormattedText(Localization.T(clip.PitchEnvelopeEnabled ? "Pitch Env (±24 st)" : "Pitch Env · bypassed"), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 9, Brush("Nd.Brush.RulerMarkings")), new Point(area.X + 5, area.Y + 2));
	}

	/// <summary>
	/// Press priority: the pitch lane first, then VariAudio notes, then left-clicks on fade
	/// handles, the ruler, warp-marker and hitpoint deletion by right-click, the general context
	/// menu, and finally the left-click gestures in the waveform lane.
	/// </summary>
	protected override void OnPointerPressed(PointerPressedEventArgs e)
	{
		base.OnPointerPressed(e);
		Focus();
		if (Editor is not { } editor || editor.Clip is not { } clip) return;
		var p = e.GetCurrentPoint(this).Position;
		// Every press inside the pitch lane is handled here and returns, so it never reaches the
		// waveform logic below.
		if (PitchEnvelopeArea.Height > 0 && PitchEnvelopeArea.Contains(p))
		{
			var pitchHit = HitPitch(clip, p);
			if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
			{
				// The point under the cursor becomes the selection before the menu opens, so
				// "Delete Pitch Point" removes that point.
				_selectedPitchBeat = pitchHit;
				var menu = new ContextMenu();
				// Local helper that adds a menu entry invoking the given action on click.
				void item(string title, Action action, bool enabled = true)
				{
					var menuItem = new MenuItem { Header = title, IsEnabled = enabled };
					menuItem.Click += (_, _) => action();
					menu.Items.Add(menuItem);
				}

				item("Add Pitch Point", () => AddPitchPoint(clip, editor, p));
				item("Delete Pitch Point", DeletePitchPoint, pitchHit != null);
				// "Linear" ramps straight to the next point; "Hold" keeps the pitch flat up to it.
				// Both set the hit point's Hold flag, so they only apply when the cursor is on a point.
				item("Linear to Next Point", () => editor.SetPitchPoints(clip.PitchEnvelope.Select(q => pitchHit is { } h && q.Beat == h ? q with { Hold = false } : q)), pitchHit != null);
				item("Hold to Next Point", () => editor.SetPitchPoints(clip.PitchEnvelope.Select(q => pitchHit is { } h && q.Beat == h ? q with { Hold = true } : q)), pitchHit != null);
				item(clip.PitchEnvelopeEnabled ? "Bypass Envelope" : "Enable Envelope", editor.TogglePitchEnvelopeEnabled, clip.PitchEnvelope.Count > 0);
				item("Clear Pitch Envelope", editor.ClearPitchEnvelope, clip.PitchEnvelope.Count > 0);
				menu.Open(this);
			}
			else if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
			{
				_selectedPitchBeat = pitchHit;
				// A left press on a point starts a drag with capture; a double-click on empty lane
				// space adds a point there instead.
				if (pitchHit is { } h) { _draggedPitchBeat = h; _gesture = editor.BeginGesture("Edit Repitch Point"); e.Pointer.Capture(this); }
				else if (e.ClickCount == 2) AddPitchPoint(clip, editor, p);
			}
			InvalidateVisual();
			e.Handled = true;
			return;
		}
		// Any press outside the pitch lane deselects the pitch point.
		_selectedPitchBeat = null;
		
		if (editor.ShowVariAudio)
		{
			var vaHit = HitVariAudio(clip, p);
			if (vaHit is { } hit)
			{
				// Shift, Ctrl and Meta all act as add-to-selection: a single modified click
				// toggles the note. An unmodified click on an unselected note selects only it,
				// while one on an already selected note keeps the group so it can be dragged
				// together.
				bool isShift = e.KeyModifiers.HasFlag(KeyModifiers.Shift) || e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
				if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && isShift && e.ClickCount == 1)
				{
					editor.ToggleVariAudioSelection(hit.segment.Id);
				}
				else if (!editor.IsVariAudioSegmentSelected(hit.segment.Id))
				{
					editor.SelectedVariAudioSegmentId = hit.segment.Id;
				}

				if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
				{
					var menu = new ContextMenu();
					void item(string title, Action action, bool enabled = true)
					{
						var menuItem = new MenuItem { Header = title, IsEnabled = enabled };
						menuItem.Click += (_, _) => action();
						menu.Items.Add(menuItem);
					}

					// With several notes selected, actions receive a null id, which makes them
					// apply to the selection instead of the clicked note.
					bool several = editor.SelectedVariAudioSegmentIds.Count > 1;
					item(several ? "Quantize Pitch (Selected Notes)" : "Quantize Pitch", () => editor.QuantizeVariAudioPitch(several ? null : hit.segment.Id));
					item(several ? "Straighten Vibrato (Selected Notes)" : "Straighten Vibrato", () => editor.StraightenVariAudioPitch(1.0, several ? null : hit.segment.Id));
					item(several ? "Reset Pitch (Selected Notes)" : "Reset Pitch", () => editor.ResetVariAudio(several ? null : hit.segment.Id));
					double splitBeat = BeatOf(clip, p.X);
					item("Split Note Here", () => editor.SplitVariAudioNote(hit.segment.Id, splitBeat));
					// Glue is offered only when some note starts after this one.
					item("Glue to Next Note", () => editor.GlueVariAudioNote(hit.segment.Id), editor.VariAudioSegments.Any(s => s.StartBeat > hit.segment.StartBeat));
					item("Extract to MIDI", editor.VariAudioToMidi);
					item(several ? "Delete Selected Notes" : "Delete Note", editor.DeleteSelectedVariAudio);
					menu.Open(this);
				}
				else if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
				{
					if (e.ClickCount == 2)
					{
						// A double-click splits the note at the pointer's beat.
						double beat = BeatOf(clip, p.X);
						editor.SplitVariAudioNote(hit.segment.Id, beat);
					}
					else if (editor.IsVariAudioSegmentSelected(hit.segment.Id))
					{
						// A body drag moves every selected note, while an edge drag affects only
						// the clicked one; their start states are copied now so each move is
						// computed from them.
						_draggedVariAudio = (hit.segment, hit.zone, p, hit.segment.StartBeat, hit.segment.LengthBeats, hit.segment.PitchOffset, hit.zone == VariAudioHitZone.Body ? editor.VariAudioSegments.Where(s => editor.IsVariAudioSegmentSelected(s.Id)).ToDictionary(s => s.Id, s => s) : new Dictionary<int, VariAudioSegment> { [hit.segment.Id] = hit.segment });
						_variAudioRangeLock = GetVariAudioPitchRange(editor);
						_gesture = editor.BeginGesture("Edit VariAudio");
						e.Pointer.Capture(this);
						Focus();
					}
				}
				InvalidateVisual();
				e.Handled = true;
				return;
			}
		}

		int? hitMarker = HitMarker(clip, p);
		var hitInflection = HitHitpoint(editor, clip, p);
		// Fade handles take precedence over the ruler and warp markers for the left button.
		if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && HitFade(clip, p) is { } fadeIn)
		{
			_fadeInDrag = fadeIn;
			_gesture = editor.BeginGesture("Set Fades");
			e.Pointer.Capture(this);
			e.Handled = true;
		}
		else if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && p.Y < RulerHeight && hitMarker is null)
		{
			if (p.X >= GridLeft)
			{
				// A ruler press starts the vertical zoom drag, collapses the selection to the
				// clicked beat and, except for session clips, moves the transport to that
				// position.
				_rulerPress = p;
				_rulerZoom = _zoom;
				_rulerAnchor = BeatOf(clip, p.X);
				double beat = Math.Clamp(_rulerAnchor, 0, clip.Length);
				editor.SelectRange(beat, beat);
				if (!editor.IsSessionClip) editor.LocateTransport(clip.Start + beat);
				e.Pointer.Capture(this);
				e.Handled = true;
			}
			else e.Handled = true; // ignore drag out of grid bounds
		}
		else if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed && hitMarker is { } h)
		{
			// A warp marker is removed only while more than two remain.
			if (clip.WarpMarkers.Count > 2) editor.RemoveWarpMarker(h);
			e.Handled = true;
		}
		else if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed && hitInflection is { } deleteInflection)
		{
			editor.RemoveHitpoint(deleteInflection.Seconds);
			_selectedHitpoint = null;
			InvalidateVisual();
			e.Handled = true;
		}
		else if (e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
		{
			// The general menu offers selection edits, hitpoint tools, the pencil toggle and
			// sample restore, each entry enabled by the matching view-model flag.
			var menu = new ContextMenu();
			void item(string title, Action action, bool enabled = true)
			{
				var menuItem = new MenuItem { Header = title, IsEnabled = enabled };
				menuItem.Click += (_, _) => action();
				menu.Items.Add(menuItem);
			}

			item("Split at Cursor / Selection", editor.Split, editor.CanSplit);
			item("Trim to Selection", editor.TrimSelection, editor.HasSelection);
			item("Selection −3 dB", () => editor.SetSelectionGain(-3), editor.HasSelection);
			item("Selection +3 dB", () => editor.SetSelectionGain(3), editor.HasSelection);
			item("Clear Selection", () => editor.SelectRange(editor.CursorBeat, editor.CursorBeat));
			menu.Items.Add(new Separator());
			double clickBeat = BeatOf(clip, p.X);
			item(editor.ShowHitpoints ? "Hide Hitpoints" : "Show Hitpoints", editor.ToggleHitpoints);
			// Adding a hitpoint also turns hitpoint display on and selects the new hitpoint; it is
			// offered only for beats within [0, Length).
			item("Add Hitpoint Here", () => { editor.SetShowHitpoints(true); _selectedHitpoint = editor.AddHitpoint(clickBeat); }, clickBeat >= 0 && clickBeat < clip.Length);
			item("Slice at Hitpoints", editor.SliceAtHitpoints, editor.CanSliceHitpoints);
			item("Create Warp Markers from Hitpoints", editor.CreateWarpMarkers, editor.CanWarpHitpoints);
			item("Quantize Audio at Hitpoints", () => editor.QuantizeAudio(1), editor.CanWarpHitpoints);
			item("Create MIDI Notes from Hitpoints", () => editor.HitpointsToMidi(36, true), editor.CanSliceHitpoints);
			item("Create Markers from Hitpoints", editor.HitpointsToMarkers, editor.CanSliceHitpoints);
			item("Reset Hitpoints", editor.ResetHitpoints, editor.HasHitpointEdits);
			menu.Items.Add(new Separator());
			item(editor.PencilMode ? "Exit Pencil Tool" : "Pencil Tool", editor.TogglePencilMode);
			item("Restore Original Audio", editor.RestoreOriginalAudio, editor.HasSampleEdits);
			menu.Open(this);
			e.Handled = true;
		}
		else if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
		{
			// The first pencil sample is painted immediately as a single point; following moves
			// draw lines from it.
			if (editor.PencilMode && WaveformArea.Contains(p) && TrySamplePoint(editor, clip, WaveformArea, p) is { } pencilPoint)
			{
				_selectedMarker = null;
				_selectedHitpoint = null;
				_gesture = editor.BeginGesture("Draw Waveform");
				_pencilLast = pencilPoint;
				DrawPencilStroke(editor, pencilPoint, pencilPoint);
				e.Pointer.Capture(this);
				InvalidateVisual();
				e.Handled = true;
			}
			else if (hitMarker is { } marker)
			{
				// Left-click on a warp marker selects it and starts a drag.
				_selectedMarker = _draggedMarker = marker;
				_selectedHitpoint = null;
				_gesture = editor.BeginGesture("Move Warp Marker");
				e.Pointer.Capture(this);
			}
			else if (hitInflection is { } inflection)
			{
				_selectedMarker = null;
				// Hitpoints are dragged by their seconds value, which MoveHitpoint may change
				// during the drag.
				_selectedHitpoint = _draggedHitpoint = inflection.Seconds;
				_gesture = editor.BeginGesture("Move Hitpoint");
				e.Pointer.Capture(this);
			}
			else if (e.ClickCount == 2 && editor.ShowHitpoints && (!clip.IsWarped || p.Y > RulerHeight))
			{
				double beat = Math.Clamp(BeatOf(clip, p.X), 0, Math.Max(0, clip.Length - 1e-6));
				_selectedHitpoint = editor.AddHitpoint(beat);
			}
			else if (e.ClickCount == 2 && editor.ShowVariAudio && p.X >= GridLeft && WaveformArea.Contains(p))
			{
				// A double-click in the note lane creates a note: the beat is snapped and clamped
				// so at least 0.25 beat remains, and the pitch is rounded to a semitone in 0..127.
				// Example: clip length 8 and a click at 7.9 gives start 7.75 and length 0.25; at
				// 7.6 the length is 0.4.
				double beat = Math.Clamp(editor.SnapBeat(BeatOf(clip, p.X)), 0, Math.Max(0, clip.Length - 0.25));
				var (minP, maxP) = GetVariAudioPitchRange(editor);
				double pitch = Math.Clamp(Math.Round(VariAudioYToPitch(p.Y, minP, maxP, WaveformArea)), 0, 127);
				// The new id is one above the highest existing id, or 1 for the first note, and
				// the list stays sorted by start beat.
				var newSeg = new VariAudioSegment(editor.VariAudioSegments.Count > 0 ? editor.VariAudioSegments.Max(s => s.Id) + 1 : 1, beat, Math.Min(1.0, clip.Length - beat), pitch, 0, 0, null, 0.01);
				var segments = editor.VariAudioSegments.Append(newSeg).OrderBy(s => s.StartBeat).ToList();
				editor.SetVariAudioSegments(segments);
				editor.SelectedVariAudioSegmentId = newSeg.Id;
				InvalidateVisual();
				e.Handled = true;
			}
			else if (e.ClickCount == 2 && clip.IsWarped) editor.AddWarpMarker(BeatOf(clip, p.X));
			else
			{
				_selectedMarker = null;
				_selectedHitpoint = null;
				// Otherwise a range-selection drag starts at the snapped beat, with the Alt state
				// passed to SnapBeat; the selection is collapsed and the transport moved unless
				// the clip is a session clip.
				_rangeAnchor = editor.SnapBeat(BeatOf(clip, p.X), e.KeyModifiers.HasFlag(KeyModifiers.Alt));
				editor.SelectRange(_rangeAnchor.Value, _rangeAnchor.Value);
				if (!editor.IsSessionClip) editor.LocateTransport(clip.Start + _rangeAnchor.Value);
				e.Pointer.Capture(this);
			}
			InvalidateVisual();
			e.Handled = true;
		}
	}

	/// <summary>
	/// Exactly one drag state is served per move, checked in order: pencil, VariAudio, pitch point,
	/// fade, range, ruler zoom, warp marker, hitpoint. Without any drag the move only updates the
	/// hover cursor.
	/// </summary>
	protected override void OnPointerMoved(PointerEventArgs e)
	{
		base.OnPointerMoved(e);
		if (Editor is not { } editor || editor.Clip is not { } clip) return;
		var p = e.GetPosition(this);
		if (_pencilLast is { } last)
		{
			// Clamp to the waveform lane so a drag past its edges keeps painting at the border.
			var area = WaveformArea;
			var clamped = new Point(Math.Clamp(p.X, area.X, Math.Max(area.X, area.Right - 0.001)), Math.Clamp(p.Y, area.Y, Math.Max(area.Y, area.Bottom - 0.001)));
			// The channel is locked to the one where the drag began, and the new sample becomes
			// the start of the next segment.
			if (TrySamplePoint(editor, clip, area, clamped, last.Channel) is { } pencilPoint)
			{
				DrawPencilStroke(editor, last, pencilPoint);
				_pencilLast = (last.Channel, pencilPoint.Frame, pencilPoint.Value);
			}
			e.Handled = true;
			return;
		}
		if (_draggedVariAudio is { } vaDrag)
		{
			if (vaDrag.Zone == VariAudioHitZone.Body)
			{
				// The pitch delta is measured from the press point under the locked range. Each
				// moved note is rebuilt from its start snapshot, so the result depends only on
				// total vertical distance. Alt or Shift rounds the delta to 0.01 and passes false
				// as Transpose's third argument instead of true.
				var (minP, maxP) = GetVariAudioPitchRange(editor);
				double deltaPitch = VariAudioYToPitch(p.Y, minP, maxP, WaveformArea) - VariAudioYToPitch(vaDrag.StartPoint.Y, minP, maxP, WaveformArea);
				bool free = e.KeyModifiers.HasFlag(KeyModifiers.Alt) || e.KeyModifiers.HasFlag(KeyModifiers.Shift);
				if (free) deltaPitch = Math.Round(deltaPitch, 2);
				var segments = editor.VariAudioSegments.Select(s => vaDrag.AllStarts.TryGetValue(s.Id, out var start) ? s with { PitchOffset = VariAudioEditing.Transpose(start, deltaPitch, !free).PitchOffset } : s).ToList();
				editor.SetVariAudioSegments(segments);
			}
			else if (vaDrag.Zone == VariAudioHitZone.LeftEdge)
			{
				// Left edge: the end stays fixed and the start is clamped so at least 0.03 s
				// remains; at 120 BPM that is 0.06 beats.
				double newStart = editor.SnapBeat(BeatOf(clip, p.X), e.KeyModifiers.HasFlag(KeyModifiers.Alt));
				double endBeat = vaDrag.StartBeat + vaDrag.StartLength;
				double minLen = 0.03 * editor.Tempo / 60.0;
				newStart = Math.Clamp(newStart, 0, endBeat - minLen);
				var seg = VariAudioEditing.WithStart(vaDrag.Segment, newStart, editor.Tempo);
				editor.SetVariAudioSegments(editor.VariAudioSegments.Select(s => s.Id == vaDrag.Segment.Id ? seg : s).ToList());
			}
			else if (vaDrag.Zone == VariAudioHitZone.RightEdge)
			{
				// Right edge: the start stays fixed and the length is clamped between the 0.03 s
				// minimum and the clip end.
				double newEnd = editor.SnapBeat(BeatOf(clip, p.X), e.KeyModifiers.HasFlag(KeyModifiers.Alt));
				double minLen = 0.03 * editor.Tempo / 60.0;
				double newLength = Math.Clamp(newEnd - vaDrag.StartBeat, minLen, clip.Length - vaDrag.StartBeat);
				var segs = editor.VariAudioSegments.Select(s => s.Id == vaDrag.Segment.Id ? s with { LengthBeats = newLength } : s).ToList();
				editor.SetVariAudioSegments(segs);
			}
			InvalidateVisual();
			e.Handled = true;
			return;
		}
		if (_draggedPitchBeat is { } oldBeat)
		{
			// Replaces the dragged point, and any point already at the new beat, with one at the
			// snapped beat and the pitch under the pointer, keeping its Hold flag; the new beat
			// becomes the point's identity for the next move.
			double beat = Math.Clamp(editor.SnapBeat(BeatOf(clip, p.X), e.KeyModifiers.HasFlag(KeyModifiers.Alt)), 0, clip.Length);
			double pitch = PitchOf(p.Y);
			bool old = clip.PitchEnvelope.First(q => q.Beat == oldBeat).Hold;
			editor.SetPitchPoints(clip.PitchEnvelope.Where(q => q.Beat != oldBeat && Math.Abs(q.Beat - beat) > 1e-9).Append(new ClipPitchPoint(beat, pitch, old)));
			_draggedPitchBeat = _selectedPitchBeat = beat;
			e.Handled = true;
			return;
		}
		if (_fadeInDrag is { } fadeIn)
		{
			// Fades cannot cross. Example: length 8 with a 2-beat fade-out caps the fade-in at 6
			// even if the pointer reaches beat 7, and the fade-out is likewise capped at the
			// fade-in end.
			double beat = Math.Clamp(BeatOf(clip, p.X), 0, clip.Length);
			if (fadeIn) editor.SetFadeIn(Math.Min(beat, clip.Length - clip.FadeOut));
			else editor.SetFadeOut(Math.Min(clip.Length - beat, clip.Length - clip.FadeIn));
			e.Handled = true;
		}
		else if (_rangeAnchor is { } a)
		{
			editor.SelectRange(a, editor.SnapBeat(BeatOf(clip, p.X), e.KeyModifiers.HasFlag(KeyModifiers.Alt)));
			e.Handled = true;
		}
		else if (_rulerPress is { } press)
		{
			// Moving 40 px up multiplies the zoom by e (about 2.72), moving down divides it, and
			// the anchor beat stays under the pointer's x.
			SetViewport(_rulerZoom * Math.Exp((press.Y - p.Y) * .025), _rulerAnchor, p.X);
			e.Handled = true;
		}
		else if (_draggedMarker is { } i)
		{
			// The raw pointer beat is passed on; any clamping of warp markers is left to
			// MoveWarpMarker.
			editor.MoveWarpMarker(i, BeatOf(clip, p.X));
		}
		else if (_draggedHitpoint is { } seconds)
		{
			double beat = Math.Clamp(BeatOf(clip, p.X), 0, Math.Max(0, clip.Length - 1e-6));
			// MoveHitpoint returns the hitpoint's new seconds, which replace the stored identity;
			// on null the old value is kept.
			if (editor.MoveHitpoint(seconds, beat) is { } moved) _selectedHitpoint = _draggedHitpoint = moved;
			e.Handled = true;
		}
		else
		{
			// Hover: the vertical resize cursor over a note body, the horizontal one over note
			// edges, markers, fades and hitpoints, and the pencil cursor over the lane in pencil
			// mode.
			if (editor.ShowVariAudio && HitVariAudio(clip, p) is { } vaHit)
			{
				Cursor = vaHit.zone == VariAudioHitZone.Body ? new Cursor(StandardCursorType.SizeNorthSouth) : new Cursor(StandardCursorType.SizeWestEast);
			}
			else
			{
				Cursor = editor.PencilMode && WaveformArea.Contains(p) ? AppCursors.Pencil : HitMarker(clip, p) is not null || HitFade(clip, p) is not null || HitHitpoint(editor, clip, p) is not null ? new Cursor(StandardCursorType.SizeWestEast) : Cursor.Default;
			}
		}
	}

	protected override void OnPointerReleased(PointerReleasedEventArgs e)
	{
		base.OnPointerReleased(e);
		EndDrag(e.Pointer);
	}

	protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
	{
		base.OnPointerCaptureLost(e);
		EndDrag(null);
	}

	/// <summary>
	/// Clears every drag field whatever gesture was active and disposes the gesture once. Capture
	/// loss passes null because the pointer is no longer captured.
	/// </summary>
	private void EndDrag(IPointer? pointer)
	{
		_rulerPress = null; _draggedMarker = null;
		_draggedHitpoint = null;
		_draggedVariAudio = null;
		_variAudioRangeLock = null;
		_pencilLast = null;
		_rangeAnchor = null; _fadeInDrag = null;
		_draggedPitchBeat = null;
		_gesture?.Dispose();
		_gesture = null;
		pointer?.Capture(null);
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		// Delete and Backspace act on selected VariAudio notes first, then on a selected pitch
		// point, and otherwise go through DeleteMarker.
		if (e.Key is Key.Delete or Key.Back)
		{
			if (Editor is { } vaEditor && vaEditor.ShowVariAudio && vaEditor.SelectedVariAudioSegmentIds is { Count: > 0 })
			{
				vaEditor.DeleteSelectedVariAudio();
				InvalidateVisual();
				e.Handled = true;
				return;
			}
			if (_selectedPitchBeat != null) DeletePitchPoint();
			else DeleteMarker();
			e.Handled = true;
		}
		else if (e.Key is Key.Up or Key.Down)
		{
			if (Editor is { } vaEditor2 && vaEditor2.ShowVariAudio && vaEditor2.SelectedVariAudioSegmentIds is { Count: > 0 })
			{
				// Up or Down with Shift does nothing here. With Ctrl or Meta the selected notes
				// move by 0.1 semitone with false as the second argument; otherwise they move by
				// one semitone with true.
				if (!e.KeyModifiers.HasFlag(KeyModifiers.Shift))
				{
					int dir = e.Key == Key.Up ? 1 : -1;
					if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
					{
						vaEditor2.TransposeSelectedVariAudio(0.1 * dir, false);
					}
					else
					{
						bool whole = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
						vaEditor2.TransposeSelectedVariAudio(whole ? 12 * dir : dir, true);
					}
					InvalidateVisual();
					e.Handled = true;
					return;
				}
			}
		}
		else if (e.Key == Key.Escape && Editor is { } editor)
		{
			editor.SelectRange(editor.CursorBeat, editor.CursorBeat); // Escape clears the selection range.
			// Escape also drops the VariAudio note selection.
			editor.SelectedVariAudioSegmentId = null;
			e.Handled = true;
		}
	}

	/// <summary>
	/// Deletes whatever is selected, in this priority: VariAudio notes, pitch point, hitpoint (only
	/// while hitpoints are shown), then warp marker (only while more than two exist); the marker
	/// selection is cleared in every remaining case.
	/// </summary>
	public void DeleteMarker()
	{
		if (Editor is { } ed && VariAudioKeysActive)
		{
			ed.DeleteSelectedVariAudio();
			InvalidateVisual();
			return;
		}
		if (_selectedPitchBeat is { } pitchBeat)
		{
			DeletePitchPoint();
			return;
		}
		if (_selectedHitpoint is { } seconds)
		{
			if (Editor is { } hitpoints && hitpoints.ShowHitpoints) { hitpoints.RemoveHitpoint(seconds); _selectedHitpoint = null; InvalidateVisual(); return; }
		}
		if (_selectedMarker is { } i && Editor is { } editor && editor.Clip is { } clip && clip.WarpMarkers.Count > 2)
		{
			editor.RemoveWarpMarker(i);
		}
		_selectedMarker = null;
		InvalidateVisual();
	}

	private void AddPitchPoint(AudioClipModel clip, AudioClipEditorViewModel editor, Point p)
	{
		// An existing point at the same beat is replaced. When the envelope is empty and the click
		// is past beat 0, a point at beat 0 is seeded with the clip's current static pitch, so the
		// curve before the click keeps the old pitch.
		double beat = editor.SnapBeat(BeatOf(clip, p.X));
		var points = clip.PitchEnvelope;
		if (points.Count == 0 && beat > 0) points = points.Add(new ClipPitchPoint(0, clip.PitchSemitones, false));
		editor.SetPitchPoints(points.Where(q => Math.Abs(q.Beat - beat) > 1e-9).Append(new ClipPitchPoint(beat, PitchOf(p.Y), false)));
		_selectedPitchBeat = beat;
	}
	private void DeletePitchPoint()
	{
		// Removes points whose beat equals the selected beat exactly, which holds because
		// selection always stores a point's own beat.
		if (_selectedPitchBeat is { } beat && Editor is { Clip: { } clip } editor) editor.SetPitchPoints(clip.PitchEnvelope.Where(p => p.Beat != beat));
		_selectedPitchBeat = null;
		InvalidateVisual();
	}

	protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
	{
		base.OnPointerWheelChanged(e);
		if (Editor?.Clip is not { } clip) return;
		var p = e.GetPosition(this);
		if (p.Y >= RulerHeight && !e.KeyModifiers.HasFlag(KeyModifiers.Control) && !e.KeyModifiers.HasFlag(KeyModifiers.Meta)) // zoom over the ruler or with ctrl/cmd held; else the wheel pans
		{
			// Horizontal wheel delta is preferred; each unit pans 40 px converted to beats, within
			// the same bounds SetViewport uses.
			double dx = e.Delta.X != 0 ? e.Delta.X : e.Delta.Y;
			_offset = Math.Clamp(_offset - dx * 40 / PixelsPerBeat(clip), 0, Math.Max(0, clip.Length - clip.Length / _zoom));
			InvalidateVisual();
		}
		else ZoomAround(p.X, Math.Pow(1.2, e.Delta.Y));
		e.Handled = true;
	}

	/// <summary>
	/// Closed, filled three-point figure used for the hitpoint tips.
	/// </summary>
	private static StreamGeometry Triangle(Point a, Point b, Point c)
	{
		var g = new StreamGeometry();
		using (var context = g.Open())
		{
			context.BeginFigure(a, true);
			context.LineTo(b, true);
			context.LineTo(c, true);
			context.EndFigure(true);
			return g;
		}
	}

	/// <summary>
	/// Looks up a theme brush for the current theme variant and falls back to gray when the key is
	/// missing or the resource is not a brush.
	/// </summary>
	private IBrush Brush(string key) =>
		this.TryFindResource(key, ActualThemeVariant, out object? resource) && resource is IBrush brush ? brush : Brushes.Gray;
}
