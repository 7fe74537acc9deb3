using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AlsaFen.App.Infrastructure;
using AlsaFen.Core;
using AlsaFen.Core.Commands;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;

namespace AlsaFen.App.ViewModels;

// Saving library clips as files, and ranking samples by how they fit the
// project that plays.
public sealed partial class BrowserViewModel : ObservableObject
{
    /// <summary>
    /// Set while a fit search owns the similarity list; IsFitActive also needs a source path, so
    /// clearing either ends fit mode.
    /// </summary>
    bool _isFit;
    (ulong TrackId, int Pad)? _fitTarget;
    /// <summary>
    /// Marks the running fit search. Each search compares its own source with this field to tell
    /// whether it is still the current one.
    /// </summary>
    System.Threading.CancellationTokenSource? _fitCancel;
    /// <summary>
    /// A note from the last fit search's context. FitStatus appends it in brackets.
    /// </summary>
    string? _fitNote;
    IReadOnlyList<DawSession.FitSearchHit> _fitHits = [];

    /// <summary>Turns a clip from the library drawer into a saved file in the
    /// folder the Files tab shows, or in the clip library when it shows none,
    /// then opens Files on it so the next drag grabs the copy on disk.</summary>
    public async Task SaveClipAsync(LibraryClipDrag clip, string? folder = null, bool withChannel = false)
    {
        // An explicit folder wins, then the folder the Files tab shows, then the clip library.
        folder ??= SampleFolder ?? DawSession.ClipLibraryFolder;

        _owner.SetInfo("Saving clip…");

        try
        {
            var source = clip.Source;
            string? path;
            JsonNode? exported;

            // A clip from another session is exported by that session directly. Clips of this
            // project go through the command layer.
            if (source is not null && !ReferenceEquals(source, _owner.Session))
            {
                path = await source.ExportClipAsync(
                        clip.TrackId, clip.ClipId, folder, clip.WithChannel || withChannel);
                // Wraps the path in the same shape the command returns, so both branches are read
                // the same way below.
                exported = new JsonObject
                {
                    ["path"] = path,
                };
            }
            else
            {
                exported = await _owner.Commands.ExecuteAsync("clip.export", new JsonObject
                {
                    ["trackId"] = clip.TrackId,
                    ["clipId"] = clip.ClipId,
                    ["folder"] = folder,
                    ["withChannel"] = clip.WithChannel || withChannel,
                });
            }

            // Both branches land here. A null path means nothing was written, and the browser is
            // then left as it was.
            path = exported?["path"]?.GetValue<string>();

            if (path is not null)
            {
                // A folder the browser does not have as a place yet becomes one.
                if (!Sections.Any(s => s.Key == folder))
                {
                    AddSamplePlace(folder);
                }

                // Picks the place that equals the folder or contains it. Setting Section resets
                // the sample folder to that place's root and clears any similarity list.
                Section = Sections.First(s => s.Key == folder || s.Key is not null && folder.StartsWith(s.Key
                    + Path.DirectorySeparatorChar, StringComparison.Ordinal));

                // Restores the exact folder after the Section setter moved it to the place root,
                // so a subfolder stays open.
                _sampleFolder = folder;
                Raise(nameof(SampleFolder));
                Refresh();
                _owner.SetInfo($"Saved {Path.GetFileName(path)}");
            }
        }
        catch (CommandException ex)
        {
            // Command failures only reach the info line; the browser keeps its current folder.
            _owner.SetInfo(ex.Message);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or IOException or UnauthorizedAccessException)
        {
            _owner.SetInfo(ex.Message);
        }
    }
    public bool IsFitActive => _isFit && IsSimilarityActive;
    public (ulong TrackId, int Pad)? FitTarget => IsFitActive ? _fitTarget : null;
    /// <summary>Each candidate's score line, in the order the rows are in, so
    /// the arrows can read one whatever else the Files tab is showing.</summary>
    public IReadOnlyList<DawSession.FitSearchHit> FitHits => IsFitActive ? _fitHits : [];
    /// <summary>
    /// The hint describes what a click would do from the current mode.
    /// </summary>
    public string FitToggleHint => IsFitActive
        ? "Fit: the samples are ranked by how they sit in the project — key, tempo, the bands the mix fills, kick against bass. Click for plain similarity."
        : "Fit: rank these samples by how they sit in the project that plays — key against the Root and the bass, tempo of loops, the bands the mix already fills, kick tail against the bass.";
    /// <summary>
    /// Ends fit mode and cancels any running fit search. The similarity source path is left alone,
    /// so callers clear it when they mean to.
    /// </summary>
    void ResetFit()
    {
        // Dropping the token source right after Cancel makes the running search see that it is no
        // longer current, so it skips its result and its finally block.
        if (_fitCancel is { } running)
        {
            running.Cancel(); _fitCancel = null; _isSimilaritySearching = false; Raise(nameof(IsSimilaritySearching));
        }
        var wasFit = _isFit;
        _isFit = false;
        _fitTarget = null;
        _fitHits = [];
        // A pad audition only belongs to fit mode. Stop it only if fit was on, so an unrelated
        // audition keeps playing.
        if (wasFit && _owner.Session.IsAuditioningPad)
        {
            _owner.CancelFitAudition(true);
        }
        Raise(nameof(IsFitActive));
        Raise(nameof(FitToggleHint));
    }

    /// <summary>The selected Drum Rack pad in the project, or <see langword="null"/>
    /// when there is none — so Fit works from the plain Files section too.</summary>
    public (ulong TrackId, int Pad)? SelectedPadTarget()
    {
        // Only top-level Drum Racks count (DeviceId 0), and the selected one is preferred.
        var drumRack = _owner.Device.Devices
            .OrderByDescending(d => d.IsSelected)
            .FirstOrDefault(d => d.IsDrumRack && d.DeviceId == 0);
        var rack = drumRack is null
            ? null
            : _owner.Session.Project.FindTrack(drumRack.TrackId)?.Instrument;
        // A pad without a sample gives no target. Fit then ranks against the whole project.
        return rack?.Type == "drumrack" && rack.PadSample(drumRack!.SelectedPad) is not null
            ? (drumRack.TrackId, drumRack.SelectedPad)
            : null;
    }

    /// <summary>Ranks the folder's samples by what they fit against. With a
    /// Drum Rack pad it is ranked against that pad and auditions as the pad's
    /// sample changes; without one it is ranked against the whole project
    /// that is playing.</summary>
    public void FindFit(BrowserItem? item)
    {
        if (item is { Kind: BrowserItemKind.Sample, Path: { } path })
        {
            // Not awaited; the search reports through Status and Refresh.
            _ = FindFitAsync(path, SelectedPadTarget());
        }
    }
    public void FindFitForPad(ulong trackId, int pad)
    {
        var path = _owner.Session.Project.FindTrack(trackId)?.Instrument?.PadSample(pad);
        if (path is null)
        {
            // Pads are shown from 1, so index 0 reads as "Pad 1".
            _owner.SetInfo($"Pad {pad + 1} has no sample to compare with.");
        }
        else
        {
            _ = FindFitAsync(path, (trackId, pad));
        }
    }
    public void ToggleFit()
    {
        // Without a source sample there is nothing to toggle.
        if (_similaritySourcePath is { } path)
        {
            // Leaving fit reruns a plain similarity search on the same source file.
            // FindSimilarAsync resets fit first.
            if (IsFitActive) { FindSimilar(new BrowserItem(string.Empty, Path.GetFileNameWithoutExtension(path), string.Empty, false, BrowserItemKind.Sample, path, false)); }
            else { _ = FindFitAsync(path, SelectedPadTarget()); }
        }
    }

    /// <summary>
    /// Paths are de-duplicated and returned in ordinal order, so the same folders always give the
    /// same candidate list.
    /// </summary>
    List<string> FitCandidatePaths(string path)
    {
        var candidates = new HashSet<string>(StringComparer.Ordinal);
        void Add(string? folder, int max)
        {
            if (folder is not null && Directory.Exists(folder))
            {
                candidates.UnionWith(DawSession.FitCandidates(folder, true, max));
            }
        }
        // The open folder gives up to 1500 files. With no open folder, the root of a Samples
        // section is used.
        Add(_sampleFolder ?? (Category == BrowserCategory.Samples ? _section.Key : null), 1500);
        // With fewer than 20 candidates, each sample place adds up to 500 more.
        if (candidates.Count < 20) // thin folder: widen to the places
            foreach (var folder in Settings.SamplePlaces)
            {
                Add(folder, 500); // bounded per place
            }
        // The source file's own folder always adds up to 500, so its neighbours are always in the
        // list.
        Add(Path.GetDirectoryName(path), 500);
        return candidates.Order(StringComparer.Ordinal).ToList();
    }
    /// <summary>
    /// Fit ranking for one source file. A target pad auditions the hits as they are chosen.
    /// </summary>
    public async Task FindFitAsync(string path, (ulong TrackId, int Pad)? target) // target: the drum pad to audition as it changes
    {
        if (!File.Exists(path)) { _owner.SetInfo($"File not found: {path}"); return; }
        // Cancels any earlier search before this one claims the token source.
        ResetFit();
        // This instance owns the results only while _fitCancel still refers to it.
        var cancel = _fitCancel = new System.Threading.CancellationTokenSource();
        _similaritySourcePath = path; _isSimilaritySearching = true;
        // Fit is switched on before the await, so a plain similarity search finishing meanwhile
        // sees _isFit and drops its results.
        _isFit = true; _fitTarget = target; RaiseFit();
        var name = Path.GetFileName(path);
        Status = $"Finding samples that fit like “{name}”…";
        try
        {
            var candidates = FitCandidatePaths(path);
            // Report while loading: listening to new candidates is the slow part.
            var progress = new Progress<DawSession.FitSearchProgress>(p =>
            {
                // Progress from a superseded search must not overwrite the status of the newer
                // one.
                if (ReferenceEquals(_fitCancel, cancel)) { Status = $"Fit: listening to samples {p.Done}/{p.Total}…"; }
            });
            // At most 50 hits are kept.
            var result = await _owner.Session.FitSearchAsync(path, target?.TrackId,
                target?.Pad, candidates, 50, progress, cancel.Token);
            // A newer search or a reset took over while this one was waiting; its results are
            // dropped.
            if (!ReferenceEquals(_fitCancel, cancel)) { return; }
            _fitHits = result.Hits;
            _similarityItems.Clear();
            foreach (var hit in result.Hits)
            {
                var summary = hit.Score.Summary;
                var bass = hit.Score.Part(FitPart.Bass).Reason;
                // The detail line shows the score summary and then the bass reason. With an empty
                // summary, only the bass reason is shown.
                _similarityItems.Add(new BrowserItem(string.Empty,
                    Path.GetFileNameWithoutExtension(hit.Path),
                    summary.Length > 0 ? $"{summary} · {bass}" : bass,
                    false, BrowserItemKind.Sample, hit.Path, false, Similarity: hit.Score.Total));
            }
            _fitNote = result.Context.Note;
            if (target is { } fit && result.Hits.Count > 0)
            {
                // Index -1 gives the audition the whole hit list without swapping any hit onto the
                // pad yet.
                _owner.Execute("drumrack.auditionSample", new JsonObject
                {
                    ["trackId"] = fit.TrackId,
                    ["pad"] = fit.Pad,
                    ["index"] = -1,
                    ["paths"] = new JsonArray([.. result.Hits.Select(h => (JsonNode)h.Path)]),
                });
                _owner.RefreshFitAudition();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or IOException or UnauthorizedAccessException)
        {
            // Only the current search may end fit mode. A stale failure leaves the newer state
            // untouched.
            if (ReferenceEquals(_fitCancel, cancel))
            {
                _owner.SetInfo(ex.Message);
                _similaritySourcePath = null;
                _isFit = false;
                _fitTarget = null;
            }
        }
        finally
        {
            // Only the search that still owns the token tidies up. Once superseded, the newer
            // search does this.
            if (ReferenceEquals(_fitCancel, cancel))
            {
                _fitCancel = null;
                _isSimilaritySearching = false;
                RaiseFit();
                Refresh();
                // Asks the view to bring the Files tab forward so the arrow keys can step through
                // the audition.
                if (FitTarget is not null && _owner.Session.IsAuditioningPad) { FitResultsShown?.Invoke(); }
            }
        }
    }
    /// <summary>A fit search has shown its results while its pad is being
    /// auditioned: the Files tab should be open for the arrow keys.</summary>
    public event Action? FitResultsShown;
    void RaiseFit()
    {
        // Everything that fit mode changes, raised together.
        Raise(nameof(IsSimilarityActive)); Raise(nameof(IsSimilaritySearching));
        Raise(nameof(SimilaritySourceName)); Raise(nameof(SimilarityHeader));
        Raise(nameof(IsFitActive)); Raise(nameof(FitToggleHint));
    }
    /// <summary>
    /// For example, pad index 3 shows as "→ pad 4".
    /// </summary>
    string FitHeader() => $"Fit: {SimilaritySourceName}{(_fitTarget is { } t ? $" → pad {t.Pad + 1}" : "")}";
    string FitStatus(int shown) => $"Found {shown} that fit like “{SimilaritySourceName}”"
        + (_fitTarget is null ? "" : " — ← → swap the pad's sample, Enter keeps, Esc restores")
        + (_fitNote is null ? "" : $" ({_fitNote})");
}
