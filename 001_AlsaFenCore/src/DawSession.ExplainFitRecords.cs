using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Linq;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    // One contextual Explain frame: one neutral render of the whole view and,
    // per track, the dry feature rows as their bus demands. Attribution (plugin
    // ablation) renders lean one-track views that read the same counters; a
    // knob sweep renders one full view per position. Diagnostic, never saved.
    private sealed partial class ExplainRun
    {
        // One render's counter: forwards each value to the given callback.
        private sealed class DirectProgress(Action<double> report) : IProgress<double>
        {
            public void Report(double value) => report(value);
        }

        public async Task<(ExplainFeatures neutral, Dictionary<ulong, ExplainFeatures> dry)>
            RenderAsync(Project view, ulong trackId,
                        IReadOnlyList<ulong>? stems = null)
        {
            _cancel.ThrowIfCancellationRequested();
            int i = Done;
            string neutralPath = Path.Combine(_folder, $"render-{i}.wav");
            var outputs = new List<RenderOutput>
            {
                new(trackId == 0 ? null : trackId, neutralPath),
            };
            foreach (ulong id in stems ?? [])
                outputs.Add(new RenderOutput(
                    id,
                    Path.Combine(_folder, $"render-{i}-stem-{id}.wav")));
            // Progress for render i maps the render's own 0..1 into slot i of _total, scaled by
            // MonoCorrelation and clamped first so a stray value cannot spill past its slot.
            var report = new DirectProgress(v => Report((i + Math.Clamp(v, 0, 1) * MonoCorrelation) / _total));
            await AudioExport.RenderOutputsAsync(view, outputs,
                _options, stems is null ? StemTap.PostFader : StemTap.PreFader,
                report, _cancel, _session.AudioExportIsolation);
            var measured = await Task.Run(() => outputs
                .Select(output => ExplainFeatures.FromWav(output.Path,
                    _cancel))
                .ToList(), _cancel);
            // Renders are deleted as soon as they are measured, so every render gets a fresh file
            // name from its index.
            foreach (RenderOutput output in outputs) File.Delete(output.Path);
            var measuredHook = _session.ExplainMeasuredForTests;
            // The hook only replaces the neutral row; dry stem rows pass through unchanged.
            if (measuredHook is not null)
                measured[0] = measuredHook(i, measured[0]);
            // Done is raised only after measuring succeeds, so a cancelled or failed render leaves
            // the counter and its file index unchanged.
            int done = Done;
            Done = done + 1;
            _session.ExplainRendersForTests++;
            Report((double)Done / _total);
            // Measured rows follow outputs order: row 0 is the neutral render, row k+1 is the stem
            // at outputs[k+1], whose TrackId is always set.
            return (measured[0], outputs.Skip(1)
                .Select((output, index) => (output.TrackId!.Value,
                                            measured[index + 1]))
                .ToDictionary(x => x.Item1, x => x.Item2));
        }

        private void Report(double value)
        {
            // The shared progress field is written only while an Explain run is active, with
            // Volatile so another thread reads the latest value.
            if (_session.IsExplaining)
                Volatile.Write(ref _session._explainProgress, value);
            _progress?.Report(value);
        }
    }

    public sealed record ExplainListenStatus(ulong TrackId, ulong DeviceId,
                                             string Name, double MatchDb,
                                             bool Matched);
    public sealed record FitSearchProgress(int Done, int Total);
    public sealed record FitSearchHit(string Path, FitScore Score);
    public sealed record FitSearchResult(string Reference, ulong? TrackId,
        int? Pad, FitMixContext Context, IReadOnlyList<FitSearchHit> Hits,
        int Candidates, int FromCache, int Decoded, int Unreadable);

    // Open pad auditions: one per GUI session (the browser auditions one
    // sample at a time), keyed freely so a future per-track player needs
    // no redesign. Index -1 is the pad's own file; 0..n are the chosen
    // match tiers in pick order. The set is transient mixer state: no
    // undo, never saved.
    public sealed record PadAuditionStatus(ulong TrackId, int Pad,
        string Original, IReadOnlyList<string> Paths, int Index)
    {
        /// <summary>
        /// Index -1 selects the pad's own file; any other value indexes Paths.
        /// </summary>
        public string Current => Index >= 0 ? Paths[Index] : Original;
    }

    private sealed partial record PadAuditionRun(ulong TrackId, int Pad,
        string Original, string? OriginalSynth,
        IReadOnlyList<string> Paths, int Index);
}
