/*
 * Paints the arrangement view: each track row gets its lane background, grid and separator, then
 * its clips, then either automation curves or takes and crossfades. After the tracks come an
 * optional master row, loop shading, an empty drop-hint strip and overlay markers. Render stacks
 * rows top to bottom by adding each row's Height to y, so the final y is the content height that
 * the loop shade, drop line and stopped playhead span. Clip drawing reads the shared drag fields
 * (_drag, _dragMoved, _dragClip, _dragGroup and the _preview values) to draw moved, slipped or
 * pitched clips at their preview spot rather than their stored one. Audio clips add waveform,
 * fades, a gain envelope, a range overlay and a gain handle; MIDI clips add a note sketch or
 * inline notes.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.App.Controls;

/// <summary>
/// All track lanes drawn in a single control, with clip manipulation.
/// Coordinates: <see cref="TimelineState.X"/>/<see cref="TimelineState.Beat"/> convert to screen.
/// </summary>
public sealed partial class ArrangementLanes : Control
{
    private double TrackSeparatorWidth()
    {
        // Reads the separator thickness from the theme's Thickness resource and uses only its
        // Bottom value; a missing resource or one of another type gives 1 pixel.
        return this.TryFindResource("Nd.TrackRowBorder", ActualThemeVariant, out var v)
               && v is Thickness t
               ? t.Bottom
               : 1.0;
    }

    public override void Render(DrawingContext context)
    {
        var state = State;

        var width = Bounds.Width;
        // The background is filled before the null-state check, so the control is painted even
        // when there is no timeline state.
        context.FillRectangle(Brush("Nd.Brush.Lane"), new Rect(Bounds.Size), 0f);
        if (state == null) return;

        var separator = new Pen(Brush("Nd.Brush.TrackSeparator"), TrackSeparatorWidth());
        double y = 0;
        // A null Tracks collection draws no rows; y ends as the total height of all rows drawn so
        // far.
        foreach (var track in Tracks ?? Array.Empty<TrackViewModel>())
        {
            // The lane, grid and automation use the row's full Height, while clips are confined to
            // the top BaseHeight of the row.
            var rect = new Rect(0, y, width, track.Height);
            DrawLane(context, state, track, rect, separator);
            // Automation mode makes a track's own material recede so the curves stay the focus.
            using (context.PushOpacity(state.AutomationMode ? 0.4 : 1.0))
                DrawClips(context, state, track, new Rect(rect.X, rect.Y, rect.Width, track.BaseHeight));
            // Automation mode draws automation in place of takes and crossfades, never both.
            if (state.AutomationMode) DrawAutomation(context, state, track, rect);
            else
            {
                DrawTakes(context, state, track, rect);
                DrawCrossfades(context, state, track, rect);
            }
            y += track.Height;
        }
        // The master row draws only its lane and, in automation mode, its automation; it gets no
        // clips. A 6-pixel background strip separates it from the tracks unless MasterOnly is set.
        if (Master is { } master)
        {
            if (!MasterOnly)
            {
                context.FillRectangle(Brush("Nd.Brush.Background"), new Rect(0, y, width, 6), 0f);
                y += 6;
            }
            var rect = new Rect(0, y, width, master.Height);
            DrawLane(context, state, master, rect, separator);
            if (state.AutomationMode) DrawAutomation(context, state, master, rect);
            y += master.Height;
        }

        if (state.Loop.Enabled)
        {
            // The shade runs from the top to the final y. Its width is clamped to 0 when the loop
            // end maps left of its start; Skip selects the darker brush.
            var loopStartX = state.X(state.Loop.Start);
            var loopEndX = state.X(state.Loop.End);
            context.FillRectangle(Brush(state.Loop.Skip ? "Nd.Brush.LoopShadeDark" : "Nd.Brush.LoopShade"),
                new Rect(loopStartX, 0, Math.Max(0, loopEndX - loopStartX), y), 0f);
        }
        if (!MasterOnly)
        {
            // A 40-pixel strip below the last row carries the drop hint; it is omitted in
            // MasterOnly mode.
            var emptyArea = new Rect(0, y, width, 40);
            context.FillRectangle(Brush("Nd.Brush.Background"), emptyArea, 0f);
            context.DrawLine(separator, new Point(0, y), new Point(width, y));
            var hint = new FormattedText(
                AlsaFen.App.Infrastructure.Localization.T("Drop an instrument, audio or MIDI file here to add a track"),
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                AlsaFen.App.Themes.Typography.Regular,
                10,
                Brush("Nd.Brush.TextDim"));
            context.DrawText(hint, new Point(12, y + 12));
        }
        // Track-reorder indicator, drawn after the empty track so it can sit in that gap.
        if (_trackDropLineY is { } lineY)
            context.DrawLine(new Pen(Brush("Nd.Brush.Accent"), 3), new Point(0, lineY), new Point(width, lineY));
        // Clip-drop indicator: where the dropped clip would start.
        if (_dropTarget is var (_, dropBeat))
        {
            // Rounding and adding 0.5 centres the line on one device pixel, e.g. X = 100.3 gives
            // 100.5.
            double dx = Math.Round(state.X(dropBeat)) + 0.5;
            context.DrawLine(new Pen(Brush("Nd.Brush.Accent"), 2), new Point(dx, 0), new Point(dx, y));
        }
        if (!state.Playing)
        {
            // While stopped, a dashed line marks StartMarker at the same pixel-centred position.
            double playheadX = Math.Round(state.X(state.StartMarker)) + 0.5;
            context.DrawLine(new Pen(Brush("Nd.Brush.TextDim"), 1,
                new DashStyle(new double[] { 2, 2 }, 0)), new Point(playheadX, 0), new Point(playheadX, y));
        }
        // These overlays come last, so they paint over clips, shading and markers.
        DrawMidiCreation(context, state);
        DrawWand(context, state);
        DrawTimeSelection(context, state);
    }

    private void DrawLane(DrawingContext context, TimelineState state, TrackViewModel track, Rect rect, Pen separator)
    {
        if (track.IsSelected)
            context.FillRectangle(Brush("Nd.Brush.LaneSelected"), rect, 0f);

        double beatsPerBar = state.Signature.BeatsPerBar;
        double step = state.GridStep();
        var gridBar = new Pen(Brush("Nd.Brush.GridBar"), 1);
        var gridBeat = new Pen(Brush("Nd.Brush.GridBeat"), 1);
        // The first grid line snaps down to a multiple of the step, e.g. OffsetBeats 5.3 and step
        // 0.5 give 5.0, so lines stay aligned while scrolling.
        double firstBeat = Math.Floor(state.OffsetBeats / step) * step;
        double endBeat = state.Beat(rect.Width);
        for (double beat = firstBeat; beat <= endBeat; beat += step)
        {
            double x = Math.Round(state.X(beat)) + 0.5;
            // The tolerance absorbs the error from repeatedly adding step; e.g. with 4 beats per
            // bar, beat 8.0000000001 still counts as a bar line.
            bool isBar = Math.Abs(beat / beatsPerBar - Math.Round(beat / beatsPerBar)) < 1e-6;
            context.DrawLine(isBar ? gridBar : gridBeat, new Point(x, rect.Top), new Point(x, rect.Bottom - 1));
        }
        // Drawing the separator half its thickness above the bottom keeps the whole stroke inside
        // this row instead of spilling into the next one.
        double bottomY = rect.Bottom - separator.Thickness / 2;
        context.DrawLine(separator, new Point(0, bottomY), new Point(rect.Width, bottomY));
    }

    // --- Clips ---------------------------------------------------------

    private void DrawClips(DrawingContext context, TimelineState state, TrackViewModel track, Rect lane)
    {
        // A whole-group move shifts every clip; draw the whole group at the preview spot instead of the
        // single clip's preview (which only previews clips on the grabbed track/lane).
        bool groupDrag = _drag == DragMode.Move && _dragMoved && _dragGroup.Count > 1;
        var tracks = Tracks;
        // In a group drag every grouped clip shifts by the same track offset, taken from the
        // preview track.
        int trackDelta = groupDrag ? GroupTrackDelta(_previewTrack) : 0;
        // The grabbed clip's beat offset is applied to every grouped clip, e.g. a clip stored at 4
        // previewed at 6 shifts the group by +2.
        double startDelta = _drag == DragMode.Move && _dragClip != null ? _previewStart - _dragClip.Start : 0;

        foreach (var clip in track.Clips)
        {
            // ClipGain and None drags don't move clips. Until _dragMoved is set, the grabbed clip
            // is drawn in place.
            bool dragging = _drag is not (DragMode.None or DragMode.ClipGain) && _dragMoved
                            && _dragClip?.Id == clip.Id;
            // In a group drag, clips stranded on a track the group has left are drawn at the preview spot
            // on their target track by the loop below instead.
            if (dragging || (groupDrag && _dragGroup.Exists(x => x.T.Id == track.Id && x.C.Id == clip.Id)))
                continue;
            // Clips at rest are drawn first at full opacity, so any preview paints on top of them.
            DrawClip(context, state, track, clip, clip.Start, clip.Length, lane, track.IsClipSelected(clip.Id), 1.0);
        }
        // After the resting clips, either the group preview or, for a single drag, the grabbed
        // clip's preview is drawn on top. The single preview appears only in the lane of
        // _previewTrack. It applies Slip or WithPitch to audio clips and uses opacity 1 for slips
        // and 0.85 otherwise.
        if (groupDrag && tracks is not null)
        {
            foreach (var (t, clip) in _dragGroup)
            {
                // The target row is the source row's index plus the shared delta, e.g. index 2
                // with delta +1 lands in row 3. A clip whose target falls outside the track list
                // is not drawn in any lane.
                int newIndex = TrackIndexOf(tracks, t) + trackDelta;
                if (newIndex < 0 || newIndex >= tracks.Count || !ReferenceEquals(tracks[newIndex], track)) continue;
                // Starts are clamped at beat 0, e.g. a clip at 1 dragged by -3 previews at 0.
                // Previews are drawn selected at 0.85 opacity.
                DrawClip(context, state, t, clip, Math.Max(0, clip.Start + startDelta), clip.Length, lane, true, 0.85);
            }
        }
        else if (_drag is not (DragMode.None or DragMode.ClipGain) && _dragMoved
                 && _dragClip is { } dragged && ReferenceEquals(_previewTrack, track)
                 && _dragTrack is { } dragTrack)
            DrawClip(context, state, dragTrack, dragged is AudioClipModel { } au
                        ? _drag switch
                        {
                            DragMode.Slip => au.Slip(_previewSlip, state.Tempo, null),
                            DragMode.Pitch => au.WithPitch(_previewPitch),
                            _ => au,
                        }
                        : dragged, _previewStart, _previewLength, lane, true, _drag == DragMode.Slip ? 1 : 0.85);
    }

    private void DrawClip(DrawingContext context, TimelineState state, TrackViewModel track, ClipModel clip,
        double start, double length, Rect lane, bool selected, double opacity)
    {
        double x = state.X(start);
        double right = state.X(start + length);
        // Clips lying wholly left or right of the visible width are skipped.
        if (right < 0 || x > lane.Width) return;
        // A minimum width of 3 pixels keeps very short clips visible; the 1-pixel insets leave a
        // gap above and below.
        var rect = new Rect(x, lane.Top + 1, Math.Max(3, right - x), lane.Height - 2);

        // The clip's own colour wins over the track colour, and an unparsable or null result falls
        // back to gray.
        var color = Avalonia.Media.Color.TryParse(clip.Color ?? track.Color, out var parsed)
            ? parsed : Avalonia.Media.Colors.Gray;
        bool disabled = !clip.Enabled || track.IsDisabled;
        // A root mismatch is only checked for enabled clips, and a null RootMismatch counts as no
        // mismatch.
        bool mismatch = !disabled && RootMismatch?.Invoke(clip) == true;
        if (disabled)
        {
            color = Avalonia.Media.Colors.Gray;
            opacity *= 0.5;
        }
        // The pushed opacity covers everything drawn for this clip, including its border and
        // envelopes.
        using var opacityScope = context.PushOpacity(opacity);

        // Audio clips get a palette derived from the clip's own colour; MIDI clips keep a plain
        // tinted body and header.
        var palette = clip is AudioClipModel ? ClipPalette.For(color) : null;

        const double radius = 3;
        // The corner radius is capped at half the width so narrow clips still form a valid rounded
        // rectangle.
        context.DrawRectangle(palette?.Body ?? DrawingCache.Brush(color, 0.35), null,
            new RoundedRect(rect, Math.Min(radius, rect.Width / 2)));

        var headerRect = new Rect(rect.X, rect.Y, rect.Width, Math.Min(ClipHeaderHeight, rect.Height));
        // A mismatch replaces the header with the IndianRed palette's header, whatever the clip's
        // own colour.
        context.DrawRectangle(
            mismatch ? ClipPalette.For(Avalonia.Media.Colors.IndianRed).Header
            : palette?.Header ?? DrawingCache.Brush(color, 1), null,
            new RoundedRect(headerRect, new CornerRadius(Math.Min(radius, rect.Width / 2), Math.Min(radius, rect.Width / 2), 0, 0)));
        // The title appears only on clips wider than 20 pixels; the grid icon needs more than 32.
        if (rect.Width > 20)
        {
            double iconEstimate = rect.X + 3;
            // MIDI clips carrying a drum pattern show a grid icon with the title shifted past it.
            if (clip is MidiClipModel patternHost && patternHost.Pattern is not null && rect.Width > 32)
            {
                Icon.Draw(context, IconKind.Grid, new Rect(iconEstimate, headerRect.Center.Y - 4, 8, 8), Avalonia.Media.Brushes.Black);
                iconEstimate += 11;
            }
            // The title fits between the icon position and 3 pixels short of the right edge; audio
            // clips use light text on their palette header.
            var title = DrawingCache.ClipTitle(clip.Name, rect.Right - 3 - iconEstimate,
                light: palette is not null);
            context.DrawText(title, new Point(iconEstimate, headerRect.Center.Y - title.Height / 2));
        }

        // The content area starts 1 pixel below the header, and its height clamps to 0 when the
        // header fills the clip.
        var content = new Rect(rect.X, headerRect.Bottom + 1, rect.Width, Math.Max(0, rect.Bottom - headerRect.Bottom - 2));
        if (clip is MidiClipModel midi)
        {
            // Inline note editing applies only outside automation mode and only to clips without a
            // drum pattern.
            if (track.InlineMidiEditing && !state.AutomationMode && midi.Pattern is null)
                DrawInlineNotes(context, state, track, midi, start, content);
            else
                DrawNotes(context, state, midi, start, content);
        }
        else if (clip is AudioClipModel audio)
        {
            DrawAudio(context, state, audio, start, length, rect, content, color, selected,
                ShownGainDb(track, audio));
            DrawVolume(context, state, track, audio, start, length, content, selected);
        }
        // Envelopes are drawn for both MIDI and audio clips, after the clip-specific content.
        DrawClipEnvelopes(context, state, track, clip, start, length, content, selected);

        // The selection outline overrides the palette border.
        var border = selected ? SelectedOutline() : palette?.Border ?? DrawingCache.Pen(color, 1);
        // Deflating by half a pixel puts the 1-pixel stroke on whole device pixels.
        context.DrawRectangle(null, border, new RoundedRect(rect.Deflate(0.5), Math.Max(0, radius - 0.5)));
    }

    // The outline pen is reused until the theme's text brush changes.
    private Pen SelectedOutline()
    {
        var chrome = Brush("Nd.Brush.Text");
        // The pen is rebuilt only when the theme's brush instance changes, compared by reference.
        if (_selectedOutline is var (brush, pen) && ReferenceEquals(brush, chrome)) return pen;
        var outline = new Pen(chrome, 1.5);
        _selectedOutline = (chrome, outline);
        return outline;
    }

    private static void DrawNotes(DrawingContext context, TimelineState state, MidiClipModel clip, double start, Rect body)
    {
        // The early return also keeps Min and Max below from throwing on an empty note list.
        if (body.Height < 4 || clip.Notes.Count == 0) return;
        int minPitch = clip.Notes.Min(n => n.Pitch);
        int maxPitch = clip.Notes.Max(n => n.Pitch);
        // Pitch range is at least 12, so a clip spanning pitches 60 to 64 (range 5) is still laid
        // out over 12 rows instead of stretching.
        int range = Math.Max(12, maxPitch - minPitch + 1);
        // Note height is clamped to 1–4 pixels, e.g. a 30-pixel body with range 12 gives 2.5.
        double noteHeight = Math.Max(1, Math.Min(4, body.Height / range));
        // Note fill is a per-clip constant; one shared instance instead of a brush per note segment.
        var noteBrush = new SolidColorBrush(Avalonia.Media.Color.FromArgb(220, 20, 20, 20));
        using var clipScope = context.PushClip(body);
        // A pattern's rendered notes are drawn, but the pitch range above still comes from the
        // clip's own Notes.
        foreach (var note in clip.Pattern?.Render(clip) ?? clip.Notes)
        {
            if (note.Start >= clip.Length) continue;
            double x = state.X(start + note.Start);
            // Durations are cut at the clip end, e.g. length 4 with a note at 3 lasting 2 draws 1
            // beat.
            double w = Math.Max(1, Math.Min(note.Duration, clip.Length - note.Start) * state.PixelsPerBeat);
            // The lowest pitch sits one step above the bottom, e.g. bottom 100, height 30, note
            // 2.5, range 12: y = 100 - 27.5/12 - 2.5.
            double y = body.Bottom - (note.Pitch - minPitch + 1) * (body.Height - noteHeight) / range - noteHeight;
            context.FillRectangle(noteBrush, new Rect(x, y, w, noteHeight));
        }
    }

    private void DrawAudio(DrawingContext context, TimelineState state, AudioClipModel clip, double start,
        double length, Rect rect, Rect body, Avalonia.Media.Color color, bool selected, double gainDb)
    {
        if (body.Height < 4) return;
        // Only the part of the body inside the control's width is drawn; fully hidden bodies
        // return.
        var visible = body.Intersect(new Rect(0, body.Y, Bounds.Width, body.Height));
        if (visible.Width <= 0) return;
        // When the clip is drawn away from its stored start, the waveform comes from a copy
        // trimmed via TrimStart. The tempo map is used only when DataContext is a MainViewModel.
        var waveClip = start == clip.Start
            ? clip
            : (AudioClipModel)clip.TrimStart(start, state.Tempo, (DataContext as MainViewModel)?.Session.Project.TempoMap);

        // Both clips apply: the visible area and the clip's rounded outline.
        using (context.PushClip(visible))
        using (context.PushClip(new RoundedRect(rect, Math.Min(3, rect.Width / 2))))
        {
            // Without a cached waveform, a loading label appears while loading on bodies over 24
            // pixels wide; otherwise nothing is drawn.
            if (Waveforms?.Get(clip) is { } waveform)
                WaveformRenderer.DrawClip(context, waveform, waveClip, body.X, state.PixelsPerBeat,
                    visible, state.Tempo, color, Decibels.ToGain(gainDb), (DataContext as MainViewModel)?.Session.Project.TempoMap);
            else if (Waveforms?.IsLoading(clip) == true && visible.Width > 24)
                context.DrawText(DrawingCache.ClipTitle("Loading…", visible.Width - 6,
                    light: true), new Point(visible.X + 3, body.Y + Math.Max(0, body.Height / 2 - 7)));

            // The selected clip shows its fades as previewed during a drag, plus the fade handles below.
            double fadeIn, fadeOut;
            // PreviewFades is consulted only for selected clips; other clips show their stored
            // fades.
            if (selected) (fadeIn, fadeOut) = PreviewFades(clip);
            else (fadeIn, fadeOut) = (clip.FadeIn, clip.FadeOut);

            var shade = FadeShade;
            var fadeLine = FadeLine;
            if (fadeIn > 0)
            {
                double xIn = state.X(start + fadeIn);
                context.DrawGeometry(shade, fadeLine, AudioFadeGeometry.Create(
                    body.X, xIn, body.Y, body.Bottom, true, clip.FadeInShape, clip.FadeInCurve));
            }
            if (fadeOut > 0)
            {
                // Fade-out starts fadeOut beats before the clip end, e.g. start 8, length 4,
                // fadeOut 1 starts at beat 11.
                double xOutStart = state.X(start + length - fadeOut);
                context.DrawGeometry(shade, fadeLine, AudioFadeGeometry.Create(
                    xOutStart, body.Right, body.Y, body.Bottom, false, clip.FadeOutShape, clip.FadeOutCurve));
            }

            if (selected)
            {
                var handle = FadeHandleBrush;
                // Handles sit on the fade boundaries, so with zero fades they sit at the clip
                // edges.
                context.FillRectangle(handle, FadeHandle(state.X(start + fadeIn), body.Y, true));
                context.FillRectangle(handle, FadeHandle(state.X(start + length - fadeOut), body.Y, false));
            }
        }
    }

    // --- Clip volume envelope ---------------------------------------------------

    private void DrawVolume(DrawingContext context, TimelineState state, TrackViewModel track, AudioClipModel clip,
        double start, double length, Rect body, bool selected)
    {
        if (body.Height < 8) return;
        using var bodyScope = context.PushClip(body);
        var handleBrush = FadeHandleBrush;

        // The envelope's dB on the body's height, as the gain level line reads it (0 dB at the top, -48 at the bottom).
        double EnvelopeY(double db) => body.Y + 1 + Math.Clamp(-db / 48, 0, 1) * (body.Height - 2);
        // With EnvelopeY, on a 50-pixel body starting at 0, -12 dB maps to 1 + 0.25 × 48 = 13.
        // Positive dB clamps to the top and anything below -48 clamps to the bottom.
        if (clip.GainEnvelope.Count > 0)
        {
            var linePen = new Pen(new SolidColorBrush(Avalonia.Media.Color.FromRgb(255, 210, 60)), 1.2);
            var path = new StreamGeometry();
            using (var ctx = path.Open())
            {
                // The line spans the whole body. Points at or beyond the drawn length are dropped,
                // and the ends use EnvelopeDb at 0 and at length.
                ctx.BeginFigure(new Point(body.X, EnvelopeY(clip.EnvelopeDb(0))), false);
                foreach (var p in clip.GainEnvelope.Where(p => p.Beat < length)) ctx.LineTo(new Point(state.X(start + p.Beat), EnvelopeY(p.Db)), true);
                ctx.LineTo(new Point(body.Right, EnvelopeY(clip.EnvelopeDb(length))), true);
                ctx.EndFigure(false);
            }
            context.DrawGeometry(null, linePen, path);
        }

        // The range overlay applies only to the matching track and clip, and only when the range
        // is wider than 1e-6 beats.
        if (_range is var (trackId, clipId, startBeat, endBeat) && trackId == track.Id && clipId == clip.Id && endBeat - startBeat > 1e-6)
        {
            double x1 = state.X(startBeat), x2 = state.X(endBeat);
            context.FillRectangle(new SolidColorBrush(Avalonia.Media.Colors.White, 0.18), new Rect(x1, body.Y, Math.Max(1, x2 - x1), body.Height));
            var handle = RangeHandle(state, startBeat, endBeat, body);
            context.FillRectangle(handleBrush, handle);
            // The dB label appears only during a RangeGain drag; non-negative values get an
            // explicit "+".
            if (_drag == DragMode.RangeGain)
                DrawLabel(context, $"{(_previewRangeDb >= 0 ? "+" : "")}{_previewRangeDb:0.0} dB", new Point(handle.Right + 3, handle.Y));
        }

        // The selected clip shows its pitch, live while that clip's pitch is being dragged.
        if (selected && body.Width > 50 && body.Height > 18)
        {
            // The format gives 2.5 as "+2.5", -1 as "-1" and 0 as "0".
            var livePitch = _drag == DragMode.Pitch && _dragClip?.Id == clip.Id ? _previewPitch : clip.PitchSemitones;
            DrawLabel(context, $"{livePitch:+0.#;-0.#;0} st", PitchHandle(body).Position);
        }

        if (ShowsGainHandle(state, track, clip, body, selected))
        {
            bool active = InGainDrag(track.Id, clip.Id);
            double db = ShownGainDb(track, clip);
            if (active)
            {
                // A level line spanning the body shows where the dragged gain sits. The half-pixel
                // offset keeps it on one device pixel rather than splitting into two half-opaque ones.
                double lineY = Math.Round(body.Y + 1 + Math.Clamp(-db / 48, 0, 1) * (body.Height - 2)) + 0.5;
                context.DrawLine(GainLevelShadow, new Point(body.X, lineY + 1), new Point(body.Right, lineY + 1));
                context.DrawLine(GainLevelLine, new Point(body.X, lineY), new Point(body.Right, lineY));
            }
            var handle = GainHandle(state, start, length, body);
            context.FillRectangle(handleBrush, handle);
            context.DrawRectangle(null, new Pen(Avalonia.Media.Brushes.Black, 1), handle);
            // At rest the label appears only when the gain differs from 0 dB by more than
            // FineGainDbPerPixel.
            if (active || Math.Abs(db) > FineGainDbPerPixel)
                DrawLabel(context, Decibels.Format(db), new Point(handle.Right + 3, handle.Y - 1));
        }
    }

    private bool ShowsGainHandle(TimelineState state, TrackViewModel track, AudioClipModel clip, Rect body, bool selected)
    {
        // Automation mode, or a body too narrow or too short for the handle, hides it even on a
        // selected clip.
        if (state.AutomationMode || body.Width < GainHandleMinBodyWidth || body.Height < GainHandleWidth) return false;
        // Shown on the selected or hovered clip and on every clip taking part in a gain drag.
        return selected
               || _gainHover is var (hTrack, hClip) && hTrack == track.Id && hClip == clip.Id
               || InGainDrag(track.Id, clip.Id);
    }

    /// <summary>
    /// True only during a ClipGain drag: either the grabbed clip on its own track, or any pair
    /// listed in _gainGroup.
    /// </summary>
    private bool InGainDrag(ulong trackId, ulong clipId) => _drag == DragMode.ClipGain && _dragClip is not null
        && (_dragClip.Id == clipId && _dragTrack?.Id == trackId || _gainGroup.Contains((trackId, clipId)));
}
