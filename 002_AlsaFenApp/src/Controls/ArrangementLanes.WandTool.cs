/*
 * Runs the Magic Wand tool and drag-to-create MIDI clips on the arrangement lanes, and maps take
 * rows to and from screen rectangles. A press in WandPressed stores a WandDrag in _wand and
 * captures the pointer. Each later move in WandMoved recomputes the span and stores a session
 * preview on that drag, which DrawWand paints. Release in WandReleased clears _wand and hands the
 * drag to CommitWand, waiting first on any pending AI result. _wandSeed is shared across drags: a
 * committed variation seed becomes the base for the next one. MIDI creation follows its own begin,
 * move, draw and finish steps over the _createMidi fields, and each flow has a cancel method that
 * drops pointer capture.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Generators;
using AlsaFen.Core.Model;

namespace AlsaFen.App.Controls;

public sealed partial class ArrangementLanes : Control
{
    /// <summary>
    /// Returns false only when the tool is off, the view is master-only or the left button is up;
    /// any other press is claimed, even one that falls through to a plain lane click. A MIDI clip
    /// is tried first, then an editable automation row.
    /// </summary>
    private bool WandPressed(PointerPressedEventArgs e, TimelineState state)
    {
        if (!state.WandTool || MasterOnly
            || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return false;
        var point = e.GetPosition(this);
        var beat = state.Beat(point.X);
        // Alt skips snapping; either way the anchor is clamped to beat 0 so a drag never starts
        // before the timeline.
        var anchor = e.KeyModifiers.HasFlag(KeyModifiers.Alt)
            ? Math.Max(0.0, beat)
            : Math.Max(0.0, state.SnapBeat(beat));
        var regenerate = e.KeyModifiers.HasFlag(KeyModifiers.Control); // a fresh variation off the held seed
        Focus();
        e.Handled = true;

        var (hit, hitLane) = HitLane(point.Y);
        // Only unfrozen MIDI tracks qualify, and only within the track's base height, so presses
        // on automation or take lanes below it go elsewhere.
        if (hit is { IsMidi: true, IsFrozen: false } && point.Y < hitLane.Top + hit.BaseHeight)
        {
            // Lengthen the clip that ENDS near the click — even one the click lands inside — and the
            // selection lengthens with it: the last selected MIDI clip on every other track joins
            // the same drag.
            var extending = hit.Clips.OfType<MidiClipModel>().LastOrDefault(c => Math.Abs(point.X - state.X(c.End)) <= 5);
            // In automation mode only edge extension qualifies; a click inside a clip does not
            // start a rewrite.
            var clip = extending ?? (state.AutomationMode ? null : HitClip(hit, beat) as MidiClipModel);
            if (clip != null)
            {
                // Selection is read before ClipSelected fires, because that handler may change it;
                // only a clip that was already selected brings the rest of the selection into the
                // drag.
                var wasSelected = hit.IsClipSelected(clip.Id);
                if (!wasSelected) ClipSelected?.Invoke(hit, clip, anchor);
                // Ctrl turns an edge drag into a rewrite. Extension anchors at the clip end; a
                // rewrite clamps the anchor into the clip, so a Ctrl press at beat 10 on a clip
                // spanning 4 to 8 anchors at 8.
                var extend = extending != null && !regenerate;
                _wand = new WandDrag
                {
                    Track = hit, Lane = new Rect(hitLane.X, hitLane.Top, hitLane.Width, hit.BaseHeight),
                    Clip = clip, Extend = extend, Regenerate = regenerate, Automation = state.AutomationMode,
                    Anchor = extend ? clip.End : Math.Clamp(anchor, clip.Start, clip.End),
                    Pointer = e.Pointer,
                };
                // Lane tops are rebuilt by summing each track's full Height in display order,
                // while each lane rectangle uses only BaseHeight.
                var trackDown = 0.0;
                foreach (var track in Tracks ?? Array.Empty<TrackViewModel>())
                {
                    // The pressed track always contributes the pressed clip; every other unfrozen
                    // MIDI track contributes its latest-ending selected clip, but only when the
                    // pressed clip was already selected.
                    var selected = track == hit ? clip
                        : wasSelected && track is { IsMidi: true, IsFrozen: false }
                            ? track.Clips.OfType<MidiClipModel>()
                                .Where(c => track.IsClipSelected(c.Id)).MaxBy(c => c.End)
                            : null;
                    if (selected != null)
                        _wand.Clips.Add(new WandClip
                        {
                            Track = track, Lane = new Rect(0, trackDown, Bounds.Width, track.BaseHeight),
                            Clip = selected,
                        });
                    trackDown += track.Height;
                }
                e.Pointer.Capture(this);
                return true;
            }
        }

        // An automation drag needs an editable row under the pointer; it is set up without a clip,
        // so WandMoved and CommitWand take their automation paths.
        if (state.AutomationMode && HitAutomationLane(point.Y) is var (lit, litLane, row)
            && lit != null && row is { Editable: true })
        {
            lit.ShownTarget = row.Target; // the wand's lane shows
            _wand = new WandDrag
            {
                Track = lit, Lane = litLane, Row = row, Regenerate = regenerate, Anchor = anchor,
                Pointer = e.Pointer,
            };
            e.Pointer.Capture(this);
            return true;
        }

        // Nothing to extend or continue: the click goes through as a plain lane click.
        if (hit != null) LaneClicked?.Invoke(hit, anchor);
        // Even with no track hit the press is reported as handled.
        return true;
    }

    /// <summary>
    /// With no drag in progress, a hover over the tool only sets the cursor and the hint text for
    /// the current mode.
    /// </summary>
    private bool WandMoved(PointerEventArgs e, TimelineState state)
    {
        var wand = _wand;
        if (wand == null)
        {
            if (!state.WandTool) return false;
            Cursor = AppCursors.Wand;
            Hint.SetText(this, state.AutomationMode
                ? "Magic Wand: drag over an envelope to continue it, or a MIDI clip's right edge to lengthen the clip with its envelopes. Shift: another variation."
                : "Magic Wand: drag a MIDI clip's right edge to lengthen and continue it; drag inside a clip to rewrite that span. Shift: another variation.");
            return true;
        }
        var beat = state.Beat(e.GetPosition(this).X);
        var end = e.KeyModifiers.HasFlag(KeyModifiers.Alt)
            ? Math.Max(0.0, beat)
            : Math.Max(0.0, state.SnapBeat(beat));
        var owner = wand.Track.Owner.Session;
        // Ctrl at the press or Shift now asks for the next variation; otherwise the first one.
        var variation = wand.Regenerate || e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // Cleared first so a failed or too-short preview leaves no stale envelope for DrawWand.
        wand.Envelope = null;
        try
        {
            if (wand.Clip != null)
            {
                (wand.Start, wand.End) = wand.Extend
                    ? (wand.Anchor, Math.Max(wand.Anchor, end))
                    : (Math.Min(wand.Anchor, end), Math.Max(wand.Anchor, end));
                wand.Items = new List<WandClip>();
                // Turns the span into beats local to each clip. Extension runs from the clip's
                // current length to the shared absolute end, so a clip starting at 4 with length 4
                // and an end of 12 gets 4 to 8; a rewrite clamps the local start at 0.
                foreach (var item in wand.Clips)
                {
                    (item.Start, item.End) = wand.Extend
                        ? (item.Clip.Length, Math.Max(item.Clip.Length, wand.End - item.Clip.Start))
                        : (Math.Max(0.0, wand.Start - item.Clip.Start), wand.End - item.Clip.Start);
                    item.Notes = Array.Empty<GeneratedNote>();
                    // Keeps spans of at least 1/16 beat whose local start does not pass the clip's
                    // end, with a small tolerance for floating-point error.
                    if (item.End - item.Start >= 0.0625 && item.Start < item.Clip.Length + 1e-9)
                        wand.Items.Add(item);
                }
                if (wand.Items.Count > 0)
                {
                    // The seed is drawn for the pressed clip when it survived the filter,
                    // otherwise for the first kept clip.
                    var primary = wand.Items.FirstOrDefault(item => item.Clip.Id == wand.Clip.Id) ?? wand.Items[0];
                    // Seed 1 means the first variation; a variation asks MagicWandSeeds.Next for
                    // one past the last committed seed.
                    wand.Seed = variation
                        ? MagicWandSeeds.Next(owner, primary.Track.Id, primary.Clip.Id,
                            primary.Start, primary.End, _wandSeed + 1, wand.Track.Owner.WandBoldness)
                        : 1;
                    PreviewWandClips(wand);
                }
            }
            else if (wand.Row != null)
            {
                (wand.Start, wand.End) = (Math.Min(wand.Anchor, end), Math.Max(wand.Anchor, end));
                if (wand.End - wand.Start >= 0.0625)
                {
                    // Automation variations step the committed seed by one without consulting
                    // MagicWandSeeds.
                    wand.Seed = variation ? _wandSeed + 1 : 1;
                    var result = owner.PreviewAutomationWand(wand.Track.Id, wand.Row.Target,
                        wand.Start, wand.End, wand.Seed, wand.Track.Owner.WandBoldness);
                    // A missing lane counts as no points, so the merged preview is then the
                    // generated points over the span alone.
                    var existing = owner.FindLane(wand.Track.Id, wand.Row.Target)?.Points
                        ?? System.Collections.Immutable.ImmutableList<AutomationPoint>.Empty;
                    wand.Envelope = new AutomationLane(wand.Row.Target,
                        AlsaFen.Core.Generators.AutomationWand.Merge(existing, wand.Start, wand.End, result.Points));
                    wand.Track.Owner.InfoText = "Magic Wand: " + result.Describe() + ". Release to write.";
                }
            }
        }
        catch (ArgumentException exception)
        {
            // Generator argument errors surface as info text instead of escaping the pointer
            // handler; other exceptions are not caught here.
            wand.Track.Owner.InfoText = exception.Message;
        }
        InvalidateVisual();
        return true;
    }

    private void PreviewWandClips(WandDrag wand)
    {
        var items = wand.Items;
        var owner = wand.Track.Owner;
        // One group request covers every kept clip, and the results are read back by position, so
        // Notes and Analyses must follow the order of items.
        var group = owner.Session.PreviewMagicWandGroup(items
                .Select(item => (item.Track.Id, item.Clip.Id, item.Start, item.End)).ToList(),
            wand.Seed, owner.WandBoldness);
        for (var index = 0; index < items.Count; index++) items[index].Notes = group.Notes[index];
        var shape = string.Join("; ", items.Select((item, index) =>
            item.Track.Name + ": " + group.Analyses[index].Kind.ToString().ToLowerInvariant()));
        // Only engines other than "Rules" are named, each once.
        var engines = group.Engines.Where(value => value != "Rules").Distinct().ToList();
        owner.InfoText = "Magic Wand: " + (items.Count == 1 ? group.Analyses[0].Describe() : shape)
            + (engines.Count > 0 ? " — " + string.Join(", ", engines) : "")
            + (group.HarmonyFrom != null ? ", harmony from " + group.HarmonyFrom : "")
            + (group.KicksAvoided > 0 ? $", bass clear of {group.KicksAvoided} kick hits" : "")
            + (group.AiPending != null ? ". AI is writing…" : group.AiNote != null ? ". " + group.AiNote : ". Release to write.");
        // Stored so a release can wait for the AI result before committing.
        wand.Pending = group.AiPending;
        if (group.AiPending is { } pending)
            owner.WhenWandReady(pending, () =>
            {
                // Re-previews only if this drag is still the live one; after a release, a cancel
                // or a newer press the late result is ignored.
                if (ReferenceEquals(_wand, wand)) { PreviewWandClips(wand); InvalidateVisual(); }
            });
    }

    private bool WandReleased(PointerReleasedEventArgs e)
    {
        if (_wand is not { } wand) return false;
        _wand = null;
        e.Pointer.Capture(null);
        e.Handled = true;
        InvalidateVisual();
        if (wand.End - wand.Start < 0.0625) return true; // a stray click writes nothing
        // A commit waits for unfinished AI work; otherwise it runs immediately with the last
        // previewed seed.
        if (wand.Pending is { } pending && !pending.IsCompleted)
            wand.Track.Owner.WhenWandReady(pending, () => CommitWand(wand));
        else
            CommitWand(wand);
        return true;
    }

    private void CommitWand(WandDrag wand)
    {
        var owner = wand.Track.Owner;
        var strength = owner.WandBoldness;
        JsonNode? result;
        // Reapplies the same span filter WandMoved used, so the commit covers the clips that were
        // previewed.
        var items = wand.Clips.Where(item => item.End - item.Start >= 0.0625
            && item.Start < item.Clip.Length + 1e-9).ToList();
        // One clip uses the single-clip command and several use the group command; a clip drag
        // with no usable spans executes nothing and leaves result null.
        if (wand.Clip != null && items.Count == 1)
            result = owner.Execute("clip.magicWand", new JsonObject
            {
                ["trackId"] = items[0].Track.Id, ["clipId"] = items[0].Clip.Id,
                ["start"] = items[0].Start, ["end"] = items[0].End,
                ["seed"] = wand.Seed, ["strength"] = strength, ["automation"] = wand.Automation,
            });
        else if (wand.Clip != null)
            result = items.Count == 0 ? null : owner.Execute("clip.magicWandGroup", new JsonObject
            {
                ["clips"] = new JsonArray(items.Select(item => (JsonNode)new JsonObject
                {
                    ["trackId"] = item.Track.Id, ["clipId"] = item.Clip.Id, ["start"] = item.Start, ["end"] = item.End,
                }).ToArray()),
                ["seed"] = wand.Seed, ["strength"] = strength, ["automation"] = wand.Automation,
            });
        else
            result = owner.Execute("automation.magicWand", new JsonObject
            {
                ["trackId"] = wand.Track.Id, ["target"] = wand.Row!.Target.ToString(),
                ["start"] = wand.Start, ["end"] = wand.End,
                ["seed"] = wand.Seed, ["strength"] = strength,
            });
        // Only a write that landed keeps the seed, so after a failed one the next drag tries the
        // same variation again rather than skipping past it.
        if (result != null && wand.Seed > 1) _wandSeed = wand.Seed;
        // An AI note returned by the command replaces the info text.
        if ((result?["aiNote"] as JsonValue)?.GetValue<string>() is { } aiNote)
            owner.InfoText = "Magic Wand: " + aiNote;
    }

    /// <summary>
    /// Releases capture through the stored pointer, since no event args are at hand.
    /// </summary>
    private void CancelWand()
    {
        if (_wand is not { } wand) return;
        _wand = null;
        wand.Pointer?.Capture(null);
        InvalidateVisual();
    }

    /// <summary>The tool's ghost: what a release writes — the generated notes over each clip's
    /// span, or the envelope line the drag would write.</summary>
    private void DrawWand(DrawingContext context, TimelineState state)
    {
        var wand = _wand;
        if (wand == null || wand.End - wand.Start < 0.0625) return;
        var accent = Brush("Nd.Brush.Accent");
        if (wand.Clip != null)
        {
            // The ghost notes, together with the clip's own, span at least an octave, scaled into
            // the box under the clip header.
            foreach (var item in wand.Clips.Where(item => item.End - item.Start >= 0.0625))
            {
                // Each ghost box is placed in absolute beats, because the item span is stored
                // relative to the clip start.
                LocateAutomation(item.Lane, item.Clip.Start + item.Start, item.Clip.Start + item.End,
                    out var box, ref state, ref accent, ref context);
                if (item.Notes.Count == 0) continue;
                // The pitch range covers the clip's own notes and the ghost notes, with a floor of
                // 12 semitones. Pitches 60 to 64 give low 60 and span 12.
                var pitches = item.Clip.Notes.Select(n => n.Pitch)
                    .Concat(item.Notes.Select(n => n.Pitch)).ToList();
                var low = pitches.Min();
                var span = Math.Max(12, pitches.Max() - low + 1);
                var preview = new Rect(box.X, box.Y + ClipHeaderHeight, box.Width,
                    Math.Max(0, box.Height - ClipHeaderHeight - 1));
                // Each semitone row is 1 to 4 pixels tall.
                var cell = Math.Max(1.0, Math.Min(4.0, preview.Height / span));
                using var scope = context.PushClip(box);
                foreach (var note in item.Notes)
                {
                    // Higher pitches rise from the bottom. With a preview 52 high, span 12 and
                    // cell 4, the lowest pitch sits at bottom minus 8.
                    var y = preview.Bottom - (note.Pitch - low + 1) * (preview.Height - cell) / span - cell;
                    context.FillRectangle(accent, new Rect(
                        state.X(item.Clip.Start + note.Start), y,
                        Math.Max(1, note.Duration * state.PixelsPerBeat), cell));
                }
            }
            // Clip drags end here so no envelope line is drawn.
            return;
        }
        LocateAutomation(wand.Lane, wand.Start, wand.End, out var bounds, ref state, ref accent, ref context);
        if (wand.Row is not { } row || wand.Envelope is not { } envelope) return;
        var path = new StreamGeometry();
        using (var geometry = path.Open())
        {
            var first = true;
            // Samples every 2 pixels across the box, capping the beat at the span end; a beat with
            // no value draws at position 0.
            for (var x = bounds.Left; x <= bounds.Right + 0.5; x += 2)
            {
                var beat = Math.Min(wand.End, state.Beat(x));
                var position = envelope.ValueAt(beat, row.Stepped, row.Logarithmic) is { } v
                    ? row.ToPosition(v) : 0;
                var point = new Point(x, EnvelopeY(wand.Lane, position));
                // The first sample opens an unfilled figure and the rest extend it as a line.
                if (first) { geometry.BeginFigure(point, false); first = false; }
                else geometry.LineTo(point);
            }
            geometry.EndFigure(false);
        }
        using var clip = context.PushClip(bounds);
        context.DrawGeometry(null, new Pen(accent, 2), path);
    }

    /// <summary>
    /// Anchor and end start equal, and the drag counts as moved only after the pointer travels far
    /// enough.
    /// </summary>
    private void BeginMidiCreation(PointerPressedEventArgs e, TrackViewModel track, Rect lane, double beat)
    {
        _createMidiTrack = track;
        _createMidiLane = lane;
        _createMidiAnchor = _createMidiEnd = beat;
        _createMidiPress = e.GetPosition(this);
        _createMidiMoved = false;
        _createMidiPointer = e.Pointer;
        Focus();
        e.Pointer.Capture(this);
    }

    private bool MoveMidiCreation(PointerEventArgs e, TimelineState state, Point position)
    {
        if (_createMidiTrack == null) return false;
        var beat = state.Beat(position.X);
        _createMidiEnd = e.KeyModifiers.HasFlag(KeyModifiers.Alt)
            ? Math.Max(0, beat)
            : Math.Max(0, state.SnapBeat(beat));
        // The moved flag is sticky: once the pointer has gone more than 3 pixels sideways,
        // returning to the start still counts as a drag.
        _createMidiMoved |= Math.Abs(position.X - _createMidiPress.X) > 3;
        InvalidateVisual();
        return true;
    }

    private void DrawMidiCreation(DrawingContext context, TimelineState state)
    {
        if (_createMidiTrack == null || !_createMidiMoved) return;
        var start = Math.Min(_createMidiAnchor, _createMidiEnd);
        // Width is at least one pixel so a very short drag still shows.
        var width = Math.Max(1.0, Math.Abs(_createMidiEnd - _createMidiAnchor) * state.PixelsPerBeat);
        var rect = new Rect(state.X(start), _createMidiLane.Top + 2,
            width, _createMidiLane.Height - 4);
        using (context.PushOpacity(0.35)) context.FillRectangle(_createMidiTrack.ColorBrush, rect);
        context.DrawRectangle(null, new Pen(Brush("Nd.Brush.Accent"), 1.5), rect, 0);
    }

    private bool FinishMidiCreation(PointerReleasedEventArgs e)
    {
        // All creation state is cleared before events fire, so a handler sees no drag in progress.
        if (_createMidiTrack is not { } track) return false;
        var start = Math.Min(_createMidiAnchor, _createMidiEnd);
        var length = Math.Abs(_createMidiEnd - _createMidiAnchor);
        var dragged = _createMidiMoved;
        var byTool = _createMidiByTool;
        _createMidiByTool = false;
        _createMidiTrack = null;
        _createMidiPointer = null;
        e.Pointer.Capture(null);
        InvalidateVisual();
        e.Handled = true;
        // In automation mode a lane drag creates no clip.
        if (track.Owner.Timeline.AutomationMode) return true;
        // A drag of at least 1/16 beat creates a clip over the dragged span; a shorter drag
        // creates nothing. A Draw-tool click with a grid step of 0.25 makes a clip 0.25 long, and
        // a 0.03 step gives 0.0625.
        if (dragged && length >= 0.0625)
            CreateClipRequested?.Invoke(track, start, length);
        else if (byTool && !dragged)
            // A Draw-tool click makes a clip one grid step long (a sixteenth at least).
            CreateClipRequested?.Invoke(track, start, Math.Max(1 / 16.0, track.Owner.Timeline.GridStep()));
        return true;
    }

    /// <summary>
    /// Clears the tool flag too, so a later non-tool drag is not treated as a tool click.
    /// </summary>
    private void CancelMidiCreation()
    {
        _createMidiTrack = null;
        _createMidiByTool = false;
        _createMidiPointer?.Capture(null);
        _createMidiPointer = null;
        InvalidateVisual();
    }

    /// <summary>A take's rectangle on the arrangement (null if the track's take lanes are hidden
    /// or it has no such take).</summary>
    public Rect? TakeRowBounds(ulong trackId, ulong takeId)
    {
        // Track tops are summed from each track's full Height, and take rows sit 54 pixels apart
        // below the base height. Row 2 of a track at top 100 with base height 80 starts at 288.
        double top = 0;
        foreach (var track in Tracks ?? Array.Empty<TrackViewModel>())
        {
            if (track.Id == trackId && track.ShowTakeLanes)
            {
                var row = track.TakeRows.ToList().FindIndex(r => r.Model.Id == takeId);
                if (row >= 0)
                {
                    const double laneHeight = 54;
                    var y = top + track.BaseHeight + row * laneHeight;
                    return new Rect(0, y, Bounds.Width, laneHeight);
                }
            }
            top += track.Height;
        }
        return null;
    }

    /// <summary>
    /// The inverse of TakeRowBounds, using the same 54-pixel rows; a point above the first take row
    /// floors to a negative index and gives null.
    /// </summary>
    private (TrackViewModel Track, TakeLaneRow Take, Rect Lane)? HitTake(Point p)
    {
        const double rowH = 54;
        var (track, lane) = HitLane(p.Y);
        if (track == null || !track.ShowTakeLanes) return null;
        var index = (int)Math.Floor((p.Y - lane.Top - track.BaseHeight) / rowH);
        var row = index >= 0 && index < track.TakeRows.Count ? track.TakeRows[index] : null;
        return row == null ? null : (track, row, new Rect(0, lane.Top + track.BaseHeight + index * rowH, Bounds.Width, rowH));
    }
}
