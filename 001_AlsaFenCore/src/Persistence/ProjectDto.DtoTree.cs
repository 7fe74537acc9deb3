using System.Collections.Immutable;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

/// <summary>One automation lane: target property id + sorted points.</summary>
public sealed class AutomationDto
{
    public string Target { get; set; } = "";
    /// <summary>
    /// Each inner array is one point; the lane is expected sorted, so whatever builds this must
    /// keep that order rather than rely on the loader to sort.
    /// </summary>
    public double[][] Points { get; set; } = Array.Empty<double[]>();
    public bool Off { get; set; }
    public bool Write { get; set; }
    public bool Trim { get; set; }
}

public sealed class InstrumentDto
{
    public string Type { get; set; } = "";
    public int Octave { get; set; }
    /// <summary>
    /// Defaults to unity gain, so a file that omits this property plays the instrument unchanged
    /// rather than silent.
    /// </summary>
    public double PerformanceGain { get; set; } = 1.0;
    /// <summary>
    /// A missing NoteMode falls back to 2, not to the integer default of zero.
    /// </summary>
    public int NoteMode { get; set; } = 2;
    public string? SongPath { get; set; }
    public string? Aggregate { get; set; }
    public ModulationDto? Modulation { get; set; }
    public List<MidiMappingDto>? MidiMapping { get; set; }
    public string? Engine { get; set; }
    public string? SpecimenSlots { get; set; }
    public string? LoopLayers { get; set; }
    public string? SampleCuts { get; set; }
    public string? DrumLayout { get; set; }
    public string? ClapSlots { get; set; }
    public string? DrumSamplePaths { get; set; }
    public string? ReaSynthMap { get; set; }
    public string? Recipe { get; set; }
    public string? ReaPatcherParams { get; set; }
}

public sealed class NoteDto
{
    public double Start { get; set; }
    public int Number { get; set; }
    public double Duration { get; set; }
    /// <summary>
    /// Full velocity by default, so notes from files without a velocity field are not read as
    /// silent.
    /// </summary>
    public double Velocity { get; set; } = 1.0;
    public bool Off { get; set; }
    public double DecayStart { get; set; }
    public bool EndShort { get; set; }
    public bool Neighbor { get; set; }
    public string? NeighborMode { get; set; }
    public double NeighborRatio { get; set; }
    /// <summary>
    /// A missing NeighborCount becomes 9, not zero.
    /// </summary>
    public int NeighborCount { get; set; } = 9;
    public bool NeighborInverted { get; set; }
    public List<AutomationDto>? Automation { get; set; }
}

public sealed class ModulationDto
{
    public List<ModulationRegionDto> Regions { get; set; } = new();
}

public sealed class ModulationRegionDto
{
    public double Start { get; set; }
    public double Length { get; set; }
    public string? SampleId { get; set; }
    public double Velocity { get; set; }
}

public sealed class ChordDto
{
    public double Start { get; set; }
    public double Length { get; set; }
    public int Root { get; set; }
    public string Quality { get; set; } = "Major";
    public List<int>? CustomIntervals { get; set; }
}

/// <summary>The song's stored tempo map.</summary>
public sealed class TempoMapDto
{
    public List<TempoMapPointDto> Points { get; set; } = new();
    public bool EditMode { get; set; }
    public bool ManualEntry { get; set; }
}

/// <summary>
/// One point in the song's stored tempo map. <c>Shape</c> is the shape of the
/// segment STARTING at this point.
/// </summary>
public sealed class TempoMapPointDto
{
    public double Start { get; set; }
    public double Bpm { get; set; }
    /// <summary>
    /// Stored as the enum member's name, not its integer, because the context registers no string
    /// enum converter and this is a plain string; renaming a TempoShape member changes what gets
    /// written and breaks matching against older files.
    /// </summary>
    public string Shape { get; set; } = nameof(TempoShape.Step);
}

/// <summary>A VariAudio segment — one folded-beyond-bound run of the baked source.</summary>
public sealed class VariAudioSegmentDto
{
    public double Start { get; set; }
    /// <summary>
    /// Length of the segment, counted from Start.
    /// </summary>
    public double Dur { get; set; }
}

public sealed class WarpMarkerDto
{
    /// <summary>
    /// Each marker pairs a position on the bar timeline with a time inside the clip; Type defaults
    /// to "Source".
    /// </summary>
    public double BarPos { get; set; }
    public double ClipTime { get; set; }
    public string Type { get; set; } = "Source";
}

public sealed class TimeSignatureDto
{
    public double Start { get; set; }
    public int Numerator { get; set; }
    public int Denominator { get; set; }
}

public sealed class SceneDto
{
    public string Color { get; set; } = "";
    public string? Key { get; set; }
    public double Velocity { get; set; }
    public string? Texture { get; set; }
}

public sealed class ClipDto
{
    public double Start { get; set; }
    /// <summary>
    /// -1 is the default when no row index is given, so zero stays a real first row and can't be
    /// confused with an unset one.
    /// </summary>
    public int RowIndex { get; set; } = -1;
    /// <summary>
    /// Optional row identifier alongside RowIndex; either can be absent in a file, so readers
    /// should check both.
    /// </summary>
    public string? RowId { get; set; }
    public bool IsSaturated { get; set; }
    public bool IsUndersaturated { get; set; }
    public double PlayLength { get; set; }
    public List<WarpMarkerDto>? WarpMarkers { get; set; }
    public List<VariAudioSegmentDto>? VariAudioMap { get; set; }
    public InstrumentDto? Instrument { get; set; }
    public List<AnnotationDto>? Annotations { get; set; }
    public List<NoteDto>? MidiMessages { get; set; }
    public string? CompVariants { get; set; }
}

/// <summary>One saved comp: the section it belongs to (for display grouping) and its notes.</summary>
public sealed class CompVariantNote
{
    /// <summary>
    /// Empty rather than null, so a comp with no section still groups under a name.
    /// </summary>
    public string Section { get; set; } = "";
    public List<NoteDto> Notes { get; set; } = new();

    /// <summary>Chord classes of the clips straddling the section at the moment it
    /// was saved, for example ["Am", "D"]. Empty when the section had no clips on
    /// any lane. Compared against the current arrangement's classes by Comp Assist's
    /// auto-selection, to tell whether this take still fits the chord progression.</summary>
    public List<string> ChordClasses { get; set; } = new();
}

public sealed class ChannelDto
{
    public string? Sidechain { get; set; }
    /// <summary>
    /// Unity volume is the default; with zero, a channel missing this property would load muted.
    /// </summary>
    public double Volume { get; set; } = 1.0;
    public double Pan { get; set; }
    public double Pbu { get; set; }
    public string? LastFx { get; set; }
    public double[]? Eq { get; set; }
    public ModulationDto? Modulation { get; set; }
}

/// <summary>
/// One comp take in a lane's Alternatives. Holds the settings this lane's track row
/// still displays, so swapping takes restores a comp's settings, not the row's
/// current ones.
/// </summary>
public sealed class TrackAlternativeDto
{
    /// <summary>
    /// Never null on a freshly built object, so an empty string marks a take with no link.
    /// </summary>
    public string Link { get; set; } = "";
    /// <summary>
    /// Initialized empty so callers can add clips without a null check; a file may still set it to
    /// null explicitly.
    /// </summary>
    public List<ClipDto> Clips { get; set; } = new();
    public ChannelDto? Channel { get; set; }
    public string? Take { get; set; }
    public bool Muted { get; set; }
    public bool MuteAutomationEnabled { get; set; }
    public bool MuteAutomationPlaying { get; set; }
    public List<AutomationDto>? MuteAutomation { get; set; }
    public double HiddenHeight { get; set; }
}

/// <summary>One timeline lane: its own clip sequence plus the plugin chain it feeds.</summary>
public sealed class TrackDto
{
    public List<ClipDto> Clips { get; set; } = new();
    public string? Index { get; set; }
    public ChannelDto? Channel { get; set; }
    /// <summary>The lane's Alternative takes displayed, as the index of the take in Alternatives.</summary>
    public string? Take { get; set; }
    /// <summary>The primary take's link, which never appears in Alternatives.</summary>
    public string? TakeLink { get; set; }
    public bool Muted { get; set; }
    /// <summary>This lane's mute-lane state, relative to whichever take is displayed.</summary>
    public bool MuteAutomationEnabled { get; set; }
    public bool MuteAutomationPlaying { get; set; }
    /// <summary>The displayed take's mute envelope, so it swaps with its takes.</summary>
    public List<AutomationDto>? MuteAutomation { get; set; }
    /// <summary>The displayed take's hidden-lane staging height, in rows, so it cycles with its takes.</summary>
    public double HiddenHeight { get; set; }
    public List<TrackAlternativeDto>? Alternatives { get; set; }
}

public sealed class ProjectDto
{
    /// <summary>
    /// Defaults to the current file-format version, so a freshly built DTO is stamped current; a
    /// loaded file overwrites it with whatever version it was saved under.
    /// </summary>
    public int Version { get; set; } = Projects.ProjectsFileFormat.Version;

    public double Bpm { get; set; }
    public double Swing { get; set; }
    public string? Name { get; set; }
    public string? ProjectPath { get; set; }
    public string? StereoExportPath { get; set; }
    public string? Vst3Path { get; set; }
    public int MasterPlayMode { get; set; }
    public List<double>? MetronomeMappingVolumes { get; set; }
    public int PanMode { get; set; }
    public int StereoExportWidth { get; set; }
    /// <summary>
    /// AutoBackup defaults to on while AutoBackupEnabled further down defaults to off; the two are
    /// separate properties and both are written.
    /// </summary>
    public bool AutoBackup { get; set; } = true;
    public double AutoBackupMinutes { get; set; } = 20;
    public bool AutoCopy { get; set; }
    public bool AutoCopyCloud { get; set; } = true;
    public double Density { get; set; }
    public double Fill { get; set; }
    public double Arp { get; set; }
    public int SnapMode { get; set; }
    public double SettingsTab { get; set; }
    public List<InstrumentDto>? Instruments { get; set; }
    public List<Dictionary<string, double>>? Presets { get; set; }
    public List<string>? RackPresets { get; set; }
    public List<string>? ChanPresets { get; set; }
    public string? ChordCode { get; set; }
    /// <summary>
    /// Each scale name maps to a list of 64-bit values; SelectedScale holds one such value rather
    /// than a name.
    /// </summary>
    public Dictionary<string, List<ulong>>? AvailableScales { get; set; }
    public ulong SelectedScale { get; set; }
    public List<ClipDto>? Clips { get; set; }
    public List<SceneDto>? Scenes { get; set; }
    public List<TrackDto>? Tracks { get; set; }
    public List<NoteDto>? Bins { get; set; }
    public List<AutomationDto>? Automation { get; set; }
    /// <summary>
    /// The arranger's tempo lane, as a shape map (nonlinear segments). An arranger
    /// bpm change composes a jump into it.
    /// </summary>
    public TempoMapDto? TempoMap { get; set; }
    /// <summary>
    /// The tempo the player plays the arranger's programme at, collapsed across
    /// bars. When absent the programme plays at the base tempo, matching master
    /// tracks.
    /// </summary>
    public List<AutomationDto>? ProgrammeAutomation { get; set; }
    public int PrecountLength { get; set; }
    public int PrecountMode { get; set; }
    public double FingerSize { get; set; }
    public double RecordCountIn { get; set; }
    public double RecordOffset { get; set; }
    public int Rotation { get; set; }
    public double Scale { get; set; }
    public string? ScaleCode { get; set; }
    public bool ScaleDetection { get; set; }
    public int ScaleTonic { get; set; }
    public bool ScreenshotDaily { get; set; } = true;
    public double ScreenshotDailyQuality { get; set; } = 0.8;
    public double ScreenshotDailyWidth { get; set; } = 1;
    public bool ScreenshotTutorial { get; set; }
    public double ScreenshotTutorialQuality { get; set; } = 0.5;
    public double ScreenshotTutorialWidth { get; set; } = 1;
    public double SecondaryInterval { get; set; } = 0.25;
    public double SecondaryOpacity { get; set; } = 0.5;
    public bool SecondaryGridAffectsSnap { get; set; }
    public bool SecondaryGridRelativeMode { get; set; } = true;
    public double SecondaryGridOffset { get; set; } = 0.25;
    public int SortMode { get; set; }
    public double StepSequencerHeight { get; set; } = 0.5;
    public int StutterFilter { get; set; }
    public double Swim { get; set; }
    public double SwimDepth { get; set; }
    public double SwimOffset { get; set; }
    public double SwimSpeed { get; set; } = 1;
    public double TailOpacity { get; set; }
    public double ThresholdWaveform { get; set; }
    public double ThresholdOffAudition { get; set; }
    public double ThresholdOnAudition { get; set; }
    /// <summary>
    /// The on and off project thresholds default to opposite signs, 0.01 and -0.01, leaving a gap
    /// between them.
    /// </summary>
    public double ThresholdOnProject { get; set; } = 0.01;
    public double ThresholdOffProject { get; set; } = -0.01;
    public double TimelineMargin { get; set; }
    public double TimelineRangePixels { get; set; }
    public double Undersaturation { get; set; }
    public List<TimeSignatureDto>? TimeSignatures { get; set; }
    public string? VisualizationColor { get; set; }
    public bool VisualizationMode { get; set; }
    public string? KeySignature { get; set; }
    public bool DurationSnap { get; set; } = true;
    public bool ColorPlayback { get; set; } = true;
    public double Input { get; set; } = 1.0;
    public bool Progression { get; set; } = true;
    public int PreviewMode { get; set; } = 1;
    public bool ReadOnlyMode { get; set; }
    public double ProgressionSmoothing { get; set; } = 4.0;
    /// <summary>
    /// Negative default; the threshold starts below zero.
    /// </summary>
    public double ThresholdSmartEditing { get; set; } = -0.1;
    public bool VoiceLeading { get; set; }
    public double Waveform { get; set; } = 0.5;
    public bool StutterSnapToStep { get; set; }
    public bool SecondaryGridSnapToSecondaryGrid { get; set; }
    public bool MidiLearn { get; set; }
    public bool MidiQuantize { get; set; } = true;
    /// <summary>
    /// Metronome and master volumes default to negative values (-6 and -3), unlike the linear 1.0
    /// channel volumes; the two are on different scales.
    /// </summary>
    public double MetronomeVolume { get; set; } = -6;
    public double MasterVolume { get; set; } = -3;
    public double MasterHorizontalScroll { get; set; }
    public double MasterVerticalScroll { get; set; }
    public double MasterHorizontalZoom { get; set; }
    /// <summary>
    /// Vertical zoom defaults to 1 while horizontal zoom stays at zero.
    /// </summary>
    public double MasterVerticalZoom { get; set; } = 1;
    public bool InstrumentsGridEnabled { get; set; }
    public bool InstrumentsGridRelative { get; set; }
    public bool InstrumentsGridVisible { get; set; }
    public double InstrumentsGridUpper { get; set; }
    public double InstrumentsGridLower { get; set; }
    /// <summary>
    /// Defaults to 130; zero would leave the input with no width.
    /// </summary>
    public double InputWidth { get; set; } = 130;
    public int ExportFormat { get; set; }
    public bool AutoBackupEnabled { get; set; }
    /// <summary>
    /// Stored as a whole number of degrees; defaults to 70.
    /// </summary>
    public int ShellScaleRootsThetaDeg { get; set; } = 70;
    public bool AutoBackupUseLimit { get; set; }
    public bool CompressBackups { get; set; } = true;
    public bool AutoRenameBackups { get; set; } = true;
    public int PinnedWarpRenderMode { get; set; }
    public List<bool>? CustomScaleMap { get; set; }
    public List<string>? BrowserFavourites { get; set; }
    public List<SessionClipDto>? SessionClips { get; set; }
    public List<double[]>? SliceGrooveFolded { get; set; }
    public List<double>? SliceGrooveOffsets { get; set; }
    /// <summary>
    /// At least one bar by default, so an absent value never means zero bars.
    /// </summary>
    public int SliceGrooveBars { get; set; } = 1;
    public int SliceGrooveFactor { get; set; }
    public string? SliceGrooveBasis { get; set; }
    public bool SessionCombine { get; set; }
    public bool SessionPlayUntilFinish { get; set; }

    // ---- Scene-of-the-day archive ----
    public string? ArchiveSeed { get; set; }
    /// <summary>
    /// Stored as a 64-bit integer, not a date type, so the file holds a plain number.
    /// </summary>
    public long ArchiveDate { get; set; }
    public int ArchivePaletteMode { get; set; }
    public string? ArchivePaletteFamily { get; set; }
    public string? ArchiveSceneColor { get; set; }
    public string? ArchiveSceneKey { get; set; }
    public double ArchiveVelocity { get; set; }
    public string? ArchiveTexture { get; set; }
    public string? ArchiveAutomation { get; set; }
    public double ArchivePartialChance { get; set; }
    public bool ArchiveSaved { get; set; }
    public bool ArchiveSaveEnabled { get; set; }

    // ---- Saved session ----
    public List<GrooveDto>? SavedGrooves { get; set; }
    public string? SelectedGroove { get; set; }
    public List<ChannelDto>? ExportTrackChannels { get; set; }
    /// <summary>The master bus's channel strip.</summary>
    public ChannelDto? MasterChannel { get; set; }
    /// <summary>The shared sidechain source bus each channel's sends land on.</summary>
    public ChannelDto? AuxBus { get; set; }
    public bool UseLocalStringOverride { get; set; }
    public List<AnnotationFixDto>? AnnotationFixes { get; set; }
    public string? RackChains { get; set; }
    public string? Transport { get; set; }
    public List<double>? CompThresholdRows { get; set; }
    public bool ShowPatternModulations { get; set; }
    public bool ShowClipModulations { get; set; }

    // ---- Comp Assist ----
    public string? CompLeadInstrument { get; set; }
    /// <summary>
    /// Comp Assist stores its lead instrument and saved variants here, at the project level, apart
    /// from the per-clip CompVariants string.
    /// </summary>
    public List<string>? CompVariants { get; set; }

    // File-level annotations (the ruler/master lane)
    public List<AnnotationDto>? Annotations { get; set; }
}

public sealed class FinishMarkDto
{
    /// <summary>
    /// 64-bit id; zero is the default when a file leaves it out.
    /// </summary>
    public ulong Id { get; set; }
    public double SamplePosition { get; set; }
    public string Label { get; set; } = "";
    public string LaneId { get; set; } = "";
    public bool Muted { get; set; }
    /// <summary>
    /// Defaults to the string "gray" rather than an empty string.
    /// </summary>
    public string Color { get; set; } = "gray";
}

/// <summary>A DJ mix deck. All optional: an absent deck file means defaults.</summary>
public sealed class DjDeckSettings
{
    public bool ClearLegacyEffect { get; set; }
    /// <summary>
    /// A ratio of 1.0 means unchanged tempo; zero would stall the deck, so the default must stay
    /// 1.0.
    /// </summary>
    public double TempoRatio { get; set; } = 1.0;
    public bool EqEnabled { get; set; }
    public bool DjLowKillEnabled { get; set; }
    public bool DjHighKillEnabled { get; set; }
    public bool DjLowSqrMidCutEnabled { get; set; }
    public bool DjMidSqrMidCutEnabled { get; set; }
    public bool DjHighSqrMidCutEnabled { get; set; }
    public bool DjLowSqrFiltEnabled { get; set; }
    public bool DjMidSqrBpfEnabled { get; set; }
    public bool DjHighSqrFiltEnabled { get; set; }
    // f2 granular-tempo-shift mirror — Vocals only (one gate per deck).
    public bool F2Enabled { get; set; }
    // Echo — Vocals only.
    public bool EchoEnabled { get; set; }
    // Enhancer — Vocals only.
    public bool EnhancerEnabled { get; set; }
}

/// <summary>A DJ mix tempo marker.</summary>
public sealed class DjTempoMarker
{
    /// <summary>Beats from the project start.</summary>
    public double Position { get; set; }

    /// <summary>Target tempo in BPM after this marker.</summary>
    public double Bpm { get; set; }

    /// <summary>User free text — <c>null</c> on seeded Start markers.</summary>
    public string? Label { get; set; }

    /// <summary>Arrival curve: <c>"L"</c> linear (the contract default), <c>"H"</c> hybrid, <c>"J"</c> jump.</summary>
    public string Curve { get; set; } = "L";
}
