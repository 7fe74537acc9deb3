/*
 * Builds, once at type initialization, a read-only table of factory presets keyed by device type
 * string. Build passes one shared Builder through many registration methods, and each method adds
 * named presets under a category for its device. Acid converts a compact 16-step text pattern into
 * per-step parameter pairs and appends them to a preset's sound settings. For, Types and Count
 * then read the frozen table, and no public member can change it.
 */
using System.Collections.Immutable;

namespace AlsaFen.Core.Persistence;
public static partial class FactoryPresets
{
  /// <summary>
  /// Drum slot indices 0 to 15; HatChoke reuses the value 1, the same as Rim.
  /// </summary>
  private const int Kick = 0, Rim = 1, Snare = 2, Clap = 3, Alt = 4, LowTom = 5, ClosedHat = 6,
    MidTom = 7, PedalHat = 8, HighTom = 9, OpenHat = 10, PercA = 11, PercB = 12, Crash = 13,
    PercC = 14, Ride = 15, HatChoke = 1;
  private const double KitVolume = -4;
  private const int Bars2 = 2, Bar1 = 3, Half = 4, Quarter = 5, Eighth = 6, Sixteenth = 7,
    EighthTriplet = 11, QuarterDotted = 13;
  private const int SyncTriplet8 = 1, SyncEighth = 2, SyncDotted8 = 3, SyncQuarter = 5;

  /// <summary>
  /// Built by Build() when the type is first used; an exception inside Build, such as a malformed
  /// acid pattern, surfaces as a TypeInitializationException on that first access.
  /// </summary>
  private static readonly Dictionary<string, ImmutableArray<DevicePreset>> Table = Build();

  private static void AcidLine(Builder b)
  {
    Scope d = b.Device("acidline");
    // Each step token is a signed semitone number with optional a (accent), s (slide), ^ or v
    // (octave) suffixes, or "-" for a rest.
    d.Add("Classic", "Rising Acid", Acid("0a 0 12s 0 3 0a 7s 0 0a 10 0 3s 0a 12 7s 5",
      ("cutoff", 380), ("resonance", 0.72), ("env_mod", 0.6), ("decay", 320), ("accent", 0.6)));
    d.Add("Classic", "Squelch Box", Acid("0a 0s 3 0 0a 0s 7 5s 0a 0 3^ 0 0a 10s 7 3",
      ("cutoff", 260), ("resonance", 0.85), ("env_mod", 0.75), ("decay", 220), ("accent", 0.8), ("drive", 0.35)));
    d.Add("Classic", "Square Wobble", Acid("0 - 0s 12 0 - 3s 5 0 - 0s 12 0a 10 7s 3",
      ("wave", 1), ("cutoff", 420), ("resonance", 0.65), ("env_mod", 0.55), ("decay", 400)));

    d.Add("Goa", "Goa Rolling Acid", Acid("- 0 0 0a - 0 0s 12 - 0 0 0a - 0 3s 7",
      ("cutoff", 340), ("resonance", 0.7), ("env_mod", 0.65), ("decay", 180), ("accent", 0.55), ("drive", 0.3)));
    d.Add("Goa", "Phrygian Spiral", Acid("0a 1 0 7s 8 7 0a 1s 3 1 0 -1s 0a 1 7 8s",
      ("cutoff", 450), ("resonance", 0.75), ("env_mod", 0.5), ("decay", 260), ("swing", 0.08)));

    d.Add("Psytrance", "Night Acid Lead", Acid("0a 12 0 12s 3^ 12 0a 10s 12 7 0 3s 0a 12 3^s 7^",
      ("cutoff", 520), ("resonance", 0.8), ("env_mod", 0.7), ("decay", 240), ("accent", 0.7), ("drive", 0.5), ("level", -6)));
    d.Add("Psytrance", "Dark Acid Growl", Acid("0a 0 -1 0s 0a 1 0 -2s 0a 0 -1 0s 0a 3 1s 0",
      ("wave", 1), ("cutoff", 200), ("resonance", 0.9), ("env_mod", 0.8), ("decay", 150), ("accent", 0.9), ("drive", 0.75)));

    d.Add("Techno", "Hard Acid", Acid("0a 0a 12 0 0a 3s 0 0a 0a 0 10 0a 0 7s 0a 12",
      ("cutoff", 300), ("resonance", 0.88), ("env_mod", 0.85), ("decay", 160), ("accent", 1), ("drive", 0.8)));
    d.Add("Techno", "Dub Acid (slow decay)", Acid("0 - - 0s 7 - 0 - 0 - 3s 5 - 0 - -",
      ("cutoff", 500), ("resonance", 0.6), ("env_mod", 0.45), ("decay", 900), ("slide_time", 120), ("swing", 0.15)));

    // Has no step pattern; it sets mode 1 itself, while every Acid-built preset gets mode 0.
    d.Add("Notes", "Acid Mono (play notes)", ("mode", 1), ("cutoff", 420), ("resonance", 0.7),
      ("env_mod", 0.6), ("decay", 300), ("accent", 0.6));
  }

  // "0a 12 - 10s..." -> "-" is a rest; ^ / v shift the octave, a accents, s slides
  private static (string, double)[] Acid(string pattern, params (string, double)[] sound)
  {
    // RemoveEmptyEntries lets doubled spaces pass, so only the token count matters.
    string[] steps = pattern.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (steps.Length != 16) throw new ArgumentException("Acid pattern needs 16 steps: " + pattern);
    // The caller's sound parameters come first and ("mode", 0) follows them, so the result is the
    // sound, then mode, then five entries per step (85 pairs plus the sound).
    var p = new List<(string, double)>(sound) { ("mode", 0) };
    for (int i = 0; i < steps.Length; i++)
    {
      string s = steps[i];
      bool rest = s == "-";
      // Takes the leading run of '-' and digits: "-1s" gives "-1", "3^s" gives "3", "10" gives
      // "10". A bare "-" yields "-", which is never parsed because the rest branch below skips
      // int.Parse.
      string num = new(s.TakeWhile(c => c == '-' || char.IsDigit(c)).ToArray());
      p.Add((AlsaFen.Core.Model.AcidLineLayout.Param(i, "on"), rest ? 0 : 1));
      // InvariantCulture keeps a leading '-' parsed as a minus sign whatever the machine's
      // culture.
      p.Add((AlsaFen.Core.Model.AcidLineLayout.Param(i, "note"), rest ? 0 : int.Parse(num, System.Globalization.CultureInfo.InvariantCulture)));
      // '^' is checked before 'v', so a token with both gets octave 1. For example, "3^s" becomes
      // on 1, note 3, octave 1, accent 0, slide 1.
      p.Add((AlsaFen.Core.Model.AcidLineLayout.Param(i, "octave"), s.Contains('^') ? 1 : s.Contains('v') ? -1 : 0));
      // Suffix checks search the whole token, so a rest token "-" gets accent 0 and slide 0 along
      // with on 0 and note 0.
      p.Add((AlsaFen.Core.Model.AcidLineLayout.Param(i, "accent"), s.Contains('a') ? 1 : 0));
      p.Add((AlsaFen.Core.Model.AcidLineLayout.Param(i, "slide"), s.Contains('s') ? 1 : 0));
    }
    return p.ToArray();
  }

  private static void BassHarmonicsDevices(Builder b)
  {
    Scope d = b.Device("bassharmonics");
    d.Add("Translation", "Small Speakers", ("frequency", 150), ("intensity", 0.6),
      ("mode", 0), ("second", 1), ("third", 0.7), ("upper", 0.45), ("evenodd", 0),
      ("original", -12), ("listen", 0), ("output", -1), ("mix", 1));
    d.Add("Translation", "Full Mix", ("frequency", 120), ("intensity", 0.35), ("mode", 1),
      ("second", 1), ("third", 0.5), ("upper", 0.25), ("evenodd", 0.2), ("original", 0),
      ("listen", 0), ("output", 0), ("mix", 1));
    d.Add("Club", "Club Sub", ("frequency", 70), ("intensity", 0.35), ("mode", 1),
      ("second", 1), ("third", 0.4), ("upper", 0.15), ("evenodd", 0.3), ("original", 0),
      ("listen", 0), ("output", 0), ("mix", 1));
    d.Add("Instruments", "Bass Guitar", ("frequency", 110), ("intensity", 0.45), ("mode", 0),
      ("second", 1), ("third", 0.6), ("upper", 0.3), ("evenodd", 0.2), ("original", 0), ("listen", 0), ("output", 0), ("mix", 1));
    d.Add("Instruments", "Kick Punch", ("frequency", 90), ("intensity", 0.55), ("mode", 0),
      ("second", 0.8), ("third", 1), ("upper", 0.5), ("evenodd", -0.2), ("original", -3), ("listen", 0), ("output", 0), ("mix", 1));
    d.Add("Instruments", "808 Warmth", ("frequency", 80), ("intensity", 0.5), ("mode", 0),
      ("second", 1), ("third", 0.35), ("upper", 0.2), ("evenodd", 0.6), ("original", 0), ("listen", 0), ("output", 0), ("mix", 1));
  }

  /// <summary>
  /// An unknown type returns an empty list rather than null; lookup is ordinal and case-sensitive.
  /// </summary>
  public static IReadOnlyList<DevicePreset> For(string type) =>
    Table.TryGetValue(type, out ImmutableArray<DevicePreset> v) ? v : ImmutableArray<DevicePreset>.Empty;

  public static IEnumerable<string> Types => Table.Keys;
  /// <summary>
  /// Counts presets across every device type, recomputed on each read.
  /// </summary>
  public static int Count => Table.Values.Sum(v => v.Length);

  private static Dictionary<string, ImmutableArray<DevicePreset>> Build()
  {
    var b = new Builder();
    // These calls all write into the same Builder, one after another, before the table is frozen
    // below.
    Instruments(b); AudioEffects(b); MidiEffects(b); Modulators(b);
    NewDevices(b); PitchDevices(b); GranularDevice(b); TransposeStretchDevice(b);
    TransientAndClipper(b); Maximizer(b); LinearMultiband(b); Spacer(b); Doubler(b); MultiTap(b);
    KickDesigner(b); DrumSynth(b);
    DrumKits(b); PsyBass(b); AcidLine(b); KickBassCheck(b); Looper(b);
    Furnace(b); HybridReverb(b); LoudnessMeter(b); Ott(b); StereoImager(b); ShaperAndEnvelopeFilter(b); DynamicEqPresets(b);
    MasteringEqPresets(b); SpectralDevices(b); TapeDevices(b); BassHarmonicsDevices(b); ExciterDevices(b); RiserDevices(b); VintageCompressorDevices(b);
    VintageEqDevices(b);
    PitchCorrectionDevices(b);
    PhaseAlignDevices(b);
    MixSpaceDevices(b);
    PhysicalResonatorPresets(b);
    StrataPresets(b);
    SynthLibrary(b);
    FmLibrary(b);
    WavetableLibrary(b);
    EffectLibrary(b);
    Library2(b);
    TempoPresets(b);
    // Each device's accumulated presets are frozen into an ImmutableArray, and
    // StringComparer.Ordinal is what makes lookups in For exact-match.
    return b.Map.ToDictionary(p => p.Key, p => p.Value.ToImmutableArray(), StringComparer.Ordinal);
  }
}
