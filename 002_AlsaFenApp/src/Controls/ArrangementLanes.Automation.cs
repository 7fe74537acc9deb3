/*
 * Handles drops from the browser, other projects and the session view onto the arrangement lanes,
 * and draws and edits automation envelopes. Hit testing maps a y coordinate to a track by adding
 * up lane heights; when a track shows all automation, the area below its base height is split into
 * 64-pixel rows. Drawing builds one geometry per envelope and uses binary search on the
 * beat-sorted points to limit work to the visible beat range. Press, move and release share the
 * _auto* fields: press opens an automation gesture and captures the pointer, move edits a point or
 * a segment's curve, and release ends it through FinishAutomationGesture.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.App.Views;
using AlsaFen.Core;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

public sealed partial class ArrangementLanes : Control
{
	/// <summary>
	/// Accept only browser devices that are present and audio file paths.
	/// </summary>
	public static bool AcceptsBrowserData(IDataTransfer data) =>
		(data.TryGetValue(DragFormats.BrowserItem) is { IsDevice: true, Missing: false }) ||
		DragFormats.AudioPaths(data).Count > 0;

	/// <summary>
	/// Returns false when there is no State or the data holds neither a present device nor audio
	/// paths. File drops get the beat under x, clamped to zero and then snapped; the track is null
	/// when the point is below every lane.
	/// </summary>
	public bool DropBrowserData(IDataTransfer data, Point point)
	{
		var state = State;
		if (state is null) return false;
		var track = HitLane(point.Y).Track;
		if (data.TryGetValue(DragFormats.BrowserItem) is { IsDevice: true, Missing: false } device)
			DeviceDropped?.Invoke(device, track);
		else if (DragFormats.AudioPaths(data) is { Count: > 0 } paths)
			FilesDropped?.Invoke(paths, track,
				state.SnapBeat(Math.Max(0, state.Beat(point.X))));
		else return false;
		return true;
	}

	/// <summary>
	/// Formats are tried in a fixed order: project clips from another session, project tracks, an
	/// arrangement clip, then a session clip. The last branch is reached only when none of the
	/// first three matched.
	/// </summary>
	bool DropClipDataCore(IDataTransfer data, Point point)
	{
		if (State is not { } state || DataContext is not MainViewModel window || !CanDropClip(data, point)) return false;

		// Returns false unless the top level is a MainWindow that has project tabs.
		if (data.TryGetValue(DragFormats.ProjectClips) is { } drag && drag.Source != window.Session)
			return TopLevel.GetTopLevel(this) is MainWindow { Projects: { } tabs } &&
				tabs.ImportClips(window, drag, state.SnapBeat(Math.Max(0, state.Beat(point.X))),
					HitLane(point.Y).Track?.Id);

		if (data.TryGetValue(DragFormats.ProjectTrack) is { } tracks)
		{
			// Within one session the tracks are reordered. The flag is true when y is below the
			// middle of the lane's base height (top 100, BaseHeight 60: y > 130). Below all lanes,
			// the tracks move to index Tracks.Count.
			if (tracks.Source == window.Session)
			{
				var lane = HitLane(point.Y);
				return lane.Track is { } between
					? TrackReorderDrag.Drop(tracks, between, point.Y > lane.Rect.Top + between.BaseHeight / 2)
					: TrackReorderDrag.MoveTo(tracks, window, window.Session.Project.Tracks.Count);
			}
			// Skips any id that lies in the subtree of another dragged id: dragging a group
			// together with its child passes only the group's id.
			using (window.BeginGesture("Copy Tracks from Project"))
				foreach (var id in tracks.TrackIds.Where(id => !tracks.TrackIds.Any(parent => parent != id &&
					tracks.Source.Project.Subtree(parent).Any(t => t.Id == id))))
					window.Session.CopyTrackFrom(tracks.Source, id);
			return true;
		}

		// Works for any source session, including this one; a null track id is passed when the
		// drop is below the lanes.
		if (data.TryGetValue(DragFormats.ArrangementClip) is { Source: { } session } arrangement)
		{
			window.Session.CopyClipFrom(session, arrangement.TrackId, arrangement.ClipId,
				state.SnapBeat(Math.Max(0, state.Beat(point.X))), HitLane(point.Y).Track?.Id);
			return true;
		}

		var clip = data.TryGetValue(DragFormats.SessionClip);
		var lanePlace = HitLane(point.Y);
		// A cell from another session is resolved to its clip id through the source session and
		// copied without opening a gesture.
		if (clip!.Source is { } other && other != window.Session)
		{
			window.Session.CopyClipFrom(other, clip.TrackId, other.SessionClip(clip.TrackId, clip.SceneId).Clip.Id,
				state.SnapBeat(Math.Max(0, state.Beat(point.X))), lanePlace.Track?.Id);
			return true;
		}
		// The gesture makes any track creation and the insertion one step.
		using var gesture = window.BeginGesture("Copy Session Clip to Arrangement");
		// The new track has the same type as the source track and is inserted at ReturnsStart.
		if (lanePlace.Track is null)
		{
			// Dropping a cell below the tracks creates a new track for it (HitLane returns null there).
			window.Execute("track.create", new System.Text.Json.Nodes.JsonObject
			{
				["type"] = window.Session.Project.FindTrack(clip.TrackId).Type == Core.Model.TrackType.Midi ? "midi" : "audio",
				["index"] = window.Session.Project.ReturnsStart
			});
			// Only the Track part is used below, so the rect is left at its default.
			lanePlace = (window.SelectedTrack, default);
		}
		// MainViewModel owns the one arrangement insertion path.
		if (window.Execute("session.toArrangement", new System.Text.Json.Nodes.JsonObject
		{
			["trackId"] = clip.TrackId, ["sceneId"] = clip.SceneId,
			["toTrackId"] = lanePlace.Track!.Id,
			["beat"] = state.SnapBeat(Math.Max(0, state.Beat(point.X)))
		})?["clipId"]?.GetValue<ulong>() is { } clipId)
			window.Session.SelectClip(lanePlace.Track.Id, clipId);
		return true;
	}

	/// <summary>Hit test at a point: which lane an interaction starts on, and its vertical bounds.</summary>
	(TrackViewModel? Track, Rect Rect) HitLane(double y)
	{
		// In master-only mode the master lane starts at y = 0; a y outside it falls through to the
		// track list.
		if (MasterOnly && Master is { } master && y is >= 0 && y < master.Height)
			return (master, new(0, 0, Bounds.Width, master.Height));
		// Lanes stack from the top and a boundary belongs to the lower lane. With heights 80 and
		// 60, y = 80 hits the second track with top 80. A negative y hits the first track.
		double top = 0;
		foreach (var t in Tracks ?? [])
		{
			if (y < top + t.Height) return (t, new(0, top, Bounds.Width, t.Height));
			top += t.Height;
		}
		return (null, default);
	}

	/// <summary>
	/// Automation lane hit test: the track, the bounds of the automation row and the row under a point.
	/// </summary>
	(TrackViewModel? Track, Rect Rect, AutomationRow? Row) HitAutomationLane(double y)
	{
		var hit = HitLane(y);
		// The master lane sits 6 pixels below the summed track heights: with tracks of 80 and 60
		// it starts at 146, and y from 140 up to 146 hits nothing.
		if (hit.Track is null && Master is { } master
		    && y >= (Tracks?.Sum(t => t.Height) ?? 0) + 6 && y < (Tracks?.Sum(t => t.Height) ?? 0) + 6 + master.Height)
			hit = (master, new(0, (Tracks?.Sum(t => t.Height) ?? 0) + 6, Bounds.Width, master.Height));
		if (hit.Track is not { } track) return (null, default, null);
		// When only one row is shown, the whole lane edits the current row.
		if (!track.ShowAllAutomation) return (track, hit.Rect, track.CurrentAutomationRow);
		// With top 100 and BaseHeight 60, y = 200 gives floor(40 / 64) = row 0. A y in the base
		// area gives a negative index and misses, as do non-editable rows.
		int index = (int)Math.Floor((y - hit.Rect.Top - track.BaseHeight) / 64);
		if (index < 0 || index >= track.AutomationRows.Count || !track.AutomationRows[index].Editable)
			return (null, default, null);
		return (track, new(0, hit.Rect.Top + track.BaseHeight + index * 64, Bounds.Width, 64), track.AutomationRows[index]);
	}

	/// <summary>
	/// Positions 0 to 1 map into the lane with a 4-pixel margin at top and bottom; Math.Max keeps
	/// the scale positive for lanes 8 pixels or less. For a 64-pixel lane at top 0, y = 32 gives
	/// (60 - 32) / 56 = 0.5.
	/// </summary>
	static double EnvelopeY(Rect lane, double position) => lane.Bottom - 4 - position * Math.Max(1, lane.Height - 8);
	static double EnvelopePosition(Rect lane, double y) => Math.Clamp((lane.Bottom - 4 - y) / Math.Max(1, lane.Height - 8), 0, 1);

	/// <summary>
	/// Binary search over points sorted by beat: the index of the first point at the beat or after it
	/// (strictly after it when <paramref name="upper"/> is set).
	/// </summary>
	static int PointBound(IReadOnlyList<AutomationPoint> points, double beat, bool upper)
	{
		// For beats [0, 4, 4, 8] and beat 4 the result is 1, or 3 with upper set. An empty list
		// gives 0.
		int low = 0, high = points.Count;
		while (low < high)
		{
			int mid = low + (high - low) / 2;
			if (points[mid].Beat < beat || (upper && points[mid].Beat == beat)) low = mid + 1; else high = mid;
		}
		return low;
	}

	void DrawAutomation(DrawingContext context, TimelineState state, TrackViewModel track, Rect lane)
	{
		// In all-rows mode each row is 64 pixels tall with a border line on its top edge.
		if (!track.ShowAllAutomation)
		{
			DrawEnvelope(context, state, track, lane, track.CurrentAutomationRow);
			return;
		}
		for (int i = 0; i < track.AutomationRows.Count; i++)
		{
			var rowLane = new Rect(0, lane.Top + track.BaseHeight + i * 64, lane.Width, 64);
			context.DrawLine(new Pen(Brush("Nd.Brush.Border")), rowLane.TopLeft, rowLane.TopRight);
			DrawEnvelope(context, state, track, rowLane, track.AutomationRows[i]);
		}
	}

	void DrawEnvelope(DrawingContext context, TimelineState state, TrackViewModel track, Rect lane,
	                  AutomationRow row)
	{
		var points = row.Lane?.Points;
		Point At(double beat, double value) => new(state.X(beat), EnvelopeY(lane, row.ToPosition(value)));
		int Bound(double beat, bool upper) => PointBound(points!, beat, upper);

		// With no points, a dashed line is drawn at the row's static value.
		if (points is null || points.Count == 0)
		{
			double y = EnvelopeY(lane, row.ToPosition(row.StaticValue));
			context.DrawLine(new Pen(Brush("Nd.Brush.TextDim"), dashStyle: new DashStyle([3, 3], 0)), new(0, y), new(lane.Width, y));
			return;
		}
		// Overridden lanes are drawn dashed in the secondary color.
		var pen = row.Overridden
			? new Pen(Brush("Nd.Brush.TextDim"), 1.5, new DashStyle([4, 2], 0))
			: new Pen(Brush("Nd.Brush.Accent"), 1.5);
		double from = state.OffsetBeats, to = state.Beat(lane.Width);
		// The last point at or before the left edge, so the segment that crosses into the view is
		// drawn; it is clamped to 0 when every point lies past that edge.
		int first = Math.Max(0, Bound(from, true) - 1);   // the segment into the view
		var geometry = new StreamGeometry();
		using (var g = geometry.Open())
		{
			// The figure starts at x = 0 with the value at the left edge, or the first point's
			// value when ValueAt gives null.
			g.BeginFigure(new Point(0, EnvelopeY(lane, row.ToPosition(row.ValueAt(from) ?? points[0].Value))), false);
			if (points[first].Beat <= to) g.LineTo(At(points[first].Beat, points[first].Value), true);
			// A segment is drawn whenever its start is in view, which includes the one leaving on
			// the right.
			for (int i = first; i + 1 < points.Count && points[i].Beat <= to; i++)
			{
				var a = points[i];
				var b = points[i + 1];
				// Stepped rows run level at a's value, and the LineTo after this branch adds the
				// vertical jump.
				if (row.Stepped) g.LineTo(At(b.Beat, a.Value), true);
				else if (a.Curve != 0 || row.Logarithmic)
				{
					// Curved segments are drawn as dense line samples.
					if (b.Beat > a.Beat)
					{
						double left = Math.Max(a.Beat, state.OffsetBeats), right = Math.Min(b.Beat, state.Beat(lane.Width));
						// About one sample per 4 pixels of the visible part, from 1 to 128: 2
						// visible beats at 40 pixels per beat give 20 steps.
						int steps = Math.Clamp((int)Math.Ceiling(Math.Max(0, right - left) * state.PixelsPerBeat / 4), 1, 128);
						for (int s = 0; s <= steps && right >= left; s++)
						{
							double beat = left + (right - left) * s / steps;
							// A sample at b.Beat is skipped because the line after the loop ends
							// exactly on b.
							if (beat < b.Beat) g.LineTo(At(beat, row.ValueAt(beat) ?? a.Value), true);
						}
					}
				}
				g.LineTo(At(b.Beat, b.Value), true);
			}
			// The figure ends at the right edge with the value there, or the last point's value.
			g.LineTo(new Point(lane.Width, EnvelopeY(lane, row.ToPosition(row.ValueAt(to) ?? points[^1].Value))), true);
			g.EndFigure(false);
		}
		using (context.PushClip(lane))
		{
			context.DrawGeometry(null, pen, geometry);
			// Only points on screen are drawn, which keeps large envelopes usable.
			var handle = row.Overridden ? Brush("Nd.Brush.TextDim") : Brush("Nd.Brush.Accent");
			// Handles start at the first point at or after the left edge. A handle is highlighted
			// only when track, row target and index all match the selection.
			for (int i = Bound(from, false); i < points.Count && points[i].Beat <= to; i++)
			{
				var p = At(points[i].Beat, points[i].Value);
				bool selected = ReferenceEquals(track, _selectedAutoTrack) && track.ShownTarget == row.Target && i == _selectedAutoIndex;
				context.FillRectangle(selected ? Brush("Nd.Brush.Text") : handle, new(p.X - 3, p.Y - 3, 6, 6));
			}
		}
	}

	static int HitPoint(TimelineState state, AutomationRow row, Rect lane, Point p)
	{
		var points = row.Lane?.Points;
		if (points is null) return -1;
		// Only points within 6 pixels in x are scanned, newest index first, so later points win
		// when handles overlap. The result is -1 for no hit or no lane.
		for (int first = PointBound(points, state.Beat(p.X - 6), false), i = PointBound(points, state.Beat(p.X + 6), true) - 1; i >= first; i--)
		{
			double x = state.X(points[i].Beat), y = EnvelopeY(lane, row.ToPosition(points[i].Value));
			if (Math.Abs(p.X - x) <= 6 && Math.Abs(p.Y - y) <= 6) return i;
		}
		return -1;
	}

	bool AutomationPressed(PointerPressedEventArgs e, TimelineState state)
	{
		var point = e.GetCurrentPoint(this);
		var hit = HitAutomationLane(point.Position.Y);
		var track = hit.Track;
		var lane = hit.Rect;
		if (track is null || hit.Row is not { Editable: true } row) return false;
		// Setting ShownTarget makes ShownLane and the other Shown* members refer to this row from
		// here on.
		track.ShownTarget = row.Target;
		var pos = point.Position;
		int hitPoint = HitPoint(state, row, lane, pos);
		if (point.Properties.IsRightButtonPressed)
		{
			var menu = new ContextMenu();
			var remove = new MenuItem { Header = "Clear " + track.ShownTargetName + " Envelope", IsEnabled = track.ShownLane is not null };
			remove.Click += (_, _) => { track.ClearShownAutomation(); ClearAutomationSelection(); };
			menu.Items.Add(remove);
			if (hitPoint >= 0)
			{
				var delete = new MenuItem { Header = "Delete Point" };
				int index = hitPoint;
				// The index is copied into a local, so the menu action keeps the point that was
				// hit.
				delete.Click += (_, _) => { track.RemoveAutomationPoint(index); ClearAutomationSelection(); };
				menu.Items.Insert(0, delete);
			}
			menu.Open(this);
			return true;
		}
		if (!point.Properties.IsLeftButtonPressed) return false;

		// Take keyboard focus for the editing gesture.
		Focus();
		track.Click(false, false);
		if (hitPoint >= 0 && NumericEntry.IsCommandClick(e) && track.ShownLane is { } commandedLane && hitPoint < commandedLane.Points.Count)
		{
			OpenAutomationFields(track, commandedLane.Points[hitPoint], hitPoint, pos);
			return true;
		}
		if (hitPoint >= 0 && e.ClickCount == 2) { track.RemoveAutomationPoint(hitPoint); ClearAutomationSelection(); return true; }
		bool alt = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
		// A drag becomes one gesture; a click, which creates a point, is one gesture too.
		FinishAutomationGesture();
		_autoGesture = track.BeginAutomationGesture();
		_autoTrack = track;
		_autoLane = lane;
		_autoCurve = false;
		// Alt-dragging a line bends its segment.
		if (hitPoint < 0 && alt && !track.ShownStepped)
		{
			AutomationLane? editable = track.ShownLane;
			if (editable is not null)
			{
				double beat = state.Beat(pos.X);
				// This is the last point at or before the pointer; a following point is required,
				// and the pointer must be within 6 pixels of the envelope.
				int left = PointBound(editable.Points, beat, true) - 1;
				if (left >= 0 && left + 1 < editable.Points.Count
				    && Math.Abs(pos.Y - EnvelopeY(lane, track.ToPosition(track.AutomationValueAt(beat) ?? editable.Points[left].Value))) <= 6)
				{
					_autoCurve = true;
					_autoIndex = left;
					_autoCurveStart = editable.Points[left].Curve;
					_autoAnchorY = pos.Y;
					_autoPointer = e.Pointer;
					e.Pointer.Capture(this);
					return true;
				}
			}
		}
		if (hitPoint < 0)
		{
			// Alt gives an unsnapped beat clamped at zero; otherwise the beat is snapped.
			double beat = alt ? Math.Max(0, state.Beat(pos.X)) : state.SnapBeat(state.Beat(pos.X));
			hitPoint = track.AddAutomationPoint(beat, EnvelopePosition(lane, pos.Y));
		}
		_autoIndex = hitPoint;
		_selectedAutoTrack = track;
		_selectedAutoIndex = hitPoint;
		// If no point could be added, the gesture is ended at once and the press still counts as
		// handled.
		if (hitPoint < 0) { FinishAutomationGesture(); return true; }
		_autoPointer = e.Pointer;
		e.Pointer.Capture(this);
		InvalidateVisual();
		return true;
	}

	/// <summary>Open numeric fields for an existing point's value and position.</summary>
	void OpenAutomationFields(TrackViewModel track, AutomationPoint point, int index, Point at)
	{
		// Beat and value are read when the fields open; each field changes one of them and keeps
		// the other as it was, and a null position falls back to 1.
		double beat = point.Beat, value = point.Value;
		var signature = track.Owner.Session.Project.TimeSignature;
		NumericEntry.Open(this,
		[
			new(track.FormatAutomationValue(value), track.ParseAutomationValue, number =>
				track.MoveAutomationPoint(index,
					beat, track.AutomationPosition(number) ?? 1), track.ShownTargetName),
			new(MusicalPosition.FromBeats(beat, signature).ToString(), text =>
				MusicalPosition.TryParse(text, signature, out var pos) ? pos.ToBeats(signature) : null,
				number => track.MoveAutomationPoint(index, number, track.AutomationPosition(value) ?? 1),
				"Position")
		], null, new Rect(at - new Point(32, 10), new Size(64, 20)));
	}

	bool AutomationMoved(PointerEventArgs e, TimelineState state)
	{
		var track = _autoTrack;
		if (track is null || _autoIndex < 0) return false;
		var position = e.GetPosition(this);
		if (_autoCurve)
		{
			// Each curve gesture is one automation edit.
			track.SetAutomationCurve(_autoIndex, _autoCurveStart + (position.Y - _autoAnchorY) / 80);
			Hint.SetText(this, track.ShownTargetName + ": bend the line with Alt-drag. Each gesture is one Undo step.");
			return true;
		}
		var editable = track.ShownLane;
		// When the index no longer fits the lane, the move is consumed without an edit.
		if (editable is null || _autoIndex >= editable.Points.Count) return true;
		double beat = state.Beat(position.X);
		if (!e.KeyModifiers.HasFlag(KeyModifiers.Alt)) beat = state.SnapBeat(beat);
		// Keep the dragged point between its neighbours.
		double leftBound = _autoIndex > 0 ? editable.Points[_autoIndex - 1].Beat : 0;
		double rightBound = _autoIndex + 1 < editable.Points.Count ? editable.Points[_autoIndex + 1].Beat : double.MaxValue;
		track.MoveAutomationPoint(_autoIndex, Math.Clamp(beat, leftBound, rightBound), EnvelopePosition(_autoLane, position.Y));
		// Live readout of the dragged point's value on the hint channel.
		Hint.SetText(this, track.ShownTargetName + ": " + track.FormatAutomationValue(track.FromPosition(EnvelopePosition(_autoLane, position.Y))) + ". Alt disables the grid.");
		return true;
	}

	bool AutomationReleased()
	{
		if (_autoTrack is null) return false;
		FinishAutomationGesture();
		InvalidateVisual();
		return true;
	}

	void FinishAutomationGesture()
	{
		// The fields are cleared before the gesture is disposed, and capture is released only if
		// this control still holds it; this also runs when no gesture is open.
		var pointer = _autoPointer;
		var gesture = _autoGesture;
		_autoPointer = null;
		_autoGesture = null;
		_autoTrack = null;
		_autoIndex = -1;
		gesture?.Dispose();
		if (ReferenceEquals(pointer?.Captured, this)) pointer!.Capture(null);
	}

	/// <summary>
	/// Selection is separate from gesture state, so the highlighted handle stays after release.
	/// </summary>
	void ClearAutomationSelection() { _selectedAutoTrack = null; _selectedAutoIndex = -1; }
}
