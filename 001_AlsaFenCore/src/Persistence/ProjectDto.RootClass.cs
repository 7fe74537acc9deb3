/*
 * Holds a project's saved state as a flat data object that System.Text.Json reads and writes
 * through the source-generated ProjectJsonContext, which indents output and writes each property
 * name in camelCase, so NextSceneId appears as "nextSceneId". Most members are nullable, so a
 * loaded file may omit whole sections.
 */
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

public class ProjectDto
{
    /// <summary>
    /// The null! initializer only silences nullability warnings; if the JSON lacks this property,
    /// it stays null after deserialization.
    /// </summary>
    public string Format { get; set; } = null!;
    public int Version { get; set; }
    public SongDto? Song { get; set; }
    public TempoMapModel? TempoMap { get; set; }
    public TransportDto? Transport { get; set; }
    public List<TrackDto>? Tracks { get; set; }
    public List<SceneDto>? Scenes { get; set; }
    public ulong NextSceneId { get; set; }
    /// <summary>
    /// Nullable so that a missing value stays null instead of reading as 0.
    /// </summary>
    public double? LaunchQuantization { get; set; }
    public string? SceneTransition { get; set; }
    public double? SceneTransitionBars { get; set; }
    public int RootNote { get; set; }
    public string? Scale { get; set; }
    public bool ScaleMode { get; set; }
    public TuningDto? Tuning { get; set; }
    public List<ChordDto>? Chords { get; set; }
    public ulong NextChordId { get; set; }
    public MasterDto? Master { get; set; }
    public ulong NextTrackId { get; set; }
    public ulong NextClipId { get; set; }
    public List<MidiMappingDto>? MidiMappings { get; set; }
    public List<ModulationDto>? Modulations { get; set; }
    public List<ArrangementMarker>? Markers { get; set; }
    public List<ArrangerEntry>? ArrangerChain { get; set; }
    public ulong NextMarkerId { get; set; }
    public List<AnnotationDto>? Annotations { get; set; }
    public ulong NextAnnotationId { get; set; }
    public FinishLineDto? FinishLine { get; set; }
    public List<RenderJobDto>? RenderQueue { get; set; }
    public List<GrooveDto>? Grooves { get; set; }
    /// <summary>
    /// Because the context allows named floating-point literals, a value such as NaN or Infinity is
    /// written and read as a JSON string rather than failing.
    /// </summary>
    public double GrooveAmount { get; set; }
    public ulong NextGrooveId { get; set; }

    public string? MixTemplate { get; set; }

    public double? ExportTail { get; set; }

    public Dictionary<string, string>? MixNotes { get; set; }

    public Dictionary<string, double>? MixTilt { get; set; }

    public double? MixShowFrom { get; set; }

    public int? MixGoal { get; set; }

    public Dictionary<string, List<ulong>>? MixSpaceSelections { get; set; }

    public AutoMixUserTemplate? MixTemplateCopy { get; set; }

    public List<MixSpaceSceneDto>? MixSpaceScenes { get; set; }
}
