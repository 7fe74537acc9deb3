/*
 * Draws a live panel for a KeyStep: a row of six tiles (transport, clock tempo, arpeggio mode,
 * octaves, rate, gate), the arpeggio cycle as a step graph beside a mod-wheel strip, a keyboard
 * lighting the sounding notes, and a piano roll of recent notes. Transport, tempo, mod wheel,
 * sounding notes and history are read from `Live` on every render. The mode, octaves, rate, gate
 * and cycle come from `Arp`, which only `Refresh` recomputes from `DawSession.KeyStepClock`.
 * Setting `Live` only repaints, so `Refresh` must be called for the arpeggio tiles to follow new
 * notes.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core;
using AlsaFen.Core.KeyStep;

namespace AlsaFen.App.Controls;

public sealed class KeyStepLiveView : KeyStepControl {
    /// <summary>
    /// Pitch range of the drawn keybed, inclusive at both ends; cycle or sounding notes outside it
    /// get no key.
    /// </summary>
    private const int LowKey = 36;
    private const int HighKey = 96;
    private KeyStepLive? _live;

    public KeyStepLiveView() {
        Name = "KeyStep.LiveView";
        Hint.SetText(this, "What the KeyStep plays: its arpeggiator settings are not sent over MIDI, " +
                           "so mode, octaves, rate and gate are read from the notes it plays.");
    }

    public KeyStepLive? Live {
        get => _live;
        set { _live = value; InvalidateVisual(); }
    }
    public KeyStepArpView? Arp { get; private set; }

    public void Refresh() {
        // Analysis is taken at the current clock position with a window of 4; a null `Live` clears
        // `Arp`, and the tiles fall back to dashes.
        Arp = _live?.Analyze(DawSession.KeyStepClock, 4);
        InvalidateVisual();
    }

    public override void Render(DrawingContext context) {
        var bounds = new Rect(Bounds.Size);
        context.FillRectangle(Brush("Nd.Brush.DeviceSurface"), bounds);
        var live = _live;
        // With no analysis yet, a view of zeros, nulls and an empty cycle stands in, so every tile
        // shows its placeholder and the cycle panel stays blank.
        var view = Arp ?? new KeyStepArpView(default, 0, 0, null, null, Array.Empty<int>());
        var accent = Brush("Nd.Brush.DisplayAccent");
        var ink = Brush("Nd.Brush.DeviceText");
        var tiles = new[] { "Transport", "Clock", "Arp Mode", "Octaves", "Rate", "Gate" };
        // Tiles share the width less 16 px of margin, capped at 132 px each: a 616 px control
        // gives 100 px tiles, a 1000 px one stays at 132.
        var tile = Math.Min(132, (bounds.Width - 16) / tiles.Length);
        for (var i = 0; i < tiles.Length; i++) {
            var place = new Rect(8 + i * tile, 8, tile - 6, 70);
            context.DrawRectangle(Brush("Nd.Brush.Display"), PenOf("Nd.Brush.ControlFrame"), place, 3, 3);
            DrawText(context, tiles[i], new Point(place.X + 6, place.Y + 4), 9, Brush("Nd.Brush.DisplayTitle"));
            var inner = new Rect(place.X + 6, place.Y + 20, place.Width - 12, place.Height - 26);
            switch (i) {
                case 0:
                    var running = live?.Running ?? false;
                    context.DrawEllipse(running ? Brush("Nd.Brush.Play") : Brush("Nd.Brush.DisplayFill"), null,
                        new Point(inner.X + 7, inner.Center.Y), 6, 6);
                    DrawText(context, running ? "Running" : "Stopped", new Point(inner.X + 18, inner.Center.Y - 8),
                        12, running ? accent : ink);
                    break;
                case 1:
                    DrawText(context, live?.ClockTempo?.ToString("0.0", CultureInfo.InvariantCulture) ?? "—",
                        new Point(inner.X, inner.Y), 17, accent);
                    DrawText(context, live?.ClockTempo == null ? "no MIDI Clock" : "BPM from MIDI Clock",
                        new Point(inner.X, inner.Bottom - 12), 9, ink);
                    break;
                case 2:
                    DrawDirection(context, view.Direction, new Rect(inner.X, inner.Y, inner.Width, inner.Height - 14),
                        accent);
                    DrawText(context,
                        view.Direction == KeyStepArpDirection.None
                            ? "—" : view.Direction.ToString(), new Point(inner.X, inner.Bottom - 12), 9, ink);
                    break;
                case 3:
                    for (var o = 0; o < 4; o++) {
                        // Four fixed cells; those below `Octaves` are lit, so an octave count of 2
                        // lights cells 1 and 2.
                        var cell = new Rect(inner.X + o * inner.Width / 4, inner.Y + 6, inner.Width / 4 - 3, 22);
                        context.DrawRectangle(o < view.Octaves ? accent : Brush("Nd.Brush.DisplayFill"),
                            null, cell, 2, 2);
                        CenterText(context, (o + 1).ToString(CultureInfo.InvariantCulture), cell, 10,
                            o < view.Octaves ? Brush("Nd.Brush.Display") : ink);
                    }
                    break;
                case 4:
                    DrawText(context, view.Division ?? "—", new Point(inner.X, inner.Y), 17, accent);
                    DrawText(context, view.CycleLength > 0 ? $"cycle of {view.CycleLength}" : "",
                        new Point(inner.X, inner.Bottom - 12), 9, ink);
                    break;
                case 5:
                    var livid = new Rect(inner.X, inner.Y + 8, inner.Width, 12);
                    context.DrawRectangle(Brush("Nd.Brush.DisplayFill"), null, livid, 2, 2);
                    var gate = view.Gate;
                    // The fill scales with the gate value: 0.5 fills half the track and reads "50
                    // %".
                    if (gate != null) context.DrawRectangle(accent, null,
                        new Rect(livid.X, livid.Y, livid.Width * gate.Value, livid.Height), 2, 2);
                    DrawText(context, gate == null ? "—" : $"{gate.Value * 100:0} %",
                        new Point(inner.X, inner.Bottom - 12), 9, ink);
                    break;
            }
        }

        var cycle = new Rect(8, 86, bounds.Width - 16 - 52, 70);
        context.DrawRectangle(Brush("Nd.Brush.Display"), PenOf("Nd.Brush.ControlFrame"), cycle, 3, 3);
        DrawText(context, "Arpeggio cycle", new Point(cycle.X + 6, cycle.Y + 3), 9, Brush("Nd.Brush.DisplayTitle"));
        if (view.Cycle.Count > 0) {
            var low = view.Cycle.Min();
            // Forcing `high` above `low` keeps the division below finite when every step has the
            // same pitch; all bars then sit at the bottom. For the cycle 60, 64, 67, step 64 gets
            // level 4/7.
            var high = Math.Max(low + 1, view.Cycle.Max());
            var strip = new Rect(cycle.X + 8, cycle.Y + 18, cycle.Width - 16, cycle.Height - 26);
            var slot = strip.Width / view.Cycle.Count;
            for (var step = 0; step < view.Cycle.Count; step++) {
                var level = (double)(view.Cycle[step] - low) / (high - low);
                // Level 1 puts the 7 px bar at the strip's top; level 0 puts it 8 px above the
                // bottom so it stays inside.
                var bar = strip.Bottom - level * (strip.Height - 8) - 8;
                context.DrawRectangle(accent, null,
                    new Rect(strip.X + step * slot + 1, bar, Math.Max(2, slot - 2), 7), 1.5, 1.5);
                // Note names are drawn only when each step is wider than 22 px, otherwise they
                // would overlap.
                if (slot > 22) DrawText(context, NoteName(view.Cycle[step]),
                    new Point(strip.X + step * slot + 2, bar - 11), 9, ink);
            }
        }
        // The 0–127 mod-wheel value is scaled to 0–1; no live source reads as 0.
        DrawStrip(context, new Rect(bounds.Width - 52, 86, 44, 70), "Mod", (live?.ModWheel ?? 0) / 127.0, false);

        // Keyboard of what is sounding, and below it the notes played over the last four beats.
        var keyboard = new Rect(8, 164, bounds.Width - 16, 56);
        DrawKeyboard(context, keyboard, live, view);
        var span = new Rect(8, 228, bounds.Width - 16, Math.Max(40, bounds.Height - 236));
        context.DrawRectangle(Brush("Nd.Brush.Display"), PenOf("Nd.Brush.ControlFrame"), span, 3, 3);
        if (live == null) return;
        var now = DawSession.KeyStepClock;
        // Only notes that started within the last 4 clock units are kept, so a note held from
        // before that window is not drawn even if it still sounds.
        var recent = live.History.Where(n => n.Start >= now - 4).ToList();
        if (recent.Count == 0) return;
        // The pitch range is padded by 6 on each side. For notes 60–67, the range is 54–73, which
        // gives 20 rows; a 100 px span gives 5 px per row.
        var top = recent.Min(n => n.Pitch) - 6;
        var height = recent.Max(n => n.Pitch) + 6;
        var rows = span.Height / (height - top + 1);
        using (context.PushClip(span))
            foreach (var play in recent) {
                // X is the fraction of the 4-unit window elapsed at the note's start. A note still
                // held (`End` null) runs to `now`, the right edge.
                var left = span.X + (play.Start - (now - 4)) / 4 * span.Width;
                var right = span.X + ((play.End ?? now) - (now - 4)) / 4 * span.Width;
                var row = span.Bottom - (play.Pitch - top + 1) * rows;
                // Opacity runs from 0.35 at velocity 0 to 1.0 at 127.
                context.DrawRectangle(Alpha("Nd.Brush.DisplayAccent", 0.35 + 0.65 * play.Velocity / 127), null,
                    new Rect(left, row, Math.Max(2, right - left), Math.Max(2, rows - 1)), 1, 1);
                // Names are drawn only when the row is at least 11 px tall and the note at least
                // 22 px long.
                if (rows >= 11 && right - left > 22)
                    DrawText(context, NoteName(play.Pitch), new Point(left + 2, row - 1), 9, Brush("Nd.Brush.Display"));
            }
    }

    /// <summary>What the arpeggio reads as — a glyph a KeyStep user would know.</summary>
    private void DrawDirection(DrawingContext context, KeyStepArpDirection direction, Rect rect, IBrush brush) {
        // Levels are measured downward from the top of the rect, so 0 is highest: Up's 1, .66,
        // .33, 0 climbs from left to right.
        double[] levels = direction switch {
            KeyStepArpDirection.Up => [1, .66, .33, 0],
            KeyStepArpDirection.Down => [0, .33, .66, 1],
            KeyStepArpDirection.UpDown => [1, .5, 0, .5, 1],
            KeyStepArpDirection.Order => [.5, 1, 0, .66],
            KeyStepArpDirection.Random => [.2, .9, .4, 0, .7],
            KeyStepArpDirection.Poly => [.5, .5, .5],
            _ => []
        };
        // A direction with no glyph (`None` or any other) draws nothing.
        if (levels.Length == 0) return;
        var width = rect.Width / levels.Length;
        for (var i = 0; i < levels.Length; i++) {
            var y = rect.Y + levels[i] * (rect.Height - 6);
            context.DrawRectangle(brush, null, new Rect(rect.X + i * width + 1, y, width - 3, 5), 1, 1);
            // All Together stacks the notes rather than stepping them.
            if (direction == KeyStepArpDirection.Poly)
                for (var voice = 1; voice <= 2; voice++)
                    context.DrawRectangle(brush, null, new Rect(rect.X + i * width + 1, y - voice * 7, width - 3, 5),
                        1, 1);
        }
    }

    private void DrawStrip(DrawingContext context, Rect rect, string label, double amount, bool bipolar) {
        context.DrawRectangle(Brush("Nd.Brush.Display"), PenOf("Nd.Brush.ControlFrame"), rect, 3, 3);
        var track = new Rect(rect.X + 7, rect.Y + 6, rect.Width - 14, rect.Height - 22);
        context.DrawRectangle(Brush("Nd.Brush.DisplayFill"), null, track, 2, 2);
        var bar = Brush("Nd.Brush.DisplayAccent");
        if (bipolar) {
            var mid = track.Center.Y;
            // In bipolar mode, `amount` counts from the track's middle: +1 reaches the top and −1
            // the bottom. The minimum height of 1 keeps a line visible at zero.
            var tip = mid - amount * track.Height / 2;
            context.DrawRectangle(bar, null,
                new Rect(track.X, Math.Min(mid, tip), track.Width, Math.Max(1, Math.Abs(tip - mid))));
        } else context.DrawRectangle(bar, null,
            new Rect(track.X, track.Bottom - track.Height * amount, track.Width, track.Height * amount));
        CenterText(context, label, new Rect(rect.X, rect.Bottom - 15, rect.Width, 13), 9, Brush("Nd.Brush.DisplayTitle"));
    }

    /// <summary>The cycle's notes against the keybed — lit where it sounds, and numbered by the
    /// step playing it.</summary>
    private void DrawKeyboard(DrawingContext context, Rect rect, KeyStepLive? live, KeyStepArpView arp) {
        var whites = Enumerable.Range(LowKey, HighKey - LowKey + 1).Where(p => !IsBlack(p)).ToList();
        var width = rect.Width / whites.Count;
        var sounding = live?.Sounding.ToHashSet() ?? [];
        var accent = Brush("Nd.Brush.DisplayAccent");
        // Maps each pitch to the first step that plays it, so the cycle 60, 64, 60 labels 60 as
        // "1" and 64 as "2".
        var stepOf = arp.Cycle.Select((p, i) => (p, i)).GroupBy(x => x.p).ToDictionary(g => g.Key, g => g.First().i);
        // Position among the white keys only; black keys go through the white key one semitone
        // below.
        double KeyX(int pitch) => rect.X + whites.IndexOf(pitch) * width;
        foreach (var white in whites) {
            var place = new Rect(KeyX(white), rect.Y, width - .75, rect.Height);
            context.DrawRectangle(sounding.Contains(white) ? accent : Brush("Nd.Brush.PianoWhite"), null, place);
            if (stepOf.TryGetValue(white, out var step))
                CenterText(context, (step + 1).ToString(CultureInfo.InvariantCulture), new Rect(place.X, place.Bottom - 14, place.Width, 12),
                    9, Brush("Nd.Brush.PianoBlack"));
            // Octave labels go on keys where pitch mod 12 is 0, and only when keys are wider than
            // 12 px.
            if (white % 12 == 0 && width > 12)
                DrawText(context, NoteName(white), new Point(place.X + 1, place.Bottom - 26), 9, Brush("Nd.Brush.TextDim"));
        }
        // Black keys are drawn after all white keys so they overlay them.
        for (var pitch = LowKey; pitch <= HighKey; pitch++) {
            if (!IsBlack(pitch)) continue;
            // Placed 0.68 of a key width past the white key below and 0.64 wide, so each black key
            // straddles the boundary between two white keys.
            var place = new Rect(KeyX(pitch - 1) + width * .68, rect.Y, width * .64, rect.Height * .6);
            context.DrawRectangle(sounding.Contains(pitch) ? accent : Brush("Nd.Brush.PianoBlack"), null, place, 1, 1);
            if (stepOf.TryGetValue(pitch, out var step))
                CenterText(context, (step + 1).ToString(CultureInfo.InvariantCulture),
                    new Rect(place.X - 3, place.Bottom - 13, place.Width + 6, 12), 9, Brush("Nd.Brush.PianoWhite"));
        }
    }
}
