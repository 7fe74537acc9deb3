using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using AlsaFen.App.ViewModels;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.App.Controls;

/// <summary>Drum Synth's display: one strike rendered by the engine's model preview, drawn as a min/max
/// per-column outline over a zero baseline.</summary>
public sealed class DrumSynthDisplay : LiveDisplay
{
    private const double SampleRate = 48000;
    private readonly string _prefix;
    private readonly int _offset;
    private float[] _samples = [];
    /// <summary>
    /// The last rendered parameters; model -1 forces the first Prepare to render.
    /// </summary>
    private (int Model, double Transpose, double Decay, double Color, double Amount, int Width) _rendered = (-1, 0, 0, 0, 0, 0);
    private (float Low, float High)[] _columns = [];

    public DrumSynthDisplay(DeviceBoxViewModel box, string prefix, int offset)
        : base(box, [$"{prefix}model", $"{prefix}transpose", $"{prefix}decay", $"{prefix}color", $"{prefix}amount"])
    {
        _prefix = prefix;
        _offset = offset;
    }

    public IReadOnlyList<(float Low, float High)> Columns => _columns;
    /// <summary>Seconds spanned by one plate — a little grace past the hit's expected length.</summary>
    public double ViewSeconds { get; private set; }

    private void Prepare(int width)
    {
        // The model parameter is shifted by _offset and clamped into the model list.
        int model = Math.Clamp((int)Math.Round(V($"{_prefix}model")) - _offset, 0, DrumSynthLayout.Models.Count - 1);
        double transpose = V($"{_prefix}transpose"), decay = V($"{_prefix}decay", .3), color = V($"{_prefix}color", .3),
               amount = V($"{_prefix}amount", .25);
        var key = (model, transpose, decay, color, amount, width);
        // Skips re-rendering when no parameter or width changed, since the preview renders a whole
        // hit.
        if (key == _rendered) return;
        _rendered = key;
        ViewSeconds = DrumSynthLayout.ViewSeconds(DrumSynthLayout.Models[model].Kind, decay);
        // At least one sample per column, so every column's sample range below is non-empty.
        int total = Math.Max(width, (int)(ViewSeconds * SampleRate));
        if (_samples.Length != total) _samples = new float[total];
        // A failed preview leaves silence instead of the previous hit's samples.
        if (!AudioEngine.DrumSynthPreview(model, (float)transpose, (float)decay, (float)color, (float)amount, SampleRate, _samples)) Array.Clear(_samples);
        if (_columns.Length != width) _columns = new (float, float)[width];
        for (int col = 0; col < width; col++)
        {
            // Long arithmetic avoids overflow in col * total; each column spans at least one
            // sample.
            int i0 = (int)((long)col * total / width), i1 = Math.Max(i0 + 1, (int)((long)(col + 1) * total / width));
            float lo = _samples[i0], hi = _samples[i0];
            for (int i = i0 + 1; i < i1; i++) { lo = Math.Min(lo, _samples[i]); hi = Math.Max(hi, _samples[i]); }
            _columns[col] = (lo, hi);
        }
    }

    public override void Render(DrawingContext ctx)
    {
        var size = Bounds.Size;
        int width = (int)size.Width;
        // Too small to draw; this also ensures _columns[0] exists below.
        if (width < 8 || size.Height < 8) return;
        Prepare(width);
        double mid = size.Height / 2, half = mid - 2;
        // Zero crossing, like every other stage display.
        ctx.DrawLine(new Pen(Alpha("Nd.Brush.DisplayScale", .3)), new Point(0, mid), new Point(size.Width, mid));
        // One scale for the whole plate, the hit's own peak, floored so a quiet hit is not blown up.
        float scale = .05f;
        foreach (var (lo, hi) in _columns) scale = Math.Max(scale, Math.Max(-lo, hi));
        double gain = half / scale;
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            float previousValue = 0;
            context.BeginFigure(new Point(0, mid - _columns[0].High * gain), false);
            for (int x = 0; x < width; x++)
            {
                var (lo, hi) = _columns[x];
                // Visit this column's side nearer the previous column's end first, then the other side,
                // so each column becomes one vertical stroke.
                float far = previousValue > (lo + hi) / 2 ? hi : lo, near = far == lo ? hi : lo;
                context.LineTo(new Point(x + .5, mid - far * gain), true);
                if (near != far) context.LineTo(new Point(x + .5, mid - near * gain), true);
                previousValue = near;
            }
        }
        ctx.DrawGeometry(null, new Pen(Brush(Enabled ? "Nd.Brush.DisplayAccent" : "Nd.Brush.DisplayScale"), 1.5) { LineJoin = PenLineJoin.Round }, geometry);
    }
}
