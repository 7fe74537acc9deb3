using System;
using System.Collections.Immutable;
using System.Linq;
using AlsaFen.Core.Editing;
using AlsaFen.Engine;

namespace AlsaFen.Core.Model;

/// <summary>
/// The immutable domain type for one audio clip: a region of an audio file
/// on a track, progressively enriched with per-clip processing (gain, fades,
/// pitch, warp and sample editing).
/// </summary>
public sealed record AudioClipModel : ClipModel
{
    /// <summary>
    /// Bounds of the clip gain range, in dB.
    /// </summary>
    public const double MinGainDb = -70;

    /// <summary>See <see cref="MinGainDb"/>.</summary>
    public const double MaxGainDb = 24;

    /// <summary>Length of the Range tool's gain transitions, in seconds.</summary>
    public const double RangeRampSeconds = 0.01;

    /// <summary>An audio clip: a region of an audio file placed on a track.</summary>
    /// <param name="Id">Stable identifier.</param>
    /// <param name="FilePath">Path of the audio file holding the source material.</param>
    /// <param name="SourceStart">
    /// Source-audio seconds skipped at the start of <paramref name="FilePath"/>:
    /// the clip plays from this offset until its end.
    /// </param>
    /// <param name="GainDb">Clip level in decibels relative to the file's full scale.</param>
    /// <param name="FadeIn">Fade-in duration in beats.</param>
    /// <param name="FadeOut">Fade-out duration in beats.</param>
    /// <param name="Reverse">When true, the clip plays backwards.</param>
    public AudioClipModel(ulong Id, string Name, double Start, double Length,
        string FilePath, double SourceStart = 0, double GainDb = 0,
        double FadeIn = 0, double FadeOut = 0, bool Reverse = false,
        string? Color = null)
        : base(Id, Name, Start, Length, Color)
    {
        this.FilePath = FilePath;
        this.SourceStart = SourceStart;
        this.GainDb = GainDb;
        this.FadeIn = FadeIn;
        this.FadeOut = FadeOut;
        this.Reverse = Reverse;
    }

    /// <inheritdoc />
    protected override Type EqualityContract => typeof(AudioClipModel);
    /// <summary>
    /// Path of the audio file holding this clip's material. Relative paths
    /// must be resolved against the owning project's project file.
    /// </summary>
    public string FilePath { get; init; }
    /// <summary>
    /// Source-audio seconds skipped at the start of <see cref="FilePath"/>:
    /// the clip plays from this offset until its end.
    /// </summary>
    public double SourceStart { get; init; }
    /// <summary>Clip level in decibels relative to the file's full scale.</summary>
    public double GainDb { get; init; }

    /// <summary>Fade-in duration in beats.</summary>
    public double FadeIn { get; init; }

    /// <summary>Fade-out duration in beats.</summary>
    public double FadeOut { get; init; }

    /// <summary>When true, the clip plays backwards.</summary>
    public bool Reverse { get; init; }

    /// <summary>R-394: shape of the fade-IN curve (Standard, Slow Start, Slow End, S-Curve).</summary>
    public AudioFadeShape FadeInShape { get; init; }

    /// <summary>R-394: shape of the fade-OUT curve. Independent of the fade-in.</summary>
    public AudioFadeShape FadeOutShape { get; init; }

    /// <summary>R-394: fade-IN curvature (−1,+1): 0 = uniform (−3dB), +1 = constant power (−3dB @ 25%).</summary>
    public double FadeInCurve { get; init; }

    /// <summary>R-394: fade-OUT curvature (−1,+1), independent of the fade-in.</summary>
    public double FadeOutCurve { get; init; }

    /// <summary>
    /// R-1655: this clip's own pitch, in semitones, over its project tempo.
    /// </summary>
    public double PitchSemitones { get; init; }

    /// <summary>
    /// R-1656: when true with an active pitch, the clip's playback rate
    /// follows its semitone value. A pure per-clip playback transform of the
    /// material; project tempo, BPM and the project pitch remain unchanged.
    /// </summary>
    public bool Repitch { get; init; }

    /// <summary>
    /// R-1657: when true with an active pitch, the clip's timeline Length
    /// remains unchanged and automation is rendered under the same fixed
    /// duration constraint.
    /// </summary>
    public bool Stretch { get; init; }

    /// <summary>
    /// R-1662: when true, semitone shifts preserve spectral features derived
    /// from the material's fundamental frequency. Warp markers remain the
    /// higher precedence beat mapping when both formant and warp are active.
    /// </summary>
    public bool Formant { get; init; }

    /// <summary>
    /// Whether semitone shifts preserve the material's fundamental-frequency
    /// timbre. VariAudio produces a formant-preserved vocal materialisation.
    /// </summary>
    public bool FormantPreserved => Formant || VariAudio;

    /// <summary>
    /// The material's detected fundamental frequency, in Hertz. Zero when no
    /// VariAudio segments have been detected.
    /// </summary>
    public double FormantBaseHz
    {
        get
        {
            // Returns 0 before the ordered lookup, because ElementAt on an empty sequence would
            // throw.
            if (VariAudioSegments.Count <= 0) return 0;
            // Takes the median detected pitch, so a few outlying segments do not move the base
            // frequency. With an even count, Count / 2 picks the upper of the two middle values.
            var pitch = VariAudioSegments.Select(s => s.DetectedPitch)
                .Order().ElementAt(VariAudioSegments.Count / 2);
            // Treats the median detected pitch as a MIDI note number and converts it to Hertz
            // around note 69 = 440 Hz, so 81 gives 880 Hz and 57 gives 220 Hz.
            return 440 * Math.Pow(2, (pitch - 69) / 12);
        }
    }

    /// <summary>The effective note-span pitch timeline, oldest first.</summary>
    public ImmutableList<ClipPitchPoint> PitchEnvelope { get; init; } =
        ImmutableList<ClipPitchPoint>.Empty;

    /// <summary>The un-normalised pitch timeline used for visible shapes.</summary>
    public ImmutableList<ClipPitchPoint> PitchSourceEnvelope { get; init; } =
        ImmutableList<ClipPitchPoint>.Empty;

    /// <summary>
    /// R-1660/R-1661/R-1665: points retained before the timeline origin so a
    /// repitched clip's first sample source time can extend backwards under
    /// the existing peak budget. Empty keeps legacy visible points.
    /// </summary>
    public ImmutableList<ClipPitchPoint> SourcePitchPoints =>
        PitchSourceEnvelope.Count > 0 ? PitchSourceEnvelope : PitchEnvelope;

    /// <summary>All three continuous pitch modes use this source-time path.</summary>
    public RepitchMath SourcePitchCurve => RepitchMath.For(SourcePitchPoints);

    /// <summary>R-1941: disabled leaves the flat pitch but retains markers.</summary>
    public bool PitchEnvelopeEnabled { get; init; } = true;

    /// <summary>
    /// The accumulated source length of a repitched clip. The negative
    /// sentinel derives it from the existing flat span; once a shift is
    /// committed, the exact value survives zero-pitch and disable/enable.
    /// </summary>
    public double RepitchSourceSpanSeconds { get; init; } = -1;

    /// <summary>The effective local envelope; disabled means the flat control.</summary>
    public bool HasPitchAutomation =>
        PitchEnvelopeEnabled && PitchEnvelope.Count > 0;

    /// <summary>The playback semitones the renderer samples at clip-local beat.</summary>
    public double PitchAt(double beat) =>
        HasPitchAutomation ? SourcePitchCurve.Pitch(beat) : PitchSemitones;

    /// <summary>
    /// Accumulated source seconds consumed between two timeline boundaries
    /// (Join/RemoveOverlaps). Warped clips keep their distinct marker map.
    /// </summary>
    public double SourceElapsedSeconds(double beat, double tempo) =>
        60 / tempo *
        (Repitch && HasPitchAutomation ? SourcePitchCurve.Distance(beat) :
            beat * PlaybackRate);

    /// <summary>
    /// The accumulated source span of a repitched clip. Save/load preserves
    /// the exact value instead of recomputing it from the clip's Length.
    /// </summary>
    public double SourceSpanSeconds(double tempo) =>
        RepitchSourceSpanSeconds >= 0
            ? RepitchSourceSpanSeconds
            : SourceElapsedSeconds(Length, tempo);

    /// <summary>Flat and solid hold use the arithmetic 1:1 playback map.</summary>
    public double PlaybackSourceSeconds(double beat, double tempo) =>
        !IsWarped
            ? SourceStart + (Reverse ? SourceSpanSeconds(tempo) -
                SourceElapsedSeconds(beat, tempo) :
                SourceElapsedSeconds(beat, tempo))
            : SourceSeconds(beat, tempo);

    /// <summary>
    /// The clip's own playback ratio. Unity when either Repitch or pitch is
    /// disabled, including pitch membership roles and saves without pitch.
    /// </summary>
    public double PlaybackRate =>
        Repitch ? Math.Pow(2, PitchSemitones / 12.0) : 1.0;

    /// <summary>
    /// Apply a flat pitch, rescaling length, fades and gain points to the
    /// new playback rate when repitching.
    /// </summary>
    public AudioClipModel WithPitch(
        double pitch,
        bool? repitch = null,
        double tempo = 120)
    {
        var effective = repitch ?? Repitch;
        // Ratio of old to new playback rate. From rate 1, +12 semitones with repitch gives 1 / 2 =
        // 0.5, so an 8-beat clip becomes 4 beats and its fades and gain points compress by the
        // same factor.
        var ratio = PlaybackRate / (effective ? Math.Pow(2, pitch / 12) : 1);
        // Existing pitch automation is kept only while the repitch mode is unchanged. Toggling the
        // mode discards the envelope, because its beat map belonged to the other playback rate.
        var priorAutomation = PitchEnvelope.Count > 0 &&
            effective == Repitch;
        // A committed source span wins over the flat ratio, so length is rebuilt from exact source
        // seconds. At tempo 120, 4 s of source at +12 semitones gives 4 * 120 / 60 / 2 = 4 beats.
        var length = priorAutomation ? Length :
            RepitchSourceSpanSeconds >= 0
                ? RepitchSourceSpanSeconds * tempo / 60 /
                    (effective ? Math.Pow(2, pitch / 12) : 1)
                : Length * ratio;
        // The ratio is recomputed from the chosen length, so fades and gain points follow
        // whichever branch set the length and not only the flat rate.
        ratio = length / Length;
        // Validated before the no-op check, so a pitch that would shrink the clip below MinLength
        // throws even if it equals the current value.
        if (length < MinLength) throw new ArgumentException(
            "Repitched clip would be too short.");
        // Returns the same instance only when nothing would change. A committed span without
        // automation still rebuilds, because its length may differ from the stored one.
        if (pitch == PitchSemitones && effective == Repitch &&
            (priorAutomation || RepitchSourceSpanSeconds < 0)) return this;
        // Repitching clears Stretch, Warp and warp markers, since a rate-driven clip cannot also
        // follow a marker map. Turning repitch off leaves them as they were.
        return this with
        {
            PitchSemitones = pitch,
            Repitch = effective,
            Length = length,
            FadeIn = FadeIn * ratio,
            FadeOut = FadeOut * ratio,
            GainEnvelope = GainEnvelope
                .Select(p => p with { Beat = p.Beat * ratio })
                .ToImmutableList(),
            PitchEnvelope = priorAutomation ? PitchEnvelope :
                ImmutableList<ClipPitchPoint>.Empty,
            PitchEnvelopeEnabled = priorAutomation ? PitchEnvelopeEnabled : true,
            PitchSourceEnvelope = priorAutomation ? PitchSourceEnvelope :
                ImmutableList<ClipPitchPoint>.Empty,
            RepitchSourceSpanSeconds = priorAutomation ?
                RepitchSourceSpanSeconds : -1,
            Stretch = !effective && Stretch,
            Warp = !effective && Warp,
            WarpMarkers = effective ? ImmutableList<WarpMarker>.Empty : WarpMarkers
        };
    }

    /// <summary>
    /// Whether the clip plays through its warp markers instead of the plain
    /// source-seconds formula. Meterless (beats-free) markers only.
    /// </summary>
    public bool Warp { get; init; }

    /// <summary>
    /// The clip's warp map: clip-local beat to source seconds, ordered by
    /// beat, meterless (no bar structure).
    /// </summary>
    public ImmutableList<WarpMarker> WarpMarkers { get; init; } =
        ImmutableList<WarpMarker>.Empty;

    /// <summary>
    /// The warped mapping is in effect: warping on, markers present, and not
    /// reversed (reverse is an independent flag, R-480).
    /// </summary>
    public bool IsWarped => Warp && WarpMarkers.Count >= 2 && !Reverse;

    /// <summary>Beats-mode algorithm for this clip (only in effect while IsBeats).</summary>
    public WarpMode WarpMode { get; init; }

    /// <summary>
    /// R-1658/R-1698: Beats-mode transient content, 0..1. Higher preserves
    /// impactful sounds at the cost of a noisier stretch.
    /// </summary>
    public double BeatsPreserve { get; init; }

    /// <summary>
    /// R-1658/R-1698: Beats-mode resynthesis artifacts. NaturalLoops keeps
    /// the network's original look-ahead; RhythmicLoops reduces it.
    /// </summary>
    public BeatsLoop BeatsLoop { get; init; }

    /// <summary>
    /// R-1658/R-1698: Beats-mode amplitude envelope shaping, 0..1. Higher
    /// follows the source envelope; zero suppresses the network transient.
    /// </summary>
    public double BeatsEnvelope { get; init; } = 1;

    /// <summary>
    /// Beats algorithm and advanced transform controls are in effect. VariAudio stays formant preserving.
    /// </summary>
    public bool IsBeats => IsWarped && WarpMode == WarpMode.Beats && !VariAudio && !HasPitchAutomation;

    /// <summary>
    /// Cut/join edits as an ordered, reversible chain over the source file (R-1667).
    /// Empty is unarmed and renders the single-read fast path; non-empty
    /// switches playback to the per-edit source map. Gain/fade/reverse stay
    /// clip-level regardless of what this holds (R-1677).
    /// </summary>
    public ImmutableList<SampleEdit> SampleEdits { get; init; } =
        ImmutableList<SampleEdit>.Empty;

    /// <summary>
    /// Key together with FilePath for the engine's logical audio-file
    /// identity (R-1642..): edited states of one source are distinct assets
    /// during bounded cross-authority reconciliation. Like FilePath itself
    /// this is not yet relativised against the owning project's document
    /// path - the one documented absolute-path limitation remaining.
    /// </summary>
    public string SourceKey =>
        SampleEdits.Count == 0
            ? FilePath
            : SampleEditing.SourceKey(FilePath, SampleEdits);

    /// <summary>
    /// Transient detection parameters, recorded so re-opening the dialog
    /// restores (R-1546). Clamped to the dialog's 0..20 sensitivity range.
    /// </summary>
    public double HitpointSensitivity { get; init; } = DefaultHitpointSensitivity;

    /// <summary>The transient sensitivity a clip starts with (and that a save leaves out).</summary>
    public const double DefaultHitpointSensitivity = 0.5;

    /// <summary>
    /// Grid the markers were snapped to, or 0 (none). A property of how the
    /// current hitpoints were produced, so it lives with them.
    /// </summary>
    public double HitpointGrid { get; init; }

    /// <summary>
    /// Detected transient beats the editor has added / removed (R-1559).
    /// These sit over the detector output, like note split/merge edits, so
    /// "Extract with Detection Settings" re-runs honour them (R-1535).
    /// Document state: they survive save/load and undo.
    /// </summary>
    public ImmutableList<double> HitpointsAdded { get; init; } =
        ImmutableList<double>.Empty;

    /// <summary>R-1559: see <see cref="HitpointsAdded"/>.</summary>
    public ImmutableList<double> HitpointsRemoved { get; init; } =
        ImmutableList<double>.Empty;

    /// <summary>
    /// R-1664/R-1665: timbre-preserving per-phoneme repitch armed.
    /// </summary>
    public bool VariAudio { get; init; }

    /// <summary>
    /// R-1665: every committed continuous segment.
    /// </summary>
    public ImmutableList<VariAudioSegment> VariAudioSegments { get; init; } =
        ImmutableList<VariAudioSegment>.Empty;

    /// <summary>
    /// Replace the VariAudio segments and synchronously synthesize the local
    /// pitch timeline from them, enabling it.
    /// </summary>
    public AudioClipModel WithVariAudioSegments(
        ImmutableList<VariAudioSegment> segments,
        double tempo = 120)
    {
        var pitches = VariAudioDetection.ComputePitchEnvelope(
            segments, Length, tempo);
        // Both pitch envelopes are set to the synthesized timeline and enabled, replacing any
        // earlier pitch automation.
        return this with
        {
            VariAudioSegments = segments,
            PitchEnvelope = pitches,
            PitchSourceEnvelope = pitches,
            PitchEnvelopeEnabled = true
        };
    }

    /// <summary>
    /// Tempo-aware source seconds at clip-local beat 0 <= beat <= Length. A
    /// warped clip reads its marker map; otherwise the straight formula
    /// (SourceStart + beat * PlaybackRate * 60/tempo). PlaybackRate stays at
    /// 1 when repitch is off, so untouched clips are unaffected.
    /// </summary>
    public double SourceSeconds(double beat, double tempo) =>
        IsWarped
            ? WarpMath.Seconds(WarpMarkers, beat)
            : SourceStart + SourceElapsedSeconds(beat, tempo);

    /// <summary>
    /// The tempo the clip's marker seconds were authored at: clip beats per
    /// minute of material between the first and last warp marker. Null when
    /// not warped or when the last marker's seconds do not exceed the
    /// first's.
    /// </summary>
    public double? OriginalTempo => IsWarped &&
        WarpMarkers[WarpMarkers.Count - 1].Seconds > WarpMarkers[0].Seconds
        ? (WarpMarkers[WarpMarkers.Count - 1].Beat - WarpMarkers[0].Beat) /
            (WarpMarkers[WarpMarkers.Count - 1].Seconds -
             WarpMarkers[0].Seconds) * 60
        : null;

    internal ImmutableList<WarpMarker> ShiftedMarkers(double shift)
    {
        if (!IsWarped) return WarpMarkers;
        // Markers move so the new clip start lands at beat 0. A marker is inserted there at the
        // interpolated source time when none exists, so the map still covers the clip's first
        // sample.
        var markers = WarpMarkers.Select(m => m with { Beat = m.Beat - shift })
            .ToImmutableList();
        // Uses a 1e-9 tolerance so an existing marker within rounding of the start is not
        // duplicated.
        if (!markers.Any(m => Math.Abs(m.Beat) < 1e-9))
            markers = markers.Add(new WarpMarker(
                0, WarpMath.Seconds(WarpMarkers, shift))).Sort((a, b) => a.Beat.CompareTo(b.Beat));
        return markers;
    }

    /// <summary>
    /// Playback seconds per clip beat at the given project tempo. The
    /// renderer advances at this rate times its preview audition rate.
    /// </summary>
    public double SecondsPerBeat(double tempo) => 60 / tempo * PlaybackRate;

    /// <summary>
    /// Slip: move the material under the clip by
    /// <paramref name="delta"/> beats without changing Start or Length, so
    /// only recorded source material may show. Gain, fades and pitch ride
    /// along unchanged; a warped clip shifts its markers instead, and they
    /// cannot move past the recorded start. When nothing would change, the
    /// clip is returned as it is.
    ///
    /// <paramref name="fileSeconds"/> is the audio file's actual duration.
    /// When it is unknown, the bound on the side the material can grow
    /// stays unlimited (R-1938).
    /// </summary>
    public AudioClipModel Slip(double delta, double tempo, double? fileSeconds)
    {
        // NaN, infinite or zero deltas return the same instance, so callers can compare references
        // to detect a no-op.
        if (!double.IsFinite(delta) || delta == 0) return this;
        if (IsWarped)
        {
            var min = -WarpMath.Beat(WarpMarkers, 0);
            var max = fileSeconds is { } file
                ? Length - WarpMath.Beat(WarpMarkers, file)
                : double.NegativeInfinity;
            // The clamp keeps the markers from being shifted past the recorded start, measured as
            // the beat where source second 0 falls.
            delta = Math.Clamp(delta, Math.Min(max, min), min);
            if (Math.Abs(delta) < 1e-12) return this;
            // Markers shift by the negated delta: the material moves under a fixed clip, so its
            // beats move opposite to the drag.
            var markers = ShiftedMarkers(-delta);
            return this with
            {
                WarpMarkers = markers,
                SourceStart = Math.Max(0,
                    WarpMath.Seconds(markers, 0))
            };
        }
        // The upper bound keeps the whole source span inside the file: a 10 s file with a 4 s span
        // allows SourceStart up to 6 s. An unknown file length leaves it unbounded.
        var maxSeconds = fileSeconds is { } seconds
            ? Math.Max(0, seconds - SourceSpanSeconds(tempo))
            : double.PositiveInfinity;
        var elapsed = SourceElapsedSeconds(delta, tempo);
        // A reversed clip reads its source backwards, so dragging the material the same way moves
        // SourceStart the opposite direction.
        var source = Math.Clamp(Reverse ? SourceStart + elapsed :
            SourceStart - elapsed, 0, maxSeconds);
        return source != SourceStart ? this with { SourceStart = source } : this;
    }

    /// <summary>
    /// Length as seconds at the given project tempo: beats * 60 / tempo.
    /// </summary>
    public double DurationSeconds(double tempo) => Length * 60 / tempo;

    /// <inheritdoc />
    public override ClipModel TrimStart(double newStart, double tempo)
    {
        // The core trim clamps and rewrites start, length and source. The wrapper then moves
        // everything on the clip-local timeline by the same beat shift.
        var trimmed = (AudioClipModel)TrimStartCore(newStart, tempo);
        // Shift is the clamped beat change, which can be smaller than what the caller asked for.
        var shift = trimmed.Start - Start;
        return (trimmed with
        {
            GainEnvelope = GainEnvelope.Count == 0
                ? GainEnvelope
                : ShiftedEnvelope(shift),
            Envelopes = ClipModel.ShiftEnvelopes(Envelopes, shift),
            RepitchSourceSpanSeconds = RepitchSourceSpanSeconds < 0 ? -1 :
                Math.Max(0, RepitchSourceSpanSeconds -
                    SourceElapsedSeconds(shift, tempo))
        }).WithSourcePitchWindow(shift, trimmed.Length);
    }

    /// <inheritdoc />
    public override ClipModel TrimStart(
        double newStart, double tempo, TempoMapModel? map)
    {
        var trimmed = (AudioClipModel)TrimStart(newStart, tempo);
        // The tempo map only adjusts non-warped clips. Warped clips already map beats to seconds
        // through their markers.
        if (map?.Enabled != true || IsWarped) return trimmed;
        var elapsed = map.SourceElapsedSeconds(
            this, trimmed.Start - Start, tempo);
        return trimmed with
        {
            SourceStart = Reverse ? SourceStart : SourceStart + elapsed,
            RepitchSourceSpanSeconds = Math.Max(0,
                map.SourceSpanSeconds(this, tempo) - elapsed)
        };
    }

    /// <inheritdoc />
    protected override ClipModel CutAt(double beat, double tempo, TempoMapModel? map)
    {
        var cut = (AudioClipModel)CutAt(beat, tempo);
        // Like the trim overload, this only applies to unwarped clips when a tempo map is enabled.
        if (map?.Enabled != true || IsWarped) return cut;
        // Consumption is capped at the whole span so a cut past the mapped material cannot read
        // beyond it.
        var consumed = Math.Min(
            map.SourceSpanSeconds(this, tempo),
            map.SourceElapsedSeconds(this, cut.Length, tempo));
        return cut with
        {
            SourceStart = Reverse
                ? SourceStart + map.SourceSpanSeconds(this, tempo) - consumed
                : SourceStart,
            RepitchSourceSpanSeconds = consumed
        };
    }

    /// <summary>
    /// Clip-level gain automation, stored on the same clip-local
    /// beat timeline as <see cref="PitchEnvelope"/> (R-477). The audible
    /// curve is this value above the existing <see cref="GainDb"/> fill.
    /// </summary>
    public ImmutableList<ClipGainPoint> GainEnvelope { get; init; } =
        ImmutableList<ClipGainPoint>.Empty;

    /// <summary>
    /// Clip gain automation in decibels at the local beat; zero when there
    /// is no automation.
    /// </summary>
    public double EnvelopeDb(double beat)
    {
        var p = GainEnvelope;
        if (p.Count == 0) return 0;
        if (beat <= p[0].Beat) return p[0].Db;
        if (beat >= p[^1].Beat) return p[^1].Db;
        var next = 1;
        while (p[next].Beat < beat) next++;
        var left = p[next - 1];
        var right = p[next];
        var span = right.Beat - left.Beat;
        // Interpolates in linear gain, not in dB. Halfway between 0 dB (1.0) and about -6 dB (0.5)
        // gives 0.75, about -2.5 dB, not -3 dB.
        var a = Decibels.ToGain(left.Db);
        var b = Decibels.ToGain(right.Db);
        // Points sharing a beat (span 0) take the right-hand value instead of dividing by zero.
        return Decibels.FromGainUnclamped(span > 0
            ? a + (b - a) * (beat - left.Beat) / span : b);
    }

    /// <summary>
    /// Range tool (R-1684): move the gain envelope over a clip-local beat
    /// span by <paramref name="deltaDb"/>, writing a shaped copy.
    /// Transitions ramp over <see cref="RangeRampSeconds"/> (at most a
    /// quarter of the span): a node is inserted at its current value just
    /// before and just after the span and at both boundaries wherever none
    /// exists yet, so the ramp never smears past the range.
    /// Points in the span are shifted by the delta and clamped to
    /// [MinGainDb, MaxGainDb]; an all-zero result clears the envelope.
    /// </summary>
    public AudioClipModel WithRangeGain(
        double from, double to, double deltaDb, double tempo)
    {
        // The range is clipped to the clip. Ranges that are empty after clipping, and zero or
        // non-finite deltas, return the same instance.
        from = Math.Clamp(from, 0, Length);
        to = Math.Clamp(to, 0, Length);
        if (to - from < 1e-9 || !double.IsFinite(deltaDb) ||
            deltaDb == 0) return this;
        // Converts the ramp from seconds to beats and caps it at a quarter of the span. At 120
        // BPM, 0.01 s is 0.02 beats; over a 0.04-beat span the ramp becomes 0.01.
        var ramp = Math.Min(RangeRampSeconds / (60 / tempo), (to - from) / 4);
        var points = GainEnvelope.ToList();
        void Insert(double beat)
        {
            // Nodes that already exist within 1e-9 beats are kept as they are, so repeated range
            // edits do not stack duplicates.
            if (points.Any(p => Math.Abs(p.Beat - beat) < 1e-9)) return;
            // Each new node takes the envelope's current value, so the curve outside the range is
            // unchanged.
            points.Add(new ClipGainPoint(beat, EnvelopeDb(beat)));
        }
        // The outer ramp nodes are skipped at the clip edges, where there is nothing outside the
        // range to hold.
        if (from > 0) Insert(Math.Max(0, from - ramp));
        Insert(from);
        Insert(to);
        if (to < Length) Insert(Math.Min(Length, to + ramp));
        // A range starting at the clip's first beat also shifts a point at beat 0 that sits within
        // tolerance.
        var inside = from > 1e-9 ? from : 0.0;
        var shaped = points
            .Select(p => p.Beat >= inside - 1e-9 &&
                         p.Beat <= to + 1e-9
                ? p with { Db = Math.Clamp(
                    p.Db + deltaDb, MinGainDb, MaxGainDb) }
                : p)
            .OrderBy(p => p.Beat).ToImmutableList();
        return this with
        {
            GainEnvelope = shaped.All(p => Math.Abs(p.Db) < 1e-9)
                ? ImmutableList<ClipGainPoint>.Empty
                : shaped
        };
    }

    private ImmutableList<ClipGainPoint> ShiftedEnvelope(double shift)
    {
        // A point at the new beat 0 holds the value the old curve had at the cut, so trimming
        // never changes what is heard at the new start.
        var boundary = new ClipGainPoint(0, EnvelopeDb(shift));
        return new[] { boundary }
            .Concat(GainEnvelope.Where(p => p.Beat > shift + 1e-9)
                .Select(p => p with { Beat = p.Beat - shift }))
            .ToImmutableList();
    }

    private ClipModel TrimStartCore(double newStart, double tempo)
    {
        if (IsWarped)
        {
            // A warped clip can extend left only as far as the beat where its marker map reaches
            // source second 0, and never before timeline beat 0.
            var minStart = Start + WarpMath.Beat(WarpMarkers, 0);
            newStart = Math.Clamp(newStart,
                Math.Max(0, minStart), End - MinLength);
            var markers = ShiftedMarkers(newStart - Start);
            return this with
            {
                Start = newStart,
                Length = End - newStart,
                WarpMarkers = markers,
                SourceStart = Math.Max(0, WarpMath.Seconds(markers, 0)),
                FadeIn = Math.Min(FadeIn, End - newStart)
            };
        }
        // A reversed clip may extend to beat 0, because growing its front reads later source
        // material.
        var minBeat = Reverse
            ? 0
            : Start + (Repitch && HasPitchAutomation
                ? SourcePitchCurve.BeatAtDistance(
                    -SourceStart * tempo / 60)
                : -SourceStart / SecondsPerBeat(tempo));
        // The upper bound keeps at least MinLength of clip.
        newStart = Math.Clamp(newStart, Math.Max(0, minBeat), End - MinLength);
        var elapsed = SourceElapsedSeconds(newStart - Start, tempo);
        var source = Reverse
            ? SourceStart
            : Math.Max(0, SourceStart + elapsed);
        return this with
        {
            Start = newStart,
            Length = End - newStart,
            SourceStart = source,
            FadeIn = Math.Min(FadeIn, End - newStart)
        };
    }

    /// <inheritdoc />
    protected override ClipModel CutAt(double beat, double tempo)
    {
        var length = beat - Start;
        // The left piece consumes at most the whole source span, and never a negative amount when
        // the cut beat lies before Start.
        var consumed = Math.Min(
            SourceSpanSeconds(tempo),
            Math.Max(0, SourceElapsedSeconds(length, tempo)));
        var source = Reverse ? SourceStart + SourceSpanSeconds(tempo) - consumed :
            SourceStart;
        // A warped cut gets a marker exactly at its new end, interpolated from the old map, so the
        // left piece's map ends where the cut is.
        var markers = IsWarped
            ? WarpMarkers.Any(m => Math.Abs(m.Beat - length) < 1e-9)
                ? WarpMarkers
                : WarpMarkers.Add(new WarpMarker(
                    length, WarpMath.Seconds(WarpMarkers, length)))
                    .Sort((a, b) => a.Beat.CompareTo(b.Beat))
            : WarpMarkers;
        return (this with
            {
                Length = length,
                SourceStart = source,
                FadeOut = Math.Min(FadeOut, length),
                WarpMarkers = markers,
                RepitchSourceSpanSeconds = RepitchSourceSpanSeconds < 0 ? -1 : consumed
            }).WithSourcePitchWindow(0, length);
    }

    internal AudioClipModel WithSourcePitchWindow(double shift, double length)
    {
        if (PitchEnvelope.Count == 0) return this;
        // Source points are re-based on the new origin, and those outside [0, length] are kept so
        // the curve can still extend past the visible range.
        var source = SourcePitchPoints
            .Select(p => p with { Beat = p.Beat - shift }).ToImmutableList();
        var sourceCurve = RepitchMath.For(source);
        // Endpoints are sampled from the curve at 0 and length, so the visible envelope always
        // spans the clip exactly, even when no source point falls on a boundary.
        var visible = new[] { new ClipPitchPoint(0,
            sourceCurve.Pitch(0), sourceCurve.HoldAt(0)) }
            .Concat(source.Where(p => p.Beat > 0 && p.Beat < length))
            .Append(new ClipPitchPoint(
                length, sourceCurve.Pitch(length),
                sourceCurve.HoldAt(length)))
            .ToImmutableList();
        // Visible points are capped at 16384. Larger windows throw instead of producing a partial
        // envelope.
        if (visible.Count > 16_384)
            throw new ArgumentException(
                "Repitch envelope exceeds 16384 visible points.");
        return this with
        {
            PitchEnvelope = visible,
            PitchSourceEnvelope = source
        };
    }

    internal AudioClipModel NormalizePitchSourceWindow() =>
        PitchSourceEnvelope.Count > 0
            ? WithSourcePitchWindow(0, Length)
            : this;

    internal AudioClipModel WithEditedPitchEnvelope(
        ImmutableList<ClipPitchPoint> points)
    {
        // Without a retained source envelope, or with an empty edit, the edit replaces the visible
        // points directly and drops the source copy.
        if (PitchSourceEnvelope.Count == 0 || points.Count == 0)
            return this with
            {
                PitchEnvelope = points,
                PitchSourceEnvelope =
                    ImmutableList<ClipPitchPoint>.Empty
            };
        var visibleCurve = RepitchMath.For(points);
        var visible = new[] { new ClipPitchPoint(0,
            visibleCurve.Pitch(0), visibleCurve.HoldAt(0)) }
            .Concat(points.Where(p => p.Beat > 0 && p.Beat < Length))
            .Append(new ClipPitchPoint(Length, visibleCurve.Pitch(Length),
                visibleCurve.HoldAt(Length)))
            .ToImmutableList();
        // Source points outside the clip survive the edit, and the visible range is replaced by
        // the edited points.
        var retained = PitchSourceEnvelope
            .Where(p => p.Beat < 0 || p.Beat > Length)
            .Concat(visible).OrderBy(p => p.Beat).ToImmutableList();
        // The merged source envelope has the same 16384-point ceiling as the visible one.
        if (retained.Count > 16_384)
            throw new ArgumentException(
                "Repitch source envelope exceeds 16384 points.");
        return this with
        {
            PitchEnvelope = visible,
            PitchSourceEnvelope = retained
        };
    }
}
