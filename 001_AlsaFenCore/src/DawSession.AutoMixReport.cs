using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;

namespace AlsaFen.Core;

/// <summary>
/// The automatic mix: its report, the sections it hears the arrangement in, the hand-drawn
/// section edits, the analysis kept beside the project, and the user's own mix templates.
/// </summary>
public sealed partial class DawSession
{
    /// <summary>Writes the current analysis as an HTML report; ".html" is added when the path
    /// lacks it. The file is written beside the target first and then moved over it.</summary>
    public void ExportAutoMixReport(string path)
    {
        var analysis = AutoMix ?? throw new InvalidOperationException("Analyze the arrangement first.");
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Give a file to write.");
        if (!path.EndsWith(".html", StringComparison.OrdinalIgnoreCase)) path += ".html";
        var version = typeof(DawSession).Assembly.GetName().Version?.ToString(3) ?? "";
        var space = MixSpaceTracks.Any(t => MixSpaceDevice(t.Id) is not null) ? MixSpaceSvg(420, 240) : null;
        // Index of the first log entry that holds a state to compare against, or -1 when none
        // does; only then are its changes put in the report.
        var logState = Enumerable.Range(0, AutoMixLog.Count).FirstOrDefault(HasAutoMixLogState, -1);
        var html = AutoMixReport.Html(analysis, AutoMixAcceptedNow, ProjectName, version, DateTime.Now, AutoMixHistory,
            space, Project.MixNotes, AutoMixLog, AutoMixPartsTable(), logState >= 0 ? AutoMixLogChanges(logState, null) : null);
        // Writing to a temporary file and then moving it over the target leaves the old report
        // whole if the write fails.
        var temp = path + ".tmp";
        // UTF-8 without a byte order mark.
        File.WriteAllText(temp, html, new UTF8Encoding(false));
        File.Move(temp, path, true);
    }

    /// <summary>The sections of the arrangement up to the mastering end: its section markers,
    /// or else the spans between its plain markers (problem markers left out). Fewer than two
    /// sections are no sections at all.</summary>
    internal AutoMixSection[] AutoMixSectionsOf(Project project)
    {
        var end = MasteringEnd;
        var sections = project.Markers.Where(m => m.IsSection).OrderBy(m => m.Start)
            .Select(m => new AutoMixSection(m.Name, m.Start, Math.Min(m.End, end))).ToList();
        if (sections.Count == 0)
        {
            var markers = project.Markers
                .Where(m => m.Start < end && !m.Name.StartsWith(ProblemMarkerPrefix, StringComparison.Ordinal))
                .OrderBy(m => m.Start).ToList();
            // The stretch before the first marker becomes its own "Start" section so the
            // arrangement is covered from beat 0.
            if (markers.Count > 0 && markers[0].Start > 0)
                sections.Add(new AutoMixSection("Start", 0, markers[0].Start));
            for (var i = 0; i < markers.Count; i++)
                sections.Add(new AutoMixSection(markers[i].Name, markers[i].Start, i + 1 < markers.Count ? markers[i + 1].Start : end));
        }
        // Drops empty or inverted spans, such as a section marker that starts at or after the
        // mastering end and is cut to it.
        sections.RemoveAll(s => s.End <= s.Start);
        // A single section gives nothing to compare against, so it counts as none.
        return sections.Count >= 2 ? sections.ToArray() : [];
    }

    /// <summary>Raises or lowers a track's volume by <paramref name="db"/> between two beats,
    /// as volume automation with short ramps at either edge.</summary>
    public void SetSectionVolume(ulong trackId, double start, double end, double db)
    {
        var track = Project.FindTrack(trackId) ?? throw new ArgumentException($"Unknown track id {trackId}.");
        if (!double.IsFinite(start) || !double.IsFinite(end) || !double.IsFinite(db) || end <= start || start < 0)
            throw new ArgumentException("A section runs from a beat ≥ 0 to a later one, by a number of dB.");
        var lane = track.FindLane(AutomationTarget.Volume) is { Enabled: true } found ? found : null;
        var points = SectionPoints(lane,
            beat => lane?.ValueAt(beat, false, false) ?? track.VolumeDb,
            value => value <= -70 ? value : Decibels.Clamp(value + db),
            start, end);
        SetAutomationPoints(trackId, AutomationTarget.Volume, AutomationLane.Sort(points), SectionVolumeLabel);
    }

    private static List<AutomationPoint> SectionPoints(AutomationLane? lane, Func<double, double> Base, Func<double, double> Moved, double start, double end)
    {
        // The ramp is a quarter beat at most and an eighth of the section on short ones: a 1-beat
        // section gets 0.125-beat ramps, a 4-beat one gets 0.25.
        var ramp = Math.Min(0.25, (end - start) / 8);
        var points = new List<AutomationPoint>();
        foreach (var point in lane?.Points ?? ImmutableList<AutomationPoint>.Empty)
        {
            // Points outside the ramped span are kept as they are; points inside the section but
            // off its edges take the change, and those in the ramps are dropped so the four edge
            // points below shape them.
            if (point.Beat < start - ramp || point.Beat > end)
                points.Add(point);
            else if (point.Beat > start && point.Beat < end - ramp)
                points.Add(point with { Value = Moved(point.Value) });
        }
        // No lead-in point when the ramp would start at or before beat 0; the section then starts
        // at its new level from the beginning.
        if (start - ramp > 0)
            points.Add(new AutomationPoint(start - ramp, Base(start - ramp), 0));
        // The order here does not matter: the caller sorts the points before writing them.
        points.Add(new AutomationPoint(start, Moved(Base(start)), 0));
        points.Add(new AutomationPoint(end - ramp, Moved(Base(end - ramp)), 0));
        points.Add(new AutomationPoint(end, Base(end), 0));
        return points;
    }

    /// <summary>Moves the master tone device's bands by the given gains between two beats,
    /// switching on any band that is off.</summary>
    private void SetSectionTone(double start, double end, IReadOnlyDictionary<int, double> gains)
    {
        if (!double.IsFinite(start) || !double.IsFinite(end) || end <= start || start < 0)
            throw new ArgumentException("A section runs from a beat ≥ 0 to a later one.");
        // The tone device is created flat on first use, so the bands below have a device to read
        // and automate.
        if (AutoMixToneDevice == null)
            SetAutoMixTone(AutoMixTone.Flat());
        var device = AutoMixToneDevice!;
        foreach (var (band, db) in gains)
        {
            var param = $"b{band}_gain";
            // A band that is off is switched on, or its automated gain would have no effect.
            if (device.Param($"b{band}_on").GetValueOrDefault() < 0.5)
                SetDeviceParam(0, device.Id, $"b{band}_on", 1);
            var target = AutomationTarget.Device(device.Id, param);
            var lane = Project.Master.Automation.FirstOrDefault(l => l.Target == target && l.Enabled);
            var value = device.Param(param).GetValueOrDefault();
            SetAutomationPoints(0, target, AutomationLane.Sort(SectionPoints(lane,
                beat => lane?.ValueAt(beat, false, false) ?? value,
                v => v + db,
                start, end)), SectionToneLabel);
        }
    }

    /// <param name="projectPath">Where the analysis is kept: next to it, never into it.</param>
    private void StoreAutoMix(string projectPath)
    {
        var path = AutoMixStore.PathFor(projectPath);
        try
        {
            // Only a fresh analysis heard from real stems over the whole arrangement is kept;
            // anything else removes a kept file so a stale one is never restored.
            if (AutoMix is { Stale: false } analysis && analysis.Listening is { MixEstimated: false, StemsEstimated: false, Range: null } listening)
            {
                // The reference file is named only when the reference remembered is the very one
                // this analysis heard.
                var named = _autoMixReference is (var P, var W, var R) && listening.Reference != null && ReferenceEquals(R, listening.Reference)
                    ? (P, W) : (null, default);
                AutoMixStore.Write(path, AutoMixStore.HashOf(projectPath), listening, named.P, named.W);
            }
            else if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A read-only folder: the next analysis simply isn't kept.
        }
    }

    /// <summary>Brings one back, provided the project was not written by hand since (its
    /// hash) and every track it heard is still around.</summary>
    private void RestoreAutoMix(string projectPath)
    {
        AutoMixStore.Stored? stored;
        try { stored = AutoMixStore.Read(AutoMixStore.PathFor(projectPath), AutoMixStore.HashOf(projectPath)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }
        // A kept analysis that heard a track since removed is not brought back at all.
        if (stored == null || stored.Listening.Stems.Any(s => Project.FindTrack(s.TrackId) == null))
            return;
        // Falls back to 48000 Hz when the engine reports no sample rate.
        var rate = Engine.SampleRate is > 0 and var r ? r : 48000u;
        var tracks = AutoMixTracks(Project).Item1;
        // The fingerprints are taken anew from the project as it is now, so the restored analysis
        // counts as current rather than stale.
        var listening = stored.Listening with { Fingerprint = AutoMixFingerprint(Project, true, null) };
        listening = listening with { TrackPrints = tracks.ToDictionary(t => t.Id, t => AutoMixTrackPrint(Project, t, rate, MasteringEnd)) };
        // A restored analysis replaces every listening and all accepted and dismissed suggestions.
        _autoMixListenings.Clear();
        _autoMixAccepted.Clear();
        _autoMixDismissed.Clear();
        KeepDismissedOpened();
        _autoMixListenings.Add(listening);
        _autoMixGeneration = ProjectGeneration;
        _autoMixHeard++;
        _autoMixCache = null;
        // The reference is remembered only when its file still exists with the same write time it
        // had when the analysis was kept.
        if (listening.Reference is { } reference && stored.ReferencePath is { } referenceFile
            && File.Exists(referenceFile) && File.GetLastWriteTimeUtc(referenceFile) == stored.ReferenceWritten)
            _autoMixReference = (referenceFile, stored.ReferenceWritten, reference);
        RaiseChanged();
    }

    // Mix templates: the ones that ship with the app and the library the user has filled in,
    // presented as one ordered list — the shipped ones first, the user's own after.
    // The library is <see cref="DawSession.Preferences"/>' when there are preferences, and the
    // session's own list otherwise.

    /// <summary>Notified whenever that list changes, so the preferences it belongs to are
    /// saved.</summary>
    public event System.Action? PreferencesChanged;

    /// <summary>
    /// The same list object is edited in place by save, import and delete, so changes land in the
    /// preferences directly.
    /// </summary>
    private List<AutoMixUserTemplate> AutoMixLibrary => Preferences?.MixTemplates ?? _autoMixOwnTemplates;

    /// <summary>Templates of the user's own, in their order. A template the project carries as a
    /// copy that the library lacks is listed too, after the rest.</summary>
    public IReadOnlyList<AutoMixUserTemplate> AutoMixUserTemplates
        => Project.MixTemplateCopy is { } copy && AutoMixLibrary.All(t => t.Id != copy.Id) ? [.. AutoMixLibrary, copy] : AutoMixLibrary;

    /// <summary>Every choice, in presentation order: the ones that ship, then the user's own.
    /// Built fresh on each read.</summary>
    public IReadOnlyList<AutoMixTemplate> AutoMixTemplateChoices
        => [.. AutoMixTemplates.All, .. AutoMixUserTemplates.Select(AutoMixTemplates.From)];

    /// <summary>A choice by its id: a shipped one, else the project's copy, else one from the
    /// library; null when none has it.</summary>
    public AutoMixTemplate? AutoMixTemplateOf(string id)
        => AutoMixTemplates.Find(id) ?? (Project.MixTemplateCopy is { } copy && copy.Id == id
            ? AutoMixTemplates.From(copy)
            : AutoMixLibrary.FirstOrDefault(t => t.Id == id) is { } own ? AutoMixTemplates.From(own) : null);

    /// <summary>The shipped genre a template id stands on: the id itself when it is a shipped
    /// one, else the base of the user's template, or "psytrance" when it names none this
    /// session knows.</summary>
    private string AutoMixGenreOf(string id)
        => AutoMixTemplates.Find(id) is not null ? id
            : (Project.MixTemplateCopy is { } copy && copy.Id == id ? copy.Base
                : AutoMixLibrary.FirstOrDefault(t => t.Id == id)?.Base) ?? "psytrance";

    /// <summary>The project's template with its tilt applied, "psytrance" when its id is
    /// unknown.</summary>
    private AutoMixTemplate CurrentAutoMixTemplate
        => WithTilt(AutoMixTemplateOf(AutoMixTemplateId) ?? AutoMixTemplates.Find("psytrance")!);

    /// <summary>Saves the current balance as a template named <paramref name="name"/>. Writing
    /// one by a name already taken replaces it, and the project takes the template after.
    /// Returns its id.</summary>
    public string SaveAutoMixTemplate(string name)
    {
        name = name.Trim();
        // The length is checked after trimming, so a name of spaces alone is refused.
        if (name.Length is 0 or > 60) throw new ArgumentException("A template needs a name of 1 to 60 characters.");
        // Names are compared ignoring case, so "Techno" and "techno" are the same name.
        if (AutoMixTemplates.All.Any(t => string.Equals(t.Name, name, System.StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException($"'{name}' is a genre template: choose another name.");
        var analysis = AutoMix ?? throw new InvalidOperationException("Analyze the arrangement first: the template is the balance it hears.");
        if (analysis.Stale) throw new InvalidOperationException("The project has changed since the analysis: analyze again.");
        var library = AutoMixLibrary;
        var kept = library.FindIndex(t => string.Equals(t.Name, name, System.StringComparison.OrdinalIgnoreCase));
        // Saving under a name already in the library keeps that template's id, so the project and
        // any copies still refer to it.
        var id = kept >= 0 ? library[kept].Id : NewAutoMixTemplateId(name);
        var parent = CurrentAutoMixTemplate;
        // Derived from the genre the project heard, or back to the default when this session did
        // not know that one: a genre carries its own base, never its parent's.
        var baseId = AutoMixTemplates.Find(parent.Id)?.Id ?? AutoMixUserTemplates.FirstOrDefault(t => t.Id == parent.Id)?.Base ?? "psytrance";
        // Analysis.Listening is not null here because a non-stale analysis carries the listening
        // it came from.
        var own = AutoMixTemplates.Capture(id, name, parent, baseId, analysis.RoleLevels, analysis.Listening!.Mix);
        if (kept >= 0) library[kept] = own; else library.Add(own);
        // Raised before the project update so the preferences are saved even if that update is
        // undone.
        PreferencesChanged?.Invoke();
        Update(p => p with { MixTemplate = id, MixTemplateCopy = own }, AutoMixSaveTemplateLabel);
        return id;
    }

    /// <summary>Whether that id is the user's own template, the one the menu removes.</summary>
    public bool CanDeleteAutoMixTemplate(string id) => AutoMixLibrary.Any(t => t.Id == id);

    /// <summary>Writes one of the user's own templates, or the project's copy, to a file.</summary>
    public void ExportAutoMixTemplate(string id, string path)
    {
        var own = AutoMixUserTemplates.FirstOrDefault(t => t.Id == id)
            ?? throw new ArgumentException($"No template of your own with id '{id}': genres travel with the app.");
        AutoMixTemplateFile.Write(path, own);
    }

    /// <summary>Reads a template file into the library and answers with its id. A name taken
    /// by a shipped template is marked " (own)"; one taken in the library replaces that
    /// template under its id, any other gets a new id.</summary>
    public string ImportAutoMixTemplate(string path)
    {
        var template = AutoMixTemplateFile.Read(path);
        // A name taken by a shipped template gets " (own)" before the library is searched, so it
        // can still replace an earlier import of the same file.
        if (AutoMixTemplates.All.Any(t => string.Equals(t.Name, template.Name, System.StringComparison.OrdinalIgnoreCase)))
            template = template with { Name = template.Name + " (own)" };
        var library = AutoMixLibrary;
        var kept = library.FindIndex(t => string.Equals(t.Name, template.Name, System.StringComparison.OrdinalIgnoreCase));
        var has = kept >= 0 ? library[kept].Id : NewAutoMixTemplateId(template.Name);
        var own = template with { Id = has };
        if (kept >= 0) library[kept] = own; else library.Add(own);
        PreferencesChanged?.Invoke();
        RaiseChanged();
        return own.Id;
    }

    /// <summary>Deletes one of the user's own templates. A project that kept a copy of it
    /// keeps that copy.</summary>
    public void DeleteAutoMixTemplate(string id)
    {
        if (AutoMixLibrary.RemoveAll(t => t.Id == id) == 0)
            throw new ArgumentException($"No template of your own with id '{id}'.");
        PreferencesChanged?.Invoke();
        RaiseChanged();
    }

    /// <summary>A template's id for the name, kept clear of every id of the user's templates
    /// and the project's copy.</summary>
    private string NewAutoMixTemplateId(string name)
    {
        // Every character other than an ASCII letter or digit becomes '-', and dashes are trimmed
        // from the ends: "Deep House!" gives "deep-house".
        var slug = new string(name.ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        if (slug.Length == 0) slug = "template";
        // Cut to 40 characters so the id stays short whatever the name.
        if (slug.Length > 40) slug = slug[..40];
        var id = "user-" + slug;
        var n = 2;
        while (AutoMixUserTemplates.Any(t => t.Id == id)) id = $"user-{slug}-{n++}";
        return id;
    }

    /// <summary>The reference files of the project's loudness meters (the master's and every
    /// track's) that exist, each once, at most three.</summary>
    public IReadOnlyList<string> LoudnessMeterReferences()
        => Project.Master.Devices.Concat(Project.Tracks.SelectMany(t => t.Devices))
            .Where(d => d.Type == "loudnessmeter").Select(d => LoudnessMeterLayout.ReferencePath(d.State))
            .OfType<string>()
            .Where(p => p.Length > 0 && File.Exists(p)).Distinct().Take(3).ToList();
}
