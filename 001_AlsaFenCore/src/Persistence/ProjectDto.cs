using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

/// <summary>
/// Versioned manifest DTO; new fields must have safe defaults or bump <see cref="ProjectFile.CurrentVersion"/>.
/// </summary>
internal sealed class ProjectDto
{
    /// <summary>
    /// Identifies the document as a project manifest.
    /// </summary>
    public string Format { get; set; } = "com.rubygems.dev.jalleno.alsafen.project";

    /// <summary>
    /// Version of the saved layout; fields added later document the version that introduced them
    /// and what a missing value means.
    /// </summary>
    public int Version { get; set; }
    public SongDto Song { get; set; }
    public TempoMapModel TempoMap { get; set; }
    public TransportDto Transport { get; set; }
    public List<TrackDto> Tracks { get; set; }
    public List<SceneDto> Scenes { get; set; }
    /// <summary>The next scene-launch id, so resaving never reuses a saved scene's id.</summary>
    public ulong NextSceneId { get; set; }
    /// <summary>Triggered-scene quantization in beats; null means immediate (save version 9-; missing → 1 bar).</summary>
    public double? LaunchQuantization { get; set; }
    /// <summary>The ruler musical key's root, 0-11 (save version 23; missing → 0).</summary>
    public int RootNote { get; set; }
    /// <summary>The ruler musical key's letter, "min" or "maj" (save version 23; missing → "min").</summary>
    public string Scale { get; set; }
    /// <summary>Whether notes snap to the ruler key's scale when edited/created (save version 25; missing → off).</summary>
    public bool ScaleMode { get; set; }
    /// <summary>The project's reference-pitch ratio (save version 32; missing → the equal 1:1).</summary>
    public TuningDto? Tuning { get; set; }
    /// <summary>The chord lane's tagged spans (save version 34; missing → none).</summary>
    public List<ChordDto> Chords { get; set; }
    /// <summary>The next chord span's id.</summary>
    public ulong NextChordId { get; set; }
    /// <summary>Scene transition: instant/count (or legacy null/morph) (save version 12; missing → morph).</summary>
    public string? SceneTransition { get; set; }
    /// <summary>Count transition's length in bars (save version 13; missing → 2).</summary>
    public double? SceneTransitionBars { get; set; }
    /// <summary>The mixer's master strip state (save version 15; missing → pristine defaults).</summary>
    public MasterDto? Master { get; set; }
    /// <summary>The next track id, so resaving never reuses a saved track's id.</summary>
    public ulong NextTrackId { get; set; }
    /// <summary>The next clip id, so resaving never reuses a saved clip's id.</summary>
    public ulong NextClipId { get; set; }
    /// <summary>MIDI Learn continuous-message mappings (save version 21; missing → none).</summary>
    public List<MidiMappingDto>? MidiMappings { get; set; }
    /// <summary>The key-change lane's StepUp/StepDown spans (save version 21; missing → none).</summary>
    public List<ModulationDto>? Modulations { get; set; }
    /// <summary>Arrangement markers (save version 22; missing → none).</summary>
    public List<ArrangementMarker>? Markers { get; set; }
    /// <summary>The arranger chain; empty/missing → follow the markers (save version 22; missing → none).</summary>
    public List<ArrangerEntry>? ArrangerChain { get; set; }
    /// <summary>The next id a new arrangement marker takes (save version 22; missing → 0).</summary>
    public ulong NextMarkerId { get; set; }
    /// <summary>Timeline annotations (save version 36; missing → none).</summary>
    public List<AnnotationDto>? Annotations { get; set; }
    /// <summary>The next annotation id (save version 36; missing → 0).</summary>
    public ulong NextAnnotationId { get; set; }
    /// <summary>The finish-line targets (save version 38; missing → none).</summary>
    public FinishLineDto? FinishLine { get; set; }
    /// <summary>The render queue (save version 42; missing → none).</summary>
    public List<RenderJobDto>? RenderQueue { get; set; }
    /// <summary>The song's named groove templates (save version 45; missing → none).</summary>
    public List<GrooveDto>? Grooves { get; set; }
    /// <summary>The next groove id (save version 45; missing → 0).</summary>
    public ulong NextGrooveId { get; set; }
    /// <summary>How much of a timing template steers playback, 0..1 (save version 45; missing → 1, full).</summary>
    public double GrooveAmount { get; set; } = 1;
    /// <summary>
    /// The active mix-target template's NAME (save version 48; missing → none) - every other template's input is
    /// derived from the song, so only this choice is saved; the rest populates in memory and rebuilds each session.
    /// </summary>
    public string? MixTemplate { get; set; }
    /// <summary>The export render's tail beyond the last structural marker (save version 48; missing → none).</summary>
    public double? ExportTail { get; set; }
    /// <summary>The auto-mix's version notes per path (save version 48; missing → none).</summary>
    public Dictionary<string, string>? MixNotes { get; set; }
    /// <summary>Stereo-tilt per track/bus (save version 48; missing → none).</summary>
    public Dictionary<string, double>? MixTilt { get; set; }
    /// <summary>The Space step's max frequency (save version 48; missing → none).</summary>
    public double? MixShowFrom { get; set; }
    /// <summary>The Input step's goal (save version 48; missing → none).</summary>
    public int? MixGoal { get; set; }
    /// <summary>The room positions the user has chosen (save version 48; missing → none).</summary>
    public Dictionary<string, List<ulong>>? MixSpaceSelections { get; set; }
    /// <summary>The user's resolved template (save version 49; missing → recomputed).</summary>
    public AutoMixUserTemplate? MixTemplateCopy { get; set; }
    /// <summary>The room models (save version 49; missing → none).</summary>
    public List<MixSpaceSceneDto>? MixSpaceScenes { get; set; }
}

/// <summary>A named room model - its placements plus any per-axis rebinding.</summary>
public sealed class MixSpaceSceneDto
{
    /// <summary>The scene's label.</summary>
    public string Name { get; set; } = "";
    /// <summary>Track id (ulong as string) to placement.</summary>
    public Dictionary<ulong, MixSpaceScenePlace> Places { get; set; } = [];
    /// <summary>Axis key to rebinding spec; null → defaults.</summary>
    public Dictionary<string, double>? Room { get; set; }
}

/// <summary>A <see cref="TimelineAnnotation"/>'s persisted form.</summary>
internal sealed class AnnotationDto
{
    public ulong Id { get; set; }
    public string Label { get; set; }
    /// <summary>
    /// Defaults to empty so an annotation without text still loads with a non-null string.
    /// </summary>
    public string Text { get; set; } = "";
    public string Status { get; set; }
    public string Author { get; set; }
    public string Origin { get; set; }
    public DateTimeOffset Created { get; set; }
    /// <summary>Null → no timeline attachment.</summary>
    public double? Start { get; set; }
    public double Length { get; set; }
    public ulong? TrackId { get; set; }
    public ulong? DeviceId { get; set; }
    public AnnotationFixDto? Fix { get; set; }
}

/// <summary>The finish-line targets' persisted form (save version 38).</summary>
internal sealed class FinishLineDto
{
    /// <summary>
    /// Defaults to 100 when the field is absent from the saved document.
    /// </summary>
    public int TargetPercent { get; set; } = 100;
    public List<FinishMarkDto> Marks { get; set; }
    /// <summary>Sticky stamped deadline; null = not yet stamped - let the resolver stamp first passage.</summary>
    public string? Deadline { get; set; }
}
